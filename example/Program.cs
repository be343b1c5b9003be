// The host's part: a small stand-in world, the mod loaded the way its loader does, and host
// events read one a line from standard input. See README for the lines it takes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Reads host events until standard input ends, so a piped script runs top to bottom and the
    /// program exits at its end.
    /// </summary>
    public static void Main()
    {
        Host.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A failing line, such as a number that does not parse or an officer index out of
            // range, prints its error and the loop goes on with the next line.
            try { Host.Do(line); }
            catch (Exception e) { Console.WriteLine($"cannot run \"{line}\": {e.Message}"); }
        }
    }
}

/// <summary>
/// Holds the world and the loaded mod as static state shared by every command; Start must run
/// before Do or Frame, which read Local, Ui and Mod.
/// </summary>
public static class Host
{
    /// <summary>
    /// Variable name under which the from command hands values to the player value RPCs.
    /// </summary>
    public const string Channel = "__s1wantedstars";
    public static MelonMod Mod;
    public static Player Local;
    public static CrimeStatusUI Ui;
    /// <summary>
    /// While on, each frame re-records the local player's last known position and zeroes its time
    /// since sighted, so the crime data never times out the pursuit.
    /// </summary>
    public static bool Sighted;
    /// <summary>
    /// Every object the host built; a scene change destroys every live object not in this set,
    /// other than children of the status UI.
    /// </summary>
    private static readonly HashSet<GameObject> World = new HashSet<GameObject>();
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Builds a fresh world and loads the mod into it. Time keeps running across starts.</summary>
    public static void Start()
    {
        // Clears what an earlier start left, including the static lists, which would otherwise
        // still hold the old players, officers and pressed keys.
        foreach (var go in GameObject.Live.ToArray()) UnityEngine.Object.Destroy(go);
        World.Clear();
        Player.PlayerList.Clear();
        PoliceOfficer.Officers.Clear();
        Input.Down.Clear();
        InstanceFinder.IsServer = true;
        Sighted = false;
        LawManager.OfficerDispatchMin = 1;
        LawManager.OfficerDispatchMax = 2;

        // Floor: a 2000 by 1 by 2000 cube centred half a unit down, so its top face is at y = 0.
        Add(GameObject.CreatePrimitive(PrimitiveType.Cube), new Vector3(0f, -0.5f, 0f)).transform.localScale = new Vector3(2000f, 1f, 2000f);
        // The local player must exist before the mod loads, and Ui must be set before Mask runs,
        // since each mask is parented to it.
        Local = AddPlayer(1, Vector3.zero, true);
        Add(new GameObject("LawManager"), Vector3.zero).AddComponent<LawManager>();
        Add(new GameObject("CombatManager"), Vector3.zero).AddComponent<CombatManager>();
        Ui = Add(new GameObject("CrimeStatusUI"), Vector3.zero).AddComponent<CrimeStatusUI>();
        Ui.InvestigatingMask = Mask("InvestigatingMask");
        Ui.UnderArrestMask = Mask("UnderArrestMask");
        Ui.WantedMask = Mask("WantedMask");
        Ui.WantedDeadMask = Mask("WantedDeadMask");
        // Officers start at 12 and about 17 units from the origin, with indexes 0 and 1 for the
        // down command.
        Officer(new Vector3(12f, 0f, 0f));
        Officer(new Vector3(-8f, 0f, 15f));

        // Loads the built mod from the program's folder, then gives it the scene load of Main with
        // build index 1.
        Mod = Loader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "S1WantedStars.dll")));
        Mod.OnSceneWasLoaded(1, "Main");
    }

    private static GameObject Add(GameObject go, Vector3 pos)
    {
        go.transform.position = pos;
        World.Add(go);
        return go;
    }

    private static Transform Mask(string name)
    {
        var t = Add(new GameObject(name), Vector3.zero).transform;
        t.SetParent(Ui.transform, false);
        return t;
    }

    /// <summary>
    /// Spawn registers the officer in PoliceOfficer.Officers; adding it to World also keeps it
    /// through scene changes, which officers the law manager dispatches do not get.
    /// </summary>
    private static PoliceOfficer Officer(Vector3 pos)
    {
        var o = PoliceOfficer.Spawn(pos);
        World.Add(o.gameObject);
        return o;
    }

    /// <summary>
    /// Ids are not checked, so a repeated id adds a second player, and the from command then finds
    /// the first one added.
    /// </summary>
    public static Player AddPlayer(int id, Vector3 pos, bool local)
    {
        var go = Add(new GameObject(local ? "LocalPlayer" : "Player" + id), pos);
        var p = go.AddComponent<Player>();
        p.NetworkObject = go.AddComponent<NetworkObject>();
        p.NetworkObject.ObjectId = id;
        p.CrimeData = go.AddComponent<PlayerCrimeData>();
        p.Health = new PlayerHealth { Player = p };
        p.Owner = new NetworkConnection { ClientId = id };
        p.IsLocalPlayer = local;
        Player.PlayerList.Add(p);
        if (local) Player.Local = p;
        return p;
    }

    /// <summary>One frame of 1/60 s: the game's crime-data update, then the mod's callbacks.</summary>
    public static void Frame()
    {
        Time.deltaTime = 1f / 60f;
        Time.time += Time.deltaTime;
        // Runs before the crime update, so a sighted frame ends with one frame since sighting,
        // well under the search time.
        if (Sighted) Local.CrimeData.RecordLastKnownPosition(true);
        foreach (var p in Player.PlayerList.ToArray()) p.CrimeData.Update();
        Mod.OnUpdate();
        Mod.OnLateUpdate();
        // Emptied just before OnGUI, so after a frame the list holds only that frame's HUD draws,
        // which status prints.
        GUI.Draws.Clear();
        Mod.OnGUI();
        // Keys added by the key command count as down for exactly one frame.
        Input.Down.Clear();
    }

    /// <summary>
    /// Runs seconds × 60 frames, rounded: 2.5 s gives 150 frames, 0.01 s gives 1.
    /// </summary>
    public static void Frames(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds * 60f); i++) Frame();
    }

    /// <summary>
    /// Parses with the invariant culture, so the decimal separator is always a point whatever the
    /// system locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, Inv);
    private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

    public static void Do(string line)
    {
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        switch (a[0])
        {
            // Each case also checks the word count; a line with the wrong count falls to default.
            case "frames" when a.Length == 2:
                for (int i = int.Parse(a[1], Inv); i > 0; i--) Frame();
                break;
            case "pursuit" when a.Length == 2:
                // The level name is matched ignoring case, e.g. "pursuit searching"; an unknown
                // name throws.
                Local.CrimeData.SetPursuitLevel(Enum.Parse<PlayerCrimeData.EPursuitLevel>(a[1], true));
                break;
            case "crime" when a.Length == 2:
                // The name is a class in Il2CppScheduleOne.Law, matched with case, e.g. "crime
                // Theft"; Crime itself also passes the check.
                var type = typeof(Crime).Assembly.GetType("Il2CppScheduleOne.Law." + a[1]);
                if (type == null || !typeof(Crime).IsAssignableFrom(type)) { Console.WriteLine($"no crime named {a[1]}"); break; }
                Local.CrimeData.AddCrime((Crime)Activator.CreateInstance(type));
                break;
            case "sighted" when a.Length == 2:
                Sighted = a[1] == "on";
                break;
            case "officer" when a.Length == 4:
                Officer(V(a, 1));
                Console.WriteLine($"officer {PoliceOfficer.Officers.Count - 1} at {V(a, 1)}");
                break;
            case "down" when a.Length == 3:
                // The index is the one officer and status print; "dead" kills the officer, any
                // other word knocks it out.
                var health = PoliceOfficer.Officers[int.Parse(a[1], Inv)].Health;
                if (a[2] == "dead") health.IsDead = true; else health.IsKnockedOut = true;
                break;
            case "wall" when a.Length == 7:
                // Words 1 to 3 are the centre, words 4 to 6 the size.
                Add(GameObject.CreatePrimitive(PrimitiveType.Cube), V(a, 1)).transform.localScale = V(a, 4);
                break;
            case "key" when a.Length == 2:
                if (Enum.TryParse(a[1], true, out KeyCode key)) Input.Down.Add(key);
                else Console.WriteLine($"no key named {a[1]}");
                break;
            case "shoot" when a.Length == 1:
                Console.WriteLine($"shot accuracy multiplier {Local.CrimeData.GetShotAccuracyMultiplier():0.###}");
                break;
            case "host" when a.Length == 2:
                // Any word but "on" makes this a client, which changes how the from command
                // delivers a value.
                InstanceFinder.IsServer = a[1] == "on";
                break;
            case "player" when a.Length == 5:
                AddPlayer(int.Parse(a[1], Inv), V(a, 2), false);
                break;
            case "from" when a.Length == 3:
                // As host, the value runs the server side of SendValue on that player; as a client
                // it arrives at the local player as if the host sent it, and the id only has to
                // exist.
                var from = Player.PlayerList.Find(p => p.NetworkObject.ObjectId == int.Parse(a[1], Inv));
                if (from == null) Console.WriteLine($"no player {a[1]}");
                else if (InstanceFinder.IsServer) from.RpcLogic___SendValue_2710490105(Channel, a[2], false);
                else Local.RpcLogic___ReceiveValue_3214932186(Local.Owner, Channel, a[2]);
                break;
            case "scene" when a.Length == 2:
                // The old scene's objects go; the host's world is rebuilt in place, and the new
                // scene starts the local crime data afresh: pursuit None, no crimes, just sighted.
                Local.CrimeData.TimeoutPursuit();
                Local.CrimeData.TimeSinceSighted = 0f;
                foreach (var go in GameObject.Live.ToArray())
                    if (!World.Contains(go) && !go.transform.IsChildOf(Ui.transform)) UnityEngine.Object.Destroy(go);
                Mod.OnSceneWasLoaded(0, a[1]);
                break;
            case "status" when a.Length == 1:
                Status();
                break;
            default:
                Console.WriteLine($"unknown line: {line}");
                break;
        }
    }

    private static void Status()
    {
        // Reads the mod's private Stars field and its Fx class's static Count by reflection, so if
        // either is missing status throws.
        var m = Mod.GetType();
        var fx = m.Assembly.GetType("S1WantedStars.Fx").GetProperty("Count").GetValue(null);
        Console.WriteLine($"stars {m.GetField("Stars", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Mod)}, " +
                          $"pursuit {Local.CrimeData.CurrentPursuitLevel}, " +
                          $"dispatch {LawManager.OfficerDispatchMin}-{LawManager.OfficerDispatchMax}, effects {fx}");
        for (int i = 0; i < PoliceOfficer.Officers.Count; i++)
        {
            var o = PoliceOfficer.Officers[i];
            // Null entries are skipped but keep their place, so the indexes printed still match
            // the down command.
            if (o == null) continue;
            var h = o.Health;
            Console.WriteLine($"officer {i} at {o.transform.position}: {(h.IsDead ? "dead" : h.IsKnockedOut ? "knocked out" : "up")}");
        }
        foreach (var p in Player.PlayerList)
            Console.WriteLine($"player {p.NetworkObject.ObjectId} at {p.transform.position}: health {p.Health.CurrentHealth:0.#}");
        foreach (var d in GUI.Draws)
            Console.WriteLine($"hud {d.Rect} {d.Color} {(d.Text ?? "texture " + d.Texture.width + "x" + d.Texture.height)}");
    }
}
