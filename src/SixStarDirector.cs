/*
 * Runs the six-star helicopter from a single per-frame Tick. SetActive calls Begin or Leave only
 * on a change. Begin spawns a HeliModel if none is alive and schedules the first burst, rocket
 * salvo and nuke wave. Leave starts a 9 s fly-away, after which Tick destroys the model and
 * broadcasts "HX". While active, Tick learns the player's velocity, checks line of sight at 10 Hz,
 * orbits the seen or last-known position, then runs the gun, rockets and nukes, sending each pose
 * and attack through Net with the local player's id. Forget drops the model and the tracking state
 * at once, with no fly-away.
 */
using Il2CppFishNet.Object;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace S1WantedStars;

/// <summary>
/// Runs the 6-star attack helicopter: flight, gun bursts, rockets and nuke waves. Its pose and
/// every attack are broadcast so other players see the same helicopter.
/// </summary>
internal sealed class SixStarDirector
{
    /// <summary>
    /// Layer 2 is Unity's built-in Ignore Raycast layer.
    /// </summary>
    internal const int SolidMask = ~(1 << 2); // every layer except Ignore Raycast

    public bool Active { get; private set; }
    /// <summary>
    /// The value is refreshed only by the 10 Hz check in Tick and is cleared by Leave and Forget.
    /// </summary>
    public bool HeliSees { get; private set; }   // gameplay-relevant: does the heli's eye see the target?

    // ---- flight ----
    private HeliModel _heli;
    private Vector3 _pos, _vel;
    private float _orbit;
    private Vector3 _lastKnown;
    /// <summary>
    /// Starting at -999 makes the unseen time huge until Begin or a sighting sets a real time.
    /// </summary>
    private float _lastSeenTime = -999f;

    /// <summary>
    /// The gun cycles Idle to Aiming (1.1 s laser), Aiming to Firing (1.6 s), and Firing back to
    /// Idle with a random cooldown.
    /// </summary>
    private enum Gun { Idle, Aiming, Firing }
    private Gun _gun = Gun.Idle;
    private float _gunTimer, _nextBurst;
    private float _shotTimer;
    private float _nextRocket, _nextWave;
    private float _nextPose, _nextLos;
    /// <summary>
    /// This counts the warheads still to launch in the current wave, from 3 down to 0.
    /// </summary>
    private int _waveLeft;
    private float _waveTimer;

    private Vector3 _playerVel;
    private Vector3 _lastPlayerPos;
    private bool _havePlayerPos;
    private bool _leaving;
    private float _leaveTimer;

    /// <summary>
    /// p must not be null when on is true, because Begin reads its position.
    /// </summary>
    public void SetActive(bool on, Player p)
    {
        if (on == Active) return;
        Active = on;
        if (on) Begin(p); else Leave();
    }

    private void Begin(Player p)
    {
        var focus = p.transform.position;
        // A helicopter that is still alive, even one flying away, is reused; clearing _leaving
        // below turns it back into the attack from where it is.
        if (_heli == null || _heli.Root == null)
        {
            // Spawned far off on a random side, 70m up.
            var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            _pos = focus + dir * 240f + Vector3.up * 70f;
            _vel = Vector3.zero;
            _heli = new HeliModel(_pos);
        }
        _leaving = false;
        _lastKnown = focus;
        _lastSeenTime = Time.time;
        _gun = Gun.Idle;
        _nextBurst = Time.time + 6f;
        _nextRocket = Time.time + 9f;
        _nextWave = Time.time + 10f; // first nuke ~10s after 6 stars, then on cooldown
        _waveLeft = 0;
        _orbit = UnityEngine.Random.Range(0f, 6.28f);
        WantedMod.Inst.LoggerInstance.Msg("SIX STARS: attack helicopter inbound.");
    }

    /// <summary>
    /// The model is kept here, so Tick can fly it off and destroy it when _leaveTimer runs out.
    /// </summary>
    private void Leave()
    {
        HeliSees = false;
        _gun = Gun.Idle;
        _waveLeft = 0;
        if (_heli != null)
        {
            _heli.Laser(false, Vector3.zero);
            _leaving = true;
            _leaveTimer = 9f;
        }
    }

