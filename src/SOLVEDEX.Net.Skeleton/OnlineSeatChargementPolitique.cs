using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Politique pure du chargement borne des corps de sieges : ou chaque siege en est de son
    /// octroi, le bilan du groupe, l'expiration de la fenetre en TEMPS (jamais en images), la
    /// phrase du motif terminal. Independant de Unity par construction : testable sans scene, sans
    /// horloge reelle, sans fichier.
    /// </summary>
    public static class OnlineSeatChargementPolitique
    {
        /// <summary>L'avant des lignes <c>NET_CORPS_MATCH_CHARGEMENT</c>.</summary>
        public const string Tag = "NET_CORPS_MATCH_CHARGEMENT";

        /// <summary>Demande maximale de chargement par siege, exprimee en TEMPS.</summary>
        public const double BorneDeProductionSecondes = 15.0;

        /// <summary>Part maximale de la fenetre serveur accordee au chargement.</summary>
        public const double PartMaximaleDeLaFenetreServeur = 0.5;

        public const string MotifComplet = "complet";
        public const string MotifBorneDepassee = "borne-depassee";
        public const string MotifAucunCorpsAttendu = "aucun-corps-attendu";
        public const string MotifAbandon = "abandon";
        public const string MotifErreur = "erreur";

        public enum Etat : byte
        {
            AucunCorpsAttendu = 0,
            Pret = 1,
            OctetsEnVol = 2,
            FabriqueEnVol = 3,
            RefusDefinitif = 4,
            RefusTemporaire = 5,
            FabriqueRefusee = 6
        }

        /// <summary>Un octroi en attente : octets ou fabrique en vol.</summary>
        public static bool EstEnVol(Etat etat)
        {
            return etat == Etat.OctetsEnVol || etat == Etat.FabriqueEnVol;
        }

        public struct Bilan
        {
            /// <summary>Sieges attendant un corps.</summary>
            public int attendus;
            /// <summary>Sieges tout a fait prets — corps materialise.</summary>
            public int prets;
            /// <summary>Sieges en attente : aucun motif terminal n'a encore ete ecrit.</summary>
            public int enVol;
            /// <summary>Sieges sortis en repli (refus ou fabrique refusee).</summary>
            public int replis;

            /// <summary>Tout a quitte l'etat en vol : la ligne peut etre tiree.</summary>
            public bool Termine { get { return enVol == 0; } }
        }

        public static Bilan Evaluer(Etat[] etats, int nombre)
        {
            var bilan = new Bilan();
            if (etats == null) return bilan;
            // Clamps nombre into 0..Length: a negative count evaluates nothing and extra entries
            // are ignored.
            int borne = Math.Min(Math.Max(nombre, 0), etats.Length);
            for (int i = 0; i < borne; i++)
            {
                Etat etat = etats[i];
                // Seats expecting no body are left out of every counter.
                if (etat == Etat.AucunCorpsAttendu) continue;
                // Anything neither ready nor in flight is a refusal and is counted in replis.
                bilan.attendus++;
                if (etat == Etat.Pret) bilan.prets++;
                else if (EstEnVol(etat)) bilan.enVol++;
                else bilan.replis++;
            }
            return bilan;
        }

        /// <summary>
        /// BorneEffective = min(demandee, fenetre * PartMaximaleDeLaFenetreServeur).
        /// Sans fenetre serveur connue, aucune attente. Une demande invalide retombe sur
        /// <see cref="BorneDeProductionSecondes"/>.
        /// </summary>
        public static double BorneEffectiveSecondes(double demandeeSecondes, double fenetreServeurSecondes)
        {
            // With no usable server window the bound is 0, so there is no wait.
            if (double.IsNaN(fenetreServeurSecondes) || double.IsInfinity(fenetreServeurSecondes)
                || fenetreServeurSecondes <= 0.0)
                return 0.0;
            // For example, a 20 s window caps at 10 s, so a 15 s request gives 10. A 40 s window
            // gives the full 15.
            double bornee = fenetreServeurSecondes * PartMaximaleDeLaFenetreServeur;
            double demande = demandeeSecondes;
            // A zero request stays valid and yields 0. Only NaN, infinite or negative requests
            // fall back to 15 s, still capped.
            if (double.IsNaN(demande) || double.IsInfinity(demande) || demande < 0.0)
                demande = BorneDeProductionSecondes;
            return demande < bornee ? demande : bornee;
        }

        /// <summary>Expiration de la demande en TEMPS monotone ; une valeur NaN vaut expiration.</summary>
        public static bool Expiree(double ouverteA, double maintenant, double borneSecondes)
        {
            // A NaN comparison is always false, so without this check a NaN time would never
            // expire.
            if (double.IsNaN(ouverteA) || double.IsNaN(maintenant) || double.IsNaN(borneSecondes))
                return true;
            // Uses >=, so a bound of 0 expires at once. For example, opened at 3.0 with now at
            // 13.0 and a bound of 10 is expired.
            return maintenant - ouverteA >= borneSecondes;
        }

        /// <summary>Motif terminal du groupe pour un bilan clos ou au bord d'expiration.</summary>
        public static string Motif(Bilan bilan, bool expiree)
        {
            // This test runs first: no expected body wins even when expired.
            if (bilan.attendus == 0) return MotifAucunCorpsAttendu;
            if (bilan.Termine) return MotifComplet;
            // An empty result means no terminal motif can be written yet.
            return expiree ? MotifBorneDepassee : string.Empty;
        }

        /// <summary>Reparation attendue pour un siege selon son etat.</summary>
        public static string Reparation(Etat etat)
        {
            switch (etat)
            {
                case Etat.OctetsEnVol:
                case Etat.FabriqueEnVol:
                    return "point-sur-suivant";
                case Etat.RefusTemporaire:
                    return "reprise-apres-plancher";
                case Etat.RefusDefinitif:
                    return "refus-memorise";
                case Etat.FabriqueRefusee:
                    return "nouvel-essai-au-point-sur";
                default:
                    // Ready seats and seats with no body need nothing.
                    return "aucune";
            }
        }

        /// <summary>Cause figee d'un siege pour la ligne <c>NET_CORPS_MATCH_CHARGEMENT</c>.</summary>
        public static string Cause(Etat etat)
        {
            switch (etat)
            {
                case Etat.Pret: return "pret";
                case Etat.OctetsEnVol: return "octets-en-vol";
                case Etat.FabriqueEnVol: return "fabrique-en-vol";
                case Etat.RefusDefinitif: return "refus-definitif";
                case Etat.RefusTemporaire: return "refus-temporaire";
                case Etat.FabriqueRefusee: return "fabrique-refusee";
                // Also covers any byte outside the declared states.
                default: return MotifAucunCorpsAttendu;
            }
        }
    }
}
