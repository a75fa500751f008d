/*
 * Checks the launcher, cylinder and six-round state through the example world. Each test builds a
 * world through the WorldTest base, steps frames, and asserts on state, log text, colliders and
 * audio. Times are reached by stepping 1/60 s frames, so thresholds are checked just below and
 * above their stated values, such as 0.2 s against 0.22 s.
 */
using FistVR;
using StormDragon.Example;
using UnityEngine;
using Xunit;

namespace StormDragon.Tests
{
public class LauncherTests : WorldTest
{
    [Fact]
    public void GrenadeResourcesComeFromTheCatalog()
    {
        Ready(); var mgl = IM.OD["MGLGrenadeLauncher"].Prefab.GetComponent<FVRFireArm>();
        Assert.Same(IM.OD["M203Picatinny"].Prefab, StormResources.M203Prefab); Assert.Same(mgl.AudioClipSet, StormResources.GrenadeAudio); Assert.Same(mgl.RecoilProfile, StormResources.GrenadeRecoil);
    }

    [Fact]
    public void MissingGrenadeResourcesAreLoggedAndNothingIsSet()
    {
        IM.OD.Remove("MGLGrenadeLauncher"); Ready(); Engine.Step(600);
        // With the MGL entry gone, even 600 frames (10 s) must leave the launcher and cylinder
        // unready and M203Prefab null. The failure must also be logged by its key.
        Assert.Contains("STORM_NATIVE_GRENADE_RESOURCES_MISSING", Log.ToString()); Assert.Null(StormResources.M203Prefab); Assert.False(Launcher.Ready || Cylinder.Ready);
    }

    [Fact]
    public void LauncherPutsAHiddenCollisionFreeM203OnItsMount()
    {
        Ready(); var m203 = Assert.Single(Launcher.Mount.AttachmentsList);
        Assert.Same(m203.GetComponent<M203>(), Launcher.Backend); Assert.Same(StormResources.GrenadeAudio, Launcher.Backend.AudioClipSet); Assert.Same(StormResources.GrenadeRecoil, Launcher.Backend.RecoilProfile); Assert.Same(Launcher.Muzzle, Launcher.Backend.MuzzlePos);
        Assert.All(m203.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled)); Assert.All(m203.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        Assert.Contains("STORM_SIX_LAUNCHER_READY", Log.ToString());
    }

    [Fact]
    public void AnM203AlreadyOnTheMountIsReused()
    {
        // The M203 is attached before the launcher has had two frames to set itself up, so a
        // single entry in AttachmentsList shows no second launcher was added.
        Spawn(); var m203 = World.Spawn<AttachableFirearmPhysicalObject>("M203Picatinny", Vector3.zero); m203.AttachToMount(Launcher.Mount, false); Engine.Step(2);
        Assert.Same(m203, Assert.Single(Launcher.Mount.AttachmentsList)); Assert.Same(m203.GetComponent<M203>(), Launcher.Backend);
    }

