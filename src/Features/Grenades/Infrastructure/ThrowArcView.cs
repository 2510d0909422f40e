/*
 * Draws a live preview of a grenade throw while one is in hand. Each LateUpdate checks the player,
 * the feature setting and the open menus. It then computes the spawn point and aim the way the
 * game's Attack does and has ThrowArcRules simulate the path, with a raycast callback that stops
 * it at solid geometry. The points feed a dashed LineRenderer, a closed ring of blast radius is
 * laid over the ground at the landing, and both turn red when the player's centre is inside it.
 * The latest landing and blast state are published through static properties.
 */
using System;
using System.Collections.Generic;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Grenades.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Grenades.Infrastructure
{
    /// Draws the throw the player is about to make: the path, and a ring where
    /// it lands that turns red when the thrower stands inside the blast.
    internal sealed class ThrowArcView : MonoBehaviour
    {
        /// <summary>
        /// 48 points spaced 7.5 degrees apart; this also sizes the fixed ring buffer.
        /// </summary>
        private const int RingSegments = 48;
        private const float RingLift = 0.08f;
        private const float LineWidth = 0.05f;

        /// <summary>
        /// Output list that ThrowArcRules.Simulate fills each frame; its count decides how many
        /// line positions are drawn.
        /// </summary>
        private readonly List<ArcVector> _points = new List<ArcVector>(400);
        /// <summary>
        /// Unity copy of the points, reused across frames and grown only by EnsureLineBuffer.
        /// </summary>
        private Vector3[] _linePositions = new Vector3[400];
        private readonly Vector3[] _ringPositions = new Vector3[RingSegments];
        private LineRenderer _line;
        private LineRenderer _ring;
        /// <summary>
        /// Zero until the first HitFraction call fills it from SolidsMask; PlaceRing's ground rays
        /// use the same mask.
        /// </summary>
        private int _mask;
        // Starts as shown, so the Show(false) in Awake really hides the new renderers.
        private bool _shown = true;
        /// <summary>
        /// Describes the last collider that cut the path, kept only for the periodic arc log.
        /// </summary>
        private string _stoppedBy = "nothing";

        /// The game's ray mask, cached once read.
        private static int _solidsMask;

        private static readonly Color Safe = new Color(1f, 0.85f, 0.45f, 0.9f);
        private static readonly Color Danger = new Color(1f, 0.2f, 0.15f, 0.95f);

        /// <summary>
        /// Static, so other code can read the latest landing point; it is null while hidden or when
        /// the path does not land within the fuse.
        /// </summary>
        internal static Vector3? LastLanding { get; private set; }
        internal static bool LastInBlast { get; private set; }

        /// <summary>
        /// The host is marked DontDestroyOnLoad so the view survives scene changes; AddComponent
        /// runs Awake straight away, building the renderers.
        /// </summary>
        internal static ThrowArcView Create()
        {
            var host = new GameObject("GP_ThrowArcView");
            UnityEngine.Object.DontDestroyOnLoad(host);
            var view = host.AddComponent<ThrowArcView>();
            ModLog.Verbose("ThrowArcView: created");
            return view;
        }

        private void Awake()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ThrowArcView.Awake()");
            }
            // Built-in transparent colored material, available without loading a shader.
            var material = new Material(Shader.Find("Sprites/Default")) { mainTexture = DashTexture() };
            // The arc line gets the dashed material with tiling; the ring gets a plain material
            // and loop on, so its last point joins the first.
            _line = MakeLine("GP_ArcLine", material, LineWidth, false);
            _line.textureMode = LineTextureMode.Tile;
            _ring = MakeLine("GP_ArcRing", new Material(Shader.Find("Sprites/Default")), 0.080000006f, true);
            Show(false);
        }

        private LineRenderer MakeLine(string name, Material mat, float width, bool loop)
        {
            if (RuleLog.Due("ThrowArcView.MakeLine", 2))
            {
                ModLog.Every("ThrowArcView.MakeLine", 2, $"ThrowArcView.MakeLine(name={RuleLog.Shown(name)}, mat={RuleLog.Shown(mat)}, width={RuleLog.Shown(width)}, loop={RuleLog.Shown(loop)})");
            }
            var host = new GameObject(name);
            // Parenting keeps the renderers with the view across scene loads; world space means
            // positions written later are world coordinates, not relative to this transform.
            host.transform.SetParent(transform, false);
            var line = host.AddComponent<LineRenderer>();
            line.sharedMaterial = mat;
            line.widthMultiplier = width;
            line.loop = loop;
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = 2;
            if (RuleLog.Due("ThrowArcView.MakeLine:68", 2))
            {
                ModLog.Every("ThrowArcView.MakeLine:68", 2, $"ThrowArcView.MakeLine: returns {line} (line 68)");
            }
            return line;
        }

        /// An 8 by 1 texture of 5 lit and 3 dark px, tiled along the line.
        private static Texture2D DashTexture()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ThrowArcView.DashTexture()");
            }
            var tex = new Texture2D(8, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Point
            };
            // Pixels 0 to 4 are opaque white and 5 to 7 clear; point filtering keeps each dash
            // edge sharp instead of blending it into a gradient.
            for (int i = 0; i < 8; i++)
            {
                tex.SetPixel(i, 0, i < 5 ? Color.white : Color.clear);
            }
            tex.Apply();
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ThrowArcView.DashTexture: returns {tex} (line 78)");
            }
            return tex;
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            // Any failing condition hides the preview and skips drawing; player is checked for
            // null before IsDead, and weapon stays null without a player.
            if (!ModSettings.FeatureOn(ModSettings.EnableGrenades)
                || player == null
                || player.IsDead()
                || !GrenadeSetup.IsGrenade(weapon)
                || InventoryGui.IsVisible()
                || Menu.IsVisible())
            {
                // Logs only on the shown-to-hidden switch, not on every hidden frame; the reason
                // names no player first, then no grenade, then the rest.
                if (_shown)
                {
                    ModLog.Verbose("ThrowArcView: hidden (" + (player == null ? "no player" : !GrenadeSetup.IsGrenade(weapon) ? "no grenade in hand" : "menu open, dead or feature off") + ")");
                }
                Show(false);
                if (RuleLog.Due("ThrowArcView.LateUpdate:91", 2))
                {
                    ModLog.Every("ThrowArcView.LateUpdate:91", 2, "ThrowArcView.LateUpdate: returns (line 91)");
                }
                return;
            }

            GrenadeSetup.ApplyIfChanged();
            Draw(player, weapon.m_shared.m_attack);
        }

        private void Draw(Player player, Attack attack)
        {
            SpawnAndAim(player, attack, out Vector3 spawn, out Vector3 aim);
            float speed = ModSettings.GrenadeSpeed.Value;
            // Simulates from the hand with a velocity built from the aim and the configured speed,
            // stepping by the fixed physics timestep up to the fuse time, with HitFraction as the
            // collision test.
            ArcResult result = ThrowArcRules.Simulate(ToArc(spawn),
                ThrowArcRules.LaunchVelocity(ToArc(aim), speed),
                ModSettings.GrenadeGravity.Value, 0f,
                Time.fixedDeltaTime, ModSettings.GrenadeFuseSeconds.Value, HitFraction, _points);

            // The buffer can be longer than the point count; positionCount is set before
            // SetPositions so only this frame's points are drawn.
            EnsureLineBuffer(_points.Count);
            for (int i = 0; i < _points.Count; i++)
            {
                _linePositions[i] = ToUnity(_points[i]);
            }
            _line.positionCount = _points.Count;
            _line.SetPositions(_linePositions);

            float radius = ModSettings.GrenadeRadius.Value;
            Vector3 landing = ToUnity(result.Landing);
            // Inside or not is judged by ThrowArcRules.InBlast from the player's centre; the same
            // colour goes on line and ring.
            bool inBlast = ThrowArcRules.InBlast(ToArc(player.GetCenterPoint()), result.Landing, radius);
            Color color = inBlast ? Danger : Safe;
            _line.startColor = _line.endColor = color;
            _ring.startColor = _ring.endColor = color;
            if (result.Landed)
            {
                PlaceRing(landing, radius);
            }

            Show(true);
            // Must follow Show(true), which enables both renderers, so a path that does not land
            // hides just the ring.
            _ring.enabled = result.Landed;
            // Compared with the previous frame's value before it is overwritten, so each colour
            // switch is logged once.
            if (inBlast != LastInBlast)
            {
                string thrower = player.GetCenterPoint().ToString("0.0");
                ModLog.State("grenade arc ring", LastInBlast ? "red" : "normal", inBlast ? "red" : "normal", "thrower " + thrower + " is " + Vector3.Distance(player.GetCenterPoint(), landing).ToString("0.0") + " m from the landing, radius " + radius + " m");
            }
            LastLanding = result.Landed ? landing : (Vector3?)null;
            LastInBlast = inBlast;
            if (ModLog.IsDue("grenade arc", 3.0))
            {
                ModLog.Every("grenade arc", 3, "spawn " + spawn.ToString("0.00") + ", aim " + aim.ToString("0.00") + ", speed " + speed + " m/s, " + (result.Landed ? "lands at " + landing.ToString("0.0") + " after " + result.Seconds.ToString("0.00") + " s, " + Vector3.Distance(spawn, landing).ToString("0.0") + " m" : "no landing within the fuse") + ", " + _points.Count + " points, ring " + (inBlast ? "red" : "normal") + ", last stopped by " + _stoppedBy);
            }
        }

        /// Where the grenade leaves the hand and where the game aims it, exactly as
        /// the throwable's Attack computes them, so preview and throw agree.
        internal static void SpawnAndAim(Player player, Attack attack, out Vector3 spawn, out Vector3 aim)
        {
            if (RuleLog.Due("ThrowArcView.SpawnAndAim", 2))
            {
                ModLog.Every("ThrowArcView.SpawnAndAim", 2, $"ThrowArcView.SpawnAndAim(player={RuleLog.Shown(player)}, attack={RuleLog.Shown(attack)})");
            }
            // The origin is the named attack joint under the visual when one is set and found,
            // otherwise the player root.
            aim = player.GetLookDir();
            Transform from = string.IsNullOrEmpty(attack.m_attackOriginJoint)
                ? player.transform
                : Utils.FindChild(player.GetVisual().transform, attack.m_attackOriginJoint);
            if (from == null)
            {
                from = player.transform;
            }
            // Horizontal part of the look direction, normalised; looking almost straight up or
            // down (squared length at most 1e-6) falls back to the body's forward.
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : player.transform.forward;
            // In Unity's left-handed axes this is the horizontal right vector: flat (0,0,1) gives
            // side (1,0,0).
            Vector3 side = Vector3.Cross(Vector3.up, flat);
            // Example: a player at the origin facing +Z with height 1.5, range 0.5 and offset 0.2,
            // and no joint set, gives spawn (0.2, 1.5, 0.5).
            spawn = from.position + Vector3.up * attack.m_attackHeight
                    + flat * attack.m_attackRange + side * attack.m_attackOffset;
            // The game's Projectile.FixAimDirection: aim through the crosshair.
            if (GrenadeAim.AimFor(spawn, attack.m_launchAngle, out Vector3 fixedAim))
            {
                aim = fixedAim;
            }
            // Applied after the crosshair correction, pitching about the horizontal axis across
            // the aim; in Unity a positive angle tilts the aim down and a negative one up.
            if (attack.m_launchAngle != 0f)
            {
                aim = Quaternion.AngleAxis(attack.m_launchAngle, Vector3.Cross(Vector3.up, aim)) * aim;
            }
        }

        /// <summary>
        /// Collision test for one path segment: it returns how far along from-to the first solid
        /// hit lies, as a fraction from 0 to 1, or null for no hit; a hit 0.5 m into a 2 m segment
        /// gives 0.25.
        /// </summary>
        private float? HitFraction(ArcVector from, ArcVector to)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ThrowArcView.HitFraction(from=" + RuleLog.Shown(from) + ", to=" + RuleLog.Shown(to) + ")");
            }
            if (_mask == 0)
            {
                _mask = SolidsMask();
            }

            Vector3 a = ToUnity(from);
            Vector3 b = ToUnity(to);
            Vector3 delta = b - a;
            float length = delta.magnitude;
            // A zero-length segment has no direction to cast along, so it reports no hit.
            if (length <= 0f)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("ThrowArcView.HitFraction: returns null because len <= 0f (line 157)");
                }
                return null;
            }

            // Triggers are ignored, and a first hit on the local player's own colliders counts as
            // no hit; the ray is not cast again past it.
            if (Physics.Raycast(a, delta / length, out RaycastHit hit, length, _mask, QueryTriggerInteraction.Ignore)
                && !IsLocalPlayer(hit.collider))
            {
                _stoppedBy = hit.collider.name + " (layer " + LayerMask.LayerToName(hit.collider.gameObject.layer) + ", root " + hit.collider.transform.root.name + ")";
                float fraction = hit.distance / length;
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"ThrowArcView.HitFraction: returns {fraction} (line 162)");
                }
                return fraction;
            }
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ThrowArcView.HitFraction: returns null (line 164)");
            }
            return null;
        }

        private static bool IsLocalPlayer(Collider c)
        {
            // Searches up from the collider for a Player, so any child collider of the local
            // player matches.
            return Player.m_localPlayer != null && c.GetComponentInParent<Player>() == Player.m_localPlayer;
        }

        internal static int SolidsMask()
        {
            if (RuleLog.Due("ThrowArcView.SolidsMask", 2))
            {
                ModLog.Every("ThrowArcView.SolidsMask", 2, "ThrowArcView.SolidsMask()");
            }
            // Cached in a static shared by every view; once nonzero, the mask is kept for all
            // later calls, the fallback layers included.
            if (_solidsMask == 0)
            {
                _solidsMask = ReadSolidsMask();
            }
            int returnValue = _solidsMask;
            if (RuleLog.Due("ThrowArcView.SolidsMask:176", 2))
            {
                ModLog.Every("ThrowArcView.SolidsMask:176", 2, $"ThrowArcView.SolidsMask: returns {returnValue} (line 176)");
            }
            return returnValue;
        }

        /// The game's projectile mask when it is set, otherwise the named solid layers.
        private static int ReadSolidsMask()
        {
            // Reflection reads the static field whether it is public or not; a missing field or a
            // value of 0 selects the named-layer fallback.
            System.Reflection.FieldInfo f = typeof(Projectile).GetField("s_rayMaskSolids",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            int fromGame = f != null ? (int)f.GetValue(null) : 0;
            int mask = fromGame != 0
                ? fromGame
                : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            ModLog.Verbose("ThrowArcView: ray mask " + mask + (fromGame != 0 ? " (the game's projectile mask)" : " (fallback, the game's mask was not set yet)"));
            return mask;
        }

        private void PlaceRing(Vector3 centre, float radius)
        {
            if (RuleLog.Due("ThrowArcView.PlaceRing", 2))
            {
                ModLog.Every("ThrowArcView.PlaceRing", 2, "ThrowArcView.PlaceRing(centre=" + RuleLog.Shown(centre) + ", radius=" + RuleLog.Shown(radius) + ")");
            }
            for (int i = 0; i < RingSegments; i++)
            {
                // Point i sits at i times 7.5 degrees on a flat circle of blast radius around the
                // landing point.
                float angle = i * Mathf.PI * 2f / RingSegments;
                Vector3 p = centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // Each point drops onto whatever the mask hits between 3 m above and 5 m below it;
                // with no hit it keeps the landing height.
                if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, _mask, QueryTriggerInteraction.Ignore))
                {
                    p.y = hit.point.y;
                }
                _ringPositions[i] = p + Vector3.up * RingLift;
            }
            _ring.positionCount = RingSegments;
            _ring.SetPositions(_ringPositions);
        }

        private void Show(bool on)
        {
            // Repeat calls return early, so the renderers, LastLanding and the state log change
            // only on a real switch.
            if (_shown == on)
            {
                if (RuleLog.Due("ThrowArcView.Show:207", 2))
                {
                    ModLog.Every("ThrowArcView.Show:207", 2, "ThrowArcView.Show: returns because _shown == on (line 207)");
                }
                return;
            }
            _shown = on;
            if (_line != null)
            {
                _line.enabled = on;
            }
            if (_ring != null)
            {
                _ring.enabled = on;
            }
            // Hiding clears LastLanding so no stale landing point stays readable; LastInBlast
            // keeps its last value.
            if (!on)
            {
                LastLanding = null;
            }
            ModLog.State("grenade arc", on ? "hidden" : "shown", on ? "shown" : "hidden", on ? "a Spiked Grenade is in hand" : "no grenade in hand / menu / feature off");
        }

        private void OnDestroy()
        {
            ModLog.Verbose("ThrowArcView: destroyed");
        }

        private static ArcVector ToArc(Vector3 v) => new ArcVector(v.x, v.y, v.z);
        private static Vector3 ToUnity(ArcVector v) => new Vector3(v.X, v.Y, v.Z);
        /// <summary>
        /// Grows to twice the needed size, so a slowly lengthening path does not reallocate every
        /// frame; the array never shrinks.
        /// </summary>
        private void EnsureLineBuffer(int needed) { if (_linePositions.Length < needed) _linePositions = new Vector3[needed * 2]; }
    }
}
