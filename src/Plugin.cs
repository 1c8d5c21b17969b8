/*
 * Door patches attach a BridgeAgent to supported bridges, gate interaction on both bridges being
 * ready and accessible, and turn a paired door's Open into a network request. The request goes to
 * the coordinator, the bridge with the lower ZDO id, and its owner checks freshness, busy time,
 * pairing, distance and ward access. It then sends the same target state to both bridges. Each
 * bridge's owner rechecks, uses its door only if its state differs, and records the time so a
 * repeat is ignored.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PairedDrawbridges {
  [BepInPlugin(Guid, "Paired Drawbridges", "0.2.1"), BepInDependency(MoreGatesCompatibility.PluginId, BepInDependency.DependencyFlags.SoftDependency), BepInDependency(OdinArchitectCompatibility.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
  public sealed class Plugin : BaseUnityPlugin {
    public const string Guid = "BrarozaMods.PairedDrawbridges";
    /// <summary>
    /// Holds every live BridgeAgent with a valid view. Pairing searches this set, so agents add
    /// themselves in Awake and remove themselves in OnDestroy.
    /// </summary>
    internal static readonly HashSet<BridgeAgent> Bridges = new HashSet<BridgeAgent>();
    internal static readonly MethodInfo CanInteract = AccessTools.Method(typeof(Door), "CanInteract");
    internal static readonly MethodInfo UseDoor = AccessTools.Method(typeof(Door), "RPC_UseDoor");
    internal static readonly MethodInfo WardEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
    internal static readonly MethodInfo WardInside = AccessTools.Method(typeof(PrivateArea), "IsInside");
    internal static readonly MethodInfo WardPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
    internal static readonly FieldInfo Wards = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    private Harmony harmony;

    void Awake() {
      if (CanInteract==null || UseDoor==null || WardEnabled==null || WardInside==null || WardPermitted==null || Wards==null) {
        Logger.LogError("Unsupported game API; Paired Drawbridges is disabled."); return; }
      // Availability flags are set before patching so that the Door.Awake postfix sees them when
      // classifying bridges.
      MoreGatesCompatibility.Initialize();
      OdinArchitectCompatibility.Initialize();
      harmony = new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly);
      Logger.LogInfo("Paired Drawbridges 0.2.1 loaded. Requires matching mod on every client and server.");
    }
    void OnDestroy() => harmony?.UnpatchAll(Guid);

    [HarmonyPatch(typeof(Door), "Awake")]
    static class RegisterBridge {
      static void Postfix(Door __instance) {
        // Only networked doors whose prefab maps to a nonzero kind get an agent, and never a
        // second one.
        var view=__instance.GetComponent<ZNetView>(); if (view==null || !view.IsValid()) return;
        if (BridgeAgent.Kind(view.GetZDO().GetPrefab())==0) return;
        if (__instance.GetComponent<BridgeAgent>()==null) __instance.gameObject.AddComponent<BridgeAgent>();
      }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    static class ValidatePairAccess {
      static bool Prefix(Door __instance,Humanoid character,bool hold,ref bool __result) {
        // Held interaction and doors with no partner keep vanilla behaviour.
        if (hold) return true;
        var source=__instance.GetComponent<BridgeAgent>();
        var partner=source==null?null:source.Partner();
        if (partner==null) return true;
        // A remote character, or a bridge that cannot interact right now, blocks the use and
        // reports failure.
        if (character!=Player.m_localPlayer || source==null || !source.Ready() || !partner.Ready()) { __result=false; return false; }
        // If PrivateArea.CheckAccess fails at either bridge, the use stops but is reported as
        // handled.
        if (!PrivateArea.CheckAccess(source.transform.position) || !PrivateArea.CheckAccess(partner.transform.position)) { __result=true; return false; }
        return true;
      }
    }

    [HarmonyPatch(typeof(Door), "Open")]
    static class RoutePairCommand {
      static bool Prefix(Door __instance) {
        var source=__instance.GetComponent<BridgeAgent>();
        var partner=source==null?null:source.Partner();
        if (partner==null) return true;
        // Skipping vanilla Open leaves the state change to the owner-side apply step.
        source.Request(partner); return false;
      }
    }
  }

  public sealed class BridgeAgent : MonoBehaviour {
    private const string RequestRpc="BrarozaPD_Request_v1", ApplyRpc="BrarozaPD_Apply_v1";
    private static readonly int BusyKey="BrarozaPD_BusyUntil_v1".GetStableHashCode();
    private static readonly int RequestKey="BrarozaPD_LastRequest_v1".GetStableHashCode();
    private static readonly int ApplyKey="BrarozaPD_LastApply_v1".GetStableHashCode();
    private static readonly int LargeHash="piece_drawbridge".GetStableHashCode();
    private static readonly int LogHash="piece_drawbridge_log".GetStableHashCode();
    private static readonly int MoreGatesHash=MoreGatesCompatibility.SingleBridge.GetStableHashCode();
    private ZNetView view; private Door door; private float lastLocalRequest=-10f;

    /// <summary>
    /// Kinds 1 and 2 are the two game bridges, 3 is the third-party bridge when loaded, 4 or 5 come
    /// from OdinArchitectCompatibility, and 0 is anything else.
    /// </summary>
    internal static int Kind(int prefab) => prefab==LargeHash?1 : prefab==LogHash?2 :
      MoreGatesCompatibility.Available && prefab==MoreGatesHash ? 3 : OdinArchitectCompatibility.Kind(prefab);
    private long Now => ZNet.instance.GetTime().Ticks;
    private string Id => view.GetZDO().m_uid.ToString();
    private int State => view.GetZDO().GetInt(ZDOVars.s_state,0);
    /// <summary>
    /// A bridge takes part only if its door is enabled, needs no key, can be closed and checks
    /// wards, and its geometry matches its kind. Kinds 4 and 5 also need state 0 or 1.
    /// </summary>
    private bool Valid => view!=null && view.IsValid() && isActiveAndEnabled && door!=null && door.enabled &&
      door.m_keyItem==null && !door.m_canNotBeClosed && door.m_checkGuardStone && CompatibleStateAndGeometry();
    private bool CompatibleStateAndGeometry() {
      int kind=Kind(view.GetZDO().GetPrefab());
      if (kind==3) return MoreGatesCompatibility.Matches(gameObject);
      if (OdinArchitectCompatibility.IsKind(kind)) return (State==0||State==1)&&OdinArchitectCompatibility.Matches(gameObject,kind);
      return kind==1 || kind==2;
    }
    private void Awake() {
      // Without a valid view no RPCs are registered and the agent never joins Bridges, so it can
      // never be paired.
      view=GetComponent<ZNetView>(); door=GetComponent<Door>(); if (view==null || !view.IsValid()) return;
      view.Register<ZPackage>(RequestRpc,OnRequest); view.Register<ZPackage>(ApplyRpc,OnApply);
      Plugin.Bridges.Add(this);
    }
    private void OnDestroy() => Plugin.Bridges.Remove(this);
    internal bool Ready() => Valid && (bool)Plugin.CanInteract.Invoke(door,null);

    internal BridgePose Pose() {
      // An invalid bridge gets kind 0 and Id invalid, and any bridge not at unit world scale is
      // marked invalid, so PairRules rejects it.
      int kind=Valid?Kind(view.GetZDO().GetPrefab()):0;
      Vector3 tip=BridgeGeometry.Tip(kind); float w=BridgeGeometry.HalfWidth(kind); var scale=transform.lossyScale;
      bool odin=OdinArchitectCompatibility.IsKind(kind);
      // Kinds 4 and 5 spread their edge points along local right and point out along -forward. The
      // other kinds spread along forward; kind 3 points out along -right and the rest along
      // +right.
      var spread=odin ? Vector3.right*w : Vector3.forward*w;
      return new BridgePose { Id=kind==0?"invalid":Id,Kind=kind,Valid=kind!=0&&(scale-Vector3.one).sqrMagnitude<.000001f,
        Tip=Vec(transform.TransformPoint(tip)),Left=Vec(transform.TransformPoint(tip-spread)),Right=Vec(transform.TransformPoint(tip+spread)),
        Out=Vec(odin?-transform.forward:kind==3?-transform.right:transform.right),Up=Vec(transform.up) };
    }
    private static System.Numerics.Vector3 Vec(UnityEngine.Vector3 v) => new System.Numerics.Vector3(v.x,v.y,v.z);
    internal BridgeAgent Partner() {
      if (!Valid || ZNetScene.instance==null) return null;
      var poses=new List<BridgePose>(); var objects=new Dictionary<string,BridgeAgent>();
      foreach (var bridge in Plugin.Bridges) if (bridge!=null && bridge.Valid) { var pose=bridge.Pose(); poses.Add(pose); objects[pose.Id]=bridge; }
      var partner=PairRules.FindPartner(Pose(),poses);
      if (partner==null || !objects.TryGetValue(partner.Id,out var other)) return null;
      return ZNetScene.instance.IsAreaReady(transform.position) && ZNetScene.instance.IsAreaReady(other.transform.position) ? other : null;
    }
    /// <summary>
    /// Ordinal comparison of the ZDO id strings gives both sides the same coordinator, whichever
    /// bridge was used.
    /// </summary>
    private static BridgeAgent Coordinator(BridgeAgent a,BridgeAgent b) => System.StringComparer.Ordinal.Compare(a.Id,b.Id)<0 ? a : b;

    private static BridgeAgent Find(ZDOID id) { var go=ZNetScene.instance?.FindInstance(id); return go==null?null:go.GetComponent<BridgeAgent>(); }
    private static Player FindPlayer(ZDOID id,long peer) {
      var go=ZNetScene.instance?.FindInstance(id); if (go==null) return null;
      // The actor's ZDO must be owned by the sending peer, so a request cannot name another
      // player.
      var view=go.GetComponent<ZNetView>(); if (view==null || !view.IsValid() || view.GetZDO().GetOwner()!=peer) return null;
      return go.GetComponent<Player>();
    }
    internal void Request(BridgeAgent partner) {
      // Local checks run first: a 0.3 second real-time debounce, both bridges ready, and ward
      // access at both.
      if (Player.m_localPlayer==null || Time.realtimeSinceStartup-lastLocalRequest<.3f || !Ready() || !partner.Ready() ||
          !PrivateArea.CheckAccess(transform.position) || !PrivateArea.CheckAccess(partner.transform.position)) return;
      var playerView=Player.m_localPlayer.GetComponent<ZNetView>(); if (playerView==null || !playerView.IsValid()) return;
      lastLocalRequest=Time.realtimeSinceStartup;
      // Write order is source, partner, player, current lowered flag and time, matching the reads
      // in OnRequest.
      var package=new ZPackage(); package.Write(view.GetZDO().m_uid); package.Write(partner.view.GetZDO().m_uid);
      package.Write(playerView.GetZDO().m_uid); package.Write(PairRules.Lowered(State,Kind(view.GetZDO().GetPrefab()))); package.Write(Now);
      Coordinator(this,partner).view.InvokeRPC(RequestRpc,package);
    }
    private static bool HasAccess(Player actor,Vector3 position) {
      // Player id 0 never has access. An enabled ward covering the position grants access if the
      // player created it or is permitted on it. If covering wards exist but none grants access,
      // it is denied; with no covering ward, it is allowed.
      long id=actor.GetPlayerID(); if (id==0) return false; bool controlled=false;
      var areas=(List<PrivateArea>)Plugin.Wards.GetValue(null);
      foreach (var area in areas) if (area!=null &&
          (bool)Plugin.WardEnabled.Invoke(area,null) && (bool)Plugin.WardInside.Invoke(area,new object[]{position,0f})) {
        var piece=area.GetComponent<Piece>(); if (piece!=null && piece.GetCreator()==id || (bool)Plugin.WardPermitted.Invoke(area,new object[]{id})) return true;
        controlled=true;
      }
      return !controlled;
    }
    private void OnRequest(long sender,ZPackage pkg) {
      // Only the owner of the coordinator's view acts on a request.
      if (!Valid || !view.IsOwner()) return;
      var a=pkg.ReadZDOID(); var b=pkg.ReadZDOID(); var actor=pkg.ReadZDOID(); bool lowered=pkg.ReadBool(); long issued=pkg.ReadLong(),now=Now;
      // Requests inside the busy window, not newer than the last accepted one, or outside the
      // freshness window are dropped.
      var z=view.GetZDO(); if (now<z.GetLong(BusyKey,0) || !PairRules.Fresh(now,issued,z.GetLong(RequestKey,0))) return;
      var source=Find(a); var target=Find(b); var player=FindPlayer(actor,sender);
      // The pair must still be partners, this agent must be their coordinator, and the sender's
      // lowered flag must still match the source, which drops requests based on a stale state.
      if (source==null || target==null || player==null || source.Partner()!=target || Coordinator(source,target)!=this ||
          !source.Ready() || !target.Ready() || PairRules.Lowered(source.State,Kind(source.view.GetZDO().GetPrefab()))!=lowered) return;
      if (Vector3.Distance(player.transform.position,source.transform.position)>10f ||
          !HasAccess(player,source.transform.position) || !HasAccess(player,target.transform.position)) return;
      // The request time is recorded and the pair stays busy for three TickRate intervals, so
      // repeats are ignored until then.
      z.Set(RequestKey,issued); z.Set(BusyKey,now+30000000L);
      // Both bridges receive the same target, the opposite of the source's current state, so a
      // pair whose states differ ends up matching.
      bool targetLowered=!lowered;
      SendApply(source,target,actor,sender,targetLowered,now);
      SendApply(target,source,actor,sender,targetLowered,now);
    }
    private void SendApply(BridgeAgent target,BridgeAgent other,ZDOID actor,long actorPeer,bool lowered,long issued) {
      // Write order is coordinator id, the receiver's partner, actor, actor peer, target state and
      // time, matching the reads in OnApply.
      var package=new ZPackage(); package.Write(view.GetZDO().m_uid); package.Write(other.view.GetZDO().m_uid);
      package.Write(actor); package.Write(actorPeer); package.Write(lowered); package.Write(issued);
      target.view.InvokeRPC(ApplyRpc,package);
    }
    private void OnApply(long sender,ZPackage pkg) {
      if (!Valid || !view.IsOwner()) return;
      var coordinator=Find(pkg.ReadZDOID()); var other=Find(pkg.ReadZDOID()); var actor=pkg.ReadZDOID(); long peer=pkg.ReadLong();
      bool want=pkg.ReadBool(); long issued=pkg.ReadLong();
      // The apply must come from the owner of this pair's coordinator, this bridge must still pair
      // with the named partner, and the time must be newer than the last applied one.
      if (coordinator==null || other==null || !coordinator.Valid || coordinator.view.GetZDO().GetOwner()!=sender ||
          Coordinator(this,other)!=coordinator || Partner()!=other || !PairRules.Fresh(Now,issued,view.GetZDO().GetLong(ApplyKey,0))) return;
      var player=FindPlayer(actor,peer); if (player==null || !HasAccess(player,transform.position) || !HasAccess(player,other.transform.position)) return;
      // The door is used only when its state differs from the target and only while it can
      // interact. An unready door returns without recording the time.
      if (PairRules.NeedsChange(State,want,Kind(view.GetZDO().GetPrefab()))) {
        if (!Ready()) return;
        Plugin.UseDoor.Invoke(door,new object[]{peer,true});
      }
      // Recording the time even when no change was needed makes a repeated apply with the same
      // time fail the freshness check.
      view.GetZDO().Set(ApplyKey,issued);
    }
  }

  internal static class BridgeGeometry {
    /// <summary>
    /// Gives local-space tip offsets and half widths per kind. Any kind other than 1, 2, 4 or 5,
    /// including 3, gets the last values.
    /// </summary>
    internal static Vector3 Tip(int kind) => kind==2 ? new Vector3(5.916488f,-.1687252f,0f) :
      kind==1 ? new Vector3(9.558413f,.4232784f,0f) :
      OdinArchitectCompatibility.IsKind(kind) ? OdinArchitectCompatibility.Tip(kind) : new Vector3(-7.96585f,.589935f,-1.515141f);
    internal static float HalfWidth(int kind) => kind==2 ? 1.126295f : kind==1 ? 2.2754803f :
      OdinArchitectCompatibility.IsKind(kind) ? OdinArchitectCompatibility.HalfWidth(kind) : 3.0020394f;
  }
}
