/*
 * Holds, as an immutable value, what one bot seat plays, and turns its level, brain and style to
 * and from the lowercase tokens in the BOT_SEAT_PROFILE log line. The constructor keeps a private
 * copy of the degradation list, so later edits to the caller's list do not reach the profile. An
 * absent or empty list becomes one shared empty array, and that non-null array is also what
 * IsDefined reads to tell a built profile from a default struct. Replacement supplies the fallback
 * profile, and IsModelToken checks a model string against a character whitelist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The <c>BOT_SEAT_PROFILE</c> line: what one filled seat is playing. It carries the seat's
    /// ids, its brain, level and style, its model, the dials, its seed and why it got less than
    /// it asked for.
    /// </summary>
    public readonly struct BotSeatProfile
    {
        /// <summary>
        /// NominalDial is what Replacement gives all four dials. The constructor stores React, Aim,
        /// Err and Emote as passed, without checking them against these range pairs.
        /// </summary>
        public const int NominalDial = 1000;
        public const int MinimumReact = 500;
        public const int MaximumReact = 2000;
        public const int MinimumAim = 500;
        public const int MaximumAim = 2000;
        public const int MinimumErr = 0;
        public const int MaximumErr = 3000;
        public const int MinimumEmote = 0;
        public const int MaximumEmote = 3000;

        /// <summary>
        /// Shared empty array for profiles with no degradations. Because it is non-null, IsDefined
        /// is true for those profiles too.
        /// </summary>
        static readonly string[] AucuneRaison = new string[0];

        public BotSeatProfile(
            bool isPersona, string personaId, string publicId, BotSeatBrain brain, BotSeatLevel level,
            string model, string modelContract, BotSeatStyle style, int react, int aim, int err,
            int emote, uint seed, IList<string> degradations)
        {
            IsPersona = isPersona;
            PersonaId = personaId;
            PublicId = publicId;
            Brain = brain;
            Level = level;
            Model = model;
            ModelContract = modelContract;
            Style = style;
            React = react;
            Aim = aim;
            Err = err;
            Emote = emote;
            Seed = seed;
            // Null and empty lists end the same way. A non-empty list is copied, so the profile
            // cannot change if the caller edits the list afterwards.
            if (degradations == null || degradations.Count == 0)
            {
                this.degradations = AucuneRaison;
                return;
            }

            var copy = new string[degradations.Count];
            degradations.CopyTo(copy, 0);
            this.degradations = copy;
        }

        public bool IsPersona { get; }
        public string PersonaId { get; }
        public string PublicId { get; }
        public BotSeatBrain Brain { get; }
        public BotSeatLevel Level { get; }
        public string Model { get; }
        public string ModelContract { get; }
        public BotSeatStyle Style { get; }
        public int React { get; }
        public int Aim { get; }
        public int Err { get; }
        public int Emote { get; }
        public uint Seed { get; }

        readonly string[] degradations;

        /// <summary>Why what the seat asked for is what it got; empty when it got what it asked.</summary>
        public IReadOnlyList<string> Degradations => degradations ?? AucuneRaison;

        /// <summary>False for the default value, before any profile was built for the seat.</summary>
        public bool IsDefined => degradations != null;

        /// <summary>
        /// What a bot plays when no profile was given for its seat: a scripted, medium, balanced
        /// seat at every nominal dial, nothing degraded.
        /// </summary>
        public static BotSeatProfile Replacement()
        {
            // Passing null degradations still gives a defined profile, because the constructor
            // swaps null for the shared empty array. The seed is zero, and every id, model and
            // contract is null.
            return new BotSeatProfile(
                isPersona: false, personaId: null, publicId: null,
                brain: BotSeatBrain.Scripted, level: BotSeatLevel.Medium,
                model: null, modelContract: null, style: BotSeatStyle.Balanced,
                react: NominalDial, aim: NominalDial, err: NominalDial, emote: NominalDial,
                seed: 0, degradations: null);
        }

        /// <summary>One line, stable order.</summary>
        public string DescribeForLog(int seat)
        {
            // Only the seat number, level, brain, style and degradations appear; the ids, model,
            // dials and seed are left out. A profile with reasons a and b logs degraded=a,b.
            return "[SOLVEDEXNet] BOT_SEAT_PROFILE"
                + " seat=" + seat.ToString(CultureInfo.InvariantCulture)
                + " level=" + LevelToken(Level)
                + " brain=" + BrainToken(Brain)
                + " style=" + StyleToken(Style)
                + " degraded=" + (Degradations.Count == 0 ? "none" : string.Join(",", degradations));
        }

        public static string LevelToken(BotSeatLevel level)
        {
            switch (level)
            {
                case BotSeatLevel.Easy: return "easy";
                case BotSeatLevel.Medium: return "medium";
                case BotSeatLevel.Hard: return "hard";
                case BotSeatLevel.Impossible: return "impossible";
                // Any value outside the four named levels logs as medium, which is also the level
                // TryParseLevel falls back to.
                default: return "medium";
            }
        }

        public static string BrainToken(BotSeatBrain brain)
        {
            // Every brain other than Ml, including unnamed values, logs as scripted.
            return brain == BotSeatBrain.Ml ? "ml" : "scripted";
        }

        public static string StyleToken(BotSeatStyle style)
        {
            switch (style)
            {
                case BotSeatStyle.Aggressive: return "aggressive";
                case BotSeatStyle.Cautious: return "cautious";
                case BotSeatStyle.Collector: return "collector";
                case BotSeatStyle.Support: return "support";
                default: return "balanced";
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the tokens LevelToken produces, so each named level
        /// round-trips. "Hard", null or any other string returns false with Medium.
        /// </summary>
        public static bool TryParseLevel(string token, out BotSeatLevel level)
        {
            switch (token)
            {
                case "easy": level = BotSeatLevel.Easy; return true;
                case "medium": level = BotSeatLevel.Medium; return true;
                case "hard": level = BotSeatLevel.Hard; return true;
                case "impossible": level = BotSeatLevel.Impossible; return true;
            }

            level = BotSeatLevel.Medium;
            return false;
        }

        /// <summary>
        /// Same rules as TryParseLevel, for the five style tokens; anything else returns false with
        /// Balanced.
        /// </summary>
        public static bool TryParseStyle(string token, out BotSeatStyle style)
        {
            switch (token)
            {
                case "balanced": style = BotSeatStyle.Balanced; return true;
                case "aggressive": style = BotSeatStyle.Aggressive; return true;
                case "cautious": style = BotSeatStyle.Cautious; return true;
                case "collector": style = BotSeatStyle.Collector; return true;
                case "support": style = BotSeatStyle.Support; return true;
            }

            style = BotSeatStyle.Balanced;
            return false;
        }

        /// <summary>
        /// What may travel as a model: one lowercase letter or digit, then lowercase letters,
        /// digits, <c>.</c>, <c>_</c>, <c>-</c>, at most <paramref name="maximumTail"/> after the first.
        /// </summary>
        public static bool IsModelToken(string value, int maximumTail)
        {
            // The length limit counts the first character separately. With maximumTail 3, "a.b-"
            // (four characters) passes and "a.b-c" fails, and a negative maximumTail rejects every
            // non-empty value.
            if (string.IsNullOrEmpty(value) || value.Length > maximumTail + 1)
            {
                return false;
            }

            for (var index = 0; index < value.Length; index++)
            {
                var character = value[index];
                var lowerLetter = character >= 'a' && character <= 'z';
                var digit = character >= '0' && character <= '9';
                var allowed = lowerLetter || digit;
                // The first character must be a lowercase ASCII letter or digit, so "-ab" and "Ab"
                // fail. Later characters may also be '.', '_' or '-'.
                if (index == 0 ? !allowed : (!allowed && character != '.' && character != '_' && character != '-'))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
