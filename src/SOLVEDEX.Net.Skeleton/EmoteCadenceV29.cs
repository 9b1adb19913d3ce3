using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The emote cadence of one seat: one emote at most every 3 s, and at
    /// most 3 in 10 s. The server's cadence grants a small tolerance for
    /// transport jitter.
    /// </summary>
    public sealed class EmoteCadenceV29
    {
        /// <summary>
        /// Wire v29: an emote may be shown once every 3 s ...
        /// </summary>
        public const double DelaiSecondes = 3.0;

        /// <summary>
        /// Wire v29: ... and at most 3 times in 10 s.
        /// </summary>
        public const double FenetreSecondes = 10.0;
        public const int PlafondParFenetre = 3;

        /// <summary>
        /// The jitter tolerance granted by the server's cadence to both limits.
        /// </summary>
        public const double MargeDeGigueServeurSecondes = 0.25;

        /// <summary>
        /// A ring of the last three accepted instants. Once the ring is full, prochain points at
        /// the oldest one.
        /// </summary>
        private readonly double[] acceptees = new double[PlafondParFenetre];
        private readonly double marge;
        private int nombre;
        private int prochain;

        public EmoteCadenceV29() : this(0.0)
        {
        }

        private EmoteCadenceV29(double margeDeGigueSecondes)
        {
            marge = margeDeGigueSecondes;
        }

        /// <summary>
        /// The server's cadence, with the jitter tolerance, as used by
        /// <see cref="EmoteServeurV29"/>.
        /// </summary>
        public static EmoteCadenceV29 DuServeur()
        {
            return new EmoteCadenceV29(MargeDeGigueServeurSecondes);
        }

        /// <summary>
        /// The tolerance this cadence grants to late attempts; nil for the client's own.
        /// </summary>
        public double MargeDeGigueSecondes { get { return marge; } }

        /// <summary>
        /// Judges an attempt at that instant without recording it. Returns the
        /// refusal, or null when the attempt is allowed.
        /// </summary>
        public string Juger(double maintenant)
        {
            if (double.IsNaN(maintenant) || double.IsInfinity(maintenant))
            {
                // An unusable clock is refused, and nothing is recorded for it.
                return "horloge-invalide"; // nothing from a decision we cannot make
            }
            if (nombre == 0)
            {
                return null;
            }

            // The most recent acceptance sits in the slot just before prochain.
            double derniere = acceptees[(prochain + PlafondParFenetre - 1) % PlafondParFenetre];
            // With the server margin of 0.25, a second emote is accepted 2.75 s after the last
            // one. The client waits the full 3 s.
            if (maintenant - derniere < DelaiSecondes - marge)
            {
                return "delai";
            }
            // The buffer is full: the oldest is the following one to go.
            if (nombre >= PlafondParFenetre)
            {
                double plusAncienne = acceptees[prochain];
                // Example: after acceptances at 0, 3 and 6, the server allows a fourth at 9.75
                // (9.75 - 0 ≥ 10 - 0.25).
                if (maintenant - plusAncienne < FenetreSecondes - marge)
                {
                    return "plafond";
                }
            }
            return null;
        }

        /// <summary>
        /// Records without checking anything. Call it only after Juger returned null, otherwise the
        /// budget is overwritten. When the ring is full, the oldest entry is replaced.
        /// </summary>
        public void Enregistrer(double maintenant)
        {
            acceptees[prochain] = maintenant;
            prochain = (prochain + 1) % PlafondParFenetre;
            if (nombre < PlafondParFenetre)
            {
                nombre++;
            }
        }

        /// <summary>
        /// The time left before an attempt made at that instant would be
        /// accepted; zero when nothing is waiting.
        /// </summary>
        public double SecondesAvantPermis(double maintenant)
        {
            if (nombre == 0 || double.IsNaN(maintenant) || double.IsInfinity(maintenant))
            {
                return 0.0;
            }
            double derniere = acceptees[(prochain + PlafondParFenetre - 1) % PlafondParFenetre];
            // Example: the last acceptance was at 1.0 and it is now 2.0 on the client, so 3 - 1 =
            // 2 s are left.
            double attente = DelaiSecondes - marge - (maintenant - derniere);
            if (nombre >= PlafondParFenetre)
            {
                attente = System.Math.Max(
                    attente,
                    FenetreSecondes - marge - (maintenant - acceptees[prochain]));
            }
            return attente > 0.0 ? attente : 0.0;
        }

        public void Reinitialiser()
        {
            System.Array.Clear(acceptees, 0, acceptees.Length);
            nombre = 0;
            prochain = 0;
        }
    }

    /// <summary>
    /// The lobby side: holds one cadence per seat and takes one decision
    /// for each attempted show.
    /// </summary>
    public sealed class EmoteServeurV29
    {
        /// <summary>
        /// One cadence per seat, six seats, each carrying the server margin.
        /// </summary>
        private readonly EmoteCadenceV29[] cadences = new EmoteCadenceV29[6];

        public EmoteServeurV29()
        {
            for (int k = 0; k < cadences.Length; k++)
            {
                cadences[k] = EmoteCadenceV29.DuServeur();
            }
        }

        /// <summary>
        /// Checks, in this order, the sender's seat, the wheel location, the
        /// wheel, the emote at that location, the player's state and then
        /// both limits. It stops at the first refusal. A place in the budget
        /// is used only by an accepted show.
        /// </summary>
        public bool Juger(
            int siege,
            int indexDeRoue,
            SeatRewardsV29 roue,
            EtatDuJoueurPourEmoteV29 etat,
            double maintenant,
            out string cle,
            out string refus)
        {
            cle = null;
            refus = null;
            if (siege < 0 || siege >= cadences.Length)
            {
                refus = "siege-hors-session";
                return false;
            }
            if (indexDeRoue < 0 || indexDeRoue >= SeatRewardsV29.NombreDEmplacementsDeRoue)
            {
                refus = "emplacement-hors-roue";
                return false;
            }
            if (roue == null)
            {
                refus = "roue-inconnue";
                return false;
            }
            // An empty key marks an empty wheel slot.
            string choisie = roue.Emote(indexDeRoue);
            if (choisie.Length == 0)
            {
                refus = "emplacement-vide";
                return false;
            }
            switch (etat)
            {
                case EtatDuJoueurPourEmoteV29.Absent:
                    refus = "joueur-absent";
                    return false;
                case EtatDuJoueurPourEmoteV29.Mort:
                    refus = "joueur-mort";
                    return false;
                case EtatDuJoueurPourEmoteV29.Cache:
                    refus = "joueur-cache";
                    return false;
                case EtatDuJoueurPourEmoteV29.DansLOmbre:
                    refus = "joueur-dans-l-ombre";
                    return false;
                case EtatDuJoueurPourEmoteV29.Deguise:
                    refus = "joueur-deguise";
                    return false;
                case EtatDuJoueurPourEmoteV29.Leurre:
                    refus = "joueur-leurre";
                    return false;
                case EtatDuJoueurPourEmoteV29.Montrable:
                    break;
                default:
                    refus = "joueur-etat-inconnu";
                    return false;
            }
            // The cadence is judged last, so refusals from the earlier checks never touch the
            // budget.
            refus = cadences[siege].Juger(maintenant);
            if (refus != null)
            {
                return false;
            }
            // Only an accepted show is recorded and uses a place in the budget.
            cadences[siege].Enregistrer(maintenant);
            cle = choisie;
            return true;
        }

        public void Reinitialiser()
        {
            for (int k = 0; k < cadences.Length; k++)
            {
                cadences[k].Reinitialiser();
            }
        }

        /// <summary>
        /// Every refusal the judgement can give.
        /// </summary>
        public static readonly string[] RefusConnus = new string[]
        {
            "siege-hors-session",
            "emplacement-hors-roue",
            "roue-inconnue",
            "emplacement-vide",
            "joueur-absent",
            "joueur-mort",
            "joueur-cache",
            "joueur-dans-l-ombre",
            "joueur-deguise",
            "joueur-leurre",
            "joueur-etat-inconnu",
            "horloge-invalide",
            "delai",
            "plafond"
        };
    }
}
