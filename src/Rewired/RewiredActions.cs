/*
 * Translates action names to the fixed integer action ids used by every map; AllIds lists the same
 * ids as the name table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rewired {

    internal static class RewiredActions {

        // actionId Rewired == valeur int de l'enum Action de TordeTia
        internal static readonly int[] AllIds = {
            0, 1, 2, 3, 4, 5, 6, 16, 17, 18, 19, 22, 23, 24, 25
        };

        private static readonly Dictionary<string, int> byName = new Dictionary<string, int> {
            { "Move Horizontal", 0 },
            { "Move Vertical", 1 },
            { "Dash", 2 },
            { "Swipe", 3 },
            { "Throw", 4 },
            { "Back", 5 },
            { "Start", 6 },
            { "UIHorizontal", 16 },
            { "UIVertical", 17 },
            { "UISubmit", 18 },
            { "UICancel", 19 },
            { "UISelect", 22 },
            { "UIRestore", 23 },
            { "UITabLeft", 24 },
            { "UITabRight", 25 }
        };

        private static readonly HashSet<string> warned = new HashSet<string>();

        internal static int GetId(string actionName) {
            int id;
            if (actionName != null && byName.TryGetValue(actionName, out id)) { return id; }
            // HashSet.Add returns false for a name already seen, so each unknown name is logged
            // only once; a null name returns -1 without a warning.
            if (actionName != null && warned.Add(actionName)) {
                Debug.LogWarning("[RewiredCompat] Action inconnue : \"" + actionName + "\"");
            }
            return -1; // action invalide -> retourne 0 / false, jamais d'exception
        }
    }
}
