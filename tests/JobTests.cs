/*
 * Runs whole scenarios through the mod on the World harness. Each one scripts the scene with Do
 * commands and moves time forward with Run, or changes stars with Press. It then checks the mod's
 * star count, the local pursuit Level, the log, the recorded GUI draws and which named objects are
 * alive. RuleTests also uses two helpers from here: SearchTime calls the game's non-public
 * GetSearchTime by reflection, and Stars picks the star icons out of GUI.Draws.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppFishNet;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using MelonLoader;
using S1WantedStars;
using UnityEngine;
using Xunit;
using L = Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel;

/// <summary>One short test a job, through the mod as the loader and the host join it.</summary>
public class JobTests : World
{
    /// <summary>
    /// If GetSearchTime is not found, GetMethod returns null and the Invoke call throws, which
    /// fails the calling test.
    /// </summary>
    internal static float SearchTime(PlayerCrimeData cd) =>
        (float)typeof(PlayerCrimeData).GetMethod("GetSearchTime", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cd, null);

    /// <summary>
    /// Star icons are recognised only by a texture width of 128, so any other 128-wide texture
    /// drawn in the frame would be counted as a star.
    /// </summary>
    internal static GUI.Draw[] Stars() => GUI.Draws.Where(d => d.Texture != null && d.Texture.width == 128).ToArray();

    [Fact]
    public void LoadReadsTheSettingsAndPatchesOnlyTheLocalPlayer()
    {
        // The preferences file must exist before Host.Start so the mod reads KeyRaise and HudScale
        // on load. The finally block deletes it even if Start throws.
        Directory.CreateDirectory("UserData");
        File.WriteAllText(MelonPreferences.FilePath, "[S1WantedStars]\nKeyRaise = \"Home\"\nHudScale = 2\n");
        try { Host.Start(); }
        finally { File.Delete(MelonPreferences.FilePath); }
        Assert.Contains("[S1WantedStars] Loaded. Wanted stars active (test keys: Home / PageDown / End).", Log);
        Assert.Equal(2f, Mod.HudScale.Value);
        Assert.True(Mod.Enabled.Value);

        // Player 2 is a second, non-local player and serves as the control: the game's escalation
        // and timeout must still reach it.
        var other = Host.AddPlayer(2, new Vector3(40f, 0f, 0f), false).CrimeData;
        other.SetPursuitLevel(L.Searching);
        Do("sighted on", "pursuit Searching");
        Run(21);
        Assert.Equal(L.Searching, Level);          // the game's escalation is held for the local player
        Assert.Equal(L.Pursuing, other.CurrentPursuitLevel);
        // 100 s unseen is long enough for UpdateTimeout to end a pursuit, as the other player's
        // drop to None shows.
        Cd.TimeSinceSighted = other.TimeSinceSighted = 100f;
        Cd.UpdateTimeout();
        other.UpdateTimeout();
        Assert.Equal(L.Searching, Level);          // and so is its timeout
        Assert.Equal(L.None, other.CurrentPursuitLevel);
    }

    [Fact]
    public void StarsRiseFromThePursuitLevelAndTheCrimesOnRecord()
    {
        Do("sighted on", "pursuit Investigating");
        Run(1);
        Assert.Equal(1, Mod.Stars);
        Do("crime PossessingHighSeverityDrug");
        Run(1);
        Assert.Equal(2, Mod.Stars);
        Assert.Equal(L.Investigating, Level);      // not yet engaged: the level is left alone
        Do("pursuit Searching");
        Run(1);
        Assert.Equal(L.Pursuing, Level);           // engaged: the level follows two stars
        // Arresting makes three stars within two seconds, even with no new crime.
        Do("pursuit Arresting");
        Run(2);
        Assert.Equal(3, Mod.Stars);
    }

    [Fact]
    public void ViolentCrimesWhileWantedAddHeatWithACooldown()
    {
        Do("sighted on", "pursuit Pursuing");
        Run(1);
        Assert.Equal(2, Mod.Stars);
        // Heat trace: each DischargeFirearm is worth 2. The first counts and the second falls in
        // the cooldown. After 4.1 s a third counts, giving 4 of the 6 needed at two stars. After
        // another 4.1 s a fourth reaches 6, which makes three stars.
        Do("crime DischargeFirearm", "crime DischargeFirearm"); // the second is inside the cooldown
        Run(4.1f);
        Do("crime DischargeFirearm");
        Run(0.1f);
        Assert.Equal(2, Mod.Stars);                // heat 4 of 6
        Run(4.1f);
        Do("crime DischargeFirearm");
        Run(0.1f);
        Assert.Equal(3, Mod.Stars);
        Assert.Equal(L.Arresting, Level);
    }

    [Fact]
    public void OfficersDownedNearThePlayerRaiseTheStars()
    {
        Do("sighted on", "pursuit Searching");
        Run(1);
        // Searching gives one star. The knockout near the player lifts it to two, and the kill
        // lifts it to three.
        Do("down 0 ko");
        Run(0.5f);
        Assert.Equal(2, Mod.Stars);
        Do("down 1 dead");
        Run(0.5f);
        Assert.Equal(3, Mod.Stars);
    }

    [Fact]
    public void DispatchFollowsTheStarsAndWavesComeAtThreeStars()
    {
        // Expected dispatch range, indexed by stars minus one; at four stars, for example, min[3]
        // = 3 and max[3] = 4.
        int[] min = { 1, 2, 2, 3, 4, 5 }, max = { 1, 2, 3, 4, 6, 8 };
        Do("sighted on");
        for (int s = 1; s <= 6; s++)
        {
            Press("PageUp");
            Assert.Equal((min[s - 1], max[s - 1]), (LawManager.OfficerDispatchMin, LawManager.OfficerDispatchMax));
        }
        // Clearing with End gives a range of 1–2, not the one-star range of 1–1.
        Press("End");
        Assert.Equal((1, 2), (LawManager.OfficerDispatchMin, LawManager.OfficerDispatchMax));

        // Three raises from zero give three stars. No officer is added in the first 29 s, and by
        // 31 s exactly one Evading call has added at least two.
        Press("PageUp", 3);
        int officers = PoliceOfficer.Officers.Count;
        Run(29);
        Assert.Equal(officers, PoliceOfficer.Officers.Count);
        Run(2);                                    // the first wave comes after 30 s
        Assert.Equal(1, Count("[game] police called for Evading"));
        Assert.True(PoliceOfficer.Officers.Count >= officers + 2);
    }

    [Fact]
    public void OfficerAimScalesWithTheStars()
    {
        Do("sighted on");
        // Multiplier trace: 1 at zero stars, 1.3 after five raises, and 0.8 after four lowers
        // leave one star.
        Assert.Equal(1f, Cd.GetShotAccuracyMultiplier());
        Press("PageUp", 5);
        Assert.Equal(1.3f, Cd.GetShotAccuracyMultiplier(), 3);
        Press("PageDown", 4);
        Assert.Equal(0.8f, Cd.GetShotAccuracyMultiplier(), 3);
    }

    [Fact]
    public void StarsAreLostWhenUnseenPastTheSearchTime()
    {
        // Two stars give a 20 s search time: unseen, they are still held at 19 s and gone by 22 s.
        Press("PageUp", 2);
        Assert.Equal(20f, SearchTime(Cd));
        Run(19);
        Assert.Equal(2, Mod.Stars);
        Run(3);
        Assert.Equal(0, Mod.Stars);
        Assert.Equal(L.None, Level);
        Assert.Contains("Lost the cops (2 stars).", Log);
    }

    [Fact]
    public void HudDrawsTheStarsAndHidesTheGameStatus()
    {
        Do("sighted on");
        Run(0.1f);
        // When only sighted, with no stars, no icon is drawn, yet the game's wanted mask is
        // already hidden.
        Assert.Empty(Stars());
        Assert.False(Host.Ui.WantedMask.gameObject.activeSelf);
        Press("PageUp", 2);
        Run(2.1f);
        // At two stars a row of five icons is drawn, two of them opaque; six stars add a sixth
        // icon.
        Assert.Equal(5, Stars().Length);
        Assert.Equal(2, Stars().Count(d => d.Color.a == 1f));
        Press("PageUp", 4);
        Assert.Equal(6, Stars().Length);
        Press("End");
        Run(2f);
        Assert.Equal(6, Stars().Length);           // the clear blinks out
        Run(0.5f);
        Assert.Empty(Stars());

        // With HideVanillaStatus off, the mod no longer hides a mask the game turns on.
        Mod.HideVanillaStatus.Value = false;
        Host.Ui.WantedMask.gameObject.SetActive(true);
        Run(0.1f);
        Assert.True(Host.Ui.WantedMask.gameObject.activeSelf);
    }

    [Fact]
    public void DebugKeysRaiseLowerAndClear()
    {
        Press("PageUp", 2);
        Assert.Equal((2, L.Pursuing), (Mod.Stars, Level));
        Do("crime Theft");
        Press("PageDown");
        Assert.Equal((1, L.Searching), (Mod.Stars, Level));
        Assert.Empty(Cd.Crimes);
        Press("End");
        Assert.Equal((0, L.None), (Mod.Stars, Level));

        Mod.KeyRaise.Value = "NoSuchKey";
        Press("PageUp");
        Assert.Equal(0, Mod.Stars);
    }

    [Fact]
    public void SixStarsBringTheHelicopterWithGunAndRockets()
    {
        Do("sighted on");
        Press("PageUp", 6);
        // Six stars start the director and spawn the object named S1WS_AttackHeli. Within 14 s the
        // helicopter sees the player, hurts them and fires a rocket.
        Assert.True(Mod.Six.Active);
        Assert.True(Alive("S1WS_AttackHeli"));
        Run(14);
        Assert.True(Mod.Six.HeliSees);
        Assert.True(Health < 100f);
        Assert.Contains("radius 6.5 damage 55", Log);   // a rocket's explosion
    }

    [Fact]
    public void TheHelicopterNeedsLineOfSight()
    {
        // The wall is placed before the raise. Over 20 s the helicopter never sees the player,
        // never deals damage and causes no explosion.
        Do("wall 0 3 0 30 1 30");
        Press("PageUp", 6);
        Run(20);
        Assert.False(Mod.Six.HeliSees);
        Assert.Equal(100f, Health);
        Assert.DoesNotContain("[game] explosion", Log);
    }

    [Fact]
    public void NukeWavesFallAndDetonate()
    {
        Do("sighted on");
        // Helicopter damage is zeroed so only nukes act. Up to 900 frames are stepped until one is
        // incoming.
        Mod.HeliDamage.Value = 0f;
        Press("PageUp", 6);
        for (int i = 0; i < 900 && NukeFx.Incoming.Count == 0; i++) Host.Frame();
        Assert.NotEmpty(NukeFx.Incoming);
        Assert.Contains(GUI.Draws, d => d.Text != null && d.Text.StartsWith("NUKE INBOUND"));
        Run(7);
        // Each centre blast, with no line-of-sight check, comes with exactly six line-of-sight
        // blasts of radius 10.
        int centres = Count("radius 24 damage 260 push 1200 los False");
        Assert.True(centres >= 1);
        Assert.Equal(6 * centres, Count("radius 10 damage 60 push 600 los True"));

        Host.Start();
        SixStarDirector.Detonate(Host.Local.transform.position);
        Assert.Equal(0f, Health);                  // the centre is lethal at NukeDamage 1
    }

    [Fact]
    public void NetworkRelaysClampsAndLimits()
    {
        // Player 2's HX message is relayed to client 3 but not echoed to its sender.
        Do("player 2 10 0 0", "player 3 20 0 0", "from 2 HX|2");
        Assert.Contains("[net] to client 3 (player 3): __s1wantedstars = HX|2", Log);
        Assert.DoesNotContain("to client 2", Log);

        Do("from 2 E|0|0|0|100|9999|50|1");       // host clamps a client's explosion
        Assert.Contains("radius 40 damage 400 push 2400 los True", Log);
        // Counts so far: the clamped blast is the only explosion; then only 80 of player 3's 85
        // are run, giving 81 in all.
        Do("from 2 E|1|2");                       // too short: dropped
        Assert.Equal(1, Count("[game] explosion"));
        for (int i = 0; i < 85; i++) Do("from 3 E|500|0|0|1|1|1|0");
        Assert.Equal(80, Count("at (500, 0, 0)"));

        // As a client, Detonate sends seven E messages to the host, matching one centre and six
        // ring blasts. It runs none itself, so the explosion count stays at 81.
        Do("host off");
        SixStarDirector.Detonate(Vector3.zero);   // a client asks the host
        Assert.Equal(7, Count("[net] player 1 sends to host: __s1wantedstars = E|"));
        Assert.Equal(81, Count("[game] explosion"));
    }

    [Fact]
    public void RemoteGhostsFollowTheirMessages()
    {
        // With the host off, player 2's messages drive local ghosts: H spawns the helicopter, G
        // adds effects, R spawns a rocket, N adds an incoming nuke, and HX removes the helicopter.
        Do("host off", "player 2 10 0 0", "from 2 H|5|0|40|0|0|0|0|1|0|0|0");
        Assert.True(Alive("S1WS_AttackHeli"));
        int fx = Fx.Count;
        Do("from 2 G|5|1");
        Run(0.3f);
        Assert.True(Fx.Count > fx);
        Do("from 2 R|5|0|40|0|0|0|0", "from 2 N|5|0|0|0|6.5");
        Assert.True(Alive("S1WS_Rocket"));
        Assert.Single(NukeFx.Incoming);
        Do("from 2 HX|5");
        Assert.False(Alive("S1WS_AttackHeli"));

        // None of these messages brings the helicopter back or adds a nuke, and none of them is
        // logged as a warning.
        Do("from 2 H|6|1", "from 2 R|6|1", "from 2 N|6", "from 2 G", "from 2 H|1|0|40|0|0|0|0|1|0|0|0");
        Assert.False(Alive("S1WS_AttackHeli"));
        Assert.Single(NukeFx.Incoming);
        Assert.DoesNotContain("Warning", Log);
    }

    [Fact]
    public void ASceneLoadClearsEverything()
    {
        // A pursuit, a remote helicopter and a six-star nuke are all set up before the scene
        // change.
        Do("pursuit Arresting", "sighted on", "player 2 10 0 0", "from 2 H|5|0|40|0|0|0|0|1|0|0|0");
        Press("PageUp", 6);
        for (int i = 0; i < 900 && NukeFx.Incoming.Count == 0; i++) Host.Frame();
        Do("scene Other");
        Assert.Equal(0, Mod.Stars);
        Assert.Equal(0, Fx.Count);
        Assert.Empty(NukeFx.Incoming);
        Assert.False(Mod.Six.Active);
        Assert.False(Alive("S1WS_AttackHeli"));
        // Ten more seconds pass so that no star, helicopter or pursuit level comes back after the
        // load.
        Run(10);
        Assert.False(Alive("S1WS_AttackHeli"));
        Assert.Equal((0, L.None), (Mod.Stars, Level));
    }
}
