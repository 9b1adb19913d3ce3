/*
 * Holds fifteen face-appearance values, three elements times five axes, as sbyte fields in index
 * order element * 5 + axis. It validates them the same way on every entry point. TryCreate,
 * TryAvec and TryLireLeBloc all pass through RefusDeValeur, so the visible axis stays within -1..1
 * and the other axes within -100..100. EcrireLeBloc and TryLireLeBloc use a 16-byte block: the
 * count byte 3 followed by the fifteen values as two's-complement bytes.
 */
using System;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Garde pure et immuable des quinze valeurs d'apparence faciale.
    /// Les valeurs ont l'ordre LeftEye, RightEye, Mouth et le champ Visible,
    /// X, Y, TailleBasePourcentage, RotationZ. Les refus, l'ordre et
    /// l'encodage binaire sont communs aux deux chemins en ligne.
    /// </summary>
    public readonly struct ReglagesDuVisageV30 : IEquatable<ReglagesDuVisageV30>
    {
        public const int NombreDElements = 3;
        public const int NombreDAxes = 5;
        public const int NombreDeValeurs =
            NombreDElements * NombreDAxes;
        public const int Minimum = -100;
        public const int Maximum = 100;

        public const int ElementOeilGauche = 0;
        public const int ElementOeilDroit = 1;
        public const int ElementBouche = 2;
        public const int AxeVisible = 0;
        public const int AxeX = 1;
        public const int AxeY = 2;
        public const int AxeTaille = 3;
        public const int AxeRotation = 4;

        /// <summary>
        /// These names are indexed by element and by axis, and they build the element.axis suffix
        /// of refusal codes.
        /// </summary>
        public static readonly string[] NomsDesElements =
            { "left_eye", "right_eye", "mouth" };
        public static readonly string[] NomsDesAxes =
            { "visible", "x", "y", "scale", "rotation" };

        public const string RefusLongueur = "face_settings_length_invalid";
        public const string RefusHorsBorne = "face_settings_value_out_of_range";

        /// <summary>
        /// The index is element * 5 + axis. For example, mouth.y is 2 * 5 + 2 = 12.
        /// </summary>
        private readonly sbyte v0;
        private readonly sbyte v1;
        private readonly sbyte v2;
        private readonly sbyte v3;
        private readonly sbyte v4;
        private readonly sbyte v5;
        private readonly sbyte v6;
        private readonly sbyte v7;
        private readonly sbyte v8;
        private readonly sbyte v9;
        private readonly sbyte v10;
        private readonly sbyte v11;
        private readonly sbyte v12;
        private readonly sbyte v13;
        private readonly sbyte v14;

        /// <summary>
        /// One count byte plus fifteen values gives 16 bytes.
        /// </summary>
        public const int OctetsDuBloc = 1 + NombreDeValeurs;

        /// <summary>
        /// Needs at least fifteen entries. The callers here pass only range-checked arrays.
        /// </summary>
        private ReglagesDuVisageV30(sbyte[] v)
        {
            v0 = v[0]; v1 = v[1]; v2 = v[2]; v3 = v[3]; v4 = v[4];
            v5 = v[5]; v6 = v[6]; v7 = v[7]; v8 = v[8]; v9 = v[9];
            v10 = v[10]; v11 = v[11]; v12 = v[12]; v13 = v[13]; v14 = v[14];
        }

        public static ReglagesDuVisageV30 Defaut
        {
            // All zeros, which passes validation because 0 is allowed on every axis.
            get { return default(ReglagesDuVisageV30); }
        }

        public int this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return v0;
                    case 1: return v1;
                    case 2: return v2;
                    case 3: return v3;
                    case 4: return v4;
                    case 5: return v5;
                    case 6: return v6;
                    case 7: return v7;
                    case 8: return v8;
                    case 9: return v9;
                    case 10: return v10;
                    case 11: return v11;
                    case 12: return v12;
                    case 13: return v13;
                    case 14: return v14;
                    // An index outside 0..14 reads as 0 rather than throwing.
                    default: return 0;
                }
            }
        }

        public int Valeur(int element, int axe)
        {
            if (element < 0 || element >= NombreDElements
                || axe < 0 || axe >= NombreDAxes)
                return 0;
            // An invalid element or axis also reads as 0.
            return this[element * NombreDAxes + axe];
        }

        public bool EstDefaut
        {
            get
            {
                for (int i = 0; i < NombreDeValeurs; i++)
                {
                    if (this[i] != 0)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Expects an index from 0 to 14. For example, index 8 with value 150 has axis 8 % 5 = 3
        /// (scale) and element 8 / 5 = 1, giving face_settings_value_out_of_range:right_eye.scale.
        /// </summary>
        public static string RefusDeValeur(int index, long valeur)
        {
            int axe = index % NombreDAxes;
            bool bon = axe == AxeVisible
                ? valeur >= -1 && valeur <= 1
                : valeur >= Minimum && valeur <= Maximum;
            return bon ? null
                : RefusHorsBorne + ":"
                + NomsDesElements[index / NombreDAxes]
                + "." + NomsDesAxes[axe];
        }

        /// <summary>
        /// Taking long values lets oversized input be range-checked before narrowing. The loop
        /// stops at the first refusal, and reglages stays default.
        /// </summary>
        public static bool TryCreate(long[] valeurs,
            out ReglagesDuVisageV30 reglages, out string refus)
        {
            reglages = default(ReglagesDuVisageV30);
            if (valeurs == null || valeurs.Length != NombreDeValeurs)
            {
                refus = RefusLongueur;
                return false;
            }
            sbyte[] sortie = new sbyte[NombreDeValeurs];
            for (int i = 0; i < NombreDeValeurs; i++)
            {
                refus = RefusDeValeur(i, valeurs[i]);
                if (refus != null)
                    return false;
                // The cast cannot wrap, because the value was just checked to lie within
                // -100..100.
                sortie[i] = (sbyte)valeurs[i];
            }
            reglages = new ReglagesDuVisageV30(sortie);
            refus = null;
            return true;
        }

        public static bool TryCreate(int[] valeurs,
            out ReglagesDuVisageV30 reglages, out string refus)
        {
            if (valeurs == null)
            {
                reglages = default(ReglagesDuVisageV30);
                refus = RefusLongueur;
                return false;
            }
            // Widens and delegates, so both overloads share one set of length and range checks.
            long[] larges = new long[valeurs.Length];
            for (int i = 0; i < valeurs.Length; i++)
                larges[i] = valeurs[i];
            return TryCreate(larges, out reglages, out refus);
        }

        public int[] Valeurs()
        {
            int[] sortie = new int[NombreDeValeurs];
            for (int i = 0; i < NombreDeValeurs; i++)
                sortie[i] = this[i];
            return sortie;
        }

        public bool TryAvec(int element, int axe, int valeur,
            out ReglagesDuVisageV30 resultat)
        {
            // Works on a fresh copy; resultat stays this on every failure, and the refusal text is
            // dropped.
            int[] sortie = Valeurs();
            resultat = this;
            if (element < 0 || element >= NombreDElements
                || axe < 0 || axe >= NombreDAxes)
                return false;
            // For example, TryAvec(ElementBouche, AxeVisible, 2) writes index 10 and then fails,
            // since visible allows only -1..1.
            sortie[element * NombreDAxes + axe] = valeur;
            string refus;
            ReglagesDuVisageV30 nouveau;
            if (!TryCreate(sortie, out nouveau, out refus))
                return false;
            resultat = nouveau;
            return true;
        }

        public bool Equals(ReglagesDuVisageV30 autre)
        {
            for (int i = 0; i < NombreDeValeurs; i++)
            {
                if (this[i] != autre[i])
                    return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is ReglagesDuVisageV30 && Equals(
                (ReglagesDuVisageV30)obj);
        }

        public override int GetHashCode()
        {
            // Mixes all fifteen values in index order, so equal settings hash equally, in line
            // with Equals.
            int hash = 17;
            for (int i = 0; i < NombreDeValeurs; i++)
                hash = hash * 31 + this[i];
            return hash;
        }

        public static bool operator ==(
            ReglagesDuVisageV30 a, ReglagesDuVisageV30 b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(
            ReglagesDuVisageV30 a, ReglagesDuVisageV30 b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Encode exactement compteur + quinze valeurs dans un espace pré-
        /// alloué. Les horizons de charge restent la responsabilité de leur
        /// écrivain canonique.
        /// </summary>
        public void EcrireLeBloc(byte[] sortie, int debut)
        {
            // The caller must provide 16 bytes from debut. Values are stored as two's-complement,
            // so -1 becomes 0xFF.
            sortie[debut] = NombreDElements;
            for (int i = 0; i < NombreDeValeurs; i++)
                sortie[debut + 1 + i] = unchecked((byte)(sbyte)this[i]);
        }

        /// <summary>
        /// Lit un bloc seul dans les frontières [debut,fin). Le curseur n'est
        /// déplacé qu'après compteur et quinze valeurs valides complets.
        /// </summary>
        public static bool TryLireLeBloc(byte[] donnees, ref int curseur,
            int fin, out ReglagesDuVisageV30 reglages, out string refus)
        {
            reglages = default(ReglagesDuVisageV30);
            refus = null;
            // Any failure leaves curseur unchanged. At least one byte is needed to read the count.
            if (donnees == null || curseur < 0 || fin > donnees.Length
                || fin - curseur < 1)
            {
                refus = "seat_appearance_truncated:face.count";
                return false;
            }
            // The count is checked before the remaining length, so a wrong count is reported even
            // when the data is also short.
            if (donnees[curseur] != NombreDElements)
            {
                refus = "seat_appearance_face_count_invalid";
                return false;
            }
            if (fin - curseur < OctetsDuBloc)
            {
                refus = "seat_appearance_truncated:face";
                return false;
            }
            sbyte[] sortie = new sbyte[NombreDeValeurs];
            for (int i = 0; i < NombreDeValeurs; i++)
            {
                // Each byte is reinterpreted as signed. For example, 0x96 becomes -106 and is
                // refused on any axis.
                sbyte valeur = unchecked((sbyte)donnees[curseur + 1 + i]);
                if (RefusDeValeur(i, valeur) != null)
                {
                    refus = "seat_appearance_face_value_out_of_range:"
                        + NomsDesElements[i / NombreDAxes]
                        + "." + NomsDesAxes[i % NombreDAxes];
                    return false;
                }
                sortie[i] = valeur;
            }
            // The cursor advances 16 bytes only after every value has passed.
            curseur += OctetsDuBloc;
            reglages = new ReglagesDuVisageV30(sortie);
            return true;
        }

        public override string ToString()
        {
            // Uses the invariant culture, giving fixed text such as [0,-1,...] whatever the
            // locale.
            StringBuilder sortie = new StringBuilder("[");
            for (int i = 0; i < NombreDeValeurs; i++)
            {
                if (i > 0)
                    sortie.Append(',');
                sortie.Append(this[i].ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            }
            return sortie.Append(']').ToString();
        }
    }
}
