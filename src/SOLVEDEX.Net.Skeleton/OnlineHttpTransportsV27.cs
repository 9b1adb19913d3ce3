/*
 * Declares asynchronous HTTP transport interfaces that each take a target Uri and a TimeSpan and
 * return a Task of a result. The file also holds their reply structs, a fetch-state enum and a
 * seat-appearance slot kind.
 */
using System;
using System.Threading.Tasks;

namespace SOLVEDEX.Net.Skeleton
{
    public enum EtatDeRecuperationV27 : byte
    {
        Inerte = 0,
        EnVol = 1,
        Servie = 2,
        Repli = 3
    }

    /// <summary>
    /// SupprimerAsync returns a plain int rather than a reply struct.
    /// </summary>
    public interface IEdgegapSelfStopTransport
    {
        Task<int> SupprimerAsync(Uri cible, string jeton, TimeSpan delai);
    }

    public interface ISeatAppearanceTransportV27
    {
        /// <summary>
        /// Besides the body bytes and the TimeSpan, it also takes an int limit, plafondOctets.
        /// </summary>
        Task<SeatAppearanceHttpReponseV27> PosterAsync(Uri cible, byte[] corps, TimeSpan delai, int plafondOctets);
    }

    public interface ITransportDeSondeHttpsV27
    {
        Task<IssueDeSondeHttpsV27> SonderAsync(Uri cible, TimeSpan delai);
    }

    public struct IssueDeSondeHttpsV27
    {
        public bool Repondu;
        public int Statut;
        public string Raison;
        public string Detail;
    }

    public struct SeatAppearanceHttpReponseV27
    {
        public bool Transport;
        public int Statut;
        public byte[] Corps;
        public string Raison;
    }

    public enum SeatAppearanceSlotKind : byte
    {
        None = 0,
        Catalog = 1,
        Generated = 2
    }
}
