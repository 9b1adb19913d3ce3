using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
	/// <summary>
	/// Cast préféré du joueur avec repli déterministe.
	/// </summary>
	public static class OnlineCastDefault
	{
		/// <summary>Créature de secours de la construction.</summary>
		public const string BuildDefaultCreatureSlug = "general_v2_20260826";

		/// <summary>Longueur maximale du slug envoyé au serveur.</summary>
		public const int MaximumSlugLength = 64;

		private static readonly object Gate = new object();
		private static string preferred = string.Empty;
		private static string preferredOrigin = string.Empty;
		/// <summary>
		/// This changes only when the visible value changes.
		/// </summary>
		private static long generation;

		/// <summary>Cast choisi par le joueur, vide si aucun.</summary>
		public static string Preferred
		{
			get
			{
				lock (Gate)
				{
					return preferred;
				}
			}
		}

		/// <summary>Origine de la dernière écriture.</summary>
		public static string PreferredOrigin
		{
			get
			{
				lock (Gate)
				{
					return preferredOrigin;
				}
			}
		}

		/// <summary>Génération du défaut, incrémentée à chaque changement de valeur.</summary>
		public static long Generation
		{
			get
			{
				lock (Gate)
				{
					return generation;
				}
			}
		}

		/// <summary>Retourne true quand la valeur visible a changé, y compris vers vide.</summary>
		public static bool SetPreferred(string slug, string origin)
		{
			// Normalisation happens outside the lock. An invalid slug becomes empty and clears the
			// preference, returning true if one was set.
			string normalized = NormalizeSlug(slug);
			lock (Gate)
			{
				// The origin is updated even when the value is unchanged, so it names the last
				// writer while the generation stays put.
				preferredOrigin = origin ?? string.Empty;
				if (string.Equals(preferred, normalized, StringComparison.Ordinal))
				{
					return false;
				}
				preferred = normalized;
				generation++;
				return true;
			}
		}

		/// <summary>Trim et refus des valeurs vides, nulles, trop longues ou à caractère de contrôle.</summary>
		public static string NormalizeSlug(string slug)
		{
			if (string.IsNullOrEmpty(slug))
			{
				return string.Empty;
			}
			// Example: "  wolf " becomes "wolf". The 64-char limit applies after trimming. An
			// interior control char empties the result.
			string trimmed = slug.Trim();
			if (trimmed.Length == 0 || trimmed.Length > MaximumSlugLength)
			{
				return string.Empty;
			}
			for (int index = 0; index < trimmed.Length; index++)
			{
				if (char.IsControl(trimmed[index]))
				{
					return string.Empty;
				}
			}
			return trimmed;
		}

		/// <summary>
		/// Ordre préféré, puis défaut de construction, puis premier slug
		/// éligible, puis premier slug du catalogue.
		/// Retourne -1 quand le catalogue est vide.
		/// </summary>
		public static int ResolveIndex(
			string preferredSlug,
			IReadOnlyList<string> orderedSlugs,
			Func<int, bool> isEligible,
			out OnlineCastDefaultSource source)
		{
			if (orderedSlugs == null || orderedSlugs.Count == 0)
			{
				source = OnlineCastDefaultSource.NoCatalog;
				return -1;
			}
			// Find stops at the first matching slug. If that entry is ineligible, the step fails
			// without looking for later duplicates.
			int preferredIndex = Find(
				NormalizeSlug(preferredSlug), orderedSlugs, isEligible);
			if (preferredIndex >= 0)
			{
				source = OnlineCastDefaultSource.Preferred;
				return preferredIndex;
			}
			int buildIndex = Find(BuildDefaultCreatureSlug, orderedSlugs, isEligible);
			if (buildIndex >= 0)
			{
				source = OnlineCastDefaultSource.Build;
				return buildIndex;
			}
			for (int index = 0; index < orderedSlugs.Count; index++)
			{
				// Null or empty entries are skipped.
				if (!string.IsNullOrEmpty(orderedSlugs[index])
					&& (isEligible == null || isEligible(index)))
				{
					source = OnlineCastDefaultSource.FirstEligible;
					return index;
				}
			}
			source = OnlineCastDefaultSource.FirstInCatalog;
			// Index 0 is returned even when it is ineligible or empty, because a non-empty catalog
			// always resolves.
			return 0;
		}

		/// <summary>ResolveIndex sur le défaut courant du processus.</summary>
		public static int ResolveCurrentIndex(
			IReadOnlyList<string> orderedSlugs,
			Func<int, bool> isEligible,
			out OnlineCastDefaultSource source)
		{
			// Preferred is read once. A SetPreferred that runs concurrently may change it right
			// after.
			return ResolveIndex(Preferred, orderedSlugs, isEligible, out source);
		}

		/// <summary>Comparaison de slug sans casse après trim des deux côtés.</summary>
		public static bool SameSlug(string a, string b)
		{
			if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
			{
				return false;
			}
			// Case is ignored, so "Wolf" matches "wolf". An empty side never matches.
			return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
		}

		private static int Find(
			string slug,
			IReadOnlyList<string> orderedSlugs,
			Func<int, bool> isEligible)
		{
			if (string.IsNullOrEmpty(slug))
			{
				return -1;
			}
			for (int index = 0; index < orderedSlugs.Count; index++)
			{
				if (SameSlug(orderedSlugs[index], slug))
				{
					if (isEligible != null && !isEligible(index))
					{
						return -1;
					}
					return index;
				}
			}
			return -1;
		}

		public static void ResetForTests()
		{
			lock (Gate)
			{
				// The three fields are cleared together, under the same lock as the writers.
				preferred = string.Empty;
				preferredOrigin = string.Empty;
				generation = 0L;
			}
		}
	}
}
