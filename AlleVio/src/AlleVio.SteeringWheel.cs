/*
 * Runs as a Harmony prefix before each VPSteering.InitPrefabConnections call and, when the
 * steering data names a bwWheelMesh, finds that mesh under the vehicle's mesh tree and moves it
 * under the steering joint. The joint's local position and rotation come from the bwJointPosition
 * and bwJointRotation properties, so the wheel then turns with the column. The wheelDisabled flag
 * is shared with the cab view code. Any exception sets that flag, which ends all later attempts.
 */
using System;
using HarmonyLib;
using UnityEngine;

// The M6's steering wheel, reparented under its steering column joint.
public static partial class AlleVio
{
    [HarmonyPatch(typeof(VPSteering), nameof(VPSteering.InitPrefabConnections))]
    private static class SteeringWheelPatch
    {
        /// <summary>
        /// The prefix returns void, so the original method always runs after it with the joint
        /// already placed.
        /// </summary>
        private static void Prefix(VPSteering __instance)
        {
            if (wheelDisabled)
            {
                return;
            }

            try
            {
                string mesh = __instance.GetProperty("bwWheelMesh");

                // A steering setup without bwWheelMesh is left as the game builds it.
                if (string.IsNullOrEmpty(mesh))
                {
                    return;
                }

                Transform meshTree = __instance.vehicle != null ? __instance.vehicle.GetMeshTransform() : null;
                Transform joint = __instance.GetTransform();
                Transform wheel = meshTree != null ? meshTree.Find(mesh) : null;

                if (joint == null || wheel == null)
                {
                    Debug.LogWarning("[SelriTo] M6 steering wheel not attached: " + (joint == null ? "no steering joint" : "no " + mesh));
                    return;
                }

                // Place the column joint, then reparent the wheel under it.
                joint.localPosition = StringParsers.ParseVector3(__instance.GetProperty("bwJointPosition"), 0, -1);
                joint.localRotation = Quaternion.Euler(StringParsers.ParseVector3(__instance.GetProperty("bwJointRotation"), 0, -1));

                if (wheel.parent != joint)
                {
                    // Passing true keeps the wheel's world pose while it changes parent. The check
                    // skips a second reparent when this runs again on the same tree.
                    wheel.SetParent(joint, true);
                }

                // Gives the column axis in the joint parent's space, for the log only.
                Vector3 dir = joint.parent != null ? joint.parent.InverseTransformDirection(joint.forward) : joint.forward;
                Debug.Log("[SelriTo] M6 steering wheel on its column for entity " + (__instance.vehicle.entity != null ? __instance.vehicle.entity.entityId.ToString() : "?") + ": joint at " + joint.localPosition.ToString("F3") + ", axis " + dir.ToString("F3") + ", " + wheel.name + " under " + joint.name + " (" + wheel.childCount + " parts)");
            }
            catch (Exception ex)
            {
                // The flag is never cleared here, so it stays off until the game restarts.
                wheelDisabled = true;
                Debug.LogWarning("[SelriTo] M6 steering wheel skipped after " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
