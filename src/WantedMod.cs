/*
 * Replaces the game's wanted handling for the local player with a star level of up to five or six.
 * Each frame, OnUpdate polls for downed officers. Tick then raises the stars from the game's
 * pursuit level, the crimes on record and queued officer downs, and pushes the game's pursuit
 * level up to match. It also counts unseen time until the star's search limit is reached and the
 * stars are lost. Violent crimes passed to OnCrimeAdded add heat that climbs one star at a time.
 * The star count also sets dispatch numbers, reinforcement waves, police aim and the sixth-star
 * director, and the patches at the end block the game's own timeout and escalation for the local
 * player only.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;

[assembly: MelonInfo(typeof(S1WantedStars.WantedMod), "S1WantedStars", "1.0.0", "S1WantedStars")]

namespace S1WantedStars;

/// <summary>
/// GTA-style wanted stars for Schedule I.
///
/// Crimes are recorded normally, but the game's own pursuit timeout and escalation
/// are replaced: stars rise from recorded crimes and violence, the pursuit level
/// follows the stars, and staying out of sight for a time set by the star level
/// loses them. The game's wanted text is hidden; our own star readout replaces it.
/// </summary>
public class WantedMod : MelonMod
{
    /// <summary>
    /// Set on initialisation. The patches use it to reach the running instance and treat null as
    /// "mod not active".
    /// </summary>
    internal static WantedMod Inst;

    // Seconds of continuous invisibility required to lose the stars.
    private static readonly float[] SearchTime = { 0f, 12f, 20f, 35f, 55f, 80f, 60f };

    // Officers dispatched in a chase.
    private static readonly int[] DispatchMin = { 0, 1, 2, 2, 3, 4, 5 };
    /// <summary>
    /// Both dispatch tables are indexed by star count, zero to six. Index 0 is never read, because
    /// ApplyDispatch restores the game's own values at zero stars.
    /// </summary>
    private static readonly int[] DispatchMax = { 0, 1, 2, 3, 4, 6, 8 };

    // Reinforcements (extra PoliceCalled) every N seconds while in pursuit.
    private static readonly float[] ReinforceEvery = { 0, 0, 0, 60f, 40f, 25f, 20f };

    // Officer shot accuracy multiplier (lower = worse aim).
    private static readonly float[] AimMult = { 1f, 0.8f, 0.9f, 1f, 1.15f, 1.3f, 1.4f };

    // Minimum star count for each crime on record.
    private static readonly Dictionary<string, int> CrimeStars = new()
    {
        { "PossessingControlledSubstances", 1 },
        { "PossessingLowSeverityDrug", 1 },
        { "PossessingModerateSeverityDrug", 1 },
        { "PossessingHighSeverityDrug", 2 },
        { "TransportingIllicitItems", 1 },
        { "ViolatingCurfew", 1 },
        { "AttemptingToSell", 1 },
        { "Vandalism", 1 },
        { "Theft", 1 },
        { "Assault", 1 },
        { "FailureToComply", 1 },
        { "Evading", 1 },
        { "BrandishingWeapon", 1 },
        { "DrugTrafficking", 2 },
        { "DischargeFirearm", 2 },
        { "VehicularAssault", 2 },
        { "DeadlyAssault", 2 },
    };

    // Heat added by violent crimes committed while already wanted.
    private static readonly Dictionary<string, int> CrimeHeat = new()
    {
        { "Assault", 1 },
        { "BrandishingWeapon", 1 },
        { "DischargeFirearm", 2 },
        { "VehicularAssault", 2 },
        { "DeadlyAssault", 3 },
    };

    private MelonPreferences_Category _cfg;
    /// <summary>
    /// These settings are read live through .Value every frame, so changes take effect without a
    /// restart.
    /// </summary>
    internal MelonPreferences_Entry<bool> Enabled;
    internal MelonPreferences_Entry<float> SearchTimeMultiplier;
    internal MelonPreferences_Entry<bool> HideVanillaStatus;
    internal MelonPreferences_Entry<bool> Reinforcements;
    internal MelonPreferences_Entry<bool> ScaleAccuracy;
    internal MelonPreferences_Entry<float> HudScale;
    internal MelonPreferences_Entry<float> HudOffsetX;
    internal MelonPreferences_Entry<float> HudOffsetY;
    internal MelonPreferences_Entry<bool> DebugKeys;
    internal MelonPreferences_Entry<string> KeyRaise;
    internal MelonPreferences_Entry<string> KeyLower;
    internal MelonPreferences_Entry<string> KeyClear;
    internal MelonPreferences_Entry<bool> SixthStar;
    internal MelonPreferences_Entry<float> HeliDamage;
    internal MelonPreferences_Entry<float> NukeDamage;
    internal MelonPreferences_Entry<float> NukeIntervalMultiplier;
    internal readonly SixStarDirector Six = new SixStarDirector();
    /// <summary>
    /// A value of -1 means the game's dispatch values have not been captured yet.
    /// </summary>
    private int _origDispatchMin = -1;
    private int _origDispatchMax = -1;

    /// <summary>
    /// Maps each crime type name to the time before which that type adds no further heat.
    /// </summary>
    private readonly Dictionary<string, float> _heatCooldown = new();
    internal int Stars;
    private float _nextHeliReport;
    internal bool Seen;
    internal float Unseen;
    /// <summary>
    /// Set once the game's level reaches Searching, and cleared only by ResetState. It gates
    /// raising the game's level, reinforcements and the shorter search limit.
    /// </summary>
    private bool _engaged;
    /// <summary>
    /// Progress toward the next star. SetStars zeroes it on every gain, so heat beyond the
    /// threshold does not carry over.
    /// </summary>
    private int _heat;
    /// <summary>
    /// While Time.time is before this point, Tick neither clears stars when the game reports no
    /// pursuit nor raises them from the game's level or record. It is set after the mod itself
    /// changes the pursuit level or calls police.
    /// </summary>
    private float _graceUntil;
    private float _nextReinforce;
    private float _nextOfficerScan;
    /// <summary>
    /// Holds the pointers of officers currently down. An officer is removed on getting back up, so
    /// a later knockout counts again.
    /// </summary>
    private readonly HashSet<nint> _downedOfficers = new();
    private readonly List<(float time, bool dead)> _pendingCopDowns = new();

    private readonly StarHud _hud = new();
    private CrimeStatusUI _vanillaUi;

    private const int CopDownHeat = 4; // downing a cop counts as this much heat

    // Heat needed to go from one star to the next: two more per star (2, 4, 6, 8, 10, ...).
    private static int HeatToNext(int stars) => 2 * stars + 2;

    internal int MaxStars => SixthStar.Value ? 6 : 5;

    /// <summary>
    /// For example, three stars with a multiplier of 1.5 gives 35 × 1.5 = 52.5 s. The 0.1 floor
    /// means a zero or negative setting still gives 3.5 s at three stars.
    /// </summary>
    internal float SearchLimit =>
        Stars > 0 ? SearchTime[Stars] * Mathf.Max(0.1f, SearchTimeMultiplier.Value) : 0f;

    public override void OnInitializeMelon()
    {
        Inst = this;
        _cfg = MelonPreferences.CreateCategory("S1WantedStars", "Wanted Stars");
        Enabled = _cfg.CreateEntry("Enabled", true, description: "Turn the star system on or off.");
        SearchTimeMultiplier = _cfg.CreateEntry("SearchTimeMultiplier", 1f,
            description: "Scales how long you must stay out of sight to lose the stars (1 = 12/20/35/55/80 s).");
        HideVanillaStatus = _cfg.CreateEntry("HideVanillaStatus", true,
            description: "Hide the game's Investigating/Wanted text (the arrest progress bar stays).");
        Reinforcements = _cfg.CreateEntry("Reinforcements", true,
            description: "At 3+ stars, call in extra police waves.");
        ScaleAccuracy = _cfg.CreateEntry("ScaleAccuracy", true,
            description: "Police aim gets better with more stars.");
        HudScale = _cfg.CreateEntry("HudScale", 1f, description: "Size of the star display.");
        HudOffsetX = _cfg.CreateEntry("HudOffsetX", 30f,
            description: "Distance of the stars from the right edge of the screen (pixels at 1080p).");
        HudOffsetY = _cfg.CreateEntry("HudOffsetY", 110f,
            description: "Distance of the stars from the top of the screen (pixels at 1080p).");
        DebugKeys = _cfg.CreateEntry("DebugKeys", true, description: "Enable the keys below for testing.");
        KeyRaise = _cfg.CreateEntry("KeyRaise", "PageUp", description: "Add a star.");
        KeyLower = _cfg.CreateEntry("KeyLower", "PageDown", description: "Remove a star.");
        KeyClear = _cfg.CreateEntry("KeyClear", "End", description: "Clear the wanted level.");
        SixthStar = _cfg.CreateEntry("SixthStar", true,
            description: "Allow a sixth star: an attack helicopter and nuclear strikes. Reached by violence at five stars.");
        HeliDamage = _cfg.CreateEntry("HeliDamage", 1f,
            description: "Scales the helicopter chain gun's damage (6 per hit).");
        NukeDamage = _cfg.CreateEntry("NukeDamage", 1f,
            description: "Scales nuke damage. At 1 the centre of the red ring is lethal.");
        NukeIntervalMultiplier = _cfg.CreateEntry("NukeIntervalMultiplier", 1f,
            description: "Scales the time between nuke waves (about 20 s).");
        Net.Patch(HarmonyInstance, LoggerInstance);
        LoggerInstance.Msg(
            "Loaded. Wanted stars active" + (DebugKeys.Value
                ? $" (test keys: {KeyRaise.Value} / {KeyLower.Value} / {KeyClear.Value})."
                : "."));
    }

    /// <summary>
    /// Any exception while reading the local player is turned into null, so callers handle it
    /// exactly like having no player.
    /// </summary>
    internal static PlayerCrimeData LocalCrime
    {
        get
        {
            try
            {
                var l = Player.Local;
                return l == null ? null : l.CrimeData;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Compares the native Pointer values rather than the managed references.
    /// </summary>
    internal static bool IsLocal(PlayerCrimeData cd)
    {
        var l = LocalCrime;
        return cd != null && l != null && cd.Pointer == l.Pointer;
    }

    // Scene changes reset the local crime data; drop everything built on it.
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Effects, remote ghosts, the sixth-star director and pending strikes are all cleared
        // along with the star state.
        Fx.Forget(); Remote.Forget(); Six.Forget(); NukeFx.Incoming.Clear();
        ResetState();
        _vanillaUi = null;
    }

    /// <summary>
    /// The grace time, reinforcement schedule and captured dispatch values are left as they are.
    /// Only the star level, heat, sighting state and officer bookkeeping return to zero.
    /// </summary>
    private void ResetState()
    {
        Stars = 0;
        _heat = 0;
        Unseen = 0f;
        Seen = false;
        _engaged = false;
        _downedOfficers.Clear();
        _pendingCopDowns.Clear();
        _heatCooldown.Clear();
        try { Six.SetActive(false, null); } catch { }
    }

    public override void OnUpdate()
    {
        float dt = Time.deltaTime;
        try
        {
            // Effects and remote helicopters are ticked before the Enabled check, so they keep
            // running even with the star system turned off.
            Fx.Tick(dt);
            Remote.Tick(dt);
        }
        catch (Exception ex) { LoggerInstance.Warning($"Fx error: {ex.Message}"); }

        if (!Enabled.Value) return;

        var cd = LocalCrime;
        if (cd == null)
        {
            // With no local player, any stars are dropped so they cannot survive into the next
            // player.
            if (Stars > 0) ResetState();
            return;
        }

        try
        {
            // Order matters: officer downs found by ScanOfficers are queued for Tick in the same
            // frame, and Six.Tick runs after Tick has switched it on or off.
            if (DebugKeys.Value) HandleDebugKeys(cd);
            ScanOfficers(cd);
            Tick(cd, dt);
            Six.Tick(dt, Player.Local);
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning($"Update error: {ex.Message}");
        }
    }

    // Late so the game's own UI Update (which may re-show its texts) has already run.
    public override void OnLateUpdate()
    {
        if (!Enabled.Value || !HideVanillaStatus.Value) return;
        HideVanilla();
    }

    public override void OnGUI()
    {
        if (!Enabled.Value) return;
        _hud.Draw(this);
    }

    /// <summary>
    /// Runs once per frame while a local player exists. It ends either in Escape, or in updating
    /// dispatch and reinforcements for the current star count.
    /// </summary>
    private void Tick(PlayerCrimeData cd, float dt)
    {
        var lvl = cd.CurrentPursuitLevel;

        // The game has ended pursuit: drop the stars once the grace period is over.
        if (lvl == PlayerCrimeData.EPursuitLevel.None)
        {
            if (Stars > 0 && Time.time > _graceUntil)
            {
                _hud.OnCleared(Stars);
                ResetState();
            }
            // Called every frame with no pursuit, so the game's own dispatch values stay restored.
            ApplyDispatch(0);
            return;
        }

        // Only real police pursuit counts (Searching/Pursuing), not idle patrol noticing you.
        if (lvl >= PlayerCrimeData.EPursuitLevel.Searching) _engaged = true;

        // Raise stars from recorded crimes and from the game's own pursuit level.
        if (Time.time > _graceUntil)
        {
            // This only ever raises the stars. For example, Searching gives 1, a
            // PossessingHighSeverityDrug record gives 2, so the stars become 2.
            int want = Math.Max(MinStarsFor(lvl), StarsOnRecord(cd));
            if (want > Stars) SetStars(want);
        }

        if (Stars == 0) SetStars(1); // in pursuit with nothing recorded: still at least one star

        // Runs after the line above, so a kill can lift the stars further even when the stars have
        // just risen.
        ProcessCopDowns();

        // The game's level is only pushed upward, never lowered here. The grace window keeps the
        // change from being read back as a new reason to raise the stars.
        var target = LevelFor(Stars);
        if (_engaged && lvl < target)
        {
            _graceUntil = Time.time + 1.5f;
            // Keep the game's pursuit level in step with the stars.
            cd.SetPursuitLevel(target);
        }

        // Six.SetActive is called every frame, turning the director on at six stars and off below
        // six.
        Six.SetActive(Stars >= 6, Player.Local);

        // Line of sight: in real pursuit and sighted by the police within the last second.
        bool visible = lvl >= PlayerCrimeData.EPursuitLevel.Searching
                       && cd.TimeSinceSighted < 1f;

        // From the sixth star the helicopter looks too; either one seeing counts.
        if (Stars >= 6 && visible) Six.PoliceSighting(Player.Local.transform.position);
        // While the helicopter sees the player, the last known position is re-recorded at most
        // once a second.
        if (Six.Active && Six.HeliSees && Time.time >= _nextHeliReport)
        {
            _nextHeliReport = Time.time + 1f; // keep the officers' knowledge fresh
            try { cd.RecordLastKnownPosition(true); } catch { }
        }

        // Any sighting resets the unseen timer to zero, so the limit must be met in one unbroken
        // stretch.
        Seen = visible || (Six.Active && Six.HeliSees);
        if (Seen) Unseen = 0f;
        else Unseen += dt;

        // Before a real pursuit, wait at least the game's investigating time.
        float limit = _engaged ? SearchLimit
                               : Mathf.Max(SearchLimit, PlayerCrimeData.SEARCH_TIME_INVESTIGATING);
        // For example, two stars at multiplier 1 gives 20 s once engaged; before that the limit is
        // the larger of 20 s and the game's investigating time.
        if (Unseen >= limit)
        {
            Escape(cd);
            return;
        }

        ApplyDispatch(Stars);
        Reinforce(cd);
    }

    /// <summary>
    /// Lowering the stars through this path does not notify the HUD or reset heat; only a rise
    /// does.
    /// </summary>
    internal void SetStars(int n)
    {
        n = Mathf.Clamp(n, 0, MaxStars);
        if (n > Stars)
        {
            _hud.OnGained(Stars, n);
            Unseen = 0f;
            _heat = 0;
            // The first wave comes after half the interval but at least 10 s. Three stars gives 30
            // s and six stars gives 10 s.
            _nextReinforce = Time.time + Math.Max(10f, ReinforceEvery[n] * 0.5f);
        }
        Stars = n;
    }

    /// <summary>
    /// ResetState runs first, so Stars is already zero when the game's pursuit is ended.
    /// </summary>
    private void Escape(PlayerCrimeData cd)
    {
        int was = Stars;
        ResetState();
        _hud.OnCleared(was);
        try { cd.TimeoutPursuit(); } catch { }
        try
        {
            // If the level stayed above None, the next Tick would see a pursuit with zero stars
            // and set one star again.
            if (cd.CurrentPursuitLevel != PlayerCrimeData.EPursuitLevel.None)
                cd.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
        }
        catch { }
        ApplyDispatch(0);
        LoggerInstance.Msg($"Lost the cops ({was} star{(was == 1 ? "" : "s")}).");
    }

    /// <summary>
    /// Used only to raise the stars; None and any other level give 0.
    /// </summary>
    private static int MinStarsFor(PlayerCrimeData.EPursuitLevel l) => l switch
    {
        PlayerCrimeData.EPursuitLevel.Investigating => 1,
        PlayerCrimeData.EPursuitLevel.Searching => 1,
        PlayerCrimeData.EPursuitLevel.Pursuing => 2,
        PlayerCrimeData.EPursuitLevel.Arresting => 3,
        _ => 0,
    };

    /// <summary>
    /// Three or more stars all map to Arresting, which MinStarsFor maps back to 3. This keeps the
    /// two tables consistent with each other.
    /// </summary>
    private static PlayerCrimeData.EPursuitLevel LevelFor(int stars) => stars switch
    {
        <= 0 => PlayerCrimeData.EPursuitLevel.None,
        1 => PlayerCrimeData.EPursuitLevel.Searching,
        2 => PlayerCrimeData.EPursuitLevel.Pursuing,
        _ => PlayerCrimeData.EPursuitLevel.Arresting,
    };

    /// <summary>
    /// Returns the runtime type name, which is what the CrimeStars and CrimeHeat keys match. A
    /// failure gives an empty string, which matches neither.
    /// </summary>
    internal static string CrimeKey(Crime c)
    {
        try { return c.GetIl2CppType().Name; }
        catch { return ""; }
    }

    /// <summary>
    /// Crime types not in the table count as 0. If enumeration throws, the highest value found so
    /// far is returned.
    /// </summary>
    private static int StarsOnRecord(PlayerCrimeData cd)
    {
        int highest = 0;
        try
        {
            var e = cd.Crimes.GetEnumerator();
            while (e.MoveNext())
                if (CrimeStars.TryGetValue(CrimeKey(e.Current.Key), out int s) && s > highest)
                    highest = s;
        }
        catch { }
        return highest;
    }

    internal void OnCrimeAdded(Crime crime)
    {
        // Heat only applies while already wanted; a crime at zero stars is left to the
        // record-based path in Tick.
        if (!Enabled.Value || Stars <= 0) return;
        string key = CrimeKey(crime);
        if (!CrimeHeat.TryGetValue(key, out int heat)) return;

        // A single punch may register as several Assault entries in quick succession.
        if (_heatCooldown.TryGetValue(key, out float until) && Time.time < until)
            return;
        // The cooldown is per crime type, so an Assault and a DischargeFirearm in quick succession
        // both add heat.
        _heatCooldown[key] = Time.time + 4f;
        AddHeat(heat);
    }

    /// <summary>
    /// For example, at two stars the threshold is 6. Three DischargeFirearm reports at least 4 s
    /// apart add 2 each and reach three stars.
    /// </summary>
    private void AddHeat(int amount)
    {
        if (Stars >= MaxStars) return;
        _heat += amount;
        if (_heat >= HeatToNext(Stars)) SetStars(Stars + 1);
    }

    // Officers dispatched per chase by star level; the game's own values are restored at zero stars.
    private void ApplyDispatch(int stars)
    {
        try
        {
            // The game's values are captured once, on the first call, before any star level has
            // overwritten them.
            if (_origDispatchMin < 0)
            {
                _origDispatchMin = LawManager.OfficerDispatchMin;
                _origDispatchMax = LawManager.OfficerDispatchMax;
            }
            int min = stars <= 0 ? _origDispatchMin : DispatchMin[stars];
            int max = stars <= 0 ? _origDispatchMax : DispatchMax[stars];
            // The game's fields are only written when their values actually differ.
            if (LawManager.OfficerDispatchMin != min) LawManager.OfficerDispatchMin = min;
            if (LawManager.OfficerDispatchMax != max) LawManager.OfficerDispatchMax = max;
        }
        catch { }
    }

    // Officers knocked out or killed near the player, polled a few times a second.
    private void ScanOfficers(PlayerCrimeData cd)
    {
        // Scans run at most four times a second.
        if (Time.time < _nextOfficerScan) return;
        _nextOfficerScan = Time.time + 0.25f;

        var officers = PoliceOfficer.Officers;
        if (officers == null) return;

        var pos = cd.transform.position;
        for (int i = 0; i < officers.Count; i++)
        {
            var o = officers[i];
            if (o == null) continue;
            var health = o.Health;
            if (health == null) continue;
            bool down = health.IsDead || health.IsKnockedOut;
            nint key = o.Pointer;

            if (!down)
            {
                _downedOfficers.Remove(key);
                continue;
            }
            // Count each officer once per time down, and only near the player.
            if (!_downedOfficers.Add(key)) continue;

            bool dead = health.IsDead;
            // Officers are marked before the distance check, so one downed beyond 60 m is not
            // counted later in the same time down.
            if (Vector3.Distance(o.transform.position, pos) > 60f) continue;

            _pendingCopDowns.Add((Time.time, dead));
        }
    }

    // Downed officers raise the stars: a kill to at least three, a knockout to at least
    // two, otherwise they add heat. They wait until the player has stars and are
    // dropped after eight seconds.
    private void ProcessCopDowns()
    {
        // Iterates backwards so that RemoveAt leaves the indexes still to be visited unchanged.
        for (int i = _pendingCopDowns.Count - 1; i >= 0; i--)
        {
            var (t, dead) = _pendingCopDowns[i];
            if (Time.time - t > 8f) { _pendingCopDowns.RemoveAt(i); continue; }
            // A down stays queued while the player has no stars, until its 8 s run out.
            if (Stars <= 0) continue;

            _pendingCopDowns.RemoveAt(i);
            int floor = dead ? 3 : 2;
            // For example, a kill at one star jumps to three. At three stars a kill adds 4 heat
            // against a threshold of 8, so two kills reach four.
            if (Stars < floor) SetStars(floor);
            else AddHeat(CopDownHeat);
        }
    }

    // Extra police waves at three stars and up while in pursuit.
    private void Reinforce(PlayerCrimeData cd)
    {
        // For example, at four stars a wave is called every 40 s. At one or two stars the table
        // holds 0 and nothing is called.
        if (!Reinforcements.Value || !_engaged) return;
        float every = ReinforceEvery[Stars];
        if (every <= 0f || Time.time < _nextReinforce) return;
        _nextReinforce = Time.time + every;
        try
        {
            var law = UnityEngine.Object.FindObjectOfType<LawManager>();
            if (law == null) return;
            // Grace is set before the call so that any pursuit change caused by the call is not
            // read back as a star change.
            _graceUntil = Time.time + 1.5f;
            law.PoliceCalled(Player.Local, new Evading());
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning($"Reinforcements failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The game's own multiplier is multiplied by this value in Patch_Accuracy. For example, five
    /// stars gives 1.3, and no stars or the setting turned off gives 1.
    /// </summary>
    internal float AccuracyMultiplier
    {
        get
        {
            if (!ScaleAccuracy.Value || Stars <= 0) return 1f;
            return AimMult[Stars];
        }
    }

    // Vanilla wanted text and icons, hidden while the mod is active. The arrest
    // progress bar is deliberately left alone.
    private void HideVanilla()
    {
        try
        {
            // The UI lookup is cached. It is searched again after an exception or a scene load
            // sets the cache to null.
            if (_vanillaUi == null) _vanillaUi = UnityEngine.Object.FindObjectOfType<CrimeStatusUI>();
            if (_vanillaUi == null) return;
            Hide(_vanillaUi.InvestigatingMask);
            Hide(_vanillaUi.UnderArrestMask);
            Hide(_vanillaUi.WantedMask);
            Hide(_vanillaUi.WantedDeadMask);
        }
        catch { _vanillaUi = null; }
    }

    private static void Hide(UnityEngine.Component c)
    {
        if (c != null && c.gameObject.activeSelf) c.gameObject.SetActive(false);
    }

    /// <summary>
    /// Only one key acts per frame, because each branch returns.
    /// </summary>
    private void HandleDebugKeys(PlayerCrimeData cd)
    {
        if (Keys.Pressed(KeyRaise.Value) && Stars < MaxStars)
        {
            SetStars(Stars + 1);
            _engaged = true;
            _graceUntil = Time.time + 1.5f;
            cd.RecordLastKnownPosition(true);
            if (cd.CurrentPursuitLevel < LevelFor(Stars))
                cd.SetPursuitLevel(LevelFor(Stars));
            return;
        }
        if (Keys.Pressed(KeyLower.Value) && Stars > 0)
        {
            if (Stars == 1) { ClearAll(cd); return; }
            Stars--;
            _heat = 0;
            _graceUntil = Time.time + 1.5f;
            // All recorded crimes are cleared so that StarsOnRecord cannot push the stars straight
            // back up once the grace period ends.
            cd.ClearCrimes();
            // Unlike raising, this sets the game's level directly, so it can move the level down.
            cd.SetPursuitLevel(LevelFor(Stars));
            return;
        }
        if (Keys.Pressed(KeyClear.Value) && Stars > 0)
        {
            ClearAll(cd);
        }
    }

    /// <summary>
    /// Unlike Escape, this also wipes the crime record, not only the pursuit.
    /// </summary>
    private void ClearAll(PlayerCrimeData cd)
    {
        int was = Stars;
        ResetState();
        _hud.OnCleared(was);
        cd.ClearCrimes();
        cd.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
        ApplyDispatch(0);
    }
}

// ---- Patches -------------------------------------------------------------

[HarmonyPatch(typeof(PlayerCrimeData), nameof(PlayerCrimeData.UpdateTimeout))]
internal static class Patch_UpdateTimeout
{
    // Block the vanilla LoS timeout entirely.
    private static bool Prefix(PlayerCrimeData __instance) =>
        WantedMod.Inst == null || !WantedMod.Inst.Enabled.Value || !WantedMod.IsLocal(__instance);
}

[HarmonyPatch(typeof(PlayerCrimeData), nameof(PlayerCrimeData.UpdateEscalation))]
internal static class Patch_UpdateEscalation
{
    /// <summary>
    /// Returning false skips the game's escalation for the local player while the mod is enabled.
    /// Other players' crime data still run the original.
    /// </summary>
    private static bool Prefix(PlayerCrimeData __instance) =>
        WantedMod.Inst == null || !WantedMod.Inst.Enabled.Value || !WantedMod.IsLocal(__instance);
}

[HarmonyPatch(typeof(PlayerCrimeData), "GetSearchTime")]
internal static class Patch_GetSearchTime
{
    /// <summary>
    /// While the local player has stars, the game's search time is replaced by the mod's
    /// SearchLimit.
    /// </summary>
    private static void Postfix(PlayerCrimeData __instance, ref float __result)
    {
        var m = WantedMod.Inst;
        if (m == null || !m.Enabled.Value || m.Stars <= 0 || !WantedMod.IsLocal(__instance)) return;
        __result = m.SearchLimit;
    }
}

[HarmonyPatch(typeof(PlayerCrimeData), nameof(PlayerCrimeData.GetShotAccuracyMultiplier))]
internal static class Patch_Accuracy
{
    /// <summary>
    /// Applies to the local player only, scaling the game's result rather than replacing it.
    /// </summary>
    private static void Postfix(PlayerCrimeData __instance, ref float __result)
    {
        var m = WantedMod.Inst;
        if (m == null || !m.Enabled.Value || !WantedMod.IsLocal(__instance)) return;
        __result *= m.AccuracyMultiplier;
    }
}

[HarmonyPatch(typeof(PlayerCrimeData), nameof(PlayerCrimeData.AddCrime))]
internal static class Patch_AddCrime
{
    /// <summary>
    /// Hands each crime recorded on the local player to OnCrimeAdded, which adds heat while wanted.
    /// </summary>
    private static void Postfix(PlayerCrimeData __instance, Crime crime)
    {
        if (WantedMod.Inst != null && WantedMod.IsLocal(__instance)) WantedMod.Inst.OnCrimeAdded(crime);
    }
}
