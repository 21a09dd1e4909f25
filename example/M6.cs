/*
 * Host.LoadMods gives one shared Mod to the InitMod of five mods in a fixed order. M6 builds one
 * vehicle scene for them to act on: a root turned about y that holds the EntityVehicle and a
 * Rigidbody, and a Mesh child with the body, the calipers, the steering wheel and its joint, eight
 * lamp parts, a lens part and two lights. A seated local player with a head and a camera completes
 * it. Child makes every node and Part makes every renderer.
 */
using System.Collections.Generic;
using UnityEngine;

// The host game's part: loads the five mods as its mod loader does.
public static class Host
{
    public static void LoadMods()
    {
        Mod mod = new Mod();
        new AlleVio.ModApi().InitMod(mod);
        new SelriToM6EngineAudioDynamics.ModApi().InitMod(mod);
        new TalbeRix.ModApi().InitMod(mod);
        new DaltaVan.ModApi().InitMod(mod);
        new PritaTra.ModApi().InitMod(mod);
    }
}

// One M6 as the game would have loaded it, with its local player seated, built from placeholder
// objects of the stand-in (no art). Parked facing world +x.
public sealed class M6
{
    public const int ClassId = 1;
    /// <summary>
    /// This counter is shared by all instances, so ids run 1, 2, 3 across every M6 built in the
    /// process.
    /// </summary>
    private static int lastEntityId;

    public readonly EntityVehicle Entity;
    public readonly Vehicle Vehicle;
    public readonly EntityPlayerLocal Player;
    public readonly VPSteering Steering;
    public readonly VPEngine Engine;
    public readonly Transform Wheel;
    public readonly Material Paint;
    public readonly Material CaliperMaterial;
    public readonly Renderer[] Calipers;
    // The source materials of the lamp parts, shared by them all, and of the red lens.
    public readonly Material LampMaterial;
    public readonly Material LensMaterial;
    public readonly Dictionary<string, Renderer> Lamps = new Dictionary<string, Renderer>();
    public readonly Light Glow;
    public readonly Light Flood;

