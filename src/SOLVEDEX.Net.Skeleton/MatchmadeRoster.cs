/*
 * Parses and validates the matchmaking roster JSON into an immutable MatchmadeRoster. TryParse
 * checks the top-level keys, the seat count and the mode, then reads each seat through
 * LireLeSiege. It also rejects a duplicated account and, when team_count is non-zero, checks the
 * team geometry. Any failure leaves roster null and returns a short reason code. Inside a seat, an
 * unknown key, a bad identity, a bad display name or a malformed persona rejects the whole roster.
 * A malformed loadout or appearance block only degrades that seat: it keeps Absent and carries its
 * refusal reason. The constructor derives the persona and human bitmasks and whether any seat
 * carries an appearance reference.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
	/// <summary>
	/// Roster figé d'un match issu du matchmaking, lu depuis SOLVEDEX_MATCH_ROSTER : un objet JSON
	/// <c>{"mode":"ffa","team_count":0,"seats":[{...}]}</c> dont chaque siège porte
	/// <c>account_id</c> (humain) ou <c>persona</c> (faux profil), <c>display_name</c>, et au choix
	/// <c>creature</c>, <c>team</c>, <c>loadout</c> et <c>appearance</c> (<c>revision</c>, <c>digest</c>).
	/// </summary>
	public sealed class MatchmadeRoster
	{
		/// <summary>Nombre maximal de gladiateurs d'un match.</summary>
		public const int MaximumGladiators = 6;

		/// <summary>
		/// These key whitelists go to FirstUnknownKey; any key outside the list refuses that
		/// object.
		/// </summary>
		private static readonly string[] RosterKeys = { "mode", "team_count", "seats" };
		private static readonly string[] SeatKeys = { "account_id", "display_name", "creature", "team", "loadout", "appearance", "persona" };
		private static readonly string[] LoadoutKeys = { "creature", "hats", "glasses", "shoes", "boomerangs", "character_id", "package_sha256" };
		private static readonly string[] AppearanceKeys = { "revision", "digest" };
		private static readonly string[] PersonaKeys = { "persona_id", "public_id", "level", "style", "seed" };

		private readonly MatchmadeSeat[] seats;

		private MatchmadeRoster(string mode, int teamCount, MatchmadeSeat[] seats)
		{
			Mode = mode;
			TeamCount = teamCount;
			this.seats = seats;
			for (int seat = 0; seat < seats.Length; seat++)
			{
				// Each seat sets its bit in exactly one of the two masks.
				if (seats[seat].IsPersona) PersonaSeatMask |= (byte)(1 << seat);
				else HumanSeatMask |= (byte)(1 << seat);
				// True as soon as any seat holds an appearance reference.
				CarriesAppearanceRefs |= seats[seat].HasAppearanceRef;
			}
		}

		public string Mode { get; }
		public int TeamCount { get; }
		public int SeatCount { get { return seats.Length; } }
		public byte PersonaSeatMask { get; }
		public byte HumanSeatMask { get; }
		public bool HasPersonas { get { return PersonaSeatMask != 0; } }
		public bool CarriesAppearanceRefs { get; }

		public MatchmadeSeat Seat(int seat)
		{
			if (seat < 0 || seat >= seats.Length) throw new ArgumentOutOfRangeException(nameof(seat));
			return seats[seat];
		}

		/// <summary>Siège nominatif d'un compte humain du roster.</summary>
		public bool TryFindSeat(string accountId, out int seat)
		{
			// A null accountId skips the loop entirely and ends with seat -1.
			for (seat = 0; accountId != null && seat < seats.Length; seat++)
			{
				if (string.Equals(seats[seat].AccountId, accountId, StringComparison.Ordinal)) return true;
			}
			// Reset because a loop that finds nothing leaves seat equal to seats.Length.
			seat = -1;
			return false;
		}

		/// <summary>Vrai si la chaîne ne contient aucune moitié de paire de substitution orpheline.</summary>
		public static bool EstEncodableEnUtf8(string valeur)
		{
			if (valeur == null) return false;
			for (int i = 0; i < valeur.Length; i++)
			{
				if (char.IsHighSurrogate(valeur[i]) && i + 1 < valeur.Length && char.IsLowSurrogate(valeur[i + 1])) i++;
				else if (char.IsSurrogate(valeur[i])) return false;
			}
			return true;
		}

		/// <summary>Nom d'affichage : non vide, sans caractère de contrôle, au plus 96 octets UTF-8.</summary>
		public static bool IsDisplayNameWellFormed(string name)
		{
			// Encodability is checked before the UTF-8 bytes are counted.
			if (string.IsNullOrEmpty(name) || !EstEncodableEnUtf8(name)
				|| MatchmadeSeatLoadoutV26.CountUtf8Bytes(name) > MatchmadePresentationWireV25.MaximumDisplayNameUtf8Bytes)
				return false;
			for (int i = 0; i < name.Length; i++)
			{
				if (char.IsControl(name[i])) return false;
			}
			// Rejects leading or trailing whitespace: " Ana" trims from 4 characters to 3.
			return name.Trim().Length == name.Length;
		}

		public static bool TryParse(string text, out MatchmadeRoster roster, out string failure)
		{
			roster = null;
			SolvedexJsonValue json;
			if (!SolvedexJsonStrict.TryParse(text, out json, out failure))
			{
				// The parser's own detail is replaced with a fixed reason code.
				failure = "roster-json-invalid";
				return false;
			}
			failure = Refus(json, RosterKeys, "roster");
			SolvedexJsonValue list = json.Member("seats");
			if (failure == null && (list == null || list.Kind != SolvedexJsonKind.Array
				|| !OnlineSessionPolicy.IsSupportedPlayerCount(list.Count)))
				failure = "roster-seat-count-invalid";
			// Mode defaults to "ffa" when it is absent or JSON null, and is read only while no
			// failure is pending.
			string mode = failure == null ? Texte(json, "mode", "ffa") : null;
			SolvedexJsonValue teamValue = json.Member("team_count");
			// An absent team_count becomes 0, and 0 skips the team geometry check below.
			int teamCount = teamValue == null ? 0 : (int)teamValue.Integer;
			// The mode must be 1 to 16 characters long.
			if (failure == null && (mode == null || mode.Length == 0 || mode.Length > 16))
				failure = "roster-mode-invalid";
			// Returning here matters, because list may be null or wrong when a failure is set.
			if (failure != null) return false;
			var parsed = new MatchmadeSeat[list.Count];
			var teams = new int[list.Count];
			var accounts = new HashSet<string>(StringComparer.Ordinal);
			// The loop stops at the first seat that fails.
			for (int seat = 0; seat < parsed.Length && failure == null; seat++)
			{
				parsed[seat] = LireLeSiege(list.Item(seat), mode, out failure);
				if (failure == null)
				{
					teams[seat] = parsed[seat].Team;
					// Persona seats carry no account and are never counted as duplicates.
					if (parsed[seat].AccountId != null && !accounts.Add(parsed[seat].AccountId))
						failure = "roster-account-duplicated";
				}
			}
			if (failure == null && teamCount != 0 && !MatchmadeLobbyPolicy.IsTeamGeometryValid(teamCount, teams, parsed.Length))
				failure = "roster-team-geometry-invalid";
			if (failure != null) return false;
			roster = new MatchmadeRoster(mode, teamCount, parsed);
			return true;
		}

		private static MatchmadeSeat LireLeSiege(SolvedexJsonValue siege, string mode, out string failure)
		{
			failure = Refus(siege, SeatKeys, "roster-seat");
			if (failure != null) return null;
			string account = Texte(siege, "account_id", null);
			string name = Texte(siege, "display_name", null);
			SolvedexJsonValue persona = siege.Member("persona");
			// Exactly one of account_id and persona must be present; both or neither refuses the
			// seat. A JSON null account_id counts as absent.
			if ((account == null) == (persona == null))
				failure = "roster-seat-identity-invalid";
			else if (!IsDisplayNameWellFormed(name))
				failure = "roster-display-name-invalid";
			if (failure != null) return null;

			// Absent marks "no usable loadout"; Nu is the blank that is filled field by field.
			MatchmadeSeatLoadoutV26 loadout = MatchmadeSeatLoadoutV26.Absent;
			string loadoutRefusal = null;
			SolvedexJsonValue bloc = siege.Member("loadout");
			if (bloc != null)
			{
				loadoutRefusal = Refus(bloc, LoadoutKeys, "loadout");
				if (loadoutRefusal == null)
				{
					loadout = MatchmadeSeatLoadoutV26.Nu;
					loadout.CreatureSlug = Texte(bloc, "creature", string.Empty);
					loadout.Hats = Texte(bloc, "hats", string.Empty);
					loadout.Glasses = Texte(bloc, "glasses", string.Empty);
					loadout.Shoes = Texte(bloc, "shoes", string.Empty);
					loadout.Boomerangs = Texte(bloc, "boomerangs", string.Empty);
					loadout.CharacterId = Texte(bloc, "character_id", string.Empty);
					loadout.PackageSha256 = Texte(bloc, "package_sha256", string.Empty);
					// A loadout that fails IsWellFormed falls back to Absent but keeps its refusal
					// reason.
					if (!loadout.IsWellFormed(out loadoutRefusal)) loadout = MatchmadeSeatLoadoutV26.Absent;
				}
			}

			SeatAppearanceRefV27 appearance = SeatAppearanceRefV27.Absent;
			string appearanceRefusal = null;
			bloc = siege.Member("appearance");
			if (bloc != null)
			{
				appearanceRefusal = Refus(bloc, AppearanceKeys, "appearance-ref");
				SolvedexJsonValue revision = bloc.Member("revision");
				string digest = Texte(bloc, "digest", null);
				// The revision must lie between 1 and uint.MaxValue, and the digest must be 64
				// characters accepted by IsPackageSha256WellFormed.
				if (appearanceRefusal == null && (revision == null || revision.Integer <= 0 || revision.Integer > uint.MaxValue
					|| digest == null || digest.Length != 64 || !MatchmadeSeatLoadoutV26.IsPackageSha256WellFormed(digest)))
					appearanceRefusal = "appearance-ref-invalid";
				if (appearanceRefusal == null)
					appearance = new SeatAppearanceRefV27 { Present = true, Revision = (uint)revision.Integer, Digest = digest };
			}

			// Human seats keep the default profile.
			BotSeatProfile profile = default(BotSeatProfile);
			if (persona != null)
			{
				failure = Refus(persona, PersonaKeys, "persona");
				if (failure != null) return null;
				var degradations = new List<string>();
				BotSeatLevel level;
				BotSeatStyle style;
				// An unknown level or style does not refuse the seat; it is recorded in
				// degradations. A missing level defaults to "medium" and a missing style to
				// "balanced".
				if (!BotSeatProfile.TryParseLevel(Texte(persona, "level", "medium"), out level)) degradations.Add("level");
				if (!BotSeatProfile.TryParseStyle(Texte(persona, "style", "balanced"), out style)) degradations.Add("style");
				SolvedexJsonValue seed = persona.Member("seed");
				// The seed keeps only its low 32 bits, and an absent seed becomes 0.
				// MatchmadeLobbyState later derives the persona's arrival offset from this seed.
				profile = new BotSeatProfile(true, Texte(persona, "persona_id", null), Texte(persona, "public_id", null),
					BotSeatBrain.Scripted, level, null, null, style, BotSeatProfile.NominalDial, BotSeatProfile.NominalDial,
					BotSeatProfile.NominalDial, BotSeatProfile.NominalDial, seed == null ? 0u : unchecked((uint)seed.Integer),
					degradations);
			}
			SolvedexJsonValue team = siege.Member("team");
			// An absent team becomes 0.
			return new MatchmadeSeat(account, name, Texte(siege, "creature", null), loadout, loadoutRefusal,
				appearance, appearanceRefusal, mode, team == null ? 0 : (int)team.Integer, profile);
		}

		private static string Refus(SolvedexJsonValue value, string[] keys, string what)
		{
			// The reason is built from what, for example "roster-seat-not-an-object" or
			// "loadout-unknown-key".
			if (value == null || value.Kind != SolvedexJsonKind.Object) return what + "-not-an-object";
			return value.FirstUnknownKey(keys) == null ? null : what + "-unknown-key";
		}

		private static string Texte(SolvedexJsonValue value, string name, string absent)
		{
			SolvedexJsonValue member = value.Member(name);
			// A missing member and a JSON null both give the default, so {"hats":null} in a
			// loadout yields an empty string.
			return member == null || member.IsNull ? absent : member.Text;
		}
	}
}
