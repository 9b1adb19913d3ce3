/*
 * Computes an 8-byte fingerprint of the server's cast catalogue. Slugs are joined by newlines in
 * the given order, optionally followed by a marked content section, then UTF-8 encoded and hashed
 * with SHA-256, keeping the first 8 bytes. IsValid, CopyValidated and Matches accept only arrays
 * of exactly that length, so fingerprints computed on either side can be checked and compared.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
	/// <summary>
	/// Empreinte partagée du catalogue de cast serveur : les huit premiers octets
	/// du SHA-256 des slugs non vides joints dans l'ordre serveur.
	/// </summary>
	public static class OnlineCastCatalogFingerprint
	{
		public const int Length = 8;
		/// <summary>
		/// A unit-separator control character that marks the content section; it is forbidden
		/// inside slugs and entries.
		/// </summary>
		private const char SectionSeparator = '\u001F';

		public static byte[] Compute(IReadOnlyList<string> orderedSlugs)
		{
			return Compute(orderedSlugs, null);
		}

		public static byte[] Compute(IReadOnlyList<string> orderedSlugs, IReadOnlyList<string> orderedContentEntries)
		{
			if (orderedSlugs == null || orderedSlugs.Count == 0)
			{
				throw new ArgumentException(
					"The ordered cast slug list must not be empty.", "orderedSlugs");
			}
			StringBuilder builder = new StringBuilder();
			for (int index = 0; index < orderedSlugs.Count; index++)
			{
				string slug = orderedSlugs[index];
				// Newline is the join character, so forbidding it keeps the joined text
				// unambiguous: ["a\nb"] would otherwise hash the same as ["a","b"].
				if (string.IsNullOrEmpty(slug) || slug.IndexOf('\n') >= 0
					|| slug.IndexOf('\r') >= 0 || slug.IndexOf(SectionSeparator) >= 0)
				{
					throw new ArgumentException(
						"Cast slugs must be non-empty and contain no line break.",
						"orderedSlugs");
				}
				if (index > 0)
				{
					builder.Append('\n');
				}
				builder.Append(slug);
			}
			if (orderedContentEntries != null && orderedContentEntries.Count > 0)
			{
				// Une section séparée empêche une frontière slug/content de se simuler;
				// sans contenu, le SHA-256 des seuls slugs demeure inchangé.
				builder.Append('\n').Append(SectionSeparator).Append("content")
					.Append(SectionSeparator);
				for (int index = 0; index < orderedContentEntries.Count; index++)
				{
					string entry = orderedContentEntries[index];
					if (string.IsNullOrEmpty(entry) || entry.IndexOf('\n') >= 0
						|| entry.IndexOf('\r') >= 0 || entry.IndexOf(SectionSeparator) >= 0)
					{
						throw new ArgumentException(
							"Content entries must be non-empty and contain no line break.",
							"orderedContentEntries");
					}
					builder.Append('\n').Append(entry);
				}
			}
			byte[] raw = Encoding.UTF8.GetBytes(builder.ToString());
			byte[] digest;
			using (SHA256 sha = SHA256.Create())
			{
				digest = sha.ComputeHash(raw);
			}
			byte[] fingerprint = new byte[Length];
			// Only the first 8 of the 32 SHA-256 digest bytes are kept.
			Buffer.BlockCopy(digest, 0, fingerprint, 0, Length);
			return fingerprint;
		}

		public static bool IsValid(byte[] fingerprint)
		{
			return fingerprint != null && fingerprint.Length == Length;
		}

		public static byte[] CopyValidated(byte[] fingerprint)
		{
			if (!IsValid(fingerprint))
			{
				throw new ArgumentException(
					"The cast catalog fingerprint must contain exactly 8 bytes.",
					"fingerprint");
			}
			return (byte[])fingerprint.Clone();
		}

		public static bool Matches(byte[] left, byte[] right)
		{
			if (!IsValid(left) || !IsValid(right))
			{
				return false;
			}
			// ORing the XOR of each byte pair examines all 8 bytes with no early exit; any
			// differing bit leaves difference non-zero.
			int difference = 0;
			for (int index = 0; index < Length; index++)
			{
				difference |= left[index] ^ right[index];
			}
			return difference == 0;
		}
	}
}
