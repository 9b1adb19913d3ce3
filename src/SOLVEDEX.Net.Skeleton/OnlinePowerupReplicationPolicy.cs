namespace SOLVEDEX.Net.Skeleton
{
    using System;
    using System.Collections.Generic;
    using SOLVEDEX.Simulation.Motor;

    /// <summary>
    /// Replication fermée des pouvoirs : seuls leurs effets bornés transitent.
    /// </summary>
    public static class OnlinePowerupReplicationPolicy
    {
        /// <summary>
        /// Each powerup is one bit of an int. Bit 0 and bit 12 are not assigned, so
        /// IsValidProductMask rejects any mask that sets them.
        /// </summary>
        public const int MoveFaster = 1 << 1;
        public const int DashThroughWalls = 1 << 2;
        public const int ReverseInputs = 1 << 3;
        public const int Shield = 1 << 4;
        public const int ExplosiveDisc = 1 << 5;
        public const int MultiDisc = 1 << 6;
        public const int TeleportDisc = 1 << 7;
        public const int FireDisc = 1 << 8;
        public const int ExtraDisc = 1 << 9;
        public const int SlimeDisc = 1 << 10;
        public const int Disguise = 1 << 11;
        /// <summary>
        /// ControlledDisc is bit 13; nothing in the shown code uses bit 12.
        /// </summary>
        public const int ControlledDisc = 1 << 13;
        public const int ShrinkingBounds = 1 << 14;
        public const int Decoy = 1 << 15;
        /// <summary>
        /// BankShot through PhaseDisc (bits 16–20) lie above LegacyProductMask.
        /// TryPackActorPowerupState and TryPackDiscPowerupState reject them, so only the full int
        /// mask returned by the sanitizers carries them.
        /// </summary>
        public const int BankShot = 1 << 16;
        public const int OverdriveDisc = 1 << 17;
        public const int MobileRecall = 1 << 18;
        public const int RescueSpecialist = 1 << 19;
        public const int PhaseDisc = 1 << 20;

        /// <summary>Masque fermé actuel de vingt et un bits.</summary>
        public const int ProductMask = MoveFaster
            | DashThroughWalls
            | ReverseInputs
            | Shield
            | ExplosiveDisc
            | MultiDisc
            | TeleportDisc
            | FireDisc
            | ExtraDisc
            | SlimeDisc
            | Disguise
            | ControlledDisc
            | ShrinkingBounds
            | Decoy
            | BankShot
            | OverdriveDisc
            | MobileRecall
            | RescueSpecialist
            | PhaseDisc;

        /// <summary>
        /// Masque legacy plafonné aux seize bits bas de l'état empaqueté.
        /// </summary>
        private const int LegacyProductMask = MoveFaster
            | DashThroughWalls
            | ReverseInputs
            | Shield
            | ExplosiveDisc
            | MultiDisc
            | TeleportDisc
            | FireDisc
            | ExtraDisc
            | SlimeDisc
            | Disguise
            | ControlledDisc
            | ShrinkingBounds
            | Decoy;

        /// <summary>Borne du compteur de countercharge : 150 tours de 60 Hz.</summary>
        public const int MaximumCounterchargeQuantum = 150;

        /// <summary>Même borne exprimée en secondes pour la validation serveur.</summary>
        public const float MaximumCounterchargeSeconds = 2.5f;
        /// <summary>
        /// Upper bound on live pickups. These bounds are plain values here; the methods below
        /// enforce only the disc and decoy figures.
        /// </summary>
        public const int MaximumLivePickupCount = 1;
        public const int MaximumCurrentLiveDecoyCount = 2;
        public const int MaximumLiveDecoyCount = 6;
        /// <summary>
        /// Equals MaximumDiscCountForPlayers(2): (2*2+1)*5 = 25.
        /// </summary>
        public const int MaximumCurrentDiscCount = 25;
        /// <summary>
        /// Equals MaximumDiscCountForPlayers(6): (2*6+1)*5 = 65. Page validation and assembly
        /// buffers also use it as the largest allowed total.
        /// </summary>
        public const int MaximumProjectedSixPlayerDiscCount = 65;
        /// <summary>
        /// Page size cap. PageCapacityForSnapshot and ValidatePageCapacity never allow more discs
        /// than this on one page.
        /// </summary>
        public const int MaximumDiscsPerPage = 15;
        /// <summary>
        /// Valid disguise indexes run 0..15. They are stored as index+1 in a five-bit field, so a
        /// stored 0 means not disguised.
        /// </summary>
        public const int MaximumDisguiseCount = 16;
        /// <summary>
        /// Largest value of the six-bit reverse timer field (0x3f = 63).
        /// </summary>
        public const int MaximumReverseTimerQuantum = 63;
        /// <summary>
        /// Largest value of the five-bit disguise seed field (0x1f = 31).
        /// </summary>
        public const int MaximumDisguiseSeed = 31;
        /// <summary>
        /// Bit positions of the fields packed above the 16-bit powerup mask in the actor state int.
        /// </summary>
        private const int ReverseTimerShift = 16;
        private const int DisguiseIndexShift = 22;
        private const int DisguiseSeedShift = 27;
        /// <summary>
        /// Unpacking keeps only these low 16 bits as the powerup mask, so the other fields can
        /// never leak into it.
        /// </summary>
        private const uint LowPowerupMask = 0xffffu;
        private const uint ReverseTimerMask = 0x3fu;
        private const uint DisguiseIndexMask = 0x1fu;
        private const uint DisguiseSeedMask = 0x1fu;

        /// <summary>Pouvoirs qui suspendent la prédiction locale.</summary>
        public const int PredictionSuspendingMask =
            ProductMask & ~(MoveFaster | Shield | Disguise);

        /// <summary>
        /// Disc budget grows linearly with actors. For 3 actors: (2*3+1)*5 = 35.
        /// </summary>
        public static int MaximumDiscCountForPlayers(int actorCount)
        {
            // The supported player-count rule lives in OnlineSessionPolicy; any count it refuses
            // throws here instead of giving a budget.
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
                throw new ArgumentOutOfRangeException(nameof(actorCount));
            return (2 * actorCount + 1) * 5;
        }

        public static int MaximumLiveDecoyCountForPlayers(int actorCount)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
                throw new ArgumentOutOfRangeException(nameof(actorCount));
            // One decoy per actor, capped at six: 4 actors gives 4, and any larger supported count
            // gives at most 6.
            return Math.Min(actorCount, MaximumLiveDecoyCount);
        }

        /// <summary>
        /// Composition autoritaire des pouvoirs de match ramassables.
        /// RescueSpecialist n'entre dans le pool qu'en match d'équipe avec
        /// réanimations.
        /// </summary>
        public static int ResolveOnlineDropMask(
            bool teamMatch,
            bool teamRevives)
        {
            // ReverseInputs, MultiDisc, Disguise, ShrinkingBounds and BankShot are left out, so
            // they never appear in the drop pool this method builds.
            int available = MoveFaster
                | DashThroughWalls
                | Shield
                | ExplosiveDisc
                | TeleportDisc
                | FireDisc
                | ExtraDisc
                | SlimeDisc
                | ControlledDisc
                | Decoy
                | OverdriveDisc
                | MobileRecall
                | RescueSpecialist
                | PhaseDisc;
            // RescueSpecialist needs both a team match and team revives; losing either one removes
            // it from the pool.
            if (!teamMatch || !teamRevives)
                return available & ~RescueSpecialist;
            return available;
        }

        /// <summary>
        /// Throwing form of TryPackActorMetadata. On failure the exception message comes from
        /// DescribeInvalidActorMetadata with the same arguments.
        /// </summary>
        public static uint PackActorMetadata(
            int mask,
            int reverse,
            int index,
            int seed,
            bool disguised,
            float counterchargeRemaining = 0f,
            bool rescueSpent = false,
            bool decoySpent = false,
            float reviveProgress = 0f,
            bool dead = false)
        {
            if (!TryPackActorMetadata(mask, reverse, index, seed, disguised,
                counterchargeRemaining, rescueSpent, decoySpent,
                reviveProgress, dead, out uint metadata))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(mask),
                    DescribeInvalidActorMetadata(mask, reverse, index, seed,
                        disguised, counterchargeRemaining, reviveProgress,
                        dead));
            }
            return metadata;
        }

        /// <summary>
        /// Builds the 32-bit actor metadata word. Bits 0–15 are the packed state's upper half
        /// (reverse timer 0–5, index+1 6–10, seed 11–15). Countercharge quanta take bits 16–23,
        /// rescue spent bit 24, decoy spent bit 25, and revive progress scaled to 0..63 bits 26–31.
        /// </summary>
        public static bool TryPackActorMetadata(
            int mask,
            int reverse,
            int index,
            int seed,
            bool disguised,
            float counterchargeRemaining,
            bool rescueSpent,
            bool decoySpent,
            float reviveProgress,
            bool dead,
            out uint metadata)
        {
            // Zeroed first so every false return leaves a defined out value.
            metadata = 0;
            // The full mask is checked against ProductMask, but only its LegacyProductMask part
            // goes into the packed state. Bits 16–20, such as OverdriveDisc, are checked here and
            // then dropped from the word.
            if (!IsValidProductMask(mask)
                || !TryPackActorPowerupState(mask & LegacyProductMask, reverse,
                    index, seed, disguised, out int state)
                || !IsValidCountercharge(mask, counterchargeRemaining, dead)
                || !IsNormalized(reviveProgress))
            {
                return false;
            }
            // Shifting the state right by 16 drops its mask bits and moves timer, index and seed
            // to bits 0–15. Countercharge 1.01 s gives ceiling(60.6) = 61 quanta. The 2.5 s limit
            // gives 150, which fits in eight bits.
            metadata = ((uint)state >> ReverseTimerShift)
                | ((uint)Math.Ceiling(counterchargeRemaining * 60f) << 16)
                | (rescueSpent ? 1u << 24 : 0u)
                | (decoySpent ? 1u << 25 : 0u)
                | ((uint)Math.Round(reviveProgress * (double)ReverseTimerMask,
                    MidpointRounding.AwayFromZero) << 26);
            return true;
        }

        /// <summary>
        /// Validates a received mask and metadata pair. The countercharge bound and the
        /// Overdrive/alive rule are checked on the metadata. The state fields are rebuilt into a
        /// packed int and passed to TryUnpackActorPowerupState.
        /// </summary>
        public static bool IsValidActorPowerupState(
            int mask,
            uint metadata,
            bool disguised,
            bool dead)
        {
            // The eight-bit field can hold up to 255, so values above 150 quanta (2.5 s) are
            // rejected here.
            if (!IsValidProductMask(mask)
                || ((metadata >> 16) & 0xffu) > MaximumCounterchargeQuantum)
            {
                return false;
            }
            uint authoritativeCountercharge = (metadata >> 16) & 0xffu;
            // A nonzero countercharge is only valid for a living actor whose mask has
            // OverdriveDisc, which matches IsValidCountercharge on the sending side.
            if (authoritativeCountercharge > 0
                && (dead || (mask & OverdriveDisc) == 0))
            {
                return false;
            }
            // Shifting left by 16 puts metadata bits 0–15 back into positions 16–31, and the bits
            // above them fall off the int. The legacy mask bits are then ORed back in to rebuild
            // the packed state.
            return TryUnpackActorPowerupState(
                ((int)metadata << ReverseTimerShift)
                | (mask & LegacyProductMask),
                disguised,
                out _,
                out _,
                out _,
                out _);
        }

        /// <summary>
        /// Reverses the TryPackActorMetadata layout without checking anything; use
        /// IsValidActorPowerupState first for received data.
        /// </summary>
        public static void UnpackActorMetadata(
            uint metadata,
            out byte reverse,
            out int index,
            out byte seed,
            out float counterchargeRemaining,
            out bool rescueSpent,
            out bool decoySpent,
            out float reviveProgress)
        {
            reverse = (byte)(metadata & ReverseTimerMask);
            // A stored 0 decodes to -1, the neutral no-disguise index.
            index = (int)((metadata >> 6) & DisguiseIndexMask) - 1;
            seed = (byte)((metadata >> 11) & DisguiseSeedMask);
            // Quanta back to seconds: 61 / 60 ≈ 1.0167 s. This can be slightly above the value
            // sent because packing rounds up.
            counterchargeRemaining = ((metadata >> 16) & 0xffu) / 60f;
            rescueSpent = (metadata & (1u << 24)) != 0;
            decoySpent = (metadata & (1u << 25)) != 0;
            // Bits 26–31 hold 0..63, so 32 decodes to 32/63 ≈ 0.508.
            reviveProgress = (metadata >> 26) / (float)ReverseTimerMask;
        }

        /// <summary>
        /// Encodeur de l'envoi : toute valeur hors borne est neutralisée et
        /// signalée, aucune valeur impossible ne quitte l'hôte.
        /// </summary>
        public static int SanitizeActorMetadataForWire(
            int mask,
            int reverse,
            int index,
            int seed,
            bool disguised,
            float counterchargeRemaining,
            bool rescueSpent,
            bool decoySpent,
            float reviveProgress,
            bool dead,
            out uint metadata,
            out bool disguisedOnWire,
            out OnlinePowerupWireDiscardV28 discarded)
        {
            // The state fields are sanitized against the legacy mask first; this call sets
            // disguisedOnWire and starts the discard set.
            int sanitizedMask = SanitizeActorPowerupStateForWire(
                mask & LegacyProductMask, reverse, index, seed, disguised,
                out disguisedOnWire, out discarded);
            // Also flags bits outside ProductMask that the legacy step would not see, for example
            // a negative mask.
            if (!IsValidProductMask(mask))
                discarded |= OnlinePowerupWireDiscardV28.OutsideProduct;
            // Clearing bits outside ProductMask before the countercharge check means only a real
            // OverdriveDisc bit can make a countercharge valid.
            mask &= ProductMask;
            if (!IsValidCountercharge(
                    mask,
                    counterchargeRemaining,
                    dead))
            {
                // A NaN, negative, over-limit, dead or non-Overdrive countercharge is sent as
                // zero.
                counterchargeRemaining = 0f;
                discarded |= OnlinePowerupWireDiscardV28.Countercharge;
            }
            if (!IsNormalized(reviveProgress))
            {
                // NaN fails both comparisons in IsNormalized, so it is reset here too.
                reviveProgress = 0f;
                discarded |= OnlinePowerupWireDiscardV28.ReviveProgress;
            }
            // Same layout as TryPackActorMetadata; ReverseTimerShift equals 16, the countercharge
            // field's position.
            metadata = ((uint)sanitizedMask >> ReverseTimerShift)
                | ((uint)Math.Ceiling(counterchargeRemaining * 60f)
                    << ReverseTimerShift)
                | (rescueSpent ? 1u << 24 : 0u)
                | (decoySpent ? 1u << 25 : 0u)
                | ((uint)Math.Round(reviveProgress * (double)ReverseTimerMask,
                    MidpointRounding.AwayFromZero) << 26);
            return mask;
        }

        /// <summary>
        /// Inclusive range 0..1. NaN fails both comparisons and counts as out of range.
        /// </summary>
        private static bool IsNormalized(float value)
        {
            return value >= 0f && value <= 1f;
        }

        /// <summary>
        /// Seconds must be within 0..2.5. Any nonzero amount also needs a living actor with
        /// OverdriveDisc. NaN is invalid because seconds &gt;= 0f is false.
        /// </summary>
        private static bool IsValidCountercharge(
            int mask,
            float seconds,
            bool dead)
        {
            return seconds >= 0f
                && seconds <= MaximumCounterchargeSeconds
                && (seconds == 0f
                    || (!dead && (mask & OverdriveDisc) != 0));
        }

        /// <summary>
        /// Justification exacte d'un rejet avant envoi : masque hors produit,
        /// bit orphelin, borne dépassée ou visuel sans bit. Diagnostic pur,
        /// sans écriture d'état.
        /// </summary>
        public static string DescribeInvalidActorMetadata(
            int mask,
            int reverse,
            int index,
            int seed,
            bool disguised,
            float counterchargeRemaining,
            float reviveProgress,
            bool dead)
        {
            // The checks run in the same order as TryPackActorMetadata, so the first check that
            // fails is the one reported.
            if (!IsValidProductMask(mask)
                || !TryPackActorPowerupState(mask & LegacyProductMask, reverse,
                    index, seed, disguised, out _))
            {
                // Mask and state problems are explained by the actor state formatter, which checks
                // its causes in its own fixed order.
                return DescribeInvalidActorPowerupState(
                    mask,
                    reverse,
                    index,
                    seed,
                    disguised);
            }
            if (!IsValidCountercharge(
                    mask,
                    counterchargeRemaining,
                    dead))
            {
                // The text gives the raw seconds, mask and dead flag so the failing rule can be
                // seen from the log.
                return "etat de pouvoirs d'acteur invalide : cause="
                    + "countercharge-hors-borne-ou-sans-pouvoir-ou-mort"
                    + " countercharge=" + counterchargeRemaining
                    + " masque=" + mask + " mort=" + dead;
            }
            if (!IsNormalized(reviveProgress))
            {
                return "etat de pouvoirs d'acteur invalide : cause="
                    + "revive-progress-hors-borne"
                    + " valeur=" + reviveProgress;
            }
            return DescribeInvalidActorPowerupState(
                mask,
                reverse,
                index,
                seed,
                disguised);
        }

        /// <summary>
        /// Disc state flags: bit 0 fire trail, bit 1 slime trail, bit 2 bank shot. Each flag needs
        /// its matching powerup in the mask.
        /// </summary>
        public static bool IsValidDiscPowerupState(
            int mask,
            byte stateFlags)
        {
            // Bits 3–7 (0xf8) are not defined and make the whole state invalid.
            if (!IsValidProductMask(mask) || (stateFlags & 0xf8) != 0) return false;
            if ((stateFlags & 1) != 0 && (mask & FireDisc) == 0) return false;
            if ((stateFlags & 2) != 0 && (mask & SlimeDisc) == 0) return false;
            return (stateFlags & 4) == 0 || (mask & BankShot) != 0;
        }

        /// <summary>
        /// Sanitizer for the three-flag disc form. It keeps flag bits 0–2 only when their powerup
        /// is present and returns the mask with bits outside ProductMask cleared.
        /// </summary>
        public static int SanitizeDiscPowerupStateForWire(
            int mask,
            byte stateFlags,
            out byte sanitizedFlags,
            out OnlinePowerupWireDiscardV28 discarded)
        {
            // The discard set starts from the product check on the raw mask, before any bits are
            // cleared.
            discarded = IsValidProductMask(mask)
                ? OnlinePowerupWireDiscardV28.None
                : OnlinePowerupWireDiscardV28.OutsideProduct;
            mask &= ProductMask;
            // Bits 3–7 are dropped here; the change check at the end reports that as a trail
            // discard.
            sanitizedFlags = (byte)(stateFlags & 7);
            if ((mask & FireDisc) == 0)
                sanitizedFlags &= unchecked((byte)~1);
            if ((mask & SlimeDisc) == 0)
                sanitizedFlags &= unchecked((byte)~2);
            if ((mask & BankShot) == 0)
                sanitizedFlags &= unchecked((byte)~4);
            // Any difference from the input, whether unknown bits or flags without their powerup,
            // is reported once as Trail.
            if (sanitizedFlags != stateFlags)
                discarded |= OnlinePowerupWireDiscardV28.Trail;
            return mask;
        }

        public static bool IsValidProductMask(int mask)
        {
            // Negative masks are rejected because the sign bit is outside ProductMask. Zero,
            // meaning no powerup, is valid.
            return mask >= 0 && (mask & ~ProductMask) == 0;
        }

        public static bool IsSingleProductPowerup(int power)
        {
            // power & (power-1) clears the lowest set bit, so the result is 0 only for a single
            // bit. TeleportDisc 128: 128 & 127 = 0.
            return power > 0 && IsValidProductMask(power) && (power & (power - 1)) == 0;
        }

        public static bool IsValidPickupPower(int power)
        {
            // Zero means the pickup carries no power.
            return power == 0 || IsSingleProductPowerup(power);
        }

        /// <summary>
        /// State actif d'un acteur attendu par <c>PlayableOnlineActor</c> :
        /// masque legacy des pouvoirs, timer inverse courant,
        /// index de deguisement (-1 = neutre) et graine deterministe.
        /// </summary>
        public static int PackActorPowerupState(
            int activePowerupMask,
            int reverseTimerQuantum,
            int disguiseIndex,
            int disguiseSeed,
            bool disguised)
        {
            // On failure the message names the first broken rule found by
            // FormatInvalidActorPowerupState.
            if (!TryPackActorPowerupState(
                    activePowerupMask,
                    reverseTimerQuantum,
                    disguiseIndex,
                    disguiseSeed,
                    disguised,
                    out int packed))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(activePowerupMask),
                    FormatInvalidActorPowerupState(
                        activePowerupMask,
                        reverseTimerQuantum,
                        disguiseIndex,
                        disguiseSeed,
                        disguised));
            }
            return packed;
        }

        /// <summary>
        /// Validates and packs the actor state int: mask bits 0–15, reverse timer 16–21, index+1
        /// 22–26, seed 27–31.
        /// </summary>
        public static bool TryPackActorPowerupState(
            int activePowerupMask,
            int reverseTimerQuantum,
            int disguiseIndex,
            int disguiseSeed,
            bool disguised,
            out int packedState)
        {
            // Zeroed first so every false return leaves a defined out value.
            packedState = 0;
            // Rules: only legacy bits are allowed, the timer is within 0..63, the seed within
            // 0..31, and a nonzero timer needs ReverseInputs. A disguised actor needs the Disguise
            // bit and an index of 0..15. A non-disguised actor must give index -1 and seed 0.
            if ((activePowerupMask & ~LegacyProductMask) != 0
                || reverseTimerQuantum < 0
                || reverseTimerQuantum > MaximumReverseTimerQuantum
                || disguiseSeed < 0
                || disguiseSeed > MaximumDisguiseSeed
                || (((activePowerupMask & ReverseInputs) == 0
                        && reverseTimerQuantum != 0)
                    || (disguised
                        && ((activePowerupMask & Disguise) == 0
                            || disguiseIndex < 0
                            || disguiseIndex >= MaximumDisguiseCount)
                    || (!disguised && (disguiseIndex != -1 || disguiseSeed != 0)))))
            {
                return false;
            }
            // A stored 0 is kept for the non-disguised case, so index 0 is stored as 1.
            uint index = disguised ? (uint)(disguiseIndex + 1) : 0;
            // Example: Disguise (0x800), timer 0, index 3, seed 5 packs to 0x800 | 4<<22 | 5<<27 =
            // 0x29000800. A seed of 16 or more sets bit 31, so the int is negative.
            uint packed = (uint)activePowerupMask
                | ((uint)reverseTimerQuantum << ReverseTimerShift)
                | (index << DisguiseIndexShift)
                | ((uint)disguiseSeed << DisguiseSeedShift);
            packedState = (int)packed;
            return true;
        }

        /// <summary>
        /// Justification exacte d'un refus. Aucune écriture d'état ; aucun
        /// effet sur le résultat du test d'admission.
        /// </summary>
        public static string DescribeInvalidActorPowerupState(
            int activePowerupMask,
            int reverseTimerQuantum,
            int disguiseIndex,
            int disguiseSeed,
            bool disguised)
        {
            return FormatInvalidActorPowerupState(
                activePowerupMask,
                reverseTimerQuantum,
                disguiseIndex,
                disguiseSeed,
                disguised);
        }

        /// <summary>
        /// Returns one cause, tested in a fixed order: bits outside the product, timer range, seed
        /// range, timer without ReverseInputs, disguise without its bit, index range, then the
        /// non-disguised neutrality rule.
        /// </summary>
        private static string FormatInvalidActorPowerupState(
            int activePowerupMask,
            int reverseTimerQuantum,
            int disguiseIndex,
            int disguiseSeed,
            bool disguised)
        {
            string cause;
            // Checked against ProductMask, not the legacy mask. A legacy-only check such as
            // TryPackActorPowerupState can also fail on bits 16–20, and then this branch is not
            // taken.
            if (activePowerupMask < 0
                || (activePowerupMask & ~ProductMask) != 0)
            {
                // Lists only the bits outside the product, as four or more hex digits.
                cause = "masque-hors-produit bitsIllegaux=0x"
                    + (activePowerupMask & ~ProductMask).ToString("x4");
            }
            else if (reverseTimerQuantum < 0
                || reverseTimerQuantum > MaximumReverseTimerQuantum)
            {
                cause = "timer-inverse-hors-borne (borne "
                    + MaximumReverseTimerQuantum + ")";
            }
            else if (disguiseSeed < 0 || disguiseSeed > MaximumDisguiseSeed)
            {
                cause = "graine-deguisement-hors-borne (borne "
                    + MaximumDisguiseSeed + ")";
            }
            else if ((activePowerupMask & ReverseInputs) == 0
                && reverseTimerQuantum != 0)
            {
                cause = "timer-inverse-sans-pouvoir";
            }
            else if (disguised && (activePowerupMask & Disguise) == 0)
            {
                cause = "visuel-deguise-sans-bit-de-masque";
            }
            else if (disguised && (disguiseIndex < 0
                || disguiseIndex >= MaximumDisguiseCount))
            {
                cause = "index-deguisement-hors-borne (borne "
                    + MaximumDisguiseCount + ")";
            }
            else
            {
                // Reached when none of the earlier causes match.
                cause = "non-deguise-avec-index-ou-graine-non-neutres"
                    + " (attendu index=-1 graine=0)";
            }
            // The message ends with every input and the product mask, so one log line is enough to
            // reproduce the check.
            return "etat de pouvoirs d'acteur invalide : cause=" + cause
                + " masque=0x" + activePowerupMask.ToString("x4")
                + " produit=0x" + ProductMask.ToString("x4")
                + " timerInverse=" + reverseTimerQuantum
                + " deguise=" + (disguised ? 1 : 0)
                + " indexDeguisement=" + disguiseIndex
                + " graineDeguisement=" + disguiseSeed;
        }

        /// <summary>
        /// Justification exacte d'un refus de paquet ou d'un rejet local
        /// pré-send. Aucune écriture d'état ; aucun effet sur le résultat du
        /// test d'admission.
        /// </summary>
        private static string FormatInvalidDiscPowerupState(
            int discPowerupMask,
            byte trailFlags)
        {
            string cause;
            // Same cause order as IsValidDiscPowerupState: bits outside the product, unknown flag
            // bits, fire, slime, and then bank shot as the remaining cause.
            if (discPowerupMask < 0 || (discPowerupMask & ~ProductMask) != 0)
            {
                cause = "masque-hors-produit bitsIllegaux=0x"
                    + (discPowerupMask & ~ProductMask).ToString("x4");
            }
            else if ((trailFlags & 0xf8) != 0)
            {
                // Shows only the undefined flag bits 3–7.
                cause = "drapeaux-de-trainee-inconnus bitsIllegaux=0x"
                    + (trailFlags & 0xf8).ToString("x2");
            }
            else if ((trailFlags & 1) != 0
                && (discPowerupMask & FireDisc) == 0)
            {
                cause = "trainee-de-feu-sans-pouvoir-FireDisc";
            }
            else if ((trailFlags & 2) != 0
                && (discPowerupMask & SlimeDisc) == 0)
            {
                cause = "trainee-de-slime-sans-pouvoir-SlimeDisc";
            }
            else
            {
                cause = "bank-spent-sans-pouvoir-BankShot";
            }
            // Also prints the known flag mask 0x07 next to the received flags.
            return "etat de pouvoirs de disque invalide : cause=" + cause
                + " discPowerup=0x" + discPowerupMask.ToString("x4")
                + " trailFlags=0x" + trailFlags.ToString("x2")
                + " connus=0x" + ((byte)7).ToString("x2");
        }

        /// <summary>
        /// Décodage serveur : rejette tout bit hors produit, timer inverse
        /// sans pouvoir correspondant, index de deguisement incohérent,
        /// graine non neutre ou visuel sans bit.
        /// </summary>
        public static bool TryUnpackActorPowerupState(
            int packedState,
            bool disguised,
            out int activePowerupMask,
            out byte reverseTimerQuantum,
            out int disguiseIndex,
            out byte disguiseSeed)
        {
            // Reads the int as unsigned so a negative value, with seed bit 31 set, shifts without
            // sign extension.
            uint packed = unchecked((uint)packedState);
            activePowerupMask = (int)(packed & LowPowerupMask);
            reverseTimerQuantum = (byte)((packed >> ReverseTimerShift) & ReverseTimerMask);
            // The raw index is kept so the non-disguised case can require exactly 0, meaning
            // neutral, in the stored field.
            int rawIndex = (int)((packed >> DisguiseIndexShift) & DisguiseIndexMask);
            disguiseIndex = rawIndex - 1;
            disguiseSeed = (byte)((packed >> DisguiseSeedShift) & DisguiseSeedMask);
            // Every field is decoded before validation, so the out values hold the decoded fields
            // even when false is returned.
            if (!IsValidProductMask(activePowerupMask)
                || ((activePowerupMask & ReverseInputs) == 0
                    && reverseTimerQuantum != 0)
                || (disguised
                    && ((activePowerupMask & Disguise) == 0
                        || disguiseIndex < 0
                        || disguiseIndex >= MaximumDisguiseCount))
                || (!disguised && (rawIndex != 0 || disguiseSeed != 0)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// État de pouvoirs d'un disque : masque legacy et trainées
        /// feu/slime.
        /// </summary>
        public static int PackDiscPowerupState(
            int discPowerupMask,
            byte trailFlags)
        {
            if (!TryPackDiscPowerupState(discPowerupMask, trailFlags, out int packed))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(discPowerupMask),
                    FormatInvalidDiscPowerupState(discPowerupMask, trailFlags));
            }
            return packed;
        }

        /// <summary>
        /// Disc state int: legacy mask in bits 0–15 and trail flags in bits 16–17. Only fire (1)
        /// and slime (2) are accepted here; 0xfc rejects the bank bit and anything above it.
        /// </summary>
        public static bool TryPackDiscPowerupState(
            int discPowerupMask,
            byte trailFlags,
            out int packedState)
        {
            packedState = 0;
            if ((discPowerupMask & ~LegacyProductMask) != 0 || (trailFlags & 0xfc) != 0
                || ((trailFlags & 1) != 0 && (discPowerupMask & FireDisc) == 0)
                || ((trailFlags & 2) != 0 && (discPowerupMask & SlimeDisc) == 0))
            {
                return false;
            }
            // Example: FireDisc (0x100) with the fire trail packs to 0x100 | 1<<16 = 0x10100.
            packedState = (int)((uint)discPowerupMask | ((uint)trailFlags << 16));
            return true;
        }

        /// <summary>Justification ; aucun état mutable.</summary>
        public static string DescribeInvalidDiscPowerupState(
            int discPowerupMask,
            byte trailFlags)
        {
            return FormatInvalidDiscPowerupState(
                discPowerupMask,
                trailFlags);
        }

        /// <summary>
        /// Never throws. The mask, timer and disguise fields are each brought into range in turn,
        /// and each change sets a discard flag before the result is packed.
        /// </summary>
        public static int SanitizeActorPowerupStateForWire(
            int activePowerupMask,
            int reverseTimerQuantum,
            int disguiseIndex,
            int disguiseSeed,
            bool disguised,
            out bool disguisedOnWire,
            out OnlinePowerupWireDiscardV28 discarded)
        {
            discarded = OnlinePowerupWireDiscardV28.None;
            int sanitizedMask = activePowerupMask;
            // Bits outside the legacy mask cannot be packed, so they are removed and reported.
            if ((sanitizedMask & ~LegacyProductMask) != 0)
            {
                sanitizedMask &= LegacyProductMask;
                discarded |= OnlinePowerupWireDiscardV28.OutsideProduct;
            }
            int timer = reverseTimerQuantum;
            // A timer is dropped when it is out of range or when ReverseInputs is absent after the
            // mask above was cleaned.
            if (timer < 0 || timer > MaximumReverseTimerQuantum
                || (timer != 0
                    && (sanitizedMask & ReverseInputs) == 0))
            {
                timer = 0;
                discarded |= OnlinePowerupWireDiscardV28.ReverseTimer;
            }
            int index = disguiseIndex;
            int seed = disguiseSeed;
            disguisedOnWire = disguised;
            // A disguise without the Disguise bit or with an invalid index is switched off
            // completely, so the receiver sees a neutral actor.
            if (disguised && ((sanitizedMask & Disguise) == 0
                || index < 0 || index >= MaximumDisguiseCount))
            {
                disguisedOnWire = false;
                index = -1;
                seed = 0;
                discarded |= OnlinePowerupWireDiscardV28.Disguise;
            }
            else if (disguised && (seed < 0 || seed > MaximumDisguiseSeed))
            {
                // L'acteur existe ; seule la continuation esthétique de la
                // graine est neutralisée.
                seed = 0;
                discarded |= OnlinePowerupWireDiscardV28.DisguiseSeed;
            }
            else if (!disguised && (index != -1 || seed != 0))
            {
                index = -1;
                seed = 0;
                discarded |= OnlinePowerupWireDiscardV28.Disguise;
            }
            // Packs the cleaned fields. If packing still fails, the bare legacy mask is sent with
            // the disguise off and both timer and disguise reported as discarded.
            if (TryPackActorPowerupState(
                    sanitizedMask,
                    timer,
                    index,
                    seed,
                    disguisedOnWire,
                    out int packed))
            {
                return packed;
            }
            disguisedOnWire = false;
            discarded |= OnlinePowerupWireDiscardV28.ReverseTimer
                | OnlinePowerupWireDiscardV28.Disguise;
            return sanitizedMask;
        }

        /// <summary>
        /// Sanitizer for the packed two-flag disc form. It keeps only the fire and slime flags
        /// whose powerups are present and returns the packed int, or the mask alone if packing
        /// fails.
        /// </summary>
        public static int SanitizeDiscPowerupStateForWire(
            int discPowerupMask,
            byte trailFlags,
            out OnlinePowerupWireDiscardV28 discarded)
        {
            discarded = OnlinePowerupWireDiscardV28.None;
            int sanitizedMask = discPowerupMask;
            if ((sanitizedMask & ~LegacyProductMask) != 0)
            {
                sanitizedMask &= LegacyProductMask;
                discarded |= OnlinePowerupWireDiscardV28.OutsideProduct;
            }
            // Only fire and slime survive here, so a bank-shot flag (bit 2) or any higher bit is
            // reported as a trail discard.
            byte flags = (byte)(trailFlags & 3);
            if (trailFlags != flags)
                discarded |= OnlinePowerupWireDiscardV28.Trail;
            if ((flags & 1) != 0
                && (sanitizedMask & FireDisc) == 0)
            {
                flags &= unchecked((byte)~1);
                discarded |= OnlinePowerupWireDiscardV28.Trail;
            }
            if ((flags & 2) != 0
                && (sanitizedMask & SlimeDisc) == 0)
            {
                flags &= unchecked((byte)~2);
                discarded |= OnlinePowerupWireDiscardV28.Trail;
            }
            return TryPackDiscPowerupState(
                sanitizedMask,
                flags,
                out int packed)
                ? packed
                : sanitizedMask;
        }

        /// <summary>
        /// Format de compte rendu des abandons d'encodage, côté seam de test
        /// et de diagnostic. Jamais vide : une mention cohérente.
        /// </summary>
        public static string DescribeWireDiscard(
            OnlinePowerupWireDiscardV28 discarded)
        {
            // An empty set is reported as "rien" so the text is never blank for None.
            if (discarded == OnlinePowerupWireDiscardV28.None)
                return "rien";
            // Every part is appended with a leading "+", and the first "+" is removed at the end.
            // Disguise | Trail gives "deguisement+trainee".
            string result = string.Empty;
            if ((discarded & OnlinePowerupWireDiscardV28.OutsideProduct) != 0)
                result += "+bits-hors-produit";
            if ((discarded & OnlinePowerupWireDiscardV28.ReverseTimer) != 0)
                result += "+minuteur-inverse";
            if ((discarded & OnlinePowerupWireDiscardV28.Disguise) != 0)
                result += "+deguisement";
            if ((discarded & OnlinePowerupWireDiscardV28.DisguiseSeed) != 0)
                result += "+graine";
            if ((discarded & OnlinePowerupWireDiscardV28.Trail) != 0)
                result += "+trainee";
            if ((discarded & OnlinePowerupWireDiscardV28.Countercharge) != 0)
                result += "+countercharge";
            if ((discarded & OnlinePowerupWireDiscardV28.ReviveProgress) != 0)
                result += "+revive-progress";
            return result.Substring(1);
        }

        /// <summary>
        /// Reverses TryPackDiscPowerupState and checks the trail flags against the mask. The out
        /// values are filled before validation.
        /// </summary>
        public static bool TryUnpackDiscPowerupState(
            int packedState,
            out int discPowerupMask,
            out byte trailFlags)
        {
            uint packed = unchecked((uint)packedState);
            discPowerupMask = (int)(packed & LowPowerupMask);
            trailFlags = (byte)((packed >> 16) & 0xffu);
            // 0xfffc0000 rejects bits 18–31, so only the fire and slime flags may sit above the
            // mask. The 0xf8 test on the flags is already covered by that check.
            if ((packed & 0xfffc0000u) != 0 || !IsValidProductMask(discPowerupMask) || (trailFlags & 0xf8) != 0)
                return false;
            // Each trail flag needs its powerup: the fire trail needs FireDisc, the slime trail
            // needs SlimeDisc.
            return ((trailFlags & 1) == 0 || (discPowerupMask & FireDisc) != 0)
                && ((trailFlags & 2) == 0 || (discPowerupMask & SlimeDisc) != 0);
        }

        /// <summary>
        /// Suspend la prédiction locale quand un pouvoir actif ou un état du
        /// moteur la rend non fiable.
        /// </summary>
        public static bool ShouldSuspendPrediction(
            PlayableOnlinePredictionMode mode,
            int activePowerupMask,
            PlayerMotorContaminationFlags motorFlags)
        {
            // With prediction off there is nothing to suspend.
            if (mode == PlayableOnlinePredictionMode.Off) return false;
            // Only Off, Movement and Full are known; any other mode value throws.
            if (mode != PlayableOnlinePredictionMode.Movement
                && mode != PlayableOnlinePredictionMode.Full)
            {
                throw new ArgumentOutOfRangeException(nameof(mode));
            }
            // A mask with bits outside the product cannot be read reliably, so prediction is
            // suspended.
            if (!IsValidProductMask(activePowerupMask)) return true;
            // A fixed set of motor contamination flag bits, any one of which suspends prediction.
            const PlayerMotorContaminationFlags unsafeMotor =
                (PlayerMotorContaminationFlags)0x9C2000;
            // Any active powerup other than MoveFaster, Shield or Disguise is enough on its own.
            return (activePowerupMask & PredictionSuspendingMask) != 0
                || (motorFlags & unsafeMotor) != 0;
        }

        /// <summary>
        /// Priorité au dash de téléportation : dash et attaque simultanés,
        /// aucun disque en main et TeleportDisc actif.
        /// </summary>
        public static bool ShouldPrioritizeTeleportDash(
            bool dashEdge,
            bool attackEdge,
            int heldDiscCount,
            int activePowerupMask)
        {
            // Both button edges must arrive in the same input, the hand must be empty, and the
            // mask must be valid with TeleportDisc set.
            return dashEdge && attackEdge && heldDiscCount == 0
                && IsValidProductMask(activePowerupMask)
                && (activePowerupMask & TeleportDisc) != 0;
        }

        /// <summary>
        /// Converts the server ticks since a disc was armed into seconds at 60 ticks per second.
        /// The render tick is a double so an interpolated position between ticks can be used.
        /// </summary>
        public static bool TryGetExplosiveCountdownElapsedSeconds(
            uint armServerTick,
            double renderServerTick,
            out float elapsedSeconds)
        {
            elapsedSeconds = 0f;
            // Arm tick 0 means not armed. A non-finite render tick, or one before the arm tick,
            // gives no countdown.
            if (armServerTick == 0 || double.IsNaN(renderServerTick)
                || double.IsInfinity(renderServerTick)
                || renderServerTick < armServerTick)
            {
                return false;
            }
            // Example: armed at 120, rendered at 150.5, gives 30.5 / 60 ≈ 0.508 s.
            double elapsed = (renderServerTick - armServerTick) / 60d;
            // Refuses any result that cannot be held in a float.
            if (elapsed > float.MaxValue) return false;
            elapsedSeconds = (float)elapsed;
            return true;
        }
    }

    /// <summary>
    /// Découpage de la liste complète des disques en pages bornées au
    /// datagramme. Statique pur, sans I/O.
    /// </summary>
    public static class OnlineDiscPaginationPolicy
    {
        /// <summary>
        /// Réserve minimale d'événements retenue par défaut au calcul de
        /// capacité par page.
        /// </summary>
        public const int MinimumReservedEventCount = 1;

        /// <summary>
        /// Capacité d'une page de disques : l'espace restant d'un datagramme
        /// de 1200 octets après le snapshot, à 34 octets par disque, bornée
        /// entre un disque et MaximumDiscsPerPage.
        /// </summary>
        public static int PageCapacityForSnapshot(
            int actorCount,
            int powerupCount,
            int decoyCount,
            int dynamicStateCount,
            int minimumEventCount = MinimumReservedEventCount)
        {
            // The reserved event count must be within 0..12; anything else throws before the
            // snapshot size is computed.
            if (minimumEventCount < 0 || minimumEventCount > 12)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(minimumEventCount));
            }
            // The snapshot size comes from the event protocol, with 0 passed for its second count.
            int snapshot = PlayableOnlineEventProtocolV11.SnapshotByteCount(
                actorCount,
                0,
                powerupCount,
                decoyCount,
                minimumEventCount,
                dynamicStateCount);
            // Integer division truncates. A 700-byte snapshot leaves 500 / 34 = 14 discs, and a
            // snapshot of 1200 bytes or more gives 0 or less.
            int capacityByUnreliable = (1200 - snapshot) / 34;
            // The result is clamped to 1..15, so a page always holds at least one disc even when
            // the snapshot fills the datagram.
            return Math.Max(
                1,
                Math.Min(OnlinePowerupReplicationPolicy.MaximumDiscsPerPage,
                    capacityByUnreliable));
        }

        /// <summary>Nombre de pages pour `total` disques ; au moins une (vide)
        /// pour que la page end-of-list d'une liste vide circule aussi.</summary>
        public static int PageCount(int totalCount)
        {
            return PageCount(totalCount,
                OnlinePowerupReplicationPolicy.MaximumDiscsPerPage);
        }

        /// <summary>
        /// Rounds up. 65 discs at 15 per page gives (65+14)/15 = 5 pages, and an empty list still
        /// gives one page.
        /// </summary>
        public static int PageCount(int totalCount, int pageCapacity)
        {
            ValidateTotal(totalCount);
            ValidatePageCapacity(pageCapacity);
            // The empty case is handled on its own so the end-of-list page of an empty list is
            // still counted.
            return totalCount == 0
                ? 1
                : (totalCount + pageCapacity - 1) / pageCapacity;
        }

        public static int PageStart(int totalCount, int pageIndex)
        {
            return PageStart(
                totalCount,
                pageIndex,
                OnlinePowerupReplicationPolicy.MaximumDiscsPerPage);
        }

        /// <summary>
        /// The start offset of a page is pageIndex * pageCapacity. Index 4 of 65 at capacity 15
        /// starts at 60.
        /// </summary>
        public static int PageStart(
            int totalCount,
            int pageIndex,
            int pageCapacity)
        {
            ValidateTotal(totalCount);
            ValidatePageCapacity(pageCapacity);
            // Any index outside 0..PageCount-1 throws, so for an empty list only page 0 is
            // accepted.
            if (pageIndex < 0 || pageIndex >= PageCount(
                    totalCount,
                    pageCapacity))
            {
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            }
            // Page 0 of an empty list starts at 0, which the general formula would also give.
            return totalCount == 0 ? 0 : pageIndex * pageCapacity;
        }

        public static int PageSize(int totalCount, int pageIndex)
        {
            return PageSize(
                totalCount,
                pageIndex,
                OnlinePowerupReplicationPolicy.MaximumDiscsPerPage);
        }

        public static int PageSize(
            int totalCount,
            int pageIndex,
            int pageCapacity)
        {
            int start = PageStart(totalCount, pageIndex, pageCapacity);
            // The last page holds only what is left: 65 - 60 = 5. An empty list gives size 0.
            return Math.Min(pageCapacity, totalCount - start);
        }

        /// <summary>Validation paquet : typé, borné, page non vide cohérente.</summary>
        public static bool IsValidPage(int totalCount, int pageStart, int pageCount)
        {
            // Bounds on the total and page length come first, so later sums stay small and cannot
            // overflow.
            if (totalCount < 0 || totalCount > OnlinePowerupReplicationPolicy.MaximumProjectedSixPlayerDiscCount ||
                pageStart < 0 || pageCount < 0 || pageCount > OnlinePowerupReplicationPolicy.MaximumDiscsPerPage)
            {
                return false;
            }
            // An empty list is valid only as one empty page starting at 0.
            if (totalCount == 0) return pageStart == 0 && pageCount == 0;
            // A non-empty list needs a non-empty page that lies fully inside the total.
            return pageStart < totalCount && pageCount > 0 && pageStart + pageCount <= totalCount;
        }

        private static void ValidatePageCapacity(int pageCapacity)
        {
            // Capacity must be within 1..15, the same range PageCapacityForSnapshot returns.
            if (pageCapacity <= 0 || pageCapacity > OnlinePowerupReplicationPolicy.MaximumDiscsPerPage)
                throw new ArgumentOutOfRangeException(nameof(pageCapacity));
        }

        private static void ValidateTotal(int totalCount)
        {
            // Totals above the six-player projection of 65 are refused.
            if (totalCount < 0 || totalCount
                > OnlinePowerupReplicationPolicy.MaximumProjectedSixPlayerDiscCount)
            {
                throw new ArgumentOutOfRangeException(nameof(totalCount));
            }
        }
    }

    /// <summary>
    /// Rebuilds one disc list from pages received in order. A head page (start 0) opens a new
    /// assembly. Each later page must have the same tick and total and must start where the last
    /// one ended. The buffer is reused between lists, and Observe reports when the list is complete
    /// or discarded.
    /// </summary>
    public sealed class OnlineDiscPageAssembly<T>
    {
        /// <summary>
        /// Fixed-size buffer allocated once. Pages are copied into it at their start offsets.
        /// </summary>
        private readonly T[] items;
        /// <summary>
        /// True from a head page until the list is complete or reset; only then are continuation
        /// pages accepted.
        /// </summary>
        private bool assembling;
        private uint logicalTick;
        private int totalCount;
        /// <summary>
        /// Offset the next page must start at for the assembly to continue.
        /// </summary>
        private int nextStart;

        public OnlineDiscPageAssembly(int maximumCount)
        {
            // The buffer size must be within 1..65; a later page announcing a larger total throws
            // in Observe.
            if (maximumCount <= 0 || maximumCount
                > OnlinePowerupReplicationPolicy.MaximumProjectedSixPlayerDiscCount)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumCount));
            }
            items = new T[maximumCount];
        }

        /// <summary>Assembly buffer owned by this observer. Valid only through Count.</summary>
        public T[] Items => items;

        /// <summary>
        /// Reports the total announced by the current head page, even before every page has
        /// arrived. Read Items only after Observe returns Complete and before the next call, since
        /// a discarded page resets it to 0.
        /// </summary>
        public int Count => totalCount;

        /// <summary>
        /// Pages must arrive in order. A head page always restarts, a matching continuation page
        /// extends the list, and any other page discards the assembly so nothing from an abandoned
        /// list is published.
        /// </summary>
        public OnlineDiscPageAssemblyDisposition Observe(
            uint pageLogicalTick,
            int pageTotalCount,
            int pageStart,
            T[] pageItems,
            int pageCount)
        {
            // Malformed pages throw instead of being discarded: tick 0, null items, a count longer
            // than the array, a total above the buffer, or a page that fails IsValidPage.
            if (pageLogicalTick == 0 || pageItems == null
                || pageCount < 0 || pageCount > pageItems.Length
                || pageTotalCount > items.Length
                || !OnlineDiscPaginationPolicy.IsValidPage(
                    pageTotalCount,
                    pageStart,
                    pageCount))
            {
                throw new ArgumentOutOfRangeException(nameof(pageCount));
            }
            // A head page takes over the tick and total even if another list was still being
            // assembled.
            if (pageStart == 0)
            {
                // A head page abandons any predecessor.
                assembling = true;
                logicalTick = pageLogicalTick;
                totalCount = pageTotalCount;
                nextStart = 0;
            }
            else if (!assembling || logicalTick != pageLogicalTick
                || totalCount != pageTotalCount || nextStart != pageStart)
            {
                // A middle/terminal page cannot resurrect an abandoned list.
                Reset();
                return OnlineDiscPageAssemblyDisposition.Discarded;
            }
            // Empty pages copy nothing; they only occur for an empty list.
            if (pageCount > 0)
                Array.Copy(pageItems, 0, items, pageStart, pageCount);
            nextStart = pageStart + pageCount;
            // Complete as soon as the covered range reaches the total. An empty list completes on
            // its single head page.
            if (nextStart != totalCount) return OnlineDiscPageAssemblyDisposition.Incomplete;

            // Closing the assembly makes any further page for this tick, other than a new head,
            // discard and reset.
            assembling = false;
            return OnlineDiscPageAssemblyDisposition.Complete;
        }

        /// <summary>
        /// Clears the assembly state but not the buffer contents; Count drops to 0 so old items are
        /// no longer counted.
        /// </summary>
        public void Reset()
        {
            assembling = false;
            logicalTick = 0;
            totalCount = 0;
            nextStart = 0;
        }
    }

    /// <summary>
    /// Quand la page finale d'un tick arrive sans liste complète, le dernier
    /// état complet des disques est republié s'il date d'au plus deux ticks ;
    /// sinon le tick est abandonné.
    /// </summary>
    public static class OnlineDiscPageCarryOverPolicy
    {
        public const int MaximumCarryOverSnapshotTicks = 2;

        /// <summary>
        /// A page is final when it is valid and ends exactly at the total; the single empty page of
        /// an empty list is final.
        /// </summary>
        public static bool IsFinalPage(int totalCount, int pageStart, int pageCount)
        {
            return OnlineDiscPaginationPolicy.IsValidPage(
                    totalCount,
                    pageStart,
                    pageCount)
                && pageStart + pageCount == totalCount;
        }

        /// <summary>
        /// Event types after which a disc no longer exists or the round changes.
        /// </summary>
        public static bool EndsDiscLifetime(PlayableOnlineEventType type)
        {
            return type == PlayableOnlineEventType.DiscPickedUp
                || type == PlayableOnlineEventType.DiscExploded
                || type == PlayableOnlineEventType.PlayerDied
                || type == PlayableOnlineEventType.RoundStarted
                || type == PlayableOnlineEventType.RoundEnded
                || type == PlayableOnlineEventType.MatchEnded;
        }

        /// <summary>
        /// Order of decisions: a complete assembly is always published, a non-final page waits, and
        /// a final page without a complete list falls back to the carry-over if it is recent
        /// enough.
        /// </summary>
        public static OnlineDiscPagePublication Resolve(
            OnlineDiscPageAssemblyDisposition assemblyDisposition,
            bool finalPage,
            bool hasCarryOver,
            uint carryOverSnapshotTick,
            uint snapshotTick)
        {
            if (assemblyDisposition == OnlineDiscPageAssemblyDisposition.Complete)
                return OnlineDiscPagePublication.PublishAssembled;
            if (!finalPage) return OnlineDiscPagePublication.WaitForMorePages;
            // Both ticks must be nonzero and increasing, which also keeps the unsigned subtraction
            // from wrapping. Carry-over at 100 with snapshot 102 gives a gap of 2, which is
            // republished; snapshot 103 drops the tick.
            return hasCarryOver && snapshotTick != 0 && carryOverSnapshotTick != 0
                && snapshotTick > carryOverSnapshotTick
                && snapshotTick - carryOverSnapshotTick
                    <= MaximumCarryOverSnapshotTicks
                ? OnlineDiscPagePublication.CarryOverLastComplete
                : OnlineDiscPagePublication.DropTick;
        }
    }

    /// <summary>
    /// Gives each spawned instance an entity id from a counter that only increases, and keeps
    /// one-shot latches so collection and other terminal events each take effect at most once per
    /// id within a round.
    /// </summary>
    public sealed class OnlineMonotonicEntityLifecycleLedger
    {
        /// <summary>
        /// Live instance-to-id mapping; ForgetInstance and ResetRound remove entries while the
        /// latches keep their ids.
        /// </summary>
        private readonly Dictionary<int, uint> idsByInstance =
            new Dictionary<int, uint>();
        private readonly HashSet<uint> collectedIds = new HashSet<uint>();
        private readonly HashSet<uint> terminalIds = new HashSet<uint>();
        /// <summary>
        /// Holds the last id issued. It starts at 0 and is pre-incremented, so ids start at 1 and 0
        /// is never issued.
        /// </summary>
        private uint nextEntityId;

        public uint LastIssuedEntityId => nextEntityId;
        public int LiveInstanceCount => idsByInstance.Count;

        public uint RegisterSpawn(int instanceId, out bool newlyRegistered)
        {
            // Instance id 0 is refused.
            if (instanceId == 0) throw new ArgumentOutOfRangeException(nameof(instanceId));
            // Registering the same instance again returns its existing id with newlyRegistered
            // false, so duplicate spawn reports do not use up ids.
            if (idsByInstance.TryGetValue(instanceId, out uint existing))
            {
                newlyRegistered = false;
                return existing;
            }
            // Checked before incrementing so the counter never wraps to 0 and reuses ids.
            if (nextEntityId == uint.MaxValue) throw new InvalidOperationException(
                "online-entity-id-exhausted");
            uint entityId = ++nextEntityId;
            idsByInstance.Add(instanceId, entityId);
            newlyRegistered = true;
            return entityId;
        }

        public bool TryResolve(int instanceId, out uint entityId)
        {
            return idsByInstance.TryGetValue(instanceId, out entityId);
        }

        /// <summary>
        /// Latch idempotent du ramassage : après le premier latch, un même
        /// identifiant ne produit plus de double effet.
        /// </summary>
        public bool TryBeginCollection(int instanceId, out uint entityId)
        {
            // Fails for an unknown instance or for an id already latched as terminal, so a
            // destroyed entity cannot be collected.
            if (!TryResolve(instanceId, out entityId)
                || terminalIds.Contains(entityId)) return false;
            // HashSet.Add returns false on the second call, so only the first collection of an id
            // succeeds.
            return collectedIds.Add(entityId);
        }

        /// <summary>Latch idempotent de toute destruction non-ramassage.</summary>
        public bool TryBeginTerminal(int instanceId, out uint entityId)
        {
            // Only registered instances can be latched. This latch does not look at the collection
            // latch.
            if (!TryResolve(instanceId, out entityId)) return false;
            // The first terminal latch of an id returns true; repeats return false.
            return terminalIds.Add(entityId);
        }

        public void ForgetInstance(int instanceId)
        {
            // Only the mapping is removed. The latched ids stay, so a later TryResolve for this
            // instance fails and neither latch can fire again through it.
            idsByInstance.Remove(instanceId);
        }

        /// <summary>
        /// Vide les instances et latches du round. Le compteur d'EntityId
        /// n'est pas remis à zéro : les identifiants ne sont jamais réutilisés.
        /// </summary>
        public void ResetRound()
        {
            // Clears the mapping and both latches; nextEntityId is kept, so ids from a new round
            // never collide with earlier ones.
            idsByInstance.Clear();
            collectedIds.Clear();
            terminalIds.Clear();
        }
    }
}
