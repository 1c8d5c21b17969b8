/*
 * Postfix on the player's placement ray test. When a drawbridge ghost has its free-end snap point
 * selected, it moves the placement target onto the free end of a drawbridge under the camera. It
 * exits early for water tests, a missing ghost or camera, no manual snap point, alternate
 * placement, or any other selected snap point. The target must be a networked drawbridge with a
 * Door and lie within reach. Then point, normal, piece and __result are overwritten, and heightmap
 * and water surface are cleared.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PairedDrawbridges;

// Lets a drawbridge ghost's free end aim at the free end of another drawbridge.
[HarmonyPatch(typeof(Player), "PieceRayTest")]
static class AimPlacement
{
    static void Postfix(Player __instance, bool water,
        ref Vector3 point, ref Vector3 normal, ref Piece piece,
        ref Heightmap heightmap, ref Collider waterSurface,
        GameObject ___m_placementGhost, int ___m_manualSnapPoint,
        int ___m_placeRayMask, Transform ___m_eye, bool ___m_altPlace,
        ref bool __result)
    {
        if (water || ___m_placementGhost == null || ___m_manualSnapPoint < 0 ||
            GameCamera.instance == null)
            return;

        // Alternate placement keeps the vanilla behaviour.
        bool altHeld = ZInput.IsNonClassicFunctionality() &&
            ZInput.IsGamepadActive() ? ___m_altPlace :
            ZInput.GetButton("AltPlace") || (
                ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
        if (altHeld)
            return;

        Piece ghostPiece = ___m_placementGhost.GetComponent<Piece>();
        if (ghostPiece == null || FreeEndSnapping.Kind(ghostPiece.gameObject) == 0)
            return;
        var points = new List<Transform>();
        ghostPiece.GetSnapPoints(points);
        // The index must be in range and name the marker that Ensure returns, so aiming only
        // applies while the free end is the cycled snap point.
        if (___m_manualSnapPoint >= points.Count ||
            points[___m_manualSnapPoint] != FreeEndSnapping.Ensure(ghostPiece))
            return;

        Transform camera = GameCamera.instance.transform;
        // The ray starts at the game camera, not the player's eye, and goes up to 50 units; reach
        // is checked again from the eye below.
        if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit,
            50f, ___m_placeRayMask))
            return;
        if (hit.collider == null || hit.collider.isTrigger)
            return;

        Piece target = hit.collider.GetComponentInParent<Piece>();
        if (target == null || FreeEndSnapping.Kind(target.gameObject) == 0)
            return;
        ZNetView targetNetView = target.GetComponent<ZNetView>();
        if (targetNetView == null || !targetNetView.IsValid() ||
            target.GetComponent<Door>() == null)
            return;

        // A hit on a rigidbody only counts if it is the bridge's own kinematic door.
        Rigidbody body = hit.collider.attachedRigidbody;
        if (body != null && (!body.isKinematic ||
            body.transform != target.transform.Find("door")))
            return;

        float distance = __instance.m_maxPlaceDistance + ghostPiece.m_extraPlacementDistance;
        Transform freeEnd = FreeEndSnapping.Ensure(target);
        // The hit and the free end must both be closer than reach plus the ghost's extra distance.
        // For example, reach 8 plus extra 2 rejects anything 10 or more away.
        if (freeEnd == null || Vector3.Distance(___m_eye.position, hit.point) >= distance ||
            Vector3.Distance(___m_eye.position, freeEnd.position) >= distance)
            return;

        point = freeEnd.position;
        // The normal is the target's up axis rather than the normal of the surface that was hit.
        normal = target.transform.up;
        piece = target;
        heightmap = null;
        waterSurface = null;
        __result = true;
    }
}
