/*
 * Builds the cold-open room out of boxes and cylinders parented under _room and handles the
 * floodlight that gets knocked over. Most props come from Block and Tube, and the randomised props
 * draw from a caller-supplied System.Random, so call order fixes the layout. RedLamp and
 * Floodlight record each light with its starting intensity in two matching lists. Floodlight
 * stores the housing, lens and light so that FloodKnocked can tip them and FloodBack can restore
 * them. The physics helpers at the end filter every hit through Mine, so the rig's own colliders
 * never count as floor or obstacle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The cold open. A dark archive room, a floodlight that gets knocked
    /// over, and the climb to the top.
    /// </summary>
    public sealed partial class SwingStoryTrap : MonoBehaviour
    {
        private readonly List<Material> _mats = new List<Material>(32);
        // the set's own lights
        private readonly List<Light> _roomLights = new List<Light>(6);
        /// <summary>
        /// Matches _roomLights index for index: each light's intensity at the moment it was added.
        /// RedLamp and Floodlight always add to both lists together.
        /// </summary>
        private readonly List<float>  _roomLit    = new List<float>(6);
        public static float BlackHold = 10f;

        private float _lingerUntil = -1f;
        private float _climbAt = -1f, _climbPhaseAt = -1f, _breachAt = -1f, _saidAt = -1f;
        private float _jumpAt = -10f;

        // The whole-beat timings, in seconds.
        private float _tFlash = 1.35f;
        private float _fast = 0.25f;
        private float _leadPace = 3.4f;
        private float _whip = 0.3f;
        private float _flashAt = -1f;

        private readonly Vector3[] _marks = new Vector3[4];
        private readonly Vector3[] _outside = new Vector3[4]; // roof-plant bay, world
        private float _blastAt = -1f;
        private float _rollAt = -1f;
        private readonly List<Lie> _lies = new List<Lie>(16);

        private float _endReal = 9.6f;
        private readonly List<Act> _acts = new List<Act>(4);
        private float _ringRate = 4.0f;
        private float _tOff = 1.5f, _tLie = 2.35f;

        private readonly List<SwingActor> _men = new List<SwingActor>(4);
        private readonly List<SwingGunProp> _guns = new List<SwingGunProp>(4);
        private readonly List<Light> _torches = new List<Light>(4);
        private readonly List<Renderer[]> _helmets = new List<Renderer[]>(4);
        private readonly List<Bounds> _floorDressing = new List<Bounds>(64);

        private static Vector3 _forward = Vector3.forward;
        private static Vector3 _size = new Vector3(9.7f, 7f, 14f);
        private static float _doorWd = 1.4f, _doorHt = 2.4f;

        private sealed class Act
        {
            public SwingActor a;
            public SwingStoreFire.Puppet pup;
            public SwingGunProp gun;
            public bool on;
            public float up, still, seed;
            public SwingPoseTrack move;
            public float moveT;
            // The pace as a blend, not a jump.
            public float hold = 1f, holdTo = 1f, runTo = -1f;
        }

        // Scales what the listener hears, on the audio thread.
        private sealed class Deaf : MonoBehaviour
        {
            /// <summary>
            /// Written from the main thread through Gain and read on the audio thread. Volatile
            /// makes each read see the latest write without a lock.
            /// </summary>
            private volatile float _gain = 1f;

            public float Gain
            {
                set { _gain = value; }
            }

            /// <summary>
            /// Multiplies every interleaved sample by the same gain, so the channel count is not
            /// needed.
            /// </summary>
            private void OnAudioFilterRead(float[] data, int channels)
            {
                // Read once, so one buffer is scaled by a single value even if Gain changes during
                // the call.
                float g = _gain;
                // Gains of 0.999 or more leave the buffer untouched, so values above 1 never
                // amplify.
                if (g >= 0.999f) return;
                for (int i = 0; i < data.Length; i++)
                    data[i] *= g;
            }
        }

        private enum Phase
        {
            Idle,
            Look,
            Switch,
            Climb,
            Flash,
            Black
        }

        // -------------------------------------------------------------- the set

        private void Mezzanine()
        {
            // The mezzanine deck: grating, edge, legs and rail.
            float dx = (L3x0 + L3x1) * 0.5f, dz = (L3z0 + L3z1) * 0.5f;
            float sx = L3x1 - L3x0, sz = L3z1 - L3z0;
            // Centred 0.06 below Lv2 with a thickness of 0.12, so the deck's top face sits exactly
            // at Lv2.
            Block("Mezzanine deck " + Lv2.ToString("0.00") + "m", new Vector3(dx, Lv2 - 0.06f, dz),
                new Vector3(sx, 0.12f, sz), _mGrate, true);
            // Bars run every 0.3 m starting 0.15 m in. For a 1.2 m deep deck that gives offsets of
            // 0.15, 0.45, 0.75 and 1.05, which is four bars.
            for (float az = L3z0 + 0.15f; az < L3z1; az += 0.3f)
                Block("Grating bar", new Vector3(dx, Lv2 + 0.002f, az), new Vector3(sx - 0.05f, 0.006f, 0.03f), _mSteelDark, false);
            Block("Deck edge", new Vector3(L3x0 + 0.02f, Lv2 - 0.1f, dz), new Vector3(0.05f, 0.2f, sz), _mHazard, false);
            // Two x positions times two z positions make four legs. The second z is the deck's
            // midpoint, so no leg stands under the far half.
            foreach (float ly in new[] { L3x0 + 0.15f, L3x1 - 0.15f })
                foreach (float lz in new[] { L3z0 + 0.2f, (L3z0 + L3z1) * 0.5f })
                    Block("Mezzanine leg", new Vector3(ly, (Lv2 - 0.12f) * 0.5f, lz), new Vector3(0.12f, Lv2 - 0.12f, 0.12f), _mSteelDark, true);
            // One metre tall and centred 0.5 above Lv2, so the rail stands on the deck surface.
            Block("Mezzanine rail", new Vector3(L3x1 - 0.06f, Lv2 + 0.5f, dz), new Vector3(0.05f, 1f, sz), _mHazard, true).gameObject.AddComponent<SwingNoVault>();
            // The end of the deck, hanging down to the floor.
            float gl = Mathf.Sqrt(Lv2 * Lv2 + 4f);
            GameObject end = new GameObject("Mezzanine end, hanging");
            end.transform.SetParent(_room, false);
            end.transform.localPosition = new Vector3(L3x1 - 0.55f, Lv2 * 0.5f, L3z1 + 1.0f);
            // The pitch of atan2(Lv2, 2) tilts the slab so it covers that drop across the 2 m run,
            // and the 6° roll twists it.
            end.transform.localRotation = Quaternion.Euler(Mathf.Atan2(Lv2, 2f) * Mathf.Rad2Deg, 0f, 6f);
            Piece(end.transform, "Grating", Vector3.zero, new Vector3(CheckFor, 0.1f, gl), _mGrate);
            Piece(end.transform, "Grating edge", new Vector3(-0.45f, 0.06f, 0f), new Vector3(0.04f, 0.16f, gl), _mHazard);
            // The collider sits on the parent object, matches the grating's width and length, and
            // is slightly thicker.
            end.AddComponent<BoxCollider>().size = new Vector3(CheckFor, 0.12f, gl);
            end.AddComponent<SwingNoVault>();
        }
        void Sprinkler()
        {
            // a snapped water main hanging across the room
            Vector3 a = new Vector3(BarX0, BarY, BarZ), b = new Vector3(BarX1, BarY, BarZ);
            // Only the main is solid, and only it gets a SwingHangBar.
            SwingHangBar bar = Tube("Sprinkler main " + BarY.ToString("0.00") + "m", a, b, 0.05f, _mPipe, true).gameObject.AddComponent<SwingHangBar>();
            // The bar's ends are stored in world space through Lc, and its radius matches the
            // tube's 0.05.
            bar.a = Lc(a); bar.b = Lc(b); bar.radius = 0.05f;
            // Each rod hangs from height H down to 0.04 above the bar's centre line.
            Tube("Hanger rod", new Vector3(BarX0 + 0.3f, H, BarZ), new Vector3(BarX0 + 0.3f, BarY + 0.04f, BarZ), 0.01f, _mSteel, false);
            Tube("Hanger rod", new Vector3(BarX1 - 0.3f, H, BarZ), new Vector3(BarX1 - 0.3f, BarY + 0.04f, BarZ), 0.01f, _mSteel, false);
            Tube("Sprinkler main, the rest", new Vector3(BarX0, BarY, BarZ), new Vector3(BarX0 - 1.4f, H - 0.3f, BarZ - 0.2f), 0.05f, _mPipe, false);
            Tube("Sprinkler main, broken off", new Vector3(BarX1, BarY, BarZ), new Vector3(BarX1 + 0.1f, BarY - 1.1f, BarZ + 0.35f), 0.05f, _mPipe, false);
            Block("Sprinkler head", new Vector3(BarX0 + 1.2f, BarY - 0.08f, BarZ), new Vector3(0.05f, 0.1f, 0.05f), _mHook, false);
        }
        void RoofPlant(Vector3 lo, Vector3 hi, System.Random rng)
        {
            // roof plant come down onto the floor, with its piping
            float R(float p, float q) { return p + (float)rng.NextDouble() * (q - p); }
            Vector3 ct = (lo + hi) * .5f, sz = hi - lo;
            // Height hi.y centred at hi.y / 2 stands the block on y = 0. lo.y is never used for
            // the height.
            Block("Roof plant, fallen " + hi.y.ToString("0.00") + "m", new Vector3(ct.x, hi.y * .5f, ct.z), new Vector3(sz.x, hi.y, sz.z), _mRust, true).localRotation = Quaternion.Euler(0f, -2f, 0f);
            // casing panel on the back, with its fan grille
            Block("Plant casing", new Vector3(ct.x, hi.y * .55f, lo.z - 0.02f), new Vector3(sz.x - 0.2f, hi.y * .7f, 0.04f), _mPlant, false);
            Transform grille = SwingPrimitives.Create(_room, "Fan grille", PrimitiveType.Cylinder, _mSteelDark);
            grille.localPosition = new Vector3(ct.x - sz.x * .15f, hi.y * .55f, lo.z - 0.06f);
            grille.localRotation = Quaternion.Euler(90f, 0f, 0f);
            grille.localScale = new Vector3(1.3f, 0.03f, 1.3f);
            // Six bars 0.24 apart, starting FastMost below the grille's centre height.
            for (int i = 0; i < 6; i++)
                Block("Grille bar", new Vector3(ct.x - sz.x * .15f, hi.y * .55f - FastMost + i * .24f, lo.z - 0.09f), new Vector3(1.25f, 0.025f, 0.02f), _mSteel, false);
            // Each pipe starts just above the top face and ends 0.4 to 1 m higher at random x and
            // z.
            for (int i = 0; i < 3; i++)
                Tube("Plant pipe, torn", new Vector3(R(lo.x, hi.x), hi.y + .02f, R(lo.z + .3f, hi.z - .3f)), new Vector3(R(lo.x, hi.x), hi.y + R(.4f, 1f), R(lo.z, hi.z)), 0.06f, _mSteel, false);
            // its roof steel still on it
            IBeam("Roof steel, still on it", new Vector3(lo.x - 0.3f, hi.y + 0.3f, lo.z + FastMost), new Vector3(hi.x + 0.4f, hi.y + 1.6f, hi.z - 0.4f), 0.3f, 0.18f, false, false, false);
        }
        void Racks(System.Random rng)
        {
            float R(float p, float q) { return p + (float)rng.NextDouble() * (q - p); }
            // one rack lying over on the floor, still lit
            Transform rk = Block("Server rack, down", new Vector3(2.9f * Sx, .3f, 2.4f * Sz), new Vector3(2.0f, FastMost, 0.65f), _mRack, true);
            rk.localRotation = Quaternion.Euler(0f, 12f, 0f);
            // Eight LEDs 0.22 apart, from -0.8 to +0.74 around the rack's x. Indices 0, 3 and 6
            // are blue and the rest green.
            for (int j = 0; j < 8; j++)
                Block("Rack light", new Vector3(2.9f * Sx - 0.8f + j * .22f, .61f, 2.4f * Sz + R(-.2f, .2f)), new Vector3(0.03f, 0.01f, 0.03f), j % 3 == 0 ? _mLedB : _mLedG, false);
            Transform rk2 = Block("Server rack, leaning", new Vector3(L3x0 + FastMost, .95f, L3z0 - .5f), new Vector3(.62f, 2.0f, 1.0f), _mRack, true);
            rk2.localRotation = Quaternion.Euler(-14f, 0f, 9f);
            rk2.gameObject.AddComponent<SwingNoVault>();
            // green and blue lights in a row down its back face
            for (int j = 0; j < 6; j++)
                Block("Rack light", new Vector3(L3x0 + FastMost + R(-.2f, .2f), .4f + j * 0.25f, L3z0 - 1.02f), new Vector3(.03f, .03f, .01f), j % 2 == 0 ? _mLedG : _mLedB, false);
        }
        void Duct()
        {
            // a duct run along the ceiling, its far end come down
            float dx = -Hw + 0.5f, dy = H - 0.5f, len = 8.6f * Sz;
            Block("Duct", new Vector3(dx, dy, len * 0.5f + 0.2f), new Vector3(0.6f, 0.45f, len - 0.4f), _mDuct, false);
            // Seams every 1.2 m from z = 0.6 while still short of len.
            for (float z = 0.6f; z < len; z += 1.2f)
                Block("Duct seam", new Vector3(dx, dy, z), new Vector3(0.64f, 0.49f, 0.04f), _mSteel, false);
            GameObject down = new GameObject("Duct, down");
            down.transform.SetParent(_room, false);
            // The fallen section drops to height 2.6 over a 1.6 m run. For example, dy = 4.5 gives
            // drop 1.9 and dl = sqrt(3.61 + 2.56) ≈ 2.48.
            float drop = dy - 2.6f, run = 1.6f;
            float dl = Mathf.Sqrt(drop * drop + run * run);
            // Placed at the midpoint of that slope, just beyond the duct's end at z = len.
            down.transform.localPosition = new Vector3(dx + 0.1f, dy - drop * 0.5f, len + run * 0.5f);
            down.transform.localRotation = Quaternion.Euler(Mathf.Atan2(drop, run) * Mathf.Rad2Deg, 0f, -8f);
            Piece(down.transform, "Duct section", Vector3.zero, new Vector3(0.6f, 0.45f, dl), _mDuct);
            // The cap sits at +dl / 2 along the section's own length, which is its far end.
            Piece(down.transform, "Duct, torn end", new Vector3(0f, 0f, dl * 0.5f), new Vector3(0.66f, 0.5f, 0.05f), _mSteelDark);
        }
        void HoleRim(System.Random rng)
        {
            // broken concrete and rebar round the hole in the ceiling
            float R(float p, float q) { return p + (float)rng.NextDouble() * (q - p); }
            for (int i = 0; i < 10; i++)
            {
                // t = i / 9. Only i < 5 uses it.
                float t = i / 9f;
                // The first five pieces line the HoleZ0 edge. The fractions t*2%1 + 0.05 for i =
                // 0..4 are 0.05, 0.27, 0.49, 0.72 and 0.94. Of the other five, odd i (5, 7, 9) go
                // to the HoleX1 side and even i (6, 8) to HoleX0, at random z inset 0.3 from each
                // end.
                Vector3 at = i < 5
                    ? new Vector3(Mathf.Lerp(HoleX0, HoleX1, t * 2f % 1f + 0.05f), H - 0.12f, HoleZ0 + R(-0.05f, 0.15f))
                    : new Vector3(i % 2 == 0 ? HoleX0 + R(-0.05f, 0.1f) : HoleX1 - R(-0.05f, 0.1f), H - 0.12f, Mathf.Lerp(HoleZ0 + 0.3f, HoleZ1 - 0.3f, R(0f, 1f)));
                // Random size and tilt. The rng draws follow argument order, so reordering them
                // changes every later piece.
                Block("Broken edge", at, new Vector3(R(0.3f, 0.7f), R(0.2f, 0.35f), R(0.25f, 0.5f)), _mConcrete, false).localRotation = Quaternion.Euler(R(-30f, 30f), R(0f, 90f), R(-30f, 30f));
                Tube("Rebar", at + Vector3.down * 0.05f, at + new Vector3(R(-0.4f, 0.4f), R(-0.6f, -0.2f), R(-0.2f, 0.4f)), 0.012f, _mRust, false);
            }
            Tube("Cable down from the hole", new Vector3(HoleX1 - 0.3f, H, HoleZ0 + 0.4f), new Vector3(HoleX1 - 0.1f, Lv4 + 0.6f, HoleZ0 + 0.9f), 0.015f, _mBlack, false);
        }
        void RedLamp(Vector3 at, float wallSide, bool light = true)
        {
            // an emergency lamp, red
            Block("Emergency light", at, new Vector3(0.12f, 0.12f, 0.3f), _mRedLamp, false);
            // With light false only the mesh is built, and nothing is added to the light lists.
            if (!light)
                return;
            GameObject lg = new GameObject("Emergency light, red");
            lg.transform.SetParent(_room, false);
            // Offset 0.35 along x, with wallSide's sign choosing which side, and 0.2 below the
            // lamp.
            lg.transform.localPosition = at + new Vector3(wallSide * 0.35f, -0.2f, 0f);
            Light l = lg.AddComponent<Light>();
            l.type = LightType.Point; l.range = 7f; l.intensity = 0.9f;
            l.color = new Color(1.0f, 0.16f, 0.1f);
            l.shadows = LightShadows.None;
            // Added in the same step as _roomLit below so the two lists keep their indices
            // aligned.
            _roomLights.Add(l);
            _roomLit.Add(l.intensity);
        }
        void Floodlight(Vector3 foot, Vector3 aim)
        {
            // a floodlight on a tripod: housing, round lens and a spot light
            Vector3 g = foot + new Vector3(0, .35f, 0);
            Vector3 fw = (aim - g).normalized;
            Transform body = Block("Floodlight housing", g, new Vector3(.42f, .32f, .2f), _mHazard, false);
            body.localRotation = Quaternion.LookRotation(fw, Vector3.up);
            Transform lens = Block("Floodlight lens", g + fw * 0.11f, new Vector3(.36f, .26f, .02f), _mFlood, false);
            lens.localRotation = Quaternion.LookRotation(fw, Vector3.up);
            // The legs are built but not kept in _floodParts, so they stay put when the head is
            // knocked.
            Tube("Tripod leg", g - fw * 0.1f, foot + new Vector3(-0.8f, 0.02f, -0.5f), .02f, _mSteelDark, false);
            Tube("Tripod leg", g - fw * 0.1f, foot + new Vector3(-0.6f, .4f, -0.9f), .02f, _mSteelDark, false);
            Tube("Tripod leg", g - fw * 0.1f, foot + new Vector3(-1.0f, .02f, 0.1f), .02f, _mSteelDark, false);
            GameObject go = new GameObject("Floodlight");
            go.transform.SetParent(_room, false);
            go.transform.localPosition = g + fw * 0.15f;
            go.transform.localRotation = Quaternion.LookRotation(fw, Vector3.up);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Spot;
            l.spotAngle = 82f; l.range = 22f; l.intensity = GoPace;
            l.color = new Color(1f, .9f, .74f);
            l.shadows = LightShadows.Hard;
            _roomLights.Add(l);
            _roomLit.Add(l.intensity);
            // These fields feed FloodKnocked and FloodBack. Each call replaces them, so only the
            // last floodlight built can be knocked.
            _flood = l;
            _floodLens = lens.GetComponent<Renderer>();
            _floodHead = g;
            // Horizontal axis at right angles to the beam, used as the tip axis.
            _floodRight = Vector3.Cross(Vector3.up, fw).normalized;
            _floodParts = new[] { body, lens, go.transform };
        }
        void FloodKnocked()
        {
            // The stand holds the head and pitches forward from it
            if (_flood == null || _floodParts == null || _floodPos0 != null) return;
            _floodPos0 = new Vector3[_floodParts.Length];
            _floodRot0 = new Quaternion[_floodParts.Length];
            // A 20° turn about the right axis, applied to every part around the head pivot.
            Quaternion tip = Quaternion.AngleAxis(-20f, _floodRight);
            for (int i = 0; i < _floodParts.Length; i++)
            {
                Transform t = _floodParts[i];
                if (t == null) continue;
                _floodPos0[i] = t.localPosition;
                _floodRot0[i] = t.localRotation;
                // Rotates each part's offset from the pivot, so housing, lens and light move as
                // one rigid piece. The light, 0.15 ahead of the pivot, swings with them.
                Vector3 r = _floodHead + tip * (t.localPosition - _floodHead);
                t.localPosition = r;
                t.localRotation = tip * t.localRotation;
            }
            // The light is dimmed once per knock, because the guard above stops repeats.
            _flood.intensity *= 0.5f;
            if (_floodLens != null && _mFloodKnocked != null) _floodLens.sharedMaterial = _mFloodKnocked;
            // The impact sound plays at the head's world position, converted through Lc.
            SwingSfx.Scene("impact_steel", Lc(_floodHead), 0.7f, 6f, 22000f);
        }


        void FloodBack()
        {
            // Does nothing unless FloodKnocked saved poses.
            if (_floodPos0 == null) return;
            for (int i = 0; i < _floodParts.Length; i++)
                if (_floodParts[i] != null) { _floodParts[i].localPosition = _floodPos0[i]; _floodParts[i].localRotation = _floodRot0[i]; }
            if (_floodLens != null) _floodLens.sharedMaterial = _mFlood;
            // Clearing this arms FloodKnocked again. The rotation array is left as is and
            // overwritten on the next knock.
            _floodPos0 = null;
        }
        /// <summary>
        /// Every message carries the same prefix so it can be filtered in the console.
        /// </summary>
        static void Log(string s) { Debug.Log("[SWING] trap · " + s); }

        // ----------------------------------------------------------- materials

        private Transform Block(string name, Vector3 centre, Vector3 size, Material m, bool solid)
        {
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_room, false);
            go.transform.localPosition = centre;
            go.transform.localRotation = Quaternion.identity;
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            go.transform.localScale = size;
            // A BoxCollider added to an object that already has a mesh fits itself to that mesh,
            // so it follows the scale set above.
            if (solid) go.AddComponent<BoxCollider>();
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go.transform;
        }
        private Transform Tube(string name, Vector3 a, Vector3 b, float radius, Material m, bool solid)
        {
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_room, false);
            Vector3 d = b - a;
            go.transform.localPosition = (a + b) * 0.5f;
            // Turns the cylinder's local Y axis onto the a→b direction.
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
            // Y scale is half the length, and the capsule below is 2 units tall with radius 0.5.
            // For a 3 m tube of radius 0.05 the scale is (0.1, 1.5, 0.1), so the capsule spans 3 m
            // with radius 0.05.
            go.transform.localScale = new Vector3(radius * 2f, d.magnitude * 0.5f, radius * 2f);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            if (solid) { CapsuleCollider c = go.AddComponent<CapsuleCollider>(); c.direction = 1; c.radius = 0.5f; c.height = 2f; }
            return go.transform;
        }
        /// <summary>
        /// Local set coordinates to world through _room's transform, or through Wl when there is no
        /// room.
        /// </summary>
        private Vector3 Lc(Vector3 local) { return _room != null ? _room.TransformPoint(local) : Wl(local); }

        /// <summary>
        /// Reverses origin plus rotation: subtracts _origin, then undoes Rot. No scale is involved.
        /// </summary>
        private Vector3 Local(Vector3 world) { return Quaternion.Inverse(Rot) * (world - _origin); }
        /// <summary>
        /// Length in the horizontal plane only.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }
        /// <summary>
        /// Smoothstep on the clamped input. For example, 0.25 gives 0.0625 × 2.5 = 0.156.
        /// </summary>
        private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        private float FloorUnder(Vector3 from, float fallback, float depth)
        {
            // Every hit down to depth is checked, not just the first, so the rig's own colliders
            // can be skipped.
            ReadOnlySpan<RaycastHit> hits = SwingRayHits.All(from, Vector3.down, depth, ~0, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;
            // Keeps the highest foreign surface. The -infinity start means no such hit, which
            // returns fallback.
            foreach (RaycastHit h in hits) if (h.collider != null && !Mine(h.collider) && h.point.y > best) best = h.point.y;
            return float.IsNegativeInfinity(best) ? fallback : best;
        }
        private bool Clear(Vector3 at, float radius)
        {
            // Triggers are ignored. The first collider not owned by the rig makes the spot not
            // clear.
            foreach (Collider h in Physics.OverlapSphere(at, radius, ~0, QueryTriggerInteraction.Ignore))
                if (h != null && !Mine(h)) return false;
            return true;
        }
        private bool Blocked(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // Segments under 0.05 m count as open, which also avoids dividing by a near-zero
            // length.
            if (len < 0.05f) return false;
            // A 0.2 m sphere swept from a to b, so narrow gaps a body cannot pass count as
            // blocked.
            ReadOnlySpan<RaycastHit> hits = SwingRayHits.Sphere(a, 0.2f, d / len, len, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            { RaycastHit h = hits[i]; if (h.collider != null && h.distance > 0f && !Mine(h.collider)) return true; }
            return false;
        }
        private bool InDressing(Vector3 p, float pad)
        {
            // Bounds is a struct, so a copy is grown. Expand adds to the full size, so pad * 2
            // widens each side by pad.
            foreach (Bounds b in _floorDressing) { Bounds e = b; e.Expand(pad * 2f); if (e.Contains(p)) return true; }
            return false;
        }
        /// <summary>
        /// Counts as the rig's own: anything under the motor, anything with a SwingActor above it,
        /// the _lid collider, and anything under _set.
        /// </summary>
        private bool Mine(Collider c) { return (_motor != null && c.transform.IsChildOf(_motor.transform)) || c.GetComponentInParent<SwingActor>() != null || c == _lid || (_set != null && c.transform.IsChildOf(_set)); }

        private struct Lie { public Vector3 at, side, edge; public float sign, floor; }
    }
}
