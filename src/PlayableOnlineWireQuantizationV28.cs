/*
 * Converts floats to fixed-point integers for compact wire fields, and back. Positions use
 * 1/256-unit steps clamped to about ±9999.996, which is 2559999 / 256. Velocities use 1/128 steps
 * that must fit a short, giving about ±256. Angular velocity uses 1/8 degree steps capped at ±3600
 * degrees per second. Rotation is wrapped onto 65536 steps per turn. Quantizers round half away
 * from zero in double precision, map NaN to 0, and saturate out-of-range or infinite values to the
 * nearest limit.
 */
using System;

public static class PlayableOnlineWireQuantizationV28
{
    public const int PositionScale = 256;
    public const int VelocityScale = 128;
    public const int AngularVelocityScale = 8;
    public const int RotationSteps = 65536;
    public const int PositionLimitSteps = 2559999;
    public const int VelocityMinimumSteps = -32768;
    public const int VelocityMaximumSteps = 32767;
    public const int AngularVelocityLimitSteps = 28800;
    public const float PositionStep = 1f / PositionScale;
    public const float VelocityStep = 1f / VelocityScale;
    public const float AngularVelocityStep = 1f / AngularVelocityScale;
    public const float RotationStepDegrees = 360f / RotationSteps;

    public static int QuantizePosition(float value) =>
        Saturate(RoundScaled(value, PositionScale), -PositionLimitSteps, PositionLimitSteps);

    public static float DequantizePosition(int steps) =>
        steps * PositionStep;

    public static short QuantizeVelocity(float value) =>
        (short)Saturate(RoundScaled(value, VelocityScale), VelocityMinimumSteps, VelocityMaximumSteps);

    public static float DequantizeVelocity(short steps) =>
        steps * VelocityStep;

    public static short QuantizeAngularVelocity(float degreesPerSecond) =>
        (short)Saturate(
            RoundScaled(degreesPerSecond, AngularVelocityScale),
            -AngularVelocityLimitSteps,
            AngularVelocityLimitSteps);

    public static float DequantizeAngularVelocity(short steps) =>
        steps * AngularVelocityStep;

    /// <summary>
    /// Wraps into [0, 360) first. For example, -90 becomes 270, which gives 270 × 65536 / 360 =
    /// 49152 steps. A value just under 360 rounds to 65536, which is out of range, so it returns 0,
    /// the same point on the circle.
    /// </summary>
    public static ushort QuantizeRotation(float degrees)
    {
        if (float.IsNaN(degrees) || float.IsInfinity(degrees))
            return 0;
        var wrapped = (double)degrees;
        wrapped -= 360d * Math.Floor(wrapped / 360d);
        var rounded = Math.Round(wrapped * (RotationSteps / 360d), MidpointRounding.AwayFromZero);
        return rounded >= 0d && rounded < RotationSteps ? (ushort)rounded : (ushort)0;
    }

    public static float DequantizeRotation(ushort steps) =>
        steps * RotationStepDegrees;

    /// <summary>
    /// Maps [0, 1] onto 0 to 255, clamping outside that range. For example, 0.5 gives 127.5, which
    /// rounds to 128.
    /// </summary>
    public static byte QuantizeAimPower(float power)
    {
        if (float.IsNaN(power))
            return 0;
        if (power <= 0f)
            return 0;
        if (power >= 1f)
            return 255;
        return (byte)Math.Round(power * 255d, MidpointRounding.AwayFromZero);
    }

    public static float DequantizeAimPower(byte steps) =>
        steps / 255f;

    /// <summary>
    /// Works in double so that large scaled values round exactly before saturation.
    /// </summary>
    private static double RoundScaled(float value, int scale)
    {
        if (float.IsNaN(value))
            return 0d;
        return Math.Round((double)value * scale, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Clamps before the int cast, so huge or infinite inputs never overflow the conversion.
    /// </summary>
    private static int Saturate(double value, int minimum, int maximum)
    {
        if (value <= minimum)
            return minimum;
        if (value >= maximum)
            return maximum;
        return (int)value;
    }
}
