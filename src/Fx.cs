/*
 * Keeps a list of short-lived cosmetic effects that advance each time Tick is called, removing and
 * destroying any effect whose own Tick returns false or throws. Helpers build the pieces those
 * effects use: colour-keyed cached materials on a URP shader or a cube's default material,
 * collider-free primitives that cast no shadow, lights without shadows, and mono clips synthesised
 * from noise and sine waves on first use. PlayAt, Smoke and any effect passed to Add only get
 * cleaned up while Tick keeps being called. Forget empties the list without destroying anything.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace S1WantedStars;

/// <summary>Cosmetic world effects: synthesised sounds, primitive models, lights and timed particles.</summary>
internal static class Fx
{
    /// <summary>
    /// Sole record of live effects. Entries leave only through Tick or Forget. Adding the same
    /// instance twice makes it tick twice per call.
    /// </summary>
    private static readonly List<IEffect> Effects = new List<IEffect>();

    public static int Count => Effects.Count;

    /// <summary>
    /// Returns the argument so a caller can register an effect and keep a typed reference in one
    /// expression.
    /// </summary>
    public static T Add<T>(T e) where T : IEffect
    {
        Effects.Add(e);
        return e;
    }

    public static void Tick(float dt)
    {
        // Walks backwards so RemoveAt(i) never shifts an entry that has not been visited yet.
        // Effects added during this loop land past the starting index and first tick on the next
        // call.
        for (int i = Effects.Count - 1; i >= 0; i--)
        {
            bool alive;
            // A throwing Tick counts as finished, so a broken effect is removed once instead of
            // failing on every call.
            try { alive = Effects[i].Tick(dt); }
            catch { alive = false; }
            if (!alive)
            {
                // Kill failures are swallowed so the entry is still removed.
                try { Effects[i].Kill(); } catch { }
                Effects.RemoveAt(i);
            }
        }
    }

    /// <summary>Drops references without destroying: used when a whole scene was unloaded.</summary>
    public static void Forget() => Effects.Clear();

    // ---- materials -------------------------------------------------------

    private static Material _fallback;
    private static Shader _lit;
    private static Shader _unlit;
    /// <summary>
    /// Set even when both lookups return null, so Shader.Find runs at most once per session.
    /// </summary>
    private static bool _shadersLooked;
    private static readonly Dictionary<long, Material> Cache = new Dictionary<long, Material>();

    private static void FindShaders()
    {
        if (_shadersLooked) return;
        _shadersLooked = true;
        _lit = Shader.Find("Universal Render Pipeline/Lit");
        _unlit = Shader.Find("Universal Render Pipeline/Unlit");
    }

    /// <summary>Shared, cached material per colour. Never destroyed so particle systems keep rendering.</summary>
    public static Material Mat(Color c, bool glow = false)
    {
        Color32 c32 = c;
        // Packs the 8-bit channels at bit offsets 33, 25, 17 and 9, with glow in bit 0, so no
        // fields overlap. Colours that round to the same Color32 share one material. For example,
        // opaque white without glow and with glow differ only in bit 0.
        long key = ((long)c32.r << 33) | ((long)c32.g << 25) | ((long)c32.b << 17) | ((long)c32.a << 9) | (glow ? 1 : 0);
        // The m != null test uses Unity's destroyed-object equality, so a material destroyed
        // elsewhere is rebuilt and re-cached.
        if (Cache.TryGetValue(key, out Material m) && m != null) return m;
        m = NewMat(c, glow);
        Cache[key] = m;
        return m;
    }

    public static Material NewMat(Color c, bool glow)
    {
        FindShaders();
        // Glowing colours prefer Unlit and solid ones prefer Lit, each falling back to the other
        // shader.
        Shader s = glow ? (_unlit ?? _lit) : (_lit ?? _unlit);
        Material m;
        if (s != null) m = new Material(s);
        else
        {
            // Used only when neither URP shader exists. It copies a primitive cube's material once
            // and then destroys the temporary cube.
            if (_fallback == null)
            {
                var tmp = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _fallback = new Material(tmp.GetComponent<Renderer>().sharedMaterial);
                UnityEngine.Object.Destroy(tmp);
            }
            m = new Material(_fallback);
        }
        // Keeps materials alive through unused-asset unloading, as the cache and live particles
        // still reference them.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        SetColor(m, c, glow);
        return m;
    }

    public static void SetColor(Material m, Color c, bool glow)
    {
        // Sets both the URP and the legacy colour property, so the colour applies whichever shader
        // was chosen.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (glow && m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            // Emission is driven at twice the base colour so glowing parts read brighter than lit
            // ones.
            m.SetColor("_EmissionColor", c * 2.0f);
        }
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.35f);
    }

    // ---- primitives ------------------------------------------------------

    public static GameObject Part(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 scale, Vector3 euler, Material mat)
    {
        var go = GameObject.CreatePrimitive(type);
        var col = go.GetComponent<Collider>();
        // Removes the collider so parts never block physics queries or players. Unity's Destroy
        // takes effect at the end of the frame.
        if (col != null) UnityEngine.Object.Destroy(col);
        go.name = "S1WS_Part";
        var t = go.transform;
        // Passing false keeps the local values below relative to the parent. With a null parent
        // they are world values.
        if (parent != null) t.SetParent(parent, false);
        t.localPosition = localPos;
        t.localScale = scale;
        t.localRotation = Quaternion.Euler(euler);
        var r = go.GetComponent<Renderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }

    public static GameObject Root(string name, Vector3 pos) =>
        new GameObject(name) { transform = { position = pos } };

    public static Light AddLight(GameObject go, LightType type, Color c, float intensity, float range, float spot = 30f)
    {
        var l = go.AddComponent<Light>();
        l.type = type;
        l.color = c;
        l.intensity = intensity;
        l.range = range;
        // Only spot lights use the cone angle.
        if (type == LightType.Spot) l.spotAngle = spot;
        l.shadows = LightShadows.None;
        return l;
    }

    public static void Destroy(GameObject go)
    {
        try { if (go != null) UnityEngine.Object.Destroy(go); } catch { }
    }

    /// <summary>Y coordinate of the ground under a point (ray 120 m up, 400 m down).</summary>
    public static float GroundY(Vector3 p, float fallback)
    {
        // Casts 400 m down from 120 m above p, so it finds surfaces from 120 m above to 280 m
        // below the point, on SolidMask only and ignoring triggers.
        if (Physics.Raycast(p + Vector3.up * 120f, Vector3.down, out RaycastHit h, 400f, SixStarDirector.SolidMask, QueryTriggerInteraction.Ignore))
            return h.point.y;
        return fallback;
    }

    // ---- sounds ----------------------------------------------------------

    private const int Rate = 22050;
    /// <summary>
    /// Fixed seed, so the noise depends only on the order in which clips are first built.
    /// </summary>
    private static readonly System.Random Rng = new System.Random(1234);
    private static AudioClip _rotor, _gun, _siren, _whistle, _boom, _whoosh;

    /// <summary>
    /// Each clip is synthesised on first access and reused after that.
    /// </summary>
    public static AudioClip Rotor => _rotor ?? (_rotor = MakeRotor());
    public static AudioClip Gun => _gun ?? (_gun = MakeGun());
    public static AudioClip Siren => _siren ?? (_siren = MakeSiren());
    public static AudioClip Whistle => _whistle ?? (_whistle = MakeWhistle());
    public static AudioClip Boom => _boom ?? (_boom = MakeBoom());
    public static AudioClip Whoosh => _whoosh ?? (_whoosh = MakeWhoosh());

    /// <summary>
    /// Uniform white noise in [-1, 1).
    /// </summary>
    private static float Noise() => (float)(Rng.NextDouble() * 2 - 1);

    private static AudioClip Clip(string name, float[] data)
    {
        // Mono, non-streamed clip whose length in samples equals the array length.
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(new Il2CppStructArray<float>(data), 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    /// <summary>Helicopter: ~17 blade passes per second with a wobbling tail rotor.</summary>
    private static AudioClip MakeRotor()
    {
        // 17, 51 and 1309 Hz all fit a whole number of cycles in one second, so the loop has no
        // seam.
        int n = Rate; // 1 s loop, integer number of pulses
        float[] d = new float[n];
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Clamping negative halves and raising to the 10th power turns the 17 Hz sine into
            // narrow thumps.
            float pulse = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(2 * Mathf.PI * 17f * t)), 10f);
            // One-pole low-pass of white noise. A smaller coefficient gives a darker rumble.
            lp += (Noise() - lp) * 0.08f;
            float tail = Mathf.Sin(2 * Mathf.PI * 51f * t) * 0.18f;
            float hiss = Mathf.Sin(2 * Mathf.PI * 1309f * t) * 0.025f;
            d[i] = lp * 3.2f * pulse + tail + hiss + lp * 0.35f;
        }
        return Clip("s1ws_rotor", d);
    }

    private static AudioClip MakeGun()
    {
        // 0.11 s × 22050 truncates to 2425 samples.
        int n = (int)(0.11f * Rate);
        float[] d = new float[n];
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            lp += (Noise() - lp) * 0.35f;
            float crack = lp * 0.9f + Mathf.Sin(2 * Mathf.PI * 95f * t) * 0.6f;
            // Decays by exp(-38t), down to about 1.5% at the last sample.
            d[i] = crack * Mathf.Exp(-t * 38f);
        }
        return Clip("s1ws_gun", d);
    }

    /// <summary>Police wail: clipped tone sweeping 520-980 Hz, 3 s with short fades.</summary>
    private static AudioClip MakeSiren()
    {
        int n = 3 * Rate;
        float[] d = new float[n];
        float phase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Frequency swings between 520 and 980 Hz at 0.9 cycles per second.
            float f = Mathf.Lerp(520f, 980f, 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * 0.9f * t));
            // Accumulating phase keeps the waveform continuous while the frequency moves.
            // Evaluating sin(2πft) directly would jump.
            phase += 2 * Mathf.PI * f / Rate;
            float tri = Mathf.Sin(phase);
            // Overdriving by 2.5 and clipping squares the tone. Volume fades in over the first
            // 0.125 s and out over the last 0.25 s.
            d[i] = Mathf.Clamp(tri * 2.5f, -1f, 1f) * 0.30f * Mathf.Min(1f, t * 8f) * Mathf.Min(1f, (3f - t) * 4f);
        }
        return Clip("s1ws_siren", d);
    }

    private static AudioClip MakeWhistle()
    {
        float len = 6.5f;
        int n = (int)(len * Rate);
        float[] d = new float[n];
        float phase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float u = t / len;
            // Squaring u makes the pitch fall slowly, then faster. At half length u² is 0.25,
            // giving 2400 − 0.25 × 1880 = 1930 Hz.
            float f = Mathf.Lerp(2400f, 520f, u * u);
            phase += 2 * Mathf.PI * f / Rate;
            // Fades in over the first 0.5 s and ends at full level.
            d[i] = Mathf.Sin(phase) * 0.35f * Mathf.Min(1f, t * 2f);
        }
        return Clip("s1ws_whistle", d);
    }

    private static AudioClip MakeBoom()
    {
        float len = 5f;
        int n = (int)(len * Rate);
        float[] d = new float[n];
        float lp = 0f, lp2 = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            lp += (Noise() - lp) * 0.02f;
            // A second low-pass on the first leaves only the deepest rumble.
            lp2 += (lp - lp2) * 0.05f;
            // Rises over 1/60 s, then decays by exp(-0.9t), down to about 1.1% at 5 s.
            float env = Mathf.Min(1f, t * 60f) * Mathf.Exp(-t * 0.9f);
            d[i] = Mathf.Clamp((lp * 14f + lp2 * 20f + Mathf.Sin(2 * Mathf.PI * 32f * t) * 0.5f) * env, -1f, 1f);
        }
        return Clip("s1ws_boom", d);
    }

    private static AudioClip MakeWhoosh()
    {
        float len = 0.9f;
        int n = (int)(len * Rate);
        float[] d = new float[n];
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            lp += (Noise() - lp) * 0.15f;
            // Rises over 0.05 s, then decays by exp(-3t).
            d[i] = lp * 1.6f * Mathf.Min(1f, t * 20f) * Mathf.Exp(-t * 3f);
        }
        return Clip("s1ws_whoosh", d);
    }

    public static AudioSource Source(GameObject go, float volume, float maxDist, bool loop, AudioClip clip = null)
    {
        var s = go.AddComponent<AudioSource>();
        s.playOnAwake = false;
        // A positive maxDist makes the source fully 3D. Zero or less makes it 2D.
        s.spatialBlend = maxDist > 0 ? 1f : 0f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = 8f;
        // Clamped to at least 10 so the linear rolloff range stays above the 8 m minDistance.
        s.maxDistance = Mathf.Max(10f, maxDist);
        s.dopplerLevel = 0f;
        s.volume = volume;
        s.loop = loop;
        if (clip != null)
        {
            s.clip = clip;
            // Only looping clips start here. Non-looping sources wait for the caller to play them.
            if (loop) s.Play();
        }
        return s;
    }

    /// <summary>Fire-and-forget positional one-shot that cleans itself up after the clip length.</summary>
    public static void PlayAt(AudioClip clip, Vector3 pos, float volume, float maxDist)
    {
        var go = Root("S1WS_Sound", pos);
        var s = Source(go, volume, maxDist, false);
        s.PlayOneShot(clip, 1f);
        // Destroys the host object 0.2 s after the clip would end. This cleanup depends on Tick
        // being called.
        Add(new Timed(go, clip.length + 0.2f));
    }

    // ---- particles -------------------------------------------------------

    /// <summary>Grey-dark volumetric puff that rises and fades: for combustion trails and cloud stems.</summary>
    public static void Smoke(Vector3 pos, float size, float life)
    {
        // The 900 cap counts every registered effect, not just puffs.
        if (Effects.Count > 900) return;
        Add(new Puff(pos,
            new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 1.2f, UnityEngine.Random.Range(-0.6f, 0.6f)),
            size, life, new Color(0.32f, 0.32f, 0.33f)));
    }

    internal interface IEffect
    {
        /// <summary>
        /// Returns false when finished. Tick then calls Kill once and drops the effect.
        /// </summary>
        bool Tick(float dt);
        void Kill();
    }

    /// <summary>Destroys its GameObject after a number of seconds.</summary>
    internal sealed class Timed : IEffect
    {
        private readonly GameObject _go;
        private float _t;
        public Timed(GameObject go, float life) { _go = go; _t = life; }
        /// <summary>
        /// Decrements before comparing, so a life of 0 or less ends on the first tick.
        /// </summary>
        public bool Tick(float dt) => (_t -= dt) > 0f;
        public void Kill() => Destroy(_go);
    }

    internal sealed class Puff : IEffect
    {
        private readonly GameObject _go;
        private readonly Vector3 _vel;
        private readonly float _life, _size;
        private float _t;

        public Puff(Vector3 pos, Vector3 vel, float size, float life, Color c, bool glow = false)
        {
            // Starts at 30% of full size, matching Tick's curve at k = 0.
            _go = Part(PrimitiveType.Sphere, null, pos, Vector3.one * size * 0.3f, Vector3.zero, Mat(c, glow));
            _vel = vel; _life = life; _size = size;
        }

        public bool Tick(float dt)
        {
            _t += dt;
            float k = _t / _life;
            _go.transform.position += _vel * dt;
            // Grows from 0.3 to 1 over the first quarter of life, then shrinks linearly to 0. At k
            // = 0.625 the scale is 1 − 0.375/0.75 = 0.5.
            float s = k < 0.25f ? Mathf.Lerp(0.3f, 1f, k / 0.25f) : Mathf.Lerp(1f, 0f, (k - 0.25f) / 0.75f);
            _go.transform.localScale = Vector3.one * _size * s;
            return _t < _life;
        }

        public void Kill() => Destroy(_go);
    }

    /// <summary>Thin unlit beam between two points (tracer, laser, weapon aim line).</summary>
    internal sealed class Beam : IEffect
    {
        private readonly GameObject _go;
        private float _t;
        public Beam(Vector3 a, Vector3 b, float width, Color c, float life)
        {
            Vector3 d = b - a;
            // The cube sits at the midpoint with its local z scaled to the segment length, at
            // least 0.01.
            _go = Part(PrimitiveType.Cube, null, a + d * 0.5f, new Vector3(width, width, Mathf.Max(0.01f, d.magnitude)), Vector3.zero, Mat(c, true));
            // LookRotation points local z along the segment. It is skipped for near-zero segments,
            // which leave the cube unrotated.
            if (d.sqrMagnitude > 1e-4f) _go.transform.rotation = Quaternion.LookRotation(d);
            _t = life;
        }
        public bool Tick(float dt) => (_t -= dt) > 0f;
        public void Kill() => Destroy(_go);
    }

    /// <summary>Point light that dies in a fraction of a second.</summary>
    internal sealed class Flash : IEffect
    {
        private readonly GameObject _go;
        private readonly Light _l;
        private readonly float _i0, _life;
        private float _t;

        public Flash(Vector3 pos, Color c, float intensity, float range, float life)
        {
            _go = Root("S1WS_Flash", pos);
            _l = AddLight(_go, LightType.Point, c, intensity, range);
            _i0 = intensity; _life = life;
        }

        public bool Tick(float dt)
        {
            _t += dt;
            // Intensity falls linearly from its starting value to 0 over the lifetime.
            _l.intensity = _i0 * Mathf.Clamp01(1f - _t / _life);
            return _t < _life;
        }

        public void Kill() => Destroy(_go);
    }
}
