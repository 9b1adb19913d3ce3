/*
 * Splices two marker systems into Unity's FixedUpdate player-loop phase. TickBegin goes
 * immediately before ScriptRunBehaviourFixedUpdate, and TickEndCapture is appended as the last
 * FixedUpdate subsystem. Installing always strips existing markers anywhere in the tree first, so
 * repeated installs leave exactly one pair. The markers call handlers stored in static fields
 * through dispatch methods that do nothing when the handler is null. Uninstalling strips the
 * markers and clears both handlers.
 */
using System;
using UnityEngine.LowLevel;

/// <summary>Installs tick markers into the FixedUpdate phase of the current player loop.</summary>
public static partial class PlayableOnlineServerTickPlayerLoop
{
    /// <summary>
    /// The handlers are shared statically because the player-loop delegates are static methods with
    /// no instance.
    /// </summary>
    private static Action tickBeginHandler;
    private static Action tickEndCaptureHandler;

    /// <summary>Marker system types: the tick begins before the fixed-update scripts and is captured after them.</summary>
    public struct TickBegin { }
    public struct TickEndCapture { }

    public static void InstallCurrent(Action onTickBegin, Action onTickEndCapture)
    {
        if (onTickBegin == null)
        {
            throw new ArgumentNullException(nameof(onTickBegin));
        }

        if (onTickEndCapture == null)
        {
            throw new ArgumentNullException(nameof(onTickEndCapture));
        }

        tickBeginHandler = onTickBegin;
        tickEndCaptureHandler = onTickEndCapture;
        var playerLoop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
        if (!InstallInto(ref playerLoop))
        {
            throw new InvalidOperationException("fixed-player-loop-hook-target-missing");
        }

        // The modified loop is applied only after injection succeeded.
        UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(playerLoop);
    }

    public static void UninstallCurrent()
    {
        var playerLoop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
        var removed = RemoveFrom(ref playerLoop);
        if (removed)
        {
            // The loop is rewritten only when a marker was actually removed.
            UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(playerLoop);
        }

        // Handlers are cleared even if no marker was found, so any marker still scheduled becomes
        // a no-op.
        tickBeginHandler = null;
        tickEndCaptureHandler = null;
    }

    /// <summary>
    /// Removes existing marker systems, then injects them around the already-present
    /// ScriptRunBehaviourFixedUpdate inside UnityEngine.PlayerLoop.FixedUpdate, and returns whether
    /// a target was found.
    /// </summary>
    public static bool InstallInto(ref PlayerLoopSystem playerLoop)
    {
        // Removing first makes installation idempotent.
        RemoveFrom(ref playerLoop);
        return InjectIntoFixedUpdate(ref playerLoop);
    }

    public static bool RemoveFrom(ref PlayerLoopSystem playerLoop)
    {
        var found = false;
        var children = playerLoop.subSystemList;
        if (children == null || children.Length == 0)
        {
            return false;
        }

        for (var index = 0; index < children.Length; ++index)
        {
            var child = children[index];
            // Recurses before filtering this level, so markers nested at any depth are removed.
            if (RemoveFrom(ref child))
            {
                found = true;
            }

            // PlayerLoopSystem is a struct, so the modified copy must be written back into the
            // array.
            children[index] = child;
        }

        var retainedCount = 0;
        for (var index = 0; index < children.Length; ++index)
        {
            if (IsMarker(children[index].type))
            {
                found = true;
                continue;
            }

            ++retainedCount;
        }

        // If this level holds no markers, its array is kept and the result reflects only changes
        // in descendants.
        if (retainedCount == children.Length)
        {
            return found;
        }

        var retained = new PlayerLoopSystem[retainedCount];
        var destination = 0;
        for (var index = 0; index < children.Length; ++index)
        {
            if (!IsMarker(children[index].type))
            {
                retained[destination++] = children[index];
            }
        }

        // Replaces the list with a new array rather than modifying the old one in place.
        playerLoop.subSystemList = retained;
        return true;
    }

    private static bool InjectIntoFixedUpdate(ref PlayerLoopSystem playerLoop)
    {
        // Markers are injected only at the FixedUpdate node; other nodes are searched through
        // their children.
        if (playerLoop.type == typeof(UnityEngine.PlayerLoop.FixedUpdate))
        {
            return InjectMarkers(ref playerLoop);
        }

        var children = playerLoop.subSystemList;
        if (children == null)
        {
            return false;
        }

        for (var index = 0; index < children.Length; ++index)
        {
            var child = children[index];
            // Injection stops at the first FixedUpdate node found.
            if (!InjectIntoFixedUpdate(ref child))
            {
                continue;
            }

            // The modified struct copy is written back so the injection reaches the root loop.
            children[index] = child;
            return true;
        }

        return false;
    }

    private static bool InjectMarkers(ref PlayerLoopSystem fixedUpdate)
    {
        var old = fixedUpdate.subSystemList;
        if (old == null)
        {
            return false;
        }

        var scriptIndex = -1;
        for (var index = 0; index < old.Length; ++index)
        {
            if (old[index].type == typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate))
            {
                scriptIndex = index;
                break;
            }
        }

        if (scriptIndex < 0)
        {
            // Without the script-run system there is no anchor, and the phase is left untouched.
            return false;
        }

        // The new list has two extra slots, one for each marker.
        var next = new PlayerLoopSystem[old.Length + 2];
        if (scriptIndex > 0)
        {
            Array.Copy(old, 0, next, 0, scriptIndex);
        }

        next[scriptIndex] = new PlayerLoopSystem
        {
            type = typeof(TickBegin),
            updateDelegate = DispatchTickBegin
        };
        // Everything from the script system onward shifts by one; for example, [A, Scripts, B]
        // becomes [A, TickBegin, Scripts, B, TickEndCapture].
        Array.Copy(old, scriptIndex, next, scriptIndex + 1, old.Length - scriptIndex);
        next[next.Length - 1] = new PlayerLoopSystem
        {
            type = typeof(TickEndCapture),
            updateDelegate = DispatchTickEndCapture
        };
        fixedUpdate.subSystemList = next;
        return true;
    }

    private static bool IsMarker(Type type)
    {
        return type == typeof(TickBegin) || type == typeof(TickEndCapture);
    }

    private static void DispatchTickBegin()
    {
        // The field is read once so the null check and the call use the same delegate.
        var handler = tickBeginHandler;
        if (handler != null)
        {
            handler();
        }
    }

    private static void DispatchTickEndCapture()
    {
        var handler = tickEndCaptureHandler;
        if (handler != null)
        {
            handler();
        }
    }

    /// <summary>Counts the systems of the given type anywhere in the loop tree.</summary>
    public static int CountMarkers(in PlayerLoopSystem playerLoop, Type markerType)
    {
        // The root node is counted too, not just its descendants.
        var count = playerLoop.type == markerType ? 1 : 0;
        var children = playerLoop.subSystemList;
        if (children == null)
        {
            return count;
        }

        for (var index = 0; index < children.Length; ++index)
        {
            count += CountMarkers(children[index], markerType);
        }

        return count;
    }
}
