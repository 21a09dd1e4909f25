/*
 * Loads the mods first so their hooks are in place, then builds one M6. It steps through
 * steering-wheel setup, camera zoom, engine sound, paint, steering, lamps and leaving the car,
 * calling the host methods directly. The local functions at the end read the car's state into each
 * printed result.
 */
using System;
using System.Globalization;
using UnityEngine;

// Plays the host game for the five mods: loads them, builds one M6 and drives a short scripted
// run through each job by calling the host methods the mods hook, then prints what each did.
Host.LoadMods();
M6 car = new M6();

car.Steering.InitPrefabConnections();
Show("steering wheel", car.Wheel.name + " under " + car.Wheel.parent.name + ", joint at " + car.Wheel.parent.localPosition.ToString("F2") + ", wheel at " + car.Wheel.position.ToString("F2"));

EntityVehicle.cameraDistScale = 1f;
Show("camera scrolled out", "offset " + car.Entity.GetCameraOffset().ToString("F2"));
EntityVehicle.cameraDistScale = 0.3f;
Show("camera scrolled in", "offset " + car.Entity.GetCameraOffset().ToString("F2") + ", driving position " + car.Player.vp_FPCamera.DrivingPosition.ToString("F3") + ", " + Cab());
EntityVehicle.cameraDistScale = 1f;
// The cab state changes only when the offset is asked for, so this discarded call takes the view
// back out before Cab() reports.
car.Entity.GetCameraOffset();
Show("camera scrolled out", Cab());

car.Vehicle.CurrentForwardVelocity = 20f;
car.Engine.rpm = 3000f;
car.Vehicle.CurrentIsAccel = true;
// One update runs with the throttle held and the next with it released, so the second sees the
// release at 20 of 40 m/s and 3000 rpm.
car.Engine.Update(0.02f);
car.Vehicle.CurrentIsAccel = false;
car.Engine.Update(0.02f);
Show("throttle released at 20 of 40 m/s", Engine());
car.Vehicle.CurrentIsBreak = true;
car.Engine.Update(0.02f);
Show("brake pressed", Engine());
car.Vehicle.CurrentIsBreak = false;

car.Vehicle.itemValue.Properties["BwPaintKit"] = "Frozen Black";
car.Vehicle.itemValue.Properties["BwPaintMetallic"] = "0.9";
car.Vehicle.itemValue.Properties["BwPaintGloss"] = "0.35";
car.Vehicle.itemValue.Properties["BwCaliperColor"] = "0.9,0.1,0.05";
car.Vehicle.SetColors();
Show("paint kit in", Paint());
car.Vehicle.itemValue.Properties.Clear();
car.Vehicle.SetColors();
Show("paint kit out", Paint());

// A speed of 20 along +x feeds PhysicsFixedUpdate at full right input. The first step is measured
// alone, then 99 more follow.
car.Entity.vehicleRB.velocity = new Vector3(20f, 0f, 0f);
car.Entity.movementInput.moveStrafe = 1f;
car.Entity.PhysicsFixedUpdate();
float firstStep = car.Entity.wheelAngle;
for (int frame = 1; frame < 100; frame++)
{
    car.Entity.PhysicsFixedUpdate();
}
Show("full lock at 20 m/s", "wheel angle " + F(firstStep) + " deg after one step, " + F(car.Entity.wheelAngle) + " deg after 100");
car.Entity.vehicleRB.velocity = new Vector3(0f, 0f, 0f);

car.Entity.IsHeadlightOn = true;
car.Entity.Update();
Show("headlights on", Lamps());
car.Vehicle.CurrentIsBreak = true;
car.Entity.Update();
Show("brake", Lamps());
car.Vehicle.CurrentIsBreak = false;
// Negative forward input with the brake released is the reversing case.
car.Entity.movementInput.moveForward = -1f;
car.Entity.Update();
Show("reverse", Lamps());

// Enters the cab view and then leaves the seat, so the output shows whether near clip and body
// come back and the player is detached.
EntityVehicle.cameraDistScale = 0.3f;
car.Entity.GetCameraOffset();
car.Player.Detach();
Show("left the vehicle from the cab view", Cab() + ", attached player " + (car.Entity.GetAttachedPlayerLocal() == null ? "none" : "still there"));

void Show(string step, string result) => Console.WriteLine("== " + step + ": " + result);

// The invariant culture keeps the decimal point the same on any machine.
string F(float value) => value.ToString("F2", CultureInfo.InvariantCulture);

string Rgb(Color color) => "(" + F(color.r) + ", " + F(color.g) + ", " + F(color.b) + ")";

string Cab() => "near clip " + F(car.Player.playerCamera.nearClipPlane) + ", body " + (car.Player.emodel.visible ? "shown" : "hidden");

string Engine() => "played [" + string.Join(", ", car.Engine.soundsPlayed) + "], rpm " + F(car.Engine.rpm);

string Paint() => "metallic " + F(car.Paint.GetFloat("_Metallic")) + ", gloss " + F(car.Paint.GetFloat("_Glossiness")) + ", calipers " + Rgb(car.Calipers[0].sharedMaterial.color) + " and " + Rgb(car.Calipers[1].sharedMaterial.color);

string Emission(string lamp) => Rgb(car.Lamps[lamp].sharedMaterial.GetColor("_EmissionColor"));

string Lamps() => "tail bars " + Emission("taillight_signal_L") + ", DRL " + Emission("headlight_dxo_L") + ", projector " + Emission("headlight_dalniy_L") + ", reverse " + Emission("zadhod_L") + ", glow " + (car.Glow.enabled ? F(car.Glow.intensity) : "off") + ", flood " + (car.Flood.enabled ? F(car.Flood.intensity) : "off");
