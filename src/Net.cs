using System;
using System.Collections.Generic;
using S1 = Il2CppScheduleOne;
using UnityEngine;
using MelonLoader;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Connection;

namespace S1WantedStars;

/// <summary>
/// Multiplayer. Messages ride the player value RPCs: the generated
/// RpcLogic___SendValue_* / RpcLogic___ReceiveValue_* instance methods are patched
/// so that values on our channel are handled here instead of by the game.
/// </summary>
internal static class Net
{
    internal const string Channel = "__s1wantedstars";
    private static readonly Dictionary<int, (float Window, int Count)> ExplosionBudget = new Dictionary<int, (float, int)>();
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Multiplayer decides: host authority. Single player is always authoritative locally.</summary>
    public static bool IsServer
    {
        get { try { return InstanceFinder.IsServer; } catch { return true; } }
    }

    public static int Id(S1.PlayerScripts.Player p)
    {
        try { return p != null && p.NetworkObject != null ? p.NetworkObject.ObjectId : -1; }
        catch { return -1; }
    }

    public static S1.PlayerScripts.Player Find(int id)
    {
        var all = S1.PlayerScripts.Player.PlayerList;
        if (all == null) return null;
        for (int i = 0; i < all.Count; i++)
        {
            var p = all[i];
            if (p != null && Id(p) == id) return p;
        }
        return null;
    }

    public static void Patch(HarmonyLib.Harmony harmony, MelonLogger.Instance log)
    {
        var methods = typeof(S1.PlayerScripts.Player).GetMethods(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var send = System.Linq.Enumerable.FirstOrDefault(methods, m => m.Name.StartsWith("RpcLogic___SendValue_") && m.GetParameters().Length == 3);
        var recv = System.Linq.Enumerable.FirstOrDefault(methods, m => m.Name.StartsWith("RpcLogic___ReceiveValue_") && m.GetParameters().Length == 3);
        if (send == null || recv == null)
        {
            log.Warning("Player value RPCs not found: helicopter and nukes will only be seen by the wanted player.");
            return;
        }
        // Harmony binds __instance, variableName and value by name.
        harmony.Patch(send, prefix: new HarmonyMethod(typeof(Net), nameof(ServerPrefix)));
        harmony.Patch(recv, prefix: new HarmonyMethod(typeof(Net), nameof(ClientPrefix)));
    }

    /// <summary>Server side of the named send RPC: a value for our channel is an authority message.</summary>
    private static bool ServerPrefix(S1.PlayerScripts.Player __instance, string variableName, string value)
    {
        if (variableName != Channel) return true;
        try { OnServerMessage(__instance, value); }
        catch (Exception e) { WantedMod.Inst.LoggerInstance.Warning("Net (host): " + e.Message); }
        return false; // the game never sees values on our channel
    }

    /// <summary>Client side: an effect relayed by the host. Never send, or two clients would relay each other forever.</summary>
    private static bool ClientPrefix(string variableName, string value)
    {
        if (variableName != Channel) return true;
        try { Remote.Handle(value); }
        catch (Exception e) { WantedMod.Inst.LoggerInstance.Warning("Net (client): " + e.Message); }
        return false;
    }

    public static void Broadcast(string msg)
    {
        try
        {
            if (IsServer) RelayFromHost(msg, null);
            else S1.PlayerScripts.Player.Local?.SendValue(Channel, msg, false);
        }
        catch (Exception) { }
    }

    /// <summary>Host: forward to every connected player except one (the host itself or the originator).</summary>
    private static void RelayFromHost(string msg, S1.PlayerScripts.Player except)
    {
        var all = S1.PlayerScripts.Player.PlayerList;
        if (all == null) return;
        for (int i = 0; i < all.Count; i++)
        {
            var p = all[i];
            if (p == null || p.IsLocalPlayer) continue;
            if (except != null && p.Pointer == except.Pointer) continue;
            NetworkConnection c = p.Owner;
            if (c == null) continue;
            // Hosting the in-game way is a client-server session, so exactly one leg is real:
            // remote originator -> host (SendValue rides his connection), host local -> remote (this path).
            p.ReceiveValue(c, Channel, msg);
        }
    }

    /// <summary>
    /// Explosion with the vanilla small explosion data. On a client the request is sent to the
    /// host, which clamps it and runs it. CheckLoS=false lets it reach through walls.
    /// </summary>
    public static void Explode(Vector3 pos, float radius, float damage, float pushMult, bool los)
    {
        if (IsServer)
        {
            ExplodeOnHost(pos, radius, damage, pushMult, los);
            return;
        }
        try
        {
            S1.PlayerScripts.Player.Local?.SendValue(Channel,
                Fmt("E", pos.x, pos.y, pos.z, radius, damage, pushMult, los ? 1 : 0), false);
        }
        catch (Exception) { }
    }

    private static void ExplodeOnHost(Vector3 pos, float radius, float damage, float pushMult, bool los)
    {
        var cm = UnityEngine.Object.FindObjectOfType<S1.Combat.CombatManager>();
        if (cm == null) return;
        var data = S1.Combat.ExplosionData.DefaultSmall;
        data.DamageRadius = radius;
        data.MaxDamage = damage;
        data.PushForceRadius = Mathf.Max(data.PushForceRadius, radius * 1.6f);
        data.MaxPushForce *= pushMult;
        data.CheckLoS = los;
        data.ExplosionType = S1.Combat.EExplosionType.SecondaryExplosion;
        cm.CreateExplosion(pos, data);
    }

    /// <summary>Host: a message on our channel arrived from a player.</summary>
    private static void OnServerMessage(S1.PlayerScripts.Player sender, string msg)
    {
        if (!IsServer) return;
        if (msg.StartsWith("E|")) // client explosion request: rate-limited, clamped, then run here
        {
            int id = Id(sender);
            ExplosionBudget.TryGetValue(id, out var b);
            if (Time.time - b.Window > 10f) b = (Time.time, 0);
            if (++b.Count > 80) { ExplosionBudget[id] = b; return; }
            ExplosionBudget[id] = b;
            var f = msg.Split('|');
            if (f.Length < 8) return;
            Vector3 p = new Vector3(F(f[1]), F(f[2]), F(f[3]));
            float r = Mathf.Clamp(F(f[4]), 0.5f, 40f);
            float dmg = Mathf.Clamp(F(f[5]), 0f, 400f);
            float push = Mathf.Clamp(F(f[6]), 0f, 8f);
            ExplodeOnHost(p, r, dmg, push, f[7] == "1");
            return;
        }
        Remote.Handle(msg);
        RelayFromHost(msg, sender);
    }

    public static string Fmt(string tag, params object[] parts)
    {
        var sb = new System.Text.StringBuilder(tag);
        foreach (var p in parts) { sb.Append('|'); sb.Append(p is float ? ((float)p).ToString("0.##", Inv) : Convert.ToString(p, Inv)); }
        return sb.ToString();
    }

    public static float F(string s) => float.Parse(s, Inv);
    public static int I(string s) => int.Parse(s, Inv);
}
