/*
 * Builds a six-shot 40mm grenade cylinder and launcher for a ClosedBoltWeapon. StormCylinder
 * clones six native chambers from the shared M203 prefab, keeps per-slot round class, spent flag
 * and current index in SixRoundState, and turns its rotor toward index × 60°. StormCylinderSocket
 * installs a held, aligned cylinder. StormLauncher hides an M203 attachment on the mount and fires
 * through it, pointing its chamber at the cylinder's current chamber. StormLauncherGrip calls
 * TryFire once per trigger pull. Cylinder state round-trips as JSON under the "StormSix" flag, and
 * StormNativeAudio borrows handling sounds and magazines from a donor item.
 */
using System.Collections.Generic;
using UnityEngine;
using FistVR;

namespace StormDragon
{
/// <summary>
/// JsonUtility-serialized cylinder state: classes holds each slot's round class as an int, where a
/// negative value means empty, and every slot starts at 70; index is the chamber lined up to fire.
/// </summary>
[System.Serializable]
public class SixRoundState
{
    public int index;
    public int[] classes = new int[] { 70, 70, 70, 70, 70, 70 };
    public bool[] spent = new bool[6];
    /// <summary>
    /// Also checks both array lengths and the index range, so a malformed imported state just
    /// refuses to fire instead of throwing.
    /// </summary>
    public bool CanFire { get { return classes != null && classes.Length == 6 && spent != null && spent.Length == 6 && index >= 0 && index < 6 && classes[index] >= 0 && !spent[index]; } }
    /// <summary>
    /// Marks the current slot spent and wraps the index, e.g. 5 becomes 0; the new slot is not
    /// checked, so firing stops when the index reaches an empty or spent slot.
    /// </summary>
    public bool AdvanceAfterShot()
    {
        if (!CanFire) return false;
        spent[index] = true;
        index = (index + 1) % 6;
        return true;
    }
    /// <summary>
    /// Reads six entries of each array unchecked, relying on the lengths that CanFire and
    /// ImportState enforce.
    /// </summary>
    public int Remaining { get { int n = 0; for (int i = 0; i < 6; i++) if (classes[i] >= 0 && !spent[i]) n++; return n; } }
}

public class StormCylinderSocket : MonoBehaviour
{
    public StormLauncher Launcher;
    /// <summary>
    /// Runs every physics step while a collider overlaps the trigger; installs only a held,
    /// unattached cylinder within 4.5 cm of the socket whose forward axis is within about 26° of
    /// the socket's (dot ≥ 0.9).
    /// </summary>
    void OnTriggerStay(Collider c)
    {
        Rigidbody rb = c.attachedRigidbody; StormCylinder cyl = rb == null ? null : rb.GetComponent<StormCylinder>();
        if (cyl == null || !cyl.IsHeld || cyl.Launcher != null) return;
        if (Vector3.Distance(cyl.transform.position, Launcher.Socket.position) > 0.045f || Vector3.Dot(cyl.transform.forward, Launcher.Socket.forward) < 0.90f) return;
        Launcher.InstallCylinder(cyl);
    }
}

public class StormCylinder : FVRPhysicalObject
{
    /// <summary>
    /// Angle is the rotor roll in degrees; chamber i sits at i × 60°.
    /// </summary>
    public Transform Rotor; public Transform[] ChamberSlots; public StormLauncher Launcher; public bool Ready; public float Angle;
    public FVRFireArmChamber[] Chambers = new FVRFireArmChamber[6]; public SixRoundState State = new SixRoundState();
    /// <summary>
    /// Collider pairs whose collisions were disabled on attach, kept so they can be re-enabled
    /// later.
    /// </summary>
    struct Pair { public Collider a, b; } readonly List<Pair> pairs = new List<Pair>();
    /// <summary>
    /// True while the rotor is still turning toward index × 60°; TryFire refuses to fire then.
    /// </summary>
    public bool Busy { get { return Mathf.Abs(Angle - State.index * 60f) > .05f; } }
    public override void Start() { base.Start(); StartCoroutine(Initialize()); }
    /// <summary>
    /// Clones the M203 prefab's chamber into each slot and disables the clone's colliders. After
    /// one frame, it loads rounds from State. Ready is set only when the prefab exists, so without
    /// it the launcher never accepts this cylinder.
    /// </summary>
    System.Collections.IEnumerator Initialize()
    {
        yield return StormResources.Load();
        if (StormResources.M203Prefab != null)
        {
            FVRFireArmChamber prefab = StormResources.M203Prefab.GetComponent<M203>().Chamber;
            for (int i = 0; i < 6; i++)
            {
                GameObject go = Instantiate(prefab.gameObject); go.name = "Native 40mm chamber " + i; go.transform.SetParent(ChamberSlots[i], false); go.transform.localPosition = Vector3.zero; go.transform.localRotation = Quaternion.identity;
                Chambers[i] = go.GetComponent<FVRFireArmChamber>(); Chambers[i].RoundType = FireArmRoundType.a40mmGrenade; Chambers[i].IsManuallyChamberable=false; Chambers[i].IsManuallyExtractable=false; Chambers[i].IsAccessible=false; Chambers[i].SuppressProxyVisibility=true; Chambers[i].OverrideAudioSet = StormResources.GrenadeAudio;
                Collider[] cs=go.GetComponentsInChildren<Collider>(true); for(int j=0;j<cs.Length;j++) cs[j].enabled=false;
            }
            yield return null;
            for (int i = 0; i < 6; i++) if (State.classes[i] >= 0)
            {
                FVRFireArmChamber ch = Chambers[i]; ch.SetRound((FireArmRoundClass)State.classes[i], ch.transform.position, ch.transform.rotation);
                if (State.spent[i]) { ch.IsSpent = true; ch.UpdateProxyDisplay(); }
            }
            Ready=true; SnapRotation(); FitProxies();
        }
    }
    /// <summary>
    /// Re-applied every update, so a proxy shown by a later SetRound or UpdateProxyDisplay is
    /// hidden again.
    /// </summary>
    public void FitProxies() { for(int i=0;i<Chambers.Length;i++){FVRFireArmChamber ch=Chambers[i]; if(ch!=null){ch.SuppressProxyVisibility=true; if(ch.ProxyRound!=null)ch.ProxyRound.gameObject.SetActive(false);}} }
    public override void FVRUpdate()
    {
        // DeltaAngle takes the short way, e.g. index 5→0 goes from 300° forward to 360°, where the
        // 0.05° snap sets Angle to exactly 0. At 500°/s, a 60° step takes 0.12 s, under the 0.22 s
        // fire cooldown.
        base.FVRUpdate(); if (Rotor == null) return; float target = State.index * 60f; float d = Mathf.DeltaAngle(Angle, target);
        Angle += Mathf.Clamp(d, -500*Time.deltaTime, 500*Time.deltaTime); if(Mathf.Abs(Mathf.DeltaAngle(Angle,target))<.05f) Angle=target; Rotor.localRotation = Quaternion.Euler(0f,0f,Angle); FitProxies();
    }
    public void SnapRotation() { Angle = State.index * 60f; if (Rotor != null) Rotor.localRotation = Quaternion.Euler(0f,0f,Angle); }
    public bool CommitShot() { if (!State.AdvanceAfterShot()) return false; return true; }
    /// <summary>
    /// Grabbing an installed cylinder first releases it from the launcher.
    /// </summary>
    public override void BeginInteraction(FVRViveHand hand) { if (Launcher != null) Launcher.ReleaseCylinder(this); base.BeginInteraction(hand); }
    /// <summary>
    /// Disables collisions between each non-trigger cylinder collider and each non-trigger firearm
    /// collider, skipping firearm colliders under this cylinder's own transform. It then parents
    /// the cylinder to the socket at zero offset as a kinematic body.
    /// </summary>
    public void AttachTo(StormLauncher owner)
    {
        ForceBreakInteraction(); Launcher=owner;
        Collider[] launcherCs=owner.Firearm.GetComponentsInChildren<Collider>(true); Collider[] mine=GetComponentsInChildren<Collider>(true);
        for(int i=0;i<mine.Length;i++) for(int j=0;j<launcherCs.Length;j++) { Collider a=mine[i],b=launcherCs[j]; if(a==null||b==null||a==b||a.isTrigger||b.isTrigger||b.transform.IsChildOf(transform)) continue; Physics.IgnoreCollision(a,b,true); pairs.Add(new Pair{a=a,b=b}); }
        Rigidbody rb=GetComponent<Rigidbody>(); rb.isKinematic=true; rb.useGravity=false;
        transform.SetParent(owner.Socket,false); transform.localPosition=Vector3.zero; transform.localRotation=Quaternion.identity; SnapRotation();
    }
    public void Detach()
    {
        // Keeps world pose on unparenting; collisions are restored after 0.2 s, and only if the
        // cylinder was not reattached meanwhile.
        Launcher=null; transform.SetParent(null,true); Rigidbody rb=GetComponent<Rigidbody>(); rb.isKinematic=false; rb.useGravity=true;
        StartCoroutine(RestoreContacts());
    }
    System.Collections.IEnumerator RestoreContacts(){ yield return new WaitForSeconds(.2f); if(Launcher==null) RestorePairs(); }
    void RestorePairs () { foreach(Pair p in pairs) if(p.a!=null&&p.b!=null) Physics.IgnoreCollision(p.a,p.b,false); pairs.Clear(); }
    /// <summary>
    /// Clears the launcher's reference so it doesn't keep pointing at a destroyed cylinder.
    /// </summary>
    public override void OnDestroy(){ RestorePairs(); if(Launcher!=null&&Launcher.Cylinder==this) Launcher.Cylinder=null; base.OnDestroy(); }
    /// <summary>
    /// When Ready, it refreshes classes and spent from the live chambers, where a chamber with no
    /// round becomes -1. The index is kept from State.
    /// </summary>
    public string ExportState()
    {
        if (Ready) for (int i = 0; i < 6; i++)
        {
            FVRFireArmChamber ch = Chambers[i]; if (ch == null) continue;
            State.classes[i] = ch.IsFull && ch.GetRound() != null ? (int)ch.GetRound().RoundClass : -1;
            State.spent[i] = ch.IsSpent;
        }
        return JsonUtility.ToJson(State);
    }
    /// <summary>
    /// Throws on a wrong shape or out-of-range index. If not yet Ready, Initialize later loads the
    /// chambers from this State.
    /// </summary>
    public void ImportState(string value)
    {
        SixRoundState s = JsonUtility.FromJson<SixRoundState>(value);
        if (s == null || s.classes == null || s.classes.Length != 6 || s.spent == null || s.spent.Length != 6 || s.index < 0 || s.index >= 6) throw new System.Exception("Invalid six-round cylinder state");
        State = s; SnapRotation();
        if (Ready) for (int i = 0; i < 6; i++)
        {
            // Each chamber is emptied first, so slots marked negative end up empty.
            FVRFireArmChamber ch = Chambers[i]; ch.SetRound(null, false);
            if (State.classes[i] >= 0) { ch.SetRound((FireArmRoundClass)State.classes[i], ch.transform.position, ch.transform.rotation); ch.IsSpent = State.spent[i]; ch.UpdateProxyDisplay(); }
        }
    }
    public override Dictionary<string, string> GetFlagDic()
    {
        // Adds the cylinder JSON to the base flags, so ConfigureFromFlagDic can restore it under
        // the same key.
        Dictionary<string, string> d = base.GetFlagDic() ?? new Dictionary<string, string>();
        d["StormSix"] = ExportState();
        return d;
    }
    public override void ConfigureFromFlagDic(Dictionary<string, string> flags)
    {
        base.ConfigureFromFlagDic(flags);
        string s;
        if (flags.TryGetValue("StormSix", out s)) ImportState(s);
    }
}

public class StormLauncher : MonoBehaviour
{
    /// <summary>
    /// Backend is the hidden M203 whose Fire does the actual launching.
    /// </summary>
    public ClosedBoltWeapon Firearm; public FVRFireArmAttachmentMount Mount; public Transform Socket, Muzzle; public StormCylinder Cylinder; public M203 Backend; public bool Ready;
    /// <summary>
    /// Starts at -10 so the first shot is never blocked by the 0.22 s cooldown.
    /// </summary>
    float lastFire=-10f;
    /// <summary>
    /// When non-empty at start time, a cylinder is spawned and loaded from this JSON.
    /// </summary>
    public string RestoreState;
    /// <summary>
    /// Reuses an M203Picatinny attachment already on the mount or spawns and attaches one. It
    /// rewires the attachment's firearm, audio and recoil, hides its renderers and colliders, and
    /// redirects its muzzle.
    /// </summary>
    System.Collections.IEnumerator Start()
    {
        yield return StormResources.Load();
        if (StormResources.M203Prefab != null)
        {
            AttachableFirearmPhysicalObject attachment=null;
            foreach(FVRFireArmAttachment candidate in Mount.AttachmentsList)
                if(candidate.ObjectWrapper!=null&&candidate.ObjectWrapper.ItemID=="M203Picatinny") { attachment=candidate as AttachableFirearmPhysicalObject; break; }
            if(attachment==null)
            {
                GameObject m203 = Instantiate(StormResources.M203Prefab);
                attachment=m203.GetComponent<AttachableFirearmPhysicalObject>(); attachment.gameObject.SetActive(true); attachment.transform.position=Mount.transform.position; attachment.transform.rotation=Mount.transform.rotation;
                attachment.AttachToMount(Mount,false);
            }
            Backend=attachment.GetComponent<M203>(); Backend.OverrideFA=Firearm; Backend.AudioClipSet=StormResources.GrenadeAudio; Backend.RecoilProfile=StormResources.GrenadeRecoil;
            Renderer[] r=attachment.GetComponentsInChildren<Renderer>(true); for(int i=0;i<r.Length;i++) r[i].enabled=false;
            Collider[] c=attachment.GetComponentsInChildren<Collider>(true); for(int i=0;i<c.Length;i++) c[i].enabled=false;
            Backend.MuzzlePos=Muzzle; Backend.CurrentMuzzle=Muzzle; Ready=true;
            if (!string.IsNullOrEmpty(RestoreState)) yield return RestoreCylinder();
            Debug.Log("STORM_SIX_LAUNCHER_READY: native 40mm HE and MGL audio");
        }
    }
    System.Collections.IEnumerator RestoreCylinder()
    {
        FVRObject o; int wait=0; if (IM.OD.TryGetValue("StormDragonCylinder6", out o))
        {
            AnvilCallback<GameObject> loading = o.GetGameObjectAsync(); yield return loading;
            // State is imported before the cylinder is Ready, so Initialize loads it. It waits up
            // to 600 frames, and a cylinder that can't be installed is destroyed.
            if (loading.Result != null) { StormCylinder c=Instantiate(loading.Result).GetComponent<StormCylinder>(); c.ImportState(RestoreState); while(wait<600 && !c.Ready){ wait++; yield return null;} if(!InstallCylinder(c)) Destroy(c.gameObject); RestoreState=null; }
        }
    }
    public bool InstallCylinder(StormCylinder pack)
    {
        if (!Ready || Cylinder!=null || pack==null || !pack.Ready || pack.Launcher!=null) return false;
        Cylinder=pack; pack.AttachTo(this);
        // Assigns the launcher's firearm to each chamber, the same assignment TryFire makes before
        // firing.
        for(int i=0;i<pack.Chambers.Length;i++) if(pack.Chambers[i]!=null)pack.Chambers[i].Firearm=Firearm;
        Backend.PlayAudioEvent(FirearmAudioEventType.BreachClose, 1f);
        return true;
    }
    public void ReleaseCylinder(StormCylinder pack){ if(Cylinder!=pack)return; Cylinder=null; pack.Detach(); if(Ready)Backend.PlayAudioEvent(FirearmAudioEventType.BreachOpen,1f); }
    public bool TryFire()
    {
        // Requires an installed, Ready, aligned cylinder with a loaded current slot and at least
        // 0.22 s since the last shot.
        if (!Ready || Cylinder == null || !Cylinder.Ready || Cylinder.Busy || !Cylinder.State.CanFire || Time.time-lastFire<.22f) return false;
        FVRFireArmChamber ch=Cylinder.Chambers[Cylinder.State.index]; if(ch==null||!ch.IsFull||ch.IsSpent) return false; ch.Firearm=Firearm; Backend.Chamber=ch;
        Backend.MuzzlePos=Muzzle; Backend.CurrentMuzzle=Muzzle;
        // Success is judged by the chamber turning spent. Only then does the index advance, which
        // starts the rotor turning and makes the cylinder Busy.
        Backend.Fire(true); if(!ch.IsSpent) return false;
        lastFire=Time.time; bool committed=Cylinder.CommitShot(); if(committed)Backend.PlayAudioEvent(FirearmAudioEventType.TriggerReset,1f); return committed;
    }
    void OnDestroy()
    {
        if(Mount==null)return;
        // Iterates a copy because destroying attachments can change the list; this also removes an
        // attachment that Start reused.
        foreach(FVRFireArmAttachment a in Mount.AttachmentsList.ToArray()) if(a!=null&&a.ObjectWrapper!=null&&a.ObjectWrapper.ItemID=="M203Picatinny") Destroy(a.gameObject);
    }
}

public class StormLauncherGrip : FVRInteractiveObject
{
    public StormLauncher Launcher;
    bool armed;
    /// <summary>
    /// Arms only if the trigger is already below 0.15 when grabbed, so grabbing with it squeezed
    /// doesn't fire.
    /// </summary>
    public override void BeginInteraction(FVRViveHand hand) { base.BeginInteraction(hand); armed=hand.Input.TriggerFloat<.15f; }
    /// <summary>
    /// Allows one shot per pull: the trigger must drop below 0.15 to re-arm, and the next
    /// TriggerDown then fires and disarms. Letting go of the grip disarms.
    /// </summary>
    public bool StepTrigger(bool held, bool released, bool down)
    {
        if (!held) { armed=false; return false; }
        if (released) armed=true;
        if (!down || !armed) return false;
        armed=false; return true;
    }
    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);
        if (StepTrigger(IsHeld, hand.Input.TriggerFloat < .15f, hand.Input.TriggerDown)) Launcher.TryFire();
    }
    public override void EndInteraction(FVRViveHand hand){ armed=false; base.EndInteraction(hand); }
}

