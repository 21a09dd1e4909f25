/*
 * Moves the camera to the driver's head when the player drives this vehicle class with the camera
 * scrolled fully in. InitMod applies every Harmony patch in the assembly. The GetCameraOffset
 * postfix checks the camera distance scale on each call, switches cab state on its changes, hides
 * the body and places the eye. Restore undoes the near clip and body hiding, and it runs on
 * leaving cab range, on losing the local player, or through the Detach prefix. The patches share
 * state through static fields. An exception in setup or the offset patch sets disabled and stops
 * both patches.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// The cab view: drive the M6 with the camera scrolled fully in and the view moves to
// the driver's head, looking down the hood.
public static partial class AlleVio
{
    private const string HarmonyId = "com.selrito.sevendays.m6.cabview";
    private const string EntityClassName = "bwVehicleM6Performance";

    // At or below this camera distance scale the cab view takes over.
    private const float CabScaleThreshold = 0.31f;

    // Near clip used while in the cab, restored on leaving.
    private const float CabNearClip = 0.12f;

    // The camera offset returned while in the cab.
    private const float CabOrbitOffset = 0.02f;

    // Eye placement relative to the driver's head, along the vehicle's forward and world up.
    private const float CabEyeForward = 0.1f;
    private const float CabEyeUp = -0.04f;

    private static Harmony harmony;
    private static bool disabled;
    /// <summary>
    /// Reports whether the last offset call chose the cab view, so only changes trigger setup or
    /// Restore.
    /// </summary>
    private static bool cabActive;
    /// <summary>
    /// The player whose view was switched, kept so Restore(null) can still reach them.
    /// </summary>
    private static EntityPlayerLocal hiddenPlayer;
    private static bool wheelDisabled;
    /// <summary>
    /// A value of -1 means nothing was captured. Restore writes the clip back only when this is
    /// above zero.
    /// </summary>
    private static float restoreNearClip = -1f;
    /// <summary>
    /// Holds the entity already logged in this cab session. Restore resets it so the next entry
    /// logs again.
    /// </summary>
    private static int lastLoggedEntity = -1;

    private static bool IsM6(EntityVehicle vehicle)
    {
        EntityClass eClass;

        // Looks up the vehicle's class id in EntityClass.list and needs an exact class name match.
        // A null vehicle or an unknown id gives false.
        return vehicle != null &&
            EntityClass.list.TryGetValue(vehicle.entityClass, out eClass) &&
            eClass != null &&
            eClass.entityClassName == EntityClassName;
    }

    private static void HideBody(EntityPlayerLocal player)
    {
        // This runs on every cab frame, so a body the game shows again is hidden once more.
        if (player.emodel != null && player.emodel.visible)
        {
            player.emodel.SetVisible(false, true);
        }
    }

    // Restore the body and the near clip. A null player falls back to the one hidden.
    private static void Restore(EntityPlayerLocal player)
    {
        // The flags are cleared before any camera or model access, so the state is reset even if
        // those steps throw.
        cabActive = false;
        lastLoggedEntity = -1;

        if (player == null)
        {
            player = hiddenPlayer;
        }

        hiddenPlayer = null;

        if (player != null && player.playerCamera != null && restoreNearClip > 0f)
        {
            player.playerCamera.nearClipPlane = restoreNearClip;
        }

        if (player != null && player.emodel != null && !player.emodel.visible)
        {
            player.emodel.SetVisible(true, true);
        }

        // This reset stops a later Restore from reapplying a stale clip value.
        restoreNearClip = -1f;
        Debug.Log("[SelriTo] M6 cab view OFF");
    }

    public sealed class ModApi : IModApi
    {
        public void InitMod(Mod _modInstance)
        {
            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.PatchAll(Assembly.GetExecutingAssembly());
                Debug.Log("[SelriTo] M6 cab view active on " + Constants.cVersionInformation.LongString + ": scroll the camera fully in to sit in the driver's seat.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SelriTo] M6 cab view disabled: " + ex.Message);
                disabled = true;
            }
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.GetCameraOffset))]
    private static class GetCameraOffsetPatch
    {
        private static void Postfix(EntityVehicle __instance, ref Vector3 __result)
        {
            if (disabled)
            {
                return;
            }

            try
            {
                if (!IsM6(__instance))
                {
                    return;
                }

                EntityPlayerLocal player = __instance.GetAttachedPlayerLocal();

                // When no local player with an FP camera is attached, the game's offset is kept.
                // Any active cab view is undone through hiddenPlayer.
                if (player == null || player.vp_FPCamera == null)
                {
                    if (cabActive)
                    {
                        Restore(null);
                    }

                    return;
                }

                // For example, a scale of 0.3 is at most 0.31 and enters the cab, while 0.5 keeps
                // the normal orbit view.
                bool swap = EntityVehicle.cameraDistScale <= CabScaleThreshold;

                if (swap != cabActive)
                {
                    cabActive = swap;

                    if (cabActive)
                    {
                        hiddenPlayer = player;

                        if (player.playerCamera != null)
                        {
                            // The current clip is saved before it is overwritten, so leaving
                            // brings back whatever the game used.
                            restoreNearClip = player.playerCamera.nearClipPlane;
                            player.playerCamera.nearClipPlane = CabNearClip;
                        }
                    }
                    else
                    {
                        Restore(player);
                    }
                }

                if (!cabActive)
                {
                    return;
                }

                Transform head = player.emodel != null ? player.emodel.GetHeadTransform() : null;

                // Without a head, the cab flag stays set but this call keeps the game's offset.
                if (head == null)
                {
                    return;
                }

                HideBody(player);

                Transform vehicleTransform = __instance.ModelTransform != null ? __instance.ModelTransform : __instance.transform;
                // With the head at (0, 1.5, 0) and the vehicle facing +z, the eye is at (0, 1.46,
                // 0.1).
                Vector3 eye = head.position + Vector3.up * CabEyeUp + vehicleTransform.forward * CabEyeForward;
                player.vp_FPCamera.DrivingPosition = eye;
                // The game's offset is replaced by a tiny one, which keeps the camera almost on
                // the driving position.
                __result = new Vector3(0f, 0f, CabOrbitOffset);

                if (lastLoggedEntity != __instance.entityId)
                {
                    lastLoggedEntity = __instance.entityId;
                    Vector3 local = vehicleTransform.InverseTransformPoint(eye);
                    // The seat figures in this message are fixed text and are not read from the
                    // vehicle.
                    Debug.Log("[SelriTo] M6 cab view ON for entity " + __instance.entityId.ToString() + ": eye point in vehicle space x " + local.x.ToString("F3") + " y " + local.y.ToString("F3") + " z " + local.z.ToString("F3") + " (seat0 is -0.36, -0.53, 0.18); near clip " + CabNearClip.ToString("F2"));
                }
            }
            catch (Exception ex)
            {
                disabled = true;
                Debug.LogWarning("[SelriTo] M6 cab view disabled after " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    // Leaving the vehicle restores the body and the near clip.
    [HarmonyPatch(typeof(EntityPlayerLocal), nameof(EntityPlayerLocal.Detach))]
    private static class DetachPatch
    {
        private static void Prefix(EntityPlayerLocal __instance)
        {
            // Nothing is restored when the cab view is off, so ordinary detaches are untouched.
            if (disabled || !cabActive)
            {
                return;
            }

            try
            {
                Restore(__instance);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SelriTo] M6 cab view leave skipped after " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
