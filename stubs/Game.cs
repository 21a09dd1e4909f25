// Stand-in for the host game, which can't be had here: only the classes and members that the five
// mods, their tests and the example call. The methods the mods hook keep the host's plain stock
// behaviour, and are kept out of line so that Harmony's patches on them hold; nothing is loaded
// from game data.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
}

public class VersionInformation
{
    public string LongString;
}

public static class Constants
{
    // The build the stand-in reports: the one the steering mod is proven on.
    public static readonly VersionInformation cVersionInformation = new VersionInformation { LongString = "V 3.2.0 (b10)" };
}

public class EntityClass
{
    // Entity classes by class id.
    public static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();
    public string entityClassName;
}

public class DynamicProperties : Dictionary<string, string>
{
}

public class ItemValue
{
    // The properties set on the item, such as those of the paint kit in a vehicle's dye slot.
    public readonly DynamicProperties Properties = new DynamicProperties();

    public string GetPropertyOverride(string _propertyName, string _fallback)
    {
        return Properties.TryGetValue(_propertyName, out string value) ? value : _fallback;
    }
}

public static class StringParsers
{
    // "x,y,z" in the invariant culture, read from _startIndex up to _endIndex, or to the end when
    // _endIndex is negative.
    public static Vector3 ParseVector3(string _input, int _startIndex, int _endIndex)
    {
        string[] parts = _input.Substring(_startIndex, (_endIndex < 0 ? _input.Length : _endIndex) - _startIndex).Split(',');
        return new Vector3(ParseFloat(parts[0]), ParseFloat(parts[1]), ParseFloat(parts[2]));
    }

    private static float ParseFloat(string text)
    {
        return float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}

public class Block
{
    public static Vector3 StringToVector3(string _input)
    {
        return StringParsers.ParseVector3(_input, 0, -1);
    }
}

public class MovementInput
{
    public float moveForward;
    public float moveStrafe;
}

public class EntityVehicle : MonoBehaviour
{
    // One 0.02 s physics step a PhysicsFixedUpdate call.
    private const float FixedStep = 0.02f;

    public static float cameraDistScale = 1f;
    public int entityId;
    public int entityClass;
    public Vehicle vehicle;
    public Rigidbody vehicleRB;
    public Transform ModelTransform;
    public MovementInput movementInput = new MovementInput();
    public bool IsHeadlightOn;
    // The wheels' steering angle in degrees.
    public float wheelAngle;
    internal EntityPlayerLocal attachedPlayer;

    public EntityPlayerLocal GetAttachedPlayerLocal()
    {
        return attachedPlayer;
    }

    // The stock third-person offset, growing with the camera distance scale.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraOffset()
    {
        return new Vector3(0f, 2f, -6f) * cameraDistScale;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    // Turns the wheels toward the steering input times SteerAngleMax, at SteerRate times the stock
    // speed scale 1 - (0.1 * speed)^2, clamped to [0.15, 1].
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysicsFixedUpdate()
    {
        float speed = vehicleRB != null ? vehicleRB.velocity.magnitude : vehicle.CurrentVelocity.magnitude;
        float scale = Mathf.Clamp(1f - Mathf.Pow(speed * 0.1f, 2f), 0.15f, 1f);
        float target = movementInput.moveStrafe * vehicle.SteerAngleMax;
        wheelAngle = Mathf.MoveTowards(wheelAngle, target, vehicle.SteerRate * scale * FixedStep);
    }
}

public class EntityPlayerLocal : MonoBehaviour
{
    public EModel emodel;
    public Camera playerCamera;
    public vp_FPCamera vp_FPCamera;
    private EntityVehicle attachedTo;

    // Seats the player, so the vehicle gives it as its attached local player.
    public void Attach(EntityVehicle vehicle)
    {
        attachedTo = vehicle;
        vehicle.attachedPlayer = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detach()
    {
        if (attachedTo != null)
        {
            attachedTo.attachedPlayer = null;
        }
        attachedTo = null;
    }
}

// The player's body model.
public class EModel
{
    public bool visible = true;
    public Transform headTransform;

    public Transform GetHeadTransform()
    {
        return headTransform;
    }

    public void SetVisible(bool _visible, bool _all)
    {
        visible = _visible;
    }
}

public class vp_FPCamera
{
    // Where the first-person camera sits while driving.
    public Vector3 DrivingPosition;
}

public class Vehicle
{
    public EntityVehicle entity;
    public string vehicleName;
    public DynamicProperties Properties = new DynamicProperties();
    public ItemValue itemValue = new ItemValue();
    public Material mainEmissiveMat;
    public Transform meshTransform;
    public float SteerRate { get; set; }
    public float SteerAngleMax { get; set; }
    public Vector3 CurrentVelocity;
    public float CurrentForwardVelocity;
    public float VelocityMaxForward;
    public bool CurrentIsAccel;
    public bool CurrentIsBreak;

    public Transform GetMeshTransform()
    {
        return meshTransform;
    }

    // The host applies its dye colours here; the stand-in has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetColors()
    {
    }
}

public class VPSteering
{
    public Vehicle vehicle;
    // The part's own transform, the steering column joint.
    public Transform transform;
    public readonly DynamicProperties properties = new DynamicProperties();

    public string GetProperty(string _key)
    {
        return properties.TryGetValue(_key, out string value) ? value : "";
    }

    public Transform GetTransform()
    {
        return transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitPrefabConnections()
    {
    }
}

public class VPEngine
{
    public class SoundRange
    {
        public string name;
    }

    public class Gear
    {
        public SoundRange[] soundRanges;
        public string decelSoundName;
        public float rpmMin;
        public float rpmMax;
        public float rpmDecel;
    }

    public Vehicle vehicle;
    public List<Gear> gears = new List<Gear>();
    public int gearIndex;
    public bool isRunning;
    public float rpm;
    public bool isDecelSoundPlayed;
    // The clips asked for, in order; the stand-in plays no sound.
    public readonly List<string> soundsPlayed = new List<string>();

    public void playAccelDecelSound(string _name)
    {
        soundsPlayed.Add(_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float _dt)
    {
    }
}
