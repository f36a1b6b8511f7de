/*
 * Builds and runs a public address system round the dam island, plus the gangplanks between the
 * yacht and the dock or island. Horns places up to 18 speaker poles. Bark queues one-time lines,
 * and StepBarks plays each one through the three horns nearest the motor. ShortOut, triggered when
 * the electric ability starts holding, silences the horns for a spell, and DrawBark draws the
 * matching subtitle. Slide, YachtToDock and KeepBerth move the yacht's dock berth to open water,
 * while RigDock and RigIsland build a plank once she sits at a berth, and FixedLoading shows,
 * poses and steadies the planks each physics step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam
    {
        // Loudspeaker poles round the island, the bridge's island end, the gate and the open guard posts.
        private void Horns()
        {
            // Runs once per build: an existing horn list or an unbuilt dam skips everything, and
            // StrikeHorns empties the list so a later call can rebuild.
            if (_horns.Count > 0 || !SwingDam.Built) return;
            if (_hornMat == null)
            {
                // The material is kept across rebuilds and shared by every pole and horn.
                _hornMat = new Material(Shader.Find("Standard")) { name = "PAHorn", color = new Color(0.62f, 0.64f, 0.6f) };
                _hornMat.SetFloat("_Glossiness", 0.35f);
            }
            // Each entry pairs a world position with the direction the horn should face; the
            // facing is flattened later, so only its horizontal part counts.
            var spots = new List<(Vector3 at, Vector3 face)>();
            Vector3 axis = Axis;
            float y = SwingDam.LightTop.y - 4.6f;
            // Four poles 90 degrees apart on a 15.2 m circle round the axis, turned by DuckBark
            // radians, each facing outward from the centre.
            for (int i = 0; i < 4; i++)
            {
                float ang = i * Mathf.PI * 0.5f + DuckBark;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                spots.Add((new Vector3(axis.x, y, axis.z) + dir * 15.2f, dir));
            }
            Vector3 bridgeEnd = SwingDam.BridgeIslandEnd;
            // The horizontal direction square to the bridge's island end; the two poles stand 8.6
            // m either side and face back toward the end point.
            Vector3 across = Quaternion.Euler(0f, SwingDam.BridgeIslandEndYaw + 90f, 0f) * Vector3.forward;
            spots.Add((bridgeEnd + across * 8.6f, -across));
            spots.Add((bridgeEnd - across * 8.6f, across));
            // The gate pair stands 6 m either side and, unlike the bridge pair, faces away from
            // the gate.
            Vector3 gate = SwingDam.OutsideGate;
            Vector3 gateAcross = Quaternion.Euler(0f, SwingDam.OutsideGateYaw + 90f, 0f) * Vector3.forward;
            spots.Add((gate + gateAcross * 6f, gateAcross));
            spots.Add((gate - gateAcross * 6f, -gateAcross));
            // Only guard posts whose point one metre up lies in no zone get a pole, offset 1.4 m
            // to the post's right and 0.6 m back, facing the post's forward.
            foreach (SwingDam.Spot s in SwingDam.GuardPosts)
                if (SwingDam.ZoneOf(s.at + Vector3.up) == null)
                    spots.Add((s.at + s.Rotation * new Vector3(1.4f, 0f, -0.6f), s.Rotation * Vector3.forward));
            // Spots are used in the order added, and the fixed spots number eight, so with more
            // than 18 candidates the trailing guard posts are the ones dropped.
            for (int i = 0; i < spots.Count && _horns.Count < 18; i++)
            {
                Vector3 at = spots[i].at;
                Vector3 face = Flatten(spots[i].face);
                // A facing that flattens to almost nothing (squared length under 0.01) falls back
                // to world forward, since LookRotation needs a non-zero direction.
                if (face.sqrMagnitude < 0.01f) face = Vector3.forward;
                face.Normalize();
                Transform root = new GameObject("PA horn (dam)").transform;
                root.SetParent(Set, false);
                root.position = at;
                root.rotation = Quaternion.LookRotation(face);
                Transform pole = SwingPrimitives.Create(root, "PA pole", PrimitiveType.Cylinder, _hornMat);
                // The pole is a cylinder scaled 1.6 high, spanning 0 to 3.2 m above the root; the
                // horn head sits near its top at 3.15, the height ShortOut and HornsSay use for
                // effects.
                pole.localPosition = new Vector3(0f, 1.6f, 0f);
                pole.localScale = new Vector3(0.08f, 1.6f, 0.08f);
                Transform horn = SwingPrimitives.Create(root, "PA horn", PrimitiveType.Cylinder, _hornMat);
                horn.localPosition = new Vector3(0f, 3.15f, 0.16f);
                horn.localRotation = Quaternion.Euler(80f, 0f, 0f);
                horn.localScale = new Vector3(0.36f, 0.2f, 0.36f);
                // Sources stay silent until StepBarks hands them a clip; linear rolloff between 20
                // and 220 m and a 0.65 spatial blend mix positional and flat sound.
                AudioSource src = root.gameObject.AddComponent<AudioSource>();
                src.priority = 0;
                src.spatialBlend = 0.65f;
                src.spread = 110f;
                src.dopplerLevel = 0f;
                src.playOnAwake = false;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 20f;
                src.maxDistance = 220f;
                _horns.Add(new Horn { t = root, src = src });
            }
            Log($"{_horns.Count} PA horns up round the island");
        }

        /// <summary>
        /// Each clip name is queued at most once until StrikeHorns clears the memory, even if the
        /// first entry was later dropped. last is the highest _step at which the line may still
        /// start, and ok, when given, must return true at that moment.
        /// </summary>
        private void Bark(string clip, string text, int last = 33, Func<bool> ok = null)
        {
            if (_barked.Contains(clip)) return;
            _barked.Add(clip);
            _barkQueue.Add((clip, text, last, ok));
        }

        private void StepBarks()
        {
            if (_horns.Count == 0) return;
            // Unscaled time keeps bark timing independent of Time.timeScale.
            float t = Time.unscaledTime;
            // The arc component is looked up from the motor on demand and cached.
            if (_volt == null && _motor != null) _volt = _motor.GetComponent<SwingElectricArc>();
            bool h = SwingAbilityWheel.ElectricEnabled && _volt != null && _volt.Holding;
            // Only the rising edge of holding shorts the horns, so a continuous hold triggers one
            // ShortOut.
            if (h && !_voltWas) ShortOut();
            _voltWas = h;

            if (_stutterUntil > 0f)
            {
                // Stutter flicker: t*23 wraps every 1/23 s, and for the first 45% of each cycle
                // the playing horns are at line level, otherwise muted.
                bool lit = Mathf.Repeat(t * 23f, 1f) < 0.45f;
                foreach (Horn e in _horns)
                    if (e.src != null && e.src.isPlaying) e.src.volume = lit ? LineLevel(0.8f) : 0f;
                // When the stutter window passes, the line is cut and its length shortened to what
                // was heard.
                if (t > _stutterUntil) { _stutterUntil = -1f; StopBark(cut: true); }
            }
            // While the horns are dead nothing below runs, so no bark starts and stale entries
            // stay queued; the stutter above still runs.
            if (_deadUntil > 0f)
            {
                if (t < _deadUntil) return;
                _deadUntil = -1f;
                // pa_back plays once per outage, and the next bark waits at least 1.2 s after
                // power returns.
                if (!_backSaid) { _backSaid = true; HornsSay("pa_back", 0.7f); }
                _barkNextAt = Mathf.Max(_barkNextAt, t + 1.2f);
            }
            // A bark counts as over 0.3 s after its length has elapsed.
            if (_barkOn && t - _barkStartAt > _barkLen + 0.3f) _barkOn = false;
            // Only the head is tested: entries past their last step, or whose ok now fails, are
            // discarded in order, stopping at the first one still valid.
            while (_barkQueue.Count > 0 && (_step > _barkQueue[0].last || (_barkQueue[0].ok != null && !_barkQueue[0].ok())))
            {
                Log($"the intercom's \"{_barkQueue[0].text}\" has missed its moment: not said");
                _barkQueue.RemoveAt(0);
            }
            // A new line starts only when none is playing, the gap has passed, no card is up, no
            // cutscene plays and the motor exists.
            if (_barkOn || _barkQueue.Count == 0 || t < _barkNextAt || _card != null || SwingCutscene.Playing || _motor == null) return;
            var (clip, words, _, _) = _barkQueue[0];
            _barkQueue.RemoveAt(0);
            AudioClip ac = Resources.Load<AudioClip>($"VO/{clip}");
            _barkText = words; _barkStartAt = t;
            // Without a clip the duration comes from LineLength on the text, so the subtitle and
            // the pacing still run silently.
            _barkOn = true; _barkLen = ac != null ? ac.length : LineLength(null, words);
            // Gap to the next line: a 3 s clip starting at t=100 allows the next one between 115
            // and 123, or with _holdFire on, between 104.2 and 105.5.
            _barkNextAt = t + _barkLen + (_holdFire ? UnityEngine.Random.Range(1.2f, 2.5f) : UnityEngine.Random.Range(12f, 20f));

            Vector3 me = _motor.transform.position;
            // Sorting reorders _horns in place, nearest the motor first.
            _horns.Sort((a, b) => (a.t.position - me).sqrMagnitude.CompareTo((b.t.position - me).sqrMagnitude));
            for (int i = 0; i < _horns.Count; i++)
            {
                Horn e = _horns[i];
                if (e.src == null) continue;
                e.src.Stop();
                // Every source is stopped, then only the three nearest play the clip, each started
                // 0.075 s after the previous one; the nearest passes OgSurgeLen to Speak, the
                // others 0.5.
                if (i < 3 && ac != null) Speak(e.src, ac, DuckBark, i == 0 ? OgSurgeLen : 0.5f, i * 0.075f);
            }
            Log($"INTERCOM: \"{words}\"" + (ac == null ? $" (no VO/{clip} yet)" : ""));
        }

        // His bolts short the nearest horns out for a few seconds; a line already playing stutters and cuts.
        private void ShortOut()
        {
            if (_horns.Count == 0 || _motor == null) return;
            // fresh is true only when the horns are not already dead, so sparks and crackle come
            // once per outage while repeated bolts just extend it.
            bool fresh = _deadUntil < 0f;
            // Each bolt resets the dead window to 4 s from now and re-arms pa_back.
            _deadUntil = Time.unscaledTime + 4f;
            _backSaid = false;
            // A line in progress stutters for 0.35 s before StepBarks cuts it, and the next line
            // waits until 1.5 s after the horns come back.
            if (_barkOn)
            {
                _stutterUntil = Time.unscaledTime + 0.35f;
                _barkNextAt = Mathf.Max(_barkNextAt, _deadUntil + 1.5f);
            }
            if (!fresh) return;
            Vector3 me = _motor.transform.position;
            _horns.Sort((a, b) => (a.t.position - me).sqrMagnitude.CompareTo((b.t.position - me).sqrMagnitude));
            for (int i = 0; i < _horns.Count && i < 3; i++)
            {
                // Effects go at horn-head height on up to three horns nearest the motor.
                Vector3 at = _horns[i].t.position + Vector3.up * 3.15f;
                SwingFire.Sparks(at, 16, 5f);
                SwingSfx.Scene("pa_crackle", at, 1f, 18f);
            }
            Log("the PA shorted out (his bolts)");
        }

        /// <summary>
        /// Plays a scene sound at up to two horns nearest the motor, at horn-head height; with no
        /// horns the loop does nothing.
        /// </summary>
        private void HornsSay(string sfx, float scale)
        {
            if (_motor == null) return;
            Vector3 me = _motor.transform.position;
            _horns.Sort((a, b) => (a.t.position - me).sqrMagnitude.CompareTo((b.t.position - me).sqrMagnitude));
            for (int i = 0; i < _horns.Count && i < 2; i++)
                SwingSfx.Scene(sfx, _horns[i].t.position + Vector3.up * 3.15f, scale, 16f);
        }

        /// <summary>
        /// Stops every source. A bark in progress ends through SpokeEnd, and when cut, its length
        /// becomes the time already played, so DrawBark fades the subtitle from now instead of from
        /// the planned end.
        /// </summary>
        private void StopBark(bool cut)
        {
            foreach (Horn e in _horns)
                if (e.src != null) e.src.Stop();
            if (_barkOn) SpokeEnd();
            if (_barkOn && cut)
            {
                // For example, a 6 s line cut 2.5 s in gets _barkLen 2.5, so the subtitle's fade
                // starts at 2.8 s.
                _barkLen = Time.unscaledTime - _barkStartAt;
                Log("the intercom cut off");
            }
            _barkOn = false;
        }

        private void DrawBark(float W, float H, float k)
        {
            // _barkText stays set after a bark ends, so the age test below decides whether
            // anything shows.
            if (_barkText == null) return;
            float age = Time.unscaledTime - _barkStartAt;
            if (age > _barkLen + OgSurgeLen) return;
            // The first factor's argument reaches 1 at age 0.15 s; the second's runs from 0 to 1
            // between _barkLen + 0.3 and _barkLen + 0.8.
            float alpha = Smooth(age / 0.15f) * (1f - Smooth((age - _barkLen - 0.3f) / 0.5f));
            // During a stutter the subtitle dims to a fifth in the same phase in which the horns
            // are muted.
            if (_stutterUntil > 0f && Mathf.Repeat(Time.unscaledTime * 23f, 1f) > 0.45f) alpha *= 0.2f;
            // While LineUp is true the intercom subtitle is not drawn.
            if (LineUp) return;
            DrawSub(W, H, k, H * 0.66f, "INTERCOM", new Color(0.62f, 0.78f, 1f), _barkText, alpha);
        }

        /// <summary>
        /// Removes every horn object and resets all bark state, so a later Horns call builds fresh
        /// poles and clips already said can be queued again.
        /// </summary>
        private void StrikeHorns()
        {
            foreach (Horn e in _horns)
                if (e.t != null) Destroy(e.t.gameObject);
            _horns.Clear();
            _barkQueue.Clear();
            _barked.Clear();
            _barkText = null;
            _barkOn = false;
            _deadUntil = -1f;
            _stutterUntil = -1f;
            _backSaid = true;
        }

        /// <summary>
        /// Tests a grid round mid for land or bridge: rows at whole multiples of YachtL * CrestH
        /// along fwd from -2 to 2, or to 5 when ahead, and three lanes 5.9 m apart, with rows past
        /// 2 checking only the centre lane. That gives 15 points, or 18 ahead, and each is scaled
        /// by U before the queries.
        /// </summary>
        private static bool OpenWaterFor(Vector3 mid, Vector3 fwd, bool ahead)
        {
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            for (int i = -2; i <= (ahead ? 5 : 2); i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    if (i > 2 && j != 0) continue;
                    Vector3 p = mid + fwd * (i * YachtL * CrestH) + side * (j * 5.9f);
                    if (SwingOcean.IsLand(p.x * U, p.z * U) || SwingDam.OnBridge(p.x * U, p.z * U)) return false;
                }
            }
            return true;
        }

        // When the berth is too far along the dock's head for the gangplank, slide her along it to a spot with open water.
        private void Slide(Vector3 berth, ref Vector3 fwd)
        {
            // room is how far, along the run, the berth may sit from the plank point before she is
            // slid; a 12 m wide head gives 4.1 m.
            float room = _dkWid * 0.5f - 1.9f;
            float outward = Vector3.Dot(Flatten(berth - _dkEdge), _dkOut);
            // The along-run offset is shifted by PlankZ, the plank foot's fore-and-aft position on
            // the yacht.
            if (Mathf.Abs(Vector3.Dot(Flatten(berth - _dkEdge), _dkRun) + PlankZ) <= room) return;
            // A 12 m head gives an inset of 2.7 against a third of 4.08, 1.38 apart, so it stays;
            // a 16 m head gives 4.7 against 5.44, within 1.25, so the inset becomes 5.44 minus
            // PlankW, floored at 0.
            float inset = _dkWid * 0.5f - 3.3f;
            float third = _dkWid * 0.34f;
            if (Mathf.Abs(inset - third) < 1.25f) inset = Mathf.Max(0f, third - PlankW);
            // Tries her present heading first, then the reverse; the run follows whichever way the
            // heading points along _dkAc, and only the reversed try also checks rows further
            // ahead.
            foreach (float s in new[] { 1f, -1f })
            {
                Vector3 heading = fwd * s;
                Vector3 run = Vector3.Dot(heading, _dkAc) >= 0f ? _dkAc : -_dkAc;
                // Keeps her original distance out from the edge, and places her so that her
                // along-run offset plus PlankZ equals -inset, the same measure the room test uses.
                Vector3 at = _dkEdge + _dkOut * outward + run * (-inset - PlankZ);
                if (OpenWaterFor(at, heading, s < 0f))
                {
                    // The first passing try is committed; if neither passes, the berth, heading
                    // and flags stay as they were.
                    _dkBerth = new Vector3(at.x, berth.y, at.z);
                    _dkBerthYaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
                    _dkRun = run;
                    fwd = heading;
                    _dkSlid = true;
                    // Mooring cleats sit just inside the edge, 0.3 m above the top, at both ends
                    // of the head's half width less OgSurgeLen.
                    Vector3 cleat = _dkEdge - _dkOut * 0.15f;
                    cleat.y = _dkTop + 0.3f;
                    _dkCleatA = cleat - run * (_dkWid * 0.5f - OgSurgeLen);
                    _dkCleatB = cleat + run * (_dkWid * 0.5f - OgSurgeLen);
                    return;
                }
            }
        }

        private bool SidePostNear(float along)
        {
            // Steps posts every 44 scaled units from -0.05*len+22 to below CueTop*len-18, and
            // reports whether any, measured from 0.42*len and divided back by U, lies within 1.1
            // of along.
            float len = _dkLen * U;
            for (float x = -0.05f * len + 22f; x < CueTop * len - 18f; x += 44f)
                if (Mathf.Abs((x - 0.42f * len) / U - along) < 1.1f) return true;
            return false;
        }

        private bool YachtToDock()
        {
            // Returns whether the yacht is at place 0, whatever the slide. FindDock runs only when
            // she is there, and she is re-berthed at the slid spot only if a slide was committed;
            // the log line is written once.
            bool there = SwingDam.MakoAt(0);
            if (there && FindDock() && _dkSlid)
            {
                SwingBoats.MakoBerth(_dkBerth, _dkBerthYaw, _dkCleatA, _dkCleatB, true);
                if (!_slidSaid)
                {
                    _slidSaid = true;
                    Log($"the yacht slid along the dock's head to ({_dkBerth.x:0}, {_dkBerth.z:0}), heading {_dkBerthYaw:0}: her aft deck abreast of it, the gangplank {_dkWid * 0.5f - Mathf.Abs(_dkPlankR):0.0} m in from its corner");
                }
            }
            return there;
        }

        private void KeepBerth()
        {
            // Checks once per second of scaled time, only after a slide, and re-issues the slid
            // berth when her current berth has drifted more than 0.5 m from it.
            if (!_dkSlid || Time.time < _berthCheckAt) return;
            _berthCheckAt = Time.time + 1f;
            if (SwingDam.MakoWhere != 0 || SwingDam.MakoAboard || SwingDam.Mako == null) return;
            if (SwingBoats.MakoBerthNow(out Vector3 at, out _, out _, out _) && Flat(at - _dkBerth) > 0.5f)
                SwingBoats.MakoBerth(_dkBerth, _dkBerthYaw, _dkCleatA, _dkCleatB, true);
        }

        private float BerthSide()
        {
            // Returns +1 when the dock edge lies to the yacht's right at the berth yaw, else -1;
            // RigDock uses it as the plank's side.
            Vector3 right = Quaternion.Euler(0f, _dkBerthYaw, 0f) * Vector3.right;
            return Vector3.Dot(Flatten(_dkEdge - _dkBerth), right) >= 0f ? 1f : -1f;
        }

        private bool YachtAtDock(Transform mako)
        {
            // Needs her within 1.6 m flat of the slid berth and 5 degrees of its yaw, not at the
            // helm, with the dock valid and MakoWhere 0.
            return mako != null && _dockOk && SwingDam.MakoWhere == 0 && !SwingDam.MakoAtHelm
                && Flat(mako.position - _dkBerth) < 1.6f
                && Mathf.Abs(Mathf.DeltaAngle(mako.eulerAngles.y, _dkBerthYaw)) < 5f;
        }

        private static bool YachtAtIsland(Transform mako)
        {
            if (mako == null || !SwingDam.Built || SwingDam.MakoAtHelm) return false;
            // Either heading passes: off under 5 or over 175 degrees means bow or stern lines up
            // with the berth rotation.
            float off = Mathf.Abs(Mathf.DeltaAngle(mako.eulerAngles.y, SwingDam.BoatBerth.rotation.eulerAngles.y));
            return Flat(mako.position - SwingDam.BoatBerth.position) < 1.6f && (off < 5f || off > 175f);
        }

        static void LoadingMaterials()
        {
            // Each material pair is created together on first need and tested through its first
            // member only.
            if (_rampSteel == null)
            {
                _rampSteel = new Material(Shader.Find("Standard")) { name = "DockRampSteel", color = new Color(0.3f, 0.31f, 0.33f) };
                _rampSteel.SetFloat("_Metallic", 0.7f); _rampSteel.SetFloat("_Glossiness", 0.35f);
                _rampYellow = new Material(Shader.Find("Standard")) { name = "DockRampYellow", color = new Color(CueTop, 0.74f, 0.08f) };
                _rampYellow.SetFloat("_Glossiness", 0.3f);
            }
            if (_plankAlu == null)
            {
                _plankAlu = new Material(Shader.Find("Standard")) { name = "GangplankAluminium", color = new Color(0.66f, 0.68f, 0.71f) };
                _plankAlu.SetFloat("_Metallic", 0.8f); _plankAlu.SetFloat("_Glossiness", 0.5f);
                _plankRope = new Material(Shader.Find("Standard")) { name = "GangplankRope", color = new Color(0.82f, 0.78f, 0.66f) };
                _plankRope.SetFloat("_Glossiness", 0.1f);
            }
        }

        static Transform Slab(Transform parent, string name, Material m, Vector3 from, Vector3 to, float width, float thick)
        {
            // Lays a cube from from to to with its top face on that line: local z follows the
            // span, scale z gives its length, and the centre drops half the thickness along local
            // up; a matching box collider is added.
            Transform t = SwingPrimitives.Create(parent, name, PrimitiveType.Cube, m);
            Vector3 d = to - from;
            Quaternion r = Quaternion.LookRotation(d.normalized, Vector3.up);
            t.SetPositionAndRotation((from + to) * 0.5f - r * Vector3.up * (thick * 0.5f), r);
            t.localScale = new Vector3(width, thick, d.magnitude);
            t.gameObject.AddComponent<BoxCollider>();
            return t;
        }

        private Plank MakePlank(string name, Vector3 crest, Transform mako, float side)
        {
            LoadingMaterials();
            Plank p = new Plank { crest = crest, side = side };
            SwingBoats.StoryMakoSize(out float deckHeight, out _, out _);
            // A size that is zero or below falls back to a default deck height.
            if (deckHeight <= 0f) deckHeight = YardShutAbort;
            // The foot sits 0.73 m to the given side, 0.1 m under the deck height and at PlankZ,
            // in the yacht's local space; PosePlank later replaces the height with the measured
            // deck.
            p.footLocal = new Vector3(side * 0.73f, deckHeight - 0.10f, PlankZ);
            Vector3 foot = mako.TransformPoint(p.footLocal) + Vector3.up * PlankT;
            // The extra 0.2 m lets the plank start 0.1 m behind the foot (top = -0.1) and end 0.1
            // m past the crest.
            p.len = Vector3.Distance(foot, crest) + 0.2f;
            GameObject go = new GameObject(name + "~nomerge"); go.transform.SetParent(Set, false);
            p.t = go.transform;
            // Kinematic and interpolated, so PosePlank moves it through the Rigidbody rather than
            // through forces.
            p.rb = go.AddComponent<Rigidbody>();
            p.rb.isKinematic = true; p.rb.useGravity = false;
            p.rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Every part is laid along local z between top and top + L, centred at mid; L = 5 puts
            // the plate centre at 2.4.
            float L = p.len, top = -0.1f, mid = top + L * 0.5f, wid = 0.62f;
            BoxCollider col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(PlankW, PlankT, L); col.center = new Vector3(0, -0.035f, mid);
            Transform plate = SwingPrimitives.Create(p.t, "Plank plate", PrimitiveType.Cube, _plankAlu);
            plate.localPosition = new Vector3(0, -0.035f, mid); plate.localScale = new Vector3(PlankW, PlankT, L);
            foreach (float ss in new[] { -1f, 1f })
            {
                Transform rail = SwingPrimitives.Create(p.t, "Plank edge", PrimitiveType.Cube, _rampYellow);
                rail.localPosition = new Vector3(ss * wid, 0.02f, mid); rail.localScale = new Vector3(0.06f, 0.05f, L);
                for (int i = 0; i < 3; i++)
                {
                    Transform s = SwingPrimitives.Create(p.t, "Plank stanchion", PrimitiveType.Cylinder, _plankAlu);
                    // Three stanchions per side, starting DuckBark past top and spaced half of L -
                    // 0.8 apart.
                    s.localPosition = new Vector3(ss * wid, 0.5f, top + DuckBark + (L - 0.8f) * i * 0.5f);
                    s.localScale = new Vector3(0.04f, 0.5f, 0.04f);
                }
                Transform rope = SwingPrimitives.Create(p.t, "Plank rope", PrimitiveType.Cube, _plankRope);
                rope.localPosition = new Vector3(ss * wid, 0.97f, mid);
                rope.localScale = new Vector3(0.025f, 0.025f, L - 0.8f);
            }
            // Treads every DuckBark from 0.3 past top, stopping short of 0.1 before the far end.
            for (float y = top + 0.3f; y < top + L - 0.1f; y += DuckBark)
            {
                Transform tread = SwingPrimitives.Create(p.t, "Plank tread", PrimitiveType.Cube, _plankAlu);
                tread.localPosition = new Vector3(0, 0.006f, y);
                tread.localScale = new Vector3(1.08f, 0.014f, 0.035f);
            }
            // Only the plate casts shadows.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                if (r.name != "Plank plate") r.shadowCastingMode = ShadowCastingMode.Off;
            // Snapped straight into pose so the interpolated body starts there, then handed to
            // SwingReplay.
            PosePlank(p, mako, snap: true);
            SwingReplay.Keep(p.t);
            return p;
        }

        private void PosePlank(Plank p, Transform mako, bool snap)
        {
            // Deck height is probed until DeckAt reports a hit once; after that footLocal.y stays
            // fixed.
            if (!p.seated)
            {
                Vector3 d = DeckAt(mako, p.footLocal.x, p.footLocal.z, out bool aboard);
                if (aboard) { p.footLocal.y = mako.InverseTransformPoint(d).y; p.seated = true; }
            }
            Vector3 foot = mako.TransformPoint(p.footLocal) + Vector3.up * PlankT;
            Vector3 d2 = p.crest - foot;
            // With the crest within 0.5 m of the foot the pose is left as it was, avoiding a
            // near-zero look direction.
            if (d2.sqrMagnitude < 0.25f) return;
            Quaternion r = Quaternion.LookRotation(d2.normalized, Vector3.up);
            // snap writes the transform and body directly; otherwise MovePosition and MoveRotation
            // move the kinematic body, the path FixedLoading uses each physics step.
            if (snap) { p.t.SetPositionAndRotation(foot, r); p.rb.position = foot; p.rb.rotation = r; }
            else { p.rb.MovePosition(foot); p.rb.MoveRotation(r); }
        }

        private static void ShowPlank(Plank p, bool on)
        {
            // Changes active state only when it differs; a null plank or missing transform is
            // ignored.
            if (p != null && p.t != null && p.t.gameObject.activeSelf != on) p.t.gameObject.SetActive(on);
        }

        private void RigDock(Transform mako)
        {
            // Builds the dock plank once, and only with the dock and plank spot valid and the
            // yacht settled at the dock.
            if (_dockPlank != null || !_dockOk || !_dkPlankOk || !YachtAtDock(mako)) return;
            LoadingMaterials();
            SwingBoats.StoryMakoSolid();
            // The plank point lies _dkPlankR along the run from the dock edge, at the dock top.
            Vector3 edge = _dkEdge + _dkRun * _dkPlankR; edge.y = _dkTop;
            Vector3 seaward = -_dkOut;
            _wedge = new GameObject("Gangplank threshold (dam)~nomerge").transform; _wedge.SetParent(Set, false);
            // The threshold is a level landing at CrestH from 0.3 m inland to 0.6 m seaward, fed
            // by a ramp rising from an apron OgNameLen seaward, with two yellow edges 0.76 m to
            // each side along the ramp.
            Vector3 inner = edge + _dkOut * 0.3f + Vector3.up * CrestH;
            Vector3 knee = edge + seaward * 0.6f + Vector3.up * CrestH;
            Vector3 apron = edge + seaward * OgNameLen + Vector3.up * 0.015f;
            Slab(_wedge, "Threshold landing", _rampSteel, knee, inner, 1.6f, 0.03f);
            Slab(_wedge, "Threshold ramp", _rampSteel, apron, knee, 1.6f, 0.03f);
            foreach (float s in new[] { -1f, 1f })
            {
                Vector3 at = _dkRun * (s * 0.76f) + Vector3.up * 0.02f;
                Transform rail = SwingPrimitives.Create(_wedge, "Threshold edge", PrimitiveType.Cube, _rampYellow);
                Vector3 seg = knee - apron;
                rail.SetPositionAndRotation((apron + knee) * 0.5f + at, Quaternion.LookRotation(seg.normalized, Vector3.up));
                rail.localScale = new Vector3(PlankT, 0.05f, seg.magnitude);
            }
            // The crest is 0.34 m above the edge, and the foot goes on the deck side facing the
            // dock.
            _dockPlank = MakePlank("Gangplank (dam)", edge + Vector3.up * 0.34f, mako, BerthSide());
            SwingSfx.Scene("impact_sheetmetal", edge, 0.5f, 12f);
            Log($"the gangplank rigged: off the dock's edge at {edge:0.0}, {_dockPlank.len:0.0} m down onto her aft deck");
        }

        private void RigIsland(Transform mako)
        {
            // Builds the island plank once, when the yacht sits at the island berth.
            if (_islePlank != null || !YachtAtIsland(mako)) return;
            SwingBoats.StoryMakoSolid();
            // The side is the sign of the gangway's x in her local space, so the plank goes out
            // over the gangway side.
            float side = mako.InverseTransformPoint(SwingDam.BerthGangway).x >= 0f ? 1f : -1f;
            Vector3 crest = mako.TransformPoint(new Vector3(side * 5.7f, 2.3f, PlankZ));
            // The crest starts 5.7 m to that side and 2.3 m up at PlankZ, then drops to the ground
            // found there plus PlankT, or to the gangway's height if GroundAt finds none.
            if (!GroundAt(crest, out float gy)) gy = SwingDam.BerthGangway.y;
            crest.y = gy + PlankT;
            // A case stowed aboard on the plank's side is moved across her deck, clear of the plank.
            SwingCase k = SwingCase.It;
            if (k != null && k.Stowed && k.transform.parent == mako)
            {
                Vector3 loc = mako.InverseTransformPoint(k.transform.position);
                // The case moves when it is on the plank side or within 0.2 m past the centreline;
                // it goes 0.3 m onto the far side at the same fore-aft spot, and only if DeckAt
                // finds deck there.
                if (loc.x * side > -0.2f)
                {
                    Vector3 at = DeckAt(mako, -side * 0.3f, loc.z, out bool hit);
                    if (hit) k.Reseat(at);
                }
            }
            _islePlank = MakePlank("Gangplank (island)", crest, mako, side);
            SwingSfx.Scene("impact_sheetmetal", crest, 0.5f, 12f);
            Log($"the gangplank rigged at the island: {_islePlank.len:0.0} m from her aft deck across to the pier at {crest:0.0}");
        }

        private void FixedLoading()
        {
            FixedApproach();
            Transform mako = SwingDam.Mako;
            bool carrying = false;
            if (_dockPlank != null)
            {
                // The dock plank and threshold show only for steps after 0 up to Cross with her at
                // the dock, and count as carrying up to Load while Working holds.
                bool at = _step != 0 && _step <= Cross && YachtAtDock(mako);
                ShowPlank(_dockPlank, at);
                if (_wedge != null && _wedge.gameObject.activeSelf != at) _wedge.gameObject.SetActive(at);
                if (at) { PosePlank(_dockPlank, mako, snap: false); carrying |= _step <= Load && Working(_dockPlank); }
            }
            if (_islePlank != null)
            {
                // The island plank shows from In onward with her at the island, and counts as
                // carrying only at In before the offload.
                bool at = _step >= In  && YachtAtIsland(mako);
                ShowPlank(_islePlank, at);
                if (at) { PosePlank(_islePlank, mako, snap: false); carrying |= _step == In  && !_offLoaded && Working(_islePlank); }
            }
            // _steady eases toward 1 while carrying and toward 0 otherwise, taking 1.2 s for the
            // full range, and is still applied while it ramps down.
            _steady = Mathf.MoveTowards(_steady, carrying ? 1f : 0f, Time.fixedDeltaTime / 1.2f);
            if (_steady > 0f) SwingBoats.StoryMakoSteady(_steady);
        }

        private bool Working(Plank p)
        {
            // True when the motor is within YardBridgeNear flat of the crest, or the case's feet
            // are within 12 m of it.
            if (_motor != null && Flat(_motor.transform.position - p.crest) < YardBridgeNear) return true;
            SwingCase k = SwingCase.It;
            return k != null && Flat(k.Feet - p.crest) < 12f;
        }

        // His truck's back doors open for the case to come out; once.
        private void TakeOutTheCase()
        {
            SwingVan v = SwingDepot.HisTruck;
            // _caseOut stops later calls, and the truck, its root and FindHim must all be present
            // first.
            if (v == null || v.root == null || _caseOut || !FindHim()) return;
            _caseOut = true;
            // Starts the roll timer on scaled time, resets its flags and records where the truck
            // stood.
            _rollAt = Time.time; _rollBegun = false; _rollClanged = false;
            _truckWas = v.root.position;
            SwingSfx.Scene("van_doors", v.root.position, 1f, 8f);
            Log("the back of his truck: the doors, the ramp");
        }
    }
}