    /// <summary>Drops the helicopter and resets the tracking state.</summary>
    public void Forget()
    {
        Active = false;
        HeliSees = false;
        // The reference is dropped without calling Destroy.
        _heli = null;
        _leaving = false;
        _havePlayerPos = false;
    }

    /// <summary>Per-frame update.</summary>
    public void Tick(float dt, Player p)
    {
        // If the model's root has been destroyed elsewhere, the director forgets it and does
        // nothing this frame.
        if (_heli == null || _heli.Root == null) { _heli = null; return; }
        var me = Net.Id(p);

        // Flying away for ~9s.
        if (_leaving)
        {
            // The helicopter accelerates at 20 m/s² toward 40 m/s along its current heading (world
            // forward if nearly stopped) plus a 12 m/s climb.
            _vel = Vector3.MoveTowards(_vel,
                (_vel.sqrMagnitude > 1f ? _vel.normalized : Vector3.forward) * 40f + Vector3.up * 12f,
                20f * dt);
            _pos += _vel * dt;
            // A slerp factor of dt turns it slowly toward level flight along its velocity.
            _heli.SetPose(_pos, Quaternion.Slerp(_heli.Root.transform.rotation,
                Quaternion.LookRotation(Flat(_vel)), dt));
            // The look point is one second ahead along the velocity.
            _heli.Tick(dt, _pos + _vel);
            SendPose(me, _pos + _vel);
            if ((_leaveTimer -= dt) <= 0f)
            {
                _heli.Destroy();
                _heli = null;
                _leaving = false;
                // Tell the others the helicopter is gone.
                Net.Broadcast(Net.Fmt("HX", me));
            }
            return;
        }

        // The fly-away above runs even when the director is inactive or there is no player.
        if (!Active || p == null) return;

        var player = p.transform.position;
        var chest = player + Vector3.up * 1.1f;

        // Velocity learning so the prediction below knows how far the player travels across
        // the launch->impact delay.
        TrackVelocity(player, dt);

        // 10Hz line-of-sight check.
        if (Time.time >= _nextLos)
        {
            _nextLos = Time.time + 0.1f;
            HeliSees = Visible(_heli.Muzzle, chest, p);
        }
        // While HeliSees holds, the last-known point is refreshed every frame, not only at each
        // check.
        if (HeliSees) { _lastKnown = player; _lastSeenTime = Time.time; }

        var unseenFor = Time.time - _lastSeenTime;
        Fly(dt, HeliSees ? player : _lastKnown, unseenFor);

        // While it can't see you it flies to where it last saw you, and the gun lines up to
        // there instead of through a wall.
        var focus = HeliSees ? chest : _lastKnown;
        _heli.Tick(dt, focus);
        SendPose(me, focus);

        // The gun, rockets and nukes all read this frame's HeliSees and _lastSeenTime.
        GunTick(dt, p, chest, me);
        RocketTick(p, player, me);
        NukeTick(dt, player, me);
    }

    /// <summary>A police sighting refreshes the last known position.</summary>
    public void PoliceSighting(Vector3 player)
    {
        _lastKnown = player;
        _lastSeenTime = Time.time;
    }

    // ---- repositioning: orbit at standoff while in sight, widen the orbit while blind ----------

