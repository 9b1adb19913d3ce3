/*
 * Validates and holds the reward keys that decorate a seat's appearance. There are nineteen opaque
 * ASCII strings, laid out as five card slots, five effect slots, one creature slot and eight
 * emote-wheel slots. Alongside them sit an optional face setting and an optional disc skin. Keys
 * arrive as one full array, as four groups, or as two separately revised parts (the visible eleven
 * and the wheel eight), which TryAssembler joins when their seat and revision match. Factories
 * report a refusal code instead of throwing, and adding a face or disc yields a new object.
 * SeatAppearanceV29 pairs the joined rewards with a schema-2 view and derives the schema version
 * from which extras are known.
 */
using System;
using System.Text;
namespace SOLVEDEX.Net.Skeleton {
    /// <summary>
    /// Immutable set of reward keys. Face and disc each carry their own "known" flag, so an unset
    /// face stays distinct from a default one.
    /// </summary>
    public sealed class SeatRewardsV29 {
        public const int NombreDeClesDeCarte = 5;
        public const int NombreDeClesDEffets = 5;
        public const int NombreDeClesDeCreature = 1;
        public const int NombreDEmplacementsDeRoue = 8;
        /// <summary>
        /// 11 visible keys (5 + 5 + 1); with the 8 wheel slots the full layout holds 19, indices 0
        /// to 18.
        /// </summary>
        public const int NombreDeClesVisibles = NombreDeClesDeCarte + NombreDeClesDEffets + NombreDeClesDeCreature;
        public const int NombreDeCles = NombreDeClesVisibles + NombreDEmplacementsDeRoue;
        /// <summary>
        /// Since RefusDeCle rejects every non-ASCII character before checking length, the character
        /// count it compares here equals the byte count.
        /// </summary>
        public const int MaximumKeyBytes = 64;

        public const int IndexIcone = 0;
        public const int IndexCadre = 1;
        public const int IndexBanniere = 2;
        public const int IndexTitre = 3;
        public const int IndexMedaille = 4;
        /// <summary>
        /// Effects start at 5, the creature at 10 and the wheel at 11; the single Index constants
        /// must stay consistent with these derived starts and with the name arrays below.
        /// </summary>
        public const int PremierIndexDesEffets = NombreDeClesDeCarte;
        public const int IndexAura = 5;
        public const int IndexTraineeDeDash = 6;
        public const int IndexEffetDApparition = 7;
        public const int IndexEffetDeVictoire = 8;
        public const int IndexPalette = 9;
        public const int PremierIndexDeLaCreature = PremierIndexDesEffets + NombreDeClesDEffets;
        public const int IndexFaceplate = PremierIndexDeLaCreature;
        public const int PremierIndexDeRoue = PremierIndexDeLaCreature + NombreDeClesDeCreature;
        /// <summary>
        /// Positions in these arrays match the offsets within each group; NomDuChamp uses them to
        /// build labels such as card.banner for index 2.
        /// </summary>
        public readonly static string[] NomsDeLaCarte = { "icon", "frame", "banner", "title", "medal" };
        public readonly static string[] NomsDesEffets = { "aura", "dash_trail", "spawn_effect", "victory_effect", "palette" };
        public readonly static string[] NomsDeLaCreature = { "faceplate" };

        // Uninterpreted ASCII keys, in card, effects, creature and wheel order.
        private readonly string[] cles;
        /// <summary>
        /// Meaningful only when visageConnu is true; MemesClesQue and ToString ignore it otherwise.
        /// </summary>
        private readonly ReglagesDuVisageV30 visage;
        private readonly bool visageConnu;
        /// <summary>
        /// Stored as empty rather than null; an empty skin with disqueConnu true is a known but
        /// blank disc, which ToString prints as "-".
        /// </summary>
        private readonly string skinDeDisque;
        private readonly bool disqueConnu;
        /// <summary>
        /// All nineteen keys empty, with neither face nor disc known.
        /// </summary>
        public readonly static SeatRewardsV29 Vide = new SeatRewardsV29(new string[NombreDeCles]);

        public const string NomDuSkinDeDisque = "disc.skin";

