/*
 * Plugin entry and multiplayer logic that makes two facing drawbridges, whose free ends meet, move
 * as one. Awake patches only if every private game member reached by reflection exists. A Door
 * Awake postfix attaches a BridgeAgent to each bridge door; the agent registers two RPCs and joins
 * a static set used for partner searches. Interact checks readiness and ward access for the pair,
 * and Open is rerouted into Request, which sends to the coordinator. The coordinator's owner
 * rechecks freshness, busy time, pairing, distance and access, then sends Apply to both bridges so
 * that their owners toggle each door.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PairedDrawbridges;

[BepInPlugin(Guid, "Paired Drawbridges", "0.1.2")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "BrarozaMods.PairedDrawbridges";

    /// <summary>
    /// Holds each agent whose view was valid at Awake; Partner scans this set, and the agent's
    /// OnDestroy removes it.
    /// </summary>
    internal static readonly HashSet<BridgeAgent> Bridges = new();
    internal static readonly MethodInfo CanInteract = AccessTools.Method(typeof(Door), "CanInteract");
    internal static readonly MethodInfo UseDoor = AccessTools.Method(typeof(Door), "RPC_UseDoor");
    internal static readonly MethodInfo WardEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
    internal static readonly MethodInfo WardInside = AccessTools.Method(typeof(PrivateArea), "IsInside");
    internal static readonly MethodInfo WardPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
    internal static readonly FieldInfo Wards = AccessTools.Field(typeof(PrivateArea), "m_allAreas");

    Harmony harmony;

    void Awake()
    {
        // If any reflected member is missing, nothing is patched, so no door ever gets an agent.
        if (CanInteract == null || UseDoor == null || WardEnabled == null ||
            WardInside == null || WardPermitted == null || Wards == null)
        {
            Logger.LogError("Unsupported game API; Paired Drawbridges is disabled.");
            return;
        }
        harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Paired Drawbridges 0.1.2 loaded. Requires matching mod on every client and server.");
    }

    /// <summary>
    /// The null-conditional is needed because harmony stays null when Awake exits early.
    /// </summary>
    void OnDestroy() => harmony?.UnpatchSelf();

    [HarmonyPatch(typeof(Door), "Awake")]
    static class RegisterBridge
    {
        static void Postfix(Door __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() ||
                BridgeAgent.Kind(view.GetZDO().GetPrefab()) == 0)
                return;
            if (__instance.GetComponent<BridgeAgent>() == null)
                __instance.gameObject.AddComponent<BridgeAgent>();
        }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    static class ValidatePairAccess
    {
        /// <summary>
        /// Returning true lets vanilla Interact run; hold interactions and doors without a partner
        /// pass straight through.
        /// </summary>
        static bool Prefix(Door __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (hold)
                return true;
            BridgeAgent bridge = __instance.GetComponent<BridgeAgent>();
            BridgeAgent partner = bridge?.Partner();
            if (partner == null)
                return true;
            // Only the local player may drive a pair, and both doors must pass their own
            // interaction check; otherwise the interaction is refused.
            if (character != Player.m_localPlayer || !bridge.Ready() || !partner.Ready())
            {
                __result = false;
                return false;
            }
            // When CheckAccess fails on either end, vanilla is skipped but the interaction is
            // still reported as handled.
            if (!PrivateArea.CheckAccess(bridge.transform.position) ||
                !PrivateArea.CheckAccess(partner.transform.position))
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Door), "Open")]
    static class RoutePairCommand
    {
        /// <summary>
        /// Open on a paired bridge never toggles the door here; the change arrives later through
        /// the Apply RPC on each bridge.
        /// </summary>
        static bool Prefix(Door __instance)
        {
            BridgeAgent bridge = __instance.GetComponent<BridgeAgent>();
            BridgeAgent partner = bridge?.Partner();
            if (partner == null)
                return true;
            bridge.Request(partner);
            return false;
        }
    }
}

// One agent per drawbridge. Commands require the owner and access to both bridges' areas.
public sealed class BridgeAgent : MonoBehaviour
{
    /// <summary>
    /// These RPC names and ZDO key hashes must be identical on every client and the server for
    /// requests to be handled.
    /// </summary>
    const string RequestRpc = "BrarozaPD_Request_v1";
    const string ApplyRpc = "BrarozaPD_Apply_v1";
    static readonly int BusyKey = "BrarozaPD_BusyUntil_v1".GetStableHashCode();
    static readonly int RequestKey = "BrarozaPD_LastRequest_v1".GetStableHashCode();
    static readonly int ApplyKey = "BrarozaPD_LastApply_v1".GetStableHashCode();
    static readonly int LargeHash = "piece_drawbridge".GetStableHashCode();
    static readonly int LogHash = "piece_drawbridge_log".GetStableHashCode();
    ZNetView view;
    Door door;
    /// <summary>
    /// Starts negative so that the 0.3 s request throttle never blocks the first click.
    /// </summary>
    float lastLocalRequest = -10f;

    /// <summary>
    /// Kind 1 is piece_drawbridge, 2 is piece_drawbridge_log, and 0 is anything else; PairRules
    /// pairs only equal kinds.
    /// </summary>
    internal static int Kind(int prefab) => prefab == LargeHash ? 1 : prefab == LogHash ? 2 : 0;
    /// <summary>
    /// Network time in ticks, the unit that PairRules.Fresh and the busy key compare.
    /// </summary>
    long Now => ZNet.instance.GetTime().Ticks;
    string Id => view.GetZDO().m_uid.ToString();
    int State => view.GetZDO().GetInt(ZDOVars.s_state);

    void Awake()
    {
        view = GetComponent<ZNetView>();
        door = GetComponent<Door>();
        if (view == null || !view.IsValid())
            return;
        view.Register<ZPackage>(RequestRpc, OnRequest);
        view.Register<ZPackage>(ApplyRpc, OnApply);
        Plugin.Bridges.Add(this);
    }

    void OnDestroy() => Plugin.Bridges.Remove(this);

    /// <summary>
    /// Doors that need a key, cannot be closed, or skip the guard-stone check are never paired.
    /// </summary>
    bool Valid => view != null && view.IsValid() && isActiveAndEnabled && door != null &&
        door.enabled && door.m_keyItem == null && !door.m_canNotBeClosed && door.m_checkGuardStone;

    /// <summary>
    /// Calls the door's private CanInteract through reflection.
    /// </summary>
    internal bool Ready() => Valid && (bool)Plugin.CanInteract.Invoke(door, null);

    internal BridgePose Pose()
    {
        // An invalid agent gets kind 0, id "invalid" and Valid false, which Connects rejects.
        int kind = Valid ? Kind(view.GetZDO().GetPrefab()) : 0;
        Vector3 tip = BridgeGeometry.Tip(kind);
        float half = BridgeGeometry.HalfWidth(kind);
        Vector3 s = transform.lossyScale;
        return new BridgePose
        {
            Id = kind == 0 ? "invalid" : Id,
            Kind = kind,
            Valid = kind != 0 && (s - Vector3.one).sqrMagnitude < 1e-6f,
            Tip = Vec(transform.TransformPoint(tip)),
            Left = Vec(transform.TransformPoint(tip + new Vector3(0, 0, -half))),
            Right = Vec(transform.TransformPoint(tip + new Vector3(0, 0, half))),
            Out = Vec(transform.right),
            Up = Vec(transform.up)
        };
    }

    static System.Numerics.Vector3 Vec(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);

    internal BridgeAgent Partner()
    {
        // Rebuilds every pose from all registered agents on each call, so the cost grows with the
        // number of loaded bridges.
        if (!Valid || ZNetScene.instance == null)
            return null;
        List<BridgePose> poses = new();
        Dictionary<string, BridgeAgent> byId = new();
        foreach (BridgeAgent bridge in Plugin.Bridges)
        {
            if (bridge == null || !bridge.Valid)
                continue;
            BridgePose pose = bridge.Pose();
            poses.Add(pose);
            // This agent's own pose is in the list too, so FindPartner's reciprocal count can see
            // the partner connect back to it.
            byId[pose.Id] = bridge;
        }
        BridgePose own = Pose();
        BridgePose partnerPose = PairRules.FindPartner(own, poses);
        if (partnerPose == null || !byId.TryGetValue(partnerPose.Id, out BridgeAgent partner))
            return null;
        // No partner is reported unless the areas at both ends are ready in the scene.
        if (!ZNetScene.instance.IsAreaReady(transform.position) ||
            !ZNetScene.instance.IsAreaReady(partner.transform.position))
            return null;
        return partner;
    }

    /// <summary>
    /// Both sides pick the same coordinator by ordinal id comparison, so each pair has one peer
    /// that handles its requests.
    /// </summary>
    static BridgeAgent Coordinator(BridgeAgent a, BridgeAgent b) =>
        StringComparer.Ordinal.Compare(a.Id, b.Id) < 0 ? a : b;

    static BridgeAgent Find(ZDOID id)
    {
        GameObject go = ZNetScene.instance?.FindInstance(id);
        return go == null ? null : go.GetComponent<BridgeAgent>();
    }

    /// <summary>
    /// Resolves the actor only if the player object is owned by the peer that sent the RPC, which
    /// ties a request to the sender's own player.
    /// </summary>
    static Player FindPlayer(ZDOID id, long peer)
    {
        GameObject go = ZNetScene.instance?.FindInstance(id);
        if (go == null) return null;
        ZNetView v = go.GetComponent<ZNetView>();
        return v != null && v.IsValid() && v.GetZDO().GetOwner() == peer
            ? go.GetComponent<Player>() : null;
    }

    /// <summary>
    /// The first enabled ward covering the position that the player created or is permitted in
    /// grants access. If wards cover the position but none accepts, access is denied. Uncovered
    /// positions are open, and player id 0 is always denied.
    /// </summary>
    static bool HasAccess(Player actor, UnityEngine.Vector3 position)
    {
        long who = actor.GetPlayerID();
        if (who == 0)
            return false;
        bool guarded = false;
        var areas = (List<PrivateArea>)Plugin.Wards.GetValue(null);
        foreach (PrivateArea ward in areas)
        {
            if (ward == null || !(bool)Plugin.WardEnabled.Invoke(ward, null) ||
                !(bool)Plugin.WardInside.Invoke(ward, new object[] { position, 0f }))
                continue;
            Piece piece = ward.GetComponent<Piece>();
            if ((piece != null && piece.GetCreator() == who) ||
                (bool)Plugin.WardPermitted.Invoke(ward, new object[] { who }))
                return true;
            guarded = true;
        }
        return !guarded;
    }

    internal void Request(BridgeAgent partner)
    {
        // Drops clicks that come less than 0.3 s apart in real time.
        if (Player.m_localPlayer == null || Time.realtimeSinceStartup - lastLocalRequest < 0.3f)
            return;
        if (!Ready() || !partner.Ready() ||
            !PrivateArea.CheckAccess(transform.position) ||
            !PrivateArea.CheckAccess(partner.transform.position))
            return;
        ZNetView playerView = Player.m_localPlayer.GetComponent<ZNetView>();
        if (playerView == null || !playerView.IsValid())
            return;
        lastLocalRequest = Time.realtimeSinceStartup;
        ZPackage p = new();
        p.Write(view.GetZDO().m_uid);
        p.Write(partner.view.GetZDO().m_uid);
        p.Write(playerView.GetZDO().m_uid);
        // Sends the requester's view of the current state. The coordinator rejects the request if
        // the bridge has changed since then and targets the inverse otherwise.
        p.Write(PairRules.Lowered(State));
        p.Write(Now);
        BridgeAgent coordinator = Coordinator(this, partner);
        // OnRequest does nothing on any peer that does not own the coordinator's view.
        coordinator.view.InvokeRPC(RequestRpc, new object[] { p });
    }

    void OnRequest(long sender, ZPackage pkg)
    {
        if (!Valid || !view.IsOwner())
            return;
        ZDOID a = pkg.ReadZDOID(), b = pkg.ReadZDOID(), actor = pkg.ReadZDOID();
        bool targetLowered = pkg.ReadBool();
        long issued = pkg.ReadLong(), now = Now;

        ZDO localZdo = view.GetZDO();
        // The busy key blocks new requests for 30 s after one is accepted, and the request key
        // makes each issued time usable once.
        if (now < localZdo.GetLong(BusyKey) ||
            !PairRules.Fresh(now, issued, localZdo.GetLong(RequestKey)))
            return;
        BridgeAgent bridge = Find(a), partner = Find(b);
        Player player = FindPlayer(actor, sender);
        if (bridge == null || partner == null || player == null || bridge.Partner() != partner ||
            Coordinator(bridge, partner) != this || !bridge.Ready() || !partner.Ready() ||
            PairRules.Lowered(bridge.State) != targetLowered)
            return;
        // The actor must be within 10 units of the bridge that was clicked and have ward access at
        // both ends.
        if (UnityEngine.Vector3.Distance(player.transform.position, bridge.transform.position) > 10f ||
            !HasAccess(player, bridge.transform.position) ||
            !HasAccess(player, partner.transform.position))
            return;
        localZdo.Set(RequestKey, issued);
        localZdo.Set(BusyKey, now + TimeSpan.TicksPerSecond * 30);
        // Both doors get the same target state, so a pair whose states differ ends up matching.
        bool target = !targetLowered;
        SendApply(bridge, partner, actor, sender, target, now);
        SendApply(partner, bridge, actor, sender, target, now);
    }

    void SendApply(BridgeAgent target, BridgeAgent other, ZDOID actor,
        long actorPeer, bool lowered, long issued)
    {
        ZPackage p = new();
        p.Write(view.GetZDO().m_uid);
        p.Write(other.view.GetZDO().m_uid);
        p.Write(actor);
        p.Write(actorPeer);
        p.Write(lowered);
        p.Write(issued);
        target.view.InvokeRPC(ApplyRpc, new object[] { p });
    }

    void OnApply(long sender, ZPackage pkg)
    {
        if (!Valid || !view.IsOwner())
            return;
        // Fields are read in the same order that SendApply writes them.
        BridgeAgent coordinator = Find(pkg.ReadZDOID()), partner = Find(pkg.ReadZDOID());
        ZDOID actor = pkg.ReadZDOID();
        long actorPeer = pkg.ReadLong();
        bool lowered = pkg.ReadBool();
        long issued = pkg.ReadLong();
        // Accepts only an Apply sent by the owner of this pair's coordinator, naming this bridge's
        // current partner, with a fresh timestamp it has not yet applied.
        if (coordinator == null || partner == null || !coordinator.Valid ||
            coordinator.view.GetZDO().GetOwner() != sender ||
            Coordinator(this, partner) != coordinator || Partner() != partner ||
            !PairRules.Fresh(Now, issued, view.GetZDO().GetLong(ApplyKey)))
            return;
        Player player = FindPlayer(actor, actorPeer);
        if (player == null || !HasAccess(player, transform.position) ||
            !HasAccess(player, partner.transform.position))
            return;
        // A door already in the target state is left alone, but the timestamp is still recorded.
        if (PairRules.NeedsChange(State, lowered))
        {
            if (!Ready())
                return;
            // Calls the door's private use-door RPC handler directly, passing the actor's peer.
            Plugin.UseDoor.Invoke(door, new object[] { actorPeer, true });
        }
        view.GetZDO().Set(ApplyKey, issued);
    }
}

/// <summary>
/// Local tip offsets and half-widths for each kind; any kind other than 1 gets the second values.
/// </summary>
internal static class BridgeGeometry
{
    internal static UnityEngine.Vector3 Tip(int kind) =>
        kind == 1 ? new(9.558413f, 0.4232784f, 0f) : new(5.916488f, -0.1687252f, 0f);

    internal static float HalfWidth(int kind) =>
        kind == 1 ? 2.2754803f : 1.126295f;
}