    private void Fly(float dt, Vector3 focus, float unseenFor)
    {
        // The orbit radius is 42 m while in sight and widens to 95 m over 25 s unseen; after 10 s
        // unseen it is lerp(42, 95, 0.4) ≈ 63 m.
        var desired = Mathf.Lerp(42f, 95f, Mathf.Clamp01(unseenFor / 25f));
        // The orbit angle advances 0.22 rad/s in sight and 0.32 rad/s once unseen for more than 1
        // s.
        _orbit += dt * (unseenFor > 1f ? 0.32f : 0.22f);

        var goal = focus + new Vector3(Mathf.Cos(_orbit), 0f, Mathf.Sin(_orbit)) * desired;
        var g = Fx.GroundY(goal, focus.y);
        // The goal height is the greater of 30 m above the focus and 28 m above the ground height
        // reported under the goal.
        goal.y = Mathf.Max(focus.y + 30f, g + 28f);
        // This is re-tested every frame, so the extra 25 m lasts only while the straight path to
        // the goal is blocked.
        if (Physics.Linecast(_pos, goal, SolidMask, QueryTriggerInteraction.Ignore))
            goal.y += 25f; // climb over a building rather than orbit through it

        var delta = goal - _pos;
        var dist = delta.magnitude;
        // Speed is capped at 34 m/s and scales with 0.9 × distance inside ≈ 37.8 m, so the
        // helicopter slows as it nears the goal.
        var desiredVel = dist > 0.1f ? (delta / dist) * Mathf.Min(34f, dist * 0.9f) : Vector3.zero;
        _vel = Vector3.MoveTowards(_vel, desiredVel, 16f * dt); // limited acceleration
        _pos += _vel * dt;

        // Nose faces the focus; the body banks with its velocity.
        var focusDir = Flat(focus - _pos);
        var facing = Quaternion.LookRotation(focusDir.sqrMagnitude > 0.01f ? focusDir : Vector3.forward);
        // The velocity is taken into the facing frame, with z forward and x sideways. Pitch is
        // 0.6° per m/s, capped at 18° (reached at 30 m/s forward), and roll is capped at 20°.
        var local = Quaternion.Inverse(facing) * _vel;
        var bank = Quaternion.Euler(
            Mathf.Clamp(local.z * 0.6f, -18f, 18f), 0f, Mathf.Clamp(-local.x * 0.6f, -20f, 20f));
        _heli.SetPose(_pos, Quaternion.Slerp(_heli.Root.transform.rotation, facing * bank, dt * 2.5f));
    }

    // Readings above 60m/s (teleports) are discarded.
    private void TrackVelocity(Vector3 player, float dt)
    {
        // The first call has no previous position and a zero dt would divide by zero, so both only
        // store the position.
        if (_havePlayerPos && dt > 0f)
        {
            var v = (player - _lastPlayerPos) / dt;
            // 3600 is 60² (m/s). A reading under it blends in with weight dt × 4, about 0.067 at
            // 60 fps, which smooths frame-to-frame jitter.
            if (v.sqrMagnitude < 3600f)
                _playerVel = Vector3.Lerp(_playerVel, v, Mathf.Clamp01(dt * 4f));
        }
        _lastPlayerPos = player;
        _havePlayerPos = true;
    }

    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    /// <summary>
    /// Does a shot LAND on the player? Any collider along the muzzle->chest line blocks it, except
    /// the player's own body and the vehicle they're in; a hit close to the target still counts.
    /// </summary>
    internal static bool Visible(Vector3 from, Vector3 to, Player p)
    {
        // Returns true when nothing solid lies on the line.
        if (!Physics.Linecast(from, to, out var h, SolidMask, QueryTriggerInteraction.Ignore))
            return true;
        var t = h.collider != null ? h.collider.transform : null;
        if (t == null) return true;
        if (t.IsChildOf(p.transform)) return true; // the player's own body
        try
        {
            // Any exception from the vehicle lookup is swallowed, and the graze test below
            // decides.
            NetworkObject v = p.CurrentVehicle; // the vehicle they are driving (usually null)
            if (v != null && t.IsChildOf(v.transform)) return true;
        }
        catch { }
        // A hit within √1.2 ≈ 1.1 m of the target point still counts as visible.
        return (h.point - to).sqrMagnitude < 1.2f; // glancing graze
    }

    /// <summary>
    /// The pose is sent at most 10 times a second, as the id, position xyz, rotation quaternion
    /// xyzw and focus xyz.
    /// </summary>
    private void SendPose(int me, Vector3 focus)
    {
        if (Time.time < _nextPose) return;
        _nextPose = Time.time + 0.1f;
        var q = _heli.Root.transform.rotation;
        Net.Broadcast(Net.Fmt("H", me, _pos.x, _pos.y, _pos.z,
            q.x, q.y, q.z, q.w, focus.x, focus.y, focus.z));
    }

