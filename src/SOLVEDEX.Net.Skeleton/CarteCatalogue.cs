namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Une carte du catalogue de la partie : son identifiant, sa clé, sa scène, ses
    /// caractéristiques et ses noms anglais et français.
    /// </summary>
    public sealed class CarteDuCatalogue
    {
        /// <summary>
        /// Cle and CheminDeScene are stored as given and may be null. Only the two names are
        /// normalised.
        /// </summary>
        public CarteDuCatalogue(int id, string cle, string cheminDeScene, bool rotation, bool nuit, string nomAnglais, string nomFrancais)
        {
            Id = id;
            Cle = cle;
            CheminDeScene = cheminDeScene;
            Rotation = rotation;
            Nuit = nuit;
            // A missing name becomes empty, so ANomsReels only has to test lengths.
            NomAnglais = nomAnglais ?? string.Empty;
            NomFrancais = nomFrancais ?? string.Empty;
        }

        /// <summary>Identifiant stable de la carte.</summary>
        public int Id { get; }

        /// <summary>Clé stable de la carte.</summary>
        public string Cle { get; }

        /// <summary>Chemin de scène Unity de cette carte.</summary>
        public string CheminDeScene { get; }

        public bool Rotation { get; }

        /// <summary>Vrai si c'est une carte de nuit.</summary>
        public bool Nuit { get; }

        /// <summary>Nom anglais de la carte ; chaîne vide quand il n'est pas connu.</summary>
        public string NomAnglais { get; }

        /// <summary>Nom français de la carte ; chaîne vide quand il n'est pas connu.</summary>
        public string NomFrancais { get; }

        /// <summary>Vrai quand les deux noms sont connus.</summary>
        public bool ANomsReels => NomAnglais.Length > 0 && NomFrancais.Length > 0;
    }
}
