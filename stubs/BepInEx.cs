// Stand-in for the BepInEx mod loader: the plugin attribute and base class. Putting a plugin on a GameObject is the
// loader's part; the example does it.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID, Name, Version;
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
}

public class PluginInfo { public string Location; public BepInPlugin Metadata; }

/// <summary>Info holds the plugin DLL's location and its BepInPlugin attribute before Awake runs.</summary>
public abstract class BaseUnityPlugin : MonoBehaviour
{
    public PluginInfo Info { get; }
    protected BaseUnityPlugin() { Info = new PluginInfo { Location = GetType().Assembly.Location, Metadata = GetType().GetCustomAttribute<BepInPlugin>() }; }
}
}