    // ---- gun: 1.1s laser aim, 1.6s burst at 720 RPM, 3.5-5.5s cooldown between bursts ---------

    private void GunTick(float dt, Player p, Vector3 chest, int me)
    {
        // This distance is measured once per frame and is reused for every shot fired this frame.
        var dist = Vector3.Distance(_heli.Muzzle, chest);
        switch (_gun)
        {
            case Gun.Idle:
                if (HeliSees && dist < 160f && Time.time >= _nextBurst)
                { _gun = Gun.Aiming; _gunTimer = 1.1f; }
                break;

            case Gun.Aiming:
                // The laser is drawn only on frames when HeliSees is set.
                _heli.Laser(HeliSees, chest); // a barrel you ducked behind shows you nothing
                if ((_gunTimer -= dt) <= 0f)
                {
                    _heli.Laser(false, chest);
                    _gun = Gun.Firing;
                    _gunTimer = 1.6f;
                    // With the timer at zero, the first shot fires on the next Firing tick.
                    _shotTimer = 0f;
                    Net.Broadcast(Net.Fmt("G", me, 1.6f)); // tell the others a burst started
                }
                break;

            case Gun.Firing:
                _shotTimer -= dt;
                // The loop catches up on long frames: one shot every 1/12 s, so a 0.2 s frame
                // fires two or three shots and a 1.6 s burst fires about 19. Firing does not stop
                // if sight is lost, because FireShot rechecks line of sight for each shot.
                while (_shotTimer <= 0f)
                {
                    _shotTimer += 60f / 720f; // 720 RPM
                    FireShot(p, chest, dist);
                }
                if ((_gunTimer -= dt) <= 0f)
                {
                    _gun = Gun.Idle;
                    _nextBurst = Time.time + UnityEngine.Random.Range(3.5f, 5.5f);
                }
                break;
        }
    }

    private void FireShot(Player p, Vector3 chest, float dist)
    {
        // Hit chance drops with the player's speed and at long range.
        var los = Visible(_heli.Muzzle, chest, p);
        var speed = _playerVel.magnitude;
        // The chance is 0.5 when standing still and falls 0.035 per m/s, reaching the 0.1 floor
        // near 11.4 m/s. At 5 m/s it is 0.325, and beyond 90 m it is multiplied by 0.6.
        var hitChance = Mathf.Clamp(0.5f - speed * 0.035f, 0.1f, 0.5f)
                        * (dist > 90f ? 0.6f : 1f);

        Vector3 end;
        if (los && UnityEngine.Random.value < hitChance)
        {
            end = chest;
            // Damage is 6 × the HeliDamage setting, and exceptions from the damage call are
            // swallowed.
            try { p.Health.TakeDamage(6f * WantedMod.Inst.HeliDamage.Value, true, true); }
            catch { }
        }
        else
        {
            // A miss aims at a random point within 1.2 + 0.25 × speed of the chest (3.2 m at 8
            // m/s). The tracer ends at the first solid hit within 250 m, or at 250 m.
            var off = UnityEngine.Random.insideUnitSphere * (1.2f + speed * 0.25f);
            var miss = (chest + off - _heli.Muzzle).normalized;
            var far = _heli.Muzzle + miss * 250f;
            end = Physics.Raycast(_heli.Muzzle, miss, out var h, 250f, SolidMask, QueryTriggerInteraction.Ignore)
                ? h.point : far;
            // About 40% of misses leave a small dust puff where the tracer ends.
            if (UnityEngine.Random.value < 0.4f)
                Fx.Add(new Fx.Puff(end, Vector3.up * 1.5f, 0.9f, 0.6f, new Color(0.55f, 0.5f, 0.42f)));
        }

        _heli.Shot(end);
    }

    // ---- rockets: one per pod every 9-13s while in sight ------------------

