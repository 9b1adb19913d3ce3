/*
 * Defines the seat data handed out by matchmaking: an appearance reference that is either absent
 * or carries a revision and digest, and an immutable seat. The shorter internal constructors each
 * fill defaults and chain to the full one: absent appearance with a null refusal reason, mode
 * "ffa" with team 0, then a default bot profile. Persona seats drop the account id and take their
 * identity from the bot profile, while other seats discard the profile.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public struct SeatAppearanceRefV27
    {
        /// <summary>
        /// Digest is an empty string here rather than null, and Present and Revision keep their
        /// defaults of false and 0.
        /// </summary>
        public static SeatAppearanceRefV27 Absent => new SeatAppearanceRefV27 { Digest = string.Empty };

        public bool Present;
        public uint Revision;
        public string Digest;

        /// <summary>
        /// Revision is formatted with the invariant culture so the text does not change with the
        /// machine locale.
        /// </summary>
        public override string ToString() =>
            Present
                ? "rev=" + Revision.ToString(System.Globalization.CultureInfo.InvariantCulture) + " digest=" + SeatAppearanceWireV27.Abrege(Digest)
                : "(absent)";
    }

    public sealed class MatchmadeSeat
    {
        internal MatchmadeSeat(string accountId, string displayName, string creatureSlug, MatchmadeSeatLoadoutV26 loadout, string loadoutRefusalReason)
            : this(accountId, displayName, creatureSlug, loadout, loadoutRefusalReason, SeatAppearanceRefV27.Absent, null)
        {
        }

        internal MatchmadeSeat(string accountId, string displayName, string creatureSlug, MatchmadeSeatLoadoutV26 loadout, string loadoutRefusalReason, SeatAppearanceRefV27 appearanceRef, string appearanceRefRefusalReason)
            : this(accountId, displayName, creatureSlug, loadout, loadoutRefusalReason, appearanceRef, appearanceRefRefusalReason, "ffa", 0)
        {
        }

        internal MatchmadeSeat(string accountId, string displayName, string creatureSlug, MatchmadeSeatLoadoutV26 loadout, string loadoutRefusalReason, SeatAppearanceRefV27 appearanceRef, string appearanceRefRefusalReason, string mode, int team)
            : this(accountId, displayName, creatureSlug, loadout, loadoutRefusalReason, appearanceRef, appearanceRefRefusalReason, mode, team, default(BotSeatProfile))
        {
        }

        internal MatchmadeSeat(string accountId, string displayName, string creatureSlug, MatchmadeSeatLoadoutV26 loadout, string loadoutRefusalReason, SeatAppearanceRefV27 appearanceRef, string appearanceRefRefusalReason, string mode, int team, BotSeatProfile botProfile)
        {
            // A default profile is not defined, so a seat built through the shorter constructors
            // is never a persona.
            IsPersona = botProfile.IsDefined && botProfile.IsPersona;
            // For a persona seat the account id passed in is discarded, even if it is non-null.
            AccountId = IsPersona ? null : accountId;
            DisplayName = displayName;
            CreatureSlug = creatureSlug;
            Loadout = loadout;
            LoadoutRefusalReason = loadoutRefusalReason;
            AppearanceRef = appearanceRef;
            AppearanceRefRefusalReason = appearanceRefRefusalReason;
            Mode = mode;
            Team = team;
            // Non-persona seats keep only a default profile, so PersonaId and PublicId read null
            // for them.
            BotProfile = IsPersona ? botProfile : default(BotSeatProfile);
        }

        // Copie immuable du mode ("ffa" par défaut) et de l'équipe du seat.
        public string Mode { get; }
        public int Team { get; }
        public bool IsPersona { get; }
        public string PersonaId => IsPersona ? BotProfile.PersonaId : null;
        public string PublicId => IsPersona ? BotProfile.PublicId : null;
        /// <summary>
        /// Non-persona seats fall back to AccountId, so each seat has one identity value whichever
        /// kind it is.
        /// </summary>
        public string PublicIdentity => IsPersona ? BotProfile.PublicId : AccountId;
        public BotSeatProfile BotProfile { get; }
        public SeatAppearanceRefV27 AppearanceRef { get; }
        public string AppearanceRefRefusalReason { get; }
        public bool HasAppearanceRef => AppearanceRef.Present;
        public string AccountId { get; }
        public string DisplayName { get; }
        public string CreatureSlug { get; }
        public bool HasCreatureSlug => CreatureSlug != null;
        public MatchmadeSeatLoadoutV26 Loadout { get; }
        public string LoadoutRefusalReason { get; }
        /// <summary>
        /// This reads the loadout's own flag and does not look at LoadoutRefusalReason.
        /// </summary>
        public bool HasLoadout => Loadout.Servi;
    }
}
