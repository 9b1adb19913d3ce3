/*
 * Looks up the key or gamepad template element bound to an action id. It searches either the maps
 * held by the players that ReInput currently exposes, or default keyboard maps built fresh by
 * DefaultMaps. Every lookup walks players, maps and elements in list order and stops at the first
 * element whose action id matches, so later duplicates are never reported. A negative action id
 * returns false at once, leaving KeyCode.None or -1 in the out value.
 */
using UnityEngine;

namespace Rewired {

    /// <summary>
    /// Lecture des bindings reellement charges par ReInput.
    /// D'autres scripts sauvegardent ou redessinent les boutons; ils ne doivent jamais
    /// retomber sur les maps par defaut et montrer un chemin different du jeu.
    /// </summary>
    public static class BindingsVivants {

        /// <summary>
        /// Category ids as used by the map lists: 0 is the category of the gameplay joystick map in
        /// DefaultMaps, and 4 is the category of the W A S D keyboard map.
        /// </summary>
        public const int CategorieManette = 0;
        public const int CategorieClavierSiegeSouris = 4;

        /// <summary>
        /// Returns the template element id of the first live joystick binding for the action, or
        /// false with -1 when no category 0 map on any assigned joystick holds it.
        /// </summary>
        public static bool TryElementDeManette(int actionId, out int templateElementId) {
            templateElementId = -1;
            if (actionId < 0) { return false; }
            if (TryElementVivant(actionId, out templateElementId)) { return true; }

            templateElementId = -1;
            return false;
        }

        /// <summary>
        /// Asks every player in ReInput.players.Players order and returns the first key found in a
        /// keyboard map of the given category. Null players and null key map lists are skipped. The
        /// map's enabled flag is not checked, so a disabled map still answers.
        /// </summary>
        public static bool TryToucheVivante(int actionId, int categorie, out KeyCode touche) {
            touche = KeyCode.None;
            if (actionId < 0) { return false; }

            var joueurs = ReInput.players.Players;
            for (int i = 0; joueurs != null && i < joueurs.Count; i++) {
                var joueur = joueurs[i];
                if (joueur != null && joueur.keyboardMaps != null &&
                    TryToucheDans(joueur.keyboardMaps, actionId, categorie, out touche)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the default keyboard maps on each call and reports their first key for the
        /// action, whatever its pole: for action 1 in category 4 it gives W, which is listed before
        /// S.
        /// </summary>
        public static bool TryToucheParDefaut(int actionId, int categorie, out KeyCode touche) {
            touche = KeyCode.None;
            return actionId >= 0 &&
                   TryToucheDans(DefaultMaps.BuildKeyboardMaps(), actionId, categorie, out touche);
        }

        /// <summary>
        /// Same search as the default lookup, but the element's pole must match too, so action 0 in
        /// category 4 gives D for Pole.Positive and A for Pole.Negative.
        /// </summary>
        public static bool TryToucheParDefautDuPole(int actionId, int categorie, Pole pole, out KeyCode touche) {
            touche = KeyCode.None;
            if (actionId < 0) { return false; }

            var maps = DefaultMaps.BuildKeyboardMaps();
            for (int m = 0; m < maps.Count; m++) {
                var map = maps[m];
                if (map == null || map.categoryId != categorie ||
                    map.controllerType != ControllerType.Keyboard) { continue; }

                for (int i = 0; i < map.elements.Count; i++) {
                    var element = map.elements[i];
                    if (element != null && element.actionId == actionId &&
                        element.axisContribution == pole) {
                        touche = element.keyCode;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only keyboard-type maps of the requested category are searched, and the first element
        /// with the action id wins regardless of pole or enabled state.
        /// </summary>
        private static bool TryToucheDans(System.Collections.Generic.List<ControllerMap> maps,
                                          int actionId, int categorie, out KeyCode touche) {
            touche = KeyCode.None;
            for (int m = 0; maps != null && m < maps.Count; m++) {
                var map = maps[m];
                if (map == null || map.categoryId != categorie ||
                    map.controllerType != ControllerType.Keyboard) { continue; }

                for (int i = 0; i < map.elements.Count; i++) {
                    var element = map.elements[i];
                    if (element != null && element.actionId == actionId) {
                        touche = element.keyCode;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Walks players, then each player's joysticks, then their category 0 maps, ignoring the
        /// enabled flag. It returns the template element id stored on the element, not its hardware
        /// id.
        /// </summary>
        private static bool TryElementVivant(int actionId, out int templateElementId) {
            templateElementId = -1;

            var joueurs = ReInput.players.Players;
            for (int j = 0; joueurs != null && j < joueurs.Count; j++) {
                var joueur = joueurs[j];
                if (joueur == null) { continue; }

                var manettes = joueur.controllers.Joysticks;
                for (int s = 0; manettes != null && s < manettes.Count; s++) {
                    var manette = manettes[s];
                    if (manette == null || manette.maps == null) { continue; }

                    for (int i = 0; i < manette.maps.Count; i++) {
                        var map = manette.maps[i];
                        if (map == null || map.categoryId != CategorieManette) { continue; }

                        for (int k = 0; k < map.elements.Count; k++) {
                            var element = map.elements[k];
                            if (element != null && element.actionId == actionId) {
                                templateElementId = element.templateElementId;
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
