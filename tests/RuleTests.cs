/*
 * Tests the rules the paired-drawbridge jobs rely on: the pose match between two bridges, the
 * partner search, the request time window, lowered state by kind, ward access, the compatibility
 * kind for a third-party plugin and the rejection of bridges whose door geometry differs. Helpers
 * build guard stones, bridge pairs and poses, and send the request RPC directly. The tests move
 * the shared player and change shared plugin metadata, so each restores what it changed before it
 * ends.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PairedDrawbridges;
using UnityEngine;
using Xunit;
using static JobTests;
using N = System.Numerics;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests {
  /// <summary>
  /// xUnit creates a new instance for each test, so the host is loaded before every test runs.
  /// </summary>
  public RuleTests() => Host.Load();

  /// <summary>
  /// Builds a guard stone at the given spot, owned by the creator, with the given player IDs on its
  /// permitted list.
  /// </summary>
  internal static GameObject Ward(Vector3 at, long creator, params long[] permitted) {
    var ward = new GameObject("guard_stone"); ward.transform.position = at;
    ward.AddComponent<Piece>().m_creator = creator; ward.AddComponent<PrivateArea>().m_permitted.AddRange(permitted);
    return ward;
  }
  /// <summary>
  /// Places two h_drawbridge01 bridges facing each other, the second offset and turned 180 degrees,
  /// and gives both door colliders the same box.
  /// </summary>
  internal static (GameObject, GameObject) MoreGatesPair(Vector3 at) {
    var pair = (Scene.Bridge("h_drawbridge01", position: at), Scene.Bridge("h_drawbridge01", position: at + new Vector3(-15.9317f, 0, -3.030282f), yaw: 180));
    foreach (var go in new[] { pair.Item1, pair.Item2 }) {
      var box = go.transform.Find("door").GetComponent<BoxCollider>();
      box.center = new Vector3(-4.318677f, .377029f, -1.515141f); box.size = new Vector3(8.666346f, .425812f, 6.004079f);
    }
    return pair;
  }
  /// <summary>
  /// Adds a door1 panel with its own collider under the bridge's door and returns the same object.
  /// </summary>
  internal static GameObject Architect(GameObject go) {
    var panel = new GameObject("door1"); panel.transform.SetParent(go.transform.Find("door"), false); panel.transform.localScale = new Vector3(.931236f, 1, 1);
    var box = panel.AddComponent<BoxCollider>(); box.center = new Vector3(-1.835415f, 2.120041f, 0); box.size = new Vector3(3.699822f, 5.796295f, .2f);
    return go;
  }
  /// <summary>
  /// The side vector is the unit cross product of up and outward, so Left and Right sit one unit to
  /// either side of the tip.
  /// </summary>
  static BridgePose Pose(string id, N.Vector3 tip, N.Vector3 outward, N.Vector3 up, int kind = 1) {
    var side = N.Vector3.Normalize(N.Vector3.Cross(up, outward));
    return new BridgePose { Id = id, Kind = kind, Tip = tip, Left = tip - side, Right = tip + side, Out = outward, Up = up };
  }
  /// <summary>
  /// Rotates v by the given degrees around the axis, converting degrees to radians for the
  /// quaternion.
  /// </summary>
  static N.Vector3 Turn(N.Vector3 v, float degrees, N.Vector3 axis) => N.Vector3.Transform(v, N.Quaternion.CreateFromAxisAngle(axis, degrees * System.MathF.PI / 180));

  [Fact]
  public void ConnectsKeepsTolerancesFacingUprightAndKind() {
    N.Vector3 x = N.Vector3.UnitX, y = N.Vector3.UnitY, z = N.Vector3.UnitZ;
    var a = Pose("a", N.Vector3.Zero, x, y);
    // A mirrored partner has its tip near a's tip and faces -x; each pair of asserts sits just
    // inside and just outside a limit.
    bool With(N.Vector3 tip, N.Vector3 outward, N.Vector3 up, int kind = 1) => PairRules.Connects(a, Pose("b", tip, outward, up, kind));
    // A tip offset of .24 across with .14 up passes, while .26 across or .16 up alone fails.
    Assert.True(With(new N.Vector3(.24f, .14f, 0), -x, y));
    Assert.False(With(new N.Vector3(.26f, 0, 0), -x, y));
    Assert.False(With(new N.Vector3(0, .16f, 0), -x, y));
    Assert.True(With(N.Vector3.Zero, Turn(-x, 2.9f, y), y));
    Assert.False(With(N.Vector3.Zero, Turn(-x, 3.1f, y), y));
    Assert.True(With(N.Vector3.Zero, -x, Turn(y, 1.9f, x)));
    Assert.False(With(N.Vector3.Zero, -x, Turn(y, 2.1f, x)));
    Assert.False(With(N.Vector3.Zero, -x, y, 2));
    // A pose with the same Id never connects to itself.
    Assert.False(PairRules.Connects(a, Pose("a", N.Vector3.Zero, -x, y)));
  }

  [Fact]
  public void FindPartnerRefusesAThirdBridgeAScaledBridgeAndUnusableDoors() {
    var (a, b) = Scene.Pair(new Vector3(0, 0, 10000));
    var agent = a.GetComponent<BridgeAgent>(); var door = a.GetComponent<Door>();
    // A third bridge at b's spot makes the partner ambiguous, so no partner is returned until it
    // is destroyed.
    var third = Scene.Bridge("piece_drawbridge", position: b.transform.position, yaw: 180);
    Assert.Null(agent.Partner());
    Object.Destroy(third);
    Assert.NotNull(agent.Partner());
    // Each change is undone on the same line, so every assert tests one condition alone.
    a.transform.localScale = new Vector3(1.01f, 1, 1); Assert.Null(agent.Partner()); a.transform.localScale = Vector3.one;
    door.enabled = false; Assert.Null(agent.Partner()); door.enabled = true;
    door.m_keyItem = a.AddComponent<ItemDrop>(); Assert.Null(agent.Partner()); door.m_keyItem = null;
    door.m_canNotBeClosed = true; Assert.Null(agent.Partner()); door.m_canNotBeClosed = false;
    door.m_checkGuardStone = false; Assert.Null(agent.Partner()); door.m_checkGuardStone = true;
    Assert.NotNull(agent.Partner());
  }

  [Fact]
  public void FreshWindowEdgesAndLoweredByKind() {
    // Ticks are 100 ns, so 10,000,000 ticks is one second.
    const long now = 50_000_000, second = 10_000_000;
    // The window accepts stamps up to 1 s ahead and 2 s behind now, and rejects a stamp equal to
    // the third argument.
    Assert.True(PairRules.Fresh(now, now + second, 0) && PairRules.Fresh(now, now - 2 * second, 0));
    Assert.False(PairRules.Fresh(now, now + second + 1, 0) || PairRules.Fresh(now, now - 2 * second - 1, 0) || PairRules.Fresh(now, now, now));
    // With the default kind, -1 counts as lowered and 0 does not, while kind 3 reverses this.
    Assert.True(PairRules.Lowered(-1) && PairRules.Lowered(0, 3));
    Assert.False(PairRules.Lowered(0) || PairRules.Lowered(1, 3));
  }

  /// <summary>
  /// Sends the same request to both bridges, carrying the source, target and player IDs, the
  /// lowered flag and the current time.
  /// </summary>
  static void Request(GameObject source, GameObject target, bool lowered) {
    foreach (var coordinator in new[] { source, target }) {
      var package = new ZPackage();
      foreach (var go in new[] { source, target, Scene.Player.gameObject }) package.Write(go.GetComponent<ZNetView>().GetZDO().m_uid);
      package.Write(lowered); package.Write(ZNet.instance.GetTime().Ticks);
      coordinator.GetComponent<ZNetView>().InvokeRPC("BrarozaPD_Request_v1", package);
    }
  }

  [Fact]
  public void RequestsAreDroppedWhenBusyStaleOrFromAFarPlayerAndMismatchedPairsEndUpMatching() {
    var (a, b) = Scene.Pair(new Vector3(0, 0, 11000));
    Use(a);
    Scene.Wait(1.5);
    // Use(b) comes 1.5 s after Use(a) and must be dropped as busy, so both bridges stay lowered.
    Use(b);
    Assert.True(Lowered(a) && Lowered(b));
    Scene.Wait(4);
    // Moving the player 10 units farther away makes the next use have no effect.
    Scene.Player.transform.position = new Vector3(9.5f, 0, 11012);
    Use(a);
    Assert.True(Lowered(a) && Lowered(b));
    Scene.Player.transform.position = new Vector3(9.5f, 0, 11002);
    Request(a, b, false);
    Assert.True(Lowered(a) && Lowered(b));
    Request(a, b, true);
    Assert.False(Lowered(a) || Lowered(b));
    Scene.Wait(4);
    // Using only b puts it out of step with a, and the following Use(a) must bring both bridges
    // back to lowered.
    Plugin.UseDoor.Invoke(b.GetComponent<Door>(), new object[] { 1L, true });
    Scene.Wait(4);
    Use(a);
    Assert.True(Lowered(a) && Lowered(b));
  }

  [Fact]
  public void WardAccessOnTheOwner() {
    var method = AccessTools.Method(typeof(BridgeAgent), "HasAccess");
    bool Access(Vector3 at) => (bool)method.Invoke(null, new object[] { Scene.Player, at });
    Vector3 own = new Vector3(0, 0, 12000), permitted = new Vector3(0, 0, 12100), other = new Vector3(0, 0, 12200), open = new Vector3(0, 0, 12300);
    Ward(own, 42); Ward(permitted, 7, 42); Ward(other, 7);
    Assert.True(Access(own) && Access(permitted) && Access(open));
    Assert.False(Access(other));
    // With player ID 0, access is refused even at the spot with no ward, and the finally block
    // restores ID 42.
    Scene.Player.m_playerID = 0;
    try { Assert.False(Access(open)); } finally { Scene.Player.m_playerID = 42; }
  }

  [Fact]
  public void ArchitectPluginAtAnotherVersionGivesKind0() {
    var info = Chainloader.PluginInfos[OdinArchitectCompatibility.PluginId];
    int hash = OdinArchitectCompatibility.WoodenDrawbridge1.GetStableHashCode();
    // Initialize must run again after the metadata changes, because Kind only reflects the version
    // read at initialization.
    info.Metadata = new BepInPlugin(OdinArchitectCompatibility.PluginId, "architect", "1.9.7");
    OdinArchitectCompatibility.Initialize();
    try { Assert.Equal(0, BridgeAgent.Kind(hash)); }
    finally { info.Metadata = new BepInPlugin(OdinArchitectCompatibility.PluginId, "architect", "1.9.6"); OdinArchitectCompatibility.Initialize(); }
    Assert.Equal(4, BridgeAgent.Kind(hash));
  }

  [Fact]
  public void ThirdPartyBridgeWithOtherDoorGeometryDoesNotPair() {
    var (a, b) = MoreGatesPair(new Vector3(0, 0, 13000));
    // Widening one door box from 8.666 to 8.7 is enough to block pairing.
    b.transform.Find("door").GetComponent<BoxCollider>().size = new Vector3(8.7f, .425812f, 6.004079f);
    Assert.Null(a.GetComponent<BridgeAgent>().Partner());
  }
}
