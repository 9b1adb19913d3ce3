// Stand-in for UnityEngine's core (Debug, Time, Application, the attributes, Random, Animator): only the
// members SOLVEDEX calls, running in a plain .NET process.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// Unity also defines Assert and Exception; this stub has neither.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3 }

    public interface ILogger
    {
        void Log(LogType logType, object message);
    }

    internal sealed class ConsoleLogger : ILogger
    {
        private static readonly object Gate = new object();

        public void Log(LogType logType, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (Gate)
            {
                if (logType == LogType.Log) { Console.Out.WriteLine(text); Console.Out.Flush(); }
                else { Console.Error.WriteLine(text); Console.Error.Flush(); }
            }
        }
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new ConsoleLogger();
        public static void Log(object message) { unityLogger.Log(LogType.Log, message); }
        public static void LogWarning(object message) { unityLogger.Log(LogType.Warning, message); }
        public static void LogError(object message) { unityLogger.Log(LogType.Error, message); }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double lastFrame;

        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
        public static double realtimeSinceStartupAsDouble { get { return Clock.Elapsed.TotalSeconds; } }

        /// <summary>Marks a frame boundary, as the player loop does: unscaledDeltaTime becomes the time since the last one.</summary>
        public static void AdvanceFrame()
        {
            double now = realtimeSinceStartupAsDouble;
            unscaledDeltaTime = (float)(now - lastFrame);
            lastFrame = now;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always false in this stub, where Unity returns true when the code runs inside the
        /// editor.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static string persistentDataPath
        {
            get
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return System.IO.Path.Combine(home, "SOLVEDEX");
            }
        }

        /// <summary>Ends the player process with the given exit code.</summary>
        public static void Quit(int exitCode)
        {
            Console.Out.Flush();
            Console.Error.Flush();
            Environment.Exit(exitCode);
        }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }

    public static class Animator
    {
        /// <summary>A stable 32-bit hash of a state or parameter name.</summary>
        public static int StringToHash(string name)
        {
            uint hash = 2166136261u;
            foreach (char c in name ?? string.Empty)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return unchecked((int)hash);
        }
    }

    public static class Random
    {
        /// <summary>The generator's whole state, captured and restored as one value.</summary>
        public struct State { }

        public static State state { get; set; }
    }
}
