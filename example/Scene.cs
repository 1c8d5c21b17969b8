/*
 * The host's part, shared by the example and the tests: loads the plug-in as the mod loader does,
 * then sets a world up on the stand-ins as the game would, and builds drawbridges and a placement
 * ghost.
 */
using PairedDrawbridges;
using UnityEngine;

public static class Scene {
  public static Player Player;

  /// <summary>
  /// The plug-in loads first, as at the game's start; then the world: the network, the scene with
  /// the two drawbridge prefabs, a camera and the local player.
  /// </summary>
  public static void Start() {
    new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    new GameObject("_NetTime").AddComponent<ZNet>();
    var scene = new GameObject("_NetScene"); scene.SetActive(false);
    scene.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { Bridge("piece_drawbridge", false), Bridge("piece_drawbridge_log", false) });
    scene.SetActive(true);
    new GameObject("Main Camera").AddComponent<GameCamera>();
    var player = new GameObject("Player"); player.SetActive(false);
    player.AddComponent<ZNetView>(); Player = player.AddComponent<Player>(); Player.m_playerID = 42;
    Player.m_eye = new GameObject("EyePos").transform; Player.m_eye.SetParent(player.transform, false); Player.m_eye.localPosition = new Vector3(0, 1.6f, 0);
    player.SetActive(true);
    Player.m_localPlayer = Player;
  }

  /// <summary>
  /// A drawbridge as the game builds one: a networked piece with a door, and a child "door" with a
  /// kinematic body and a box collider for the deck. A prefab stays inactive; a placed one is a
  /// clone at a position, turned by yaw degrees.
  /// </summary>
  public static GameObject Bridge(string prefab, bool placed = true, Vector3 position = default, float yaw = 0) {
    var go = new GameObject(placed ? prefab + "(Clone)" : prefab); go.SetActive(false);
    go.transform.position = position; go.transform.rotation = Quaternion.Euler(0, yaw, 0);
    go.AddComponent<ZNetView>(); go.AddComponent<Piece>(); go.AddComponent<Door>();
    var deck = new GameObject("door"); deck.transform.SetParent(go.transform, false);
    deck.AddComponent<Rigidbody>().isKinematic = true;
    var box = deck.AddComponent<BoxCollider>(); box.center = new Vector3(4.8f, .2f, 0); box.size = new Vector3(9.6f, .4f, 4.5f);
    if (placed) go.SetActive(true);
    return go;
  }

  /// <summary>Two of the game's large drawbridges tip to tip, facing each other, with the player beside the tips.</summary>
  public static (GameObject, GameObject) Pair(Vector3 at) {
    Player.transform.position = at + new Vector3(9.5f, 0, 2);
    return (Bridge("piece_drawbridge", position: at), Bridge("piece_drawbridge", position: at + new Vector3(19.116826f, 0, 0), yaw: 180));
  }

  /// <summary>Points the camera straight down at a point from 3 m above it.</summary>
  public static void Aim(Vector3 point) {
    GameCamera.instance.transform.position = point + new Vector3(0, 3, 0);
    GameCamera.instance.transform.rotation = Quaternion.Euler(90, 0, 0);
  }

  /// <summary>The placement ghost of a prefab, with its free end, its only snap point, selected.</summary>
  public static GameObject Ghost(string prefab, Vector3 position, float yaw) {
    var ghost = new GameObject(prefab + "(Clone)"); ghost.transform.position = position; ghost.transform.rotation = Quaternion.Euler(0, yaw, 0);
    ghost.AddComponent<Piece>();
    Player.m_placementGhost = ghost; Player.m_manualSnapPoint = 0;
    return ghost;
  }

  public static int State(GameObject bridge) => bridge.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state);

  /// <summary>Lets time pass before the next use: real time past the local debounce, and the network clock.</summary>
  public static void Wait(double seconds) {
    System.Threading.Thread.Sleep(300);
    ZNet.instance.m_netTime = ZNet.instance.m_netTime.AddSeconds(seconds);
  }
}
