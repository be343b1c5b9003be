/*
 * Draws the wanted-level HUD with Unity's immediate-mode GUI and builds the procedural visuals for
 * the pursuit. StarHud is driven by OnGained, OnCleared and the static NukeFlash, which record
 * Time.time so that Draw can work out blink and fade phases from elapsed time; Draw also reads
 * WantedMod settings and NukeFx.Incoming. HeliModel assembles a helicopter from primitives through
 * Fx helpers; its owner places it with SetPose and animates it with Tick. RocketFx is an
 * Fx.IEffect whose Tick moves a rocket along a fixed straight line until it hits something, passes
 * its target or times out, then explodes and reports the point.
 */
using System;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace S1WantedStars
{
    /// <summary>
    /// Keeps the times of the last gain, clear and flash. The starting value -100 means "long ago",
    /// so every elapsed-time window test fails until an event stores a real time.
    /// </summary>
    internal sealed class StarHud
    {
        /// <summary>
        /// Side length of the generated star texture in pixels; BuildStar takes 16 samples per
        /// pixel, so generation costs 128*128*16 point-in-polygon tests for each of the two
        /// polygons.
        /// </summary>
        private const int TexSize = 128;
        private static readonly Color White = new Color(1f, 1f, 1f, 1f);
        private static readonly Color Grey = new Color(0.42f, 0.46f, 0.52f, 1f);
        /// <summary>
        /// Colour for slots above the current level: translucent grey, regardless of the tint
        /// passed to SlotColor.
        /// </summary>
        private static readonly Color Empty = new Color(0.55f, 0.55f, 0.55f, 0.28f);

        private Texture2D _tex;
        private float _gainTime = -100f;
        private int _gainFrom, _gainTo;
        private float _clearTime = -100f;
        private int _clearedStars;

        /// <summary>
        /// Static because NukeFlash is static and has no instance, so every StarHud shares one
        /// flash.
        /// </summary>
        private static float _flashTime = -100f;
        private static float _flashStrength;
        private Texture2D _white;
        private GUIStyle _warnStyle;

        /// <summary>
        /// Clearing _clearTime makes a new gain cancel any clear animation that is still running.
        /// </summary>
        public void OnGained(int from, int to) { _gainFrom = from; _gainTo = to; _gainTime = Time.time; _clearTime = -100f; }
        /// <summary>
        /// A clear from zero stars is ignored, so nothing blinks when no stars were held.
        /// </summary>
        public void OnCleared(int had) { if (had <= 0) return; _clearedStars = had; _clearTime = Time.time; }

        public static void NukeFlash(Vector3 at)
        {
            var p = Player.Local;
            if (p == null) return;
            var d = Vector3.Distance(p.transform.position, at);
            // Strength falls off linearly with distance: d = 39 or less gives 1 (1.15 - 0.15), d =
            // 130 gives 0.65, and d = 299 or more gives 0, which skips the flash.
            var strength = Mathf.Clamp01(1.15f - d / 260f);
            if (strength <= 0f) return;
            // A second blast within one second keeps the brighter of the two strengths; otherwise
            // the new strength replaces the old one.
            var recent = Time.time - _flashTime < 1f;
            _flashTime = Time.time;
            _flashStrength = Mathf.Max(strength, recent ? _flashStrength : 0f);
        }

        public void Draw(WantedMod m)
        {
            // The flash and the strike warning are drawn before the zero-star early return, so
            // they show even with no wanted level.
            DrawFlash();
            DrawNukeWarning();

            var stars = m.Stars;
            var sinceClear = Time.time - _clearTime;
            // After a clear, the stars stay on screen for 2.4 s to play the clear animation; a
            // later gain resets _clearTime and ends this window.
            var clearing = stars == 0 && sinceClear < 2.4f;
            if (stars == 0 && !clearing) return;
            if (_tex == null) _tex = BuildStar();

            // At 1080p with HudScale 1, k = 1, so each star is 38 px with a 2 px gap. HudScale is
            // floored at 0.2 so the stars cannot shrink to nothing.
            var k = Screen.height / 1080f * Mathf.Max(0.2f, m.HudScale.Value);
            var size = 38f * k;
            var gap = 2f * k;
            // The offsets scale with screen height only, not with HudScale, so the row stays
            // anchored at the same proportional spot on any resolution.
            var right = Screen.width - m.HudOffsetX.Value * (Screen.height / 1080f);
            var top = m.HudOffsetY.Value * (Screen.height / 1080f);

            // The row is 5 stars and 4 gaps wide, so at k = 1 it starts 198 px left of the right
            // anchor.
            var start = right - 5 * size - 4 * gap;
            var prev = GUI.color;
            for (var i = 0; i < 5; i++)
            {
                // Slots count from the right: i = 0 is slot 5 and i = 4 is slot 1, so the first
                // star gained lights up at the right end.
                var fromRight = 5 - i;
                GUI.color = SlotColor(m, fromRight, stars, clearing, sinceClear, White);
                GUI.DrawTexture(new Rect(start + i * (size + gap), top, size, size), _tex);
            }

            // A larger red sixth star appears to the left of the row at six or more stars, or
            // while clearing from six or more.
            if (stars >= 6 || (clearing && _clearedStars >= 6))
            {
                var sz = size * 1.2f;
                var red = new Color(1f, 0.12f, 0.1f, 1f);
                var c = SlotColor(m, 6, stars, clearing, sinceClear, red);
                // While seen, the sixth star pulses towards pink at 10 rad/s, about 0.63 s per
                // cycle.
                if (!clearing && m.Seen)
                    c = Color.Lerp(red, new Color(1f, 0.6f, 0.55f), 0.5f + 0.5f * Mathf.Sin(Time.time * 10f));
                GUI.color = c;
                // At k = 1 the red star is 45.6 px, sits 6 px left of the row and is raised 3.8 px
                // so it is centred on the smaller stars.
                GUI.DrawTexture(new Rect(start - gap * 3f - sz, top - (sz - size) * 0.5f, sz, sz), _tex);
            }

            GUI.color = prev;
        }

        /// <summary>
        /// Chooses a slot's colour. The order matters: the clear animation overrides everything,
        /// then newly gained slots, then the "not seen" blink, and finally solid on.
        /// </summary>
        private Color SlotColor(WantedMod m, int fromRight, int stars, bool clearing, float sinceClear, Color on)
        {
            // Dimmed version of the tint: white becomes (0.47, 0.51, 0.57), and the red of the
            // sixth star becomes about (0.47, 0.105, 0.102).
            var off = new Color(on.r * 0.42f + 0.05f, on.g * 0.46f + 0.05f, on.b * 0.52f + 0.05f, 1f);
            Color c;
            if (clearing)
            {
                // Slots that were held before the clear alternate every 0.2 s between the tint and
                // fully transparent; the other slots show Empty.
                c = fromRight <= _clearedStars ? (Blink(sinceClear, 0.2f) ? on : new Color(1f, 1f, 1f, 0f)) : Empty;
                // Full opacity until 2.0 s, then a linear fade to zero at 2.4 s; at 2.2 s the
                // alpha is halved.
                c.a *= Mathf.Clamp01((2.4f - sinceClear) / 0.4f);
            }
            else if (fromRight <= stars)
            {
                var age = Time.time - _gainTime;
                // Only the newly added slots flash, every 0.12 s for 2 s. For example, going from
                // 2 to 4 stars flashes slots 3 and 4, while slots 1 and 2 stay steady.
                if (fromRight > _gainFrom && fromRight <= _gainTo && age < 2f) c = Blink(age, 0.12f) ? on : off;
                else if (!m.Seen) c = Blink(Time.time, 0.5f) ? on : off;
                else c = on;
            }
            else c = Empty;
            return c;
        }

        /// <summary>
        /// Draws a full-screen warm white overlay that ramps up over 0.08 s and then fades linearly
        /// over 2.9 s; at age 1.53 s the alpha is half of _flashStrength.
        /// </summary>
        private void DrawFlash()
        {
            var age = Time.time - _flashTime;
            if (age > 3f || _flashStrength <= 0f)
                return;
            // The 1x1 white texture is created on first use and is stretched across the whole
            // screen by DrawTexture.
            if (_white == null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); _white.hideFlags = HideFlags.HideAndDontSave; }
            var a = _flashStrength * (age < 0.08f ? age / 0.08f : Mathf.Clamp01(1f - (age - 0.08f) / 2.9f));
            var prev = GUI.color;
            GUI.color = new Color(1f, 0.97f, 0.9f, a);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _white);
            GUI.color = prev;
        }

        /// <summary>
        /// Shows a countdown for the soonest incoming strike that lands within 70 units of the
        /// player. The label grows and blinks faster inside 20 units.
        /// </summary>
        private void DrawNukeWarning()
        {
            var lp = Player.Local;
            if (lp == null || NukeFx.Incoming.Count == 0) return;
            var t = lp.transform.position;
            float timeLeft = float.MaxValue; var near = false;
            foreach (var ni in NukeFx.Incoming)
            {
                // The distance is measured on the ground plane, so altitude does not affect the
                // radius test.
                var d = Vector3.Distance(new Vector3(t.x, 0, t.z), new Vector3(ni.Target.x, 0, ni.Target.z));
                if (d > 70f) continue;
                timeLeft = Mathf.Min(timeLeft, ni.ImpactAt - Time.time);
                if (d < 20f) near = true;
            }
            // No strike is within range, so nothing is drawn.
            if (timeLeft == float.MaxValue) return;
            if (_warnStyle == null)
            {
                _warnStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            }
            var k = Screen.height / 1080f;
            _warnStyle.fontSize = Mathf.RoundToInt((near ? 44 : 34) * k);
            // The countdown is clamped at zero so it cannot show negative time after impact.
            var txt = (near ? "NUKE INBOUND - GET OUT OF THE RING" : "NUKE INBOUND") + "  " + Mathf.Max(0, timeLeft).ToString("0.0") + "s";
            var prev = GUI.color;
            var rect = new Rect(0, Screen.height * 0.16f, Screen.width, 60f * k);
            // A black copy offset by 2 px is drawn first as a drop shadow behind the blinking
            // text.
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), txt, _warnStyle);
            GUI.color = Blink(Time.time, near ? 0.12f : 0.3f) ? new Color(1f, 0.15f, 0.1f) : new Color(1f, 0.85f, 0.2f);
            GUI.Label(rect, txt, _warnStyle);
            GUI.color = prev;
        }

        /// <summary>
        /// True during even half-periods: with half = 0.2, t = 0.1 gives true and t = 0.25 gives
        /// false, so the result toggles every `half` seconds.
        /// </summary>
        private static bool Blink(float t, float half) { return ((int)(t / half) & 1) == 0; }

        /// <summary>
        /// Builds an anti-aliased star: alpha is coverage of the outer star, and brightness is near
        /// black in the border band and white inside the inner star, so GUI.color tints only the
        /// fill.
        /// </summary>
        private static Texture2D BuildStar()
        {
            var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // The centre sits slightly above the middle (row 67.84 of 128); texture rows count
            // upward, and StarPoly's first point faces +y.
            var c = new Vector2(TexSize / 2f, TexSize * 0.53f);
            var outer = StarPoly(c, TexSize * 0.49f, TexSize * 0.2352f);
            var inner = StarPoly(c, TexSize * 0.40f, TexSize * 0.192f);
            const int scale = 4;
            for (var y = 0; y < TexSize; y++)
                for (var x = 0; x < TexSize; x++)
                {
                    int oh = 0, ih = 0;
                    for (var sy = 0; sy < scale; sy++)
                        for (var sx = 0; sx < scale; sx++)
                        {
                            var p = new Vector2(x + (sx + 0.5f) / scale, y + (sy + 0.5f) / scale);
                            if (Inside(outer, p)) oh++;
                            if (Inside(inner, p)) ih++;
                        }
                    // With 16 samples, a pixel covering 8 outer and 4 inner samples gets alpha
                    // 0.5, an inner ratio of 0.5 and brightness 0.525.
                    var a = oh / (float)(scale * scale);
                    var inRing = a > 0f ? Mathf.Clamp01((ih / (float)(scale * scale)) / a) : 0f;
                    var lum = Mathf.Lerp(0.05f, 1f, inRing);
                    tex.SetPixel(x, y, new Color(lum, lum, lum, a));
                }
            tex.Apply(false, false);
            return tex;
        }

        private static Vector2[] StarPoly(Vector2 ctr, float rOuter, float rInner)
        {
            var p = new Vector2[10];
            for (var i = 0; i < 10; i++)
            {
                // Ten vertices 36 degrees apart, starting at straight up; even indices use the
                // outer radius (points) and odd indices the inner radius (notches).
                var a = Mathf.PI / 2f + i * Mathf.PI / 5f;
                var r = (i % 2 == 0) ? rOuter : rInner;
                p[i] = new Vector2(ctr.x + Mathf.Cos(a) * r, ctr.y + Mathf.Sin(a) * r);
            }
            return p;
        }

        /// <summary>
        /// Even-odd test: counts polygon edges crossed by a ray from p towards +x, and each
        /// crossing flips the result.
        /// </summary>
        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            var inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // The first condition ensures the edge spans p.y, so the edge's two y values
                // differ and the division cannot be by zero.
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }
    }

    /// <summary>
    /// Owns the helicopter's GameObjects. The laser is created without a parent, so Destroy must
    /// remove it separately from Root.
    /// </summary>
    internal sealed class HeliModel
    {
        public GameObject Root;
        private Transform _rotor, _tailRotor, _turret, _light, _laser;
        private Renderer _beacon;
        private AudioSource _gunAudio;
        private float _t;

        /// <summary>
        /// Gun tip 1.4 units along the turret's facing; falls back to the root position if there is
        /// no turret.
        /// </summary>
        public Vector3 Muzzle { get { return _turret != null ? _turret.position + _turret.forward * 1.4f : Root.transform.position; } }
        /// <summary>
        /// Launch points at the x and y of the side pod cylinders, a little ahead of their centres,
        /// turned into world space so they follow the current pose.
        /// </summary>
        public Vector3 PodLeft { get { return Root.transform.TransformPoint(new Vector3(-1.95f, -0.65f, 1.0f)); } }
        public Vector3 PodRight { get { return Root.transform.TransformPoint(new Vector3(1.95f, -0.65f, 1.0f)); } }

        public HeliModel(Vector3 pos)
        {
            Root = Fx.Root("S1WS_AttackHeli", pos);
            var r = Root.transform;
            var olive = Fx.Mat(new Color(0.20f, 0.23f, 0.16f));
            var dark = Fx.Mat(new Color(0.07f, 0.08f, 0.07f));
            var glass = Fx.Mat(new Color(0.10f, 0.14f, 0.18f));
            var metal = Fx.Mat(new Color(0.30f, 0.31f, 0.30f));

            Fx.Part(PrimitiveType.Capsule, r, new Vector3(0f, 0f, 0.0f), new Vector3(1.6f, 3.3f, 1.7f), new Vector3(90, 0, 0), olive);
            Fx.Part(PrimitiveType.Sphere, r, new Vector3(0f, 0.55f, 1.3f), new Vector3(1.05f, 0.9f, 1.4f), Vector3.zero, glass);
            Fx.Part(PrimitiveType.Sphere, r, new Vector3(0f, 0.35f, 2.55f), new Vector3(0.95f, 0.75f, 1.3f), Vector3.zero, glass);
            Fx.Part(PrimitiveType.Sphere, r, new Vector3(0f, -0.1f, 3.1f), new Vector3(1.05f, 1.0f, 1.3f), Vector3.zero, olive);

            Fx.Part(PrimitiveType.Capsule, r, new Vector3(-0.95f, 0.75f, -0.4f), new Vector3(0.75f, 1.25f, 0.75f), new Vector3(90, 0, 0), olive);
            Fx.Part(PrimitiveType.Capsule, r, new Vector3(0.95f, 0.75f, -0.4f), new Vector3(0.75f, 1.25f, 0.75f), new Vector3(90, 0, 0), olive);
            Fx.Part(PrimitiveType.Cylinder, r, new Vector3(-0.95f, 0.75f, -1.75f), new Vector3(0.45f, 0.1f, 0.45f), new Vector3(90, 0, 0), dark);
            Fx.Part(PrimitiveType.Cylinder, r, new Vector3(0.95f, 0.75f, -1.75f), new Vector3(0.45f, 0.1f, 0.45f), new Vector3(90, 0, 0), dark);

            Fx.Part(PrimitiveType.Cube, r, new Vector3(0f, 0.35f, -5.0f), new Vector3(0.55f, 0.7f, 6.0f), new Vector3(-3, 0, 0), olive);
            Fx.Part(PrimitiveType.Cube, r, new Vector3(0f, 1.3f, -7.9f), new Vector3(0.14f, 2.2f, 1.2f), new Vector3(-12, 0, 0), olive);
            Fx.Part(PrimitiveType.Cube, r, new Vector3(0f, 0.6f, -7.6f), new Vector3(2.4f, 0.1f, 0.75f), Vector3.zero, olive);
            Fx.Part(PrimitiveType.Cube, r, new Vector3(0f, -0.2f, 0.4f), new Vector3(4.8f, 0.14f, 1.1f), Vector3.zero, olive);

            Fx.Part(PrimitiveType.Cylinder, r, new Vector3(-1.95f, -0.65f, 0.4f), new Vector3(0.5f, 0.85f, 0.5f), new Vector3(90, 0, 0), metal);
            Fx.Part(PrimitiveType.Cylinder, r, new Vector3(1.95f, -0.65f, 0.4f), new Vector3(0.5f, 0.85f, 0.5f), new Vector3(90, 0, 0), metal);
            Fx.Part(PrimitiveType.Cube, r, new Vector3(-1.1f, -0.55f, 0.4f), new Vector3(0.5f, 0.35f, 1.4f), Vector3.zero, dark);
            Fx.Part(PrimitiveType.Cube, r, new Vector3(1.1f, -0.55f, 0.4f), new Vector3(0.5f, 0.35f, 1.4f), Vector3.zero, dark);

            Fx.Part(PrimitiveType.Cylinder, r, new Vector3(-0.9f, -1.25f, 1.4f), new Vector3(0.45f, 0.12f, 0.45f), new Vector3(0, 0, 90), dark);
            Fx.Part(PrimitiveType.Cylinder, r, new Vector3(0.9f, -1.25f, 1.4f), new Vector3(0.45f, 0.12f, 0.45f), new Vector3(0, 0, 90), dark);

            Fx.Part(PrimitiveType.Cylinder, r, new Vector3(0f, -0.2f, -7.4f), new Vector3(0.25f, 0.08f, 0.25f), new Vector3(0, 0, 90), dark);
            Fx.Part(PrimitiveType.Cylinder, r, new Vector3(0f, 1.45f, 0f), new Vector3(0.28f, 0.45f, 0.28f), Vector3.zero, dark);

            var rotor = Fx.Root("Rotor", Vector3.zero).transform;
            rotor.SetParent(r, false);
            rotor.localPosition = new Vector3(0f, 1.95f, 0f);
            // Each blade is 7.8 long and offset 3.9 from the hub, so it runs from the hub outward
            // and the four blades span 15.6.
            for (var i = 0; i < 4; i++)
                Fx.Part(PrimitiveType.Cube, rotor, Quaternion.Euler(0, i * 90f, 0) * new Vector3(0, 0, 3.9f), new Vector3(0.42f, 0.05f, 7.8f), new Vector3(0, i * 90f, 0), dark);
            _rotor = rotor;

            var tail = Fx.Root("TailRotor", Vector3.zero).transform;
            tail.SetParent(r, false);
            tail.localPosition = new Vector3(0.22f, 1.9f, -8.1f);
            for (var i = 0; i < 4; i++)
                Fx.Part(PrimitiveType.Cube, tail, Quaternion.Euler(i * 90f, 0, 0) * new Vector3(0, 0.75f, 0), new Vector3(0.05f, 1.5f, 0.2f), new Vector3(i * 90f, 0, 0), dark);
            _tailRotor = tail;

            var turret = Fx.Root("Turret", Vector3.zero).transform;
            turret.SetParent(r, false);
            turret.localPosition = new Vector3(0f, -0.95f, 3.2f);
            Fx.Part(PrimitiveType.Sphere, turret, Vector3.zero, Vector3.one * 0.55f, Vector3.zero, dark);
            Fx.Part(PrimitiveType.Cube, turret, new Vector3(0, 0f, 0.75f), new Vector3(0.12f, 0.12f, 1.3f), Vector3.zero, metal);
            _turret = turret;

            // The laser is a unit-length cube in world space. Laser stretches its z scale to the
            // beam length, so it must not inherit the helicopter's transform.
            var laserGo = Fx.Part(PrimitiveType.Cube, null, pos, new Vector3(0.05f, 0.05f, 1f), Vector3.zero, Fx.Mat(new Color(1f, 0.05f, 0.05f), glow: true));
            laserGo.SetActive(false);
            _laser = laserGo.transform;

            var light = Fx.Root("Searchlight", Vector3.zero).transform;
            light.SetParent(r, false);
            light.localPosition = new Vector3(0f, -1.0f, 2.2f);
            Fx.Part(PrimitiveType.Cylinder, light, Vector3.zero, new Vector3(0.45f, 0.12f, 0.45f), new Vector3(90, 0, 0), Fx.Mat(new Color(1f, 1f, 0.92f), glow: true));
            Fx.AddLight(light.gameObject, LightType.Spot, new Color(1f, 0.97f, 0.88f), 60f, 160f, 22f);
            _light = light;

            Fx.Part(PrimitiveType.Sphere, r, new Vector3(-2.45f, -0.2f, 0.4f), Vector3.one * 0.18f, Vector3.zero, Fx.Mat(Color.red, glow: true));
            Fx.Part(PrimitiveType.Sphere, r, new Vector3(2.45f, -0.2f, 0.4f), Vector3.one * 0.18f, Vector3.zero, Fx.Mat(Color.green, glow: true));
            // Only the tail beacon's renderer is kept, so Tick can switch it on and off.
            _beacon = Fx.Part(PrimitiveType.Sphere, r, new Vector3(0f, 2.45f, -8.0f), Vector3.one * 0.22f, Vector3.zero, Fx.Mat(new Color(1f, 0.1f, 0.1f), glow: true)).GetComponent<Renderer>();

            Fx.Source(Root, 1f, 420f, true, Fx.Rotor);
            // This second source has no clip; Shot plays gunfire on it as one-shots.
            _gunAudio = Fx.Source(Root, 1f, 320f, false, null);
        }

        public void SetPose(Vector3 pos, Quaternion rot)
        {
            Root.transform.position = pos;
            Root.transform.rotation = rot;
        }

        /// <summary>
        /// Must be called every frame with that frame's delta. Rotor speed, beacon phase and aiming
        /// smoothness all scale with dt.
        /// </summary>
        public void Tick(float dt, Vector3 focus)
        {
            _t += dt;
            _rotor.Rotate(0f, 1500f * dt, 0f, Space.Self);
            _tailRotor.Rotate(2400f * dt, 0f, 0f, Space.Self);
            // The beacon is lit for 0.12 s out of every 1.1 s.
            _beacon.enabled = (_t % 1.1f) < 0.12f;

            var lv = focus - _light.position;
            // The searchlight turns towards the focus at rate dt*3, about 5% of the remaining
            // angle per frame at 60 fps, and skips targets within 1 unit where LookRotation would
            // be unstable.
            if (lv.sqrMagnitude > 1f) _light.rotation = Quaternion.Slerp(_light.rotation, Quaternion.LookRotation(lv), dt * 3f);
            var tv = focus - _turret.position;
            if (tv.sqrMagnitude > 1f) _turret.rotation = Quaternion.Slerp(_turret.rotation, Quaternion.LookRotation(tv), dt * 6f);
        }

        /// <summary>
        /// Stretches the detached laser cube from the muzzle to the target; placing it at the
        /// midpoint works because a cube's length equals its z scale.
        /// </summary>
        public void Laser(bool on, Vector3 target)
        {
            if (_laser == null) return;
            _laser.gameObject.SetActive(on);
            if (!on) return;
            var from = Muzzle;
            var v = target - from;
            _laser.position = from + v * 0.5f;
            _laser.localScale = new Vector3(0.05f, 0.05f, v.magnitude);
            // Rotation is left unchanged for beams shorter than about 0.1 units, because
            // LookRotation of a near-zero vector has no usable direction.
            if (v.sqrMagnitude > 0.01f) _laser.rotation = Quaternion.LookRotation(v);
        }

        public void Shot(Vector3 end)
        {
            var from = Muzzle;
            Fx.Add(new Fx.Beam(from, end, 0.09f, new Color(1f, 0.85f, 0.35f), 0.05f));
            Fx.Add(new Fx.Flash(from, new Color(1f, 0.7f, 0.3f), 6f, 12f, 0.06f));
            // Any exception from the one-shot is swallowed, so the beam and flash already queued
            // still show.
            try { _gunAudio.PlayOneShot(Fx.Gun, 0.9f); } catch { }
        }

        /// <summary>
        /// Root is null afterwards, so SetPose, Tick and the pod getters cannot be used after this
        /// call.
        /// </summary>
        public void Destroy()
        {
            if (_laser != null) Fx.Destroy(_laser.gameObject);
            Fx.Destroy(Root);
            Root = null;
        }
    }

    /// <summary>
    /// The velocity is fixed at construction, so the rocket flies straight at 65 units per second
    /// and times out after 6 s, about 390 units.
    /// </summary>
    internal sealed class RocketFx : Fx.IEffect
    {
        public const float Speed = 65f;
        private readonly GameObject _go;
        private readonly Vector3 _target;
        private readonly Action<Vector3> _onHit;
        private Vector3 _pos;
        private Vector3 _vel;
        private float _t;
        private float _smoke;

        public RocketFx(Vector3 from, Vector3 to, Action<Vector3> onHit)
        {
            _pos = from;
            _target = to;
            _onHit = onHit;
            _vel = (to - from).normalized * Speed;
            _go = Fx.Root("S1WS_Rocket", from);
            Fx.Part(PrimitiveType.Cylinder, _go.transform, Vector3.zero, new Vector3(0.16f, 0.55f, 0.16f), new Vector3(90, 0, 0), Fx.Mat(new Color(0.75f, 0.75f, 0.72f)));
            Fx.Part(PrimitiveType.Sphere, _go.transform, new Vector3(0f, 0f, -0.6f), Vector3.one * 0.35f, Vector3.zero, Fx.Mat(new Color(1f, 0.55f, 0.1f), glow: true));
            Fx.AddLight(_go, LightType.Point, new Color(1f, 0.6f, 0.2f), 4f, 10f, 30f);
            _go.transform.rotation = Quaternion.LookRotation(_vel);
            Fx.PlayAt(Fx.Whoosh, from, 1f, 250f);
        }

        /// <summary>
        /// Returns true while in flight and false once it has detonated.
        /// </summary>
        public bool Tick(float dt)
        {
            _t += dt;
            var step = _vel * dt;
            bool hit = false;
            var np = _pos + step;
            // The ray covers only this frame's step and ignores trigger colliders and layer 2,
            // Unity's Ignore Raycast layer. Without an onHit callback there is no collision test,
            // only the target and timeout checks.
            if (_onHit != null && Physics.Raycast(_pos, _vel.normalized, out var rh, step.magnitude, SixStarDirector.SolidMask, QueryTriggerInteraction.Ignore))
            {
                hit = true;
                np = rh.point;
            }
            else if (Vector3.Dot(_target - (_pos + step), _vel) <= 0f)
            {
                // The next position is at or past the plane through the target that is
                // perpendicular to the flight path, so the rocket snaps onto the target rather
                // than overshooting it.
                hit = true;
                np = _target;
            }
            _pos = np;
            _go.transform.position = _pos;
            // _smoke starts at zero, so the first tick emits smoke; after that a puff comes every
            // 0.03 s, 0.8 units behind the nose.
            if ((_smoke -= dt) <= 0f)
            {
                _smoke = 0.03f;
                Fx.Smoke(_pos - _vel.normalized * 0.8f, 0.9f, 1.4f);
            }

            if (hit || _t > 6f)
            {
                Fx.Add(new Fx.Flash(_pos, new Color(1f, 0.6f, 0.2f), 20f, 25f, 0.4f));
                for (var i = 0; i < 5; i++) Fx.Smoke(_pos + UnityEngine.Random.insideUnitSphere * 1.5f, 3f, 2.5f);
                // The callback runs inside a try block, so an exception in it cannot stop this
                // tick from returning false and ending the effect.
                try { _onHit?.Invoke(_pos); } catch { }
                return false;
            }
            return true;
        }

        public void Kill() { Fx.Destroy(_go); }
    }
}
