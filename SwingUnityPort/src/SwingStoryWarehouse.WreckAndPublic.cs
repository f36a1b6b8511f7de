/*
 * Runs the wrecked-office sequence and exposes the warehouse story's static entry points.
 * StepWreck advances a wreck clock by dt and fires one-shot events as the clock crosses set times:
 * charges, the door slam, the room lights cutting out and the alarms. It then keeps the shutter,
 * the sparks and the alarm pulse going, and StrikeWreck clears all of that state. The static
 * members work through one shared instance, _it, which they create on demand; they read saved
 * progress from PlayerPrefs and answer geometry queries only when Frame() returns true. Cutscene
 * entries registered after scene load rebuild the set in a watch mode, which EndWatch tears down.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        /// <summary>
        /// Does nothing until _wrecked is set and the set exists; the scripted timeline covers the
        /// first 90 seconds of wreck time, and the shutter, sparks and alarm pulse keep running
        /// after that.
        /// </summary>
        void StepWreck(float dt)
        {
            if (!_wrecked || _set == null) return;
            if (_wreckT < 90f)
            {
                // At(t) is true only on the step whose increment carries the clock from below t to
                // t or above, so each event fires once however large dt is; e.g. was 0.30 plus dt
                // 0.05 gives 0.35 and fires the 0.32 charge. If one step spans several times, they
                // fire in code order, so HoleLight at 0.05 can run after later events.
                float was = _wreckT; bool At(float t) => was < t && _wreckT >= t;
                _wreckT += dt;
                if (At(0.001f)) Charge(W(-24.2f, Yf + 7f - 0.4f, 26.3f), true);
                if (At(0.32f)) Charge(W(-23.4f, Yf + 7f - 0.4f, 29.8f), false);
                if (At(0.55f)) SlamTheDoor();
                // Between 0.45 s and 1.25 s each room light flickers on Perlin noise keyed by its
                // instance id, so the lights flicker independently; at 1.25 s they are all forced
                // off.
                if (_wreckT > 0.45f && _wreckT < 1.25f)
                    foreach (var c in _roomLights)
                        if (c != null) c.enabled = Mathf.PerlinNoise(_wreckT * 23f, c.GetInstanceID() * 0.01f) > 0.55f;
                if (At(1.25f)) { foreach (var c in _roomLights) if (c != null) c.enabled = false; MonitorsDead(); SwingSfx.SceneInRoom("power_down", W(-10f, Yf + 4f, 28f), 1f, 14f); }
                if (At(1.9f)) { Alarms(); SwingSfx.Scene("alarm_klaxon", W(-6f, Yf + 5f, 28f), 0.45f, 12f, 22000f); }
                if (At(0.05f)) HoleLight();
                // Fades at 30 per second, so the intensity of 7 that Charge sets reaches zero
                // after about 0.23 s.
                if (_flash != null) _flash.intensity = Mathf.Max(0f, _flash.intensity - dt * 30f);
                // Emits with chance dt*30 per step, about 30 puffs a second over the first 4.5 s;
                // once dt reaches 1/30 this becomes one puff every step.
                if (_wreckT < 4.5f && _dust != null && UnityEngine.Random.value < dt * 30f)
                    Dust(W(UnityEngine.Random.Range(-26.6f, -21.2f), Yf + 7f - 0.3f, UnityEngine.Random.Range(24.1f, 31.8f)), new Vector3(0f, -UnityEngine.Random.Range(0.4f, 1.2f), 0f), UnityEngine.Random.Range(0.8f, 1.6f));
                // At 4.6 s each fallen chunk is ghosted for replay, then destroyed, and the list
                // is emptied so StrikeWreck has nothing left to remove.
                if (At(4.6f)) { foreach (var ch in _chunks) if (ch != null) { SwingReplay.Ghost(ch.gameObject); Destroy(ch.gameObject); } _chunks.Clear(); }
            }
            if (_jammed && _shutterK < 1f)
            {
                // The rate is 0.6 + 4k per second, so the shutter starts at 0.6/s and speeds up to
                // about 4.6/s near the end; MoveTowards stops exactly at 1, so the stop sound and
                // sparks below fire once.
                _shutterK = Mathf.MoveTowards(_shutterK, 1f, dt * (0.6f + 4f * _shutterK));
                PaintShutter();
                if (_shutterK >= 1f) { SwingSfx.Scene("blast_door_stop", W(-3.5f, Yf + 1f, 23.1f), 1.3f, 14f, 22000f); SwingFire.Sparks(W(-3.5f, Yf + GInset, 23.3f), 8, 2.4f); }
            }
            _sparkAt -= dt;
            // StrikeWreck resets _sparkAt to 0, so the first arc comes on the first step; later
            // arcs come every 1.1 to 2.8 s on either long edge of the hole, with 4 to 8 sparks
            // because the integer Range excludes 9.
            if (_sparkAt <= 0f)
            {
                _sparkAt = UnityEngine.Random.Range(1.1f, 2.8f);
                Vector3 at = W(UnityEngine.Random.value < 0.5f ? -26.5f : -21.3f, Yf + 7f - GInset, UnityEngine.Random.Range(24.1f, 31.8f));
                SwingFire.Sparks(at, UnityEngine.Random.Range(4, 9), 2.2f);
                SwingSfx.Scene("arc_crack", at, 0.35f, 7f, 22000f);
            }
            _alarmT += dt;
            // Each alarm light swings between 1.15 and 2.05 around 1.6, with a period of about
            // 2.86 s; its stored phase offsets it so the lamps don't pulse together.
            for (int i = 0; i < _alarms.Count; i++) if (_alarms[i].Item1 != null) _alarms[i].Item1.intensity = 1.6f + 0.45f * Mathf.Sin(_alarmT * 2.2f + _alarms[i].Item2);
        }
        /// <summary>
        /// The first charge adds the debris sound and drops four ceiling pieces instead of three.
        /// The flash light and the dust system are made lazily on first use and reused after that,
        /// so a second charge only moves the flash and resets it to 7.
        /// </summary>
        void Charge(Vector3 at, bool first)
        {
            SwingFire.Explosion(at, 2.4f);
            SwingSfx.Scene(first ? "boom_crack" : "boom_sub", at, 1.4f, 40f, 22000f);
            if (first) SwingSfx.Scene("debris_rain", at - Vector3.up * 3f, 1.1f, 18f, 22000f);
            if (_flash == null) { var fl = new GameObject("His charges' flash"); fl.transform.SetParent(_set, false); _flash = fl.AddComponent<Light>(); _flash.type = LightType.Point; _flash.color = new Color(1f, 0.82f, 0.6f); _flash.range = 20f; _flash.shadows = LightShadows.None; }
            _flash.transform.position = at - Vector3.up * 0.8f; _flash.intensity = 7f;
            SwingCinders.Burst(at, 18, 7f, 0.04f, 0.14f);
            if (_dust == null) _dust = MakeDust();
            for (int i = 0; i < 26; i++) Dust(at + UnityEngine.Random.insideUnitSphere * 1.2f, UnityEngine.Random.insideUnitSphere * 2.2f + Vector3.down * 0.8f, UnityEngine.Random.Range(1.4f, 3f));
            int n = first ? 4 : 3;
            for (int i = 0; i < n; i++)
            {
                // Pieces start just under the ceiling inside the hole's footprint, tilted up to 25
                // degrees about the facing rotation _face.
                Vector3 loc = W(UnityEngine.Random.Range(-26.1f, -21.7f), Yf + 7f - 0.25f, UnityEngine.Random.Range(24.7f, 31.2f));
                var go = new GameObject("Ceiling piece", typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider), typeof(Rigidbody));
                // Parented keeping world space, so the world pose set next stays in world
                // coordinates.
                go.transform.SetParent(_set, true);
                go.transform.SetPositionAndRotation(loc, _face * Quaternion.Euler(UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-25f, 25f)));
                go.transform.localScale = new Vector3(UnityEngine.Random.Range(0.8f, 1.7f), 0.3f, UnityEngine.Random.Range(0.7f, 1.5f));
                go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                go.GetComponent<MeshRenderer>().sharedMaterial = _mConcrete;
                // Each piece weighs 300 and starts falling at 0.5 to 2 units per second; it goes
                // into _chunks so StepWreck and StrikeWreck can remove it.
                var rb = go.GetComponent<Rigidbody>(); rb.mass = 300f; rb.linearVelocity = Vector3.down * UnityEngine.Random.Range(0.5f, 2f); rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 2f;
                _chunks.Add(rb);
                SwingReplay.Adopt(go);
            }
        }
        void SlamTheDoor()
        {
            // Setting _jammed makes StepWreck start lowering the shutter on its next step.
            _jammed = true; _doorOpen = false;
            SwingSfx.Scene("door_close", W(-3.5f, Yf + 1.2f, 23.1f), 1.3f, 12f, 22000f);
            SwingSfx.Scene("blast_door", W(-3.5f, Yf + 1.5f, 23.1f), 1f, 14f, 22000f);
            Log("the office door slammed and the shutter down behind it: jammed");
        }
        void Alarms()
        {
            // A second call rebuilds nothing: it switches the existing lamps back on through
            // EmergencyLamps.
            if (_alarms.Count > 0) { EmergencyLamps(true); return; }
            var red = Emit("Emergency lamp", new Color(1f, 0.1f, 0.06f) * 2.4f);
            // Each lamp is a box using the shared red emissive material plus a point light 0.15
            // below it; the phase is what StepWreck adds to the pulse.
            void Lamp(Vector3 local, float phase)
            {
                var bar = Box(_set, "Emergency lamp", red, local, new Vector3(0.22f, 0.12f, 0.12f), false);
                _alarmLamps.Add(bar.GetComponent<Renderer>());
                var go = new GameObject("Emergency light"); go.transform.SetParent(_set, false); go.transform.localPosition = local - new Vector3(0f, 0.15f, 0f);
                var l = go.AddComponent<Light>(); l.type = LightType.Point; l.color = new Color(1f, 0.2f, 0.12f); l.range = 10f; l.intensity = 1.6f; l.shadows = LightShadows.None;
                _alarms.Add(new ValueTuple<Light, float>(l, phase)); _lights.Add(l);
            }
            // All five boxes share this material, so AlarmColour can recolour them all with one
            // call.
            _alarmMat = red;
            Lamp(new Vector3(-12.4f, Yf + 6.1f, 32.7f), 0f);
            Lamp(new Vector3(-12.4f, Yf + 6.1f, 23.2f), 2.1f);
            Lamp(new Vector3(-5.5f, Yf + 5.9f, 32.7f), 1f);
            Lamp(new Vector3(-0.2f, Yf + 5.9f, 26f), 3f);
            Lamp(new Vector3(-3.5f, Yf + 3.2f, 23.22f), 4.2f);
            // Restarts the pulse clock so the lamps begin in phase order.
            _alarmT = 0f;
        }
        void EmergencyLamps(bool on)
        {
            foreach (var r in _alarmLamps) if (r != null) r.enabled = on;
            // The light colours and the material are set back to red, which undoes any blue set by
            // AlarmColour(true).
            for (int i = 0; i < _alarms.Count; i++) if (_alarms[i].Item1 != null) { _alarms[i].Item1.enabled = on; _alarms[i].Item1.color = new Color(1f, 0.2f, 0.12f); }
            AlarmColour(false);
        }
        void AlarmColour(bool blue)
        {
            // Both colours are scaled by 2.4 so the emissive box glows; the property check skips
            // materials whose shader has no _Color.
            if (_alarmMat != null && _alarmMat.HasProperty("_Color")) _alarmMat.SetColor("_Color", blue ? new Color(0.35f, 0.6f, 1f) * 2.4f : new Color(1f, 0.1f, 0.06f) * 2.4f);
        }
        void HoleLight()
        {
            // Builds once: it returns if the light already exists or if there is no set.
            if (_holeLight != null || _set == null) return;
            var go = new GameObject("Light down through the hole"); go.transform.SetParent(_set, false);
            // The spot sits 3.2 above the ceiling and aims down through the hole at a point on the
            // floor.
            Vector3 at = new Vector3(-23.1f, Yf + 7f + 3.2f, 27.35f), tgt = new Vector3(-24.3f, Yf, 28.25f);
            go.transform.localPosition = at; go.transform.localRotation = Quaternion.LookRotation(tgt - at, Vector3.up);
            _holeLight = go.AddComponent<Light>(); _holeLight.type = LightType.Spot; _holeLight.spotAngle = 58f; _holeLight.innerSpotAngle = 26f; _holeLight.range = 32f; _holeLight.intensity = 5.5f; _holeLight.color = new Color(0.78f, 0.85f, 1f); _holeLight.shadows = LightShadows.Hard;
            _lights.Add(_holeLight);
            // The lamp head copies the spot's rotation so the visible shade lines up with the
            // beam.
            var gooseHead = new GameObject("The hall's work lamp over the hole").transform; gooseHead.SetParent(_set, false); gooseHead.localPosition = at; gooseHead.localRotation = go.transform.localRotation;
            Box(gooseHead, "Work lamp shade", _mDark, new Vector3(0f, 0f, -0.12f), new Vector3(0.62f, 0.62f, 0.3f), false);
            Box(gooseHead, "Work lamp glass", Emit("Work lamp glass", new Color(3.2f, 3.4f, 3.8f)), new Vector3(0f, 0f, 0.04f), new Vector3(0.5f, 0.5f, 0.04f), false);
            // The chain runs from 0.3 above the lamp up to 9 above the ceiling.
            BoxMM(_set, "Work lamp chain", _mSteel, at.x - 0.02f, at.x + 0.02f, at.y + 0.3f, Yf + 7f + 9f, at.z - 0.02f, at.z + 0.02f, false);
        }
        void MonitorsDead()
        {
            _monitorsDead = true;
            _gridDown = true;
            // Panel lamp 0 is switched off only if there are any panel lamps, which avoids
            // indexing an empty list.
            if (_panelLamps.Count > 0) PanelLit(0, false);
            // Screens are dimmed to a gain of 0.04 and not to zero; materials without _Gain are
            // skipped.
            for (int i = 0; i < _screenMats.Length; i++) if (_screenMats[i] != null && _screenMats[i].HasProperty("_Gain")) _screenMats[i].SetFloat("_Gain", 0.04f);
        }
        ParticleSystem MakeDust()
        {
            var go = new GameObject("The charges' dust"); go.transform.SetParent(_set, false);
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Set up for manual Emit calls only: no looping, emission and shape are off, and world
            // space keeps each puff where it was emitted.
            var m = ps.main; m.loop = false; m.playOnAwake = false; m.maxParticles = 400; m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startSpeed = 0f; m.gravityModifier = 0.02f;
            var emit = ps.emission; emit.enabled = false; var shape = ps.shape; shape.enabled = false;
            var col = ps.colorOverLifetime; col.enabled = true;
            // Alpha fades in over the first 5% of a puff's life, is 0.6 at half its life and fades
            // to 0 at the end.
            var g = new Gradient(); g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.05f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            var sz = ps.sizeOverLifetime; sz.enabled = true; sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2.6f));
            // The velocity limit of 0.35 with damping slows each initial push down to a slow
            // drift.
            var lim = ps.limitVelocityOverLifetime; lim.enabled = true; lim.limit = 0.35f; lim.dampen = 0.12f;
            var rend = go.GetComponent<ParticleSystemRenderer>(); rend.sharedMaterial = SwingSmokeSprite.Material; rend.sortMode = ParticleSystemSortMode.Distance; rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Playing is needed so the puffs that are emitted get simulated.
            ps.Play(); return ps;
        }
        void Dust(Vector3 at, Vector3 v, float size)
        {
            if (_dust == null) return;
            // Clamps local x to at most -10.2, keeping y and z; e.g. a request at local x -9 is
            // emitted at -10.2.
            var l = L(at); l.x = Mathf.Min(l.x, -10.2f); at = W(l);
            // Each puff lives 6 to 11 s in a grey-brown with alpha 0.35 to 0.55.
            _dust.Emit(new ParticleSystem.EmitParams
            { position = at, velocity = v, startSize = size, startLifetime = UnityEngine.Random.Range(6f, 11f), rotation = UnityEngine.Random.Range(0f, 360f), angularVelocity = UnityEngine.Random.Range(-12f, 12f), startColor = new Color(0.42f, 0.38f, 0.33f, UnityEngine.Random.Range(0.35f, 0.55f)) }, 1);
        }
        /// <summary>
        /// Destroys the falling chunks and drops the other wreck references; setting _wreckT to -1
        /// puts the clock below every event time, so a later wreck fires all of them again.
        /// </summary>
        void StrikeWreck()
        {
            foreach (var ch in _chunks) if (ch != null) Destroy(ch.gameObject);
            _chunks.Clear(); _roomLights.Clear(); _alarms.Clear(); _alarmLamps.Clear(); _alarmMat = null;
            _wrecked = _jammed = _monitorsDead = false; _wreckT = -1f; _shutterK = 0f; _sparkAt = 0f; _alarmT = 0f;
            _ceilHole = null; _shutter = null; _shutterCol = null; _flash = null; _dust = null; _holeLight = null;
        }

        /// <summary>
        /// An Answer of 2 forces path 2; otherwise the saved couch choice is used, defaulting to 2.
        /// </summary>
        public static int PathOn => Answer != 2 ? PlayerPrefs.GetInt("swing.story.couch", 2) : 2;

        public static void Begin(int path)
        {
            if (_it == null) _it = new GameObject("~Story · the warehouse").AddComponent<SwingStoryWarehouse>();
            // Any path other than 1 becomes 2.
            _it.Make(path == 1 ? 1 : 2, false);
        }

        public static bool Done => _it != null && _it._phase == Phase.Over;

        public static string Objective(Vector3 me) => _it == null ? null : _it.Line(me);

        public static bool Prompt(Vector3 me, out string key, out string what)
        { key = what = null; return _it != null && _it.Ask(me, out key, out what); }

        public static bool Mark(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        { at = floor = Vector3.zero; label = null; column = false; return _it != null && _it.MarkAt(me, out at, out floor, out label, out column); }
        public static bool Spot(out Vector3 at, out float yaw)
        {
            at = Vector3.zero; yaw = 0f;
            if (!Frame()) return false;
            // Uses the live instance's _at if there is one, and otherwise the saved value, which
            // defaults to 0.
            SpotFor(_it != null ? _it._at : PlayerPrefs.GetInt(AtKey, 0), out at, out yaw);
            return true;
        }

        public static void Strike() { if (_it != null) _it.StrikeAll(); }

        public static int Answer => PlayerPrefs.GetInt(AnswerKey, 0);

        public static void Reset()
        {
            // Clears every saved story key and writes them out at once; the live instance's _at is
            // reset to match.
            PlayerPrefs.DeleteKey(AtKey); PlayerPrefs.DeleteKey(AnswerKey); PlayerPrefs.DeleteKey(FoughtKey);
            PlayerPrefs.DeleteKey(GlassKey); PlayerPrefs.DeleteKey(GlassZKey); PlayerPrefs.Save();
            if (_it != null) _it._at = 0;
        }

        public static void Stand()
        {
            if (_it == null) _it = new GameObject("~Story · the warehouse").AddComponent<SwingStoryWarehouse>();
            if (_it._set != null && _it._phase == Phase.Over) return; // done is done: don't relight its set
            // An Answer of 2 builds path 2 and anything else builds path 1, unlike Begin, where
            // the default is 2.
            _it.Make(Answer == 2 ? 2 : 1, true);
        }
        public static bool Holds(Vector3 p)
        {
            var s = _it;
            // Nothing is held without a live set, or while _framedFor is negative.
            if (s == null || s._set == null || _framedFor < 0) return false;
            if (InPlayersHalf(p) || InHisHalf(p)) return true;
            if (!Inside(p)) return false;
            float y = L(p).y;
            // Outside both halves, a point counts only if it is inside, its local height is
            // between -2 and 45, and _doorShut is above 0.6.
            return y > -2f && y < 45f && s._doorShut > 0.6f;
        }

        public static bool BehindGlass(out Vector3 origin, out Vector3 forward, out Vector3 size)
        {
            origin = forward = size = Vector3.zero;
            if (!Frame()) return false;
            origin = W(-20.099998f, Yf, 27.95f);
            forward = _face * Vector3.left;
            size = new Vector3(9.699999f, 7f, 13.999998f);
            return true;
        }

        public static bool Trapdoor(out Vector3 centre, out Vector3 size)
        {
            centre = size = Vector3.zero;
            if (!Frame()) return false;
            centre = W(-11.6f, Yf, TZ);
            // The height runs from the floor Yf down to WaterY.
            size = new Vector3(2f, Yf - WaterY, 2f);
            return true;
        }

        public static bool BigDoors(out Vector3 centre, out Vector3 outward, out Vector3 size)
        {
            centre = outward = size = Vector3.zero;
            if (!Frame()) return false;
            DoorLocal(out var c, out var o, out var s);
            centre = W(c.x, c.y, c.z);
            outward = _face * o;
            size = s;
            return true;
        }

        public static void OpenBigDoors(bool blown) { if (_it != null) _it.DoorsOpen(blown); }

        /// <summary>
        /// Runs after each scene load, clears watch mode and adds four entries; each one uses
        /// WatchBlocked and calls Watch with its own scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Listed()
        {
            _watching = false;
            SwingCutscenes.Add(new SwingCutscenes.Entry { name = "THE SHARK MAN · FASCINATING", @where = "THE WAREHOUSE · CHAPTER 2", blocked = WatchBlocked, watch = () => Watch(Watched.Arrival) });
            SwingCutscenes.Add(new SwingCutscenes.Entry { name = "THE SHARK MAN · ARE YOU DONE?", @where = "THE WAREHOUSE · CHAPTER 2", blocked = WatchBlocked, watch = () => Watch(Watched.Office) });
            SwingCutscenes.Add(new SwingCutscenes.Entry { name = "THE SHARK MAN · THE EMPIRE", @where = "THE WAREHOUSE · CHAPTER 2", blocked = WatchBlocked, watch = () => Watch(Watched.Empire) });
            SwingCutscenes.Add(new SwingCutscenes.Entry { name = "THE SHARK MAN · THE TRAPDOOR", @where = "THE WAREHOUSE · CHAPTER 2", blocked = WatchBlocked, watch = () => Watch(Watched.Trapdoor) });
        }

        /// <summary>
        /// The first matching reason is returned and an empty string means watching is allowed; a
        /// live story set blocks only when it is not itself a watch set, so one watch can replace
        /// another.
        /// </summary>
        static string WatchBlocked()
        {
            if (SwingCutscene.Playing) return "a scene is playing";
            if (_it != null && _it._set != null && !_watching) return "the story's there now";
            if (SwingPlayerDamage.Dead) return "not while he's down";
            if (SwingDriver.Active || SwingBoats.AtHelm) return "not from a car or a helm";
            if (FindFirstObjectByType<SwingPlayerMotor>() == null || !Frame()) return "no warehouse";
            return "";
        }

        static void Watch(Watched which)
        {
            // Checks again because the entry's watch callback can run without the blocked check.
            if (WatchBlocked().Length > 0) return;
            if (_it == null) _it = new GameObject("~Story · the warehouse").AddComponent<SwingStoryWarehouse>();
            _it.MakeWatch(which);
        }

        void MakeWatch(Watched which)
        {
            // Tears down any current set before rebuilding; _watching is set before the build so
            // WatchBlocked allows another watch to replace this one.
            StrikeAll();
            _watching = true;
            _motor = FindFirstObjectByType<SwingPlayerMotor>();
            // The Empire scene is path 1 and the others are path 2; every scene except Arrival
            // starts at stage 1.
            _path = which == Watched.Empire ? 1 : 2;
            _at = which == Watched.Arrival ? 0 : 1;
            BuildSet();
            BayShut(true);
            MakeShark();
            Log("to watch, from the map (" + which + "): nothing of the story moves");
            switch (which)
            {
                case Watched.Arrival:
                    SpotFor(0, out var at, out var yaw);
                    ToSpot(at, yaw);
                    _phase = Phase.Arrive; _phaseT = 0f;
                    break;
                case Watched.Office:
                    ShutDoors(true, false); DoorUnlock(true);
                    PlayOfficeDecline();
                    break;
                case Watched.Empire:
                    ShutDoors(true, false); DoorUnlock(true);
                    PlayOfficeAccept();
                    break;
                case Watched.Trapdoor:
                    ShutDoors(true, false); DoorUnlock(true);
                    ToSpot(HisMark, HisYaw);
                    SharkTo(TrapEdge, TrapYaw);
                    PlayDrop(false);
                    break;
            }
        }

        void EndWatch()
        {
            if (!_watching) return;
            SwingMusic.Hush = false;
            // Returns the player to spot 0 before the set is struck, and only when a motor was
            // found.
            if (_motor != null) { SpotFor(0, out var at, out var yaw); ToSpot(at, yaw); }
            StrikeAll();
            _watching = false;
            Log("watched: nothing of the story moved");
        }
    }
}
