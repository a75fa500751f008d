// Does the hosts' part, which cannot run here: the game's catalog with the vanilla items the mod asks for and the mod's
// own items laid out as its asset bundle would, BepInEx loading the plugin, and spawning items as the game does.
using System.Linq;
using System.Reflection;
using BepInEx;
using FistVR;
using UnityEngine;

namespace StormDragon.Example
{
/// <summary>
/// Builds a small world in the stub engine for the mod to run in. Build resets the engine and
/// registers each prefab in IM.OD under its id. Every prefab hangs under one inactive root, so none
/// of them wakes or updates. LoadPlugin adds the mod's StormMagazineAudio component, and Spawn
/// clones a registered prefab into the live scene. Build must run before Spawn, since Spawn reads
/// the prefabs Build registered. Each wrapper's Prefab points back at its own GameObject, and that
/// reference is what Spawn clones.
/// </summary>
public static class World
{
    /// <summary>A new world: the catalog with its prefabs under an inactive root, and the default round classes.</summary>
    public static void Build()
    {
        // The Reset comes first so objects and coroutines from an earlier build are dropped. The
        // root is deactivated before any child is added, so the Awake that AddComponent would send
        // is skipped for every prefab.
        Engine.Reset(); IM.OD.Clear(); var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
        // AM.GetDefaultRoundClass reads only this dictionary, so a round type left out here would
        // throw KeyNotFoundException. The tests expect the 40mm entry as the class loaded into a
        // fresh cylinder.
        AM.DefaultRoundClasses[FireArmRoundType.a12gauge] = FireArmRoundClass.Buckshot; AM.DefaultRoundClasses[FireArmRoundType.a40mmGrenade] = FireArmRoundClass.HE40mm;

        // The launcher tests look for these renderers and colliders on the M203 and expect them
        // all disabled.
        var m203 = Item<AttachableFirearmPhysicalObject>(prefabs, "M203Picatinny"); m203.gameObject.AddComponent<Renderer>(); m203.gameObject.AddComponent<Collider>();
        var chamber = Child(m203, "Chamber", Vector3.zero).AddComponent<FVRFireArmChamber>(); chamber.RoundType = FireArmRoundType.a40mmGrenade; chamber.gameObject.AddComponent<Collider>();
        chamber.ProxyRound = Child(chamber, "Proxy round", Vector3.zero).transform; chamber.ProxyRound.gameObject.AddComponent<Renderer>();
        m203.gameObject.AddComponent<M203>().Chamber = chamber;
        // The tests compare this launcher's AudioClipSet and RecoilProfile by reference with the
        // mod's grenade resources, so the MGL must keep these exact instances.
        var mgl = Item<FVRFireArm>(prefabs, "MGLGrenadeLauncher"); mgl.AudioClipSet = Sounds("MGL"); mgl.RecoilProfile = new FVRFireArmRecoilProfile { name = "MGL recoil" };
        var saiga = Item<ClosedBoltWeapon>(prefabs, "Saiga12k"); saiga.AudioClipSet = Sounds("Saiga");
        saiga.ObjectWrapper.CompatibleMagazines.AddRange(new[] { new FVRObject { ItemID = "MagazineSaiga10rnd" }, new FVRObject { ItemID = "MagazineSaiga20rnd" } });

        var gun = Item<StormShotgun>(prefabs, "StormDragon"); gun.AudioClipSet = Sounds("StormDragon"); gun.gameObject.AddComponent<Collider>().radius = .1f;
        var launcher = gun.gameObject.AddComponent<StormLauncher>(); launcher.Firearm = gun;
        launcher.Mount = Child(gun, "Mount", new Vector3(0, -.05f, .1f)).AddComponent<FVRFireArmAttachmentMount>();
        // The stub sends OnTriggerStay when the centre distance is at most the sum of the radii.
        // With the cylinder's .04 collider, that means within .14 of this socket.
        launcher.Socket = Child(gun, "Socket", new Vector3(0, -.08f, .2f)).transform; var trigger = launcher.Socket.gameObject.AddComponent<Collider>(); trigger.isTrigger = true; trigger.radius = .1f;
        launcher.Socket.gameObject.AddComponent<StormCylinderSocket>().Launcher = launcher;
        launcher.Muzzle = Child(gun, "Launcher muzzle", new Vector3(0, -.08f, .4f)).transform;
        Child(gun, "Grip", new Vector3(0, -.12f, .3f)).AddComponent<StormLauncherGrip>().Launcher = launcher;
        var reflex = Child(gun, "Reflex", new Vector3(0, .06f, 0)).AddComponent<StormReflex>(); reflex.Muzzle = Child(gun, "Muzzle", new Vector3(0, 0, .6f)).transform;
        reflex.Window = Child(reflex, "Window", Vector3.zero).transform; reflex.Window.gameObject.AddComponent<Renderer>();
        gun.gameObject.AddComponent<StormNativeAudio>().Firearm = gun;

        var cylinder = Item<StormCylinder>(prefabs, "StormDragonCylinder6"); cylinder.gameObject.AddComponent<Rigidbody>(); cylinder.gameObject.AddComponent<Collider>().radius = .04f;
        cylinder.Rotor = Child(cylinder, "Rotor", Vector3.zero).transform;
        // Slot i is (0, .03, 0) turned i × 60° about z, which spreads six slots evenly around the
        // rotor. For example, slot 1 sits near (-.026, .015, 0).
        cylinder.ChamberSlots = Enumerable.Range(0, 6).Select(i => Child(cylinder.Rotor, "Slot " + i, Quaternion.Euler(0, 0, i * 60) * new Vector3(0, .03f, 0)).transform).ToArray();
        var magazine = Item<StormMagazine>(prefabs, "StormDragonMagazine"); magazine.RoundType = FireArmRoundType.a12gauge; magazine.m_capacity = 8; magazine.SourceShellStack = Child(magazine, "Shell stack", Vector3.zero);
    }

