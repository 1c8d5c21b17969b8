/*
 * Engine-independent pairing rules over System.Numerics poses. Connects decides whether two
 * drawbridges meet tip to tip, and FindPartner accepts a match only when it is unique from both
 * sides. The other helpers map the door's stored state integer to lowered or raised, and filter
 * request timestamps through a replay and time window.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PairedDrawbridges;

public sealed class BridgePose
{
    public string Id = "";
    public int Kind;
    public bool Valid = true;
    /// <summary>
    /// Tip is the free-end centre and Left and Right are its edge points. Out is the bridge's
    /// outward axis and Up its up axis. A pose with Valid false matches nothing.
    /// </summary>
    public Vector3 Tip, Left, Right, Out, Up;
}

public static class PairRules
{
    public const float HorizontalTolerance = 0.25f;
    public const float HeightTolerance = 0.15f;
    public const float FacingDot = -0.9986295f; // -cos(3 degrees)
    public const float UpDot = 0.99939084f;     // cos(2 degrees)

    /// <summary>
    /// Summing the components lets one NaN and infinity test cover all three; a sum that overflows
    /// to infinity also fails.
    /// </summary>
    static bool Finite(Vector3 v) =>
        !float.IsNaN(v.X + v.Y + v.Z) && !float.IsInfinity(v.X + v.Y + v.Z);

    /// <summary>
    /// Height and horizontal offset are tested separately. An offset of 0.2 up and 0.1 across
    /// fails, while 0.1 up and 0.2 across passes because 0.04 &lt;= 0.0625.
    /// </summary>
    static bool Close(Vector3 a, Vector3 b)
    {
        Vector3 d = a - b;
        return Math.Abs(d.Y) <= HeightTolerance &&
            d.X * d.X + d.Z * d.Z <= HorizontalTolerance * HorizontalTolerance;
    }

    public static bool Connects(BridgePose a, BridgePose b)
    {
        if (!a.Valid || !b.Valid || a.Id == b.Id || a.Kind != b.Kind ||
            !Finite(a.Tip) || !Finite(b.Tip) || !Finite(a.Left) || !Finite(a.Right) ||
            !Finite(b.Left) || !Finite(b.Right) || !Finite(a.Out) || !Finite(b.Out) ||
            !Finite(a.Up) || !Finite(b.Up))
            return false;

        const float unitTolerance = 0.001f;
        if (Math.Abs(a.Out.LengthSquared() - 1) > unitTolerance ||
            Math.Abs(b.Out.LengthSquared() - 1) > unitTolerance ||
            Math.Abs(a.Up.LengthSquared() - 1) > unitTolerance ||
            Math.Abs(b.Up.LengthSquared() - 1) > unitTolerance)
            return false;

        if (a.Up.Y < UpDot || b.Up.Y < UpDot || Vector3.Dot(a.Up, b.Up) < UpDot)
            return false;
        if (Vector3.Dot(a.Out, b.Out) > FacingDot)
            return false;
        // Facing bridges mirror each other, so A's left edge must meet B's right edge and the
        // other way round.
        return Close(a.Tip, b.Tip) && Close(a.Left, b.Right) && Close(a.Right, b.Left);
    }

    public static BridgePose FindPartner(BridgePose source, IReadOnlyList<BridgePose> all)
    {
        BridgePose first = null;
        foreach (BridgePose candidate in all)
        {
            if (!Connects(source, candidate))
                continue;
            if (first != null)
                return null;
            first = candidate;
        }
        if (first == null)
            return null;

        // Counts every pose the chosen partner connects to, normally including the source itself.
        // It is returned only if that count is exactly one, so three overlapping ends give no
        // pair.
        int reciprocal = 0;
        foreach (BridgePose candidate in all)
            if (Connects(first, candidate))
                reciprocal++;
        return reciprocal == 1 ? first : null;
    }

    public static bool Lowered(int nativeState) => nativeState != 0;
    public static bool TargetForInteraction(int sourceState) => !Lowered(sourceState);
    public static bool NeedsChange(int currentState, bool targetLowered) =>
        Lowered(currentState) != targetLowered;

    /// <summary>
    /// Accepts a time only if it is newer than the last applied one and lies between 20 s behind
    /// and 10 s ahead of now. A request issued 25 s ago fails.
    /// </summary>
    public static bool Fresh(long now, long issued, long lastApplied) =>
        issued > lastApplied && issued <= now + TimeSpan.TicksPerSecond * 10 &&
        issued >= now - TimeSpan.TicksPerSecond * 20;
}
