/*
 * Adjusts rpm and decel sound for marked engines just before each VPEngine.Update. Init patches
 * the whole assembly through Harmony, and Shutdown removes those patches by id. On each frame the
 * prefix looks up a per-engine Marker, creating it on the first lookup, which caches the probe
 * result and last frame's accel and brake flags. With these it detects input edges for the sound,
 * then, while off throttle, rewrites rpm before the original Update reads it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using System.Runtime.CompilerServices;

// SelriTo M6 – engine audio + power modulation
//
// One patch, a prefix on VPEngine.Update, applied only to engines whose authored
// gears carry the idle clip marker "bw_m6_idle_lp"; all other engines untouched.
//  1. AUDIO: edge-triggered decelSoundName on accel release and on the
//     brake-press transition.
//  2. POWER: off throttle the rpm moves (slew-limited) toward a kinematic floor
//     rpmMin + (rpmMax - rpmMin) * (v/v_max) * duck, then rpmDecel pulls it
//     further down (doubled under 2 m/s).
// Ducks: brake 0.42, coast 0.72.

public static class SelriToM6EngineAudioDynamics
{
    private const string HarmonyId = "selrito.m6.engineaudio.dynamics";
    private const string IdleClipMarker = "bw_m6_idle_lp";
    private const float MaxSlewRpmPerSecond = 9000f;
    private const float BrakeRpmDuck = 0.42f;
    private const float CoastRpmDuck = 0.72f;
    private const float ThrottleStepFraction = 0.18f;

    private static Harmony harmony;

    /// <summary>
    /// Keys on the engine instance without keeping it alive, and an entry is created once, so an
    /// engine is probed only on its first lookup and is not probed again if its gears change later.
    /// </summary>
    private static readonly ConditionalWeakTable<VPEngine, Marker> Governed = new ConditionalWeakTable<VPEngine, Marker>();

    private sealed class Marker
    {
        public bool IsSelriTo;
        public bool WasAccelerating;
        public bool WasBraking;
    }

    public static void Init(Mod _modInstance)
    {
        try
        {
            harmony = new Harmony(HarmonyId);
            // PatchAll finds the HarmonyPatch classes in this assembly, here VPEngineUpdatePatch.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Debug.Log("[SelriTo] M6 engine audio dynamics active.");
        }
        catch (Exception e)
        {
            Debug.LogWarning("[SelriTo] M6 engine audio dynamics disabled: " + e.Message);
            // Cleared so Shutdown has nothing to unpatch after a failed start.
            harmony = null;
        }
    }

    public static void Shutdown()
    {
        try { if (harmony != null) harmony.UnpatchAll(HarmonyId); } catch (Exception) { }
        harmony = null;
    }

    private static bool IsSelriToEngine(VPEngine engine)
    {
        // Shares the Governed cache with the prefix, so whichever runs first decides the cached
        // flag.
        return Governed.GetValue(engine, _ => new Marker { IsSelriTo = Probe(engine) }).IsSelriTo;
    }

    private static bool Probe(VPEngine engine)
    {
        try
        {
            if (engine == null || engine.gears == null) return false;
            for (int gi = 0; gi < engine.gears.Count; gi++)
            {
                var gear = engine.gears[gi];
                if (gear == null || gear.soundRanges == null) continue;
                for (int ri = 0; ri < gear.soundRanges.Length; ri++)
                {
                    string name = gear.soundRanges[ri]?.name;
                    // Substring match on any gear's sound range name; the first hit returns true,
                    // and an exception falls through to false, which is then cached.
                    if (!string.IsNullOrEmpty(name) && name.Contains(IdleClipMarker)) return true;
                }
            }
        }
        catch (Exception) { }
        return false;
    }

    public sealed class ModApi : IModApi
    {
        public void InitMod(Mod _modInstance) { Init(_modInstance); }
    }

    [HarmonyPatch(typeof(VPEngine), "Update")]
    public static class VPEngineUpdatePatch
    {
        [HarmonyPrefix]
        public static void Prefix(VPEngine __instance, float _dt)
        {
            try
            {
                // The prefix returns void, so the original Update still runs after every early
                // return.
                if (__instance == null || !__instance.isRunning || _dt <= 0f) return;
                Vehicle vehicle = __instance.vehicle;
                if (vehicle == null || __instance.gears == null || __instance.gears.Count == 0) return;
                Marker mark = Governed.GetValue(__instance, _ => new Marker { IsSelriTo = Probe(__instance) });
                if (!mark.IsSelriTo) return;
                // An out-of-range gearIndex falls back to the first or last gear.
                int gi = Mathf.Clamp(__instance.gearIndex, 0, __instance.gears.Count - 1);
                VPEngine.Gear gear = __instance.gears[gi];
                if (gear == null) return;
                bool accel = vehicle.CurrentIsAccel;
                bool brake = vehicle.CurrentIsBreak;
                bool releasingAccel = mark.WasAccelerating && !accel;
                bool pressingBrake = brake && !mark.WasBraking;
                // Edge-triggered: holding the brake fires once, on the frame it goes down; nothing
                // fires while accelerating.
                if (!accel && (releasingAccel || pressingBrake))
                {
                    __instance.playAccelDecelSound(gear.decelSoundName);
                    __instance.isDecelSoundPlayed = true;
                }
                // Stored before the accel return so the next frame compares against this frame's
                // inputs.
                mark.WasAccelerating = accel;
                mark.WasBraking = brake;

                if (accel) return;

                float speedMax = vehicle.VelocityMaxForward;
                if (speedMax <= 0.01f) return;
                float speed = Mathf.Abs(vehicle.CurrentForwardVelocity);
                // Example: rpmMin 800, rpmMax 6000, coasting at half of max speed gives fraction
                // 0.5 × 0.72 = 0.36 and a floor of 800 + 5200 × 0.36 = 2672.
                float fraction = Mathf.Clamp01(speed / speedMax) * (brake ? BrakeRpmDuck : CoastRpmDuck);
                float rpmFloor = Mathf.Lerp(gear.rpmMin, gear.rpmMax, fraction);
                // Caps the change at 9000 × dt, so 180 rpm at dt 0.02; it also lets rpm rise
                // toward a higher floor.
                float rpmTarget = Mathf.MoveTowards(__instance.rpm, rpmFloor, MaxSlewRpmPerSecond * _dt);
                float governRate = gear.rpmDecel;
                if (speed < 2f) governRate *= 2f;
                // The decel is subtracted after the slew, so rpm ends below the floor by rpmDecel
                // × dt, and it is not clamped to rpmMin here.
                __instance.rpm = rpmTarget - governRate * _dt;
            }
            catch (Exception) { }
        }
    }
}
