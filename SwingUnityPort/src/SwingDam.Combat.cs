using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam
    {
        #region APEX · her way down

        private static void MakeApexEagles(ApexTank t)
        {
            Vector3 outW = Dir(Vector3.forward);
            Vector3 acrossT = Quaternion.Euler(0, t.yaw, 0) * Vector3.forward;
            // two perches, one each end
            Vector3[] perch = { t.floor + Vector3.up * 1.5f - outW * 1.4f,
                                t.floor + Vector3.up * 2.9f + outW * 1.2f - acrossT * 0.4f };
            Material perchM = Std("ApexPerchWood", 0x5A4632, 0.9f);
            for (int i = 0; i < 2; i++)
            {
                Vector3 p0 = perch[i] - acrossT * (t.size.x * 0.45f);
                Vector3 p1 = perch[i] + acrossT * (t.size.x * 0.4f);
                Transform root = new GameObject("APEX perch").transform;
                root.SetParent(_life, false);
                Vector3 d = p1 - p0;
                Transform br = SwingPrimitives.Create(root, "APEX perch branch", PrimitiveType.Cylinder, perchM);
                br.position = (p0 + p1) * 0.5f;
                br.rotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
                br.localScale = new Vector3(0.11f, d.magnitude * 0.5f, 0.11f);
                SwingRaptorRig f = SwingRaptorRig.Make(_life, SwingRaptorRig.Kind.BaldEagle, 1.3f, "APEX eagle " + i);
                // When the rig cannot be made, the perch is still built but no bird is tracked.
                if (f == null) continue;
                AxEagle e = new AxEagle
                {
                    rig = f, feet = perch[i] + Vector3.up * 0.055f, across = acrossT,
                    yaw = YawOf(outW) + (i == 0 ? 180f : 0f), ph = i * 2.3f
                };
                // The head starts straight ahead. The first look is chosen 0.5 to 2 s in, so the
                // two birds do not turn together.
                e.look = e.lookTo = 0f;
                e.lookAt = Time.time + Random.Range(0.5f, 2f);
                _axEagles.Add(e);
            }
        }

        /// <summary>The perched eagles: every 0.6-2.4 s each picks a new head turn - toward the player when he's near, on a coin, otherwise anywhere.</summary>
        private static void StepApexEagles(Vector3 me, float dt)
        {
            float now = Time.time;
            foreach (AxEagle e in _axEagles)
            {
                if (e.rig == null) continue;
                if (now >= e.lookAt)
                {
                    // a coin: look at the player if he's near, else anywhere
                    Vector3 to = me - e.feet;
                    float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    // A near player is watched only half the time. That turn is limited to ±100°
                    // from the bird's facing, and random looks stay within ±80°.
                    e.lookTo = (Random.value < 0.5f && to.sqrMagnitude < 22f * 22f)
                        ? Mathf.Clamp(Mathf.DeltaAngle(e.yaw, want), -100f, 100f) : Random.Range(-80f, 80f);
                    e.lookAt = now + Random.Range(0.6f, 2.4f);
                }
                // The head turns at 520° a second, so even the widest 200° swing takes under 0.4
                // s.
                e.look = Mathf.MoveTowards(e.look, e.lookTo, dt * 520f);
                float k = e.rig.k;
                var pose = new SwingRaptorRig.Pose
                {
                    pos = e.feet + Vector3.up * e.rig.LegStand, yaw = e.yaw, pitch = 6f,
                    breath = 0.5f + 0.5f * Mathf.Sin(now * 1.9f + e.ph), fluff = 0.25f,
                    foldL = 1f, foldR = 1f, stand = 1f, curl = 1f, tailPitch = -6f,
                    headAt = new Vector3(0f, 0.085f, 0.045f), headYaw = e.yaw + e.look, headPitch = 5f, dt = dt
                };
                // The feet are spread across the perch and scaled by the rig's size so they grip
                // the branch.
                pose.footAtR = e.feet + e.across * (0.055f * k);
                pose.footAtL = e.feet - e.across * (0.055f * k);
                e.rig.Apply(in pose);
            }
        }

        #endregion

        #region APEX · the way out

        /// <summary>The emergency shutters and the charge, clean on every load.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ApexSealsFresh()
        {
            _axSeals.Clear(); _axSealLamps.Clear();
            _axBomb = _axSealUnits = _axSealRoot = null;
            _axBombFace = _axBombLamp = null; _axBombLight = null; _axBombBlock = _axBombLit = null;
            _axBombState = 0; _axBombFlash = -9f; _axBombLampLit = _axLampsLit = _axSealsOn = false;
        }

        public static int ApexSealCount => _axSeals.Count;
        public static int ApexSealNext
        {
            get
            {
                // While the shutters are open there is no next piece. A piece without a leaf is
                // skipped rather than offered.
                if (!_axSealsOn) return -1;
                // This returns the first uncut piece in list order, so the pieces are taken front
                // to back.
                for (int i = 0; i < _axSeals.Count; i++) if (_axSeals[i].cutAt < 0f && _axSeals[i].leaf != null) return i;
                return -1;
            }
        }
        public static bool ApexSealOpen(int i) => i >= 0 && i < _axSeals.Count && _axSeals[i].cutAt >= 0f;
        /// <summary>Whether the cutter is on this piece right now.</summary>
        public static bool ApexSealTaking(int i) => i >= 0 && i < _axSeals.Count && _axSeals[i].cutAt < 0f && _axSeals[i].cut != null && _axSeals[i].cut.Taking;
        public static float ApexSealCut01(int i)
        {
            if (i < 0 || i >= _axSeals.Count) return 0f;
            // A piece that has been cut through reports full progress even if its cutter is gone.
            if (_axSeals[i].cutAt >= 0f) return 1f;
            return _axSeals[i].cut != null ? _axSeals[i].cut.Progress01 : 0f;
        }
        public static string ApexSealWord(int i) => i < 0 || i >= _axSeals.Count ? "" : _axSeals[i].word;
        /// <summary>The piece's own centre, for laying the cutter's spout by.</summary>
        public static Vector3 ApexSealAt(int i) => i < 0 || i >= _axSeals.Count || _axSeals[i].plate == null ? Vector3.zero : _axSeals[i].plate.position;

        /// <summary>The top of the charge, or its place in the plant before it is built.</summary>
        public static Vector3 ApexBombAt => _axBomb != null ? _axBomb.position + Vector3.up * 0.30f : ApexAt(84.1f, 0.3f, 13.75f);

        /// <summary>Shuts the way out: the shutters drop one after another, their lamps flashing. NOW puts them down at once. Opening hides them and takes the charge away.</summary>
        public static void ApexSeals(bool shut, bool now = false)
        {
            if (!shut)
            {
                _axSealsOn = false;
                if (_axSealRoot != null) _axSealRoot.gameObject.SetActive(false);
                // The charge is removed whenever the way out opens.
                ApexBomb(0);                               // the charge goes with the only way out
                return;
            }
            if (!ApexBuilt || _apex == null) return;
            if (_axSealUnits == null) ApexSealUnitsBuild();
            // A shutter that was cut, partly cut, or lost its leaf or cutter is rebuilt rather
            // than reused, so shutting always starts from whole pieces.
            if (_axSealRoot == null || ApexSealsUsed()) ApexSealsBuild(); // any piece moved or taken off (ApexSealsUsed)
            // This stays null when the build made nothing, and the loop below dereferences the
            // shutter leaves.
            if (_axSealRoot == null) return;               // nothing built: nothing to shut
            _axSealsOn = true; _axLampsLit = false;
            _axSealRoot.gameObject.SetActive(true);
            float t = Time.time;
            for (int i = 0; i < _axSeals.Count; i++)
            {
                ApexSeal s = _axSeals[i];
                // NOW marks each shutter as started with k = 1, so the step loop never runs the
                // drop and SealLanded never plays its sound for it.
                if (now) { s.k = 1f; s.started = true; s.leaf.localPosition = s.home; }
                else
                {
                    // Each shutter starts 0.8 s after the previous one. With four shutters, the
                    // last starts 2.4 s after the first.
                    s.k = 0f; s.started = false; s.startAt = t + i * 0.8f;   // staggered 0.8 s apart
                    // The shutter is lifted by its full drop so the fall begins from the top.
                    s.leaf.localPosition = s.home + Vector3.up * s.drop;
                }
            }
            Debug.Log("[SWING] dam · APEX: the way out sealed (" + _axSeals.Count + " doors" + (now ? ", all at once" : ", the core's first") + ")");
        }

        /// <summary>The charge's state: 0 gone, 1 set, 2 and up armed - its display lit.</summary>
        public static void ApexBomb(int state)
        {
            // the charge lives with the shutters, so they are built first
            if (state > 0)
            {
                // A charge asked for before the dam is built only records nothing and returns.
                // State 0 always goes through, so it can clear the charge.
                if (!ApexBuilt || _apex == null) return;
                if (_axSealUnits == null) ApexSealUnitsBuild();
                if (_axSealRoot == null) ApexSealsBuild();
            }
            _axBombState = state;
            // The state is stored even when there is no charge yet. ApexBombBuild reads it to
            // decide whether the new charge shows.
            if (_axBomb == null) return;
            _axBomb.gameObject.SetActive(state > 0);
            // The display glows only from state 2, and only when the lit material exists.
            if (_axBombFace != null) _axBombFace.sharedMaterial = state >= 2 && _axBombLit != null ? _axBombLit : _axEmergDead;
            _axBombFlash = -9f; ApexBombLamp(false);
        }

        /// <summary>One short flash and the beep together.</summary>
        public static void ApexBombBeep()
        {
            // Beeps are ignored unless the charge is armed.
            if (_axBomb == null || _axBombState < 2) return;
            _axBombFlash = Time.time;
            SwingSfx.Scene("keycard_beep", ApexBombAt, 0.8f, 7f, 22000f);
        }

        private static void ApexBombLamp(bool on)
        {
            _axBombLampLit = on;
            if (_axBombLamp != null) _axBombLamp.sharedMaterial = on ? _axRed : _axEmergDead;
            if (_axBombLight != null) _axBombLight.enabled = on;
        }

        /// <summary>The charge's flash, the shutter lamps blinking together 1.4 times a second, the shutters dropping, the cuts drawn, and the cut panels falling and cooling.</summary>
        public static void ApexSealsStep(float dt)
        {
            if (_axBomb != null && _axBombState >= 2)
            {
                // The lamp stays lit for 0.14 s after each beep. A flash time of -9 keeps it off
                // until the first beep.
                bool f = Time.time - _axBombFlash < 0.14f;
                // The lamp's materials and light are touched only when its state changes, not
                // every frame.
                if (f != _axBombLampLit) ApexBombLamp(f);
            }
            if (!_axSealsOn || _axSealRoot == null) return;
            float t = Time.time;
            // The lamps blink 1.4 times a second and are lit for the first half of each cycle,
            // about 0.36 s.
            bool lit = Mathf.Repeat(t * 1.4f, 1f) < 0.5f;
            if (lit != _axLampsLit) { _axLampsLit = lit; foreach (Renderer r in _axSealLamps) if (r != null) r.sharedMaterial = lit ? _axRed : _axEmergDead; }
            for (int i = 0; i < _axSeals.Count; i++)
            {
                ApexSeal s = _axSeals[i];
                if (s.leaf == null) continue;
                // the drop, once its start time comes
                if (s.k < 1f && s.startAt >= 0f && t >= s.startAt)
                {
                    if (!s.started) { s.started = true; if (s.startSnd != null) SwingSfx.Scene(s.startSnd, SealMid(s), 1.2f, 18f, 22000f); }
                    // A fall time of zero or less snaps the shutter straight to k = 1, which
                    // avoids dividing by zero.
                    s.k = s.fall > 0f ? Mathf.Min(1f, s.k + dt / s.fall) : 1f;
                    // The remaining height follows drop * (1 - k²), so the shutter starts slowly
                    // and speeds up as it falls. At k = 0.5, three quarters of the drop is still
                    // left.
                    s.leaf.localPosition = s.home + Vector3.up * (s.drop * (1f - s.k * s.k));
                    // SealLanded runs only on the frame k reaches 1. After that the k < 1 test
                    // keeps this block from running again.
                    if (s.k >= 1f) SealLanded(s);
                }
                if (s.cutAt < 0f)
                {
                    if (s.cut == null) continue;            // no cutter on this piece
                    // The cutter's time follows ApexSealSeconds live. It is floored at 0.05 s so a
                    // tuned zero or a negative value cannot stall or invert the cut.
                    if (!Mathf.Approximately(s.cut.seconds, ApexSealSeconds))
                        s.cut.seconds = Mathf.Max(0.05f, ApexSealSeconds);      // follow the tuned cut time
                    float p = s.cut.Progress01;
                    bool tk = s.cut.Taking;
                    // The seams are rebuilt only when the progress or the taking state changes.
                    if (p != s.lastP || tk != s.lastTaking) { s.lastP = p; s.lastTaking = tk; SealSeams(s, p, tk); }
                    // Sparks are limited to about one burst every 0.07 s while the cutter is
                    // working.
                    if (tk && p > 0f && t >= s.sparkAt) { s.sparkAt = t + 0.07f; SwingFire.Sparks(SealHead(s, p), 3, 1.8f); }
                }
                else
                {
                    float age = t - s.cutAt;
                    // the clang: once the panel has tipped over, or after 1.6 s at the latest
                    if (!s.clanged && s.panel != null && ((age > 0.6f && Vector3.Angle(s.panel.up, Vector3.up) > 70f) || age > 1.6f))
                    {
                        s.clanged = true;
                        SwingSfx.Scene("impact_sheetmetal", s.panel.position, 1.1f, 12f, 22000f);
                        SwingSfx.Scene("blast_door_stop", s.panel.position, 0.4f, 12f, 22000f);
                    }
                    // and comes to rest: frozen, a settled panel
                    if (!s.settled && age > 3.5f) { s.settled = true; if (s.body != null) s.body.isKinematic = true; }
                    // after nine seconds the seams and the edges go dark
                    if (!s.cooled)
                    {
                        if (s.hot != null) s.hot.SetColor(IdSealC, SealCoolingColor(age));
                        if (age > 9f)
                        {
                            s.cooled = true;
                            // Every piece has three seams and three edges: up, across and down.
                            for (int e = 0; e < 3; e++)
                            {
                                if (s.seamR[e] != null) s.seamR[e].enabled = false;
                                if (s.edgeR[e] != null) s.edgeR[e].enabled = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Any piece already off the way out, or cut into: the shutters are built again.</summary>
        private static bool ApexSealsUsed()
        {
            foreach (ApexSeal e in _axSeals)
                if (e.leaf == null || e.cut == null || e.cutAt >= 0f || e.cut.Progress01 > 0f) return true;
            return false;
        }

        /// <summary>A point on the piece 1.6 m up, where its sounds play.</summary>
        private static Vector3 SealMid(ApexSeal s) => s.leaf != null ? s.leaf.TransformPoint(new Vector3(0f, 1.6f, 0f)) : Vector3.zero;

        private static void SealLanded(ApexSeal s)
        {
            // The leaf is snapped to home because the last step of the fall can stop short of it.
            s.leaf.localPosition = s.home;             // exact
            Vector3 m = SealMid(s);
            if (s.stopSnd != null) SwingSfx.Scene(s.stopSnd, m, 1.3f, 18f, 22000f);
            // Only a shutter that really dropped throws sparks from both sides. A shutter with no
            // drop only pops its latch.
            if (s.drop > 0f)
            {
                Vector3 t = s.leaf.TransformPoint(new Vector3(0f, s.hy0, -0.2f));
                SwingFire.Sparks(t + s.leaf.right * 1.6f, 6, 2.4f);
                SwingFire.Sparks(t - s.leaf.right * 1.6f, 6, 2.4f);
            }
            else SwingSfx.Scene("latch_pop", m, 0.9f, 12f, 22000f);
            if (s.rumble) SwingRumble.Pulse(0.55f, 0.35f, 0.22f, 0f, 0f);
        }

        /// <summary>The drawn seams: the head runs up one edge, across the top, down the other. Hot while the cutter is on it or once it's through, warm otherwise.</summary>
        private static void SealSeams(ApexSeal s, float p, bool taking)
        {
            float w = s.hx1 - s.hx0, h = s.hy1 - s.hy0;
            // The seam path runs up one side, across the top and down the other, so its full
            // length is 2h + w. For example, h = 2 and w = 1.5 give 5.5, and p = 0.5 puts the head
            // 2.75 along, 0.75 into the top run.
            float path = p * (2f * h + w);
            float up = Mathf.Clamp(path, 0f, h);
            float across = Mathf.Clamp(path - h, 0f, w);
            float down = Mathf.Clamp(path - h - w, 0f, h);
            SeamY(s.seams[0], s.seamR[0], s.hx0, s.hy0, s.hy0 + up, s.depth);
            SeamX(s.seams[1], s.seamR[1], s.hy1, s.hx0, s.hx0 + across, s.depth);
            SeamY(s.seams[2], s.seamR[2], s.hx1, s.hy1 - down, s.hy1, s.depth);
            if (s.hot != null) s.hot.SetColor(IdSealC, taking || p >= 1f ? SealHot : SealWarm);
        }

        /// <summary>Where the cut's head is for a progress, just in front of the plate.</summary>
        private static Vector3 SealHead(ApexSeal s, float p)
        {
            float w = s.hx1 - s.hx0, h = s.hy1 - s.hy0;
            float path = p * (2f * h + w);
            // This uses the same path split as SealSeams, so the sparks land on the tip of the
            // drawn seam. The z of -0.10 keeps the head just in front of the plate.
            Vector3 local = path <= h ? new Vector3(s.hx0, s.hy0 + path, -0.10f)
                          : path <= h + w ? new Vector3(s.hx0 + (path - h), s.hy1, -0.10f)
                          : new Vector3(s.hx1, s.hy1 - (path - h - w), -0.10f);
            return s.leaf.TransformPoint(local);
        }

        /// <summary>A vertical seam: an empty path hides the renderer (a scale-zero box still shows its backs).</summary>
        private static void SeamY(Transform t, Renderer r, float x, float y0, float y1, float depth)
        {
            if (t == null) return;
            float len = y1 - y0;
            // A seam shorter than 2 mm is hidden instead of scaled to nothing, since a zero-scale
            // box still shows its back faces.
            if (r != null) r.enabled = len > 0.002f;
            if (len <= 0.002f) return;
            t.localPosition = new Vector3(x, (y0 + y1) * 0.5f, 0f);
            t.localScale = new Vector3(SeamW, len, depth);
        }

        private static void SeamX(Transform t, Renderer r, float y, float x0, float x1, float depth)
        {
            if (t == null) return;
            float len = x1 - x0;
            if (r != null) r.enabled = len > 0.002f;
            if (len <= 0.002f) return;
            t.localPosition = new Vector3((x0 + x1) * 0.5f, y, 0f);
            t.localScale = new Vector3(len, SeamW, depth);
        }

        /// <summary>The cut's glow cooling over the six seconds after it's through.</summary>
        private static Color SealCoolingColor(float age)
        {
            float f = Mathf.Clamp01(age / 6f);
            // This is a smoothstep curve, so the glow cools slowly at both ends. At age 3, f is
            // 0.5, and it reaches cold at 6 s.
            f = f * f * (3f - 2f * f);                 // settling, not a fade
            return Color.Lerp(SealHot, SealCold, f);
        }

        /// <summary>The cut panel falls on its own: a little push outward, tipping over.</summary>
        private static Rigidbody DropSealBody(Transform panel, Vector3 outW)
        {
            // The panel is nudged up and out before the body is added, so it does not start inside
            // the frame.
            panel.position += Vector3.up * 0.015f + outW * 0.02f;       // clear of the frame
            Rigidbody body = panel.gameObject.AddComponent<Rigidbody>();
            body.mass = 150f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.linearVelocity = outW * 1.1f + Vector3.up * 0.3f;
            // The spin axis is horizontal and across the opening, so the panel tips over outward.
            body.angularVelocity = Vector3.Cross(Vector3.up, outW).normalized * 1.5f;   // it leans, it doesn't roll
            return body;
        }

        /// <summary>A piece cut all the way round: the seams and edges lit, the panel let go to fall, with a pop and sparks.</summary>
        private static void ApexSealCutThrough(ApexSeal s)
        {
            // A piece already cut through, or one with no panel, is ignored, so the pop and the
            // fall happen only once.
            if (s == null || s.cutAt >= 0f || s.panel == null) return;
            s.cutAt = Time.time;
            SealSeams(s, 1f, true);                  // the head runs the full line
            for (int i = 0; i < 3; i++) if (s.edgeR[i] != null) s.edgeR[i].enabled = true;
            Vector3 outW = s.leaf.TransformDirection(Vector3.forward);
            Vector3 at = s.plate != null ? s.plate.position : s.panel.position;
            BoxCollider keepOut = s.plate != null ? s.plate.GetComponent<BoxCollider>() : null;
            // The plate's collider is shrunk on the cut piece, keeping the frame's rim blocking
            // once the panel is gone.
            if (keepOut != null) keepOut.size = new Vector3(0.96f, 0.97f, 1f);
            // Passing true keeps the panel's world pose when it leaves the leaf. The leaf can then
            // move or hide without carrying the falling panel with it.
            s.panel.SetParent(_axSealRoot, true);    // keep its world pose off the leaf it was held in
            s.body = DropSealBody(s.panel, outW);
            SwingSfx.Scene("latch_pop", at, 1f, 10f, 22000f);
            SwingFire.Sparks(at, 12, 3.2f);
            Debug.Log("[SWING] dam · APEX: the " + s.word.ToLowerInvariant() + " cut through, its piece out after " + ApexSealSeconds.ToString("0.0") + " s of beam");
        }

        /// <summary>The two emergency units and the charge.</summary>
        private static void ApexSealUnitsBuild()
        {
            float y = AxY;
            _axSealUnits = Group("APEX way out~nomerge", _apex);
            ApexEmergUnit(_axSealUnits, new Vector3(77.06f, y + 3.4f, 22.4f), Vector3.right, new Vector3(86f, y + 0.9f, 23.7f), 1.8f, 12f, 100f);
            ApexEmergUnit(_axSealUnits, new Vector3(73.82f, y + 4.4f, 70.85f), Vector3.right, new Vector3(73.5f, y + 1f, 75f), 1.8f, 9f, 100f);
            ApexBombBuild(_axSealUnits, y);
        }

        /// <summary>The charge: a case, two blocks under a strap, a display, a lamp with its light, and two leads.</summary>
        private static void ApexBombBuild(Transform g, float y)
        {
            Transform b = _axBomb = Group("APEX the man's charge~nomerge", g);
            b.localPosition = new Vector3(84.1f, y, 13.75f);
            if (_axBombBlock == null) _axBombBlock = Std("ApexChargeBlock", 0x55573A, 0.85f);
            if (_axBombLit == null) _axBombLit = Emissive("ApexChargeLit", new Color(3f, 0.12f, 0.06f));
            Box(b, "APEX charge case", _steelDark, new Vector3(0f, 0.13f, 0f), new Vector3(0.64f, 0.26f, 0.42f));
            Box(b, "APEX charge block", _axBombBlock, new Vector3(-0.15f, 0.325f, -0.03f), new Vector3(0.27f, 0.13f, 0.32f));
            Box(b, "APEX charge block", _axBombBlock, new Vector3(0.15f, 0.325f, -0.03f), new Vector3(0.27f, 0.13f, 0.32f));
            Box(b, "APEX charge strap", _steel, new Vector3(0f, 0.33f, -0.03f), new Vector3(0.6f, 0.14f, 0.04f));
            _axBombFace = Box(b, "APEX charge display", _axEmergDead, new Vector3(0.12f, 0.17f, 0.215f), new Vector3(0.2f, 0.08f, 0.01f)).GetComponent<Renderer>();
            _axBombLamp = Cyl(b, "APEX charge lamp", _axEmergDead, new Vector3(-0.22f, 0.26f, 0.15f), 0.06f, 0.035f).GetComponent<Renderer>();
            Bar(b, "APEX charge lead", _axHose, new Vector3(-0.1f, 0.39f, 0.1f), new Vector3(0.1f, 0.21f, 0.212f), 0.015f, false);
            Bar(b, "APEX charge lead", _paintRed, new Vector3(0.2f, 0.39f, 0.1f), new Vector3(0.16f, 0.21f, 0.212f), 0.015f, false);
            Light l = new GameObject("APEX charge light").AddComponent<Light>();
            _axBombLight = l;
            l.transform.SetParent(b, false);
            l.transform.localPosition = new Vector3(-0.22f, 0.42f, 0.25f);
            l.type = LightType.Point;
            l.color = new Color(1f, 0.12f, 0.08f);
            l.range = 2.6f;
            l.intensity = 1.6f;
            l.shadows = LightShadows.None;
            l.enabled = false;
            // A charge rebuilt while set or armed appears right away. A charge in state 0 stays
            // hidden.
            b.gameObject.SetActive(_axBombState > 0);
            _axBombLampLit = false;
        }
        #endregion

    }
}
