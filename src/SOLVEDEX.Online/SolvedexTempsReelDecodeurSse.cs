using System;
using System.Collections.Generic;
using System.Text;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Interprétation d'un flux SSE, et rien d'autre : aucun réseau, aucune horloge. Un flux coupé
    /// en plein milieu d'un caractère, d'une ligne ou d'un événement donne la même réponse que le
    /// même flux envoyé d'un bloc.
    /// </summary>
    /// <remarks>
    /// Une ligne qui dépasse la longueur maximale est refusée au lieu d'être tronquée, et la borne
    /// vaut aussi pour les lignes ignorées. Tronquer une `data` la rendrait fausse ; ignorer une
    /// ligne géante reviendrait à lire sans limite. Les `data` d'un même événement sont bornées
    /// ensemble par la même longueur.
    /// </remarks>
    public sealed class SolvedexTempsReelDecodeurSse
    {
        public const string ErreurLigneTropLongue = "ligne-trop-longue";
        public const string ErreurEvenementTropLong = "evenement-trop-long";

        private readonly int longueurMaxi;

        // Le tampon de ligne commence petit et grandit jusqu'à la borne.
        private byte[] ligne = new byte[1024];
        private int longueurDeLigne;
        private readonly StringBuilder donnees = new StringBuilder(256);
        private bool apresUnRetourChariot;
        private bool aDesDonnees;
        private string erreur;

        /// <summary>Borne par défaut : 16 Kio par ligne.</summary>
        public SolvedexTempsReelDecodeurSse()
            : this(SolvedexTempsReelContrat.LongueurMaxiDeLigneOctets)
        {
        }

        public SolvedexTempsReelDecodeurSse(int longueurMaxiDeLigne)
        {
            if (longueurMaxiDeLigne < 8) throw new ArgumentOutOfRangeException("longueurMaxiDeLigne");
            longueurMaxi = longueurMaxiDeLigne;
        }

        public string Erreur
        {
            get { return erreur; }
        }

        public bool EnErreur
        {
            get { return erreur != null; }
        }

        /// <summary>
        /// Retourne Faux au premier débordement : rien de ce qui suit n'est alors interprété.
        /// </summary>
        public bool Ajouter(byte[] octets, int debut, int longueur, List<string> charges)
        {
            // The error sticks. Every later call returns false without reading, so recovering
            // needs a new decoder.
            if (erreur != null) return false;
            // A null or empty chunk is a no-op that reports success.
            if (octets == null || longueur <= 0) return true;
            if (debut < 0 || longueur > octets.Length - debut) throw new ArgumentOutOfRangeException("longueur");
            int fin = debut + longueur;
            for (int i = debut; i < fin; i++)
            {
                byte c = octets[i];
                // An LF right after a CR is swallowed, so CRLF ends one line, not two. The flag
                // survives between calls, so a CR at the end of one chunk and an LF at the start
                // of the next still count once.
                if (c == 0x0A)
                {
                    if (apresUnRetourChariot)
                    {
                        apresUnRetourChariot = false;
                    }
                    else if (!TraiterLaLigne(charges))
                    {
                        return false;
                    }
                }
                else if (c == 0x0D)
                {
                    if (!TraiterLaLigne(charges)) return false;
                    apresUnRetourChariot = true;
                }
                else
                {
                    apresUnRetourChariot = false;
                    // Checked before storing, so a line of exactly longueurMaxi bytes is accepted
                    // and the next byte fails. Line terminators do not count.
                    if (longueurDeLigne >= longueurMaxi)
                    {
                        erreur = ErreurLigneTropLongue;
                        return false;
                    }
                    if (longueurDeLigne == ligne.Length)
                        Array.Resize(ref ligne, Math.Min(longueurMaxi, ligne.Length * 2));
                    ligne[longueurDeLigne++] = c;
                }
            }
            return true;
        }

        private bool TraiterLaLigne(List<string> charges)
        {
            int n = longueurDeLigne;
            longueurDeLigne = 0;

            // Ligne vide : l'événement se ferme et se distribue.
            if (n == 0)
            {
                // A blank line with no data line before it dispatches nothing. A lone "data" line
                // dispatches an empty string.
                Distribuer(charges);
                return true;
            }

            // Commentaire.
            if (ligne[0] == (byte)':') return true;

            int deuxPoints = Array.IndexOf(ligne, (byte)':', 0, n);
            int longueurDuChamp = deuxPoints < 0 ? n : deuxPoints;

            // Seul le champ data est retenu ; event, id et retry sont ignorés.
            if (longueurDuChamp != 4 || ligne[0] != (byte)'d' || ligne[1] != (byte)'a'
                || ligne[2] != (byte)'t' || ligne[3] != (byte)'a') return true;

            int debutDeLaValeur = deuxPoints < 0 ? n : deuxPoints + 1;
            // Only one leading space is removed. "data:  x" keeps " x".
            if (debutDeLaValeur < n && ligne[debutDeLaValeur] == (byte)' ') debutDeLaValeur++;
            int longueurDeLaValeur = n - debutDeLaValeur;

            // Vérifié avant d'écrire, sinon un événement refusé resterait au tampon suivant.
            if (donnees.Length + longueurDeLaValeur + 1 > longueurMaxi)
            {
                erreur = ErreurEvenementTropLong;
                return false;
            }
            // La valeur est décodée en UTF-8 depuis les octets de la ligne.
            if (longueurDeLaValeur > 0)
                donnees.Append(Encoding.UTF8.GetString(ligne, debutDeLaValeur, longueurDeLaValeur));
            donnees.Append('\n');
            aDesDonnees = true;
            return true;
        }

        private void Distribuer(List<string> charges)
        {
            if (!aDesDonnees) return;
            // La dernière fin de ligne n'appartient pas à la charge.
            string charge = donnees.ToString(0, donnees.Length - 1);
            donnees.Length = 0;
            aDesDonnees = false;
            // With a null list the event is still consumed, then dropped.
            if (charges != null) charges.Add(charge);
        }
    }
}
