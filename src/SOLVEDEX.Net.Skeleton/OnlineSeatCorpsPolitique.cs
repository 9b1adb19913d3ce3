using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Resolution PURE du corps de chaque siege d'une partie en ligne : le corps genere quand
    /// le serveur l'a annonce et qu'il peut etre pose, sinon un repli cast — le cast autoritaire
    /// s'il est libre, puis un cast derive du hash en cas de collision. Independant de Unity par
    /// construction : testable sans scene, sans fichier.
    /// </summary>
    public static class OnlineSeatCorpsPolitique
    {
        /// <summary>Etiquette des lignes de diagnostic par siege.</summary>
        public const string Tag = "NET_CORPS_SIEGE";

        /// <summary>
        /// Input for one seat. Only the combination servi, corpsAnnonce and corpsPosable selects
        /// the generated body.
        /// </summary>
        public struct Siege
        {
            public bool servi;
            public bool corpsAnnonce;
            public string characterId;
            public string packageSha256;
            /// <summary>Le corps annonce peut etre pose pour ce siege.</summary>
            public bool corpsPosable;
            /// <summary>Cast autoritaire du siege.</summary>
            public int castAutoritaire;
        }

        public struct Corps
        {
            public bool corpsGenere;
            /// <summary>Identifiant de fiche — seulement si <c>corpsGenere</c>.</summary>
            public string characterId;
            public int castVisible;
            public string motif;
        }

        /// <summary>Motifs de resolution d'un siege.</summary>
        public const string MotifCorpsGenere = "corps-genere-pose";
        public const string MotifSansCorps = "aucun-corps-genere-annonce";
        public const string MotifCastAutoritaire = "repli-cast-autoritaire";
        public const string MotifReplaceParHash = "repli-derive-du-hash-collision-evitee";
        public const string MotifCatalogueTropPetit = "repli-repete-catalogue-plus-petit-que-les-sieges";
        public const string MotifSansCast = "aucun-cast-resoluble";

        /// <summary>
        /// Resolution pure d'un cycle de corps : les corps generes et les sieges sans corps annonce
        /// sont fixes d'abord, les replis cast sont ensuite places AUTOUR d'eux. Le repli prefere
        /// le cast autoritaire s'il est libre, sinon le premier cast libre a partir d'un depart
        /// derive du hash. Si aucun cast n'est libre, le depart est repete et le motif le nomme.
        /// </summary>
        public static void Resoudre(Siege[] sieges, int nombre, int castCount, Corps[] sorties)
        {
            // With null arrays or a non-positive count, the outputs are left untouched.
            if (sieges == null || sorties == null || nombre <= 0) return;
            // The count is clamped to the shorter of the two arrays.
            if (nombre > sieges.Length) nombre = sieges.Length;
            if (nombre > sorties.Length) nombre = sorties.Length;

            // With castCount 0 or less there is no occupancy table. Every fallback seat then keeps
            // its authoritative cast with MotifSansCast.
            var occupes = castCount > 0 ? new bool[castCount] : null;

            for (int i = 0; i < nombre; i++)
            {
                Siege siege = sieges[i];
                // Every output is reset first: characterId is empty rather than null, and
                // castVisible is -1 until the seat is placed.
                sorties[i] = default;
                sorties[i].characterId = string.Empty;
                sorties[i].castVisible = -1;

                if (siege.servi && siege.corpsAnnonce && siege.corpsPosable)
                {
                    sorties[i].corpsGenere = true;
                    sorties[i].characterId = siege.characterId ?? string.Empty;
                    // The cast of a generated body is not marked occupied, so a fallback seat can
                    // still be given the same cast.
                    sorties[i].castVisible = siege.castAutoritaire;
                    sorties[i].motif = MotifCorpsGenere;
                }
                else if (!siege.corpsAnnonce)
                {
                    sorties[i].castVisible = siege.castAutoritaire;
                    sorties[i].motif = MotifSansCorps;
                    // Seats with no announced body reserve their authoritative cast before any
                    // fallback is placed. A cast out of range reserves nothing.
                    Occuper(occupes, siege.castAutoritaire);
                }
                else
                {
                    // Identite generee annoncee mais pas encore materialisee pour ce siege :
                    // jamais de deduction « par ordre » - repli cast seulement.
                    sorties[i].motif = string.Empty;
                }
            }

            for (int j = 0; j < nombre; j++)
            {
                if (sorties[j].motif.Length != 0) continue;
                Siege secours = sieges[j];
                int castAutoritaire = secours.castAutoritaire;
                if (occupes == null)
                {
                    sorties[j].castVisible = castAutoritaire;
                    sorties[j].motif = MotifSansCast;
                }
                else if (EstLibre(occupes, castAutoritaire))
                {
                    sorties[j].castVisible = castAutoritaire;
                    sorties[j].motif = MotifCastAutoritaire;
                    Occuper(occupes, castAutoritaire);
                }
                else
                {
                    // The start is in 0..castCount-1. With castCount 4, it is one of 0, 1, 2 or 3.
                    int depart = DepartDeriveDuHash(secours.packageSha256, secours.characterId,
                        j, occupes.Length);
                    // Example: occupes [T,F,F,T] with start 3 tries 3, then 0, then 1, and returns
                    // 1.
                    int libre = PremierLibreDepuis(occupes, depart);
                    if (libre >= 0)
                    {
                        sorties[j].castVisible = libre;
                        sorties[j].motif = MotifReplaceParHash;
                        Occuper(occupes, libre);
                    }
                    else
                    {
                        // No cast is free, so the start is reused and shared with another seat. It
                        // is not marked occupied.
                        sorties[j].castVisible = depart;
                        sorties[j].motif = MotifCatalogueTropPetit;
                    }
                }
            }
        }

        /// <summary>
        /// Depose dans <paramref name="castsAPrecharger"/>, sans doublon, chaque cast visible d'un
        /// siege non genere qui differe de son cast autoritaire. Retourne le nombre depose.
        /// </summary>
        public static int ReplisAPrecharger(Corps[] sorties, int nombre, int[] castsAutoritaires,
            int castCount, int[] castsAPrecharger)
        {
            // Nothing is written when the inputs are absent or empty.
            if (sorties == null || castsAPrecharger == null || nombre <= 0 || castCount <= 0) return 0;
            if (nombre > sorties.Length) nombre = sorties.Length;
            int count = 0;
            // Stops once the output is full. Later seats are dropped, not reported.
            for (int i = 0; i < nombre && count < castsAPrecharger.Length; i++)
            {
                Corps corps = sorties[i];
                if (corps.corpsGenere) continue;
                if (corps.castVisible < 0 || corps.castVisible >= castCount) continue;
                // Without an authoritative entry for seat i, any in-range visible cast of a
                // non-generated seat is listed.
                if (castsAutoritaires != null && i < castsAutoritaires.Length
                    && corps.castVisible == castsAutoritaires[i]) continue;
                bool doublon = false;
                // Linear duplicate check over what has been written so far, so each cast is listed
                // once.
                for (int j = 0; j < count && !doublon; j++) doublon = castsAPrecharger[j] == corps.castVisible;
                if (!doublon) castsAPrecharger[count++] = corps.castVisible;
            }
            return count;
        }

        /// <summary>
        /// Depart deterministe du repli, non recale par occupation : FNV-1a 32 bits sur les
        /// caracteres du sha256 s'il existe, sinon de l'identifiant, sinon sur l'indice du siege,
        /// puis un melange final ramene dans <paramref name="castCount"/>.
        /// </summary>
        public static int DepartDeriveDuHash(string packageSha256, string characterId, int siege, int castCount)
        {
            // -1 means no cast, the same value Resoudre uses for an unplaced seat.
            if (castCount <= 0) return -1;

            // FNV-1a 32-bit offset basis. 16777619 is the FNV prime.
            uint serveur = 2166136261u;
            bool absorbe = false;
            serveur = AbsorberDansHashServeur(serveur, packageSha256, ref absorbe);
            // The sha takes precedence. characterId is used only when the sha is null or empty,
            // and the seat index only when both are.
            if (!absorbe) serveur = AbsorberDansHashServeur(serveur, characterId, ref absorbe);
            // seat + 1 makes seat 0 still alter the hash.
            if (!absorbe) serveur = (serveur ^ unchecked((uint)(siege + 1))) * 16777619u;

            // Reproductibilite entre processus distincts, donc pas de String.GetHashCode randomise.
            serveur ^= serveur >> 16;
            serveur *= 2246822519u;
            serveur ^= serveur >> 13;
            // The modulo is done on the unsigned value, so the result is never negative.
            return (int)(serveur % (uint)castCount);
        }

        private static uint AbsorberDansHashServeur(uint empreinte, string valeur, ref bool absorbe)
        {
            // Une valeur absente ou vide n'est pas absorbee.
            if (string.IsNullOrEmpty(valeur)) return empreinte;
            for (int c = 0; c < valeur.Length; c++)
            {
                // Each UTF-16 character is XORed as a whole, not byte by byte.
                empreinte = (empreinte ^ valeur[c]) * 16777619u;
            }
            absorbe = true;
            return empreinte;
        }

        private static void Occuper(bool[] occupes, int index)
        {
            if (occupes != null && index >= 0 && index < occupes.Length) occupes[index] = true;
        }

        private static bool EstLibre(bool[] occupes, int index)
        {
            return occupes != null && index >= 0 && index < occupes.Length && !occupes[index];
        }

        private static int PremierLibreDepuis(bool[] occupes, int depart)
        {
            if (occupes == null || occupes.Length == 0) return -1;
            // A negative start is clamped to 0, so the -1 from DepartDeriveDuHash scans from the
            // first cast.
            if (depart < 0) depart = 0;
            for (int k = 0; k < occupes.Length; k++)
            {
                int candidat = (depart + k) % occupes.Length;
                if (!occupes[candidat]) return candidat;
            }
            return -1;
        }

        /// <summary>Ligne de diagnostic, une par siege.</summary>
        public static string Ligne(int siege, Siege entree, Corps sortie)
        {
            return "siege=" + siege
                + " corps=" + (sortie.corpsGenere ? Abrege(sortie.characterId) : "(cast)")
                + " castVisible=" + sortie.castVisible
                + " castAutoritaire=" + entree.castAutoritaire
                + " sha=" + Abrege(entree.packageSha256)
                + " motif=" + (sortie.motif ?? string.Empty);
        }

        public static string Abrege(string valeur)
        {
            if (string.IsNullOrEmpty(valeur)) return "(aucun)";
            // Truncated to 12 characters for log lines. The null and empty cases print "(aucun)".
            return valeur.Length <= 12 ? valeur : valeur.Substring(0, 12);
        }

        /// <summary>
        /// Pont unique <c>MatchmadeSeatLoadoutV26 -> Siege</c> : le meme predicat de repli pour
        /// tous les appelants. Le cast autoritaire est fourni par l'appelant.
        /// </summary>
        public static Siege Depuis(MatchmadeSeatLoadoutV26 loadout, int castAutoritaire, bool corpsPosable)
        {
            // Normalised before reading, so every caller applies the same fallback predicate.
            MatchmadeSeatLoadoutV26 normalise = loadout.Normalise();
            var siege = new Siege();
            siege.servi = normalise.Servi;
            siege.corpsAnnonce = normalise.HasGeneratedCharacter;
            siege.characterId = normalise.CharacterId;
            siege.packageSha256 = normalise.PackageSha256;
            // Posable seulement sur un corps annonce.
            siege.corpsPosable = corpsPosable && siege.corpsAnnonce;
            siege.castAutoritaire = castAutoritaire;
            return siege;
        }
    }
}
