/*
 * Stand-in for the game's own types that the plug-in uses, since the game can't be had here: one
 * local peer that owns every networked object, doors, building pieces with snap points, the
 * player's placement calls, wards, the camera and input. No server, rendering or game loop: the
 * host moves the network clock and makes the calls that the game would.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods {
  /// <summary>A hash that is the same in every run and on every peer (djb2).</summary>
  public static int GetStableHashCode(this string text) {
    unchecked { int hash = 5381; foreach (char c in text) hash = hash * 33 + c; return hash; }
  }
}

public readonly record struct ZDOID(long UserID, uint ID) {
  public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars { public static readonly int s_state = "state".GetStableHashCode(); }

/// <summary>A networked object's shared data.</summary>
public sealed class ZDO {
  readonly Dictionary<int, int> ints = new Dictionary<int, int>();
  readonly Dictionary<int, long> longs = new Dictionary<int, long>();
  readonly int prefab; readonly long owner;
  public ZDOID m_uid;
  public ZDO(ZDOID uid, int prefab, long owner) { m_uid = uid; this.prefab = prefab; this.owner = owner; }
  public int GetPrefab() => prefab;
  public long GetOwner() => owner;
  public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out var value) ? value : defaultValue;
  public long GetLong(int hash, long defaultValue = 0) => longs.TryGetValue(hash, out var value) ? value : defaultValue;
  public void Set(int hash, int value) => ints[hash] = value;
  public void Set(int hash, long value) => longs[hash] = value;
}

/// <summary>An RPC's payload, read back in the order it was written.</summary>
public sealed class ZPackage {
  readonly List<byte> data = new List<byte>(); int read;
  public void Write(long value) => data.AddRange(BitConverter.GetBytes(value));
  public void Write(bool value) => data.AddRange(BitConverter.GetBytes(value));
  public void Write(ZDOID value) { Write(value.UserID); Write(value.ID); }
  public long ReadLong() => BitConverter.ToInt64(Take(8));
  public bool ReadBool() => BitConverter.ToBoolean(Take(1));
  public ZDOID ReadZDOID() => new ZDOID(ReadLong(), (uint)ReadLong());
  byte[] Take(int count) { var bytes = data.GetRange(read, count).ToArray(); read += count; return bytes; }
}

public sealed class ZNet : MonoBehaviour {
  public static ZNet instance;
  /// <summary>The network time; the host moves it on as the game's clock runs.</summary>
  public DateTime m_netTime = DateTime.UtcNow;
  void Awake() => instance = this;
  public DateTime GetTime() => m_netTime;
}

public sealed class ZNetView : MonoBehaviour {
  internal const long LocalPeer = 1;
  static uint s_lastId;
  readonly Dictionary<string, Action<long, object[]>> rpcs = new Dictionary<string, Action<long, object[]>>();
  ZDO zdo;
  void Awake() {
    string prefab = name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - "(Clone)".Length) : name;
    zdo = new ZDO(new ZDOID(LocalPeer, ++s_lastId), prefab.GetStableHashCode(), LocalPeer);
    ZNetScene.instance.instances[zdo.m_uid] = this;
  }
  void OnDestroy() { if (zdo != null) ZNetScene.instance.instances.Remove(zdo.m_uid); }
  public bool IsValid() => zdo != null;
  public ZDO GetZDO() => zdo;
  public bool IsOwner() => zdo.GetOwner() == LocalPeer;
  public void Register<T>(string name, Action<long, T> handler) => rpcs[name] = (sender, args) => handler(sender, (T)args[0]);
  /// <summary>Delivers to this view's handler, sent by the local peer.</summary>
  public void InvokeRPC(string method, params object[] parameters) { if (rpcs.TryGetValue(method, out var handler)) handler(LocalPeer, parameters); }
}

public sealed class ZNetScene : MonoBehaviour {
  public static ZNetScene instance;
  public List<GameObject> m_prefabs = new List<GameObject>();
  internal readonly Dictionary<ZDOID, ZNetView> instances = new Dictionary<ZDOID, ZNetView>();
  [MethodImpl(MethodImplOptions.NoInlining)] void Awake() => instance = this;
  public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
  public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out var view) ? view.gameObject : null;
  /// <summary>This one-scene world has every area loaded.</summary>
  public bool IsAreaReady(Vector3 point) => true;
}

public sealed class ItemDrop : MonoBehaviour { }

public class Door : MonoBehaviour {
  public ItemDrop m_keyItem;
  public bool m_canNotBeClosed;
  public bool m_checkGuardStone = true;
  ZNetView view;
  /// <summary>A door swings for a second of network time and can't be used until it stops.</summary>
  DateTime swingEnd;
  [MethodImpl(MethodImplOptions.NoInlining)] void Awake() {
    view = GetComponent<ZNetView>();
    if (view != null && view.IsValid()) view.Register<bool>("UseDoor", RPC_UseDoor);
  }
  [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) {
    if (hold || !CanInteract()) return false;
    if (!m_checkGuardStone || PrivateArea.CheckAccess(transform.position)) Open(character.transform.position - transform.position);
    return true;
  }
  [MethodImpl(MethodImplOptions.NoInlining)] void Open(Vector3 userDirection) => view.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, userDirection) < 0);
  bool CanInteract() => view != null && view.IsValid() && ZNet.instance.GetTime() >= swingEnd;
  /// <summary>A closed door (0) opens forward (1) or backward (-1); an open one closes.</summary>
  void RPC_UseDoor(long uid, bool forward) {
    if (!view.IsOwner()) return;
    view.GetZDO().Set(ZDOVars.s_state, view.GetZDO().GetInt(ZDOVars.s_state) == 0 ? (forward ? 1 : -1) : 0);
    swingEnd = ZNet.instance.GetTime().AddSeconds(1);
  }
}

public class Piece : MonoBehaviour {
  static readonly List<Piece> s_allPieces = new List<Piece>();
  public long m_creator;
  public float m_extraPlacementDistance;
  [MethodImpl(MethodImplOptions.NoInlining)] void Awake() => s_allPieces.Add(this);
  void OnDestroy() => s_allPieces.Remove(this);
  public long GetCreator() => m_creator;
  /// <summary>Adds the children tagged "snappoint", in child order.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)] public void GetSnapPoints(List<Transform> points) {
    for (int i = 0; i < transform.childCount; i++) if (transform.GetChild(i).CompareTag("snappoint")) points.Add(transform.GetChild(i));
  }
  public static void GetAllPiecesInRadius(Vector3 point, float radius, List<Piece> pieces) =>
    pieces.AddRange(s_allPieces.FindAll(piece => Vector3.Distance(piece.transform.position, point) < radius));
}

public sealed class Heightmap : MonoBehaviour { }

public class Humanoid : MonoBehaviour { }

public sealed class Player : Humanoid {
  public static Player m_localPlayer;
  public long m_playerID;
  public float m_maxPlaceDistance = 8f;
  public GameObject m_placementGhost;
  public int m_manualSnapPoint = -1;
  public int m_placeRayMask;
  public Transform m_eye;
  public bool m_altPlace;
  public long GetPlayerID() => m_playerID;
  /// <summary>What the camera aims at within the player's reach: the point, its piece or ground.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water) {
    var camera = GameCamera.instance.transform; point = normal = Vector3.zero; piece = null; heightmap = null; waterSurface = null;
    if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, m_placeRayMask) ||
        Vector3.Distance(m_eye.position, hit.point) >= m_maxPlaceDistance) return false;
    point = hit.point; normal = hit.normal; piece = hit.collider.GetComponentInParent<Piece>(); heightmap = hit.collider.GetComponent<Heightmap>();
    return true;
  }
  /// <summary>
  /// Joins the nearest pair within maxSnapDistance of the ghost's snap points (only the manually
  /// selected one, where there is one) and the given pieces' snap points.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces) {
    a = b = null; float best = maxSnapDistance;
    var own = new List<Transform>(); ghost.GetComponent<Piece>().GetSnapPoints(own);
    if (m_manualSnapPoint >= 0 && m_manualSnapPoint < own.Count) own = new List<Transform> { own[m_manualSnapPoint] };
    var others = new List<Transform>(); foreach (var other in pieces) other.GetSnapPoints(others);
    foreach (var mine in own) foreach (var other in others) {
      float distance = Vector3.Distance(mine.position, other.position);
      if (distance < best) { best = distance; a = mine; b = other; }
    }
    return a != null;
  }
}

public sealed class PrivateArea : MonoBehaviour {
  public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
  public float m_radius = 10f;
  public bool m_enabled = true;
  public List<long> m_permitted = new List<long>();
  void Awake() => m_allAreas.Add(this);
  void OnDestroy() => m_allAreas.Remove(this);
  /// <summary>The local player may act where no enabled ward covers the point, or one admits it.</summary>
  public static bool CheckAccess(Vector3 point) {
    long id = Player.m_localPlayer.GetPlayerID();
    var covering = m_allAreas.FindAll(area => area.IsEnabled() && area.IsInside(point, 0f));
    return covering.Count == 0 || covering.Exists(area => area.GetComponent<Piece>()?.GetCreator() == id || area.IsPermitted(id));
  }
  bool IsEnabled() => m_enabled;
  bool IsInside(Vector3 point, float radius) => Vector3.Distance(new Vector3(point.x, 0, point.z), new Vector3(transform.position.x, 0, transform.position.z)) < m_radius + radius;
  bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
}

public sealed class GameCamera : MonoBehaviour {
  public static GameCamera instance;
  void Awake() => instance = this;
}

/// <summary>Keyboard and mouse with classic controls; the host holds buttons down by name.</summary>
public static class ZInput {
  public static readonly HashSet<string> s_held = new HashSet<string>();
  public static bool GetButton(string name) => s_held.Contains(name);
  public static bool IsNonClassicFunctionality() => false;
  public static bool IsGamepadActive() => false;
}
