/*
 * Validates a catalogue of maps for random online selection, looks maps up in it, and picks an
 * eligible candidate; a second static class forwards in-match reward, appearance and emote queries
 * to other seat services. TryValidateCatalogue walks the entries in list order and stops at the
 * first problem, returning a short reason token that embeds the rank, key or id. The lookup and
 * rotation helpers scan the list linearly and skip null entries, so they also accept lists that
 * were never validated. IsEligible filters candidates and SelectIndex maps a random sample onto
 * the survivors. The only shared state is the static readonly scene-name array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineRandomMapPolicy
    {
        /// <summary>
        /// Valid ids run from 0 to 254 inclusive. NoPreviousMapId, 255, lies outside that range and
        /// IsReservedMapId also rejects it.
        /// </summary>
        public const int MinimumMapId = 0;
        public const int MaximumMapId = 254;
        public const int NoPreviousMapId = 255;

        /// <summary>
        /// This id lies inside the valid range but is reserved, so a catalogue entry that uses it
        /// fails validation with "id-de-carte-reserve-".
        /// </summary>
        public const int SwitchDoorProofMapId = 28;
        /// <summary>
        /// Prefix of the failure reason when sceneDisponible rejects a map. A dash and the key
        /// follow it, so key "foret" gives "carte-absente-de-la-release-foret".
        /// </summary>
        public const string RaisonCarteAbsenteDeLaRelease = "carte-absente-de-la-release";

        /// <summary>
        /// Bare scene names without a folder or ".unity" suffix. HasUnreplicatedMovingElements
        /// matches them against the end of a full scene path.
        /// </summary>
        static readonly string[] MovingElementSceneNames =
        {
        };

        public static bool IsReservedMapId(int id)
        {
            return id == NoPreviousMapId || id == SwitchDoorProofMapId;
        }

        /// <summary>
        /// Checks run in a fixed order for each entry: null, key, range, reserved id, scene path,
        /// duplicate id, key and path, then availability. An empty or null list returns false
        /// before the delegate is checked, so a null delegate throws only for a non-empty list.
        /// </summary>
        public static bool TryValidateCatalogue(
            IReadOnlyList<CarteDuCatalogue> cartes,
            Func<CarteDuCatalogue, bool> sceneDisponible,
            out string failureReason)
        {
            failureReason = null;
            if (cartes == null || cartes.Count == 0)
            {
                failureReason = "catalogue-des-cartes-vide";
                return false;
            }
            if (sceneDisponible == null)
            {
                throw new ArgumentNullException(nameof(sceneDisponible));
            }

            var ids = new HashSet<int>();
            // Duplicate keys are detected case-insensitively, so "Foret" and "foret" collide here,
            // even though FindByKey matches keys exactly. Scene paths must differ exactly.
            var cles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var chemins = new HashSet<string>(StringComparer.Ordinal);
            int rotation = 0;
            for (int i = 0; i < cartes.Count; i++)
            {
                CarteDuCatalogue carte = cartes[i];
                if (carte == null)
                {
                    failureReason = "carte-nulle-au-rang-" + i;
                    return false;
                }
                if (!IsValidKey(carte.Cle))
                {
                    failureReason = "cle-de-carte-invalide-au-rang-" + i;
                    return false;
                }
                if (carte.Id < MinimumMapId || carte.Id > MaximumMapId)
                {
                    failureReason = "id-de-carte-hors-plage-" + carte.Cle;
                    return false;
                }
                if (IsReservedMapId(carte.Id))
                {
                    failureReason = "id-de-carte-reserve-" + carte.Cle;
                    return false;
                }
                if (string.IsNullOrEmpty(carte.CheminDeScene))
                {
                    failureReason = "scene-de-carte-absente-" + carte.Cle;
                    return false;
                }
                // The duplicate sets are filled only after the range and reserved checks pass, so
                // they hold only accepted ids. A duplicate id is reported by its number rather
                // than its key.
                if (!ids.Add(carte.Id))
                {
                    failureReason = "id-de-carte-duplique-" + carte.Id;
                    return false;
                }
                if (!cles.Add(carte.Cle))
                {
                    failureReason = "cle-de-carte-dupliquee-" + carte.Cle;
                    return false;
                }
                if (!chemins.Add(carte.CheminDeScene))
                {
                    failureReason = "scene-de-carte-dupliquee-" + carte.Cle;
                    return false;
                }
                // The delegate runs last, so it only sees entries that passed every structural
                // check and never sees entries after the first failure.
                if (!sceneDisponible(carte))
                {
                    failureReason = RaisonCarteAbsenteDeLaRelease + "-" + carte.Cle;
                    return false;
                }
                if (carte.Rotation) rotation++;
            }

            // Every entry can be valid and validation still fails if none has Rotation set.
            if (rotation == 0)
            {
                failureReason = "aucune-carte-en-rotation";
                return false;
            }
            return true;
        }

        /// <summary>
        /// A key must be non-empty, must not change under Trim, and must contain no forward or back
        /// slash. For example, " a" and "a/b" fail and "a-b" passes.
        /// </summary>
        public static bool IsValidKey(string cle)
        {
            return !string.IsNullOrEmpty(cle)
                && string.Equals(cle, cle.Trim(), StringComparison.Ordinal)
                && cle.IndexOf('/') < 0 && cle.IndexOf('\\') < 0;
        }

        /// <summary>
        /// Returns the first matching entry. Validation rejects duplicate ids, so for a validated
        /// catalogue that entry is the only match.
        /// </summary>
        public static CarteDuCatalogue FindById(IReadOnlyList<CarteDuCatalogue> cartes, int id)
        {
            if (cartes == null) return null;
            for (int i = 0; i < cartes.Count; i++)
            {
                CarteDuCatalogue carte = cartes[i];
                if (carte != null && carte.Id == id) return carte;
            }
            return null;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive on the full scene path. An empty path returns
        /// null without scanning.
        /// </summary>
        public static CarteDuCatalogue FindByScenePath(IReadOnlyList<CarteDuCatalogue> cartes, string scenePath)
        {
            if (cartes == null || string.IsNullOrEmpty(scenePath)) return null;
            for (int i = 0; i < cartes.Count; i++)
            {
                CarteDuCatalogue carte = cartes[i];
                if (carte != null && string.Equals(carte.CheminDeScene, scenePath, StringComparison.Ordinal))
                    return carte;
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match, unlike the case-insensitive duplicate check in
        /// TryValidateCatalogue.
        /// </summary>
        public static CarteDuCatalogue FindByKey(IReadOnlyList<CarteDuCatalogue> cartes, string cle)
        {
            if (cartes == null || string.IsNullOrEmpty(cle)) return null;
            for (int i = 0; i < cartes.Count; i++)
            {
                CarteDuCatalogue carte = cartes[i];
                if (carte != null && string.Equals(carte.Cle, cle, StringComparison.Ordinal))
                    return carte;
            }
            return null;
        }

        /// <summary>
        /// Builds a new list, so sorting never reorders the caller's catalogue. Ids are unique
        /// after validation, so the order is fully determined even though List.Sort is not stable.
        /// </summary>
        public static List<CarteDuCatalogue> RotationSortedById(IReadOnlyList<CarteDuCatalogue> cartes)
        {
            var result = new List<CarteDuCatalogue>();
            if (cartes == null) return result;
            for (int i = 0; i < cartes.Count; i++)
            {
                CarteDuCatalogue carte = cartes[i];
                if (carte != null && carte.Rotation) result.Add(carte);
            }
            result.Sort((a, b) => a.Id.CompareTo(b.Id));
            return result;
        }

        /// <summary>
        /// Counts the same entries that RotationSortedById would return, without allocating a list.
        /// </summary>
        public static int CountRotation(IReadOnlyList<CarteDuCatalogue> cartes)
        {
            int count = 0;
            if (cartes == null) return count;
            for (int i = 0; i < cartes.Count; i++)
                if (cartes[i] != null && cartes[i].Rotation) count++;
            return count;
        }

        /// <summary>
        /// A name matches only when a slash precedes it and ".unity" ends the path. Name "Quai"
        /// matches "Assets/Scenes/Quai.unity" but not "Quai.unity" or "Assets/Scenes/AQuai.unity".
        /// </summary>
        public static bool HasUnreplicatedMovingElements(string scenePath)
        {
            if (string.IsNullOrEmpty(scenePath)) return false;
            for (int i = 0; i < MovingElementSceneNames.Length; i++)
            {
                string name = MovingElementSceneNames[i];
                if (scenePath.EndsWith("/" + name + ".unity", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        public static int MovingElementSceneCount => MovingElementSceneNames.Length;

        /// <summary>
        /// All conditions must hold. The player count must be supported by OnlineSessionPolicy and
        /// must lie within minimumPlayers and maximumPlayers inclusive.
        /// </summary>
        public static bool IsEligible(
            int minimumPlayers,
            int maximumPlayers,
            bool supportsDeathMatch,
            bool dlcUnlocked,
            bool disabledInMatchSettings,
            int playerCount)
        {
            return OnlineSessionPolicy.IsSupportedPlayerCount(playerCount)
                && minimumPlayers <= playerCount
                && maximumPlayers >= playerCount
                && supportsDeathMatch
                && dlcUnlocked
                && !disabledInMatchSettings;
        }

        /// <summary>
        /// The result always lies in [0, candidateCount). For example, sample 10 with 4 candidates
        /// gives index 2. A zero or negative count throws rather than dividing by zero.
        /// </summary>
        public static int SelectIndex(uint randomSample, int candidateCount)
        {
            if (candidateCount <= 0) throw new ArgumentOutOfRangeException(nameof(candidateCount));
            return (int)(randomSample % (uint)candidateCount);
        }
    }

    public static class OnlineRecompensesEnPartie
    {
        public static SeatRewardsV29 Recompenses(int siege) =>
            OnlineSeatRecompenses.Get(siege);

        /// <summary>
        /// Returns an empty string when the seat has no appearance entry or when the boomerang slot
        /// is not a Catalog kind. Only a catalog slot yields its content key.
        /// </summary>
        public static string Frisbee(int siege)
        {
            SeatAppearanceV27 entry = OnlineSeatApparences.Get(siege);
            if (entry == null) return string.Empty;
            SeatAppearanceSlotV27 slot = entry.Emplacement(SeatAppearanceV27.EmplacementBoomerangs);
            return slot.Kind != SeatAppearanceSlotKind.Catalog ? string.Empty : slot.ContentKey;
        }

        public static bool DisqueConnu(int siege)
        {
            SeatRewardsV29 roue = OnlineSeatRecompenses.Get(siege);
            return roue != null && roue.DisqueConnu;
        }

        /// <summary>
        /// The skin is returned only when the disc is known. Otherwise, or when the seat has no
        /// rewards, the result is an empty string.
        /// </summary>
        public static string SkinDeDisque(int siege)
        {
            SeatRewardsV29 roue = OnlineSeatRecompenses.Get(siege);
            return roue != null && roue.DisqueConnu ? roue.SkinDeDisque : string.Empty;
        }

        public static int SiegeLocal => OnlineEmotes.SiegeLocal;

        /// <summary>
        /// A negative local seat yields null instead of querying OnlineSeatRecompenses.
        /// </summary>
        public static SeatRewardsV29 RoueLocale
        {
            get
            {
                int siege = OnlineEmotes.SiegeLocal;
                return siege < 0 ? null : OnlineSeatRecompenses.Get(siege);
            }
        }

        /// <summary>
        /// The handlers are stored on OnlineEmotes.EmoteJouee itself, so subscribing through this
        /// class or directly reaches the same event.
        /// </summary>
        public static event Action<EmoteJoueeV29> EmoteJouee
        {
            add { OnlineEmotes.EmoteJouee += value; }
            remove { OnlineEmotes.EmoteJouee -= value; }
        }

        /// <summary>
        /// Uses Unity's unscaled real time since startup as the current time, so the emote timing
        /// ignores Time.timeScale.
        /// </summary>
        public static bool DemanderEmote(int indexDeRoue, out string refus) =>
            OnlineEmotes.Demander(indexDeRoue, Time.realtimeSinceStartupAsDouble, out refus);

        public static double SecondesAvantProchaineEmote =>
            OnlineEmotes.SecondesAvantProchaine(Time.realtimeSinceStartupAsDouble);
    }
}