        /// <summary>
        /// Copies into a fresh nineteen-slot array and turns null into empty, so stored keys are
        /// never null and later changes to the caller's array do not reach this instance; the
        /// argument must have at least nineteen entries.
        /// </summary>
        private SeatRewardsV29(string[] cles) {
            this.cles = new string[NombreDeCles];
            for (int index = 0; index < NombreDeCles; index++) this.cles[index] = cles[index] ?? string.Empty;
        }
        private SeatRewardsV29(string[] cles, ReglagesDuVisageV30 visage, bool visageConnu,
                               string skinDeDisque, bool disqueConnu)
            : this(cles) {
            this.visage = visage; this.visageConnu = visageConnu;
            this.skinDeDisque = skinDeDisque ?? string.Empty; this.disqueConnu = disqueConnu;
        }

        public ReglagesDuVisageV30 Visage { get { return visage; } }
        public bool VisageConnu { get { return visageConnu; } }

        // Renvoie une nouvelle instance ; l'instance déjà matérialisée n'est jamais altérée.
        public SeatRewardsV29 AvecLeVisage(ReglagesDuVisageV30 reglages) {
            // The keys array is copied again by the base constructor, and the current disc state
            // is carried over unchanged.
            return new SeatRewardsV29(cles, reglages, true, skinDeDisque, disqueConnu);
        }

        public string SkinDeDisque { get { return skinDeDisque ?? string.Empty; } }
        public bool DisqueConnu { get { return disqueConnu; } }

        // La clé opaque du skin de disque (« disc.skin ») ; une clé vide est admise.
        public bool TryAvecLeDisque(string skin, out SeatRewardsV29 recompenses, out string refus) {
            recompenses = null; refus = null;
            // Only a non-empty skin is checked, with the rules of RefusDeCle and reported under
            // disc.skin; null or empty is accepted and stored as empty.
            if (!string.IsNullOrEmpty(skin)) {
                refus = RefusDeCle(skin, NomDuSkinDeDisque);
                if (refus != null) return false;
            }
            // The current face is kept, which is why TryAssembler applies the face before the
            // disc.
            recompenses = new SeatRewardsV29(cles, visage, visageConnu, skin, true);
            return true;
        }

        public string Icone { get { return cles[IndexIcone]; } }
        public string Cadre { get { return cles[IndexCadre]; } }
        public string Banniere { get { return cles[IndexBanniere]; } }
        public string Titre { get { return cles[IndexTitre]; } }
        public string Medaille { get { return cles[IndexMedaille]; } }
        public string Aura { get { return cles[IndexAura]; } }
        public string TraineeDeDash { get { return cles[IndexTraineeDeDash]; } }
        public string EffetDApparition { get { return cles[IndexEffetDApparition]; } }
        public string EffetDeVictoire { get { return cles[IndexEffetDeVictoire]; } }
        public string Palette { get { return cles[IndexPalette]; } }
        public string Faceplate { get { return cles[IndexFaceplate]; } }
        public string Emote(int index) {
            // A slot outside 0..7 yields empty rather than throwing; slot 3 reads overall index
            // 14.
            if (index < 0 || index >= NombreDEmplacementsDeRoue) return string.Empty;
            return cles[PremierIndexDeRoue + index];
        }
        public string Cle(int index) {
            return index < 0 || index >= NombreDeCles ? string.Empty : cles[index];
        }
        /// <summary>
        /// Looks only at the keys; a known face or disc does not make the set non-empty.
        /// </summary>
        public bool EstVide {
            get { for (int index = 0; index < NombreDeCles; index++) if (cles[index].Length != 0) return false; return true; }
        }
        /// <summary>
        /// Maps an overall index to the label used in refusal codes, e.g. 14 gives emote_wheel[3]
        /// and 10 gives creature.faceplate; anything outside 0..18 gives "?".
        /// </summary>
        public static string NomDuChamp(int index) {
            if (index >= IndexIcone && index < NombreDeClesDeCarte)
                return "card." + NomsDeLaCarte[index - IndexIcone];
            if (index >= PremierIndexDesEffets && index < PremierIndexDesEffets + NombreDeClesDEffets)
                return "effects." + NomsDesEffets[index - PremierIndexDesEffets];
            if (index >= PremierIndexDeLaCreature && index < PremierIndexDeLaCreature + NombreDeClesDeCreature)
                return "creature." + NomsDeLaCreature[index - PremierIndexDeLaCreature];
            if (index >= PremierIndexDeRoue && index < NombreDeCles)
                return "emote_wheel[" + (index - PremierIndexDeRoue).ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
            return "?";
        }

