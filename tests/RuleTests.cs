/*
 * Covers the rules and edge cases behind JobTests on the same World harness. They include the mod
 * turned off, the five-star cap, heat and its per-type cooldown, and officer downs by distance,
 * state and age. Also covered are search time and its multiplier floor, the grace after the game
 * ends a pursuit, reinforcements, accuracy, unknown keys, a missing local player, HUD sizing, the
 * helicopter's departure and the network rules for hosts and clients.
 */
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using S1WantedStars;
using UnityEngine;
using Xunit;
using L = Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests : World
{
    [Fact]
    public void TurnedOffTheModLeavesTheGameAlone()
    {
        Mod.Enabled.Value = false;
        Do("pursuit Searching", "sighted on", "crime DischargeFirearm");
        Run(21);
        Assert.Equal(0, Mod.Stars);
        Assert.Equal(L.Pursuing, Level);           // the game's own escalation ran
        Assert.Empty(JobTests.Stars());
        Assert.True(Host.Ui.WantedMask.gameObject.activeSelf);
        // 60 s is the game's own search time, against 20 s at two stars with the mod on.
        Assert.Equal(60f, JobTests.SearchTime(Cd));
    }

    [Fact]
    public void WithoutTheSixthStarFiveIsTheMost()
    {
        Mod.SixthStar.Value = false;
        Do("sighted on");
        Press("PageUp", 6);
        Assert.Equal(5, Mod.Stars);
        // A kill at the five-star cap neither adds a star nor starts the director.
        Do("down 0 dead");
        Run(0.5f);
        Assert.Equal(5, Mod.Stars);
        Assert.False(Mod.Six.Active);
    }

    [Fact]
    public void HeatRules()
    {
        Do("crime Assault");                       // no stars yet: no heat, no stars
        Run(0.5f);
        Assert.Equal(0, Mod.Stars);

        Do("sighted on", "pursuit Pursuing");
        Run(1);
        var other = Host.AddPlayer(2, Vector3.zero, false).CrimeData;
        for (int i = 0; i < 3; i++) other.AddCrime(new DeadlyAssault());
        Run(0.1f);
        Assert.Equal(2, Mod.Stars);                // another player's crimes add nothing

        Do("crime Assault", "crime DischargeFirearm", "crime DeadlyAssault"); // cooldown per type: 1 + 2 + 3
        Run(0.1f);
        Assert.Equal(3, Mod.Stars);
        Run(4.1f);
        // Trace: 1 + 2 + 3 = 6 reached the two-star threshold and made three stars. This
        // DeadlyAssault then adds 3 toward the three-star threshold of 8.
        Do("crime DeadlyAssault", "frames 1");
        Assert.Equal(3, Mod.Stars);                // heat past a threshold does not carry over: 3 of 8
    }

    [Fact]
    public void OfficerDownRules()
    {
        // Downs recorded with no stars are kept, not discarded, until stars appear.
        Do("officer 100 0 0", "down 2 dead", "down 0 ko");
        Run(0.5f);
        Assert.Equal(0, Mod.Stars);                // a down waits for stars
        Do("sighted on", "pursuit Searching");
        Run(0.5f);
        Assert.Equal(2, Mod.Stars);                // the knockout counts, the far kill does not
        PoliceOfficer.Officers[0].Health.IsKnockedOut = false;
        Run(0.5f);
        PoliceOfficer.Officers[0].Health.IsDead = true;
        Run(0.5f);
        Assert.Equal(3, Mod.Stars);                // up again, then down again counts again
        Do("officer 5 0 0", "down 3 dead", "officer 0 0 5", "down 4 dead");
        Run(0.5f);
        Assert.Equal(4, Mod.Stars);                // at three stars kills add heat: 4 + 4 of 8

        // After a restart, a kill left for 8.5 s before any sighting has expired, so Searching
        // gives its single star.
        Host.Start();
        Do("down 0 dead");
        Run(8.5f);
        Do("sighted on", "pursuit Searching");
        Run(0.5f);
        Assert.Equal(1, Mod.Stars);                // dropped after eight seconds
    }

    [Fact]
    public void SearchRules()
    {
        Do("pursuit Investigating");
        Run(29);
        Assert.Equal(1, Mod.Stars);                // before a real pursuit the game's 30 s stand
        Run(2);
        Assert.Equal(0, Mod.Stars);

        // A multiplier of 1.5 turns the two-star 20 s into 30 s for the local player only; player
        // 2 keeps the game's 60 s.
        Mod.SearchTimeMultiplier.Value = 1.5f;
        Press("PageUp", 2);
        Assert.Equal(30f, JobTests.SearchTime(Cd));
        Assert.Equal(60f, JobTests.SearchTime(Host.AddPlayer(2, Vector3.zero, false).CrimeData));
        Run(25);
        Do("sighted on", "frames 2", "sighted off");   // a sighting starts the count again
        // 25 s unseen, then a sighting, then 25 s more: neither stretch reaches 30 s, so both
        // stars stay.
        Run(25);
        Assert.Equal(2, Mod.Stars);
        Mod.SearchTimeMultiplier.Value = -1f;
        Run(2.1f);
        Assert.Equal(0, Mod.Stars);                // floored at 0.1: 2 s at two stars
    }

    [Fact]
    public void GameEndingThePursuitClearsTheStarsAfterTheGrace()
    {
        Do("sighted on", "pursuit Pursuing");
        Run(1);
        // When the game sets None, the stars clear on the next frame.
        Do("pursuit None", "frames 1");
        Assert.Equal(0, Mod.Stars);
        Assert.Equal(5, JobTests.Stars().Length); // the clear blinks
        Press("PageUp");
        Do("pursuit None", "frames 1");
        Assert.Equal(1, Mod.Stars);                // inside the grace after the mod's own change
        // Two seconds later the grace is over, and the game's None clears the star.
        Run(2);
        Assert.Equal(0, Mod.Stars);
    }

    [Fact]
    public void ReinforcementRules()
    {
        Do("sighted on");
        Press("PageUp", 2);
        Run(40);
        Assert.Equal(0, Count("police called"));   // none below three stars
        // With Reinforcements off, even six stars bring no call in 40 s.
        Mod.Reinforcements.Value = false;
        Press("PageUp", 4);
        Run(40);
        Assert.Equal(0, Count("police called"));
    }

    [Fact]
    public void AccuracyRules()
    {
        Do("sighted on");
        Press("PageUp", 5);
        var other = Host.AddPlayer(2, Vector3.zero, false).CrimeData;
        Assert.Equal(1f, other.GetShotAccuracyMultiplier());
        // With ScaleAccuracy off, five stars leave the local multiplier at 1.
        Mod.ScaleAccuracy.Value = false;
        Assert.Equal(1f, Cd.GetShotAccuracyMultiplier());
    }

    [Fact]
    public void LoweringFromOneStarClearsAll()
    {
        Press("PageUp");
        Do("crime Theft");
        Press("PageDown");
        Assert.Equal((0, L.None), (Mod.Stars, Level));
        Assert.Empty(Cd.Crimes);
        // An unknown key name is never reported as pressed.
        Assert.False(Keys.Pressed("NoSuchKey"));
    }

    [Fact]
    public void WithNoLocalPlayerTheStarsGo()
    {
        Press("PageUp", 2);
        Player.Local = null;
        Run(0.1f);
        Assert.Equal(0, Mod.Stars);
        Assert.DoesNotContain("Warning", Log);
    }

    [Fact]
    public void HudScaleAndSixthStarPulse()
    {
        Mod.HudScale.Value = 0f;
        Press("PageUp");
        // Width trace: a HudScale of 0 draws the 38-wide star at a scale of 0.2, that is 7.6. At
        // scale 2 the sixth star is 38 × 2 × 1.2 = 91.2.
        Assert.Equal(38f * 0.2f, JobTests.Stars()[0].Rect.width, 3);
        Mod.HudScale.Value = 2f;
        Do("sighted on");
        Press("PageUp", 5);
        Run(2.1f);
        var sixth = JobTests.Stars()[5];
        Assert.Equal(91.2f, sixth.Rect.width, 3);
        Assert.True(sixth.Color.g > 0.12f);        // seen: pulsing towards pink
    }

    [Fact]
    public void TheHelicopterFliesOffBelowSixStars()
    {
        Do("sighted on", "player 2 30 0 0");
        Press("PageUp", 6);
        Run(2);
        // Below six stars the helicopter lingers: alive 8.5 s after the drop and gone by 9.5 s.
        // Its removal then reaches client 2 as HX|1.
        Press("PageDown");
        Assert.False(Mod.Six.Active);
        Run(8.5f);
        Assert.True(Alive("S1WS_AttackHeli"));
        Run(1);
        Assert.False(Alive("S1WS_AttackHeli"));
        Assert.Contains("to client 2 (player 2): __s1wantedstars = HX|1", Log);
    }

    [Fact]
    public void NetRules()
    {
        Do("player 2 10 0 0");
        var p2 = Player.PlayerList[1];
        // Values under other keys pass through to the game in both directions.
        p2.RpcLogic___SendValue_2710490105("cash", "5", false);
        Host.Local.RpcLogic___ReceiveValue_3214932186(Host.Local.Owner, "cash", "6");
        Assert.Contains("[game] player 2 value cash = 5", Log);   // other values reach the game
        Assert.Contains("[game] received value cash = 6", Log);

        Do("host off", "player 3 20 0 0", "from 2 H|5|0|40|0|0|0|0|1|0|0|0");
        Assert.DoesNotContain("[net]", Log);       // a client never relays
        Do("from 2 E|0|0|0|1|1|1|1");
        Assert.DoesNotContain("[game] explosion", Log); // nor runs explosions
    }
}
