using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Liste des articles retires (creatures et cosmetiques) servie par le
    /// serveur, indexee par cle normalisee; un doublon de cle n'est garde
    /// qu'une fois.
    /// </summary>
    public sealed class SolvedexListeDeRetraits
    {
        /// <summary>Revision held before any check.</summary>
        public const long RevisionAbsente = 0;

        /// <summary>
        /// Keys are normalized before both insertion and lookup, so an ordinal comparer is enough.
        /// </summary>
        private readonly Dictionary<string, SolvedexArticleRetire> creaturesParCle = new Dictionary<string, SolvedexArticleRetire>(StringComparer.Ordinal);
        private readonly Dictionary<string, SolvedexArticleRetire> cosmetiquesParCle = new Dictionary<string, SolvedexArticleRetire>(StringComparer.Ordinal);

        public SolvedexListeDeRetraits(long revision, IList<SolvedexArticleRetire> creatures, IList<SolvedexArticleRetire> cosmetiques)
        {
            Revision = revision;
            var creaturesPosees = new List<SolvedexArticleRetire>();
            var cosmetiquesPoses = new List<SolvedexArticleRetire>();
            if (creatures != null)
            {
                for (int i = 0; i < creatures.Count; i++)
                {
                    var article = creatures[i];
                    // A null article gives an empty key and is skipped, so these lists never hold
                    // null.
                    string cle = SolvedexContenuRetire.CleDeCreature(article == null ? null : article.Cle);
                    // The first article for a key wins, and later duplicates are dropped even when
                    // their replacement differs. Example: "Ember" then "ember" keeps only the
                    // first.
                    if (cle.Length > 0 && !creaturesParCle.ContainsKey(cle))
                    {
                        creaturesParCle.Add(cle, article);
                        creaturesPosees.Add(article);
                    }
                }
            }
            if (cosmetiques != null)
            {
                for (int i = 0; i < cosmetiques.Count; i++)
                {
                    var article = cosmetiques[i];
                    string cle = SolvedexContenuRetire.CleDeCosmetique(article == null ? null : article.Cle);
                    if (cle.Length > 0 && !cosmetiquesParCle.ContainsKey(cle))
                    {
                        cosmetiquesParCle.Add(cle, article);
                        cosmetiquesPoses.Add(article);
                    }
                }
            }
            // These lists keep server order and hold exactly the articles indexed above.
            Creatures = creaturesPosees;
            Cosmetiques = cosmetiquesPoses;
        }

        /// <summary>
        /// Revision 0, the value EstPlusAncienne never treats as older.
        /// </summary>
        public static readonly SolvedexListeDeRetraits Aucune = new SolvedexListeDeRetraits(RevisionAbsente, new List<SolvedexArticleRetire>(), new List<SolvedexArticleRetire>());

        public long Revision { get; }
        public IList<SolvedexArticleRetire> Creatures { get; }
        public IList<SolvedexArticleRetire> Cosmetiques { get; }
        public bool EstVide { get { return Creatures.Count == 0 && Cosmetiques.Count == 0; } }

        public SolvedexArticleRetire Creature(string slug)
        {
            SolvedexArticleRetire article;
            // The slug is normalized here, so callers may pass it raw.
            return creaturesParCle.TryGetValue(SolvedexContenuRetire.CleDeCreature(slug), out article) ? article : null;
        }

        public SolvedexArticleRetire Cosmetique(string cle)
        {
            SolvedexArticleRetire article;
            return cosmetiquesParCle.TryGetValue(SolvedexContenuRetire.CleDeCosmetique(cle), out article) ? article : null;
        }

        /// <summary>Comparaison de CONTENU (revision et remplacants compris): deux
        /// listes aux memes articles mais au remplacant different ne sont pas la
        /// meme liste, l'ecran et le store ne montreraient plus le meme article.</summary>
        public bool MemeContenu(SolvedexListeDeRetraits autre)
        {
            // Both sides are deduplicated, so equal counts plus every key found in the other means
            // the same key sets.
            if (autre == null || autre.Revision != Revision
                || autre.Creatures.Count != Creatures.Count || autre.Cosmetiques.Count != Cosmetiques.Count)
                return false;
            for (int i = 0; i < Creatures.Count; i++)
            {
                var moi = Creatures[i];
                var lui = autre.Creature(moi.Cle);
                // Replacements compare after normalization: "Ember" and "ember" count as the same
                // replacement.
                if (lui == null || !string.Equals(
                    SolvedexContenuRetire.CleDeCreature(lui.Remplacant), SolvedexContenuRetire.CleDeCreature(moi.Remplacant), StringComparison.Ordinal))
                    return false;
            }
            for (int i = 0; i < Cosmetiques.Count; i++)
            {
                var moi = Cosmetiques[i];
                var lui = autre.Cosmetique(moi.Cle);
                if (lui == null || !string.Equals(
                    SolvedexContenuRetire.CleDeCosmetique(lui.Remplacant), SolvedexContenuRetire.CleDeCosmetique(moi.Remplacant), StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        public override string ToString()
        {
            var constructeur = new System.Text.StringBuilder();
            constructeur.Append("revision=").Append(Revision)
                .Append(" creatures=").Append(Creatures.Count)
                .Append(" cosmetiques=").Append(Cosmetiques.Count);
            return constructeur.ToString();
        }
    }

    /// <summary>Bilan d'une lecture: ce qui a change depuis la liste tenue.</summary>
    public sealed class SolvedexChangementDeRetraits
    {
        public static readonly SolvedexChangementDeRetraits Rien = new SolvedexChangementDeRetraits(
            false, false, SolvedexListeDeRetraits.Aucune, SolvedexListeDeRetraits.Aucune,
            new List<SolvedexArticleRetire>(), new List<SolvedexArticleRetire>());

        public SolvedexChangementDeRetraits(bool change, bool premiereReception,
            SolvedexListeDeRetraits avant, SolvedexListeDeRetraits apres,
            IList<SolvedexArticleRetire> nouveaux, IList<SolvedexArticleRetire> leves)
        {
            Change = change;
            PremiereReception = premiereReception;
            Avant = avant ?? SolvedexListeDeRetraits.Aucune;
            Apres = apres ?? SolvedexListeDeRetraits.Aucune;
            NouveauxRetraits = nouveaux ?? new List<SolvedexArticleRetire>();
            Leves = leves ?? new List<SolvedexArticleRetire>();
        }

        /// <summary>La liste tenue a change (revision, articles ou remplacants).</summary>
        public bool Change { get; }
        public bool PremiereReception { get; }
        public SolvedexListeDeRetraits Avant { get; }
        public SolvedexListeDeRetraits Apres { get; }
        /// <summary>Retraits de la nouvelle liste absents de la precedente.</summary>
        public IList<SolvedexArticleRetire> NouveauxRetraits { get; }
        /// <summary>Retraits leves (present avant, absent maintenant).</summary>
        public IList<SolvedexArticleRetire> Leves { get; }
    }

    /// <summary>
    /// Lecture de l'objet <c>retired_content</c> de la reponse de capacites —
    /// la liste des articles RETIRES de la boutique.
    /// </summary>
    public static class SolvedexLecteurDeContenuRetire
    {
        public const string Champ = "retired_content";

        /// <summary>Longueur maximale d'un slug ou d'une cle d'article — au-dela
        /// l'article est saute (pas la liste entiere).</summary>
        public const int LongueurMaximaleDUneClef = 64;

        [Serializable]
        private sealed class ListeServie
        {
            public long revision;
            public ArticleServi[] creatures;
            public ArticleServi[] cosmetics;
        }

        [Serializable]
        private sealed class ArticleServi
        {
            public string key;
            public string replacement;
        }

        public static bool TryLire(string corps, out SolvedexListeDeRetraits liste, out string raison)
        {
            liste = null;
            raison = string.Empty;
            // Kept distinct from corps-illisible so that Recevoir can stay silent on a missing
            // body.
            if (string.IsNullOrEmpty(corps)) { raison = "corps-absent"; return false; }
            bool lisible = false;
            var champs = SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(corps, ref lisible);
            if (!lisible) { raison = "corps-illisible"; return false; }
            string brut = null;
            bool present = false;
            // The last occurrence of the field decides. A scalar there sets brut to null, which is
            // refused below as pas-un-objet.
            for (int i = 0; i < champs.Count; i++)
            {
                if (!string.Equals(champs[i].Nom, Champ, StringComparison.Ordinal)) continue;
                present = true;
                // Une valeur scalaire n'est pas une liste: elle est refusee plus bas.
                brut = champs[i].EstUneStructure ? champs[i].Valeur : null;
            }
            // An absent field reads as an empty list at revision 0. Since revision 0 is never
            // older, Poser lets it replace the held list.
            if (!present) { liste = SolvedexListeDeRetraits.Aucune; return true; }
            // An array passes EstUneStructure but is refused here.
            if (!CommencePar(brut, '{')) { raison = Raison("pas-un-objet"); return false; }
            ListeServie servie;
            // Fields missing from the object keep their defaults: revision 0 and null arrays.
            try { servie = JsonUtility.FromJson<ListeServie>(brut); }
            catch (Exception e) { raison = Raison("illisible:" + e.GetType().Name); return false; }
            // A negative revision refuses the whole list, whereas a bad article is only skipped.
            if (servie == null || servie.revision < 0) { raison = Raison("revision-invalide"); return false; }
            int sautes = 0;
            var creatures = Articles(servie.creatures, "creature", ref sautes);
            var cosmetiques = Articles(servie.cosmetics, "cosmetic", ref sautes);
            liste = new SolvedexListeDeRetraits(servie.revision, creatures, cosmetiques);
            // Success with a non-empty reason means some articles were skipped, and Recevoir logs
            // it as a warning.
            if (sautes > 0) raison = "articles-sautes=" + sautes;
            return true;
        }

        private static string Raison(string cause) { return "retired_content-" + cause; }

        private static List<SolvedexArticleRetire> Articles(ArticleServi[] servis, string genre, ref int sautes)
        {
            var articles = new List<SolvedexArticleRetire>();
            if (servis == null) return articles;
            for (int i = 0; i < servis.Length; i++)
            {
                var servi = servis[i];
                string cle = servi == null ? string.Empty : (servi.key ?? string.Empty).Trim();
                // Keys are trimmed. An empty key or one over 64 characters skips the article and
                // counts it.
                if (cle.Length == 0 || cle.Length > LongueurMaximaleDUneClef) { sautes++; continue; }
                string remplacant = (servi.replacement ?? string.Empty).Trim();
                // An over-long replacement becomes empty, but the article stays and is not
                // counted.
                if (remplacant.Length > LongueurMaximaleDUneClef) remplacant = string.Empty;
                articles.Add(new SolvedexArticleRetire(genre, cle, remplacant));
            }
            return articles;
        }

        private static bool CommencePar(string brut, char attendu)
        {
            if (string.IsNullOrEmpty(brut)) return false;
            for (int i = 0; i < brut.Length; i++)
                if (!char.IsWhiteSpace(brut[i])) return brut[i] == attendu;
            return false;
        }
    }

    public static class SolvedexContenuRetire
    {
        public const string Tag = "SOLVEDEX_CONTENU_RETIRE";

        /// <summary>Cle d'une creature: le slug, normalise en NFC et en
        /// minuscules.</summary>
        public static string CleDeCreature(string slug)
        {
            if (string.IsNullOrEmpty(slug)) return string.Empty;
            // Example: "  Ember " gives "ember". Under NFC, "e" followed by a combining acute
            // accent becomes the single "é", so both spellings share a key.
            string canonique = slug.Trim();
            try { canonique = canonique.Normalize(System.Text.NormalizationForm.FormC); }
            catch (ArgumentException) { /* suite UTF-16 ill-formee: gardee telle quelle */ }
            return canonique.ToLowerInvariant();
        }

        /// <summary>Cle d'un cosmetique: la cle serveur, en minuscules.</summary>
        public static string CleDeCosmetique(string cle)
        {
            // Unlike creature keys, there is no NFC here, so two encodings of the same accented
            // key stay distinct.
            return string.IsNullOrEmpty(cle) ? string.Empty : cle.Trim().ToLowerInvariant();
        }

        // ----- la liste vivante --------------------------------------------

        private static SolvedexListeDeRetraits s_servie = SolvedexListeDeRetraits.Aucune;
        /// <summary>
        /// Stays false until the first list is posed, and only ResetForTests sets it back.
        /// </summary>
        private static bool s_recue;
        /// <summary>
        /// Only ever grows; ResetForTests is its only reset.
        /// </summary>
        private static long s_plusHauteRevisionVue;
        private static long s_generation;

        /// <summary>La liste servie par le serveur. Remplacee d'un bloc.</summary>
        public static SolvedexListeDeRetraits Servie { get { return s_servie; } }
        /// <summary>Une liste a-t-elle deja ete posee?</summary>
        public static bool Recue { get { return s_recue; } }
        /// <summary>S'incremente a chaque liste reellement changee et a chaque
        /// pose des retraits de la release.</summary>
        public static long Generation { get { return s_generation; } }

        /// <summary>Lit la reponse de capacites et transforme la liste de retraits.
        /// Un corps illisible ne touche RIEN: remplacer une liste valide par rien
        /// au motif d'un corps illisible rendrait a l'utilisatrice les articles
        /// qu'on venait de lui retirer.</summary>
        public static SolvedexChangementDeRetraits Recevoir(string corpsCapacites, string source)
        {
            SolvedexListeDeRetraits lue;
            string raison;
            // On failure, the held list, highest revision and generation stay as they were.
            if (!SolvedexLecteurDeContenuRetire.TryLire(corpsCapacites, out lue, out raison))
            {
                // Corps absent: silence, pas un avertissement par lancement.
                if (!string.Equals(raison, "corps-absent", StringComparison.Ordinal))
                    Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " source=" + (source ?? "(inconnue)") + " lecture=refusee raison=" + raison + " consequence=liste-precedente-gardee");
                return SolvedexChangementDeRetraits.Rien;
            }
            if (raison.Length > 0)
                Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " source=" + (source ?? "(inconnue)") + " " + raison);
            return Poser(lue, source);
        }

        /// <summary>Vrai si la reponse de capacites porte une liste de revision
        /// STRICTEMENT plus ancienne que celle tenue. Une liste d'egale revision
        /// n'est pas plus ancienne.</summary>
        public static bool EstPlusAncienQueLaListeTenue(string corpsCapacites)
        {
            SolvedexListeDeRetraits lue;
            string raison;
            // Before the first reception nothing counts as older, and an unreadable body is not
            // older either.
            return s_recue && SolvedexLecteurDeContenuRetire.TryLire(corpsCapacites, out lue, out raison) && EstPlusAncienne(lue);
        }

        /// <summary>Une liste de revision strictement plus ancienne que la plus
        /// haute vue (hors revision absente) ne remplace pas la liste tenue: la
        /// liste la plus jeune fait foi.</summary>
        private static bool EstPlusAncienne(SolvedexListeDeRetraits lue)
        {
            // Example: with 5 as the highest seen, revision 4 is older, 5 is not, and 0 never is.
            return lue != null && lue.Revision != SolvedexListeDeRetraits.RevisionAbsente
                && lue.Revision < s_plusHauteRevisionVue;
        }

        /// <summary>Pose une liste lue et dit ce qui a change. La generation
        /// n'avance que sur un changement reel.</summary>
        public static SolvedexChangementDeRetraits Poser(SolvedexListeDeRetraits lue, string source)
        {
            var avant = s_servie;
            bool premiere = !s_recue;
            lue = lue ?? SolvedexListeDeRetraits.Aucune;
            // The first reception is accepted whatever its revision.
            if (!premiere && EstPlusAncienne(lue))
            {
                // Reponse plus ancienne que la plus haute revision vue: la liste
                // la plus jeune fait foi.
                Debug.Log("[SolvedexContentUpdates] " + Tag + " source=" + (source ?? "(inconnue)") + " lecture=ignoree cause=revision-anterieure revision=" + lue.Revision + " tenue=" + s_plusHauteRevisionVue + " consequence=liste-tenue-gardee");
                return SolvedexChangementDeRetraits.Rien;
            }
            // Recorded before the content check, so a same-content response still raises the
            // highest revision seen.
            s_recue = true;
            if (lue.Revision > s_plusHauteRevisionVue) s_plusHauteRevisionVue = lue.Revision;
            // The first reception never stops here, so it always returns a change marked
            // PremiereReception.
            if (!premiere && lue.MemeContenu(avant)) return SolvedexChangementDeRetraits.Rien;
            s_servie = lue;
            var nouveaux = new List<SolvedexArticleRetire>();
            var leve = new List<SolvedexArticleRetire>();
            // Diff by normalized key: new articles are in lue only, lifted ones in avant only. A
            // change of replacement alone lands in neither list, yet Change is true.
            for (int i = 0; i < lue.Creatures.Count; i++)
                if (avant.Creature(lue.Creatures[i].Cle) == null) nouveaux.Add(lue.Creatures[i]);
            for (int i = 0; i < lue.Cosmetiques.Count; i++)
                if (avant.Cosmetique(lue.Cosmetiques[i].Cle) == null) nouveaux.Add(lue.Cosmetiques[i]);
            for (int i = 0; i < avant.Creatures.Count; i++)
                if (lue.Creature(avant.Creatures[i].Cle) == null) leve.Add(avant.Creatures[i]);
            for (int i = 0; i < avant.Cosmetiques.Count; i++)
                if (lue.Cosmetique(avant.Cosmetiques[i].Cle) == null) leve.Add(avant.Cosmetiques[i]);
            // An empty first list is not a change and leaves the generation alone. After that,
            // every posed list differs from the held one.
            bool aChange = premiere ? !lue.EstVide : true;
            if (aChange) s_generation++;
            Debug.Log("[SolvedexContentUpdates] " + Tag + " source=" + (source ?? "(inconnue)") + " " + lue + " premiere=" + (premiere ? 1 : 0) + " nouveaux=" + Joindre(nouveaux) + " leves=" + Joindre(leve) + " generation=" + s_generation);
            return new SolvedexChangementDeRetraits(aChange, premiere, avant, lue, nouveaux, leve);
        }

        // ----- retraits portes par la release --------------------------------

        private static string s_releaseDeclarante = string.Empty;
        private static readonly HashSet<string> s_creaturesDeLaRelease = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> s_cosmetiquesDeLaRelease = new HashSet<string>(StringComparer.Ordinal);

        public static string ReleaseDeclarante { get { return s_releaseDeclarante; } }

        /// <summary>Remplace les retraits portes par la release; avance aussi la
        /// generation.</summary>
        public static void PoserLesRetraitsDeLaRelease(string release,
            IList<KeyValuePair<string, string>> genreEtCle)
        {
            // Replaces rather than merges: the previous release's sets are cleared first.
            s_creaturesDeLaRelease.Clear();
            s_cosmetiquesDeLaRelease.Clear();
            s_releaseDeclarante = release ?? string.Empty;
            if (genreEtCle != null)
            {
                for (int i = 0; i < genreEtCle.Count; i++)
                {
                    string genre = genreEtCle[i].Key;
                    // Kinds must be exactly "creature" or "cosmetic"; any other kind is ignored.
                    if (string.Equals(genre, "creature", StringComparison.Ordinal))
                    {
                        string cle = CleDeCreature(genreEtCle[i].Value);
                        if (cle.Length > 0) s_creaturesDeLaRelease.Add(cle);
                    }
                    else if (string.Equals(genre, "cosmetic", StringComparison.Ordinal))
                    {
                        string cle = CleDeCosmetique(genreEtCle[i].Value);
                        if (cle.Length > 0) s_cosmetiquesDeLaRelease.Add(cle);
                    }
                }
            }
            // Advances on every call, even with the same set or an empty one.
            s_generation++;
            if (s_creaturesDeLaRelease.Count + s_cosmetiquesDeLaRelease.Count > 0)
                Debug.Log("[SolvedexContentUpdates] " + Tag + " source=release release=" + s_releaseDeclarante
                    + " creatures=" + s_creaturesDeLaRelease.Count
                    + " cosmetiques=" + s_cosmetiquesDeLaRelease.Count
                    + " generation=" + s_generation);
        }

        public static int NombreDeRetraitsDeLaRelease { get { return s_creaturesDeLaRelease.Count + s_cosmetiquesDeLaRelease.Count; } }

        /// <summary>Vrai si aucun retrait n'est connu, ni de la release ni du
        /// serveur.</summary>
        public static bool AucunRetrait { get { return s_servie.EstVide && s_creaturesDeLaRelease.Count == 0 && s_cosmetiquesDeLaRelease.Count == 0; } }

        // ----- l'interrogation du store ------------------------------------

        public static bool CreatureRetiree(string slug)
        {
            string cle = CleDeCreature(slug);
            // An empty key is never retired. Any other key is retired when either the server or
            // the release lists it.
            return cle.Length > 0 && (s_servie.Creature(cle) != null || s_creaturesDeLaRelease.Contains(cle));
        }

        /// <summary>Retrait porte par la release seule.</summary>
        public static bool CreatureRetireeDeLaRelease(string slug)
        {
            // Empty keys are never added, so an empty slug gives false here too.
            return s_creaturesDeLaRelease.Contains(CleDeCreature(slug));
        }

        public static bool CosmetiqueRetire(string cle)
        {
            string normalisee = CleDeCosmetique(cle);
            return normalisee.Length > 0 && (s_servie.Cosmetique(normalisee) != null || s_cosmetiquesDeLaRelease.Contains(normalisee));
        }

        /// <summary>Remplaçant d'une creature retirée selon la liste SERVIE,
        /// vide si l'article ne figure pas dans un retrait serveur.</summary>
        public static string RemplacantDeCreature(string slug)
        {
            // Only the served list carries replacements, so a release-only retirement gives an
            // empty string.
            var article = s_servie.Creature(slug);
            return article != null ? article.Remplacant : string.Empty;
        }

        /// <summary>Remplaçant d'un cosmétique retiré, même règle que
        /// pour les creatures.</summary>
        public static string RemplacantDuCosmetique(string cle)
        {
            var article = s_servie.Cosmetique(cle);
            return article != null ? article.Remplacant : string.Empty;
        }

        public static void ResetForTests()
        {
            s_servie = SolvedexListeDeRetraits.Aucune;
            s_recue = false;
            s_plusHauteRevisionVue = 0;
            s_generation = 0;
            s_releaseDeclarante = string.Empty;
            s_creaturesDeLaRelease.Clear();
            s_cosmetiquesDeLaRelease.Clear();
        }

        private static string Joindre(IList<SolvedexArticleRetire> articles)
        {
            if (articles == null || articles.Count == 0) return "(aucun)";
            var constructeur = new System.Text.StringBuilder();
            for (int i = 0; i < articles.Count; i++)
            {
                if (i > 0) constructeur.Append(',');
                constructeur.Append(articles[i]);
            }
            return constructeur.ToString();
        }
    }

    /// <summary>
    /// Lit <c>default_creature</c> dans la reponse de capacites.
    /// </summary>
    public static class SolvedexLecteurDeCreatureParDefaut
    {
        public const string Champ = "default_creature";

        /// <summary>Longueur maximale d'un slug: un champ hors bornes est
        /// refuse, pas tronque.</summary>
        public const int LongueurMaximale = 64;

        /// <summary>Lit la valeur serveur depuis l'objet de capacites.</summary>
        /// <returns>
        /// <c>true</c> si le champ est ABSENT (rien a changer: on garde ce
        /// qu'on savait) ou PORTE un slug valide, dont il est rendu dans
        /// <paramref name="slug"/>. <c>false</c> si le corps est absent ou
        /// illisible, ou si le champ est present mais mal forme.
        /// </returns>
        public static bool TryLire(string corps, out string slug, out string raison)
        {
            slug = string.Empty;
            raison = string.Empty;
            if (string.IsNullOrEmpty(corps)) { raison = "corps-absent"; return false; }
            bool lisible = false;
            var champs = SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(corps, ref lisible);
            if (!lisible) { raison = "corps-illisible"; return false; }
            for (int i = 0; i < champs.Count; i++)
            {
                // The first matching field decides here, unlike retired_content where the last one
                // does.
                if (!string.Equals(champs[i].Nom, Champ, StringComparison.Ordinal)) continue;
                // A JSON null is not a string and is refused as pas-un-texte.
                if (!champs[i].EstUnTexte) { raison = Raison("pas-un-texte"); return false; }
                string valeur = (champs[i].Valeur ?? string.Empty).Trim();
                // The trimmed slug must be 1 to 64 characters with no control character.
                if (valeur.Length == 0 || valeur.Length > LongueurMaximale || ContientUnControle(valeur))
                { raison = Raison("mal-forme"); return false; }
                slug = valeur;
                return true;
            }
            // When the field is absent, the result is true with an empty slug.
            return true;
        }

        private static string Raison(string cause) { return "default_creature-" + cause; }

        private static bool ContientUnControle(string texte)
        {
            for (int i = 0; i < texte.Length; i++) if (char.IsControl(texte[i])) return true;
            return false;
        }
    }
}
