/// <summary>
/// Deterministic local-attack and throw/charge/release pattern for six-client
/// server rehearsals. Slots use different phases so concurrent admissions and
/// combat actions overlap predictably.
///
/// Per 180-tick cycle, each slot emits two attack-down edges, one 30-tick
/// charge hold, and one throw-up edge.
/// </summary>
public static class PlayableSyntheticCombatInputPattern
{
    public const uint PeriodTicks = 180u;
    public const uint FirstAttackTick = 30u;
    public const uint SecondAttackTick = 45u;
    public const uint ChargeStartTick = 120u;
    public const uint ReleaseTick = 150u;
    public const uint SlotPhaseTicks = 37u;

    public static uint LocalTick(uint tick, int slot)
    {
        // The 37-tick offset per slot staggers the slots. For example, slot 2 at tick 0 is at
        // local tick 74.
        return (tick + (uint)(slot * (int)SlotPhaseTicks)) % PeriodTicks;
    }

    public static PlayableSyntheticCombatInputSample Sample(uint tick, int slot)
    {
        // A negative slot yields the default sample: no inputs and cycle 0.
        if (slot < 0)
            return default;
        uint localTick = LocalTick(tick, slot);
        // The throw is held for local ticks 120–149 and released on 150. Cycle follows the
        // unshifted tick, so it advances at the same tick for every slot.
        return new PlayableSyntheticCombatInputSample
        {
            AttackPressed = localTick == FirstAttackTick
                || localTick == SecondAttackTick,
            ThrowHeld = localTick >= ChargeStartTick
                && localTick < ReleaseTick,
            ThrowReleased = localTick == ReleaseTick,
            Cycle = tick / PeriodTicks
        };
    }
}
