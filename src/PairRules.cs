/*
 * Decides from System.Numerics poses whether two bridges meet tip to tip and which single partner
 * a bridge has. It also holds the state and timestamp rules that the network code relies on.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PairedDrawbridges {
  public sealed class BridgePose { public string Id = ""; public int Kind; public bool Valid = true;
    public Vector3 Tip, Left, Right, Out, Up; }

  public static class PairRules {
    public const float HorizontalTolerance = .25f, HeightTolerance = .15f;
    public const float FacingDot = -0.9986295f, UpDot = .99939084f;
    static bool Finite(Vector3 v) => !float.IsNaN(v.X+v.Y+v.Z) && !float.IsInfinity(v.X+v.Y+v.Z);
    /// <summary>
    /// Height and horizontal distance are tested separately. Tips 0.2 apart sideways and 0.1 apart
    /// vertically pass, because 0.04 is within 0.0625 and 0.1 is within 0.15.
    /// </summary>
    static bool Close(Vector3 a, Vector3 b) { var d=a-b; return Math.Abs(d.Y)<=HeightTolerance && d.X*d.X+d.Z*d.Z<=HorizontalTolerance*HorizontalTolerance; }
    public static bool Connects(BridgePose a,BridgePose b) {
      if (!a.Valid || !b.Valid || a.Id==b.Id || a.Kind!=b.Kind || !Finite(a.Tip) || !Finite(b.Tip) ||
          !Finite(a.Left) || !Finite(a.Right) || !Finite(b.Left) || !Finite(b.Right) ||
          !Finite(a.Out) || !Finite(b.Out) || !Finite(a.Up) || !Finite(b.Up)) return false;
      if (Math.Abs(a.Out.LengthSquared()-1)>.001f || Math.Abs(b.Out.LengthSquared()-1)>.001f ||
          Math.Abs(a.Up.LengthSquared()-1)>.001f || Math.Abs(b.Up.LengthSquared()-1)>.001f) return false;
      // Both bridges must stand nearly upright and face nearly opposite ways, so one bridge's left
      // edge point lies on the other's right.
      return a.Up.Y>=UpDot && b.Up.Y>=UpDot && Vector3.Dot(a.Up,b.Up)>=UpDot && Vector3.Dot(a.Out,b.Out)<=FacingDot &&
        Close(a.Tip,b.Tip) && Close(a.Left,b.Right) && Close(a.Right,b.Left);
    }
    /// <summary>
    /// Returns null when source matches no bridge or more than one. Source's own pose in the list
    /// never matches itself, because equal Ids are rejected.
    /// </summary>
    public static BridgePose FindPartner(BridgePose source, IReadOnlyList<BridgePose> all) {
      BridgePose candidate=null;
      foreach (var other in all) if (Connects(source,other)) {
        if (candidate!=null) return null; candidate=other; }
      if (candidate==null) return null;
      // Partnership is global, not first-match or one-way.
      int matches=0; foreach (var other in all) if (Connects(candidate,other)) matches++;
      return matches==1 ? candidate : null;
    }
    /// <summary>
    /// Kind 3 treats state 0 as lowered; every other kind treats any nonzero state as lowered.
    /// </summary>
    public static bool Lowered(int nativeState,int kind=1) => kind==3 ? nativeState==0 : nativeState!=0;
    public static bool TargetForInteraction(int sourceState) => !Lowered(sourceState);
    public static bool NeedsChange(int currentState,bool targetLowered,int kind=1) => Lowered(currentState,kind)!=targetLowered;
    private const long TickRate=TimeSpan.TicksPerSecond;
    /// <summary>
    /// A timestamp must be newer than the last accepted one and lie between two TickRate before now
    /// and one TickRate after. For example, with now 50,000,000 and last 40,000,000, issued
    /// 45,000,000 passes.
    /// </summary>
    public static bool Fresh(long now,long issued,long lastApplied) =>
      issued>lastApplied && issued<=now+TickRate && issued>=now-2*TickRate;
  }
}
