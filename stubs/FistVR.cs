// Stand-in for the game's assembly (namespace FistVR): only the types and members the mod, the example and the tests
// call, doing the game's part plainly. Sounds are "played" by writing them to the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
public enum FireArmRoundType { a12gauge, a40mmGrenade }
public enum FireArmRoundClass { Buckshot = 1, HE40mm = 70 }
/// <summary>Each value names the field of FVRFirearmAudioSet that holds its sound.</summary>
public enum FirearmAudioEventType { MagazineIn, MagazineOut, BreachOpen, BreachClose, TriggerReset, Shots_Main }

[Serializable] public class AudioEvent { public List<AudioClip> Clips = new List<AudioClip>(); public Vector2 VolumeRange, PitchRange, ClipLengthRange; }

public class FVRFirearmAudioSet : ScriptableObject
{
    public AudioEvent BoltSlideBackHeld, BoltSlideForwardHeld, HandleBack, HandleForward, FireSelector, MagazineIn, MagazineOut, MagazineInsertRound, MagazineEjectRound, BreachOpen, BreachClose, TriggerReset, Shots_Main;
    internal void Play(Component source, FirearmAudioEventType type) { var e = (AudioEvent)GetType().GetField(type.ToString()).GetValue(this); Debug.Log(source.gameObject.name + " plays " + type + ": " + (e == null ? "nothing" : string.Join(", ", e.Clips.Select(c => c.name)))); }
}

public class FVRFireArmRecoilProfile : ScriptableObject { }

/// <summary>A catalog entry; Prefab stands for the item's asset that the game loads from its bundle.</summary>
public class FVRObject : ScriptableObject
{
    public string ItemID; public GameObject Prefab; public List<FVRObject> CompatibleMagazines = new List<FVRObject>();
    /// <summary>
    /// Completes at once, with Prefab as its Result, so a coroutine that yields on it resumes
    /// without waiting; the game instead loads the asset from its bundle and completes the callback
    /// later.
    /// </summary>
    public AnvilCallback<GameObject> GetGameObjectAsync() => new AnvilCallback<GameObject> { Result = Prefab, IsCompleted = true };
}

public class AnvilCallback<T> : CustomYieldInstruction { public T Result; public bool IsCompleted; public override bool keepWaiting => !IsCompleted; }

public static class IM { public static Dictionary<string, FVRObject> OD = new Dictionary<string, FVRObject>(); }

public static class AM
{
    public static Dictionary<FireArmRoundType, FireArmRoundClass> DefaultRoundClasses = new Dictionary<FireArmRoundType, FireArmRoundClass>();
    public static FireArmRoundClass GetDefaultRoundClass(FireArmRoundType type) => DefaultRoundClasses[type];
}

public struct HandInput { public float TriggerFloat; public bool TriggerDown; }

/// <summary>The player's hand: Trigger is how far the trigger is pulled; TriggerDown is the frame it passes 0.7.</summary>
public class FVRViveHand : MonoBehaviour
{
    public HandInput Input; public float Trigger; public FVRInteractiveObject CurrentInteractable;
    public void Grab(FVRInteractiveObject o) { CurrentInteractable = o; o.BeginInteraction(this); }
    public void Release() { var o = CurrentInteractable; CurrentInteractable = null; o.EndInteraction(this); }
    void Update()
    {
        Input.TriggerDown = Trigger >= .7f && Input.TriggerFloat < .7f; Input.TriggerFloat = Trigger;
        if (CurrentInteractable) CurrentInteractable.UpdateInteraction(this);
    }
}

public class FVRInteractiveObject : MonoBehaviour
{
    FVRViveHand m_hand;
    public bool IsHeld => m_hand;
    void Update() => FVRUpdate();
    public virtual void FVRUpdate() { }
    public virtual void BeginInteraction(FVRViveHand hand) => m_hand = hand;
    public virtual void UpdateInteraction(FVRViveHand hand) { }
    public virtual void EndInteraction(FVRViveHand hand) => m_hand = null;
    public void ForceBreakInteraction() { if (!m_hand) return; m_hand.CurrentInteractable = null; EndInteraction(m_hand); }
}

