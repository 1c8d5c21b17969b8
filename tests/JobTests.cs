using HarmonyLib;
using PairedDrawbridges;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>One short test for each job in shared/JOBS.md, through the game's calls on the stand-ins.</summary>
public class JobTests {
  /// <summary>
  /// Load is empty: calling it only forces Host's static constructor, which loads the plug-in and
  /// starts the scene once per run.
  /// </summary>
  public JobTests() => Host.Load();
  internal static bool Use(GameObject bridge, Humanoid user = null) => bridge.GetComponent<Door>().Interact(user ?? Scene.Player, false, false);
  /// <summary>
  /// kind defaults to 1, the game's large drawbridge; the third-party test passes 3.
  /// </summary>
  internal static bool Lowered(GameObject bridge, int kind = 1) => PairRules.Lowered(Scene.State(bridge), kind);
  /// <summary>
  /// Positions count as equal within 1 mm.
  /// </summary>
  internal static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"{actual} is not {expected}");
  /// <summary>
  /// Keeps only the methods whose Harmony patch info lists this plug-in's GUID among the owners,
  /// named as Type.Method.
  /// </summary>
  static IEnumerable<string> Patched() => Harmony.GetAllPatchedMethods()
    .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).Select(m => m.DeclaringType.Name + "." + m.Name);

  [Fact]
  public void LoadLogsAndPatchesTheGameAndUnloadUnpatches() {
    Assert.Contains("Paired Drawbridges 0.2.1 loaded.", Host.Log);
    Assert.Equal(new[] { "Door.Awake", "Door.Interact", "Door.Open", "Piece.Awake", "Piece.GetSnapPoints", "Player.FindClosestSnapPoints", "Player.PieceRayTest", "ZNetScene.Awake" },
      Patched().OrderBy(name => name));
    // Destroying a second plug-in's object must remove every patch, as the next line checks. A new
    // plug-in is then loaded so that later tests run patched again.
    Object.Destroy(new GameObject("second").AddComponent<Plugin>().gameObject);
    Assert.Empty(Patched());
    new GameObject("BepInEx_Manager").AddComponent<Plugin>();
  }

  [Fact]
  public void RegistrationGivesDrawbridgesAnAgentAndPlainDoorsNone() {
    Assert.NotNull(Scene.Bridge("piece_drawbridge", position: new Vector3(0, 0, 1000)).GetComponent<BridgeAgent>());
    Assert.NotNull(Scene.Bridge("piece_drawbridge_log", position: new Vector3(0, 0, 1100)).GetComponent<BridgeAgent>());
    // A prefab name that is not a drawbridge gets no agent.
    Assert.Null(Scene.Bridge("wood_door", position: new Vector3(0, 0, 1200)).GetComponent<BridgeAgent>());
  }

  [Fact]
  public void PairingJoinsTwoBridgesTipToTipAndNoOther() {
    var (a, b) = Scene.Pair(new Vector3(0, 0, 2000));
    // 50 m from the pair, too far to pair with either bridge.
    var lone = Scene.Bridge("piece_drawbridge", position: new Vector3(0, 0, 2050));
    Assert.Same(b.GetComponent<BridgeAgent>(), a.GetComponent<BridgeAgent>().Partner());
    Assert.Same(a.GetComponent<BridgeAgent>(), b.GetComponent<BridgeAgent>().Partner());
    Assert.Null(lone.GetComponent<BridgeAgent>().Partner());
  }

  [Fact]
  public void UsingEitherBridgeOfAPairMovesBoth() {
    var (a, b) = Scene.Pair(new Vector3(0, 0, 3000));
    Assert.True(Use(a));
    Assert.True(Lowered(a) && Lowered(b));
    // Without this wait, Use(b) would fall inside the one-second swing and be refused.
    Scene.Wait(4);
    Assert.True(Use(b));
    Assert.False(Lowered(a) || Lowered(b));
  }

  [Fact]
  public void UseGuardRefusesRemoteUsersAndUnreadyPartnersAndConsumesWardDeniedUses() {
    var lone = Scene.Bridge("piece_drawbridge", position: new Vector3(0, 0, 4050));
    Assert.True(Use(lone));
    Assert.True(Lowered(lone));
    var (a, b) = Scene.Pair(new Vector3(0, 0, 4000));
    // A player other than the local one is refused, so nothing moves.
    Assert.False(Use(a, new GameObject("Player(Clone)").AddComponent<Player>()));
    var ward = RuleTests.Ward(b.transform.position, 7);
    // The ward covers b, so the use is reported as handled, yet neither bridge moves.
    Assert.True(Use(a));
    // The ward is destroyed before the assertion so that it cannot linger over later tests if the
    // assertion fails.
    Object.Destroy(ward);
    Assert.False(Lowered(a) || Lowered(b));
    Plugin.UseDoor.Invoke(b.GetComponent<Door>(), new object[] { 1L, true });
    Assert.False(Use(a));
    Assert.False(Lowered(a));
  }

  [Fact]
  public void FreeEndSnapPointIsAddedOnceAtTheTipOrReused() {
    var prefab = ZNetScene.instance.GetPrefab("piece_drawbridge_log").transform;
    Assert.Single(Enumerable.Range(0, prefab.childCount), i => prefab.GetChild(i).name == "Free end");
    var bridge = Scene.Bridge("piece_drawbridge", position: new Vector3(0, 0, 5000));
    var points = new List<Transform>();
    // Two calls give the same transform twice, so the free end is reused and not added again.
    bridge.GetComponent<Piece>().GetSnapPoints(points); bridge.GetComponent<Piece>().GetSnapPoints(points);
    Assert.Equal(2, points.Count); Assert.Same(points[0], points[1]);
    Near(bridge.transform.TransformPoint(BridgeGeometry.Tip(1)), points[0].position);
    var tipped = Scene.Bridge("piece_drawbridge_log", false, new Vector3(0, 0, 5050));
    // A snap point placed at the tip before activation should be taken as the free end, and no
    // second one should be added.
    var own = new GameObject("snap"); own.tag = "snappoint"; own.transform.SetParent(tipped.transform, false); own.transform.localPosition = BridgeGeometry.Tip(2);
    tipped.SetActive(true); points.Clear();
    tipped.GetComponent<Piece>().GetSnapPoints(points);
    Assert.Same(own.transform, Assert.Single(points));
  }

  [Fact]
  public void SnappingJoinsTheGhostsFreeEndToTheNearestFreeEnd() {
    var bridge = Scene.Bridge("piece_drawbridge", position: new Vector3(0, 0, 6000));
    var ghost = Scene.Ghost("piece_drawbridge", new Vector3(19.5f, 0, 6000), 180);
    var pieces = new List<Piece>();
    Assert.True(Scene.Player.FindClosestSnapPoints(ghost.transform, .5f, out var a, out var b, pieces));
    Assert.Equal((ghost.transform, "Free end", bridge.transform, "Free end"), (a.parent, a.name, b.parent, b.name));
    // The list was passed in empty, so the patched call gathered the nearby bridge itself.
    Assert.Equal(new[] { bridge.GetComponent<Piece>() }, pieces);
    new GameObject("other") { tag = "snappoint" }.transform.SetParent(ghost.transform, false);
    // Index 1 selects the new child, not the free end, so no pair within 0.5 m is found.
    Scene.Player.m_manualSnapPoint = 1;
    Assert.False(Scene.Player.FindClosestSnapPoints(ghost.transform, .5f, out _, out _, new List<Piece>()));
  }

  [Fact]
  public void AimingAtADeckReportsThatBridgesTipUnlessAltPlaceIsHeld() {
    var bridge = Scene.Bridge("piece_drawbridge", position: new Vector3(0, 0, 7000));
    // The eye is at (9.5, 1.6, 7002) and the hit is at (4, 0.4, 7000), about 5.97 m apart, which
    // is inside the 8 m reach.
    Scene.Player.transform.position = new Vector3(9.5f, 0, 7002);
    Scene.Ghost("piece_drawbridge", new Vector3(0, 0, 7100), 0);
    Scene.Aim(new Vector3(4, .4f, 7000));
    Assert.True(Scene.Player.PieceRayTest(out var point, out var normal, out var piece, out _, out _, false));
    Near(bridge.transform.TransformPoint(BridgeGeometry.Tip(1)), point);
    Assert.Same(bridge.GetComponent<Piece>(), piece);
    ZInput.s_held.Add("AltPlace");
    Scene.Player.PieceRayTest(out point, out _, out _, out _, out _, false);
    ZInput.s_held.Clear();
    // With AltPlace held, the raw hit on the deck's top face is reported instead of the tip.
    Near(new Vector3(4, .4f, 7000), point);
  }

  [Fact]
  public void ThirdPartyBridgesPairAndKind3ReadsState0AsLowered() {
    var (a, b) = RuleTests.MoreGatesPair(new Vector3(0, 0, 8000));
    // Moves the player next to this pair so that using a is allowed.
    Scene.Player.transform.position = new Vector3(-8, 0, 8000);
    Assert.Same(b.GetComponent<BridgeAgent>(), a.GetComponent<BridgeAgent>().Partner());
    // Kind 3 reads state 0 as lowered, so a newly built pair counts as lowered until it is used.
    Assert.True(Lowered(a, 3) && Lowered(b, 3));
    Use(a);
    Assert.False(Lowered(a, 3) || Lowered(b, 3));
    var c = RuleTests.Architect(Scene.Bridge("wooden_drawbridge_1", position: new Vector3(0, 0, 8100)));
    // This bridge kind pairs at a different offset, (-2.085036, -11.636354), with a 180-degree
    // turn.
    var d = RuleTests.Architect(Scene.Bridge("wooden_drawbridge_1", position: new Vector3(-2.085036f, 0, 8100 - 11.636354f), yaw: 180));
    Assert.Same(d.GetComponent<BridgeAgent>(), c.GetComponent<BridgeAgent>().Partner());
  }
}
