/*
 * Overrides the placement ray test so that, when placing a bridge with its free-end snap point
 * selected, aiming at another bridge reports that bridge's tip as the hit. The vanilla test runs
 * first, and any failed check below returns early and leaves its result untouched.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PairedDrawbridges {

  [HarmonyPatch(typeof(Player), "PieceRayTest")]
  internal static class AimPlacement {
    static void Postfix(Player __instance,
                        bool water,
                        ref Vector3 point,
                        ref Vector3 normal,
                        ref Piece piece,
                        ref Heightmap heightmap,
                        ref Collider waterSurface,
                        GameObject ___m_placementGhost,
                        int ___m_manualSnapPoint,
                        int ___m_placeRayMask,
                        Transform ___m_eye,
                        bool ___m_altPlace,
                        ref bool __result) {
      // Only manual snap-point placement on land with a camera present is handled. A negative snap
      // index means no point is selected.
      if (water || ___m_placementGhost == null || ___m_manualSnapPoint < 0 || GameCamera.instance == null) return;
      // Holding alt-place keeps vanilla behaviour. On a gamepad with non-classic controls, the
      // player's stored alt-place flag is used instead of reading buttons.
      bool altPlace = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
        ? ___m_altPlace
        : ZInput.GetButton("AltPlace") || (ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
      if (altPlace) return;

      var ghostPiece = ___m_placementGhost.GetComponent<Piece>();
      if (ghostPiece == null || FreeEndSnapping.Kind(ghostPiece.gameObject) == 0) return;
      var points = new List<Transform>();
      ghostPiece.GetSnapPoints(points);
      // The selected snap point must be the exact transform that FreeEndSnapping.Ensure returns
      // for the ghost. The count check guards against an index past the end of the list.
      if (___m_manualSnapPoint >= points.Count || points[___m_manualSnapPoint] != FreeEndSnapping.Ensure(ghostPiece)) return;

      Transform camera = GameCamera.instance.transform;
      if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, ___m_placeRayMask)) return;
      if (hit.collider == null || hit.collider.isTrigger) return;
      var target = hit.collider.GetComponentInParent<Piece>();
      if (target == null || FreeEndSnapping.Kind(target.gameObject) == 0) return;
      var view = target.GetComponent<ZNetView>();
      if (view == null || !view.IsValid() || target.GetComponent<Door>() == null) return;

      Rigidbody targetBody = hit.collider.attachedRigidbody;
      // A hit on a non-kinematic body, or on a body other than the target's door child, is
      // rejected. That child is door/door1 for kinds 4 and 5 and door for the rest.
      if (targetBody != null && (!targetBody.isKinematic || targetBody.transform !=
          (OdinArchitectCompatibility.IsKind(FreeEndSnapping.Kind(target.gameObject)) ?
            target.transform.Find("door/door1") : target.transform.Find("door")))) return;

      float range = __instance.m_maxPlaceDistance + ghostPiece.m_extraPlacementDistance;
      var tip = FreeEndSnapping.Ensure(target);
      // Both the aimed point and the target tip must lie within the player's placement reach plus
      // the ghost's extra placement distance.
      if (tip == null || Vector3.Distance(___m_eye.position, hit.point) >= range ||
          Vector3.Distance(___m_eye.position, tip.position) >= range) return;
      point = tip.position;
      normal = target.transform.up;
      piece = target;
      heightmap = null;
      waterSurface = null;
      __result = true;
    }
  }
}
