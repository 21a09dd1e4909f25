using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

// SelriTo M6 speed-sensitive steering
// Holds the vehicle's wheel angle off the stock curve at speed.
// EntityVehicle.PhysicsFixedUpdate reads Vehicle.SteerRate and
// Vehicle.SteerAngleMax.
//
// This patch transpiles PhysicsFixedUpdate and reroutes those two reads
// through helpers that return a governed value: the stock rate scale raised
// to a configured floor, and a wheel angle cut down beyond the speed where
// full lock is still allowed.
//
// The calibration travels on the vehicle's M6 steering properties. A vehicle
// without complete, sane properties keeps stock steering — no governing.

public static class DaltaVan
{
    private const string HarmonyId = "com.selrito.sevendays.m6.steering";
    private const string ExpectedGameBuild = "V 3.2.0 (b10)";

    // Vehicle property names (float strings; absent or out of range = stock).
    private const string PropScaleFloor = "bwSteerSpeedScaleFloor"; // floor of rate scale, 0.15..1
    private const string PropFullUntil = "bwSteerAngleFullUntilMps"; // m/s, full lock below
    private const string PropMinAt = "bwSteerAngleMinAtMps";         // m/s, minimum lock at
    private const string PropMinDeg = "bwSteerAngleMinDeg";          // degrees at top speed
    private const string PropDebugLog = "bwSteerDebugLog";           // set "1" for steering log lines

    // Lower clamp of the stock SteerRate scale.
    private const float StockFloor = 0.15f;

    private static Harmony harmony;

    public static int RateSitesRewritten;
    public static int AngleSitesRewritten;

    // ------------------------------------------------------------------
    // Mod entry point
    // ------------------------------------------------------------------
    public static void Init(Mod _modInstance)
    {
        try
        {
            string build = Constants.cVersionInformation.LongString;
            // An exact string match is required; any other build skips patching entirely.
            if (build != ExpectedGameBuild)
            {
                Debug.LogWarning("[SelriTo] M6 speed-sensitive steering disabled: game build '" + build + "'" +
                                 " is not the proven build '" + ExpectedGameBuild + "'. Stock steering in use.");
                return;
            }
            harmony = new Harmony(HarmonyId);
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            // The counters are filled by the transpiler while PatchAll runs. Checking them right
            // after PatchAll is how a missing call site gets noticed.
            if (RateSitesRewritten == 0 || AngleSitesRewritten == 0)
            {
                // Zero at init means the transpiler was not woven into
                // PhysicsFixedUpdate, so fail named and keep stock steering.
                throw new InvalidOperationException("transpiler rewrote rate=" + RateSitesRewritten +
                                                    " angle=" + AngleSitesRewritten + " call sites");
            }
            Debug.Log("[SelriTo] M6 speed-sensitive steering active on " + build +
                      ": rewrote " + RateSitesRewritten + " SteerRate and " + AngleSitesRewritten +
                      " SteerAngleMax reads in EntityVehicle.PhysicsFixedUpdate.");
        }
        catch (Exception e)
        {
            Debug.LogWarning("[SelriTo] M6 speed-sensitive steering disabled: " + e.Message);
            // Any patch that was applied before the failure is removed, so a half-applied rewrite
            // never stays active.
            try { harmony?.UnpatchAll(HarmonyId); } catch (Exception) { }
            harmony = null;
        }
    }

    // ------------------------------------------------------------------
    // Per-vehicle calibration (parsed once per vehicle)
    // ------------------------------------------------------------------
    private sealed class Config
    {
        public bool Governed;        // all properties present and valid
        public float ScaleFloor;     // floor of the stock rate scale, 0.15..1
        public float FullUntilMps;   // m/s below which the angle is untouched
        public float MinAtMps;       // m/s where the angle reaches its minimum
        public float MinDeg;         // minimum SteerAngleMax at MinAtMps and beyond
        public bool DebugLog;        // set "1" to log governed reads
        public float NextLogTime;    // rate limit for log noise
    }

    private static readonly ConditionalWeakTable<Vehicle, Config> Configs = new ConditionalWeakTable<Vehicle, Config>();

