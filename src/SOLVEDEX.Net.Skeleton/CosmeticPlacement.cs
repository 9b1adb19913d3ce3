using System;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// La position, l'orientation et la taille d'UN cosmétique porté, en sept
    /// nombres entiers de -100 à +100.
    ///
    /// Des entiers et pas des flottants : chaque axe traverse le fil sur un
    /// octet signé et sert de clé, et deux entiers égaux se comparent sans
    /// surprise. La traduction en mètres, degrés et facteur appartient au jeu.
    /// </summary>
    public readonly struct CosmeticPlacement : IEquatable<CosmeticPlacement>
    {
        /// <summary>
        /// Each axis lies in -100..100, which fits an sbyte (-128..127).
        /// </summary>
        public const int NombreDeValeurs = 7;
        public const int Minimum = -100;
        public const int Maximum = 100;

        /// <summary>Rang de chaque axe dans l'ordre canonique. Changer un rang,
        /// c'est changer l'ordre des octets dans le fil.</summary>
        public const int AxeX = 0;
        public const int AxeY = 1;
        public const int AxeZ = 2;
        public const int AxeTangage = 3;
        public const int AxeLacet = 4;
        public const int AxeRoulis = 5;
        public const int AxeTaille = 6;

        /// <summary>Noms des axes dans l'ordre canonique
        /// (x, y, z, pitch, yaw, roll, scale).</summary>
        public static readonly string[] NomsDesAxes =
        {
            "x", "y", "z", "pitch", "yaw", "roll", "scale"
        };

        public const string RefusLongueur = "placement_length_invalid";
        public const string RefusHorsBorne = "placement_value_out_of_range";

        /// <summary>Le refus pour une valeur hors borne, avec le nom de l'axe ;
        /// null si la valeur est dans la borne.</summary>
        public static string RefusDeValeur(int axe, long valeur)
        {
            // The value is taken as a long so that wide inputs are checked before any narrowing.
            // An axis rank outside 0..6 is named "?".
            return valeur < Minimum || valeur > Maximum
                ? "placement_value_out_of_range:" + (axe >= 0 && axe < NombreDeValeurs ? NomsDesAxes[axe] : "?")
                : null;
        }

        /// <summary>
        /// With seven sbyte fields, the default value is all zeros, which is Defaut.
        /// </summary>
        private readonly sbyte x;
        private readonly sbyte y;
        private readonly sbyte z;
        private readonly sbyte pitch;
        private readonly sbyte yaw;
        private readonly sbyte roll;
        private readonly sbyte scale;

        /// <summary>N'existe que validé, par <see cref="TryCreate(int, int, int, int, int, int, int, out CosmeticPlacement, out string)"/> :
        /// aucun chemin ne fabrique une position hors borne.</summary>
        private CosmeticPlacement(int x, int y, int z, int pitch, int yaw, int roll, int scale)
        {
            // These casts rely on the bounds check in TryCreate. Unchecked, 200 would wrap to -56.
            this.x = (sbyte)x;
            this.y = (sbyte)y;
            this.z = (sbyte)z;
            this.pitch = (sbyte)pitch;
            this.yaw = (sbyte)yaw;
            this.roll = (sbyte)roll;
            this.scale = (sbyte)scale;
        }

        /// <summary>La position par défaut : tous les axes à zéro.</summary>
        public static CosmeticPlacement Defaut { get { return default(CosmeticPlacement); } }

        // Ordre canonique : X,Y,Z,Pitch,Yaw,Roll,Scale.
        public int X { get { return x; } }
        public int Y { get { return y; } }
        public int Z { get { return z; } }
        public int Tangage { get { return pitch; } }
        public int Lacet { get { return yaw; } }
        public int Roulis { get { return roll; } }
        public int Taille { get { return scale; } }

        /// <summary>Vrai quand AUCUN axe n'a bougé.</summary>
        public bool EstDefaut
        {
            get { return x == 0 && y == 0 && z == 0 && pitch == 0 && yaw == 0 && roll == 0 && scale == 0; }
        }

        /// <summary>L'axe par son rang canonique ; zéro pour un rang inconnu.</summary>
        public int this[int axe]
        {
            get
            {
                switch (axe)
                {
                    case AxeX: return x;
                    case AxeY: return y;
                    case AxeZ: return z;
                    case AxeTangage: return pitch;
                    case AxeLacet: return yaw;
                    case AxeRoulis: return roll;
                    case AxeTaille: return scale;
                    // An unknown rank gives 0, so Normalise and OctetDuFil return 0 instead of
                    // throwing.
                    default: return 0;
                }
            }
        }

        /// <summary>L'axe rapporté à la borne, en flottant de -1 à 1.</summary>
        public float Normalise(int axe)
        {
            // For example, -100 gives -1.0 and 50 gives 0.5.
            return this[axe] / 100f;
        }

        public static bool TryCreate(int x, int y, int z, int pitch, int yaw, int roll, int scale, out CosmeticPlacement placement, out string refus)
        {
            placement = default(CosmeticPlacement);
            // The chain stops at the first bad axis in canonical order, so x is reported before
            // scale.
            refus = RefusDeValeur(AxeX, x) ?? RefusDeValeur(AxeY, y) ?? RefusDeValeur(AxeZ, z)
                ?? RefusDeValeur(AxeTangage, pitch) ?? RefusDeValeur(AxeLacet, yaw)
                ?? RefusDeValeur(AxeRoulis, roll) ?? RefusDeValeur(AxeTaille, scale);
            if (refus != null)
            {
                return false;
            }

            placement = new CosmeticPlacement(x, y, z, pitch, yaw, roll, scale);
            return true;
        }

        /// <summary>Tableau de sept, dans l'ordre CANONIQUE.</summary>
        public static bool TryCreate(int[] valeurs, out CosmeticPlacement placement, out string refus)
        {
            placement = default(CosmeticPlacement);
            // The length is checked before indexing.
            if (valeurs == null || valeurs.Length != NombreDeValeurs)
            {
                refus = RefusLongueur;
                return false;
            }

            return TryCreate(valeurs[0], valeurs[1], valeurs[2], valeurs[3], valeurs[4], valeurs[5], valeurs[6], out placement, out refus);
        }

        /// <summary>Valeurs lues en <c>long</c>, ramenées ici après le contrôle
        /// de borne.</summary>
        public static bool TryCreate(long[] valeurs, out CosmeticPlacement placement, out string refus)
        {
            placement = default(CosmeticPlacement);
            if (valeurs == null || valeurs.Length != NombreDeValeurs)
            {
                refus = RefusLongueur;
                return false;
            }

            var ramenees = new int[NombreDeValeurs];
            for (var index = 0; index < NombreDeValeurs; index++)
            {
                // Checking before the int cast matters: 4294967296 cast to int is 0, which would
                // pass the later check.
                if (valeurs[index] < Minimum || valeurs[index] > Maximum)
                {
                    refus = "placement_value_out_of_range:" + NomsDesAxes[index];
                    return false;
                }

                ramenees[index] = (int)valeurs[index];
            }

            return TryCreate(ramenees, out placement, out refus);
        }

        /// <summary>Version de l'axe <paramref name="axe"/> changée, les six
        /// autres inchangées. Refus net hors borne.</summary>
        public bool TryAvec(int axe, int valeur, out CosmeticPlacement placement, out string refus)
        {
            placement = this;
            // An invalid axis rank is refused with the length refusal, not the range one.
            if (axe < 0 || axe >= NombreDeValeurs)
            {
                refus = RefusLongueur;
                return false;
            }

            var valeurs = EnTableau();
            valeurs[axe] = valeur;
            if (!TryCreate(valeurs, out placement, out refus))
            {
                // TryCreate set placement to default on failure, so this is restored.
                placement = this;
                return false;
            }

            return true;
        }

        /// <summary>Les sept valeurs dans l'ordre CANONIQUE.</summary>
        public int[] EnTableau()
        {
            // Each call returns a new array, so callers may modify it, as TryAvec does.
            return new int[] { x, y, z, pitch, yaw, roll, scale };
        }

        /// <summary>L'octet du fil de l'axe — complément à deux d'un octet
        /// signé sur 8, dans l'ordre CANONIQUE.</summary>
        public byte OctetDuFil(int axe)
        {
            // For example, -1 becomes 0xFF and -100 becomes 0x9C.
            return unchecked((byte)(sbyte)this[axe]);
        }

        public bool Equals(CosmeticPlacement autre)
        {
            return x == autre.x && y == autre.y && z == autre.z
                && pitch == autre.pitch && yaw == autre.yaw && roll == autre.roll && scale == autre.scale;
        }

        public override bool Equals(object autre)
        {
            return autre is CosmeticPlacement && Equals((CosmeticPlacement)autre);
        }

        public static bool operator ==(CosmeticPlacement a, CosmeticPlacement b) { return a.Equals(b); }
        public static bool operator !=(CosmeticPlacement a, CosmeticPlacement b) { return !a.Equals(b); }

        public override int GetHashCode()
        {
            // Equal placements always hash equal. Overflow wraps in C#'s default unchecked
            // context.
            return (((((x * 31 + y) * 31 + z) * 31 + pitch) * 31 + yaw) * 31 + roll) * 31 + scale;
        }

        /// <summary>Les sept valeurs entre crochets, dans l'ordre canonique.</summary>
        public override string ToString()
        {
            // The capacity allows up to four characters per value ("-100") plus a separator, for
            // seven values.
            var sb = new StringBuilder(7 * 5);
            sb.Append('[');
            for (var index = 0; index < NombreDeValeurs; index++)
            {
                if (index > 0)
                {
                    sb.Append(',');
                }

                sb.Append(this[index].ToString(CultureInfo.InvariantCulture));
            }

            sb.Append(']');
            return sb.ToString();
        }
    }
}
