/*
 * Replaces the magazine insert and removal sounds of firearms whose item ID is "StormDragon". On
 * load, two mono 16-bit 22050 Hz PCM WAV files in the plugin's audio folder are decoded into audio
 * events, and a Harmony prefix is attached to the firearm's audio method. Before a matching
 * magazine event plays, the prefix has a binding component point the firearm at its own copy of
 * the audio set holding those events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace StormDragon
{
    [BepInPlugin("localtest.stormdragon.magazineaudio", "Storm Dragon Magazine Audio", "0.1.3")]
    public sealed class StormMagazineAudio : BaseUnityPlugin
    {
        private static AudioEvent insertion;
        private static AudioEvent removal;

        private void Awake()
        {
            var dir = Path.Combine(Path.GetDirectoryName(Info.Location), "audio");
            insertion = Read(Path.Combine(dir, "StormClientMagazineIn.wav"));
            removal = Read(Path.Combine(dir, "StormClientMagazineOut.wav"));
            var play = AccessTools.Method(typeof(FVRFireArm), "PlayAudioEvent", new[] { typeof(FirearmAudioEventType), typeof(float) });
            var before = typeof(StormMagazineAudio).GetMethod("BeforeEvent", BindingFlags.NonPublic | BindingFlags.Static);
            var patch = new Harmony(Info.Metadata.GUID);
            // Only a prefix is registered and it returns nothing, so the game's method still runs
            // and plays from the set just updated.
            patch.Patch(play, new HarmonyMethod(before), null, null, null, null);
        }

        /// <summary>
        /// Harmony fills __instance with the firearm and __0 with the first argument, the event
        /// type.
        /// </summary>
        private static void BeforeEvent(FVRFireArm __instance, FirearmAudioEventType __0)
        {
            if (__0 != FirearmAudioEventType.MagazineIn && __0 != FirearmAudioEventType.MagazineOut) return;
            if (__instance.ObjectWrapper == null || __instance.ObjectWrapper.ItemID != "StormDragon") return;
            var binding = __instance.GetComponent<StormMagazineAudioBinding>();
            if (binding == null) binding = __instance.gameObject.AddComponent<StormMagazineAudioBinding>();
            // Bind runs on every matching event, so the custom events are reapplied even if the
            // firearm's set was replaced since.
            binding.Bind(__instance, insertion, removal);
        }

        private static AudioEvent Read(string path)
        {
            byte[] data = null;
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new IOException(path);
                reader.ReadUInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new IOException(path);
                // The RIFF size field is ignored; chunks are walked until fewer than eight header
                // bytes remain.
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    var id = new string(reader.ReadChars(4));
                    var chunk = reader.ReadInt32();
                    var next = reader.BaseStream.Position + chunk;
                    if (chunk < 0 || next > reader.BaseStream.Length) throw new IOException(path);
                    if (id == "fmt ")
                    {
                        // Requires format 1, one channel and 22050 Hz; a chunk shorter than 16
                        // bytes throws before any field is read.
                        if (chunk < 16 || reader.ReadUInt16() != 1 || reader.ReadUInt16() != 1 || reader.ReadInt32() != 22050)
                            throw new IOException(path);
                        reader.ReadUInt32(); reader.ReadUInt16();
                        if (reader.ReadUInt16() != 16) throw new IOException(path);
                    }
                    if (id == "data") data = reader.ReadBytes(chunk);
                    // Chunks are padded to even length, so a 9-byte chunk advances 10 bytes.
                    reader.BaseStream.Position = next + (chunk & 1);
                }
            }
            if (data == null || data.Length % 2 != 0) throw new IOException(path);
            var samples = new float[data.Length / 2];
            // Little-endian signed samples scale into [-1, 1): -32768 gives -1, 16384 gives 0.5.
            for (var index = 0; index < samples.Length; index++) samples[index] = BitConverter.ToInt16(data, index * 2) / 32768f;
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length, 1, 22050, false);
            clip.SetData(samples, 0);
            // Keeps the clip from being freed when Unity unloads unused assets.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return new AudioEvent { Clips = new List<AudioClip> { clip }, VolumeRange = Vector2.one, PitchRange = Vector2.one, ClipLengthRange = Vector2.one };
        }
    }

    public sealed class StormMagazineAudioBinding : MonoBehaviour
    {
        /// <summary>
        /// Clone owned by this component, destroyed when replaced or when the component is
        /// destroyed.
        /// </summary>
        private FVRFirearmAudioSet profile;

        public void Bind(FVRFireArm firearm, AudioEvent insertion, AudioEvent removal)
        {
            // A clone is made on first use or when the firearm's set is no longer this clone, so
            // the shared original asset is never edited.
            if (profile == null || firearm.AudioClipSet != profile)
            {
                if (profile != null) Destroy(profile);
                profile = Instantiate(firearm.AudioClipSet);
                firearm.AudioClipSet = profile;
            }
            profile.MagazineIn = insertion;
            profile.MagazineOut = removal;
        }

        private void OnDestroy()
        {
            if (profile != null) Destroy(profile);
        }
    }
}