    private static Config ConfigFor(Vehicle vehicle)
    {
        if (vehicle == null || vehicle.Properties == null)
            return null;
        // Build runs once per vehicle instance. The result is cached even when ungoverned, so
        // properties that change later are not re-read. Entries go away with the vehicle.
        return Configs.GetValue(vehicle, Build);
    }

    private static Config Build(Vehicle vehicle)
    {
        Config config = new Config();
        try
        {
            DynamicProperties props = vehicle.Properties;
            float scaleFloor, fullUntil, minAt, minDeg;
            if (props != null
                && TryFloat(props, PropScaleFloor, out scaleFloor)
                && TryFloat(props, PropFullUntil, out fullUntil)
                && TryFloat(props, PropMinAt, out minAt)
                && TryFloat(props, PropMinDeg, out minDeg)
                && scaleFloor >= StockFloor && scaleFloor <= 1f
                && minAt > fullUntil
                && minDeg > 0f && minDeg <= vehicle.SteerAngleMax)
            {
                config.ScaleFloor = scaleFloor;
                config.FullUntilMps = fullUntil;
                config.MinAtMps = minAt;
                config.MinDeg = minDeg;
                config.Governed = true;
                string log;
                config.DebugLog = props.TryGetValue(PropDebugLog, out log) && log.Trim() == "1";
                Debug.Log("[SelriTo] M6 steering governs '" + vehicle.vehicleName + "': floor " +
                          scaleFloor.ToString(CultureInfo.InvariantCulture) + ", full lock to " +
                          fullUntil.ToString(CultureInfo.InvariantCulture) + " m/s, " +
                          minDeg.ToString(CultureInfo.InvariantCulture) + " deg at " +
                          minAt.ToString(CultureInfo.InvariantCulture) + " m/s.");
            }
        }
        catch (Exception)
        {
            // A vehicle whose config failed to build is cached as ungoverned, and both helpers
            // then return stock values.
            config.Governed = false; // fail open: stock steering
        }
        return config;
    }