public class StormMagazine : FVRFireArmMagazine
{
    public GameObject SourceShellStack;
    /// <summary>
    /// Shows the shell stack exactly when rounds remain, toggling only on change.
    /// </summary>
    public void SyncShells() { if(SourceShellStack!=null && SourceShellStack.activeSelf!=(m_numRounds>0))SourceShellStack.SetActive(m_numRounds>0); }
    public override void FVRUpdate() { base.FVRUpdate(); SyncShells(); }
    public override void Awake()
    {
        // Every capacity slot gets the round type's default class, set before base.Awake runs.
        FireArmRoundClass[] classes = new FireArmRoundClass[m_capacity];
        FireArmRoundClass defaultClass = AM.GetDefaultRoundClass(RoundType);
        for(int i=0;i<classes.Length;i++)classes[i]=defaultClass;
        DefaultLoadingPattern = new FVRMagazineLoadingPattern { Classes=classes };
        base.Awake();
    }
}

public class StormNativeAudio : MonoBehaviour
{
    public ClosedBoltWeapon Firearm;
    /// <summary>
    /// Copies nine handling and magazine clips; firing sounds in set are left unchanged.
    /// </summary>
    public static void ApplyHandling(FVRFirearmAudioSet set, FVRFirearmAudioSet donor)
    {
        set.BoltSlideBackHeld = donor.BoltSlideBackHeld; set.BoltSlideForwardHeld = donor.BoltSlideForwardHeld; set.HandleBack = donor.HandleBack; set.HandleForward = donor.HandleForward; set.FireSelector = donor.FireSelector;
        set.MagazineIn = donor.MagazineIn; set.MagazineOut = donor.MagazineOut; set.MagazineInsertRound = donor.MagazineInsertRound; set.MagazineEjectRound = donor.MagazineEjectRound;
    }
    System.Collections.IEnumerator Start()
    {
        FVRObject o = null;
        // Polls up to 300 frames for the item database and the donor ID before giving up.
        for (int i = 0; i < 300 && (IM.OD == null || !IM.OD.TryGetValue("Saiga12k", out o)); i++) yield return null;
        if (o == null) { Debug.LogError("FAL_AUDIO_DONOR_UNAVAILABLE"); yield break; }
        AnvilCallback<GameObject> loading = o.GetGameObjectAsync(); yield return loading;
        if (loading.Result == null) yield break;
        ClosedBoltWeapon donor = loading.Result.GetComponent<ClosedBoltWeapon>(); if (donor == null) yield break;
        // Merges the donor's compatible magazines into this firearm's list, skipping nulls and
        // duplicates.
        foreach (FVRObject magazine in donor.ObjectWrapper.CompatibleMagazines)
            if (magazine != null && !Firearm.ObjectWrapper.CompatibleMagazines.Contains(magazine)) Firearm.ObjectWrapper.CompatibleMagazines.Add(magazine);
        ApplyHandling(Firearm.AudioClipSet, donor.AudioClipSet);
        Debug.Log("STORM_HANDLING_AUDIO_READY: native Saiga handling and magazine events");
    }
}
}