    [Fact]
    public void CylinderStartLoadsSixNativeChambersFromItsState()
    {
        // The state is edited before the two frames in which Start runs. Slot 1 is marked empty
        // with class -1 and slot 2 spent, so chamber 1 must be empty and only chamber 2 spent.
        // Chamber 0 gets HE40mm, the default Build set for 40mm rounds.
        Spawn(); Cylinder.State.classes[1] = -1; Cylinder.State.spent[2] = true; Engine.Step(2);
        Assert.True(Cylinder.Ready); Assert.Equal(FireArmRoundClass.HE40mm, Cylinder.Chambers[0].GetRound().RoundClass);
        for (var i = 0; i < 6; i++)
        {
            var chamber = Cylinder.Chambers[i]; Assert.Same(Cylinder.ChamberSlots[i], chamber.transform.parent); Assert.Equal(i != 1, chamber.IsFull); Assert.Equal(i == 2, chamber.IsSpent);
            Assert.False(chamber.ProxyRound.gameObject.activeSelf); Assert.All(chamber.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        }
    }

    [Fact]
    public void AHeldCylinderSeatsAndGrabbingItPullsItOut()
    {
        Ready(); Seat(); var (mine, gun, body) = (Cylinder.GetComponent<Collider>(), Gun.GetComponent<Collider>(), Cylinder.GetComponent<Rigidbody>());
        Assert.Same(Cylinder, Launcher.Cylinder); Assert.False(Cylinder.IsHeld); Assert.Null(Hand.CurrentInteractable); Assert.Same(Launcher.Socket, Cylinder.transform.parent); Assert.True(body.isKinematic);
        Assert.True(Physics.GetIgnoreCollision(mine, gun)); Assert.All(Cylinder.Chambers, c => Assert.Same(Gun, c.Firearm)); Assert.Contains("plays BreachClose: MGLBreachClose", Log.ToString());
        Hand.Grab(Cylinder); Hand.transform.position = Vector3.zero; Engine.Step();
        Assert.Null(Launcher.Cylinder); Assert.Null(Cylinder.Launcher); Assert.False(body.isKinematic); Assert.Contains("plays BreachOpen: MGLBreachOpen", Log.ToString());
        // Right after the pull, collisions between cylinder and gun are still ignored. They are
        // restored only once 0.2 s have passed.
        Assert.True(Physics.GetIgnoreCollision(mine, gun)); Seconds(.2f); Assert.False(Physics.GetIgnoreCollision(mine, gun));
    }

    [Fact]
    public void CollisionsStayIgnoredWhenThePulledCylinderIsSeatedAgainWithin02s()
    {
        // The 0.3 s wait passes the 0.2 s window the previous test sees collisions restored in.
        // Collisions still being ignored here shows that reseating within that window kept them
        // ignored.
        Ready(); Seat(); Hand.Grab(Cylinder); Engine.Step(); Seconds(.3f);
        Assert.Same(Cylinder, Launcher.Cylinder); Assert.True(Physics.GetIgnoreCollision(Cylinder.GetComponent<Collider>(), Gun.GetComponent<Collider>()));
    }

    [Fact]
    public void AFarMisalignedOrLooseCylinderDoesNotSeat()
    {
        Ready(); var socket = Launcher.Socket; Hand.Grab(Cylinder);
        // An offset of .046 along the socket's up axis, a 27° tilt about x, and an aligned
        // cylinder that nobody holds must each fail to seat.
        Hand.transform.position = socket.position + socket.up * .046f; Engine.Step(); Assert.Null(Launcher.Cylinder);
        Hand.transform.position = socket.position; Hand.transform.rotation = Quaternion.Euler(27, 0, 0); Engine.Step(); Assert.Null(Launcher.Cylinder);
        Hand.Release(); Cylinder.transform.rotation = socket.rotation; Engine.Step(); Assert.Null(Launcher.Cylinder);
    }

    [Fact]
    public void PullingTheGripTriggerFiresTheCurrentChamberAndTurnsTheRotor()
    {
        Ready(); Seat(); Hand.Grab(Grip); Pull();
        Assert.True(Cylinder.Chambers[0].IsSpent); Assert.Equal(1, Cylinder.State.index); Assert.True(Cylinder.Busy); Assert.Contains("plays Shots_Main: MGLShots_Main", Log.ToString()); Assert.Contains("plays TriggerReset: MGLTriggerReset", Log.ToString());
        // One shot advances index from 0 to 1 and turns the rotor. After 0.12 s the turn is done
        // and Angle is 60, which is 360 / 6.
        Seconds(.12f); Assert.False(Cylinder.Busy); Assert.Equal(60f, Cylinder.Angle);
    }

    [Fact]
    public void OneShotPerPullAndNoneWhenGrabbedWithTheTriggerPulled()
    {
        Ready(); Seat(); Hand.Trigger = 1; Engine.Step(); Hand.Grab(Grip); Seconds(.5f);
        // The trigger was already pulled when the grip was grabbed, and easing it to 0.5 does not
        // rearm it. Only a release to 0 lets the next pull fire.
        Hand.Trigger = .5f; Engine.Step(); Pull(); Assert.Equal(0, Cylinder.State.index);
        Hand.Trigger = 0; Engine.Step(); Pull(); Assert.Equal(1, Cylinder.State.index);
        Seconds(.5f); Hand.Trigger = .5f; Engine.Step(); Pull(); Assert.Equal(1, Cylinder.State.index);
    }

    [Fact]
    public void NoShotWithin022sOfTheLastOrWhileTheRotorTurns()
    {
        // After 0.2 s the rotor has stopped but TryFire still fails, because 0.2 s is under the
        // 0.22 s gap. After 0.25 s in all, an Angle of 90 lies between slots and blocks firing
        // until SnapRotation.
        Ready(); Seat(); Assert.True(Launcher.TryFire()); Seconds(.2f); Assert.False(Cylinder.Busy); Assert.False(Launcher.TryFire());
        Seconds(.05f); Cylinder.Angle = 90; Assert.False(Launcher.TryFire()); Cylinder.SnapRotation(); Assert.True(Launcher.TryFire());
    }

    [Fact]
    public void TheSixthShotWrapsToTheFirstAndEmptyOrSpentChambersDoNotFire()
    {
        Ready(); Seat();
        for (var shot = 0; shot < 6; shot++) { Assert.True(Launcher.TryFire()); Seconds(.25f); }
        // Six shots at 0.25 s apart turn 6 × 60 = 360°, so index and Angle wrap to 0 and the first
        // chamber is now spent.
        Assert.Equal(0, Cylinder.State.index); Assert.Equal(0f, Cylinder.Angle); Assert.False(Launcher.TryFire());
        // Class -1 at index 0 marks the current chamber empty, so no shot fires. The value 70 is
        // FireArmRoundClass.HE40mm.
        Cylinder.ImportState("{\"index\":0,\"classes\":[-1,70,70,70,70,70],\"spent\":[false,false,false,false,false,false]}"); Assert.False(Launcher.TryFire());
    }

    [Fact]
    public void DestroyingTheLauncherOrASeatedCylinderUndoesWhatItDid()
    {
        Ready(); Seat(); var (mine, gun, m203) = (Cylinder.GetComponent<Collider>(), Gun.GetComponent<Collider>(), Launcher.Backend);
        Object.Destroy(Cylinder.gameObject); Assert.Null(Launcher.Cylinder); Assert.False(Physics.GetIgnoreCollision(mine, gun));
        // The launcher removes its M203 from the mount and destroys it. The test checks this with
        // == null, because a destroyed Object compares equal to null in the stub.
        Object.Destroy(Launcher); Assert.Empty(Launcher.Mount.AttachmentsList); Assert.True(m203 == null);
    }

    [Fact]
    public void SixRoundStateFiresOnlyLiveRoundsAndWraps()
    {
        var state = new SixRoundState { index = 5 }; state.classes[1] = -1; state.spent[2] = true;
        // From index 5, with slot 1 empty and slot 2 spent, Remaining is 6 − 2 = 4. A shot marks
        // slot 5 spent, wraps index to 0 and leaves 3.
        Assert.Equal(4, state.Remaining); Assert.True(state.AdvanceAfterShot()); Assert.Equal(0, state.index); Assert.True(state.spent[5]); Assert.Equal(3, state.Remaining);
        // An empty slot makes AdvanceAfterShot return false and leaves the index unchanged. A
        // spent slot, or an index of 6 past the last slot, gives CanFire false.
        state.index = 1; Assert.False(state.AdvanceAfterShot()); Assert.Equal(1, state.index); state.index = 2; Assert.False(state.CanFire); state.index = 6; Assert.False(state.CanFire);
    }
}
}
