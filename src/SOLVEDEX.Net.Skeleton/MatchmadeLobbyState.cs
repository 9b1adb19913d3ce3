/*
 * Tracks one matchmade lobby's timeline on a monotonic Stopwatch. The first admission anchors both
 * a stopwatch time and a wall-clock Unix time, and the presentation deadline is derived from that
 * anchor. TryArmLaunch then records, once, the moment the launch is armed, which starts the
 * start-grace window. Each persona seat gets an arrival offset at construction;
 * FaireArriverLesFauxProfils marks the persona arrived when that offset has elapsed or when the
 * launch is armed. Per-seat flags for served seats, arrived personas and settled names live in
 * byte bitmasks, where bit n stands for seat n.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
	/// <summary>
	/// Progression d'un lobby matchmade côté serveur : ancrage de la présentation à la première
	/// admission, échéance et armement du lancement, grâce de livraison, sièges servis, arrivée
	/// des faux profils et noms signés des sièges.
	/// </summary>
	internal sealed class MatchmadeLobbyState
	{
		private readonly Stopwatch clock;
		private readonly string[] nomsSignes = new string[MatchmadeRoster.MaximumGladiators];
		private readonly double[] arriveeDesFauxProfils = new double[MatchmadeRoster.MaximumGladiators];
		/// <summary>
		/// NaN means "not anchored yet", and Anchored tests for it, so no separate flag is needed.
		/// </summary>
		private double anchorSeconds = double.NaN;
		private long anchorUnixMilliseconds;
		/// <summary>
		/// Stays NaN until TryArmLaunch succeeds; several properties read any other value as
		/// "launch armed".
		/// </summary>
		private double launchArmedSeconds = double.NaN;
		/// <summary>
		/// Bit n is set once seat n's name is settled: persona seats at construction, human seats
		/// through RetenirLeNomSigne.
		/// </summary>
		private byte nomsTranches;
		private bool verdictMarque;

		public MatchmadeLobbyState(MatchmadeRoster roster, int presentationSeconds, Stopwatch clock)
		{
			Roster = roster ?? throw new ArgumentNullException(nameof(roster));
			PresentationSeconds = presentationSeconds;
			this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
			// Persona seats take their final name straight from the roster, so their names are
			// settled before any admission.
			for (int seat = 0; seat < roster.SeatCount; seat++)
			{
				if (!roster.Seat(seat).IsPersona) continue;
				nomsSignes[seat] = roster.Seat(seat).DisplayName;
				nomsTranches |= (byte)(1 << seat);
				// Seed % 1000 / 1000 maps the seed to a fraction from 0 to 0.999; for example,
				// seed 123456 gives 0.456, and the policy turns that fraction into an offset for
				// the given presentation length.
				arriveeDesFauxProfils[seat] = MatchmadeLobbyPolicy.PersonaArrivalOffsetSeconds(
					(roster.Seat(seat).BotProfile.Seed % 1000u) / 1000f, presentationSeconds);
			}
		}

		public MatchmadeRoster Roster { get; }
		public int PresentationSeconds { get; }
		public SeatAppearanceRecuperationV27 Apparences { get; set; }
		public bool ApparencesPubliees { get; set; }
		/// <summary>
		/// True when there is nothing to fetch, or once the fetched appearances have been
		/// published.
		/// </summary>
		public bool ApparencesTranchees { get { return Apparences == null || ApparencesPubliees; } }
		public byte SiegesDejaServis { get; private set; }
		public byte FauxProfilsArrives { get; private set; }

		/// <summary>
		/// All interval comparisons use stopwatch seconds; the wall clock feeds only the
		/// Unix-millisecond values.
		/// </summary>
		public double NowSeconds { get { return clock.Elapsed.TotalSeconds; } }
		public long ServerNowUnixMilliseconds { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
		private bool Anchored { get { return !double.IsNaN(anchorSeconds); } }

		public double ElapsedSinceAnchorSeconds
		{
			get { return Anchored ? NowSeconds - anchorSeconds : 0d; }
		}

		public long DeadlineUnixMilliseconds
		{
			get
			{
				// Before the anchor exists, the deadline moves with the clock and always reads
				// PresentationSeconds ahead; with 30 s it is now + 30000 ms until the first
				// admission fixes it.
				return (Anchored ? anchorUnixMilliseconds : ServerNowUnixMilliseconds)
					+ PresentationSeconds * 1000L;
			}
		}

		public bool PresentationWindowOpen
		{
			// Closed before anchoring, after arming, and once PresentationSeconds have elapsed.
			get { return Anchored && double.IsNaN(launchArmedSeconds) && ElapsedSinceAnchorSeconds < PresentationSeconds; }
		}

		public bool IsWithinStartGrace
		{
			get
			{
				// Measured from the arming instant, so the window is false before arming and false
				// again after MatchmadeStartGraceSeconds.
				return !double.IsNaN(launchArmedSeconds)
					&& NowSeconds - launchArmedSeconds < TwoPlayerLobbyProcess.MatchmadeStartGraceSeconds;
			}
		}

		/// <summary>La présentation part de la première admission effective.</summary>
		public void AnchorOnFirstAdmission()
		{
			// Only the first admission counts; later calls keep the original anchor.
			if (Anchored) return;
			anchorSeconds = NowSeconds;
			anchorUnixMilliseconds = ServerNowUnixMilliseconds;
		}

		/// <summary>Arme le lancement une seule fois, à l'échéance de la présentation.</summary>
		public bool TryArmLaunch(bool matchStarted)
		{
			// The policy is told whether the launch is already armed, which lets it refuse a
			// second arming.
			if (!MatchmadeLobbyPolicy.ShouldArmLaunchAtDeadline(Anchored, matchStarted,
				!double.IsNaN(launchArmedSeconds), ElapsedSinceAnchorSeconds, PresentationSeconds))
				return false;
			launchArmedSeconds = NowSeconds;
			return true;
		}

		/// <summary>Chaque faux profil arrive à son décalage tiré de sa graine, au plus tard à l'armement.</summary>
		public void FaireArriverLesFauxProfils()
		{
			for (int seat = 0; seat < Roster.SeatCount; seat++)
			{
				byte bit = (byte)(1 << seat);
				// Skips seats that are not personas, personas already arrived, or any seat while
				// unanchored; an armed launch brings a persona in even before its offset.
				if ((Roster.PersonaSeatMask & bit) == 0 || (FauxProfilsArrives & bit) != 0 || !Anchored
					|| (ElapsedSinceAnchorSeconds < arriveeDesFauxProfils[seat] && double.IsNaN(launchArmedSeconds)))
					continue;
				FauxProfilsArrives |= bit;
				UnityEngine.Debug.Log("[SOLVEDEXNet] MATCHMADE_PERSONA_ARRIVED seat=" + seat + " elapsed=" +
					ElapsedSinceAnchorSeconds.ToString("F3", CultureInfo.InvariantCulture));
			}
		}

		public bool EstServi(int seat)
		{
			return seat >= 0 && (SiegesDejaServis & (1 << seat)) != 0;
		}

		public void MarquerSiegeServi(int seat)
		{
			// Sets the seat's bit, so marking a seat twice has no further effect.
			SiegesDejaServis |= (byte)(1 << seat);
		}

		public void OublierSiegeServi(int seat)
		{
			// Clearing the bit lets EstServi report the seat as unserved again.
			if (seat >= 0) SiegesDejaServis &= (byte)~(1 << seat);
		}

		/// <summary>Vrai au premier appel seulement : le verdict du lancement est journalisé une fois.</summary>
		public bool MarquerLeVerdictUneFois()
		{
			if (verdictMarque) return false;
			verdictMarque = true;
			return true;
		}

		/// <summary>Retient le nom signé par l'admission d'un siège humain.</summary>
		public void RetenirLeNomSigne(int seat, string nom)
		{
			// Overwrites any earlier name for the seat, including a persona's roster name.
			nomsSignes[seat] = nom;
			nomsTranches |= (byte)(1 << seat);
		}

		public bool LeNomDuSiegeEstTranche(int seat)
		{
			return (nomsTranches & (1 << seat)) != 0;
		}

		public string NomSigne(int seat)
		{
			return nomsSignes[seat];
		}

		public string[] CopierLesNomsSignes()
		{
			// The clone keeps callers from writing into the lobby's own array.
			return (string[])nomsSignes.Clone();
		}
	}
}
