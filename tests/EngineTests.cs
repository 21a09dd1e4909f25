/*
 * Drives an M6 test car's engine one 0.02 s update at a time and checks which sounds it plays and
 * how its rpm moves. Frame sets the throttle and brake flags and returns the running count of
 * played clips, so each assertion checks a total kept since the car was built. Rpm sets speed,
 * brake and a starting rpm, and returns the rpm after one update. The tests share process-wide mod
 * state through the "mods" collection, so the shutdown test must restart the mod before it ends.
 */
using Xunit;

[Collection("mods")]
public sealed class EngineTests
{
    private static int Frame(M6 car, bool accel, bool brake)
    {
        car.Vehicle.CurrentIsAccel = accel;
        car.Vehicle.CurrentIsBreak = brake;
        car.Engine.Update(0.02f);
        // The count is never reset, so a repeated value means that frame played nothing.
        return car.Engine.soundsPlayed.Count;
    }

    [Fact]
    public void DecelSoundPlaysOnceOnThrottleReleaseAndOnceOnABrakePressOffThrottle()
    {
        M6 car = new M6();
        Assert.Equal(0, Frame(car, true, false));
        // Braking while still on the throttle plays nothing.
        Assert.Equal(0, Frame(car, true, true));
        // Letting go of the throttle plays the first decel clip, and holding off plays no more.
        Assert.Equal(1, Frame(car, false, false));
        Assert.Equal(1, Frame(car, false, false));
        // A brake press while off the throttle adds one more clip, and holding the brake adds
        // none.
        Assert.Equal(2, Frame(car, false, true));
        Assert.Equal(2, Frame(car, false, true));
        Assert.All(car.Engine.soundsPlayed, clip => Assert.Equal("bw_m6_decel", clip));

        M6 unmarked = new M6();
        // With the first sound range renamed, the same release and brake sequence plays no clip at
        // all.
        unmarked.Engine.gears[0].soundRanges[0].name = "idle_lp";
        Frame(unmarked, true, false);
        Frame(unmarked, false, false);
        Assert.Equal(0, Frame(unmarked, false, true));
    }

    private static float Rpm(M6 car, float speed, bool brake, float rpm)
    {
        car.Vehicle.CurrentForwardVelocity = speed;
        car.Vehicle.CurrentIsBreak = brake;
        car.Engine.rpm = rpm;
        car.Engine.Update(0.02f);
        return car.Engine.rpm;
    }

    [Fact]
    public void OffThrottleRpmIsPulledToTheSpeedFloorUntilShutdown()
    {
        // Top speed 40, rpmMin 800, rpmMax 6000, rpmDecel 500: at 20 m/s the floor is 2672
        // coasting and 1892 braking, then 500 * 0.02 comes off.
        M6 car = new M6();
        // 2700 is pulled to the 2672 floor, then 10 comes off, giving 2662; with the brake on,
        // 1950 goes to 1892 and then 1882.
        Assert.Equal(2662f, Rpm(car, 20f, false, 2700f), 1);
        Assert.Equal(1882f, Rpm(car, 20f, true, 1950f), 1);
        // At most 180 toward the floor per 0.02 s frame.
        Assert.Equal(2810f, Rpm(car, 20f, false, 3000f), 1);
        // Under 2 m/s the decel rate doubles.
        Assert.Equal(2800f, Rpm(car, 1f, false, 3000f), 1);

        SelriToM6EngineAudioDynamics.Shutdown();
        try
        {
            // With the mod shut down, the update leaves rpm at 3000.
            Assert.Equal(3000f, Rpm(car, 20f, false, 3000f));
        }
        finally
        {
            // Restarting in finally keeps the mod running for later tests in the shared
            // collection, even if the assertion fails.
            SelriToM6EngineAudioDynamics.Init(new Mod());
        }
    }
}
