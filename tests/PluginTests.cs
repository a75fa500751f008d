/*
 * Tests a plugin that patches FVRFireArm.PlayAudioEvent with a Harmony prefix and loads WAV clips
 * from an audio folder beside its assembly. The tests check patch ownership, which events on which
 * firearm get the plugin's clips, and that the firearm gets its own copy of the clip set, renewed
 * when the set is replaced and destroyed with the firearm. They also check WAV parsing and that a
 * bad or missing file makes loading throw with nothing patched. WithWav swaps one file for a test
 * and restores it afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using FistVR;
using HarmonyLib;
using StormDragon.Example;
using UnityEngine;
using Xunit;
using static FistVR.FirearmAudioEventType;

namespace StormDragon.Tests
{
public class PluginTests : WorldTest
{
    static readonly MethodInfo Play = AccessTools.Method(typeof(FVRFireArm), "PlayAudioEvent");

    /// <summary>Runs the test with the plugin's file replaced by these bytes (none: missing), then puts the file back.</summary>
    static void WithWav(string name, byte[] bytes, Action test)
    {
        // The original bytes are read before any change, so the finally block can restore a file
        // even when the test deleted it.
        var path = Path.Combine(Path.GetDirectoryName(typeof(StormMagazineAudio).Assembly.Location), "audio", name); var kept = File.ReadAllBytes(path);
        try { if (bytes == null) File.Delete(path); else File.WriteAllBytes(path, bytes); test(); }
        finally { File.WriteAllBytes(path, kept); }
    }
    /// <summary>A 22050 Hz 16-bit WAV with an odd-length LIST chunk and its pad byte before the data.</summary>
    static byte[] Wav(short channels, params short[] samples)
    {
        var s = new MemoryStream(); var w = new BinaryWriter(s);
        // Writes a PCM fmt chunk with 22050 Hz, a byte rate of 44100 × channels (22050 × 2 bytes ×
        // channels) and a block align of 2 × channels; the RIFF size is left 0.
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(22050); w.Write(44100 * channels); w.Write((short)(2 * channels)); w.Write((short)16);
        // LIST declares 5 bytes but 6 follow, the sixth being the pad byte that keeps chunks at
        // even offsets; a parser that ignores it misreads the data header.
        w.Write("LIST"u8); w.Write(5); w.Write(new byte[6]); w.Write("data"u8); w.Write(samples.Length * 2); foreach (var x in samples) w.Write(x);
        return s.ToArray();
    }

    [Fact]
    public void PluginLoadPatchesPlayAudioEvent()
    {
        World.LoadPlugin();
        // Exactly one prefix may exist, and it must belong to PluginGuid.
        Assert.Equal(PluginGuid, Assert.Single(Harmony.GetPatchInfo(Play).Prefixes).owner);
    }

    [Fact]
    public void StormDragonMagazineEventsPlayThePluginsClipsOnItsOwnCopy()
    {
        World.LoadPlugin(); var gun = World.Spawn<StormShotgun>("StormDragon", Vector3.zero); var shared = gun.AudioClipSet;
        gun.PlayAudioEvent(MagazineIn); gun.PlayAudioEvent(MagazineOut); gun.PlayAudioEvent(BreachOpen); World.Spawn<ClosedBoltWeapon>("Saiga12k", Vector3.zero).PlayAudioEvent(MagazineIn);
        // Only the StormDragon's magazine events are redirected; its BreachOpen and the Saiga12k's
        // MagazineIn keep their own clips. The substring skips log lines written before the first
        // StormDragon play.
        Assert.Equal("StormDragon(Clone) plays MagazineIn: StormClientMagazineIn\nStormDragon(Clone) plays MagazineOut: StormClientMagazineOut\nStormDragon(Clone) plays BreachOpen: StormDragonBreachOpen\nSaiga12k(Clone) plays MagazineIn: SaigaMagazineIn\n", Log.ToString().Substring(Log.ToString().IndexOf("StormDragon(")));
        // The gun now holds a copy, while the shared set it started with keeps its original clip.
        Assert.NotSame(shared, gun.AudioClipSet); Assert.Equal("StormDragonMagazineIn", shared.MagazineIn.Clips[0].name);
    }

    [Fact]
    public void MalformedOrMissingWavThrowsAndNothingIsPatched()
    {
        // A two-channel file must make loading throw IOException and a missing file
        // FileNotFoundException; either way no patch owned by PluginGuid may be left.
        WithWav("StormClientMagazineOut.wav", Wav(2, 0, 0), () => Assert.Throws<IOException>(() => World.LoadPlugin()));
        WithWav("StormClientMagazineIn.wav", null, () => Assert.Throws<FileNotFoundException>(() => World.LoadPlugin()));
        Assert.False(Harmony.HasAnyPatches(PluginGuid));
    }

    [Fact]
    public void OddChunkIsSkippedWithItsPadByteAndSamplesScaleBy32768() => WithWav("StormClientMagazineIn.wav", Wav(1, -32768, 16384, 0), () =>
    {
        World.LoadPlugin(); var gun = World.Spawn<StormShotgun>("StormDragon", Vector3.zero); gun.PlayAudioEvent(MagazineIn);
        var data = new float[3]; gun.AudioClipSet.MagazineIn.Clips[0].GetData(data, 0);
        // Samples are divided by 32768: -32768 gives -1, 16384 gives 0.5, 0 gives 0.
        Assert.Equal(new[] { -1f, .5f, 0f }, data);
    });

    [Fact]
    public void ReplacedAudioSetIsCopiedAfreshAndTheCopyDiesWithTheFirearm()
    {
        World.LoadPlugin(); var gun = World.Spawn<StormShotgun>("StormDragon", Vector3.zero); var replacement = IM.OD["Saiga12k"].Prefab.GetComponent<FVRFireArm>().AudioClipSet;
        // The first play makes a copy; after the Saiga12k prefab's set is assigned, the next play
        // must copy that set again rather than editing it.
        gun.PlayAudioEvent(MagazineIn); var stale = gun.AudioClipSet; gun.AudioClipSet = replacement; gun.PlayAudioEvent(MagazineIn); var copy = gun.AudioClipSet;
        // Comparing with == uses Unity's destroyed-object equality, so the stale copy must already
        // be destroyed while the replacement keeps its own clip.
        Assert.True(stale == null); Assert.NotSame(replacement, copy); Assert.Equal("SaigaMagazineIn", replacement.MagazineIn.Clips[0].name); Assert.Equal("StormClientMagazineIn", copy.MagazineIn.Clips[0].name);
        UnityEngine.Object.Destroy(gun.gameObject);
        Assert.True(copy == null);
    }
}
}
