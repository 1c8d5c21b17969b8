using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.IO;
using Xunit;

// The patches and the scene are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in once for the whole run, with the third-party plug-ins loaded before it.</summary>
static class Host {
  public static readonly string Log;
  static Host() {
    foreach (var (guid, version) in new[] { ("hayze.Moregates", "1.0.0"), ("Raelaziel.OdinArchitect", "1.9.6") })
      Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, version) };
    var console = Console.Out; var log = new StringWriter(); Console.SetOut(log);
    Scene.Start();
    Console.SetOut(console); Log = log.ToString();
  }
  public static void Load() { }
}
