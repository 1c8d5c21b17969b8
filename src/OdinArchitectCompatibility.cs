/*
 * Recognizes the two optional bridge prefabs only when their plugin is loaded at the exact listed
 * version. It maps their hashes to kinds 4 and 5 and checks their door panel and collider shape.
 * It also supplies the local tip and half width that BridgeGeometry uses for those kinds.
 */
using BepInEx.Bootstrap;
using UnityEngine;

namespace PairedDrawbridges {
  // Exact bridge profiles from Odin's Architect 1.9.6. Other builds are intentionally unmatched.
  internal static class OdinArchitectCompatibility {
    internal const string PluginId = "Raelaziel.OdinArchitect";
    internal const string WoodenDrawbridge1 = "wooden_drawbridge_1", WoodenDrawbridge2 = "wooden_drawbridge_2";
    private const int WoodenDrawbridge1Kind = 4, WoodenDrawbridge2Kind = 5;
    private static readonly int WoodenDrawbridge1Hash = WoodenDrawbridge1.GetStableHashCode();
    private static readonly int WoodenDrawbridge2Hash = WoodenDrawbridge2.GetStableHashCode();
    private static bool available;

    internal static void Initialize() {
      // When the plugin is missing or any other version is loaded, available stays false and Kind
      // always returns 0.
      if (!Chainloader.PluginInfos.TryGetValue(PluginId, out var info)) return;
      available = info.Metadata.Version == new System.Version(1,9,6);
    }
    internal static bool IsKind(int kind) => kind == WoodenDrawbridge1Kind || kind == WoodenDrawbridge2Kind;
    internal static int Kind(int hash) {
      if (!available) return 0;
      if (hash == WoodenDrawbridge1Hash) return WoodenDrawbridge1Kind;
      return hash == WoodenDrawbridge2Hash ? WoodenDrawbridge2Kind : 0;
    }
    internal static bool Matches(GameObject go, int kind) {
      if (!available || !IsKind(kind) || go == null) return false;
      var door = go.transform.Find("door/door1");
      var box = door == null ? null : door.GetComponent<BoxCollider>();
      var panel = go.GetComponent<Door>();
      float expectedWidth = kind == WoodenDrawbridge1Kind ? .931236f : .937529f;
      // The box null check also covers a missing door child, so the axis measurements below never
      // dereference a null door.
      if (!(panel != null && panel.enabled && panel.m_checkGuardStone && panel.m_keyItem == null &&
            !panel.m_canNotBeClosed && box != null && !box.isTrigger)) return false;
      // Each unit axis of the door child is mapped into the root's local space, and its length is
      // that axis's scale relative to the root. So X must equal the per-kind width, and Y and Z
      // must equal 1, each within 0.001.
      Vector3 xAxis = go.transform.InverseTransformVector(door.TransformVector(Vector3.right));
      Vector3 yAxis = go.transform.InverseTransformVector(door.TransformVector(Vector3.up));
      Vector3 zAxis = go.transform.InverseTransformVector(door.TransformVector(Vector3.forward));
      return Mathf.Abs(xAxis.magnitude - expectedWidth) < .001f &&
             Mathf.Abs(yAxis.magnitude - 1f) < .001f && Mathf.Abs(zAxis.magnitude - 1f) < .001f &&
             (box.center - new Vector3(-1.835415f,2.120041f,0f)).sqrMagnitude < .000001f &&
             (box.size - new Vector3(3.699822f,5.796295f,.200000f)).sqrMagnitude < .000001f;
    }
    internal static Vector3 Tip(int kind) => new Vector3(
      kind == WoodenDrawbridge1Kind ? -1.042518f : -1.048331f, -.720007f, -5.818177f);
    internal static float HalfWidth(int kind) => kind == WoodenDrawbridge1Kind ? 1.722704f : 1.734345f;
  }
}