    private static bool TryFloat(DynamicProperties properties, string name, out float value)
    {
        value = 0f;
        string text;
        return properties.TryGetValue(name, out text)
               && float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // ------------------------------------------------------------------
    // Speed: the rigidbody velocity magnitude, else the vehicle's own.
    // ------------------------------------------------------------------
    private static float Speed(Vehicle vehicle)
    {
        EntityVehicle entity = vehicle.entity;
        // The rigidbody velocity is preferred when present; otherwise the vehicle's own velocity
        // is used.
        if (entity != null && entity.vehicleRB != null)
            return entity.vehicleRB.velocity.magnitude;
        return vehicle.CurrentVelocity.magnitude;
    }

    // The stock scale applied to SteerRate: 1 - (0.1*speed)^2 clamped
    // to [0.15, 1].
    private static float StockScale(float speed)
    {
        // Example: 5 m/s gives 1 - 0.25 = 0.75. From 10 m/s upward the raw term reaches 1, and the
        // result stays clamped at 0.15 beyond about 9.2 m/s.
        float raw = Mathf.Pow(speed * 0.1f, 2f);
        return Mathf.Clamp(1f - raw, StockFloor, 1f);
    }

    // ------------------------------------------------------------------
    // Governed reads — substituted for the vehicle getters in the transpile.
    // ------------------------------------------------------------------

    // SteerRate governed: the stock scale is raised to the configured floor,
    // giving a higher rate at speed.
    public static float SteerRateFor(Vehicle vehicle)
    {
        // The stock value is read before the try so every fallback path has it. This getter is not
        // rewritten, because only PhysicsFixedUpdate is transpiled, so the helper does not call
        // back into itself.
        float stockRate = vehicle.SteerRate;
        try
        {
            Config config = ConfigFor(vehicle);
            if (config == null || !config.Governed)
                return stockRate;
            float speed = Speed(vehicle);
            float scale = StockScale(speed);
            // The floor only raises the scale. At low speed the stock scale is already above the
            // floor, effective equals scale, and the rate stays stock.
            float effective = Mathf.Max(scale, config.ScaleFloor);
            // PhysicsFixedUpdate multiplies the value read from SteerRate by the stock scale
            // afterwards. Dividing by that scale here cancels it, so the net rate is stockRate *
            // effective. scale is never below 0.15, so the division cannot hit zero. For example,
            // at 20 m/s the stock scale clamps to 0.15; with a floor of 0.4 the helper returns
            // about 2.67 × SteerRate, which the stock code turns into 0.4 × SteerRate.
            float governed = stockRate * effective / scale;
            if (config.DebugLog && Time.time >= config.NextLogTime)
            {
                // This is rate-limited per vehicle, so it logs at most once every 2 seconds of
                // game time.
                config.NextLogTime = Time.time + 2f;
                Debug.Log("[SelriTo] M6 steering: speed " + speed.ToString("F1", CultureInfo.InvariantCulture) +
                          " m/s, stock scale " + scale.ToString("F3", CultureInfo.InvariantCulture) +
                          ", effective scale " + effective.ToString("F3", CultureInfo.InvariantCulture) +
                          " (" + (stockRate * effective).ToString("F1", CultureInfo.InvariantCulture) + " deg/s), angle max " +
                          SteerAngleMaxFor(vehicle).ToString("F1", CultureInfo.InvariantCulture) + " deg.");
            }
            return governed;
        }
        catch (Exception)
        {
            return stockRate;
        }
    }

    // SteerAngleMax governed: full lock until FullUntil, then a linear cut to
    // MinDeg at MinAt and beyond.
    public static float SteerAngleMaxFor(Vehicle vehicle)
    {
        // The stock value is read first for the same reason: fallbacks return it unchanged.
        float stockMax = vehicle.SteerAngleMax;
        try
        {
            Config config = ConfigFor(vehicle);
            if (config == null || !config.Governed)
                return stockMax;
            float speed = Speed(vehicle);
            // Speed at or below FullUntil returns the stock lock exactly, with no blend computed.
            if (speed <= config.FullUntilMps)
                return stockMax;
            // Example: FullUntil 10, MinAt 30, stock 40°, MinDeg 10°. At 20 m/s the blend is 0.5,
            // giving 25°; from 30 m/s up the clamp holds the angle at 10°.
            float blend = Mathf.Clamp01((speed - config.FullUntilMps) / (config.MinAtMps - config.FullUntilMps));
            return Mathf.Lerp(stockMax, config.MinDeg, blend);
        }
        catch (Exception)
        {
            return stockMax;
        }
    }

    // ------------------------------------------------------------------
    // ModApi entry.
    // ------------------------------------------------------------------
    public sealed class ModApi : IModApi
    {
        public void InitMod(Mod _modInstance)
        {
            DaltaVan.Init(_modInstance);
        }
    }

    // ------------------------------------------------------------------
    // The core: rewrite PhysicsFixedUpdate's two vehicle reads. Every call
    // to Vehicle.get_SteerRate or Vehicle.get_SteerAngleMax inside the method
    // body becomes a call to the helper above; everything else in the method
    // is left as it is.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(EntityVehicle), "PhysicsFixedUpdate")]
    public static class PhysicsFixedUpdatePatch
    {
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getRate = AccessTools.PropertyGetter(typeof(Vehicle), "SteerRate");
            MethodInfo getAngle = AccessTools.PropertyGetter(typeof(Vehicle), "SteerAngleMax");
            MethodInfo rateFor = AccessTools.Method(typeof(DaltaVan), "SteerRateFor");
            MethodInfo angleFor = AccessTools.Method(typeof(DaltaVan), "SteerAngleMaxFor");
            // Throwing here makes PatchAll fail, which sends Init to its fallback and keeps stock
            // steering.
            if (getRate == null || getAngle == null || rateFor == null || angleFor == null)
                throw new InvalidOperationException("steering getters or helpers not found");

            foreach (CodeInstruction instruction in instructions)
            {
                // Both call and callvirt are matched, because a getter may be emitted with either
                // opcode.
                if (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                {
                    MethodInfo method = instruction.operand as MethodInfo;
                    if (method != null && method == getRate)
                    {
                        // The helpers are static and take the Vehicle as their argument. The
                        // instance already on the stack becomes that argument, and a callvirt to a
                        // static method is not valid IL, so the opcode must become call.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = rateFor;
                        RateSitesRewritten++;
                    }
                    else if (method != null && method == getAngle)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = angleFor;
                        AngleSitesRewritten++;
                    }
                }
                yield return instruction;
            }
        }
    }
}
