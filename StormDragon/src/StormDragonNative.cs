/*
 * Saves and restores a mounted cylinder's state through the firearm's flag dictionary, loads
 * shared grenade-launcher assets once, and keeps a reflex window aimed at a convergence point.
 * GetFlagDic writes the key that ConfigureFromFlagDic reads back.
 */
namespace StormDragon
{
    using System.Collections;
    using System.Collections.Generic;
    using FistVR;
    using UnityEngine;

    public class StormShotgun : ClosedBoltWeapon
    {
        public override Dictionary<string, string> GetFlagDic()
        {
            // Falls back to an empty dictionary when the base returns null, so the cylinder entry
            // can still be added.
            var flags = base.GetFlagDic() ?? new Dictionary<string, string>();
            var launcher = GetComponent<StormLauncher>();
            if (launcher != null && launcher.Cylinder != null) flags["StormMountedCylinder"] = launcher.Cylinder.ExportState();
            return flags;
        }

        public override void ConfigureFromFlagDic(Dictionary<string, string> flags)
        {
            base.ConfigureFromFlagDic(flags);
            string state;
            var launcher = GetComponent<StormLauncher>();
            // The state string is only handed to the launcher here; applying it is left to the
            // launcher.
            if (launcher != null && flags.TryGetValue("StormMountedCylinder", out state)) launcher.RestoreState = state;
        }
    }

    public static class StormResources
    {
        public static GameObject M203Prefab;
        public static FVRFirearmAudioSet GrenadeAudio;
        public static FVRFireArmRecoilProfile GrenadeRecoil;

        public static IEnumerator Load()
        {
            // After a failed run these stay unset, so calling Load again retries.
            if (M203Prefab && GrenadeAudio) yield break;
            FVRObject launcherEntry = null;
            FVRObject mglEntry = null;
            // Polls once per frame and gives up after 600 frames if either entry is still absent.
            for (var attempt = 0; attempt < 600; attempt++)
            {
                if (IM.OD != null && IM.OD.TryGetValue("M203Picatinny", out launcherEntry) && IM.OD.TryGetValue("MGLGrenadeLauncher", out mglEntry)) break;
                yield return null;
            }
            if (launcherEntry == null || mglEntry == null)
            {
                Debug.LogError("STORM_NATIVE_GRENADE_RESOURCES_MISSING");
                yield break;
            }
            var launcherTask = launcherEntry.GetGameObjectAsync();
            yield return launcherTask;
            var mglTask = mglEntry.GetGameObjectAsync();
            yield return mglTask;
            // Both loads must succeed before any static field is assigned.
            if (launcherTask.Result == null || mglTask.Result == null) yield break;
            M203Prefab = launcherTask.Result;
            var mgl = mglTask.Result.GetComponent<FVRFireArm>();
            GrenadeAudio = mgl.AudioClipSet;
            GrenadeRecoil = mgl.RecoilProfile;
        }
    }

    public class StormReflex : MonoBehaviour
    {
        public Transform Muzzle, Window;
        public float ConvergenceDistance = 25f;
        MaterialPropertyBlock properties;

        public void UpdateAim()
        {
            if (Muzzle == null || Window == null) return;
            // With the default 25, the aim point lies 25 units along the muzzle's forward axis.
            var zero = Muzzle.position + Muzzle.forward * ConvergenceDistance;
            Window.rotation = Quaternion.LookRotation(zero - Window.position, transform.up);
            properties ??= new MaterialPropertyBlock();
            // This distance differs from ConvergenceDistance when the window is offset from the
            // muzzle.
            properties.SetFloat("_ZeroDistance", Vector3.Distance(zero, Window.position));
            Window.GetComponent<Renderer>().SetPropertyBlock(properties);
        }

        void LateUpdate() => UpdateAim();
    }
}