        /// <summary>
        /// Groups are checked in card, effects, creature, wheel order, so only the first
        /// wrong-sized group is reported; the keys themselves are validated by the array overload.
        /// </summary>
        public static bool TryCreate(string[] carte, string[] effets, string[] creature, string[] roue,
                                     out SeatRewardsV29 recompenses, out string refus) {
            recompenses = null; refus = null;
            if (carte == null || carte.Length != NombreDeClesDeCarte) { refus = "seat_appearance_card_invalid"; return false; }
            if (effets == null || effets.Length != NombreDeClesDEffets) { refus = "seat_appearance_effects_invalid"; return false; }
            if (creature == null || creature.Length != NombreDeClesDeCreature) {
                refus = "seat_appearance_creature_invalid"; return false;
            }
            if (roue == null || roue.Length != NombreDEmplacementsDeRoue) { refus = "seat_appearance_emote_wheel_invalid"; return false; }
            string[] toutesLesCles = new string[NombreDeCles];
            // Each group lands at its fixed start; null entries pass through here and become empty
            // in the constructor.
            Array.Copy(carte, 0, toutesLesCles, IndexIcone, NombreDeClesDeCarte);
            Array.Copy(effets, 0, toutesLesCles, PremierIndexDesEffets, NombreDeClesDEffets);
            Array.Copy(creature, 0, toutesLesCles, PremierIndexDeLaCreature, NombreDeClesDeCreature);
            Array.Copy(roue, 0, toutesLesCles, PremierIndexDeRoue, NombreDEmplacementsDeRoue);
            return TryCreate(toutesLesCles, out recompenses, out refus);
        }
        public static bool TryCreate(string[] toutesLesCles, out SeatRewardsV29 recompenses,
                                     out string refus) {
            recompenses = null; refus = null;
            // An array of any length other than nineteen is refused before any key is inspected.
            if (toutesLesCles == null || toutesLesCles.Length != NombreDeCles) { refus = "seat_appearance_rewards_invalid"; return false; }
            // Les clés absentes normalisées à "" sont admises ; les autres doivent ressembler
            // à des clés opaques ASCII courtes, sans jamais les interpréter.
            refus = PremierRefus(toutesLesCles, 0, NombreDeCles);
            if (refus != null) return false;
            recompenses = new SeatRewardsV29(toutesLesCles);
            return true;
        }