    public M6()
    {
        // Each construction overwrites entry 1, so a test that moves the entity to another class
        // afterwards leaves this registration in place.
        EntityClass.list[ClassId] = new EntityClass { entityClassName = "bwVehicleM6Performance" };
        GameObject root = new GameObject("vehicleM6");
        // Euler (0, 90, 0) turns local forward +z onto world +x, so the car and everything under
        // it faces +x.
        root.transform.localRotation = Quaternion.Euler(new Vector3(0f, 90f, 0f));
        Entity = root.AddComponent<EntityVehicle>();
        Entity.entityId = ++lastEntityId;
        Entity.entityClass = ClassId;
        Entity.vehicleRB = root.AddComponent<Rigidbody>();
        Transform mesh = Child("Mesh", root.transform);
        Entity.ModelTransform = mesh;
        // Under EntityVehicle's PhysicsFixedUpdate at 20 m/s, the speed scale 1 - (0.1 * 20)^2 =
        // -3 clamps to 0.15. The wheels then move at most 50 * 0.15 * 0.02 = 0.15 degrees a step
        // toward 40 at full lock.
        Vehicle = new Vehicle { entity = Entity, vehicleName = "vehicleM6", meshTransform = mesh, SteerRate = 50f, SteerAngleMax = 40f, VelocityMaxForward = 40f };
        Vehicle.Properties["bwSteerSpeedScaleFloor"] = "0.4";
        Vehicle.Properties["bwSteerAngleFullUntilMps"] = "10";
        Vehicle.Properties["bwSteerAngleMinAtMps"] = "30";
        Vehicle.Properties["bwSteerAngleMinDeg"] = "10";
        Entity.vehicle = Vehicle;

        Paint = new Material("BW_F06_WarlockSanMarinoBlue_Unity (Instance)") { color = new Color(0.05f, 0.15f, 0.6f) };
        Paint.SetFloat("_Metallic", 0.6f);
        Paint.SetFloat("_Glossiness", 0.7f);
        Vehicle.mainEmissiveMat = Paint;
        Part("Body", mesh, Paint);
        CaliperMaterial = new Material("BW_F06_M_Caliper_Blue") { color = new Color(0.1f, 0.2f, 0.8f) };
        Calipers = new[] { Part("Caliper_FL", mesh, CaliperMaterial), Part("Caliper_FR", mesh, CaliperMaterial) };

        Wheel = Child("SteeringWheel", mesh);
        Wheel.localPosition = new Vector3(-0.36f, 0.45f, 0.5f);
        Child("Rim", Wheel);
        // The joint starts at the mesh origin. These properties name the wheel object and give the
        // joint's position and Euler rotation as comma-separated strings.
        Steering = new VPSteering { vehicle = Vehicle, transform = Child("SteeringJoint", mesh) };
        Steering.properties["bwWheelMesh"] = "SteeringWheel";
        Steering.properties["bwJointPosition"] = "-0.36,0.4,0.45";
        Steering.properties["bwJointRotation"] = "20,0,0";

        Engine = new VPEngine { vehicle = Vehicle, isRunning = true, rpm = 800f };
        Engine.gears.Add(new VPEngine.Gear
        {
            soundRanges = new[] { new VPEngine.SoundRange { name = "bw_m6_idle_lp" } },
            decelSoundName = "bw_m6_decel",
            rpmMin = 800f,
            rpmMax = 6000f,
            rpmDecel = 500f
        });

        // All eight lamp renderers share this one material, with black emission. Resolve swaps it
        // on each renderer it handles for an instance of its own.
        LampMaterial = new Material("BW_F06_Lamp");
        LampMaterial.SetColor("_EmissionColor", Color.black);
        foreach (string name in new[] { "taillight_peredfari_L", "taillight_signal_L", "taillight_dxo_L", "taillightglass_L", "zadhod_L", "headlight_dxo_L", "headlight_dalniy_L", "headlight_pink_L" })
        {
            Lamps[name] = Part(name, mesh, LampMaterial);
        }
        LensMaterial = new Material("BW_F06_Taillight_Red_Lens");
        LensMaterial.SetColor("_EmissionColor", Color.black);
        // TrunkLid carries only the lens material. Resolve still instances that material on a
        // renderer TierFor does not place, provided the material name starts with the lens prefix.
        Lamps["TrunkLid"] = Part("TrunkLid", mesh, LensMaterial);
        // Glow sits under the signal lamp, so GetComponentsInChildren<Light> on that renderer
        // collects it. Flood is named ReverseFlood, the name Resolve looks for below the mesh.
        Glow = Child("Glow", Lamps["taillight_signal_L"].transform).gameObject.AddComponent<Light>();
        Flood = Child("ReverseFlood", Lamps["zadhod_L"].transform).gameObject.AddComponent<Light>();

        Transform seat = Child("Player", root.transform);
        Player = seat.gameObject.AddComponent<EntityPlayerLocal>();
        Player.emodel = new EModel { headTransform = Child("Head", seat) };
        Player.emodel.headTransform.localPosition = new Vector3(-0.36f, -0.49f, 0.08f);
        Player.playerCamera = Child("Camera", seat).gameObject.AddComponent<Camera>();
        Player.vp_FPCamera = new vp_FPCamera();
        // Sets the entity's attachedPlayer, so GetAttachedPlayerLocal returns this player until
        // Detach.
        Player.Attach(Entity);
    }

    /// <summary>
    /// SetParent with false keeps the local pose, so each new child starts at its parent's origin
    /// with no rotation.
    /// </summary>
    private static Transform Child(string name, Transform parent)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    private static Renderer Part(string name, Transform parent, Material material)
    {
        Renderer renderer = Child(name, parent).gameObject.AddComponent<Renderer>();
        renderer.sharedMaterials = new[] { material };
        return renderer;
    }
}
