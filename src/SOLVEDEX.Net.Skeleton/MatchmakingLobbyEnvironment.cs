using System;
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
	#region Environnement immuable

	/// <summary>
	/// Résultat de l'armement unique de l'espèce attestée du lobby.
	/// </summary>
	public enum MatchmakingLobbyArmamentState
	{
		/// <summary>Aucun mode matchmaking n'a demandé l'espèce.</summary>
		Inert,

		/// <summary>Le mode, le roster et la durée ont été validés.</summary>
		Armed,

		/// <summary>Le mode a été reconnu, mais le roster ou la durée est refusé.</summary>
		Invalid
	}

	/// <summary>
	/// Photographie complète du mode, du roster et de la durée de présentation d'une exécution.
	/// </summary>
	/// <remarks>
	/// Cette classe capture d'un seul tenant ces trois valeurs de l'environnement du processus.
	/// Un roster invalide ou un environnement partiel est refusé.
	/// </remarks>
	public sealed class MatchmakingLobbyEnvironment
	{
		/// <summary>Mode du lancement : absent/custom est normal, matchmaking exige les trois valeurs.</summary>
		public const string MatchModeName = "SOLVEDEX_MATCH_MODE";

		/// <summary>Roster opaque des emplacements du match.</summary>
		public const string MatchRosterName = "SOLVEDEX_MATCH_ROSTER";

		/// <summary>Durée v26 du compte AFK de présentation depuis le lobby.</summary>
		public const string PresentationSecondsName = "SOLVEDEX_MATCH_PRESENTATION_SECONDS";

		/// <summary>Mode personnalisé, sans roster ni durée.</summary>
		public const string CustomModeValue = "custom";

		/// <summary>Mode de passage composé qui doit être armé depuis le lobby.</summary>
		public const string MatchmakingModeValue = "matchmaking";

		/// <summary>Durée v26 minimale acceptée sur le lobby.</summary>
		public const int MinimumPresentationSeconds = 1;

		/// <summary>Durée v26 maximale acceptée sur le lobby.</summary>
		public const int MaximumPresentationSeconds = 120;

		/// <summary>Échantillon non fiable : aucune opération de chaîne invalide n'est tentée avant la borne.</summary>
		private const int MaximumEnvironmentValueLength = 4096;
		/// <summary>
		/// The roster gets twice the general bound of 4096.
		/// </summary>
		private const int MaximumRosterValueLength = 8192;

		/// <summary>L'initialisation est privée pour interdire une seconde photographie différente.</summary>
		private MatchmakingLobbyEnvironment(
			MatchmakingLobbyArmamentState state,
			string failureReason,
			MatchmadeRoster roster,
			int presentationSeconds)
		{
			State = state;
			FailureReason = failureReason;
			Roster = roster;
			PresentationSeconds = presentationSeconds;
		}

		/// <summary>État unique du lancement.</summary>
		public MatchmakingLobbyArmamentState State { get; }

		/// <summary>Vrai uniquement lorsque matchmaking, roster et durée ont été acceptés.</summary>
		public bool IsArmed
		{
			get { return State == MatchmakingLobbyArmamentState.Armed; }
		}

		/// <summary>Raison de refus.</summary>
		public string FailureReason { get; }

		/// <summary>Roster accepté lorsque l'espèce est armée.</summary>
		public MatchmadeRoster Roster { get; }

		/// <summary>Mode matchmaking fermé du roster capturé.</summary>
		public string QueueMode
		{
			// With no roster, whether the state is inert or invalid, "ffa" is reported.
			get { return Roster == null ? "ffa" : Roster.Mode; }
		}

		/// <summary>Nombre d'équipes du roster capturé.</summary>
		public int TeamCount
		{
			get { return Roster == null ? 0 : Roster.TeamCount; }
		}

		/// <summary>Durée du compte AFK de présentation capturée.</summary>
		public int PresentationSeconds { get; }

		/// <summary>Photographie courante publiée par InitializeCurrentProcess.</summary>
		public static MatchmakingLobbyEnvironment Current
		{
			get
			{
				// The lock pairs with the one in InitializeCurrentProcess, so readers see a fully
				// published snapshot.
				lock (CurrentGate)
				{
					return current;
				}
			}
		}

		/// <summary>Capture les variables du processus sans publier la photographie.</summary>
		public static MatchmakingLobbyEnvironment CaptureCurrentProcess()
		{
			return Load(Environment.GetEnvironmentVariable);
		}

		/// <summary>Capture, publie puis retourne l'unique photographie du lobby.</summary>
		public static MatchmakingLobbyEnvironment InitializeCurrentProcess()
		{
			// The capture happens outside the lock. Each call replaces the previous snapshot.
			MatchmakingLobbyEnvironment captured = CaptureCurrentProcess();
			lock (CurrentGate)
			{
				current = captured;
				return current;
			}
		}

		/// <summary>Lecteur injectable pour les tests; jamais de valeur par défaut implicite.</summary>
		public static MatchmakingLobbyEnvironment Load(Func<string, string> readEnvironment)
		{
			// This throws before the try block, so a null reader is not turned into Invalid.
			if (readEnvironment == null) throw new ArgumentNullException(nameof(readEnvironment));
			try
			{
				string mode = readEnvironment(MatchModeName);
				string roster = readEnvironment(MatchRosterName);
				string presentation = readEnvironment(PresentationSecondsName);
				// An empty string counts as absent, the same as an unset variable.
				bool modePresent = !string.IsNullOrEmpty(mode);
				bool rosterPresent = !string.IsNullOrEmpty(roster);
				bool presentationPresent = !string.IsNullOrEmpty(presentation);

				if (!modePresent)
				{
					return rosterPresent || presentationPresent
						? CreateInvalid("matchmaking-environment-partial")
						: CreateInert();
				}
				// A mode with surrounding whitespace is refused, not trimmed.
				if (!IsBounded(mode) || !string.Equals(mode, mode.Trim(), StringComparison.Ordinal))
				{
					return CreateInvalid("matchmaking-mode-unreadable");
				}
				if (string.Equals(mode, CustomModeValue, StringComparison.Ordinal))
				{
					return rosterPresent || presentationPresent
						? CreateInvalid("matchmaking-custom-carries-roster")
						: CreateInert();
				}
				if (!string.Equals(mode, MatchmakingModeValue, StringComparison.Ordinal))
				{
					return CreateInvalid("matchmaking-mode-unknown");
				}
				// Matchmaking requires both the roster and the duration. Either one alone is
				// partial.
				if (!rosterPresent || !presentationPresent)
				{
					return CreateInvalid("matchmaking-environment-partial");
				}
				// The size bound is checked before the roster is handed to the parser.
				if (!IsBounded(roster, MaximumRosterValueLength))
				{
					return CreateInvalid("roster-too-large");
				}
				MatchmadeRoster parsedRoster;
				string rosterFailure;
				if (!MatchmadeRoster.TryParse(roster, out parsedRoster, out rosterFailure))
				{
					return CreateInvalid(rosterFailure);
				}
				int parsedPresentation;
				// NumberStyles.None refuses signs, spaces and separators. "30" passes; "+30", "
				// 30", "0" and "121" are refused.
				if (!IsBounded(presentation) || !string.Equals(presentation, presentation.Trim(), StringComparison.Ordinal)
					|| !int.TryParse(presentation, NumberStyles.None, CultureInfo.InvariantCulture, out parsedPresentation)
					|| parsedPresentation < MinimumPresentationSeconds || parsedPresentation > MaximumPresentationSeconds)
				{
					return CreateInvalid("presentation-seconds-invalid");
				}
				return new MatchmakingLobbyEnvironment(
					MatchmakingLobbyArmamentState.Armed,
					null,
					parsedRoster,
					parsedPresentation);
			}
			catch (Exception)
			{
				// Any throw from the reader or the parser yields Invalid rather than propagating.
				return CreateInvalid("matchmaking-environment-unreadable");
			}
		}

		/// <summary>Refuse les échantillons vides ou non fiables avant toute opération de chaîne.</summary>
		private static bool IsBounded(string value)
		{
			return IsBounded(value, MaximumEnvironmentValueLength);
		}

		private static bool IsBounded(string value, int maximumLength)
		{
			return !string.IsNullOrEmpty(value) && value.Length <= maximumLength;
		}

		private static MatchmakingLobbyEnvironment CreateInert()
		{
			return new MatchmakingLobbyEnvironment(
				MatchmakingLobbyArmamentState.Inert, null, null, 0);
		}

		private static MatchmakingLobbyEnvironment CreateInvalid(string reason)
		{
			return new MatchmakingLobbyEnvironment(
				MatchmakingLobbyArmamentState.Invalid, reason, null, 0);
		}

		private static readonly object CurrentGate = new object();
		/// <summary>
		/// Until InitializeCurrentProcess runs, Current reports Inert.
		/// </summary>
		private static MatchmakingLobbyEnvironment current = CreateInert();
	}
	#endregion
}