        // L'ordre reste visibles puis roue, indépendamment de l'ordre d'arrivée
        // des deux revisions.
        public static bool TryAssembler(SeatRewardsPartV29 visibles, SeatRewardsPartV29 roue,
                                        out SeatRewardsV29 recompenses, out string refus) {
            recompenses = null; refus = null;
            // Parameters are matched by role: the first must be the visible part and the second
            // the wheel part, with equal seat and revision; any other combination, including a
            // null, gives the same mismatch code.
            if (visibles == null || roue == null
                || visibles.Partie != PartieDesRecompensesV29.Visibles
                || roue.Partie != PartieDesRecompensesV29.Roue
                || visibles.Seat != roue.Seat || visibles.Revision != roue.Revision) {
                refus = "seat_rewards_parts_mismatch";
                return false;
            }
            string[] ensemble = new string[NombreDeCles];
            for (int index = 0; index < NombreDeCles; index++)
                ensemble[index] = index < NombreDeClesVisibles ? visibles.CleCanonique(index) : roue.CleCanonique(index);
            // Keys are validated once more here through the full-array overload.
            if (!TryCreate(ensemble, out recompenses, out refus)) return false;
            // Face and disc are taken only from the wheel part; the face is applied first so the
            // disc step keeps it.
            if (roue.VisageConnu) recompenses = recompenses.AvecLeVisage(roue.Visage);
            if (roue.DisqueConnu) {
                // A disc requires a known face, so a wheel part carrying a disc without a face is
                // refused and the partial result discarded.
                if (!roue.VisageConnu) { recompenses = null; refus = "seat_appearance_disc_without_face"; return false; }
                // The disc skin is validated at this point, since the part's AvecLeDisque does not
                // check it.
                if (!recompenses.TryAvecLeDisque(roue.SkinDeDisque, out recompenses, out refus)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first refusal in index order over debut..debut+nombre-1, or null; null and
        /// empty keys are skipped as absent. Example: a tab at index 1 gives
        /// seat_appearance_reward_key_not_printable:card.frame.
        /// </summary>
        internal static string PremierRefus(string[] toutesLesCles, int debut, int nombre) {
            for (int index = debut; index < debut + nombre; index++) {
                string valeur = toutesLesCles[index];
                if (string.IsNullOrEmpty(valeur)) continue;
                string refus = RefusDeCle(valeur, NomDuChamp(index));
                if (refus != null) return refus;
            }
            return null;
        }
        /// <summary>
        /// Unlike PremierRefus, this refuses an empty key. Characters are scanned in order, so the
        /// first bad one decides between not_ascii and not_printable, and length is checked only
        /// once all pass: a 70-character ASCII key gives too_long, but with one accented letter it
        /// gives not_ascii.
        /// </summary>
        public static string RefusDeCle(string valeur, string champ) {
            if (string.IsNullOrEmpty(valeur)) return "seat_appearance_reward_key_invalid:" + champ;
            for (int index = 0; index < valeur.Length; index++) {
                char c = valeur[index];
                if (c > 127) return "seat_appearance_reward_key_not_ascii:" + champ;
                // Control characters below 32 and DEL are refused; space through tilde are
                // allowed.
                if (c < 32 || c == 127) return "seat_appearance_reward_key_not_printable:" + champ;
            }
            return valeur.Length <= MaximumKeyBytes ? null : "seat_appearance_reward_key_too_long:" + champ;
        }

        // Égalité ordinale stricte des clés, du visage et du disque.
        public bool MemesClesQue(SeatRewardsV29 autre) {
            // The face is compared with its != operator only when both sides know it; an unknown
            // face is ignored whatever the field holds.
            if (autre == null || autre.visageConnu != visageConnu ||
                (visageConnu && autre.visage != visage)) return false;
            if (autre.disqueConnu != disqueConnu ||
                (disqueConnu && !string.Equals(autre.SkinDeDisque, SkinDeDisque, StringComparison.Ordinal)))
                return false;
            // Keys compare ordinally, so case and exact characters matter; empty equals empty, and
            // null never occurs after construction.
            for (int index = 0; index < NombreDeCles; index++) {
                if (!string.Equals(cles[index], autre.cles[index], StringComparison.Ordinal)) return false;
            }
            return true;
        }
        /// <summary>
        /// Gives e.g. card=[a,-,-,-,-] effects=[...] creature=[-] wheel=[...], then face= and disc=
        /// only when each is known; a default face prints as defaut.
        /// </summary>
        public override string ToString() {
            StringBuilder texte = new StringBuilder(112);
            texte.Append("card=");
            AjouterLeGroupe(texte, IndexIcone, NombreDeClesDeCarte);
            texte.Append(" effects=");
            AjouterLeGroupe(texte, PremierIndexDesEffets, NombreDeClesDEffets);
            texte.Append(" creature=");
            AjouterLeGroupe(texte, PremierIndexDeLaCreature, NombreDeClesDeCreature);
            texte.Append(" wheel=");
            AjouterLeGroupe(texte, PremierIndexDeRoue, NombreDEmplacementsDeRoue);
            if (visageConnu)
                texte.Append(" face=").Append(
                    visage.EstDefaut ? "defaut" : visage.ToString());
            if (disqueConnu)
                texte.Append(" disc=").Append(SkinDeDisque.Length == 0 ? "-" : SkinDeDisque);
            return texte.ToString();
        }
        private void AjouterLeGroupe(StringBuilder texte, int debut, int nombre) {
            AjouterLesCles(texte, cles, debut, nombre);
        }

        // Présentation partagée avec SeatRewardsPartV29.
        internal static void AjouterLesCles(StringBuilder texte, string[] cles, int debut, int nombre) {
            texte.Append('[');
            for (int offset = 0; offset < nombre; offset++) {
                if (offset > 0) texte.Append(',');
                string cle = cles[debut + offset] ?? string.Empty;
                texte.Append(cle.Length == 0 ? "-" : cle.Length <= 24 ? cle : cle.Substring(0, 24) + "...");
            }
            texte.Append(']');
        }
    }

    // Une revision de l'un des deux tiroirs d'un siege, avant leur jonction.
    public sealed class SeatRewardsPartV29 {
        /// <summary>
        /// Always a full nineteen-slot array, but only slots in this part's range hold keys; the
        /// rest stay null and are read as empty.
        /// </summary>
        private readonly string[] cles;
        public string SkinDeDisque { get; } = string.Empty;

        /// <summary>
        /// Stores the given array as is; TryCreate passes a freshly built one.
        /// </summary>
        private SeatRewardsPartV29(PartieDesRecompensesV29 partie, int seat, uint revision,
                                   string[] cles, string nomDuSiege) {
            Partie = partie; Seat = seat; Revision = revision; this.cles = cles; NomDuSiege = nomDuSiege;
        }
        // Copie de la roue avec son visage et son disque.
        private SeatRewardsPartV29(SeatRewardsPartV29 roue, ReglagesDuVisageV30 visage, bool visageConnu,
                                   string skinDeDisque, bool disqueConnu)
            : this(roue.Partie, roue.Seat, roue.Revision, roue.cles, roue.NomDuSiege) {
            // The copy reuses the original's keys array and seat name and only replaces face and
            // disc state.
            Visage = visage; VisageConnu = visageConnu; SkinDeDisque = skinDeDisque ?? string.Empty;
            DisqueConnu = disqueConnu;
        }
        public ReglagesDuVisageV30 Visage { get; }
        public bool VisageConnu { get; }
        public bool DisqueConnu { get; }
        public SeatRewardsPartV29 AvecLeVisage(ReglagesDuVisageV30 visage) {
            // Only a wheel part can carry a face or a disc; on a visible part these return null
            // instead of a copy.
            return Partie == PartieDesRecompensesV29.Roue
                ? new SeatRewardsPartV29(this, visage, true, SkinDeDisque, DisqueConnu) : null;
        }
        /// <summary>
        /// The skin is not validated here and no face is required; both rules are enforced when
        /// TryAssembler joins the parts.
        /// </summary>
        public SeatRewardsPartV29 AvecLeDisque(string skin) {
            return Partie == PartieDesRecompensesV29.Roue
                ? new SeatRewardsPartV29(this, Visage, VisageConnu, skin, true) : null;
        }
        public PartieDesRecompensesV29 Partie { get; }
        public int Seat { get; }
        public uint Revision { get; }
        // Nom du siège, porté par la partie visible uniquement ; null s'il est
        // absent. La roue emportant un nom est refusée à la création.
        public string NomDuSiege { get; }
        /// <summary>
        /// The visible part covers indices 0..10, and any other part value the wheel range 11..18.
        /// </summary>
        public static int Debut(PartieDesRecompensesV29 partie) {
            return partie == PartieDesRecompensesV29.Visibles ? SeatRewardsV29.IndexIcone : SeatRewardsV29.PremierIndexDeRoue;
        }
        public static int Nombre(PartieDesRecompensesV29 partie) {
            return partie == PartieDesRecompensesV29.Visibles
                ? SeatRewardsV29.NombreDeClesVisibles : SeatRewardsV29.NombreDEmplacementsDeRoue;
        }
        public string CleCanonique(int index) {
            int debut = Debut(Partie);
            // Indices outside this part's range, negative or past 18 included, read as empty,
            // letting TryAssembler take each slot from the proper part.
            return index < debut || index >= debut + Nombre(Partie) ? string.Empty : (cles[index] ?? string.Empty);
        }
        /// <summary>
        /// Overload for a part without a seat name.
        /// </summary>
        public static bool TryCreate(PartieDesRecompensesV29 partie, int seat, uint revision,
                                     string[] cles, out SeatRewardsPartV29 resultat, out string refus) {
            return TryCreate(partie, seat, revision, cles, null, out resultat, out refus);
        }
        public static bool TryCreate(PartieDesRecompensesV29 partie, int seat, uint revision,
                                     string[] cles, string nomDuSiege,
                                     out SeatRewardsPartV29 resultat, out string refus) {
            resultat = null; refus = null;
            if (partie != PartieDesRecompensesV29.Visibles && partie != PartieDesRecompensesV29.Roue) {
                refus = "seat_rewards_part_unknown";
                return false;
            }
            // Even a single part must be given in the full nineteen-slot layout, its keys at their
            // overall indices.
            if (cles == null || cles.Length != SeatRewardsV29.NombreDeCles) {
                refus = "seat_appearance_rewards_invalid";
                return false;
            }
            // Only this part's own range is validated; keys elsewhere in the array are ignored and
            // dropped by the copy below.
            refus = SeatRewardsV29.PremierRefus(cles, Debut(partie), Nombre(partie));
            if (refus != null) return false;
            // An empty name counts as absent and is stored as null.
            string signal = string.IsNullOrEmpty(nomDuSiege) ? null : nomDuSiege;
            if (signal != null) {
                // A name on the wheel part is refused outright; on the visible part the check is
                // left to SeatAppearanceWireV29.RefusDuNom.
                refus = partie == PartieDesRecompensesV29.Roue
                    ? "seat_rewards_name_on_wheel"
                    : SeatAppearanceWireV29.RefusDuNom(signal);
                if (refus != null) return false;
            }
            string[] propres = new string[SeatRewardsV29.NombreDeCles];
            // Copying just the part's range into a new array drops foreign keys and detaches the
            // stored keys from the caller's array.
            Array.Copy(cles, Debut(partie), propres, Debut(partie), Nombre(partie));
            resultat = new SeatRewardsPartV29(partie, seat, revision, propres, signal);
            return true;
        }

        public override string ToString() {
            StringBuilder texte = new StringBuilder(80);
            texte.Append(Partie == PartieDesRecompensesV29.Visibles ? "visibles=" : "roue=");
            SeatRewardsV29.AjouterLesCles(texte, cles, Debut(Partie), Nombre(Partie));
            // The seat name itself is never printed, only whether one is present.
            if (Partie == PartieDesRecompensesV29.Visibles)
                texte.Append(NomDuSiege == null ? " nom=absent" : " nom=signe");
            else if (VisageConnu) {
                texte.Append(" face=").Append(
                    Visage.EstDefaut ? "defaut" : Visage.ToString());
                // The disc is shown only under a known face, mirroring the rule TryAssembler
                // enforces.
                if (DisqueConnu)
                    texte.Append(" disc=").Append(SkinDeDisque.Length == 0 ? "-" : SkinDeDisque);
            }
            return texte.ToString();
        }
    }

    /// <summary>
    /// Joins a schema-2 appearance view with its reward keys; seat and revision are read from the
    /// view alone.
    /// </summary>
    public sealed class SeatAppearanceV29 {
        private SeatAppearanceV29(SeatAppearanceV27 vueSchema2, SeatRewardsV29 recompenses) {
            VueSchema2 = vueSchema2; Recompenses = recompenses;
        }
        public SeatAppearanceV27 VueSchema2 { get; }
        public SeatRewardsV29 Recompenses { get; }
        public int Seat { get { return VueSchema2.Seat; } }
        public uint Revision { get { return VueSchema2.Revision; } }
        public byte SchemaVersion {
            // Disc takes precedence over face: a known disc gives SchemaVersionDisque, else a
            // known face gives SchemaVersionVisage, else the base SchemaVersion.
            get { return Recompenses.DisqueConnu ? SeatAppearanceWireV29.SchemaVersionDisque : Recompenses.VisageConnu ? SeatAppearanceWireV29.SchemaVersionVisage : SeatAppearanceWireV29.SchemaVersion; }
        }
        public static bool TryCreate(SeatAppearanceV27 vueSchema2, SeatRewardsV29 recompenses,
                                     out SeatAppearanceV29 apparence, out string refus) {
            apparence = null; refus = null;
            if (vueSchema2 == null) { refus = "seat_appearance_absent"; return false; }
            // The view must be at the placements schema version of SeatAppearanceWireV27; any
            // other version is refused.
            if (vueSchema2.SchemaVersion != SeatAppearanceWireV27.SchemaVersionPlacements) {
                refus = "seat_appearance_schema3_view_not_schema2"; return false;
            }
            if (recompenses == null) { refus = "seat_appearance_rewards_absent"; return false; }
            apparence = new SeatAppearanceV29(vueSchema2, recompenses);
            return true;
        }
        /// <summary>
        /// True only when the views match byte for byte and the rewards match by MemesClesQue; a
        /// null argument gives false.
        /// </summary>
        public bool MemeOctetsQue(SeatAppearanceV29 autre) {
            return autre != null && VueSchema2.MemeOctetsQue(autre.VueSchema2)
                && Recompenses.MemesClesQue(autre.Recompenses);
        }
        /// <summary>
        /// Joins the view text, the derived schema version and the rewards text, separated by
        /// spaces.
        /// </summary>
        public override string ToString() { return VueSchema2?.ToString() + " schema=" + SchemaVersion.ToString() + " " + Recompenses?.ToString(); }
    }
}