public class FVRPhysicalObject : FVRInteractiveObject
{
    public FVRObject ObjectWrapper;
    public virtual void Start() { }
    public virtual void OnDestroy() { }
    public virtual Dictionary<string, string> GetFlagDic() => new Dictionary<string, string>();
    public virtual void ConfigureFromFlagDic(Dictionary<string, string> f) { }
    /// <summary>A held object follows the hand.</summary>
    public override void UpdateInteraction(FVRViveHand hand) { transform.position = hand.transform.position; transform.rotation = hand.transform.rotation; }
}

public class FVRFireArm : FVRPhysicalObject
{
    public FVRFirearmAudioSet AudioClipSet; public FVRFireArmRecoilProfile RecoilProfile;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayAudioEvent(FirearmAudioEventType eType, float pitchmod = 1f) => AudioClipSet.Play(this, eType);
}

public class ClosedBoltWeapon : FVRFireArm { }

public class FVRFireArmRound { public FireArmRoundClass RoundClass; }

public class FVRFireArmChamber : MonoBehaviour
{
    public FireArmRoundType RoundType; public bool IsManuallyChamberable, IsManuallyExtractable, IsAccessible, SuppressProxyVisibility, IsSpent;
    public FVRFirearmAudioSet OverrideAudioSet; public FVRFireArm Firearm; public Transform ProxyRound;
    FVRFireArmRound m_round;
    public bool IsFull => m_round != null;
    public FVRFireArmRound GetRound() => m_round;
    public void SetRound(FireArmRoundClass rclass, Vector3 pos, Quaternion rot) => SetRound(new FVRFireArmRound { RoundClass = rclass }, false);
    public void SetRound(FVRFireArmRound round, bool animate) { m_round = round; IsSpent = false; UpdateProxyDisplay(); }
    public void UpdateProxyDisplay() { if (ProxyRound) ProxyRound.gameObject.SetActive(IsFull && !SuppressProxyVisibility); }
}

/// <summary>The under-barrel launcher: Fire spends its Chamber's round and plays the shot.</summary>
public class M203 : MonoBehaviour
{
    public FVRFireArmChamber Chamber; public FVRFireArm OverrideFA; public FVRFirearmAudioSet AudioClipSet; public FVRFireArmRecoilProfile RecoilProfile; public Transform MuzzlePos, CurrentMuzzle;
    public void PlayAudioEvent(FirearmAudioEventType eType, float pitchmod = 1f) => AudioClipSet.Play(this, eType);
    public void Fire(bool firedFromInterface)
    {
        if (!Chamber || !Chamber.IsFull || Chamber.IsSpent) return;
        // Only marks the round spent, refreshes the proxy and logs the shot, whereas the game's
        // launcher also sends out a projectile from its muzzle.
        Chamber.IsSpent = true; Chamber.UpdateProxyDisplay(); PlayAudioEvent(FirearmAudioEventType.Shots_Main);
    }
}

public class FVRFireArmAttachmentMount : MonoBehaviour { public List<FVRFireArmAttachment> AttachmentsList = new List<FVRFireArmAttachment>(); }

public class FVRFireArmAttachment : FVRPhysicalObject
{
    public FVRFireArmAttachmentMount curMount;
    public void AttachToMount(FVRFireArmAttachmentMount mount, bool playSound) { curMount = mount; mount.AttachmentsList.Add(this); transform.SetParent(mount.transform, true); }
    public override void OnDestroy() { if (curMount) curMount.AttachmentsList.Remove(this); }
}

public class AttachableFirearmPhysicalObject : FVRFireArmAttachment { }

[Serializable] public class FVRMagazineLoadingPattern { public FireArmRoundClass[] Classes; }

public class FVRFireArmMagazine : FVRPhysicalObject
{
    public FireArmRoundType RoundType; public int m_capacity, m_numRounds; public FVRMagazineLoadingPattern DefaultLoadingPattern; public FireArmRoundClass[] LoadedRounds;
    public virtual void Awake() { LoadedRounds = DefaultLoadingPattern.Classes.Take(m_capacity).ToArray(); m_numRounds = LoadedRounds.Length; }
}
}
