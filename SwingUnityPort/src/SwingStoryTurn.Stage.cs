using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>THE FLOAT: in the sea.</summary>
    public sealed partial class SwingStoryTurn : MonoBehaviour
     {
        /// <summary>
        /// Tries a fixed list of sideways offsets from the bridge midpoint and keeps the deepest
        /// spot that is open water. A spot is rejected if it is on land, closer than BArc to a
        /// shore, shallower than 8, or overlapping a collider.
        /// </summary>
        static Vector3 FloatPoint()
        {
            Vector3 aM = SwingDam.BridgeCityEnd, bM = SwingDam.BridgeIslandEnd;
            Vector3 aU = (aM + bM) * .5f;
            Vector3 side = RightOf(bM - aM);
            float sea = SwingOpenSea.SeaLevel;
            Vector3 best = Vector3.zero;
            float keep = -1;
            // Because a candidate must be strictly deeper than the current best, the earlier entry
            // wins when two spots have equal depth.
            float[] sidewaysM = { 70, -70, 100, -100, HallU, -45, BreakPhi, -140, 180, -180 };
            foreach (float s in sidewaysM)
            {
                Vector3 cu = aU + side * s;
                if (SwingOcean.IsLand(cu.x * U, cu.z * U) || SwingIslands.IsLand(cu.x * U, cu.z * U)) continue;
                // The shore test runs at sea level, so only horizontal distance to the shore
                // decides.
                if (SwingDam.ShoreNear(new Vector3(cu.x, sea, cu.z), out _, out float w) && w < BArc) continue;
                float d = SwingOpenSea.DepthAt(cu.x, cu.z);
                if (d < 8 || d <= keep) continue;
                // The float sinks 30% of the water depth, clamped to at least 3. For example, a
                // depth of 20 puts it 6 below sea level if EyesCleared is at least 6.
                var p = new Vector3(cu.x, sea - Mathf.Clamp(d * .3f, 3, EyesCleared), cu.z);
                // The mask excludes layer 2, Unity's Ignore Raycast layer, and trigger colliders
                // are ignored, so only solid geometry blocks a spot.
                if (Physics.CheckSphere(p, 3, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                best = p; keep = d;
            }
            // keep only becomes positive when a candidate passes, since every accepted depth is at
            // least 8.
            if (keep > 0) return best;
            // Fallback when no candidate passes: 70 sideways and 4 below sea level, with none of
            // the land, shore or overlap checks.
            var fb = aU + side * 70;
            return new Vector3(fb.x, sea - 4, fb.z);
        }

        // The float's timeline.
        static float FloatLayout(out float t2, out float t3, out float t4, out float t5, out float t6)
        {
            // Each beat starts where the previous one ends. With these lengths t3 = 19.3, t4 =
            // 25.8, t5 = 30.8, t6 = 36.8, and the returned end time is 42, so lengthening one beat
            // shifts every later beat and the end.
            t2 = 13.8f;                 // the deep
            t3 = t2 + 5.5f;             // the sharks
            t4 = t3 + 6.5f;             // his face
            t5 = t4 + 5f;               // the wide, from below
            t6 = t5 + 6f;               // the light in him
            return t6 + 5.2f;
        }

        void PlayFloat()
        {
            var shots = new List<SwingCutscene.Shot>(8);
            var cues = new List<SwingCutscene.Cue>(40);
            var captions = new List<SwingCutscene.Line>(3);

            // Every time below is in film seconds from the start of this cutscene.
            _blastAsked = true;
            // FloatPoint and HallFrame must run first, because the shot positions built below read
            // _floatAt, _hV, _hU, _breakAt and _breakIn.
            _floatAt = FloatPoint();
            HallFrame();
            // The sound listener starts in the hall. IntoTheSea later reassigns _filmEar, and the
            // ear lambda passed to Play reads the field live.
            _filmEar = H(45.6f, 1.6f, 62f);

            // The focus lambdas are built once and read fields such as _floatC, _faceAt and
            // _chestAt each time they are called, so shots follow values that later cues and the
            // per-frame step change.
            if (_him == null)
            {
                _him = () => _floatC;
                _hisFace = () => _faceAt;
                _faceEye = () => _faceAt + _faceDir * 1.05f + Vector3.up * .06f;
                _lightOn = () => Vector3.Lerp(_chestAt, _handAt, .45f);
                _lightEye = () => Vector3.Lerp(_chestAt, _handAt, .45f) + _frontDir * BlastShock + _sideDir * .45f + Vector3.up * BeamTight;
            }

            // The blast origin is the apex door at 1.2 above the hall floor, pulled back 0.4 along
            // _hV.
            var mouth = new Vector3(SwingDam.ApexDoorAt.x, _hallFloor + 1.2f, SwingDam.ApexDoorAt.z) - _hV * .4f;

            cues.Add(new SwingCutscene.Cue { at = 0, note = "the blast set up", act = FloatUp });
            // The shot is kept in a field so ChargeGoes can raise its hand value to 1 while the
            // shot is running.
            _chargeShot = new SwingCutscene.Shot
            {
                at = 0, len = BlastShock, eye = H(44f, 0.85f, 63.6f), eyeTo = H(44.05f, 0.9f, 64.2f),
                look = H(47.3f, 1.35f, 71.2f), lookTo = H(47.2f, 1.3f, 70.8f), fov = 48, hand = .22f,
                note = "THE CHARGE", focusOn = () => _floatC, through = true,
            };
            shots.Add(_chargeShot);
            cues.Add(new SwingCutscene.Cue { at = BlastGo, note = "the charge goes", act = () => ChargeGoes(mouth) });
            cues.Add(new SwingCutscene.Cue { at = BlastGo, sound = true, act = () =>
            {
                SwingSfx.Scene("core_blast", mouth, 1.3f, 60, 22000);
                SwingSfx.Scene("jet_explosion", mouth + _hU, 1.1f, 60, 22000);
                SwingSfx.Scene("boom_crack", mouth, 1f, 40, 22000);
            }});

            // Thrown also slows the film to BlastSlow, and IntoTheSea sets it back to 1.
            cues.Add(new SwingCutscene.Cue { at = BlastShock, note = "the world slowed; him thrown", act = Thrown });
            shots.Add(new SwingCutscene.Shot
            {
                at = BlastShock, len = .6f, eye = H(46.9f, .6f, 54f), eyeTo = H(46.8f, .68f, 54.6f),
                look = H(45.4f, 2.3f, 63.5f), lookTo = H(45.2f, LightPulse, 62.6f), fov = 54, hand = DartFlight,
                note = "THE SHOCK", focusOn = _him, through = true,
            });

            // These sound cues use absolute film times, while the neighbouring cues use the Blast*
            // constants.
            cues.Add(new SwingCutscene.Cue { at = 1.17f, sound = true, act = () =>
            {
                SwingSfx.Scene("sea_thunder_under", _breakAt, 1.2f, 30, 22000);
                SwingSfx.Scene("hull_groan", _breakAt, 1.1f, 30, 22000);
            }});

            cues.Add(new SwingCutscene.Cue { at = BlastWebs, sound = true, act = () => SwingSfx.Scene("turn_glass_crack", _breakAt, 1.3f, 20, 22000) });
            cues.Add(new SwingCutscene.Cue { at = 1.44f, sound = true, act = () => SwingSfx.Scene("turn_glass_crack", _breakAt + _hV, 1.2f, 20, 22000) });
            cues.Add(new SwingCutscene.Cue { at = 1.6f, sound = true, act = () => SwingSfx.Scene("turn_glass_give", _breakAt, 1.1f, 20, 22000) });

            // The shot aims 1.6 inward from the break point and 0.9 lower, then drifts along -_hV
            // and down.
            var glassPoint = _breakAt + _breakIn * 1.6f - Vector3.up * .9f;
            shots.Add(new SwingCutscene.Shot
            {
                at = BlastBreak, len = 1.05f, eye = H(47.6f, 1.45f, 64.6f), eyeTo = H(47.5f, 1.35f, 64.1f),
                look = glassPoint, lookTo = glassPoint - _hV * .6f - Vector3.up * .3f, fov = 50, hand = .16f,
                note = "THE BREAK", through = true,
            });
            cues.Add(new SwingCutscene.Cue { at = BlastGives, note = "the glass gives", act = GlassGives });
            cues.Add(new SwingCutscene.Cue { at = BlastGives, sound = true, act = () =>
            {
                SwingSfx.Scene("window_shatter", _breakAt, 1.3f, 20, 22000);
                SwingSfx.Scene("sub_flood", _breakAt, 1.2f, BArc, 22000);
                SwingSfx.Scene("flooding", _breakAt + _breakIn * 3f, 1f, BArc, 22000);
            }});

            // The sea section's timeline comes from FloatLayout. UnderAt is the switch from hall
            // to sea.
            float tEnd = FloatLayout(out float t2, out float t3, out float t4, out float t5, out float t6);

            // Into the sea.
            cues.Add(new SwingCutscene.Cue { at = UnderAt, note = "out into the sea", act = IntoTheSea });
            cues.Add(new SwingCutscene.Cue { at = UnderAt, sound = true, act = () =>
            {
                SwingSfx.LoopAt("underwater_loop", .7f, null, 14, 1, 3);
                SwingSfx.Scene("sea_thunder_under", FloatEar(0, -2), 1.3f, 30, 22000);
            }});

            // The float.
            Vector3 U2 = _floatAt, up = Vector3.up;
            // The seabed is taken at least 6 below sea level, matching the value IntoTheSea uses
            // for the ragdoll ground.
            float seabedM = SwingOpenSea.SeaLevel - Mathf.Max(6, SwingOpenSea.DepthAt(U2.x, U2.z));
            // The sun's height is floored at 0.2 so the flattened direction and the tilt below
            // stay usable when the sun is low.
            Vector3 sun = SwingSky.SunDir; if (sun.y < .2f) sun = new Vector3(sun.x, .2f, sun.z);
            Vector3 fwd = FlatDir(sun);
            // Tilts the flat sun direction upward by a fixed angle. The UNDER camera then sits
            // back along this line, looking up past the float toward the sun's side.
            Vector3 sunUp = (fwd * Mathf.Cos(1.0821041f) + up * Mathf.Sin(1.0821041f)).normalized;
            // The camera distance keeps it 1.8 above the seabed and is clamped to 5–17. For
            // example, a 4 gap with sunUp.y of 0.8 gives 5; a large gap hits the 17 cap.
            float atM = Mathf.Clamp((U2.y - (seabedM + 1.8f)) / sunUp.y, 5, 17);
            Vector3 U = U2 - sunUp * atM;
            shots.Add(OnHim(UnderAt, t2 - UnderAt, U, Vector3.Lerp(U, U2, .22f), 50, "UNDER", 46));
            Vector3 side = RightOf(fwd);
            // Keeps the wide camera between 0.8 and LightPulse above the float, reduced by SeaDrag
            // so it stays under the surface.
            float keepAbove = Mathf.Clamp(SwingOpenSea.SeaLevel - U2.y - SeaDrag, .8f, LightPulse);
            Vector3 wideEye = U2 + up * keepAbove + side * 2.3f - fwd * .8f;
            var deepWide = OnHim(t2, t3 - t2, wideEye, wideEye - up * 1.3f, 58, "THE DEEP", -1);
            // The look target reads _floatC live, so it follows the drifting body instead of the
            // fixed float point.
            deepWide.lookOn = () => _floatC - Vector3.up * 7f - side * 1.6f;
            deepWide.follow = 1.2f;
            shots.Add(deepWide);
            // The close-up and shark shots share this direction, 70° around the vertical from the
            // sun's flat direction.
            Vector3 lensDir = Quaternion.Euler(0, 70, 0) * fwd;
            Vector3 sharks = U2 + lensDir * 6.2f - up * .35f;
            shots.Add(OnHim(t3, t4 - t3, sharks, U2 + lensDir * 5.5f - up * .3f, 44, "THE SHARKS", -1));
            // Bends the first fin's orbit so a shark crosses the shark shot during its length, t4
            // − t3.
            cues.Add(new SwingCutscene.Cue { at = t3, note = "the near shark set to pass", act = () => SharkPass(lensDir, t4 - t3) });

            shots.Add(new SwingCutscene.Shot
            {
                at = t4, len = t5 - t4, eye = U2 + lensDir * 1.1f, eyeTo = U2 + lensDir * 1f, look = U2, lookTo = U2,
                fov = 30, hand = .03f, note = "HIS FACE", eyeOn = _faceEye, lookOn = _hisFace, focusOn = _hisFace, follow = LightPulse,
            });
            // The face light is on only between t4 and t5. At t5 KeyOff is also called.
            cues.Add(new SwingCutscene.Cue { at = t4, note = "the surface's light on his face", act = () => { _faceLit = true; } });
            cues.Add(new SwingCutscene.Cue { at = t5, note = "his face's light off", act = () => { _faceLit = false; KeyOff(); } });

            Vector3 upUnder = Quaternion.AngleAxis(38, up) * sunUp;
            // The camera from below sits 1.3 times the UNDER distance away, clamped to 6–20; an
            // atM of 10 gives 13.
            float out_ = Mathf.Clamp(atM * 1.3f, 6, 20);
            Vector3 lowUnder = U2 - upUnder * out_;
            shots.Add(OnHim(t5, t6 - t5, lowUnder, lowUnder + (U2 - lowUnder) * .05f, 54, "THE WIDE, FROM BELOW", -1));
            // The drift is sideways to the camera's view of the float at 0.22. The light beat at
            // t6 cuts it to 30%.
            cues.Add(new SwingCutscene.Cue { at = t5, note = "the current takes him", act = () => _drift = RightOf(U2 - lowUnder) * .22f });

            shots.Add(new SwingCutscene.Shot
            {
                at = t6, len = tEnd - t6, eye = U2 + lensDir, eyeTo = U2 + lensDir, look = U2, lookTo = U2,
                fov = 40, hand = .03f, note = "THE LIGHT", eyeOn = _lightEye, lookOn = _lightOn, focusOn = _lightOn, follow = FloatFade,
            });
            cues.Add(new SwingCutscene.Cue { at = t6, note = "the light in him", act = () => { _glowFrom = Time.time; _drift *= .3f; } });
            // The single pulse comes LightPulse seconds after the glow starts at t6.
            cues.Add(new SwingCutscene.Cue { at = t6 + LightPulse, note = "it pulses once", act = LightPulses });

            // FloatOver is passed to Play with the shots and cues, and the film fades in and out
            // via Fades.
            _film = SwingCutscene.Play("THE TURN · THE FLOAT", shots, cues, captions, () => _filmEar,
                                       FloatOver).Fades(.2f, FloatFade).Exposed();
        }

        /// <summary>
        /// Shared defaults for shots on the float: the fixed look at _floatAt is overridden by the
        /// live _him lambda through lookOn and focusOn.
        /// </summary>
        SwingCutscene.Shot OnHim(float at, float len, Vector3 eye, Vector3 eyeTo, float fov, string note, float fovTo) =>
            new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eyeTo, look = _floatAt, lookTo = _floatAt, fov = fov, fovTo = fovTo,
                hand = .04f, note = note, lookOn = _him, focusOn = _him, follow = 1.4f,
            };

        // ------------------------------------------------------------------ the hall

        void HallFrame()
        {
            // The geometry's own parameters, so nothing is held twice.
            _hO = SwingDam.ApexAt(0, 0, 0);
            // _hU and _hV are unit directions from the apex origin to ApexAt with the first and
            // third arguments set to 1. The floor height is the origin's y.
            _hU = (SwingDam.ApexAt(1, 0, 0) - _hO).normalized;
            _hV = (SwingDam.ApexAt(0, 0, 1) - _hO).normalized;
            _hallFloor = _hO.y;
            // _breakIn receives the inward direction at the break point.
            _breakAt = OnGlass(BreakPhi, BreakV, out _breakIn);
        }

        /// <summary>
        /// Returns the point at angle phi on a circle of radius 3.44 around (HallU, HallArchY) at
        /// depth v. inward is the unit vector from that point back to the circle's centre at the
        /// same v. For example, phi = 0 gives (HallU + 3.44, HallArchY, v) with inward pointing
        /// back along the first coordinate.
        /// </summary>
        Vector3 OnGlass(float phi, float v, out Vector3 inward)
        {
            float a = phi * Mathf.Deg2Rad;
            float r = 3.44f;
            var p = H(HallU + Mathf.Cos(a) * r, HallArchY + Mathf.Sin(a) * r, v);
            inward = (H(HallU, HallArchY, v) - p).normalized;
            return p;
        }

        void FloatUp()
        {
            // The guard makes later calls do nothing until _floating is cleared.
            if (_floating) return;
            _floating = true;
            _inSea = false;
            _faceLit = false;
            _flood = 0;
            _drift = Vector3.zero;
            // Clearing the jet and setting _jetFrom to -1 leaves the jet idle until GlassGives
            // sets its start time.
            _jet.Clear(); _jetFrom = -1; _websDone = 0;
            HideHim(true);
            SwingDam.ApexShow(true);

            var feet = SwingDam.ApexDoorAt;
            var spot = feet + _hV * 2f;
            if (_standIn == null)
            {
                _standIn = SwingActor.Create("His stand-in (THE TURN, the blast and the float)",
                    SwingCharacterSkin.Load(), spot, YawOf(-_hV), null);
                if (_set != null) _standIn.transform.SetParent(_set, true);
                _standIn.keepHeight = true; _standIn.shotproof = true; _standIn.ghost = true;
            }
            _standIn.Show(true);
            _standIn.Place(spot, YawOf(-_hV));
            _standIn.WalkTimed(new[]
            {
                feet,
                H(46.7f, 0, 67.5f),
                H(46.1f, 0, 62f),
            }, new[] { 6f, 6f, 6f }, null, 5.5f);
            // _floatC starts at chest height over the spawn spot. StepFloatThings then eases it
            // toward the body.
            _floatC = spot + Vector3.up * 1.1f;

            _webAt.Clear(); _webN.Clear(); _webT.Clear();
            // Builds 16 crack points around the break. The first sits at the break itself. Point i
            // lies about BlastSlow + 0.17·i from it in a random direction, and its sideways part
            // is turned into an angle on the arch by dividing by HallR. Each crack time is
            // staggered by 0.026 s plus jitter after BlastWebs.
            for (int i = 0; i < 16; i++)
            {
                float d = i == 0 ? 0 : BlastSlow + .17f * i + Random.Range(-.1f, BeamTight);
                float th = Random.Range(0, Mathf.PI * 2);
                float x = Mathf.Cos(th) * d, y = Mathf.Sin(th) * d;
                _webAt.Add(OnGlass(BreakPhi + y / HallR * Mathf.Rad2Deg, BreakV + x, out var inw));
                _webN.Add(inw);
                _webT.Add(BlastWebs + i * .026f + Random.Range(0, .012f));
            }

            // The shark materials, built once.
            var fish = Shader.Find("Swing/OpenSeaFish");
            // The material is built only once, and only if the shader exists and is supported.
            // Without it _finMat stays null.
            if (fish != null && fish.isSupported && _finMat == null)
            {
                SwingShark.Meshes(out _finMesh, out _finJaw, SwingShark.Species.GreatWhite);
                // Widens both mesh bounds by 1.2, so culling uses a larger box than the raw mesh.
                foreach (var m1 in new[] { _finMesh, _finJaw }) if (m1 != null) { var b = m1.bounds; b.Expand(1.2f); m1.bounds = b; }
                _finMat = new Material(fish) { name = "THE TURN shark", enableInstancing = true };
                _finMat.SetFloat("_Length", 7.15f);
                _finMat.SetFloat("_Mid", -0.28f);
                _finMat.SetFloat("_Wave", 0.42f);
                _finMat.SetFloat("_Waves", JetLife);
                _finMat.SetFloat("_Sheen", 0.06f);
                _finMat.SetFloat("_Rim", 0.22f);
                _finMat.SetColor("_Color", new Color(.95f, .95f, .95f));
                _finMat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
                _finMat.SetFloat("_Counter", .8f);
                // The jaw copies every body setting, then sets _Wave to 0.
                _finJawMat = new Material(_finMat) { name = "THE TURN shark jaw" };
                _finJawMat.SetFloat("_Wave", 0.0f);
            }
            // The three fins are rebuilt on every FloatUp. SharkPass later reshapes only the first
            // one.
            _fins.Clear();
            _fins.Add(new Fin { at = .4f, r = EyesCleared, depth = .2f, speed = 1.25f, ph = 0, dir = 1, scale = .74f,
                                mpb = new MaterialPropertyBlock(), jmpb = new MaterialPropertyBlock() });
            _fins.Add(new Fin { at = 2.9f, r = 7.5f, depth = -3.4f, speed = 1.05f, ph = 1.3f, dir = -1, scale = .8f,
                                mpb = new MaterialPropertyBlock(), jmpb = new MaterialPropertyBlock() });
            _fins.Add(new Fin { at = 4.6f, r = BLever, depth = 1.3f, speed = .9f, ph = 2.1f, dir = 1, scale = .7f,
                                mpb = new MaterialPropertyBlock(), jmpb = new MaterialPropertyBlock() });
            Log($"the blast: the star at {_breakAt:0.0}; the float at {_floatAt:0}, " +
                $"{SwingOpenSea.SeaLevel - _floatAt.y:0.0} m down over {SwingOpenSea.DepthAt(_floatAt.x, _floatAt.z):0} m of water");
        }

        void ChargeGoes(Vector3 mouth)
        {
            // The blast visuals start at the door mouth, with cinders offset back along _hV by
            // SeaDrag.
            SwingFire.Explosion(mouth, 4.5f);
            SwingCinders.Burst(mouth - _hV * SeaDrag, 36, 10f, .05f, .16f);
            // Max keeps any brighter white flash already running. StepFloatThings fades it during
            // the float part.
            _white = Mathf.Max(_white, .6f);
            if (_chargeShot != null) _chargeShot.hand = 1f;
            SwingRumble.Pulse(1f, 1f, .7f, 0, 0);
        }

        void Thrown()
        {
            if (_film != null) _film.Speed(BlastSlow);
            if (_standIn == null || _standIn.Down) return;
            _standIn.Knock(-_hV * 8.5f, false);
            var r = _standIn.Rag;
            float floorSu = _hallFloor * U;
            // The ragdoll's ground becomes the hall floor plus each node's radius, and NoCity is
            // set on it.
            r.Ground = (p, rad) => floorSu + rad;
            r.NoCity = true;
            for (int i = 0; i < r.N.Length; i++)
            {
                var n = r.N[i];
                float up = 4.8f + .9f * (n.lm - .7f);
                // Lowering prev raises the implied velocity pos − prev, so nodes are kicked upward
                // with a small random sideways part along _hU. The lift grows with lm: lm 0.7
                // gives 4.8, lm 1.7 gives 5.7.
                n.prev -= (Vector3.up * up + _hU * Random.Range(-.4f, .4f)) * (U * r.h);
            }
            SwingRumble.Pulse(.7f, .5f, 1.2f, 0, 0);
        }

        void GlassGives()
        {
            // Starting the jet clock here lets the per-frame hall step begin spraying from the
            // broken glass.
            _jetFrom = Time.time; _jetClock = 0; _jetNext = 0;
            if (_shardMat == null) _shardMat = GlassMat("THE TURN glass shard");
            // The 36 hall shards are made only while the list is empty, so repeated calls add
            // none.
            if (_shardMat != null && _hallShards.Count == 0)
                for (int i = 0; i < 36; i++)
                {
                    var s = SwingPrimitives.Create(_set, "A shard of the hall (THE TURN)", PrimitiveType.Cube, _shardMat);
                    s.localScale = new Vector3(Random.Range(.05f, .22f), Random.Range(.06f, .3f), .012f);
                    s.position = _breakAt + Random.insideUnitSphere * .6f;
                    s.rotation = Random.rotation;
                    // Colliders are removed so shards never push the ragdoll or block the camera's
                    // overlap tests.
                    var c = s.GetComponent<Collider>(); if (c != null) Object.Destroy(c);
                    _hallShards.Add(s);
                    // Each shard flies inward through the break at 6–13, plus random spread scaled
                    // by HallR.
                    _hallShardV.Add(_breakIn * Random.Range(6f, 13f) + Random.insideUnitSphere * HallR);
                    _hallShardSpin.Add(Random.insideUnitSphere * 900f);
                }
            SwingRumble.Pulse(.9f, .8f, 1.4f, 0, 0);
        }

        // ------------------------------------------------------------------ the sea

        void IntoTheSea()
        {
            if (_standIn != null && !_standIn.Down) Thrown();
            if (_film != null) _film.Speed(1f);
            _inSea = true;
            _flood = 0;
            _filmEar = _floatAt;                              // the sound leaves with him
            SwingDam.ApexShow(false);
            _jet.Clear(); _jetFrom = -1;
            // The hall shards and jet are torn down here. The sea shards below are separate lists.
            foreach (var s in _hallShards) if (s != null) Object.Destroy(s.gameObject);
            _hallShards.Clear(); _hallShardV.Clear(); _hallShardSpin.Clear();
            _seaTop = SwingOpenSea.SeaLevel * U;
            _seaBed = (SwingOpenSea.SeaLevel - Mathf.Max(6, SwingOpenSea.DepthAt(_floatAt.x, _floatAt.z))) * U;

            _floatHome = _floatAt;
            if (_standIn != null)
            {
                var r = _standIn.Rag;
                // The whole ragdoll is shifted by one offset, so the mean of its first two nodes
                // lands on the float point while the pose is kept.
                var hip0 = (r.N[0].pos + r.N[1].pos) * .5f;
                var pelvis = _floatAt * U - hip0;
                float d2 = 22f * .676f * r.h;
                for (int i = 0; i < r.N.Length; i++)
                {
                    var n = r.N[i];
                    var move = n.pos - n.prev;
                    // Each node's velocity is capped at d2, so the speed from the blast does not
                    // carry the body away in the water.
                    if (move.magnitude > d2) move = move.normalized * d2;
                    // lastGood is reset to the moved position so the move is not undone as a bad
                    // step.
                    n.pos += pelvis; n.lastGood = n.pos; n.prev = n.pos - move;
                }
                float bedSu = _seaBed;
                r.Ground = (p, rad) => bedSu + rad;
                r.NoCity = true;
                // The ragdoll is told the surface and seabed heights with no current. The seabed
                // is also its new ground.
                r.Brain.Water(_seaTop, _seaBed, Vector3.zero);
            }
            _floatC = _floatAt;
            _faceAt = _floatAt + Vector3.up * .4f;

            if (_shardMat == null) _shardMat = GlassMat("THE TURN glass shard");
            // 18 floating shards are made once, scattered within a few units of the float, each
            // with a random spin rate.
            if (_shardMat != null && _shards.Count == 0)
                for (int i = 0; i < 18; i++)
                {
                    var s = SwingPrimitives.Create(_set, "A shard (THE TURN)", PrimitiveType.Cube, _shardMat);
                    s.localScale = new Vector3(Random.Range(.04f, .16f), Random.Range(.05f, .22f), .01f);
                    s.position = _floatAt + new Vector3(Random.Range(-3, 3f), Random.Range(-1.5f, 2.5f), Random.Range(-3, 3f));
                    s.rotation = Random.rotation;
                    var c = s.GetComponent<Collider>(); if (c != null) Object.Destroy(c);
                    _shards.Add(s);
                    _shardV.Add(new Vector3(Random.Range(-20f, 20f), Random.Range(-30f, 30f), Random.Range(-20f, 20f)));
                }

            Bubbles(_floatAt, 46, .9f, .02f, .13f);
            _breathAtF = Time.time + Random.Range(2.5f, 4f);
            _beatAtF = Time.time + 1.6f;
            _beatRateF = 1.25f;
            _glowFrom = -1; _glowPulse = 0;
            _chestAt = _handAt = _floatAt;
            // The glow light is created once, only when a set exists to parent it to. It stays
            // disabled until later.
            if (_glow == null && _set != null)
            {
                _glow = new GameObject("THE TURN · the light in him").AddComponent<Light>();
                _glow.transform.SetParent(_set, false);
                _glow.type = LightType.Point; _glow.range = 1.3f; _glow.shadows = LightShadows.None;
                _glow.color = new Color(.86f, .95f, 1);
            }
            if (_glow != null) _glow.enabled = false;
        }

        void SharkPass(Vector3 lensDir, float len)
        {
            if (_fins.Count == 0) return;
            var f = _fins[0];
            f.r = 3.9f; f.depth = -.3f; f.speed = 1.3f; f.dir = 1;
            // Angular rate of the orbit is speed / r, signed by dir: 1.3 / 3.9 ≈ 0.33 rad per
            // second here.
            float rate = f.speed / f.r * f.dir;
            float ang = Mathf.Atan2(lensDir.z, lensDir.x);
            // Starts the fin behind the lens angle by 45% of the shot's sweep. If the angle
            // advances at that rate, the fin crosses the lens direction about 45% into the shot;
            // with a len of 6.5 the offset is about 0.98 rad.
            f.at = ang - rate * len * .45f;
        }

        void LightPulses()
        {
            _glowPulse = 1;
            Beat(.95f);
            // Moves the next scheduled heartbeat time to float.MaxValue after this last beat.
            _beatAtF = float.MaxValue;
            SwingRumble.Pulse(.5f, .35f, .22f, 0, 0);
            if (_standIn == null || !_standIn.Down) return;
            var rg = _standIn.Rag;
            Vector3 wash = (_frontDir * .6f + Vector3.up * .5f + _sideDir * .3f).normalized;
            // Lowering prev gives nodes 8, 7 and 5 a velocity along the wash direction, scaled by
            // the ragdoll's h.
            rg.N[8].prev -= wash * (26f * .676f * rg.h);
            rg.N[7].prev -= wash * (11f * .676f * rg.h);
            rg.N[5].prev -= (_frontDir * .5f + Vector3.up * .5f).normalized * (8f * .676f * rg.h);
        }

        void Beat(float vol)
        {
            // The heartbeat source is made lazily as a 2D sound and exempted from the cabin
            // muffle.
            if (_heart == null)
            {
                _heart = gameObject.AddComponent<AudioSource>();
                _heart.spatialBlend = 0; _heart.playOnAwake = false; _heart.priority = 0;
                SwingCabinMuffle.Exempt(_heart);
            }
            if (_heartClip == null) _heartClip = SwingSfx.Clip("turn_heartbeat");
            // If no clip is found under that name, a clip from HeartClip is used.
            if (_heartClip == null) _heartClip = HeartClip();
            _heart.PlayOneShot(_heartClip, vol);
        }

        void StepFloatThings(float dt)
        {
            if (!_floating) return;
            // fnow is -1 when the film is not playing, so the hall step can tell that no film time
            // is available.
            float fnow = _film != null && SwingCutscene.Playing ? _film.Now : -1f;
            float now = Time.time;

            // The white flash decays at 4 per second, but only during the float part.
            if (_white > 0 && _part == Part.Float) _white = Mathf.MoveTowards(_white, 0, dt * 4);

            Vector3 seat = _standIn != null ? (_standIn.Down ? RagMid() : _standIn.Feet + Vector3.up * 1.1f) : _floatAt;
            // Frame-rate-independent easing: at 60 fps each frame covers about 8% of the remaining
            // gap.
            _floatC = Vector3.Lerp(_floatC, seat, 1f - Mathf.Exp(-dt * 5f));

            if (!_inSea)
            {
                StepHall(fnow, dt);
            }
            else
            {
                StepSea(dt, now);
            }

            for (int i = 0; i < _shards.Count; i++)
            {
                var s = _shards[i];
                if (s == null) continue;
                s.Rotate(_shardV[i] * dt, Space.Self);
                // Sea shards wobble slowly sideways and sink at 0.06 per second.
                s.position += new Vector3(.05f * Mathf.Sin(now * .4f + i), -.06f, .05f * Mathf.Cos(now * .35f + i)) * dt;
            }
            // Sharks are drawn only after the switch into the sea.
            if (_inSea) DrawFins(dt);
        }

        Vector3 RagMid()
        {
            var n = _standIn.Rag.N;
            return (n[0].pos + n[1].pos) * .07396449f;
        }
     }
}