    private void RocketTick(Player p, Vector3 player, int me)
    {
        // Rockets launch only while the helicopter sees the player, and both pods fire in the same
        // frame.
        if (!HeliSees || Time.time < _nextRocket) return;
        _nextRocket = Time.time + UnityEngine.Random.Range(9f, 13f);

        for (int pod = 0; pod < 2; pod++)
        {
            var start = pod == 0 ? _heli.PodLeft : _heli.PodRight;
            // Lead the target a little for their current speed, then a little miss.
            var tof = Vector3.Distance(start, player) / RocketFx.Speed;
            var aim = player + _playerVel * tof + UnityEngine.Random.insideUnitSphere * 3f;
            aim.y = Fx.GroundY(aim, player.y);

            // The local rocket calls Net.Explode at its hit point, and the "R" message carries the
            // same start and aim for the others.
            Fx.Add(new RocketFx(start, aim, hit => Net.Explode(hit, 6.5f, 55f, 1.5f, true)));
            Net.Broadcast(Net.Fmt("R", me, start.x, start.y, start.z, aim.x, aim.y, aim.z));
        }
    }

    // ---- NUKES: a wave every 19-24s (scaled), 3 rapid ones (~1.1s apart) per wave -------------

    /// <summary>Seconds a warhead takes to fall.</summary>
    public const float Fall = 6.5f;

    private void NukeTick(float dt, Vector3 player, int me)
    {
        // A running wave launches one warhead on the first tick (its timer starts at 0) and then
        // one every 1.1 s. While it runs, the wave scheduling below is skipped.
        if (_waveLeft > 0)
        {
            if ((_waveTimer -= dt) <= 0f)
            {
                _waveTimer = 1.1f;
                // _waveLeft is still 3 only for the wave's first warhead.
                LaunchNuke(player, me, first: _waveLeft == 3);
                _waveLeft--;
            }
            return;
        }

        if (Time.time < _nextWave) return;

        // Not in line of sight for a while: hold the next strike, check again shortly.
        if (Time.time - _lastSeenTime > 8f) { _nextWave = Time.time + 2f; return; }

        // The interval runs from the start of the wave; with a multiplier of 0.5 it is 9.5-12 s.
        _nextWave = Time.time + UnityEngine.Random.Range(19f, 24f) * WantedMod.Inst.NukeIntervalMultiplier.Value;
        _waveLeft = 3;
        _waveTimer = 0f;
    }

    private void LaunchNuke(Vector3 player, int me, bool first)
    {
        // The player counts as seen if sighted in the last 1.5 s, by the helicopter or by
        // PoliceSighting.
        var seen = Time.time - _lastSeenTime < 1.5f;
        var aim = seen
            ? player + _playerVel * (Fall * 0.75f) : _lastKnown; // lead the target while visible
        // The scatter radius is 2 m for the wave's first warhead, 9 m while seen, and 16 m around
        // the last-known point otherwise.
        var scatter = first ? 2f : seen ? 9f : 16f;
        var off = UnityEngine.Random.insideUnitCircle * scatter;
        aim = aim + new Vector3(off.x, 0f, off.y);
        aim.y = Fx.GroundY(aim, player.y); // always lands on the GROUND

        // The local warhead calls Detonate on landing, and the "N" message carries the aim and
        // fall time.
        Fx.Add(new NukeFx(aim, Fall, onDetonate: Detonate));
        Net.Broadcast(Net.Fmt("N", me, aim.x, aim.y, aim.z, Fall));
    }

    /// <summary>
    /// The nuke's damage: one big blast at ground zero plus a ring of six smaller blasts 15m out.
    /// </summary>
    internal static void Detonate(Vector3 at)
    {
        // The centre call sits 0.5 m above the ground and passes 260 × NukeDamage. The six ring
        // calls are 60° apart, each placed 0.8 m above the ground height at its own point, and
        // pass 60 × NukeDamage.
        var mul = WantedMod.Inst.NukeDamage.Value;
        Net.Explode(at + Vector3.up * 0.5f, 24f, 260f * mul, 4f, los: false);
        for (int i = 0; i < 6; i++)
        {
            var p = at + Quaternion.Euler(0f, i * 60f, 0f) * new Vector3(0f, 0f, 15f);
            p.y = Fx.GroundY(p, at.y) + 0.8f;
            Net.Explode(p, 10f, 60f * mul, 2f, los: true);
        }
    }
}
