// Stand-in for the Unity player: it loads the SOLVEDEX assembly, runs its [RuntimeInitializeOnLoadMethod]
// methods in the order of Unity's load types, and exits with the code given to Application.Quit (0 when none).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityPlayer
{
    public static class Program
    {
        private static readonly RuntimeInitializeLoadType[] LoadOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad
        };

        public static int Main()
        {
            Assembly game = Assembly.Load("SOLVEDEX");
            List<(MethodInfo method, RuntimeInitializeLoadType loadType)> startups = game.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(method => (method, attribute: method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(pair => pair.attribute != null)
                .Select(pair => (pair.method, pair.attribute.loadType))
                .ToList();

            // No scene is loaded between the BeforeSceneLoad and AfterSceneLoad passes, unlike the
            // Unity player, which loads the first scene there.
            foreach (RuntimeInitializeLoadType loadType in LoadOrder)
            {
                foreach (var startup in startups.Where(s => s.loadType == loadType))
                {
                    try
                    {
                        startup.method.Invoke(null, null);
                    }
                    catch (TargetInvocationException failure)
                    {
                        Debug.LogError(failure.InnerException);
                    }
                }
            }

            Console.Out.Flush();
            return 0;
        }
    }
}
