using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
	/// <summary>
	/// Publication process-scope des slugs attestés du catalogue de cast,
	/// dans l'ordre serveur.
	/// </summary>
	public static class OnlineCastCatalogSlugs
	{
		private static readonly object Gate = new object();
		/// <summary>
		/// Publish replaces this array and never edits it, so an array already returned by Current
		/// does not change under its reader.
		/// </summary>
		private static string[] current = Array.Empty<string>();

		public static IReadOnlyList<string> Current
		{
			get
			{
				lock (Gate)
				{
					return current;
				}
			}
		}

		public static bool IsPublished
		{
			get
			{
				lock (Gate)
				{
					return current.Length > 0;
				}
			}
		}

		public static void Publish(IReadOnlyList<string> orderedSlugs)
		{
			Publish(orderedSlugs, null);
		}

		/// <summary>
		/// Publie le catalogue ordonné et la liste noire des morts.
		/// Un slug mort absent du nouveau catalogue ne redevient pas
		/// simplement «inconnu» : il porte un verdict de refus permanent.
		/// </summary>
		public static void Publish(
			IReadOnlyList<string> orderedSlugs,
			IEnumerable<string> retiredSlugs)
		{
			if (orderedSlugs == null)
			{
				throw new ArgumentNullException("orderedSlugs");
			}
			// The copy detaches the published list from later changes the caller makes. A single
			// empty slug throws before the lock, so the previous catalog stays in place.
			string[] copy = new string[orderedSlugs.Count];
			for (int index = 0; index < copy.Length; index++)
			{
				if (string.IsNullOrEmpty(orderedSlugs[index]))
				{
					throw new ArgumentException(
						"Cast slugs must be non-empty.", "orderedSlugs");
				}
				copy[index] = orderedSlugs[index];
			}
			// Retired slugs match case-insensitively and after trimming, unlike catalog slugs,
			// which are kept exactly as given. Duplicates collapse, so RetiredCount counts
			// distinct slugs.
			HashSet<string> publishedRetired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (retiredSlugs != null)
			{
				foreach (string retired in retiredSlugs)
				{
					if (!string.IsNullOrEmpty(retired))
					{
						publishedRetired.Add(retired.Trim());
					}
				}
			}
			lock (Gate)
			{
				// Both are swapped under one lock, so a reader never sees the new catalog paired
				// with the old retired set.
				current = copy;
				retired = publishedRetired;
			}
		}

		/// <summary>True si le slug figure dans la liste noire publiée.</summary>
		public static bool IsRetired(string slug)
		{
			if (string.IsNullOrEmpty(slug))
			{
				return false;
			}
			lock (Gate)
			{
				return retired.Contains(slug.Trim());
			}
		}

		/// <summary>Taille exacte de la liste noire actuellement publiée.</summary>
		public static int RetiredCount
		{
			get
			{
				lock (Gate)
				{
					return retired.Count;
				}
			}
		}

		internal static void ClearForTests()
		{
			lock (Gate)
			{
				current = Array.Empty<string>();
				retired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			}
		}

		private static HashSet<string> retired =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	}
}
