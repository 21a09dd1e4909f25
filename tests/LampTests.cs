/*
 * Checks the lamp emissions and light components that an M6 gets from entity updates as its
 * headlight, brake and reverse state change. Emission reads _EmissionColor from the shared
 * material of the named lamp renderer. AssertTails compares the five tail parts with a multiple of
 * Red, picked by level. The second test updates a vehicle without lamp parts and then checks that
 * the mod still lights the next car.
 */
using UnityEngine;
using Xunit;

[Collection("mods")]
public sealed class LampTests
{
    private static readonly Color Red = new Color(1f, 0.075f, 0.03f);
    private static readonly Color White = new Color(1f, 0.96f, 0.88f);

    private static Color Emission(M6 car, string lamp)
    {
        return car.Lamps[lamp].sharedMaterial.GetColor("_EmissionColor");
    }

    // Each tail lamp with its running and brake levels.
    private static void AssertTails(M6 car, int level)
    {
        // Level indexes each two-value array, with 0 for running and 1 for braking; for example,
        // the signal lamp goes from Red times 2.6 to Red times 4.6.
        Assert.Equal(Red * new[] { 0.95f, 1.9f }[level], Emission(car, "taillight_peredfari_L"));
        Assert.Equal(Red * new[] { 2.6f, 4.6f }[level], Emission(car, "taillight_signal_L"));
        Assert.Equal(Red * new[] { 0.9f, 1.8f }[level], Emission(car, "taillight_dxo_L"));
        Assert.Equal(Red * new[] { 0.25f, 0.55f }[level], Emission(car, "taillightglass_L"));
        Assert.Equal(Red * new[] { 0.25f, 0.55f }[level], Emission(car, "TrunkLid"));
    }

    [Fact]
    public void LampsFollowHeadlightsBrakeAndReverse()
    {
        M6 car = new M6();
        car.Entity.IsHeadlightOn = true;
        car.Entity.Update();
        AssertTails(car, 0);
        // This headlight part gets its own colour, not a multiple of White.
        Assert.Equal(new Color(0.58f, 1.12f, 1.8f), Emission(car, "headlight_dxo_L"));
        Assert.Equal(White * 2.2f, Emission(car, "headlight_dalniy_L"));
        Assert.Equal(White * 0.22f, Emission(car, "headlight_pink_L"));
        // Headlights alone turn Glow on at intensity 1, and braking raises it to 2.2, while Flood
        // stays off.
        Assert.True(car.Glow.enabled);
        Assert.Equal(1f, car.Glow.intensity);
        Assert.False(car.Flood.enabled);

        car.Vehicle.CurrentIsBreak = true;
        car.Entity.Update();
        AssertTails(car, 1);
        Assert.Equal(2.2f, car.Glow.intensity);

        car.Vehicle.CurrentIsBreak = false;
        // A negative forward input with the car at rest lights zadhod_L at White times 2.4 and
        // turns on Flood at 1.8.
        car.Entity.movementInput.moveForward = -1f;
        car.Entity.Update();
        Assert.Equal(White * 2.4f, Emission(car, "zadhod_L"));
        Assert.True(car.Flood.enabled);
        Assert.Equal(1.8f, car.Flood.intensity);

        // Still rolling forward at 5 m/s with reverse held: no reverse lamp.
        car.Entity.vehicleRB.velocity = new Vector3(5f, 0f, 0f);
        car.Entity.Update();
        // Forward motion switches the reverse lamp and Flood off, even though reverse input is
        // still held.
        Assert.Equal(White * 0f, Emission(car, "zadhod_L"));
        Assert.False(car.Flood.enabled);

        // After all these updates, the shared lamp and lens materials still have black emission.
        Assert.Equal(Color.black, car.LampMaterial.GetColor("_EmissionColor"));
        Assert.Equal(Color.black, car.LensMaterial.GetColor("_EmissionColor"));
    }

    [Fact]
    public void AVehicleWithoutLampPartsIsLeftAlone()
    {
        M6 car = new M6();
        // This vehicle has only a Mesh transform and none of the named lamp parts.
        EntityVehicle bare = new GameObject("vehicleBicycle").AddComponent<EntityVehicle>();
        // It takes the negated id of the test car.
        bare.entityId = -car.Entity.entityId;
        bare.vehicle = new Vehicle { entity = bare, meshTransform = new GameObject("Mesh").transform };
        bare.IsHeadlightOn = true;
        // If this update threw, the test would fail here.
        bare.Update();

        // The mod stays on for the next vehicle.
        car.Entity.IsHeadlightOn = true;
        car.Entity.Update();
        Assert.Equal(Red * 2.6f, Emission(car, "taillight_signal_L"));
    }
}
