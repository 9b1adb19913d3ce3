using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Cote scene en session: saisie des emotes de la roue, bornee par une cadence locale qui
    /// reflete la cadence autoritaire du serveur, et diffusion aux abonnes des emotes jouees
    /// recues du serveur.
    /// </summary>
    public static class OnlineEmotes
    {
        public const string Tag = "NET_EMOTE";

        private static readonly object Gate = new object();
        /// <summary>
        /// The mirror is reset on every activation and deactivation, so cadence left over from a
        /// previous match never throttles the next one.
        /// </summary>
        private static readonly EmoteCadenceV29 miroir = new EmoteCadenceV29();
        private static bool actif;
        private static int siegeLocal = -1;
        private static int demandeEnAttente = -1;

        public static event Action<EmoteJoueeV29> EmoteJouee;

        public static bool Actif
        {
            get { lock (Gate) { return actif; } }
        }

        public static int SiegeLocal
        {
            get { lock (Gate) { return siegeLocal; } }
        }

        /// <summary>
        /// Active la saisie pour le siege local. Un siege hors roster laisse la saisie inactive.
        /// </summary>
        public static void Activer(int siege)
        {
            lock (Gate)
            {
                // The bound 6 equals MatchmadeRoster.MaximumGladiators. Any other seat leaves
                // input inactive with SiegeLocal set to -1.
                actif = siege >= 0 && siege < 6;
                siegeLocal = actif ? siege : -1;
                demandeEnAttente = -1;
                miroir.Reinitialiser();
            }
        }

        /// <summary>
        /// Fin de partie: efface l'etat local de la saisie.
        /// </summary>
        public static void Desactiver()
        {
            lock (Gate)
            {
                actif = false;
                siegeLocal = -1;
                demandeEnAttente = -1;
                miroir.Reinitialiser();
            }
        }

        /// <summary>
        /// Demande une emote de la roue. Acceptee, elle est mise en attente pour
        /// <see cref="TryPrendreDemande"/>; refusee, <paramref name="refus"/> donne la raison.
        /// </summary>
        public static bool Demander(int indexDeRoue, double maintenant, out string refus)
        {
            refus = null;
            int siege;
            lock (Gate)
            {
                if (!actif)
                {
                    refus = "hors-partie";
                    return false;
                }

                siege = siegeLocal;
            }

            if (indexDeRoue < 0 || indexDeRoue >= SeatRewardsV29.NombreDEmplacementsDeRoue)
            {
                refus = "emplacement-hors-roue";
                return false;
            }

            // The rewards lookup runs outside Gate. The second lock below therefore checks again
            // that the session was not deactivated or moved to another seat in the meantime.
            var recompenses = OnlineSeatRecompenses.Get(siege);
            if (recompenses == null)
            {
                refus = "roue-inconnue";
                return false;
            }

            if (recompenses.Emote(indexDeRoue).Length == 0)
            {
                refus = "emplacement-vide";
                return false;
            }

            lock (Gate)
            {
                if (!actif || siegeLocal != siege)
                {
                    refus = "hors-partie";
                    return false;
                }

                // Only an accepted request is recorded, so a refused one never counts against the
                // cadence.
                refus = miroir.Juger(maintenant);
                if (refus != null)
                    return false;
                miroir.Enregistrer(maintenant);
                // A newly accepted request overwrites one that has not been taken yet, so only the
                // latest wheel index is kept.
                demandeEnAttente = indexDeRoue;
                return true;
            }
        }

        /// <summary>
        /// Secondes avant la prochaine demande acceptee; 0 hors partie. Alimente le HUD.
        /// </summary>
        public static double SecondesAvantProchaine(double maintenant)
        {
            lock (Gate)
            {
                return actif ? miroir.SecondesAvantPermis(maintenant) : 0d;
            }
        }

        /// <summary>
        /// Prend l'index de roue en attente, une seule fois.
        /// </summary>
        public static bool TryPrendreDemande(out int indexDeRoue)
        {
            lock (Gate)
            {
                // Reading also clears the request, so a second call returns false. While inactive
                // the call returns false even if an index is pending.
                indexDeRoue = demandeEnAttente;
                demandeEnAttente = -1;
                return actif && indexDeRoue >= 0;
            }
        }

        /// <summary>
        /// Dispatch d'une diffusion serveur aux abonnes de <see cref="EmoteJouee"/>.
        /// </summary>
        public static void RecevoirDiffusion(
            int siege,
            string cle,
            uint instantServeur,
            double maintenant)
        {
            int siegeLocalCourant;
            lock (Gate)
            {
                // Broadcasts that arrive outside a match are dropped before any event is built.
                if (!actif)
                    return;
                siegeLocalCourant = siegeLocal;
            }

            // EstLocale is computed from the seat snapshot taken under the lock. The event itself
            // is built and dispatched outside Gate.
            var evenement = new EmoteJoueeV29
            {
                Siege = siege,
                Cle = cle,
                InstantServeur = instantServeur,
                RecueA = maintenant,
                EstLocale = siege == siegeLocalCourant,
            };
            // The delegate is copied first, so subscribing or unsubscribing during dispatch does
            // not affect this pass. With no subscribers the event is null.
            var abonnes = EmoteJouee;
            if (abonnes == null)
                return;
            // Chaque abonne est isole: une exception est journalisee et la partie continue.
            foreach (Action<EmoteJoueeV29> abonne in abonnes.GetInvocationList())
            {
                try
                {
                    abonne(evenement);
                }
                catch (Exception erreur)
                {
                    UnityEngine.Debug.LogError(
                        "[SOLVEDEXNet] NET_EMOTE_ABONNE_EN_ECHEC " +
                        "seat=" + siege + " erreur=" + erreur.GetType().Name + ":" + erreur.Message +
                        " action=partie-continue");
                }
            }
        }
    }
}
