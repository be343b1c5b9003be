using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppScheduleOne.PlayerScripts;
using S1WantedStars;
using UnityEngine;
using Xunit;

// The mod and the stand-in world are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts a fresh world with the mod loaded as the example host does, and reads its console.</summary>
public abstract class World : IDisposable
{
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _out = Console.Out;

    protected World()
    {
        Console.SetOut(_log);
        Host.Start();
    }

    public void Dispose() => Console.SetOut(_out);

    protected static WantedMod Mod => (WantedMod)Host.Mod;
    protected static PlayerCrimeData Cd => Host.Local.CrimeData;
    protected static PlayerCrimeData.EPursuitLevel Level => Cd.CurrentPursuitLevel;
    protected static float Health => Host.Local.Health.CurrentHealth;
    protected string Log => _log.ToString();

    protected static void Do(params string[] lines)
    {
        foreach (var l in lines) Host.Do(l);
    }

    protected static void Run(float seconds) => Host.Frames(seconds);

    /// <summary>Presses a key for one frame, n times.</summary>
    protected static void Press(string key, int n = 1)
    {
        for (int i = 0; i < n; i++) Do("key " + key, "frames 1");
    }

    protected int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

    protected static bool Alive(string name) => GameObject.Live.Any(g => g.name == name);
}
