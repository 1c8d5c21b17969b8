/*
 * Gives drawbridge pieces a snap point at their free end so that bridges can snap end to end.
 * Ensure reuses a snap-point child already at the tip; otherwise it creates or repositions a child
 * that carries FreeEndSnapMarker. It runs for both bridge prefabs when the scene wakes, for each
 * piece on Awake, and before each snap-point enumeration. When the vanilla closest-snap search
 * finds nothing, a postfix joins the ghost's free end to the nearest other free end within the
 * snap distance.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PairedDrawbridges;

static class FreeEndSnapping
{
    /// <summary>
    /// Returns 0 for non-bridges; otherwise it returns the kind code from BridgeAgent.Kind.
    /// </summary>
    internal static int Kind(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
            return BridgeAgent.Kind(view.GetZDO().GetPrefab());

        // Without a valid ZNetView, fall back to the object's prefab name.
        string name = go.name;
        // Instantiated copies carry a "(Clone)" suffix; stripping it makes
        // "piece_drawbridge(Clone)" hash like the prefab name.
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - "(Clone)".Length);
        return BridgeAgent.Kind(name.GetStableHashCode());
    }

    internal static Transform Ensure(Piece piece)
    {
        if (piece == null)
            return null;
        int kind = Kind(piece.gameObject);
        if (kind == 0)
            return null;

        Transform parent = piece.transform;
        Vector3 expected = BridgeGeometry.Tip(kind);
        Transform marker = null;
        // Scans the children once. A snap point within 0.001 of the tip (squared 1e-6) wins
        // immediately; otherwise the last marker child seen is reused, so repeated calls add no
        // duplicates.
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.CompareTag("snappoint") && (child.localPosition - expected).sqrMagnitude < 1e-6f)
                return child;
            if (child.GetComponent<FreeEndSnapMarker>() != null)
                marker = child;
        }
        if (marker == null)
        {
            GameObject go = new("Free end");
            go.transform.SetParent(parent, false);
            go.AddComponent<FreeEndSnapMarker>();
            marker = go.transform;
        }
        // Resetting the transform and tag on every call puts a moved or retagged marker back at
        // the tip for the current kind.
        marker.localPosition = expected;
        marker.localRotation = Quaternion.identity;
        marker.localScale = Vector3.one;
        marker.gameObject.tag = "snappoint";
        return marker;
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class InitializePrefabs
    {
        static void Postfix(ZNetScene __instance)
        {
            // Preparing the registered prefabs means that copies instantiated from them already
            // contain the marker child.
            foreach (string name in new[] { "piece_drawbridge", "piece_drawbridge_log" })
            {
                GameObject go = __instance.GetPrefab(name);
                if (go != null) Ensure(go.GetComponent<Piece>());
            }
        }
    }

    [HarmonyPatch(typeof(Piece), "Awake")]
    static class InitializeInstance
    {
        static void Postfix(Piece __instance) => Ensure(__instance);
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.GetSnapPoints), typeof(List<Transform>))]
    static class BeforeSnapEnumeration
    {
        static void Prefix(Piece __instance) => Ensure(__instance);
    }

    // Runs only when vanilla found no snap pair; joins the ghost's free end
    // to the nearest free end of another drawbridge.
    [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
    static class FindNearestFreeEnd
    {
        static void Postfix(Transform ghost, float maxSnapDistance,
            ref Transform a, ref Transform b, List<Piece> pieces,
            int ___m_manualSnapPoint, ref bool __result)
        {
            // A true __result means vanilla already found a pair, and it is left untouched.
            if (__result || ghost == null || Kind(ghost.gameObject) == 0)
                return;
            Transform own = Ensure(ghost.GetComponent<Piece>());
            if (own == null)
                return;

            // With a manual snap point chosen, the fallback runs only if that point is the free
            // end.
            if (___m_manualSnapPoint >= 0)
            {
                var points = new List<Transform>();
                ghost.GetComponent<Piece>().GetSnapPoints(points);
                if (___m_manualSnapPoint >= points.Count || points[___m_manualSnapPoint] != own)
                    return;
            }

            var nearby = new List<Piece>();
            // Candidates come from a 12-unit radius around the free end, but only those strictly
            // nearer than maxSnapDistance can win, and the nearest is kept.
            Piece.GetAllPiecesInRadius(own.position, 12f, nearby);
            Transform best = null;
            Piece bestPiece = null;
            float bestDistance = maxSnapDistance;
            foreach (Piece piece in nearby)
            {
                if (piece == null || piece.transform == ghost || Kind(piece.gameObject) == 0)
                    continue;
                Transform candidate = Ensure(piece);
                float distance = Vector3.Distance(own.position, candidate.position);
                if (distance >= bestDistance)
                    continue;
                bestDistance = distance;
                best = candidate;
                bestPiece = piece;
            }
            if (best == null)
                return;

            a = own;
            b = best;
            // The chosen piece is added to the caller's list if it is not already there.
            if (!pieces.Contains(bestPiece))
                pieces.Add(bestPiece);
            __result = true;
        }
    }
}
