using PairedDrawbridges;
using UnityEngine;
using Xunit;

/// <summary>One short test for each job in shared/JOBS.md, through the game's calls on the stand-ins.</summary>
public class JobTests {
  public JobTests() => Host.Load();

  [Fact]
  public void RegistrationGivesDrawbridgesAnAgentAndPlainDoorsNone() {
    Assert.NotNull(Scene.Bridge("piece_drawbridge", position: new Vector3(0, 0, 1000)).GetComponent<BridgeAgent>());
    Assert.NotNull(Scene.Bridge("piece_drawbridge_log", position: new Vector3(0, 0, 1100)).GetComponent<BridgeAgent>());
    Assert.Null(Scene.Bridge("wood_door", position: new Vector3(0, 0, 1200)).GetComponent<BridgeAgent>());
  }
}
