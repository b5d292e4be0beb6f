/*
 * Degree-angle helpers for moving crew around a circle within a sector without passing their
 * neighbours.
 */
using System;

/// <summary>Small pure helpers that keep crew rowing movement readable outside Unity.</summary>
public static class StudyCrewMovement
{
    public static float Wrap(float angle) { return angle - MathF.Floor(angle / 360f) * 360f; }

    public static float LimitToSector(float current, float delta, float center, float half, out float excess)
    {
        // The offset is normalised to [-180,180) before delta is added. With current 80, center
        // 90, delta -40 and half 20, the offset becomes -50, is clamped to -20 with excess -30,
        // and the result is 70.
        float offset = Wrap(current - center + 180f) - 180f + delta;
        float clamped = MathF.Max(-half, MathF.Min(half, offset));
        excess = offset - clamped;
        return Wrap(center + clamped);
    }

    public static float ContactGap(float radius, float diameter, float minimum)
    {
        return MathF.Max(minimum, 2f * MathF.Asin(MathF.Min(1f, diameter / (2f * MathF.Max(.1f, radius)))) * 180f / MathF.PI);
    }

    public static float LimitDelta(float current, float delta, float neighbour, float gap)
    {
        if (delta == 0f) { return 0f; }
        float direction = MathF.Sign(delta);
        // room is the wrapped distance to the neighbour in the direction of travel. With current
        // 10, neighbour 50, delta 30 and gap 15, the move allowed is 25.
        float room = Wrap((neighbour - current) * direction);
        if (room < .0001f) { return 0f; }
        return direction * MathF.Min(MathF.Abs(delta), MathF.Max(0f, room - gap));
    }
}