    /// <summary>
    /// Writing to IM.OD by id replaces any entry already registered under the same id. The
    /// wrapper's Prefab is the item's own GameObject, which is what Spawn later clones.
    /// </summary>
    static T Item<T>(GameObject prefabs, string id) where T : FVRPhysicalObject
    {
        var item = Child(prefabs.transform, id, Vector3.zero).AddComponent<T>();
        IM.OD[id] = item.ObjectWrapper = new FVRObject { name = id, ItemID = id, Prefab = item.gameObject };
        return item;
    }
    /// <summary>
    /// The parent is set with worldPositionStays false before localPosition is assigned, so `at` is
    /// read in the parent's local frame.
    /// </summary>
    static GameObject Child(Component parent, string name, Vector3 at) { var g = new GameObject(name); g.transform.SetParent(parent.transform, false); g.transform.localPosition = at; return g; }
    /// <summary>An audio set with a clip of its own for every event.</summary>
    static FVRFirearmAudioSet Sounds(string owner)
    {
        var set = new FVRFirearmAudioSet { name = owner };
        // Reflection visits every public AudioEvent field and gives it a one-sample clip named
        // owner plus the field name. For example, "MGL" and "BreachClose" give "MGLBreachClose",
        // which the tests then look for in the log.
        foreach (var e in typeof(FVRFirearmAudioSet).GetFields()) if (e.FieldType == typeof(AudioEvent)) e.SetValue(set, new AudioEvent { Clips = { AudioClip.Create(owner + e.Name, 1, 1, 22050, false) } });
        return set;
    }

    public static StormMagazineAudio LoadPlugin()
    {
        // GetCustomAttribute returns null when the attribute is absent, so reading meta.Name would
        // then throw NullReferenceException.
        var meta = typeof(StormMagazineAudio).GetCustomAttribute<BepInPlugin>(); Debug.Log("Loading [" + meta.Name + " " + meta.Version + "]");
        // The new GameObject is active, so AddComponent sends Awake at once. Start follows on the
        // next Engine.Step.
        var plugin = new GameObject("BepInEx_Manager").AddComponent<StormMagazineAudio>(); Debug.Log("Loaded [" + meta.Name + "]");
        return plugin;
    }

    public static T Spawn<T>(string id, Vector3 at)
    {
        // The clone's root has no parent, so it is active even though its prefab sits under the
        // inactive root. It wakes as it is created.
        var item = Object.Instantiate(IM.OD[id].Prefab); item.transform.position = at;
        return item.GetComponent<T>();
    }
}

public static class Program
{
    public static void Main()
    {
        World.Build(); World.LoadPlugin();
        var gun = World.Spawn<StormShotgun>("StormDragon", Vector3.zero); var launcher = gun.GetComponent<StormLauncher>();
        var cylinder = World.Spawn<StormCylinder>("StormDragonCylinder6", new Vector3(.5f, 0, 0)); var magazine = World.Spawn<StormMagazine>("StormDragonMagazine", new Vector3(-.5f, 0, 0));
        // The loop runs at most 600 frames, which is 10 s at 1/60 s per frame. It stops early once
        // both the launcher and the cylinder report Ready.
        for (var frame = 0; frame < 600 && !(launcher.Ready && cylinder.Ready); frame++) Engine.Step();
        // As the game does when the magazine goes in and comes out.
        gun.PlayAudioEvent(FirearmAudioEventType.MagazineIn); gun.PlayAudioEvent(FirearmAudioEventType.MagazineOut);
    }
}
}
