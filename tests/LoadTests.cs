using Il2CppScheduleOne.PlayerScripts;
using S1WantedStars;
using Xunit;

// The mod and the stand-in world are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoadTests
{
    [Fact]
    public void LoadsAndRunsAFrame()
    {
        Host.Start();
        Host.Frame();
        var mod = Assert.IsType<WantedMod>(Host.Mod);
        Assert.Same(mod, WantedMod.Inst);
        Assert.Equal(0, mod.Stars);
        Assert.Equal(PlayerCrimeData.EPursuitLevel.None, Host.Local.CrimeData.CurrentPursuitLevel);
    }
}
