using System;
using System.IO;
using FistVR;
using HarmonyLib;
using StormDragon.Example;
using UnityEngine;
using Xunit;

// The engine stand-in's world is global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StormDragon.Tests
{
/// <summary>Each test starts in a new example world with the log captured, and unpatches the plugin at its end.</summary>
public abstract class WorldTest : IDisposable
{
    protected const string PluginGuid = "localtest.stormdragon.magazineaudio";
    protected readonly StringWriter Log = new StringWriter();
    protected StormShotgun Gun; protected StormLauncher Launcher; protected StormCylinder Cylinder; protected FVRViveHand Hand;
    protected StormLauncherGrip Grip => Gun.GetComponentsInChildren<StormLauncherGrip>()[0];

    protected WorldTest() { Console.SetOut(Log); StormResources.M203Prefab = null; StormResources.GrenadeAudio = null; StormResources.GrenadeRecoil = null; World.Build(); }
    public void Dispose() => new Harmony(PluginGuid).UnpatchAll(PluginGuid);

    protected static void Seconds(float s) => Engine.Step((int)Math.Ceiling(s * 60));
    protected void Spawn()
    {
        Gun = World.Spawn<StormShotgun>("StormDragon", Vector3.zero); Launcher = Gun.GetComponent<StormLauncher>();
        Cylinder = World.Spawn<StormCylinder>("StormDragonCylinder6", new Vector3(.5f, 0, 0)); Hand = new GameObject("Hand").AddComponent<FVRViveHand>();
    }
    protected void Ready() { Spawn(); Engine.Step(2); }
    /// <summary>Takes the cylinder in hand and brings it onto the socket.</summary>
    protected void Seat() { Hand.Grab(Cylinder); Hand.transform.position = Launcher.Socket.position; Hand.transform.rotation = Launcher.Socket.rotation; Engine.Step(); }
    protected void Pull() { Hand.Trigger = 1; Engine.Step(); }
}
}
