/*
 * Checks that DaltaVan's rewrites change M6 steering: a car held at full lock and a set speed is
 * stepped through PhysicsFixedUpdate, and its wheel angle is compared with and without the
 * vehicle's properties; a second test runs init under another build string and expects no new
 * rewrite sites.
 */
using UnityEngine;
using Xunit;

[Collection("mods")]
public sealed class SteeringTests
{
    private static M6 AtFullLock(float speed)
    {
        M6 car = new M6();
        // Speed is this velocity's magnitude, and strafe 1 aims the wheels at SteerAngleMax.
        car.Entity.vehicleRB.velocity = new Vector3(speed, 0f, 0f);
        car.Entity.movementInput.moveStrafe = 1f;
        return car;
    }

    private static float AfterSteps(M6 car, int steps)
    {
        for (int step = 0; step < steps; step++)
        {
            car.Entity.PhysicsFixedUpdate();
        }
        return car.Entity.wheelAngle;
    }

    [Fact]
    public void SteeringAtSpeedTakesTheGovernedRateAndAngle()
    {
        Assert.True(DaltaVan.RateSitesRewritten > 0);
        Assert.True(DaltaVan.AngleSitesRewritten > 0);

        // SteerRate 50 and 40 degrees stock; at 20 m/s the floor 0.4 gives a net 0.4 * 50 per
        // second, and the angle is cut halfway from 40 to 10 degrees.
        M6 car = AtFullLock(20f);
        Assert.Equal(0.4f, AfterSteps(car, 1), 3);
        // Steps continue from the car's current angle, so this reads after 101 steps.
        Assert.Equal(25f, AfterSteps(car, 100), 3);

        // Without the properties the stock scale 0.15 and the full 40 degrees hold.
        M6 stock = AtFullLock(20f);
        stock.Vehicle.Properties.Clear();
        // Stock scale 1 - (0.1 * 20)^2 = -3 clamps to 0.15, so one step turns 0.15 * 50 * 0.02 =
        // 0.15 degrees.
        Assert.Equal(0.15f, AfterSteps(stock, 1), 3);
        Assert.Equal(40f, AfterSteps(stock, 300), 3);
    }

    [Fact]
    public void AnotherGameBuildIsNotPatched()
    {
        int rate = DaltaVan.RateSitesRewritten;
        int angle = DaltaVan.AngleSitesRewritten;
        Constants.cVersionInformation.LongString = "V 3.1.0 (b8)";
        try
        {
            new DaltaVan.ModApi().InitMod(new Mod());
        }
        finally
        {
            // Restored even on failure, since later tests share this static build string.
            Constants.cVersionInformation.LongString = "V 3.2.0 (b10)";
        }
        Assert.Equal(rate, DaltaVan.RateSitesRewritten);
        Assert.Equal(angle, DaltaVan.AngleSitesRewritten);
    }
}
