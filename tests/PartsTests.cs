/*
 * Runs spawned weapon parts through a simulated world and checks their behaviour frame by frame.
 * The shotgun borrows magazines and handling audio from a donor, or logs once a frame limit passes
 * without one. The magazine keeps its shell stack visible while any round remains. The reflex
 * window aims at its convergence point. The six-round cylinder and the shotgun that seats it save
 * and restore their state through flag dictionaries, rejecting bad input without change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using StormDragon.Example;
using UnityEngine;
using Xunit;

namespace StormDragon.Tests
{
public class PartsTests : WorldTest
{
    [Fact]
    public void DonorLendsItsMagazinesOnceAndItsHandlingAudio()
    {
        // One step after spawning is needed before the donor's magazine list and HandleBack clip
        // are expected on the shotgun.
        Ready(); World.Spawn<StormShotgun>("StormDragon", Vector3.up); Engine.Step(); var donor = IM.OD["Saiga12k"];
        Assert.Equal(donor.CompatibleMagazines, IM.OD["StormDragon"].CompatibleMagazines); Assert.Same(donor.Prefab.GetComponent<FVRFireArm>().AudioClipSet.HandleBack, Gun.AudioClipSet.HandleBack);
        Assert.Contains("STORM_HANDLING_AUDIO_READY", Log.ToString());
    }

    [Fact]
    public void NoDonorWithin300FramesIsLogged()
    {
        // Stepping 299 frames and then 2 more brackets the 300-frame limit: the message must be
        // absent just before the limit and present just after it.
        IM.OD.Remove("Saiga12k"); Spawn(); Engine.Step(299); Assert.DoesNotContain("FAL_AUDIO_DONOR_UNAVAILABLE", Log.ToString());
        Engine.Step(2); Assert.Contains("FAL_AUDIO_DONOR_UNAVAILABLE", Log.ToString());
    }

    [Fact]
    public void MagazineSpawnsFullOfDefaultRoundsAndShowsItsShellsWhileAnyRemain()
    {
        // A fresh magazine must hold eight Buckshot rounds with no loading by the test.
        var magazine = World.Spawn<StormMagazine>("StormDragonMagazine", Vector3.zero); Assert.Equal(Enumerable.Repeat(FireArmRoundClass.Buckshot, 8), magazine.LoadedRounds);
        // Each round count change is followed by a step so the magazine can update the shell
        // stack's visibility: hidden at 0, shown again at 1.
        magazine.m_numRounds = 0; Engine.Step(); Assert.False(magazine.SourceShellStack.activeSelf);
        magazine.m_numRounds = 1; Engine.Step(); Assert.True(magazine.SourceShellStack.activeSelf);
    }

    [Fact]
    public void ReflexWindowFacesTheConvergencePointAndGetsItsDistance()
    {
        // A 30 degree yaw makes the facing check below depend on the gun's rotation rather than on
        // world axes.
        Ready(); Gun.transform.rotation = Quaternion.Euler(0, 30, 0); Engine.Step(); var window = Gun.GetComponentsInChildren<StormReflex>()[0].Window; var block = new MaterialPropertyBlock();
        window.GetComponent<Renderer>().GetPropertyBlock(block); Assert.Equal(25.6f, block.GetFloat("_ZeroDistance"), 3);
        // A dot product of 1 to five decimals means the window's forward is parallel to the
        // gun-rotated direction toward (0, -0.06, 25.6), the same 25.6 given as the zero distance.
        Assert.Equal(1f, Vector3.Dot(window.forward, Gun.transform.rotation * new Vector3(0, -.06f, 25.6f).normalized), 5);
    }

    /// <summary>
    /// Builds saved cylinder JSON, e.g. State(2, 3, 1) gives index 2, chamber 3's class set to -1
    /// (read back as not full) and chamber 1 marked spent.
    /// </summary>
    static string State(int index, int empty, int spent) { var s = new SixRoundState { index = index }; s.classes[empty] = -1; s.spent[spent] = true; return JsonUtility.ToJson(s); }

    [Fact]
    public void LooseCylinderStateSurvivesSaveAndRestoreBeforeAndAfterReady()
    {
        // Configuring before any step covers a restore that arrives before the cylinder is ready;
        // the saved text must read back unchanged at once.
        Spawn(); var saved = State(2, 3, 1); Cylinder.ConfigureFromFlagDic(new Dictionary<string, string> { ["StormSix"] = saved }); Assert.Equal(saved, Cylinder.GetFlagDic()["StormSix"]);
        // After two steps the pending state is applied; index 2 is expected at 120 degrees, in
        // line with 60 degrees per index.
        Engine.Step(2); Assert.False(Cylinder.Chambers[3].IsFull); Assert.True(Cylinder.Chambers[1].IsSpent); Assert.Equal(120f, Cylinder.Angle); Assert.Equal(saved, Cylinder.GetFlagDic()["StormSix"]);
        // The second cylinder is stepped first, so this restore covers the already-ready case.
        var restored = World.Spawn<StormCylinder>("StormDragonCylinder6", Vector3.zero); Engine.Step(2); restored.ConfigureFromFlagDic(Cylinder.GetFlagDic());
        Assert.Equal(saved, restored.GetFlagDic()["StormSix"]); Assert.Equal(120f, restored.Angle); Assert.False(restored.Chambers[3].IsFull); Assert.True(restored.Chambers[1].IsSpent);
    }

    /// <summary>
    /// Cases: JSON null, a classes array of five entries instead of six, a single-entry spent
    /// array, and index 6, just past the last chamber 5.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("{\"classes\":[70,70,70,70,70]}")]
    [InlineData("{\"spent\":[false]}")]
    [InlineData("{\"index\":6}")]
    public void InvalidCylinderStatesThrowAndLeaveStateAsItWas(string invalid)
    {
        Spawn(); var state = Cylinder.State;
        // Assert.Same requires the very same State object afterwards, so validation must finish
        // before anything is assigned.
        Assert.ThrowsAny<Exception>(() => Cylinder.ConfigureFromFlagDic(new Dictionary<string, string> { ["StormSix"] = invalid })); Assert.Same(state, Cylinder.State);
    }

    [Fact]
    public void ShotgunSavesItsSeatedCylinderAndARestoredOneSeatsItAgain()
    {
        // Firing once advances the seated cylinder to index 1 and spends chamber 0; a tenth of a
        // second lets the restored gun spawn and seat its cylinder.
        Ready(); Seat(); Launcher.TryFire(); var restored = World.Spawn<StormShotgun>("StormDragon", Vector3.up); restored.ConfigureFromFlagDic(Gun.GetFlagDic()); Seconds(.1f);
        var cylinder = restored.GetComponent<StormLauncher>().Cylinder; Assert.Equal("StormDragonCylinder6(Clone)", cylinder.gameObject.name); Assert.Equal(1, cylinder.State.index); Assert.True(cylinder.Chambers[0].IsSpent);
    }

    [Fact]
    public void ShotgunSavedWithoutACylinderRestoresWithNone()
    {
        // With nothing seated, the restored launcher must still become Ready but hold no cylinder.
        Ready(); var restored = World.Spawn<StormShotgun>("StormDragon", Vector3.up); restored.ConfigureFromFlagDic(Gun.GetFlagDic()); Seconds(.1f);
        Assert.True(restored.GetComponent<StormLauncher>().Ready); Assert.Null(restored.GetComponent<StormLauncher>().Cylinder);
    }
}
}
