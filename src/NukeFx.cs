/*
 * Builds a falling-warhead strike and the mushroom cloud it leaves. The NukeFx constructor places
 * a red marked ground pad, a beacon beam and a warhead made of primitives high off to one side.
 * Each Tick moves the warhead along an eased line onto the pad, shrinks the inner ring, blinks the
 * beam and trails smoke. When the fall time is up, Detonate spawns a MushroomFx, a flash and a
 * boom at the ground point and calls the caller's callback. MushroomFx then animates its fireball,
 * shockwave ring, stem and cap from that point for 16 seconds. The static Incoming list holds the
 * warheads that have neither landed nor been killed.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace S1WantedStars;

/// <summary>
/// 6-star-only strike: a warhead falls from high up off to the side onto a marked ground pad and
/// detonates at GROUND Y (never in the air). All visuals are built from local primitives.
/// </summary>
internal sealed class NukeFx : Fx.IEffect
{
    /// <summary>
    /// Both pad rings are built at this radius; Tick then scales the inner one down toward the
    /// centre.
    /// </summary>
    public const float LethalRadius = 14f;  // radius of the marked pad
    /// <summary>
    /// Each constructor adds its instance here, and Detonate and Kill remove it.
    /// </summary>
    public static readonly List<NukeFx> Incoming = new();

    public readonly Vector3 Target;   // ground point
    /// <summary>
    /// This is the absolute Time.time of impact; Tick measures the fall with its own _t summed from
    /// dt, not with this value.
    /// </summary>
    public readonly float ImpactAt;
    private readonly float _fall;
    private readonly Vector3 _start;
    private readonly Action<Vector3> _onDetonate;
    private readonly GameObject _marker;
    private readonly GameObject _warhead;
    private readonly Transform _inner; // contracting pad ring
    private readonly Transform _beam;
    private float _t;
    private float _smoke;

    public NukeFx(Vector3 target, float fall, Action<Vector3> onDetonate)
    {
        Target = target;
        _fall = fall;
        _onDetonate = onDetonate;
        ImpactAt = Time.time + fall;

        // The warhead starts well off to the side and ABOVE the target.
        var a = Quaternion.Euler(0, Random.Range(0f, 360f), 0f) * Vector3.forward;
        // The start point is 140 m out on a random heading and 330 m up, so the warhead comes in
        // on a steep slant.
        _start = target + a * 140f + Vector3.up * 330f;

        // The pad root sits 0.15 m above the ground point, and the rings and the beam are its
        // children.
        _marker = Fx.Root("S1WS_NukeMarker", target + Vector3.up * 0.15f);
        var red = Fx.Mat(new Color(1f, 0.08f, 0.05f), glow: true);
        Ring(_marker.transform, LethalRadius, 40, red);

        // The inner ring is a child at local origin, so scaling it in x and z contracts it toward
        // the pad centre.
        var inner = Fx.Root("Inner", Vector3.zero).transform;
        inner.SetParent(_marker.transform, false);
        Ring(inner, LethalRadius, 40, Fx.Mat(new Color(1f, 0.55f, 0.1f), glow: true));
        _inner = inner;

        // A Unity cylinder is 2 units tall at scale 1, so a y-scale of 70 centred 70 m up makes a
        // beam that runs from the pad to 140 m.
        _beam = Fx.Part(PrimitiveType.Cylinder, _marker.transform, new Vector3(0, 70f, 0f),
            new Vector3(0.7f, 70f, 0.7f), Vector3.zero, red).transform;

        // ---- the falling warhead, built from nested primitives ----
        _warhead = Fx.Root("S1WS_Warhead", _start);
        // The body is laid along local +z, with the nose band at +0.6 and the exhaust at -2.8,
        // because Tick points the transform's forward along the direction of travel.
        var w = _warhead.transform;
        var body = Fx.Mat(new Color(0.36f, 0.38f, 0.36f));
        // fuselage
        Fx.Part(PrimitiveType.Capsule, w, Vector3.zero, new Vector3(1.1f, 2.6f, 1.1f),
            new Vector3(90, 0, 0), body);
        // nose band
        Fx.Part(PrimitiveType.Cylinder, w, new Vector3(0, 0, 0.6f), new Vector3(1.14f, 0.18f, 1.14f),
            new Vector3(90, 0, 0), Fx.Mat(new Color(0.95f, 0.8f, 0.1f)));
        // four tail fins, 90deg apart around the body axis
        for (int i = 0; i < 4; i++)
            Fx.Part(PrimitiveType.Cube, w, Quaternion.Euler(0f, 0f, i * 90f) * new Vector3(0, 0.75f, -2f),
                new Vector3(0.08f, 0.9f, 0.9f), new Vector3(0, 0, i * 90), body);
        // glowing exhaust at the tail
        Fx.Part(PrimitiveType.Sphere, w, new Vector3(0, 0, -2.8f), Vector3.one * 0.9f, Vector3.zero,
            Fx.Mat(new Color(1f, 0.6f, 0.15f), glow: true));
        Fx.AddLight(_warhead, LightType.Point, new Color(1f, 0.5f, 0.2f), 8f, 40f, 30f);

        // loud approaching whistle, pitched to the fall time (audible from afar)
        var s = Fx.Source(_warhead, 1f, 500f, false);
        // The pitch is 6.5 / fall: the 6.5 s fall gives pitch 1 and a 13 s fall gives 0.5, and any
        // fall under 1 s is treated as 1 s (pitch 6.5).
        s.pitch = 6.5f / Mathf.Max(1f, fall);
        s.clip = Fx.Whistle;
        s.Play();

        Incoming.Add(this);

        // A siren warns the local player when they are near the target.
        var p = Player.Local;
        // This is checked once, at launch, and only for the local player within 150 m of the
        // target.
        if (p != null && Vector3.Distance(p.transform.position, target) < 150f)
            Fx.PlayAt(Fx.Siren, p.transform.position, 0.8f, 0f);
    }

    /// <summary>
    /// Lays n flat cubes evenly around a circle, each turned to its angle so its width is tangent.
    /// cell is the arc length per segment and each cube fills 80% of it, leaving gaps; for radius
    /// 14 and n 40, cell ≈ 2.2 m and each cube is ≈ 1.76 m wide.
    /// </summary>
    private static void Ring(Transform parent, float radius, int n, Material m)
    {
        var cell = 2f * Mathf.PI * radius / n;
        for (int i = 0; i < n; i++)
        {
            var ang = i * 360f / n;
            var p = Quaternion.Euler(0, ang, 0) * new Vector3(0, 0, radius);
            Fx.Part(PrimitiveType.Cube, parent, p, new Vector3(cell * 0.8f, 0.12f, 0.45f),
                new Vector3(0, ang, 0), m);
        }
    }

    public bool Tick(float dt)
    {
        _t += dt;
        // f is the fall progress, from 0 at launch to 1 at impact.
        var f = Mathf.Clamp01(_t / _fall);
        // ease-in: it accelerates toward the ground
        var pos = Vector3.Lerp(_start, Target, f * f * 0.35f + f * 0.65f);
        var prev = _warhead.transform.position;
        _warhead.transform.position = pos;
        // On the first Tick, prev is _start.
        var fall = pos - prev; // direction of travel is "forward"
        // Below 1 cm of movement LookRotation would get a near-zero vector, so the previous
        // rotation is kept.
        if (fall.sqrMagnitude > 1e-4f)
            _warhead.transform.rotation = Quaternion.LookRotation(fall);

        // smoke tail
        _smoke -= dt;
        // A smoke puff is dropped every 0.05 s, 3 m behind the warhead along its forward axis, so
        // it trails the tail.
        if (_smoke <= 0f) { _smoke = 0.05f; Fx.Smoke(pos - _warhead.transform.forward * 3f, 2.2f, 3f); }

        // pad contracts as impact nears, beam blinks faster near the end
        var inv = Mathf.Max(0.02f, 1f - f);
        _inner.localScale = new Vector3(inv, 1f, inv);
        // The beam toggles every 0.25 s (4 steps a second). After 70% of the fall it toggles every
        // 0.1 s.
        _beam.gameObject.SetActive(((int)(_t * (f > 0.7f ? 10f : 4f))) % 2 == 0);

        // On the last frame f is 1, so the warhead has just been placed exactly on Target before
        // Detonate runs.
        if (_t >= _fall) { Detonate(); return false; }
        return true;
    }

    private void Detonate()
    {
        // Detonate does not destroy the marker or the warhead; only Kill does.
        Incoming.Remove(this);
        // the mushroom sits at ground level
        Fx.Add(new MushroomFx(Target));
        Fx.Add(new Fx.Flash(Target + Vector3.up * 10f, new Color(1f, 0.85f, 0.6f), 60f, 450f, 3f));
        Fx.PlayAt(Fx.Boom, Target, 1f, 1200f);
        StarHud.NukeFlash(Target);
        // Exceptions from the callback are logged, after the mushroom, flash, boom and HUD
        // flash have already been started.
        try { _onDetonate?.Invoke(Target); }
        catch (Exception ex) { WantedMod.Inst.LoggerInstance.Warning($"Nuke strike error: {ex.Message}"); }
    }

    public void Kill()
    {
        // List.Remove returns false when the item is absent, so calling this after Detonate is
        // harmless.
        Incoming.Remove(this);
        Fx.Destroy(_marker);
        Fx.Destroy(_warhead);
    }
}

/// <summary>The mushroom cloud: a stem that rises and a flattened cap that spreads and mushrooms.</summary>
internal sealed class MushroomFx : Fx.IEffect
{
    /// <summary>
    /// Tick returns false once _t reaches this value.
    /// </summary>
    private const float Life = 16f;
    private readonly GameObject _root;
    private readonly Transform _fireball, _ring, _stem, _capGlow;
    /// <summary>
    /// Slots 0-6 form the wide mid belt and slots 7-9 form the merged head (see Tick).
    /// </summary>
    private readonly Transform[] _cap = new Transform[10];
    private readonly Material _fireMat;
    private float _t;

    public MushroomFx(Vector3 ground)
    {
        _root = Fx.Root("S1WS_Mushroom", ground); // ground level
        var t = _root.transform;

        // Kill destroys this per-instance material along with the root.
        _fireMat = Fx.NewMat(new Color(1f, 0.75f, 0.3f), glow: true); // own it: it gets recolored over time
        _fireball = Fx.Part(PrimitiveType.Sphere, t, Vector3.up * 4f, Vector3.one,
            Vector3.zero, _fireMat).transform;
        _ring = Fx.Part(PrimitiveType.Cylinder, t, Vector3.up * 0.6f, new Vector3(1f, 0.15f, 1f),
            Vector3.zero, Fx.Mat(new Color(1f, 0.95f, 0.85f), glow: true)).transform;

        var smoke = Fx.Mat(new Color(0.36f, 0.3f, 0.26f));
        // The stem, afterglow and cap parts start at zero scale, and Tick sizes them from the
        // first frame.
        _stem = Fx.Part(PrimitiveType.Cylinder, t, Vector3.zero, Vector3.zero, Vector3.zero, smoke).transform;
        _capGlow = Fx.Part(PrimitiveType.Sphere, t, Vector3.zero, Vector3.zero, Vector3.zero,
            Fx.Mat(new Color(1f, 0.45f, 0.12f), glow: true)).transform;
        for (int i = 0; i < _cap.Length; i++)
            _cap[i] = Fx.Part(PrimitiveType.Sphere, t, Vector3.zero, Vector3.zero, Vector3.zero, smoke).transform;

        // burst of expanding puffs at the base
        for (int i = 0; i < 16; i++)
        {
            // The 16 puffs are spaced 22.5° apart, a full circle. Each starts 6 m out and 2 m up
            // and moves outward at 14 m/s.
            var d = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
            Fx.Add(new Fx.Puff(ground + d * 6f + Vector3.up * 2f, d * 14f + Vector3.up * 1.5f,
                11f, 9f, new Color(0.45f, 0.4f, 0.34f)));
        }
    }

    public bool Tick(float dt)
    {
        _t += dt;
        // fade is 1 until 12 s and then falls linearly to 0 at 16 s; at 14 s it is (16 - 14) / 4 =
        // 0.5.
        var fade = _t > 12f ? Mathf.Clamp01((Life - _t) / 4f) : 1f;

        // fireball: flash then faded
        var fb = _t < 0.5f ? Mathf.Lerp(1f, 26f, _t / 0.5f)
                           : Mathf.Lerp(26f, 0f, Mathf.Clamp01((_t - 0.5f) / 5f));
        _fireball.localScale = Vector3.one * fb;
        // The fireball rises 6 m/s for its first 5 s, from 4 m to 34 m above the ground.
        _fireball.localPosition = Vector3.up * (4f + Mathf.Min(_t, 5f) * 6f);
        // The colour shifts from pale yellow to deep red-orange over the first 3 s.
        Fx.SetColor(_fireMat,
            Color.Lerp(new Color(1f, 0.9f, 0.55f), new Color(0.8f, 0.2f, 0.05f),
                       Mathf.Clamp01(_t / 3f)), glow: true);

        // shockwave ring: saucer near the ground, expanding OUTWARD (huge), then hidden.
        if (_t < 1.8f)
        {
            const float MaxR = 170f;
            // The Unity cylinder is 1 unit wide at scale 1, so the ring grows from a 1 m to a 170
            // m diameter over 1.8 s.
            var k = Mathf.Lerp(1f, MaxR, _t / 1.8f);
            _ring.localScale = new Vector3(k, 0.15f, k);
        }
        else if (_ring.gameObject.activeSelf)
            _ring.gameObject.SetActive(false);

        // stem rises while the cap mushrooms out at the top
        var stemT = Mathf.Clamp01(_t / 4.5f);
        // The height eases out with 1 - (1 - s)², from 2 m to 50 m over 4.5 s; at s = 0.5 the
        // eased value is 0.75, giving 38 m.
        var stemH = Mathf.Lerp(2f, 50f, 1f - (1f - stemT) * (1f - stemT));
        var stemR = Mathf.Lerp(3f, 7f, stemT) * fade;
        // The y-scale is half the height because the cylinder is 2 units tall, and centring it at
        // half the height keeps its base on the ground. fade shrinks both radius and height during
        // the last 4 s.
        _stem.localScale = new Vector3(stemR, stemH * 0.5f * fade, stemR);
        _stem.localPosition = Vector3.up * stemH * 0.5f * fade;

        var capT = Mathf.Clamp01(_t / 4.5f);          // cap billows out over the stem
        var cappeak = Mathf.Lerp(6f, 17f, capT);
        var capSize = Mathf.Lerp(8f, 22f, capT) * fade;
        // a wide belt of lobes at the mid cap + a merged head at the top
        for (int i = 0; i < _cap.Length; i++)
        {
            // The mid-belt lobes are 360/7 ≈ 51.43° apart and the three head lobes are 120° apart,
            // and all of them turn at 6° per second.
            bool head = i >= 7;
            // two stacked belts: a wide mid belt + a merged head riding up inside it at `cappeak`
            var angle = i * (head ? 120f : 51.42857f) + _t * 6f;
            // Head lobes orbit at 45% of the belt radius and sit 0.35 × capSize above the stem
            // top.
            float reach = head ? cappeak * 0.45f : cappeak;
            _cap[i].localPosition = Quaternion.Euler(0, angle, 0) * new Vector3(0, 0, reach)
                 + Vector3.up * (stemH + (head ? capSize * 0.35f : 0f));
            _cap[i].localScale = new Vector3(capSize, capSize * 0.75f, capSize);
        }
        // afterglow ball under the cap
        var glow = Mathf.Clamp01(1f - _t / 7f) * cappeak * 1.4f;
        _capGlow.localPosition = Vector3.up * (stemH - 2f);
        _capGlow.localScale = new Vector3(glow, glow * 0.6f, glow);

        return _t < Life;
    }

    public void Kill()
    {
        Fx.Destroy(_root);
        // An exception from destroying the material is swallowed.
        try { Object.Destroy(_fireMat); } catch { }
    }
}
