/*
 * Caches, per action id, the template element of the first binding in the default category 0
 * joystick map, so an action bound to several buttons reports the earliest listed one. Example:
 * Dash (2) gives A (4) rather than RB or LB, and Move Vertical (1) gives StickY (1) rather than
 * D-pad up. The table is built on the first lookup and reused until ResetForTests clears it.
 */
using System;
using System.Collections.Generic;

namespace Rewired {

    /// <summary>
    /// Bouton principal quand une action a aussi un alias de manette.
    /// </summary>
    public static class DefautsDeManette {

        public const int Aucun = -1;

        private static Dictionary<int, int> premiers;

        public static bool TryPremierElement(int actionId, out int templateElementId) {
            templateElementId = Aucun;
            if (actionId < 0) { return false; }
            return Table().TryGetValue(actionId, out templateElementId);
        }

        public static void ResetForTests() {
            premiers = null;
        }

        private static Dictionary<int, int> Table() {
            if (premiers != null) { return premiers; }

            var table = new Dictionary<int, int>();
            // Guid.Empty is enough here because only template ids are read, and the guid affects
            // only hardware ids.
            var cartes = DefaultMaps.BuildJoystickMaps(Guid.Empty);
            for (int c = 0; c < cartes.Count; c++) {
                var carte = cartes[c];
                if (carte == null || carte.categoryId != BindingsVivants.CategorieManette) {
                    continue;
                }

                for (int i = 0; i < carte.elements.Count; i++) {
                    var element = carte.elements[i];
                    if (element != null && !table.ContainsKey(element.actionId)) {
                        table.Add(element.actionId, element.templateElementId);
                    }
                }
            }

            premiers = table;
            return premiers;
        }
    }
}
