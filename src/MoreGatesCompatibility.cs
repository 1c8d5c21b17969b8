/*
 * Detects whether the optional third-party drawbridge plugin is loaded and recognizes its bridge
 * by the exact shape of the door child's collider.
 */
using BepInEx.Bootstrap;
using UnityEngine;

namespace PairedDrawbridges {
  // Optional third-party drawbridge support.
  internal static class MoreGatesCompatibility {
    internal const string PluginId = "hayze.Moregates";
    internal const string SingleBridge = "h_drawbridge01";
    internal static bool Available;

    /// <summary>
    /// Must run before Matches or BridgeAgent.Kind is used; Plugin.Awake calls it before patching.
    /// </summary>
    internal static void Initialize() => Available = Chainloader.PluginInfos.ContainsKey(PluginId);

    internal static bool Matches(GameObject go) {
      if (!Available || go == null || go.transform.Find("door (1)") != null) return false;
      var door = go.transform.Find("door");
      var box = door == null ? null : door.GetComponent<BoxCollider>();
      // Each comparison allows a squared offset below 0.000001, which is about 0.001 of distance
      // per vector.
      return box != null && (door.localScale - Vector3.one).sqrMagnitude < .000001f &&
             (box.center - new Vector3(-4.318677f,.377029f,-1.515141f)).sqrMagnitude < .000001f &&
             (box.size - new Vector3(8.666346f,.425812f,6.004079f)).sqrMagnitude < .000001f;
    }
  }
}
