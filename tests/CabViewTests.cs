/*
 * Checks the M6 cab view through the host calls. At scale 0.31 the offset, driving position, near
 * clip and body visibility switch to the cab. At 0.32, and on another vehicle class, they stay
 * stock. Leaving the seat or losing the first-person camera restores them. The steering wheel
 * lands on its column joint in place.
 */
using UnityEngine;
using Xunit;

/// <summary>
/// Tests in one xUnit collection run one at a time, which matters because cameraDistScale is static
/// and shared.
/// </summary>
[Collection("mods")]
public sealed class CabViewTests
{
    // The stock camera offset at this scale, the stock near clip and the body shown.
    private static void AssertStockView(M6 car, float scale)
    {
        EntityVehicle.cameraDistScale = scale;
        Near.Equal(new Vector3(0f, 2f, -6f) * scale, car.Entity.GetCameraOffset());
        Assert.Equal(0.3f, car.Player.playerCamera.nearClipPlane);
        Assert.True(car.Player.emodel.visible);
    }

    [Fact]
    public void ScrollingFullyInMovesTheViewIntoTheCabAndScrollingOutRestoresIt()
    {
        M6 car = new M6();
        Vector3 head = car.Player.emodel.GetHeadTransform().position;

        EntityVehicle.cameraDistScale = 0.31f;
        // The stock offset at 0.31 would be (0, 0.62, -1.86), so this value shows the cab view
        // took over.
        Near.Equal(new Vector3(0f, 0f, 0.02f), car.Entity.GetCameraOffset());
        // The M6 faces world +x, so the eye is 0.1 ahead along x and 0.04 below the head.
        Near.Equal(new Vector3(head.x + 0.1f, head.y - 0.04f, head.z), car.Player.vp_FPCamera.DrivingPosition);
        Assert.Equal(0.12f, car.Player.playerCamera.nearClipPlane);
        Assert.False(car.Player.emodel.visible);

        // At 0.32 the stock (0, 0.64, -1.92) returns, so the switch lies between 0.31 and 0.32.
        AssertStockView(car, 0.32f);
    }

    [Fact]
    public void AVehicleOfAnotherClassKeepsTheStockView()
    {
        EntityClass.list[2] = new EntityClass { entityClassName = "vehicleMotorcycle" };
        M6 car = new M6();
        // The class is set after construction, since the constructor re-registers only class 1.
        car.Entity.entityClass = 2;
        AssertStockView(car, 0.2f);
    }

    [Fact]
    public void LeavingFromTheCabViewRestoresNearClipAndBody()
    {
        M6 car = new M6();
        EntityVehicle.cameraDistScale = 0.2f;
        car.Entity.GetCameraOffset();
        car.Player.Detach();
        Assert.Null(car.Entity.GetAttachedPlayerLocal());
        Assert.Equal(0.3f, car.Player.playerCamera.nearClipPlane);
        Assert.True(car.Player.emodel.visible);

        // Losing the first-person camera without Detach restores the player the cab view hid.
        M6 other = new M6();
        other.Entity.GetCameraOffset();
        Assert.False(other.Player.emodel.visible);
        other.Player.vp_FPCamera = null;
        other.Entity.GetCameraOffset();
        Assert.Equal(0.3f, other.Player.playerCamera.nearClipPlane);
        Assert.True(other.Player.emodel.visible);
    }

    [Fact]
    public void TheSteeringWheelGoesOnItsColumnJointWhereItStood()
    {
        M6 car = new M6();
        Transform joint = car.Steering.GetTransform();
        Vector3 wheelAt = car.Wheel.position;

        car.Steering.InitPrefabConnections();
        Assert.Same(joint, car.Wheel.parent);
        Near.Equal(new Vector3(-0.36f, 0.4f, 0.45f), joint.localPosition);
        // 20 degrees about x tilts the column's forward axis down.
        Near.Equal(new Vector3(0f, -0.342f, 0.940f), joint.localRotation * Vector3.forward);
        Near.Equal(wheelAt, car.Wheel.position);

        M6 plain = new M6();
        // Without the wheel name, the wheel stays under the mesh and the joint stays at the
        // origin.
        plain.Steering.properties.Remove("bwWheelMesh");
        Transform mesh = plain.Wheel.parent;
        plain.Steering.InitPrefabConnections();
        Assert.Same(mesh, plain.Wheel.parent);
        Near.Equal(new Vector3(0f, 0f, 0f), plain.Steering.GetTransform().localPosition);
    }
}
