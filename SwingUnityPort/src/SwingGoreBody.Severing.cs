/*
 * TURNS HITS INTO DISMEMBERMENT AND DRAWN WOUNDS. SEVER AND PARTOFF FIRST MAKE THE ANIMAL LIMP
 * THROUGH DIE, THEN MARK BROKEN EDGES OR GONE PARTS IN _edgeCut AND _goneK. AFTER EACH SUCH
 * CHANGE, REPIECE REBUILDS _piece BEFORE THE RAGDOLL, ITS BRAIN AND THE SKIN ARE TOLD, SINCE THEY
 * ALL READ IT. WOUNDS ARE KEPT AS HOLES PINNED TO TRANSFORMS, AT MOST 24, WITH THE CLOSEST PAIRS
 * MERGED. EACH FRAME PUSHHOLES PICKS UP TO 24 HOLES NEAREST THE EYE AND WRITES THEIR PLACE, PART
 * FRAME AND BLEEDING STATE INTO THE PROPERTY BLOCKS OF EVERY REGISTERED SKIN.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingGoreBody
    {
        public void Sever(int k, Vector3 way)
        {
            // INDEX 0, INDICES OUT OF RANGE, EDGES ALREADY CUT AND PARTS ALREADY GONE ARE ALL
            // REFUSED, SO A REPEATED HIT ON ONE JOINT DOES NOTHING.
            if (k <= 0 || k >= plan.Count || _edgeCut[k] || _goneK[k] || Gone) return;
            bool tail = plan.Parts[k] == SwingBodyPlan.Part.Tail || plan.Parts[k] == SwingBodyPlan.Part.Fin;
            if (!_limp)
            {
                // A LOST TAIL OR FIN COSTS A QUARTER OF LIFE; ANYTHING ELSE KILLS
                if (tail && !Dead)
                {
                    // WHILE NOT LIMP, THE TAIL IS ONLY MARKED IN _pend AND STAYS ON. E.G. LIFEMAX
                    // 100 AND LIFE 30 LEAVE LIFE 5 AND NO DEATH; LIFE 20 DROPS TO -5 AND DIE RUNS,
                    // BUT THIS HIT STILL CUTS NOTHING.
                    _pend[k] = true;
                    life -= lifeMax * 0.25f;
                    if (life <= 0f) Die(way.normalized * 0.8f, LastHitByHim, way);
                    return;
                }
                life = 0f;
                Die(way.normalized * 1f, LastHitByHim, way);
                // DIE MAY LEAVE THE BODY STIFF; THEN NOTHING IS CUT.
                if (!_limp) return;
            }
            Cut(k);
            // A NEGATIVE PARENT IS CLAMPED TO NODE 0 SO THE INDEXING STAYS IN RANGE.
            int p = Mathf.Max(0, plan.Parent[k]);
            // RAGDOLL POSITIONS ARE SCALED BY U; THE PUSH BELOW MULTIPLIES BY U AGAIN.
            Vector3 m = _rag.N[k].pos / U;
            Vector3 b = _rag.N[p].pos / U;
            Vector3 c = m - b;
            // A ZERO-LENGTH BONE GETS AN UPWARD AXIS SO NORMALIZED DIRECTIONS STAY VALID.
            if (c.sqrMagnitude < 1e-6f) c = Vector3.up;
            float d = CutFraction(k);
            // A NEGATIVE FRACTION MEANS NONE IS KNOWN, SO THE WOUND SITS MID-BONE. E.G. PARENT AT
            // (0,0,0), PART AT (0,1,0) AND D 0.3 GIVE AT = (0,0.3,0).
            if (d < 0f) d = 0.5f;
            Vector3 at = b + c * d;
            // NEVER UNDER 0.01, AND AT LEAST 60% OF THE PARENT'S RADIUS. E.G. RADIUS 0.02 UNDER A
            // PARENT OF 0.1 GIVES 0.06.
            float r = Mathf.Max(0.01f, Mathf.Max(RadiusM(k), RadiusM(p) * 0.6f));
            if (SwingBreakable.GoreOn)
            {
                // BOTH STUMPS GET A HOLE AT THE SAME POINT, THE PARENT'S 10% WIDER THAN R AND THE
                // SEVERED PART'S 5% WIDER.
                AddHole(PartTransform(p), at, p, r * 1.1f, true);
                AddHole(PartTransform(k), at, k, r * 1.05f, true);
            }
            // FROM NAMES THIS BODY AS THE SOURCE OF THE BLOOD FOR THIS ONE CALL ONLY, AND IS
            // CLEARED RIGHT AFTER.
            SwingCoatBlood.From = this;
            SwingGore.SeverBlood(at, c.normalized, size);
            SwingCoatBlood.From = null;
            if (SwingBreakable.GoreOn)
                SwingGore.Bite(at, c.normalized, LightCap, woundScale, Mathf.RoundToInt(3f * size));
            // THE FLING FOLLOWS THE HIT, OR THE BONE IF THE HIT HAS NO DIRECTION, PLUS 1.5 UP.
            // SIZE 0.5 GIVES 2.5 + 2 = 4.5; SIZE 4 GIVES 2.5 + 0.5 = 3.0.
            Vector3 push = (way.sqrMagnitude > 1e-6f ? way.normalized : c.normalized) *
                (2.5f + 2f * Mathf.Clamp01(1f / size)) + Vector3.up * 1.5f;
            int piece = _piece[k];
            // CUT HAS ALREADY REPIECED, SO THIS PIECE IS THE DETACHED PART. LOWERING PREV BY
            // PUSH*U*H ADDS VELOCITY PUSH TO EACH OF ITS NODES IN THE VERLET STEP.
            for (int i = 0; i < plan.Count; i++) if (_piece[i] == piece) _rag.N[i].prev -= push * U * _rag.h;
            // THE STUMP BLEEDS FOR LIGHTCAP SECONDS, FIRST AFTER 0.2 S.
            _bleed.Add(new Bleed { k = k, until = Time.time + LightCap, next = Time.time + 0.2f });
            // WAKES THE RAGDOLL SO THE PUSH IS NOT LOST TO SLEEP.
            _asleep = false; _still = 0f;
            Debug.Log("[SWING] animal gore · " + what + ": its " + plan.Names[k] + " off");
        }

        /// <summary>
        /// THE ORDER MATTERS: THE EDGE MARK FEEDS REPIECE, AND PRUNE, PLANPIECES AND REANCHORACROSS
        /// ALL READ THE NEW _piece. UNLESS KEEPSBREAKING, THE LOOSE PIECE IS WELDED RIGID; A CUT
        /// TRUNK PART ALSO WELDS THE ROOT'S PIECE WHEN IT HAS COME APART FROM IT.
        /// </summary>
        private void Cut(int k)
        {
            _edgeCut[k] = true;
            _anyCut = true;
            Repiece();
            _rag.Prune(_piece);
            _rag.Brain.PlanPieces(_piece);
            ReanchorAcross();
            if (Skin != null) SwingGore.SeverSkin(this, Skin, SkinBones, root);
            OnSever?.Invoke(this, k);
            if (!SwingBreakable.KeepsBreaking) Weld(_piece[k]);
            if (!SwingBreakable.KeepsBreaking && plan.Parts[k] == SwingBodyPlan.Part.Trunk && _piece[0] != _piece[k])
                Weld(_piece[0]);
        }

        /// <summary>
        /// ONLY PARTS STILL PRESENT COUNT. FEWER THAN TWO LEAVE NOTHING TO WELD; THE SECOND PASS
        /// FILLS AN ARRAY SIZED BY THE FIRST.
        /// </summary>
        private void Weld(int piece)
        {
            int n = 0;
            for (int k = 0; k < plan.Count; k++) if (_piece[k] == piece && !_goneK[k]) n++;
            if (n < 2) return;
            int[] ks = new int[n];
            n = 0;
            for (int k = 0; k < plan.Count; k++) if (_piece[k] == piece && !_goneK[k]) ks[n++] = k;
            _rag.Weld(ks);
        }

        // EVERY PART JOINS THE PIECE OF THE HIGHEST ANCESTOR IT IS STILL CONNECTED TO
        private void Repiece()
        {
            // AN EDGE TO THE PARENT HOLDS UNLESS IT IS CUT OR EITHER END IS GONE, SO A GONE PART
            // ENDS UP IN A PIECE OF ITS OWN. THE 64-STEP LIMIT BOUNDS EACH CLIMB. E.G. CHAIN
            // 0-1-2-3 WITH EDGE 2 CUT: 0 AND 1 CLIMB TO 0 AND FORM PIECE 0, WHILE 2 AND 3 CLIMB TO
            // 2 AND FORM PIECE 1.
            int count = plan.Count;
            for (int k = 0; k < count; k++) _piece[k] = -1;
            int next = 0;
            for (int k = 0; k < count; k++)
            {
                if (_piece[k] >= 0) continue;
                int top = k;
                for (int step = 0; step < 64; step++)
                {
                    int p = plan.Parent[top];
                    if (p < 0 || _edgeCut[top] || _goneK[top] || _goneK[p]) break;
                    top = p;
                }
                // EVERY NODE NOT YET GROUPED WHOSE CLIMB REACHES TOP JOINS THIS PIECE, WHICH TAKES
                // ABOUT N SQUARED WALKS.
                for (int j = 0; j < count; j++)
                {
                    if (_piece[j] >= 0) continue;
                    int at = j;
                    bool under = false;
                    for (int step = 0; step < 64; step++)
                    {
                        if (at == top) { under = true; break; }
                        int p = plan.Parent[at];
                        if (p < 0 || _edgeCut[at] || _goneK[at] || _goneK[p]) break;
                        at = p;
                    }
                    if (under) _piece[j] = next;
                }
                if (_piece[k] < 0) _piece[k] = next;
                next++;
            }
        }

        /// <summary>
        /// WIPES A PART OUT ENTIRELY. ITS OWN EDGE AND EVERY CHILD'S EDGE ARE CUT, SO THE CHILDREN
        /// FALL AWAY AS SEPARATE PIECES.
        /// </summary>
        private void PartOff(int k, Vector3 d)
        {
            if (_goneK[k] || Gone) return;
            if (!_limp)
            {
                Die(d.normalized, LastHitByHim, d);
                // AS IN SEVER, A BODY STILL STIFF AFTER DIE IS LEFT WHOLE.
                if (!_limp) return;
            }
            // THE POSITION IS READ BEFORE _goneK IS SET AND IS USED FOR THE BLOOD AND THE
            // NEIGHBOURS' HOLES.
            Vector3 at = Nodes[k];
            float r = Mathf.Max(0.01f, RadiusM(k));
            SwingCoatBlood.From = this;
            SwingGore.PartGone(at, d, r, size, woundScale);
            SwingCoatBlood.From = null;
            _goneK[k] = true;
            _anyCut = true;
            _edgeCut[k] = true;
            for (int c = 0; c < plan.Count; c++) if (plan.Parent[c] == k) _edgeCut[c] = true;
            Repiece();
            _rag.Prune(_piece);
            _rag.Brain.PlanPieces(_piece);
            ReanchorAcross();
            if (Skin != null) SwingGore.SeverSkin(this, Skin, SkinBones, root);
            // HIDING FOLLOWS SEVERSKIN, AND THE EVENT FIRES ONLY ONCE THE BODY IS FULLY UPDATED.
            HideDrawn(k);
            OnPartGone?.Invoke(this, k);
            if (SwingBreakable.GoreOn)
            {
                int p = plan.Parent[k];
                // HOLES GO ONLY ON THE NEIGHBOURS STILL PRESENT: THE PARENT 10% WIDER AND EACH
                // CHILD 5% WIDER.
                if (p >= 0 && !_goneK[p]) AddHole(PartTransform(p), at, p, r * 1.1f, true);
                for (int c = 0; c < plan.Count; c++)
                    if (plan.Parent[c] == k && !_goneK[c]) AddHole(PartTransform(c), at, c, r * 1.05f, true);
            }
            Debug.Log("[SWING] animal gore · " + what + ": its " + plan.Names[k] + " shot to nothing");
            bool left = false;
            // ONCE NO PART REMAINS, LET RUNS.
            for (int i = 0; i < plan.Count; i++) if (!_goneK[i]) { left = true; break; }
            if (!left)
            {
                Debug.Log("[SWING] animal gore · " + what + ": nothing left");
                Let();
            }
        }

        /// <summary>
        /// SEGMENTS DRIVEN FROM THIS PART AND ANY TRANSFORM GIVEN TO OWN ARE HIDDEN. SKINNED MESHES
        /// ARE LEFT ON, AND TOUCH RUNS BEFORE EACH CHANGE.
        /// </summary>
        private void HideDrawn(int k)
        {
            for (int i = 0; i < _segs.Count; i++)
            {
                Seg s = _segs[i];
                if (s.t == null || s.a != k) continue;
                Renderer r = s.t.GetComponent<Renderer>();
                if (r != null && !(r is SkinnedMeshRenderer))
                {
                    SwingReplay.Touch(s.t);
                    r.enabled = false;
                }
            }
            if (_own != null && _own[k] != null)
            {
                Renderer r = _own[k].GetComponent<Renderer>();
                if (r != null)
                {
                    SwingReplay.Touch(_own[k]);
                    r.enabled = false;
                }
            }
        }

        public int HoleCount { get { return _holes.Count; } }

        /// <summary>
        /// RETURNS THE NEW HOLE'S INDEX AFTER ANY MERGES, OR -1. THE CENTRE IS STORED IN T'S LOCAL
        /// SPACE SO THE HOLE MOVES WITH T; THE SEED IS A RANDOM ANGLE UP TO ABOUT 2 PI AND DEPTH
        /// STARTS AT R.
        /// </summary>
        private int AddHole(Transform t, Vector3 at, int k, float r, bool exit)
        {
            if (!SwingBreakable.GoreOn) return -1;
            if (t == null) t = root;
            if (t == null) return -1;
            // RENDERERS ARE GATHERED ONLY ONCE THE FIRST HOLE ARRIVES.
            if (!_skinsMade) Holeable();
            _holes.Add(new HoleRec
            {
                t = t, local = t.InverseTransformPoint(at), r = r, seed = UnityEngine.Random.value * 6.2832f,
                born = Time.time, k = Mathf.Clamp(k, 0, plan.Count - 1), exit = exit, deep = r
            });
            int added = _holes.Count - 1;
            while (_holes.Count > 24) added = MergeHoles(added);
            // WITHOUT UNDERSKIN THE INNER FIGURE IS BUILT, OR JUST SHOWN IF IT ALREADY EXISTS.
            if (!SwingBreakable.UnderSkin) Figure();
            return added;
        }

        // THE TWO HOLES WHOSE UNION GROWS LEAST BECOME ONE — SAME PART FIRST
        private int MergeHoles(int keep)
        {
            // A PAIR ON THE SAME TRANSFORM AND PART BEATS ANY MIXED PAIR. GROW IS HOW MUCH THE
            // LARGER RADIUS RISES TO ENCLOSE BOTH: RADII 0.1 AND 0.05 AT DISTANCE 0.1 NEED
            // (0.1+0.15)/2 = 0.125, A GROWTH OF 0.025; AT DISTANCE 0.02 THE LARGE HOLE ALREADY
            // COVERS BOTH AND GROWTH IS 0.
            int ia = -1, ib = -1;
            float best = float.MaxValue;
            bool bestSame = false;
            for (int i = 0; i < _holes.Count; i++)
            {
                HoleRec a = _holes[i];
                if (a.t == null) continue;
                Vector3 pa = a.t.TransformPoint(a.local);
                for (int j = i + 1; j < _holes.Count; j++)
                {
                    HoleRec b = _holes[j];
                    if (b.t == null) continue;
                    bool same = a.t == b.t && a.k == b.k;
                    if (bestSame && !same) continue;
                    float dist = Vector3.Distance(pa, b.t.TransformPoint(b.local));
                    float grow = Mathf.Max(a.r, b.r, (dist + a.r + b.r) * 0.5f) - Mathf.Max(a.r, b.r);
                    // THE FIRST SAME-PART PAIR REPLACES A MIXED BEST WHATEVER ITS GROWTH; AFTER
                    // THAT, MIXED PAIRS ARE SKIPPED.
                    if (same && !bestSame || grow < best)
                    {
                        best = grow; ia = i; ib = j; bestSame = same;
                    }
                }
            }
            // NO PAIR MEANS FEWER THAN TWO HOLES STILL HAVE A TRANSFORM; THE FIRST DEAD ONE IS
            // DROPPED INSTEAD, AND KEEP SHIFTS IF IT LAY AFTER IT.
            if (ia < 0)
            {
                for (int i = 0; i < _holes.Count; i++)
                    if (_holes[i].t == null)
                    {
                        _holes.RemoveAt(i);
                        return keep <= i ? keep : keep - 1;
                    }
                return keep;
            }
            HoleRec e = _holes[ia], f = _holes[ib];
            Vector3 pe = e.t.TransformPoint(e.local), pf = f.t.TransformPoint(f.local);
            float d = Vector3.Distance(pe, pf);
            float r = Mathf.Max(e.r, f.r, (d + e.r + f.r) * 0.5f);
            // THE CENTRE OF THE SMALLEST BALL HOLDING BOTH: A HOLE THAT ENCLOSES THE OTHER KEEPS
            // ITS CENTRE, ELSE IT SLIDES R - E.R TOWARD PF. WITH THE NUMBERS ABOVE, 0.025 ALONG
            // THE 0.1 GAP.
            Vector3 mid = r <= e.r + 1e-5f ? pe : r <= f.r + 1e-5f ? pf : pe + (pf - pe) * ((r - e.r) / Mathf.Max(1e-5f, d));
            float cap = Mathf.Max(RadiusM(e.k), RadiusM(f.k)) * LightCap;
            HoleRec m = e;
            m.local = e.t.InverseTransformPoint(mid);
            // GROWTH STOPS AT LIGHTCAP TIMES THE WIDER PART'S RADIUS, BUT NEVER SHRINKS BELOW THE
            // LARGER ORIGINAL HOLE.
            m.r = Mathf.Min(r, Mathf.Max(cap, Mathf.Max(e.r, f.r)));
            m.deep = Mathf.Max(e.deep, f.deep);
            m.bone = Mathf.Max(e.bone, f.bone);
            m.rounds = e.rounds + f.rounds;
            m.born = Mathf.Min(e.born, f.born);
            m.rinse = Mathf.Min(e.rinse, f.rinse);
            m.exit = e.exit || f.exit;
            if (f.r > e.r) m.seed = f.seed;
            // IA IS ALWAYS BELOW IB, SO THE MERGE SITS AT IA, IB IS REMOVED AND KEEP IS RENUMBERED
            // TO MATCH.
            _holes[ia] = m;
            _holes.RemoveAt(ib);
            if (keep == ib) keep = ia;
            else if (keep > ib) keep--;
            return keep;
        }

        private void Holeable()
        {
            // THE FLAG IS SET EVEN WITHOUT A ROOT, SO THE SCAN RUNS ONCE.
            _skinsMade = true;
            if (root == null) return;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) AddSkin(r, 1f);
            for (int i = 0; i < _segs.Count; i++)
                if (_segs[i].t != null)
                    foreach (Renderer r in _segs[i].t.GetComponentsInChildren<Renderer>(true)) AddSkin(r, 1f);
        }

        public void AddDrawn(Renderer r)
        {
            // A RENDERER ADDED LATER JOINS THE SKINS ONLY IF THE FIRST SCAN HAS ALREADY RUN.
            if (_skinsMade) AddSkin(r, 1f);
            if (_furred > 0) AddFur(r);
        }

        private void AddSkin(Renderer r, float scale)
        {
            // PARTICLE, LINE AND TRAIL RENDERERS ARE SKIPPED, DUPLICATES TOO, AND HOLEMATERIALS
            // DECIDES IF THE RENDERER TAKES HOLES.
            if (r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) return;
            for (int i = 0; i < _skins.Count; i++) if (_skins[i].r == r) return;
            if (!SwingGore.HoleMaterials(r)) return;
            _skins.Add(new SkinRec { r = r, scale = scale });
        }

        internal void PushHoles(Vector3 eye)
        {
            // WITH NO HOLES OR GORE OFF, A ZERO COUNT IS WRITTEN ONCE AND NOT AGAIN UNTIL HOLES
            // HAVE BEEN PUSHED. BEYOND 160 UNITS FROM THE EYE, THE BLOCKS KEEP THEIR LAST VALUES.
            if (_skins.Count == 0) return;
            if (!SwingBreakable.GoreOn || _holes.Count == 0)
            {
                if (_pushedEmpty) return;
                _pushedEmpty = true;
                Set(0, 0f);
                return;
            }
            if ((Middle - eye).sqrMagnitude > 160f * 160f) return;

            // THE MEANINGFUL ONES ARE THE NEAREST TO THE EYE
            const int slots = 24;
            _pushedEmpty = false;
            float now = SwingReplay.PoseTime;
            int n = 0;
            for (int i = 0; i < _holes.Count; i++)
            {
                HoleRec h = _holes[i];
                // HOLES BORN AFTER THE POSE TIME ARE LEFT OUT, SO A REPLAY AT AN EARLIER TIME
                // SHOWS NONE OF THEM.
                if (h.t == null || h.born > now + 0.0001f) continue;
                float d = (h.t.TransformPoint(h.local) - eye).sqrMagnitude;
                // THE FIRST 24 FILL THE SLOTS; AFTER THAT A CLOSER HOLE REPLACES THE FARTHEST ONE
                // PICKED.
                if (n < slots) { _pick[n] = i; _pickD[n] = d; n++; }
                else
                {
                    int f = 0;
                    for (int k = 1; k < slots; k++) if (_pickD[k] > _pickD[f]) f = k;
                    if (d < _pickD[f]) { _pick[f] = i; _pickD[f] = d; }
                }
            }

            Vector3[] nodes = Nodes;
            Quaternion body = BodyFrameNow(nodes);
            for (int s = 0; s < n; s++)
            {
                HoleRec h = _holes[_pick[s]];
                Vector3 p = h.t.TransformPoint(h.local);
                if (DrawnAt != null) p = DrawnAt(p);
                float age = now - h.born;
                float open = SwingFleshDummy.Opening(age);
                bool eye_ = plan.Parts[h.k] == SwingBodyPlan.Part.Trunk && h.k == plan.front && !h.exit;
                // W HOLDS THE RADIUS TIMES THE OPENING; ITS SIGN IS FLIPPED FOR A NON-EXIT HOLE ON
                // THE FRONT TRUNK PART.
                _hw[s] = new Vector4(p.x, p.y, p.z, (eye_ ? -h.r : h.r) * open);
                _hseed[s] = h.seed;
                PartFrame(h.k, nodes, body, out _hc[s], out _hu[s], out _hf[s], out _hs[s], out _hh[s]);

                // THE BLEEDING STOPS AT HoleBleeds, OR SIX SECONDS AFTER DEATH
                float crest = Mathf.Clamp(h.r * 14f, 0.03f, 0.22f) *
                    Mathf.Lerp(0.6f, 1.2f, Mathf.Clamp01(SwingBreakable.GoreForce));
                // IN A CORPSE, BLEEDING TIME STOPS SIX SECONDS AFTER DEATH. BORN 10, HOLEBLEEDS
                // 20, DIED AT 12: STOPS = MIN(30, 18) = 18, SO AT TIME 25 BLED IS 8.
                float bleedAge = Dead ? Mathf.Max(0f, Mathf.Min(age, DiedAt + 6f - h.born)) : age;
                float stops = Dead ? Mathf.Min(h.born + HoleBleeds, DiedAt + 6f) : h.born + HoleBleeds;
                float bled = Mathf.Max(0f, Mathf.Min(now, stops) - h.born);
                float reach = RunReach(h.k, p, nodes) *
                    Mathf.Lerp(0.75f, 1.1f, Mathf.Clamp01(SwingBreakable.GoreForce));
                // THE RUN WAITS 0.15 S, THEN GROWS 0.035 A SECOND UP TO CREST, AND AFTER THAT AT
                // SOAKREACH A SECOND. A CREST OF 0.07 IS REACHED AT 2 S. ONLY FURRED BODIES RUN
                // PAST CREST, UP TO REACH.
                float alive = Mathf.Max(0f, bleedAge - 0.15f);
                float run = alive * 0.035f;
                if (run > crest) run = crest + (alive - crest / 0.035f) * SoakReach;
                _hrun[s] = _furred > 0 ? Mathf.Min(Mathf.Max(crest, reach), run) : Mathf.Min(crest, alive * 0.035f);
                // X DRIES FROM 0 TO 1 OVER BLOODDRIESOVER AFTER THE BLEEDING STOPS; Z IS THE
                // AMOUNT BLED, CAPPED AT 2.4 AND SCALED 0.7 TO 1.1 BY SIZE.
                _hblood[s] = new Vector4(
                    Mathf.SmoothStep(0f, 1f, (now - stops) / BloodDriesOver),
                    Mathf.Clamp01(h.rinse),
                    Mathf.Min(bled * 0.1f, 2.4f) * Mathf.Lerp(0.7f, 1.1f, Mathf.Clamp01(size / LightCap)),
                    0f);
                // DEPTH IS A MULTIPLE OF THE RADIUS, AT LEAST 1; THE SOAK RATIO IS KEPT WITHIN
                // 0.12 TO 1.
                _hdeep[s] = new Vector4(Mathf.Max(1f, h.deep / Mathf.Max(h.r, 0.0001f)), h.bone,
                    Mathf.Clamp(SoakReach / Mathf.Max(h.r, 0.0001f), 0.12f, 1f), 0f);
            }

            Set(n, 1f);
        }

        /// <summary>
        /// ONE BLOCK IS SHARED: EACH RENDERER'S BLOCK IS READ BEFORE WRITING SO ITS OTHER
        /// PROPERTIES SURVIVE. ARRAYS GO IN AT FULL LENGTH, AND COUNT TELLS HOW MANY ENTRIES ARE
        /// LIVE.
        /// </summary>
        private void Set(int count, float scale)
        {
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            for (int i = 0; i < _skins.Count; i++)
            {
                SkinRec s = _skins[i];
                if (s.r == null) continue;
                s.r.GetPropertyBlock(_mpb);
                _mpb.SetFloat(IdCount, count);
                if (count > 0)
                {
                    // SKINS AT ANOTHER SCALE, SUCH AS THE 0.5 FIGURE SHELLS, GET THE RADII SCALED
                    // IN A COPY SO _hw STAYS UNSCALED.
                    if (!Mathf.Approximately(s.scale, 1f))
                    {
                        for (int c = 0; c < count; c++)
                        {
                            Vector4 w = _hw[c];
                            _hw2[c] = new Vector4(w.x, w.y, w.z, w.w * s.scale);
                        }
                        _mpb.SetVectorArray(IdWounds, _hw2);
                    }
                    else _mpb.SetVectorArray(IdWounds, _hw);
                    _mpb.SetFloatArray(IdSeeds, _hseed);
                    _mpb.SetVectorArray(IdC, _hc);
                    _mpb.SetVectorArray(IdU, _hu);
                    _mpb.SetVectorArray(IdF, _hf);
                    _mpb.SetVectorArray(IdS, _hs);
                    _mpb.SetVectorArray(IdH, _hh);
                    _mpb.SetFloatArray(IdRun, _hrun);
                    _mpb.SetVectorArray(IdBlood, _hblood);
                    _mpb.SetVectorArray(IdDeep, _hdeep);
                }
                s.r.SetPropertyBlock(_mpb);
            }
        }

        // COPIES THE WOUNDS ALREADY PUSHED TO A FULL-SCALE SKIN INTO ANOTHER BLOCK
        public void WoundsOnto(MaterialPropertyBlock into)
        {
            // THE SOURCE IS THE FIRST SKIN AT SCALE 1. WITHOUT ONE, OR WITHOUT HOLES, ONLY A ZERO
            // COUNT IS WRITTEN, SO THE TARGET SHOWS NO WOUNDS.
            if (into == null) return;
            float count = 0f;
            Renderer src = null;
            for (int i = 0; i < _skins.Count && src == null; i++)
                if (_skins[i].r != null && Mathf.Approximately(_skins[i].scale, 1f)) src = _skins[i].r;
            if (src != null && _holes.Count > 0)
            {
                if (_cp == null) _cp = new MaterialPropertyBlock();
                src.GetPropertyBlock(_cp);
                count = _cp.GetFloat(IdCount);
                if (count > 0f)
                {
                    for (int i = 0; i < IdWoundV.Length; i++)
                    {
                        _cp.GetVectorArray(IdWoundV[i], _cv4);
                        if (_cv4.Count > 0) into.SetVectorArray(IdWoundV[i], _cv4);
                    }
                    for (int i = 0; i < IdWoundF.Length; i++)
                    {
                        _cp.GetFloatArray(IdWoundF[i], _cf1);
                        if (_cf1.Count > 0) into.SetFloatArray(IdWoundF[i], _cf1);
                    }
                }
            }
            into.SetFloat(IdCount, count);
        }

        // THE BODY'S FRAME: BACK TO FRONT, AND LEFT TO RIGHT WHERE THE FLANKS STILL HANG ON
        private Quaternion BodyFrameNow(Vector3[] n)
        {
            // SIDE GOES FROM LATL TO LATR WHEN BOTH ARE ON THE BODY, ELSE THE SECOND PAIR IF BOTH
            // OF THOSE ARE, ELSE THE CROSS OF UP AND FORWARD. UP IS FORWARD CROSS SIDE, AND BOTH
            // FALL BACK TO WORLD AXES WHEN DEGENERATE.
            Vector3 fwd = n[plan.front] - n[plan.back];
            int l = plan.latL, r = plan.latR;
            if (!OnBody(l) || !OnBody(r))
            {
                if (plan.latL2 >= 0 && OnBody(plan.latL2) && OnBody(plan.latR2)) { l = plan.latL2; r = plan.latR2; }
            }
            Vector3 side = OnBody(l) && OnBody(r) ? n[r] - n[l] : Vector3.Cross(Vector3.up, fwd);
            if (fwd.sqrMagnitude < 1e-8f) fwd = Vector3.forward;
            Vector3 up = Vector3.Cross(fwd, side);
            if (up.sqrMagnitude < 1e-8f) up = Vector3.up;
            return Quaternion.LookRotation(fwd.normalized, up.normalized);
        }

        // HOW FAR A WOUND MAY RUN: ON A LEG OR FOOT, DOWN TO THE LOWEST PART UNDER IT
        private float RunReach(int k, Vector3 w, Vector3[] n)
        {
            // OTHER PARTS RUN TWICE THEIR RADIUS. ON A LEG, THE RUN REACHES THE LOWEST BOTTOM OF
            // ANY PART STILL PRESENT UNDER IT, CLAMPED TO 0..4*MAX(1, WOUNDSCALE). E.G. WOUND AT Y
            // 0.8 AND A FOOT BOTTOM AT 0.05 GIVE 0.75.
            SwingBodyPlan.Part p = plan.Parts[k];
            if (p != SwingBodyPlan.Part.Leg && p != SwingBodyPlan.Part.Foot) return 2f * RadiusM(k);
            float ground = n[k].y - RadiusM(k);
            for (int u = 0; u < plan.Count; u++) if (u != k && !_goneK[u] && plan.Under(u, k))
                    ground = Mathf.Min(ground, n[u].y - RadiusM(u));
            return Mathf.Clamp(w.y - ground, 0f, 4f * Mathf.Max(1f, woundScale));
        }

        // WHERE THE PART POINTS, AND THE CAPSULE IT FILLS
        private void PartFrame(int k, Vector3[] n, Quaternion body,
            out Vector4 C, out Vector4 Uv, out Vector4 F, out Vector4 S, out Vector4 H)
        {
            // WITH THE PARENT EDGE INTACT, THE AXIS RUNS PARENT TO PART. OTHERWISE IT RUNS FROM
            // THE PART TO ITS FIRST ATTACHED CHILD, OR ALONG A STUB TWO RADII LONG ON BODY
            // FORWARD.
            int p = plan.Parent[k];
            Vector3 a, b;
            if (p >= 0 && !_edgeCut[k] && !_goneK[p]) { a = n[p]; b = n[k]; }
            else
            {
                int c = -1;
                for (int q = 0; q < plan.Count; q++)
                    if (plan.Parent[q] == k && !_edgeCut[q] && !_goneK[q]) { c = q; break; }
                a = n[k];
                b = c >= 0 ? n[c] : n[k] + body * Vector3.forward * (RadiusM(k) * 2f);
            }
            float r = Mathf.Max(0.005f, RadiusM(k));
            Vector3 e = b - a;
            float len = e.magnitude;
            Vector3 u = len > 1e-5f ? e / len : body * Vector3.forward;
            // THE SECOND AXIS IS BODY UP, OR BODY DOWN FOR TRUNK AND HEAD, MADE SQUARE TO THE
            // AXIS; S0 COMPLETES THE RIGHT-ANGLED SET.
            Vector3 f = body * Vector3.up;
            SwingBodyPlan.Part part = plan.Parts[k];
            if (part == SwingBodyPlan.Part.Trunk || part == SwingBodyPlan.Part.Head) f = body * Vector3.down;
            f -= u * Vector3.Dot(f, u);
            if (f.sqrMagnitude < 1e-6f) f = Vector3.Cross(u, body * Vector3.right);
            f.Normalize();
            Vector3 s0 = Vector3.Cross(u, f);
            Vector3 r0 = (a + b) * 0.5f;
            SwingSkeleton.Bone bn = Skel[k];
            C   = new Vector4(r0.x, r0.y, r0.z, bn.k);
            Uv  = u;
            F   = f;
            S   = s0;
            // HALF-LENGTH IS AT LEAST R. AN AXIS OF 0.4 WITH R 0.05 GIVES MAX(0.05, 0.2 + 0.02) =
            // 0.22.
            H = new Vector4(Mathf.Max(r, len * 0.5f + r * 0.4f), r, r * 0.92f, bn.kind);
        }

        // THE HALF-WIDTH OF EACH PART, READ FROM THE BAKED SKIN OR THE LIMB MESHES
        private float[] FigureFit(Vector3[] n)
        {
            int count = plan.Count;
            float[] fit = new float[count];
            for (int k = 0; k < count; k++) fit[k] = float.MaxValue;

            // EACH SECOND BAKED VERTEX GOES TO THE PART WITH THE NEAREST BONE SEGMENT, AND THE
            // PART KEEPS ITS SMALLEST SUCH DISTANCE. THE BAKED MESH IS DESTROYED AFTER.
            if (Skin != null && Skin.sharedMesh != null)
            {
                Mesh baked = new Mesh();
                Skin.BakeMesh(baked, true);
                Vector3[] v = baked.vertices;
                Vector3 wo = Skin.transform.position;
                Quaternion wr = Skin.transform.rotation;

                for (int i = 0; i < v.Length; i += 2)
                {
                    Vector3 w = wo + wr * v[i];
                    int best = -1; float bd2 = float.MaxValue;
                    for (int k = 0; k < count; k++)
                    {
                        int p = plan.Parent[k];
                        Vector3 a = p >= 0 ? n[p] : n[k], b = n[k], e = b - a;
                        float el2 = e.sqrMagnitude;
                        float u = el2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(w - a, e) / el2) : 0f;
                        float d2 = (a + e * u - w).sqrMagnitude;
                        if (d2 < bd2) { bd2 = d2; best = k; }
                    }
                    if (best >= 0) fit[best] = Mathf.Min(fit[best], Mathf.Sqrt(bd2));
                }
                UnityEngine.Object.Destroy(baked);
            }
            else
            {
                // WITHOUT A SKIN, EACH LIMB MESH GIVES ITS SMALLEST SCALED EXTENT; A NON-TRUNK
                // SEGMENT BELONGS TO B, ELSE TO A, AND THE LARGEST VALUE PER PART WINS.
                foreach (Seg s in _segs)
                {
                    if (s.t == null) continue;
                    MeshFilter mf = s.t.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    Vector3 e = Vector3.Scale(mf.sharedMesh.bounds.extents, s.t.lossyScale);
                    float r = Mathf.Min(Mathf.Abs(e.x), Mathf.Min(Mathf.Abs(e.y),
                        Mathf.Abs(e.z)));
                    int owner = s.b >= 0 && !s.trunk ? s.b : s.a;
                    if (owner >= 0 && owner < count)
                        fit[owner] = fit[owner] == float.MaxValue ? r : Mathf.Max(fit[owner], r);
                }
            }
            for (int k = 0; k < count; k++)
            {
                // NO READING, OR ONE UNDER 2 MM, FALLS BACK TO 0.6 OF THE RADIUS; ANY OTHER IS
                // CAPPED AT 1.2 OF IT.
                if (fit[k] == float.MaxValue || fit[k] < 2e-3f) fit[k] = RadiusM(k) * 0.6f;
                else fit[k] = Mathf.Min(fit[k], RadiusM(k) * 1.2f);
            }
            return fit;
        }

        // A SHELL PER PART, AND A SMALLER INSIDE UNDER IT
        private void Figure()
        {
            // BUILT ONCE; LATER CALLS ONLY SWITCH THE PIECES ON OR OFF.
            if (_figureMade) { ShowFigure(); return; }
            _figureMade = true;

            Vector3[] n = Nodes;
            float[] fit = FigureFit(n);

            for (int k = 0; k < plan.Count; k++)
            {
                if (_goneK[k]) continue;
                int p = plan.Parent[k];
                Transform seg = PartTransform(k);
                if (seg == null) continue;
                Vector3 a = p >= 0 ? n[p] : n[k];
                Vector3 b = n[k];
                // A PART WITH NO PARENT RUNS FROM ITSELF HALFWAY TO ITS FIRST CHILD.
                if (p < 0)
                {
                    int c = -1;
                    for (int q = 0; q < plan.Count; q++) if (plan.Parent[q] == k) { c = q; break; }
                    if (c >= 0) b = Vector3.Lerp(n[k], n[c], 0.5f);
                }
                float rr = fit[k];
                GameObject el = SwingGore.FigurePiece(seg, a, b, rr * 0.92f, false);
                GameObject heart = SwingGore.FigurePiece(seg, a, b, rr *
                    (plan.Parts[k] == SwingBodyPlan.Part.Trunk ? 0.2f : HoldsBy), true);
                if (el != null)
                {
                    _figure.Add(el);
                    Renderer fr = el.GetComponent<Renderer>();
                    // SHELLS JOIN THE SKINS AT SCALE 0.5, SO WOUNDS ON THEM ARE HALF AS WIDE; THE
                    // INNER PIECE GETS NO WOUNDS.
                    if (fr != null) _skins.Add(new SkinRec { r = fr, scale = 0.5f });
                }
                if (heart != null) _figure.Add(heart);
            }
            ShowFigure();
        }

        private void ShowFigure()
        {
            // SHOWN ONLY WITH GORE ON AND UNDERSKIN OFF; SETACTIVE IS CALLED ONLY WHEN THE STATE
            // DIFFERS.
            bool on = !SwingBreakable.UnderSkin && SwingBreakable.GoreOn;
            for (int i = 0; i < _figure.Count; i++)
                if (_figure[i] != null && _figure[i].activeSelf != on)
                    _figure[i].SetActive(on);
        }

        public void Own(int k, Transform t)
        {
            if (k < 0 || k >= plan.Count) return;
            // THE ARRAY IS MADE ON FIRST USE.
            if (_own == null) _own = new Transform[plan.Count];
            _own[k] = t;
        }

        public void Repoint(Transform t, int a, int b, bool trunk = false)
        {
            // ONLY THE FIRST SEGMENT FOR T IS HANDLED, AND IT IS HELD AT ONCE WHEN LIMP; AN
            // UNKNOWN T IS ADDED THROUGH DRIVE.
            for (int i = 0; i < _segs.Count; i++)
            {
                Seg s = _segs[i];
                if (s.t != t) continue;
                s.a = a;
                s.b = b;
                s.trunk = trunk;
                if (_limp) Hold(s);
                return;
            }
            Drive(t, a, b, trunk);
        }

        public void AddVelocity(Vector3 v)
        {
            if (_rag == null || !_limp) return;
            // WORKS ONLY WHEN LIMP, AND TAKES A STEP OF 1/60 S WHILE THE RAGDOLL HAS NONE.
            float h2 = _rag.h > 0f ? _rag.h : 1f / 60f;
            for (int i = 0; i < _rag.N.Length; i++) _rag.N[i].prev -= v * U * h2;
            _asleep = false; _still = 0f;
        }

        public void Drive(Transform t, int a, int b, bool trunk = false)
        {
            // B IS NOT CHECKED HERE; A LIMP BODY HOLDS THE NEW SEGMENT AT ONCE.
            if (t == null || a < 0 || a >= plan.Count) return;
            Seg s = new Seg { t = t, a = a, b = b, trunk = trunk };
            _segs.Add(s);
            if (_limp) Hold(s);
        }
    }
}
