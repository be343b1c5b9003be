/*
 * Mirrors other players' attack helicopters and strike effects from pipe-separated text messages.
 * Handle reads the tag in field 0 and the sender id in field 1, and skips messages carrying the
 * local player's own id. Depending on the tag, it updates a per-sender Ghost (pose, focus point,
 * firing burst), removes one, or builds RocketFx and NukeFx objects for Fx.Add. Tick runs every
 * frame from WantedMod.OnUpdate: it eases each ghost toward its last reported pose, fires during a
 * burst, and drops ghosts whose model is gone or whose "H" messages stopped. Forget empties the
 * table on scene load.
 */
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;

namespace S1WantedStars;

internal static class Remote
{
    /// <summary>
    /// Pos and Rot are the pose on screen, eased toward TargetPos and TargetRot from the latest
    /// "H". BurstLeft counts firing seconds down, and ShotTimer counts down to the next shot.
    /// </summary>
    private sealed class Ghost
    {
        public HeliModel Model;
        public Vector3 Pos, TargetPos, Focus;
        public Quaternion Rot, TargetRot;
        public float LastMsg, BurstLeft, ShotTimer;
    }

    private static readonly Dictionary<int, Ghost> Ghosts = new();

    public static void Handle(string msg)
    {
        string[] p = msg.Split('|');
        if (p.Length < 2) return;
        int id = Net.I(p[1]);
        if (id == Net.Id(Player.Local)) return;

        switch (p[0])
        {
            case "H":
                if (p.Length < 12) return;
                var pos = new Vector3(Net.F(p[2]), Net.F(p[3]), Net.F(p[4]));
                var rot = new Quaternion(Net.F(p[5]), Net.F(p[6]), Net.F(p[7]), Net.F(p[8]));
                var focus = new Vector3(Net.F(p[9]), Net.F(p[10]), Net.F(p[11]));
                // The new ghost is seeded with the reported pose so its model starts in place
                // rather than gliding in from the world origin.
                if (!Ghosts.TryGetValue(id, out var g) || g.Model == null || g.Model.Root == null)
                {
                    // (Re)create when the avatar was destroyed (scene change).
                    g = new Ghost { Model = new HeliModel(pos), Pos = pos, Rot = rot };
                    Ghosts[id] = g;
                }
                // Only "H" refreshes LastMsg, so a sender that stops sending it is dropped by Tick
                // after 4 s.
                g.TargetPos = pos; g.TargetRot = rot; g.Focus = focus; g.LastMsg = Time.time;
                break;

            case "G": // Gunship started shooting
                if (p.Length < 3) break;
                // This is ignored until an "H" has created the ghost. Zeroing ShotTimer makes the
                // first shot fire on the next Tick.
                if (Ghosts.TryGetValue(id, out var g2)) { g2.BurstLeft = Net.F(p[2]); g2.ShotTimer = 0f; }
                break;

            case "R": // Rocket
                if (p.Length < 8) break;
                Fx.Add(new RocketFx(new Vector3(Net.F(p[2]), Net.F(p[3]), Net.F(p[4])),
                                    new Vector3(Net.F(p[5]), Net.F(p[6]), Net.F(p[7])), null));
                break;

            case "N": // Nuke call
                if (p.Length < 6) break;
                Fx.Add(new NukeFx(new Vector3(Net.F(p[2]), Net.F(p[3]), Net.F(p[4])), Net.F(p[5]), null));
                break;

            case "HX": // Helicopter left
                if (Ghosts.TryGetValue(id, out var g3)) { g3.Model?.Destroy(); Ghosts.Remove(id); }
                break;
        }
    }

    public static void Tick(float dt)
    {
        if (Ghosts.Count == 0) return;
        // Removal waits until after the loop because the dictionary cannot change while it is
        // being enumerated. The list is only allocated when something dies.
        List<int> dead = null;
        foreach (var kv in Ghosts)
        {
            var g = kv.Value;
            if (g.Model == null || g.Model.Root == null || Time.time - g.LastMsg > 4f)
            {
                g.Model?.Destroy();
                (dead ??= new List<int>()).Add(kv.Key);
                continue;
            }
            // Each frame closes a fraction dt*8 of the remaining gap, about 13% per frame at 60
            // fps. The clamp stops overshoot when a frame is longer than 0.125 s.
            g.Pos = Vector3.Lerp(g.Pos, g.TargetPos, Mathf.Clamp01(dt * 8f));
            g.Rot = Quaternion.Slerp(g.Rot, g.TargetRot, Mathf.Clamp01(dt * 8f));
            g.Model.SetPose(g.Pos, g.Rot);
            g.Model.Tick(dt, g.Focus);

            if (g.BurstLeft > 0f)
            {
                g.BurstLeft -= dt; g.ShotTimer -= dt;
                // This catches up on long frames. With ShotTimer at 0 and dt of 0.2, the timer
                // reaches -0.2, three shots fire, and it ends at 0.05.
                while (g.ShotTimer <= 0f)
                {
                    g.ShotTimer += 1f / 12f;
                    var target = Net.Find(kv.Key);
                    // The aim is 1.1 m above the object found for the sender's id, or the focus
                    // point if none is found, scattered within 1.5 m.
                    Vector3 aim = (target != null ? target.transform.position + Vector3.up * 1.1f : g.Focus)
                                  + UnityEngine.Random.insideUnitSphere * 1.5f;
                    g.Model.Shot(aim);
                }
            }
        }
        if (dead != null) foreach (int id in dead) Ghosts.Remove(id);
    }

    public static void Forget() => Ghosts.Clear();
}
