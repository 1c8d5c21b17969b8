/*
 * Stand-in for the BepInEx mod loader, which can't be had here: the plug-in base class with its
 * console logger, the plug-in and dependency attributes, and the loader's table of loaded
 * plug-ins, which the host fills.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
    public string GUID { get; }
    public string Name { get; }
    public System.Version Version { get; }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class BepInDependency : Attribute {
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
  }

  public sealed class PluginInfo { public BepInPlugin Metadata { get; set; } }

  public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name);
    protected Logging.ManualLogSource Logger { get; }
  }
}

namespace BepInEx.Logging {
  public sealed class ManualLogSource {
    readonly string source;
    public ManualLogSource(string sourceName) => source = sourceName;
    public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
    public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
  }
}

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    /// <summary>The loaded plug-ins by GUID; the host adds each one it loads.</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
  }
}
