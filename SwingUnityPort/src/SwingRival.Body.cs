/*
 * Runs the rival's body from frame to frame. LateUpdate is the hub: it advances the sliced
 * dressing and the flare afterglow, sets the rig's scale, may run a change step, handles a pending
 * summon, then draws the HUD, pose, palms and delayed wounds only while he is fielded and hunting.
 * Ending a giant form turns the form's damage into a wound count per region of his human body, and
 * ManWounds later places those wounds on the rig's joints. Flare is static and shares the palm
 * quad, material and property block that Palms builds lazily, so the flash quad appears only after
 * Palms has run once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingRival : MonoBehaviour
    {
        void StartLeave()
        {
            // With the form already dead there is nothing to fade out, so he returns to human
            // shape at once. Otherwise FormToMan runs before GoLimp, so the wound tally reads the
            // gore body before it is changed.
            if (!GiantAlive) { BackToMan(); return; }
            FormToMan();
            _giantFeet = GiantAt;
            // The first form present supplies the gore body, checked in the order cat, snake,
            // wolf.
            var lgb = _cat != null ? _cat.Gore : _snake != null ? _snake.Body : _wolf != null ? _wolf.Gore : null;
            // A body that is already limp or gone is left alone. A snake with no gore body is
            // stopped instead.
            if (lgb != null && !lgb.Limp && !lgb.Gone) lgb.GoLimp(true, Vector3.down * FadeFor,
                                                                  0f, 0f, lgb.Middle);
            else if (lgb == null && _snake != null) _snake.Stop();
            // The flare centre is taken before the collapse begins, so StepLeave has a position
            // even if the form dies on its first frame.
            _leaveAt = LeftMiddle();
            BeginCollapse();
            _giant = Giant.Leave;
            _gT = 0f;
        }

        /// <summary>
        /// Takes the same priority as StartLeave: cat, snake, wolf. Each form prefers its gore
        /// middle and falls back to its own middle (the head for the snake). With no form left, the
        /// last stored point is kept, so the flare does not jump.
        /// </summary>
        Vector3 LeftMiddle()
        {
            if (_cat != null) return _cat.Gore != null ? _cat.Gore.Middle : _cat.Middle;
            if (_snake != null) return _snake.Body != null ? _snake.Body.Middle : _snake.Head;
            if (_wolf != null) return _wolf.Gore != null ? _wolf.Gore.Middle : _wolf.Middle;
            return _leaveAt;
        }

        /// <summary>
        /// The flare follows the form while it lives and ramps from 0 to full over LeaveUp seconds.
        /// Its size is the larger of 2.5 and half the giant's length. If the form dies early, the
        /// wait ends at once and the last feet position is kept.
        /// </summary>
        void StepLeave(float real)
        {
            _gT += real;
            if (GiantAlive) _leaveAt = LeftMiddle();
            Flare(_leaveAt + Vector3.up * 0.5f, Smooth01(_gT / LeaveUp), Mathf.Max(2.5f, _giantLen * 0.5f));
            // Returns while the ramp is still running. When the form dies, this falls through even
            // if the ramp is unfinished.
            if (_gT < LeaveUp && GiantAlive) return;
            if (GiantAlive) _giantFeet = GiantAt;
            BackToMan();
        }

        // The afterglow: keeps the flare fading for FadeFor seconds on its own timer.
        void FadeFlare(Vector3 at, float size) { _fadeT = FadeFor; _fadeAt = at; _fadeSize = size; }
        /// <summary>
        /// Eases the flare from full down to 0 as the timer runs out. The last call passes exactly
        /// 0, which turns the shared light off (Flare enables it only above 0.02); after that the
        /// early return skips all work.
        /// </summary>
        void StepFade()
        {
            if (_fadeT <= 0f) return;
            // Unscaled time keeps the fade running at the same speed when the game's time scale is
            // slowed or paused.
            _fadeT -= Time.unscaledDeltaTime;
            Flare(_fadeAt, _fadeT > 0f ? Smooth01(_fadeT / FadeFor) : 0f, _fadeSize);
        }

        // ----- what the form's losses put back on his body ---------------------
        void FormToMan()
        {
            // Reset comes first, so an early return below leaves no wounds pending.
            _manWoundsDue = 0;
            for (int i = 0; i < 7; i++) { _manCount[i] = 0; _manW[i] = 0f; }
            if (!SwingBreakable.GoreOn || !FormShows()) return;
            // Lost is the share of VillainMax taken while in the form, with a divisor of at least
            // 1. At least one wound is always given and at most eight: Lost 0.15 gives round(3) =
            // 3, Lost 0.5 gives 10, clamped to 8, and Lost 0 still gives 1.
            float Lost = Mathf.Clamp01((_formHurt - health) / Mathf.Max(1f, VillainMax));
            int total = Mathf.Clamp(Mathf.RoundToInt(Lost * 20f), 1, 8);
            var gb = _cat != null ? _cat.Gore : _snake != null ? _snake.Body : _wolf != null ? _wolf.Gore : null;
            float shares = 0f;
            if (gb != null)
            {
                var pl = gb.plan;
                Vector3[] n = gb.Nodes;
                int cnt = pl.Count;
                // Node indices are checked against the plan before use. A mismatched plan skips
                // the weighting and falls through to the plain weights.
                if (n != null && n.Length >= cnt && pl.front >= 0 && pl.front < cnt
                    && pl.back >= 0 && pl.back < cnt)
                {
                    // The axis runs from the back node to the front node. The lateral direction
                    // runs from latL to latR when those nodes exist; otherwise it is up crossed
                    // with the axis.
                    Vector3 ax = n[pl.front] - n[pl.back];
                    Vector3 mid = (n[pl.front] + n[pl.back]) * 0.5f;
                    float len = Mathf.Max(0.001f, ax.magnitude);
                    ax /= len;
                    Vector3 lat = (pl.latL >= 0 && pl.latR >= 0 && pl.latL < cnt && pl.latR < cnt
                                   ? n[pl.latR] - n[pl.latL]
                                   : Vector3.Cross(Vector3.up, ax));
                    for (int i = 0; i < cnt; i++)
                    {
                        // A node's weight is its carved-away fraction times 6, plus 2 if it is
                        // gone or severed. An untouched node scores 0 and adds nothing.
                        float s = (1f - gb.CarvedLeft(i)) * 6f
                                  + (gb.PartGone(i) || gb.Severed(i) ? 2f : 0f);
                        if (s <= 1e-6f) continue;
                        Vector3 o = n[i] - mid;
                        int b;
                        // Buckets: 0 head and neck, 1 front half of the trunk, 2 rear trunk and
                        // tail, 3 and 4 front limbs (left and right), 5 and 6 rear limbs.
                        // ManWounds maps 3 and 4 to his arms and 5 and 6 to his legs.
                        switch (pl.Parts[i])
                        {
                            case SwingBodyPlan.Part.Neck:
                            case SwingBodyPlan.Part.Head:
                                b = 0; break;
                            case SwingBodyPlan.Part.Trunk:
                                // A trunk node counts as front (1) when its distance along the
                                // axis from the back node passes half the body length.
                                b = Vector3.Dot(n[i] - n[pl.back], ax) > 0.5f * len ? 1 : 2; break;
                            case SwingBodyPlan.Part.Tail:
                                // Tail damage counts toward the lower trunk at 30% weight.
                                b = 2; s *= 0.3f; break;
                            default:
                            {
                                // Left means the node lies on the latL side of the midpoint.
                                bool left = Vector3.Dot(o, lat) < 0f;
                                b = Vector3.Dot(o, ax) > 0f ? (left ? 3 : 4) : (left ? 5 : 6);
                                break;
                            }
                        }
                        _manW[b] += s; shares += s;
                    }
                }
            }
            // Without measurable damage, the preset ManPlain weights share out the wounds instead.
            if (shares <= 1e-5f)
                for (int i = 0; i < 7; i++) _manW[i] = ManPlain[i];
            // Each wound goes to the bucket with the highest weight divided by (1 + wounds already
            // given), so strongly hurt regions get more wounds without taking every one. Example:
            // weights 6 and 2 with three wounds gives scores 6, then 3 against 2, then 2 against
            // 2; ties keep the lower index, so all three go to bucket 1.
            for (int t = 0; t < total; t++)
            {
                int pick = 1; float best = -1f;
                for (int i = 0; i < 7; i++)
                {
                    float score = _manW[i] / (1f + _manCount[i]);
                    if (score > best) { best = score; pick = i; }
                }
                _manCount[pick]++;
            }
            _manWoundsDue = total;
            // The wounds appear on him only MostOfHim seconds later, through ManWounds.
            _manWoundsAt = Time.time + MostOfHim;
            Say("he keeps what the " + (_form ?? "form").ToLowerInvariant() + " took: " + total
                + " wound" + (total == 1 ? "" : "s") + " (" + Mathf.RoundToInt(Lost * 100f)
                + "% of him)");
        }

        /// <summary>
        /// Runs every hunting frame but acts only once per leave, after the delay, and only when he
        /// Takes damage and his rig is built. The pending count is cleared before the joints are
        /// read, so if too few joints come back, those wounds are dropped rather than retried.
        /// </summary>
        void ManWounds()
        {
            if (_manWoundsDue <= 0 || Time.time < _manWoundsAt || !Takes
                || _rig == null || !_rig.RigBuilt) return;
            _manWoundsDue = 0;
            Vector3[] nodes = _rig.ReadRagdollJointsSource();
            if (nodes == null || nodes.Length < 15) return;
            // Joint positions are divided by U, the same factor pos carries elsewhere, to bring
            // them into the units Wound expects.
            Vector3 ND(SwingRigRagdoll.K k)
            { return nodes[(int)k] / U; }
            float ry = facing * Mathf.Rad2Deg;
            int k2 = 0;
            for (int part = 0; part < 7; part++)
                for (int i = 0; i < _manCount[part]; i++)
                {
                    // Even and odd wounds in the same limb alternate between its upper and lower
                    // segment.
                    bool A = (i & 1) == 0;
                    Vector3 at;
                    switch (part)
                    {
                        case 0: at = ND(SwingRigRagdoll.K.Head); break;
                        // The upper-trunk wound sits 85% of the way from pelvis to chest; the
                        // lower-trunk wound sits at 35%.
                        case 1: at = Vector3.Lerp(ND(SwingRigRagdoll.K.Pelvis), ND(SwingRigRagdoll.K.Chest), .85f); break;
                        case 2: at = Vector3.Lerp(ND(SwingRigRagdoll.K.Pelvis), ND(SwingRigRagdoll.K.Chest), .35f); break;
                        case 3: at = A ? Vector3.Lerp(ND(SwingRigRagdoll.K.ShL), ND(SwingRigRagdoll.K.ElL), .5f) : Vector3.Lerp(ND(SwingRigRagdoll.K.ElL), ND(SwingRigRagdoll.K.HaL), .5f); break;
                        case 4: at = A ? Vector3.Lerp(ND(SwingRigRagdoll.K.ShR), ND(SwingRigRagdoll.K.ElR), .5f) : Vector3.Lerp(ND(SwingRigRagdoll.K.ElR), ND(SwingRigRagdoll.K.HaR), .5f); break;
                        case 5: at = A ? Vector3.Lerp(ND(SwingRigRagdoll.K.HipL), ND(SwingRigRagdoll.K.KnL), LeaveUp) : Vector3.Lerp(ND(SwingRigRagdoll.K.KnL), ND(SwingRigRagdoll.K.FtL), LeaveUp); break;
                        default: at = A ? Vector3.Lerp(ND(SwingRigRagdoll.K.HipR), ND(SwingRigRagdoll.K.KnR), LeaveUp) : Vector3.Lerp(ND(SwingRigRagdoll.K.KnR), ND(SwingRigRagdoll.K.FtR), LeaveUp); break;
                    }
                    // Spray directions start straight behind his facing and turn by 137.5° per
                    // wound. Wound 0 points at +180°, wound 1 at +317.5°, so successive wounds
                    // spread around him instead of stacking.
                    float yaw = ry + 180f + k2 * 137.5f;
                    Vector3 away = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                    // A small negative y tilts each direction slightly downward before it is
                    // normalised.
                    away.y = -0.15f;
                    Wound(at, away.normalized, 1f, false);
                    k2++;
                }
        }

        // ----- his size while he changes ----------------------------------------
        void Size(float size, bool real)
        {
            // A snake scales itself, down to a minimum of 0.05. Cat and wolf forms are scaled here
            // instead, by drawing a baked copy.
            if (_snake != null) { _snake.Size = Mathf.Max(0.05f, size); return; }
            // Reads as "neither cat nor wolf, or no skinned renderer".
            if (_cat == null && _wolf == null || _catSmr == null) return;
            _catSmr.forceRenderingOff = !real;
            // When real, the skinned renderer shows again and the baked copy is destroyed.
            // Otherwise the renderer is hidden and the current pose is drawn through a baked mesh.
            if (real) { if (_catBaked != null) { Destroy(_catBaked); _catBaked = null; } return; }
            // The baked mesh, material list and property block are created once and reused every
            // frame until the form turns real again.
            if (_catBaked == null)
            {
                _catBaked = new Mesh { name = "The rival's giant, changing" };
                _catBaked.MarkDynamic();
                _catMats = _catSmr.sharedMaterials;
                _catMpb = new MaterialPropertyBlock();
            }
            _catSmr.BakeMesh(_catBaked);
            _catSmr.GetPropertyBlock(_catMpb);
            Vector3 at = _cat != null ? _cat.Feet : _wolf.Feet;
            // Scales about the feet so he shrinks or grows in place: at size 0.5, a vertex 2 m
            // above the feet is drawn 1 m above them. The scale never drops below 0.02.
            Matrix4x4 m = Matrix4x4.TRS(at, Quaternion.identity, Vector3.one * Mathf.Max(0.02f, size))
                          * Matrix4x4.Translate(-at)
                          * _catSmr.transform.localToWorldMatrix;
            // Each material draws one submesh. Materials beyond the submesh count reuse the last
            // submesh.
            int subs = Mathf.Max(1, _catBaked.subMeshCount);
            for (int i = 0; i < _catMats.Length; i++)
                Graphics.DrawMesh(_catBaked, m, _catMats[i], _catSmr.gameObject.layer,
                                  null, Mathf.Min(i, subs - 1), _catMpb,
                                  UnityEngine.Rendering.ShadowCastingMode.On, true);
        }

        // Him, dressed, applied a slice per frame.
        void StartDressing()
        {
            // Needs the built rig. The look number is limited to 1 or 2 and also indexes
            // VillainNames from zero.
            if (_rig == null || !_rig.RigBuilt) return;
            int want = Mathf.Clamp(VillainMan, 1, 2);
            // ApplySlowly returns an enumerator that StepDressing advances a slice at a time. If
            // it throws here, nothing is pending and the dress state is left unchanged.
            try { _dressing = SwingCharacterSkin.ApplySlowly(_rig, SwingFinalVillain.LookOf((SwingFinalVillain.Who)want)); }
            catch (Exception e) { Debug.LogException(e); _dressing = null; return; }
            _dressingAs = want; _hiddenDress = true;
            Say("dressed as " + VillainNames[want - 1] + ", out of his sight");
        }

        /// <summary>
        /// Spends at most about 2.5 ms of each frame on the dressing. A slice ends early when the
        /// enumerator yields Waiting, and the rest continues next frame.
        /// </summary>
        void StepDressing()
        {
            if (_dressing == null) return;
            _dressClock.Restart();
            bool done = false;
            try
            {
                while (_dressClock.Elapsed.TotalMilliseconds < 2.5)
                {
                    if (!_dressing.MoveNext()) { done = true; break; }
                    if (_dressing.Current == SwingCharacterSkin.Waiting) break;
                }
            }
            catch (Exception e)
            {
                // On failure, the same look is applied in one call. The dressing then counts as
                // done whether or not that call succeeds.
                Debug.LogException(e);
                try { SwingCharacterSkin.Apply(_rig, SwingFinalVillain.LookOf((SwingFinalVillain.Who)_dressingAs)); }
                catch (Exception e2) { Debug.LogException(e2); }
                done = true;
            }
            if (!done) return;
            // Only a finished dressing records the look worn and clears the hidden flag.
            _dressing = null;
            _dressedAs = _dressingAs;
            _hiddenDress = false;
        }

        // ----- last, after every move: the scale, the palms ---------------------
        void LateUpdate()
        {
            if (_root == null || _rig == null) return;
            // Dressing and the flare fade advance before any of the checks below, so they keep
            // going while he is aside, away or down.
            StepDressing();
            StepFade();
            float vk = Mathf.Clamp(SwingFinalVillain.Size, 0.8f, 1.5f);
            // While _swellK is positive, he grows by up to LeaveUp times his size. Otherwise
            // _unswell shrinks it back and decays from 1 to 0 in 0.26 s of unscaled time.
            float swell = _swellK > 0f ? 1f + LeaveUp * Smooth01(_swellK)
                          : _unswell > 0f ? 1f + LeaveUp * Smooth01(_unswell) : 1f;
            if (_unswell > 0f)
                _unswell = Mathf.Max(0f, _unswell - Time.unscaledDeltaTime / 0.26f);
            Vector3 want = Vector3.one * vk * swell;
            // The scale is written only when it actually changes.
            if ((_rig.transform.localScale - want).sqrMagnitude > 1e-8f)
                _rig.transform.localScale = want;

            // Change steps run only outside a giant form and only while he is upright and not
            // defeated.
            if (_act == Act.Change && _giant == Giant.None && mode != "ragdoll"
                && mode != "getup" && !Defeated) ChangeStep(Time.deltaTime);
            // Runs before the fielded check, so a request can bring him back when he is away or
            // not fielded.
            Summon();
            // The defeat notice fires once, guarded by _beatenSaid.
            if (Defeated && !_beatenSaid)
            {
                _beatenSaid = true;
                VillainAway("beaten", false);
                SwingToast.Big("THE FINAL VILLAIN", VillainName + " · DOWN",
                    SwingUI.VillainC, 3.0f, "rival");
                Say(VillainName + " beaten");
            }
            // Off the field the guide lines are hidden and nothing else is drawn or posed.
            if (!Fielded || _asideWhy != null || _away || _devouredT > 0f)
            {
                SwingLines(false);
                return;
            }

            Hud();
            TowerLate();

            // While he is down or a replay or cutscene is playing, the pose, palms and delayed
            // wounds wait. Pending wounds keep until he hunts again.
            bool hunting = _root.gameObject.activeInHierarchy
                && !Down && !SwingReplay.Replaying && !SwingCutscene.Playing;
            if (!hunting) { SwingLines(false); return; }

            Pose();
            Palms();
            ManWounds();
            SwingLines(true);
        }

        /// <summary>
        /// Smoothstep: 0.25 maps to 0.15625, 0.5 to 0.5, and input is clamped to 0 to 1.
        /// </summary>
        static float Smooth01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // ================================================================
        //  SUMMON — on request, he arrives near the player: down out of the
        //  sky or up through the street, out of the camera's sight.
        // ================================================================

        void Summon()
        {
            // Rival off, a story game or an aside reason cancel the request with a toast. The
            // other blocks below keep the request alive, so it is tried again each frame.
            if (!_summonAsked) return;
            if (!rivalEnabled)
            {
                _summonAsked = false;
                SwingToast.Say("THE RIVAL IS OFF (WORLD · ENEMIES)", SwingUI.VillainC, 3f);
                return;
            }
            if (SwingSaveGame.InStory)
            {
                _summonAsked = false;
                SwingToast.Say("NOT IN A STORY GAME", SwingUI.VillainC, 3f);
                return;
            }
            if (_asideWhy != null)
            {
                _summonAsked = false;
                SwingToast.Say("NOT NOW: " + _asideWhy.ToUpperInvariant(), SwingUI.VillainC, 3f);
                return;
            }
            if (_devouredT > 0f || _away || _playerT == null) return;
            // When defeated, a summon removes him instead, once the point 8 m above him is out of
            // view.
            if (Defeated)
            {
                if (_devouredT > 0f || !SwingBystanders.HiddenFromView(
                        pos + Vector3.up * 8f)) return;
                Devoured(); _devouredT = 0.3f;
                return;
            }
            // A giant form is ended first. The request stays set, so he comes on a later frame.
            if (_giant != Giant.None) { GiantGone(false); return; }
            // If he is already on screen within 70 m of Him, the request is met. If he is visible
            // but farther away, it waits until he is out of sight.
            if (_root.gameObject.activeInHierarchy
                && SwingJobUnseen.Seen(Feet) && Flat(Him - Feet) < 70f)
            {
                _summonAsked = false; SwingToast.Say("HE'S HERE", SwingUI.VillainC, 2f);
                return;
            }
            if (_root.gameObject.activeInHierarchy
                && SwingJobUnseen.Seen(Feet)) return;   // in sight — keep asking
            Camera cam = Camera.main;
            // Spawn directions face away from the camera's flattened view; a vertical or missing
            // camera uses world back.
            Vector3 fromHer = cam != null ? (-cam.transform.forward) : Vector3.back;
            fromHer.y = 0f;
            fromHer = fromHer.sqrMagnitude > 0.01f ? fromHer.normalized : Vector3.back;
            bool flyDown = MayFly && UnityEngine.Random.value < 0.55f;
            // Sixteen random tries: within 75° of that direction, 24 to 40 m from Him, on land,
            // not blocked for walking and not indoors. If every try fails, the request stays and
            // tries again next frame.
            for (int attempt = 0; attempt < 16; attempt++)
            {
                Vector3 dir = Quaternion.Euler(0f,
                    UnityEngine.Random.Range(-75f, 75f), 0f) * fromHer;
                Vector3 spot = Him + dir * UnityEngine.Random.Range(24f, 40f);
                if (!SwingOcean.IsLand(spot.x * U, spot.z * U)) continue;
                spot.y = Ground(spot, Him.y + 3f);
                if (SwingCityBoxes.BlocksWalker(spot.x * U, spot.z * U, spot.y * U, 3f)) continue;
                if (SwingApexZones.Of(spot, false) == SwingApexZones.Zone.Indoors) continue;
                if (flyDown)
                {
                    // The dive starts 55 m above the spot, and only if a body-sized box there is
                    // unseen.
                    Vector3 sky = spot + Vector3.up * 55f;
                    if (SwingJobUnseen.Seen(new Bounds(
                            sky + Vector3.up, new Vector3(1.2f, 2.2f, 1.2f)), null)) continue;
                    pos = sky * U; vel = Vector3.zero;
                    _mp = sky; _mv = Vector3.zero;
                    _flyTo = spot; _move = Move.Dive; _entering = true;
                    Say("SUMMON NOW: down out of the sky "
                        + Mathf.RoundToInt(Flat(spot - Him)) + " m off him");
                }
                else
                {
                    if (SwingJobUnseen.Seen(spot)) continue;
                    // The street entry starts 2.2 m under an unseen spot and leaps 0.6 s, with
                    // apex 3.2, to a landing 2 m from the spot toward Him.
                    Vector3 under = spot + Vector3.down * 2.2f;
                    pos = under * U; vel = Vector3.zero;
                    _lFrom = under; _lTo = spot + (Him - spot).normalized * 2f;
                    _lTo.y = Ground(_lTo, spot.y + 1f);
                    _lT = 0f; _lFor = 0.6f; _lApex = 3.2f;
                    _lSlam = true;
                    _mp = under; _move = Move.Leap; _entering = true;
                    if (MaySlam) SwingApexBeasts.Burst(spot, Vector3.up, true, 4);
                    SwingSfx.Scene("street_burst", spot, 1.2f, 24f, 22000f);
                    Say("SUMMON NOW: up through the street "
                        + Mathf.RoundToInt(Flat(spot - Him)) + " m off him");
                }
                // Both entries end here: combat timers reset, he enters, and the request is
                // cleared.
                mode = "approach";
                hitT = 0f; punchT = 0f; staggerT = 0f;
                _ = _hiddenDress;
                _act = Act.Enter; _actT = 0f; _step = 0;
                _summonAsked = false; _lastEngaged = -99f; _engagedSince = -1f; return;
            }
        }

        // ================================================================
        //  HUD — rival bar and state line.
        // ================================================================

        void Hud()
        {
            // The entering flag ends once the entry move finishes, even when the HUD is not drawn.
            if (_entering && _move == Move.None) _entering = false;
            // Nothing shows until he has engaged the player at least once.
            if (_engagedSince < 0f || !SwingHud.Play) return;

            float Pct = Mathf.Clamp01(health / VillainMax);
            SwingHud.Status("rival", VillainName,
                Defeated ? "DOWN" : Mathf.RoundToInt(Pct * 100f) + "%",
                Pct, SwingUI.VillainC, 6);
            // The label shows the giant form first, then any move, then the current act.
            string state = _giant != Giant.None ? "GIANT " + (_form ?? "CAT")
                : _move != Move.None ? _move.ToString().ToUpperInvariant()
                : _act.ToString().ToUpperInvariant();
            _doing = "RIVAL · " + state + (Bursting ? " (ALL FOURS)" : "")
                + " · PHASE " + _phase + " · " + health.ToString("0.0") + "/" + VillainMax.ToString("0");
            if (Application.isEditor) SwingHud.Tag("rivaldev", _doing, SwingUI.VillainC);
        }


        // ================================================================
        //  POSE — his moves read through the rig's bones.
        // ================================================================

        void Pose()
        {
            // Bone rotations are added to the bones' current rotations, and cases are checked in
            // order: flight, climb, all fours, pouring.
            var r = _rig;
            Transform root = r.transform;
            Vector3 right = root.right;
            float t = Time.time;

            if (_move == Move.Fly || _move == Move.Dive)
            {
                float sp = Flat(_mv);
                // Diving leans a fixed 70°; flying leans 4.5° per unit of flat speed, up to 62°,
                // so 10 gives 45°. The pivot sits one scaled unit above the root.
                float lean = _move == Move.Dive ? 70f
                    : Mathf.Clamp(sp * 4.5f, 0f, 62f);
                if (lean > 0.5f)
                    root.RotateAround(root.position + Vector3.up * (1f * root.localScale.y),
                                      right, lean);
                // Arms streamed back.
                Arm(r.BoneShoulderL, right, _act == Act.Spray ? -80f : 22f);
                Arm(r.BoneShoulderR, right, _act == Act.Spray ? -80f : 22f);
            }
            else if (_move == Move.Climb)
            {
                // The climb itself: one hand over the other on the lip.
                float cl = Mathf.Sin(t * 9f) * 22f;
                Arm(r.BoneShoulderL, right, -150f + cl);
                Arm(r.BoneShoulderR, right, -150f - cl);
            }
            else if (Bursting)
            {
                // ALL FOURS: torso banked forward, shoulders swinging in
                // opposite phase with the walk.
                if (r.BoneLumbar != null) r.BoneLumbar.RotateAround(r.BoneLumbar.position, right, KeepOff);
                if (r.BoneUpperBody != null) r.BoneUpperBody.RotateAround(r.BoneUpperBody.position, right, 24f);
                // The shoulders swing 26° in opposite phase around -85°, at the walk rate.
                float sw = Mathf.Sin(t * WalkOffSpeed) * 26f;
                Arm(r.BoneShoulderL, right, -85f + sw);
                Arm(r.BoneShoulderR, right, -85f - sw);
            }
            else if (_act == Act.Spray && _step >= 0)
            {
                // Two-handed downward pour.
                Arm(r.BoneShoulderL, right, -82f);
                Arm(r.BoneShoulderR, right, -82f);
            }
        }

        /// <summary>
        /// A missing bone is skipped.
        /// </summary>
        static void Arm(Transform shoulder, Vector3 right, float deg)
        {
            if (shoulder != null) shoulder.RotateAround(shoulder.position, right, deg);
        }

        // His palms: one colour, breathing dimly, brighter while he pours.
        void Palms()
        {
            Camera cam = Camera.main;
            if (cam == null || _rig == null) return;
            // The billboard quad, a 64×64 radial glow and its material are built on first use.
            // Flare also depends on them.
            if (_palmMat == null)
            {
                _palmQuad = SwingPrimitives.Of(PrimitiveType.Quad);
                var radial = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                    { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
                var px = new Color32[64 * 64];
                for (int py = 0; py < 64; py++)
                    for (int px2 = 0; px2 < 64; px2++)
                    {
                        float dx = ((px2 + 0.5f) / 64f) * 2f - 1f, dy = ((py + 0.5f) / 64f) * 2f - 1f;
                        // Alpha falls from the centre outward, shaped as f² × (0.35 + 0.65 f):
                        // about 255 at the centre, about 43 at half radius, and 0 at the edge and
                        // corners.
                        float f = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        f = f * f * (0.35f + 0.65f * f);
                        byte a = (byte)(255f * f);
                        px[py * 64 + px2] = new Color32(a, a, a, a);
                    }
                // The second argument of Apply frees the CPU copy once uploaded, so the pixels are
                // not readable afterwards.
                radial.SetPixels32(px); radial.Apply(false, true);
                _palmMat = SwingLairKit.Add("APEX palm (rival)", Apex, radial);
                _palmMpb = new MaterialPropertyBlock();
            }
            // Glow target: 1 while pouring, 0.75 while flaring, otherwise 0. It is approached at 4
            // per second, so a full rise takes 0.25 s.
            float want = _pour > 0f ? 1f : _glowFlare ? 0.75f : 0f;
            _pourK = Mathf.MoveTowards(_pourK, want, Time.deltaTime * 4f);
            // Pour and flare flags are cleared unless the act is spray, slam, change or fly.
            if (_act != Act.Spray && _act != Act.Slam && _act != Act.Change
                && _act != Act.Fly) { _glowFlare = false; _pour = 0f; }

            float vk = Mathf.Clamp(SwingFinalVillain.Size, 0.8f, 1.5f);
            float t = Time.time;
            // Each hand breathes between 0.56 and 1.0. The right hand is offset by 1.9 rad so the
            // two hands do not pulse together.
            Palm(cam, _rig.BoneElbowL, _rig.BoneWristL, 0.78f + 0.22f * Mathf.Sin(t * 1.85f), vk);
            Palm(cam, _rig.BoneElbowR, _rig.BoneWristR, 0.78f + 0.22f * Mathf.Sin(t * 1.85f + 1.9f), vk);
        }

        void Palm(Camera cam, Transform elbow, Transform wrist, float breath, float s)
        {
            if (elbow == null || wrist == null) return;
            Vector3 from = wrist.position - elbow.position;
            // The glow sits 0.075 scaled units past the wrist, along the elbow-to-wrist line.
            Vector3 at = wrist.position + (from.sqrMagnitude > 1e-6f ? from.normalized : Vector3.down)
                         * (0.075f * s);
            // One colour, brighter when the light is leaving the hand.
            float lift = breath * (0.55f + 1.1f * _pourK);
            _palmMpb.SetColor("_Color", new Color(Apex.r * lift, Apex.g * lift, Apex.b * lift, 1f));
            // Drawn only for that camera, facing it, with no shadows.
            Graphics.DrawMesh(_palmQuad,
                Matrix4x4.TRS(at, cam.transform.rotation,
                              Vector3.one * (MostOfHim * s * (1f + 0.5f * _pourK))),
                _palmMat, 0, cam, 0, _palmMpb, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        static void TakenFlare(Vector3 at, float k, float size) { Flare(at, k, size); }

        // The flash of his change: a point light plus a bright quad facing the camera.
        static void Flare(Vector3 at, float k, float size)
        {
            // The one light is created on first use and kept across scene loads.
            if (_flareLight == null)
            {
                var go = new GameObject("~Rival's change · flash");
                DontDestroyOnLoad(go);
                _flareLight = go.AddComponent<Light>();
                _flareLight.type = LightType.Point;
                _flareLight.color = Apex;
                _flareLight.shadows = LightShadows.None;
                _flareLight.enabled = false;
            }
            // Strengths of 0.02 or less turn the light off and skip the quad.
            _flareLight.enabled = k > 0.02f;
            if (!_flareLight.enabled) return;
            _flareLight.transform.position = at;
            // Range is three times the size, never below 6; intensity is 6 at full strength.
            _flareLight.range = Mathf.Max(6f, size * 3f);
            _flareLight.intensity = 6f * k;
            SwingReplay.NoteLight(_flareLight);
            Camera cam = Camera.main;
            // The quad needs the material Palms builds; until Palms has run, only the light shows.
            if (cam == null || _palmMat == null) return;
            _palmMpb.SetColor("_Color", new Color(Apex.r * 1.6f * k, Apex.g * 1.6f * k, Apex.b * 1.6f * k, 1f));
            // The quad is at least 2 units, times 0.6 to 1.2 as strength rises.
            Graphics.DrawMesh(_palmQuad,
                Matrix4x4.TRS(at, cam.transform.rotation,
                              Vector3.one * Mathf.Max(2f, size) * (0.6f + 0.6f * k)),
                _palmMat, 0, cam, 0, _palmMpb, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        public bool Defeated { get; private set; }    // slain

        /// <summary>
        /// While the ragdoll is live, or during getup with a built rig, the chest comes from
        /// ragdoll node 1. Otherwise it is pos raised by the torso height.
        /// </summary>
        public Vector3 ChestPos
        {
            get
            {
                Vector3 body = new Vector3(pos.x, pos.y + RigTorsoY, pos.z);
                if (_ragLive) return _rag.N[1].pos;
                if (mode == "getup" && _rig != null && _rig.RigBuilt)
                    return _rag.N[1].pos;
                return body;
            }
        }
        public bool Down => mode == "ragdoll" || mode == "getup";
        public SwingRigRagdoll Rag => _rag;

        void Start()
        {
            // Player transform and components stay null if no motor exists, and Summon then waits.
            var motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor) { _playerT = motor.transform; _playerRb = motor.GetComponent<Rigidbody>(); _playerCombat = motor.GetComponent<SwingPlayerCombatState>(); _playerAttack = motor.GetComponent<SwingCombat>(); }
            // He starts 120 along x from the arena centre. Ground height is searched from SwingFar
            // above.
            pos = new Vector3(SwingOpponentDirector.ArenaX + 120f, 0f, SwingOpponentDirector.ArenaZ);
            pos.y = SwingCityBoxes.GroundHeightAt(pos.x, pos.z, pos.y + SwingFar);
            Build();
            health = VillainMax;
        }

        /// <summary>
        /// The rig lives on a child object with its own component disabled, and gets a blue skin
        /// with parts cleared.
        /// </summary>
        void Build()
        {
            _root = new GameObject("RivalMesh").transform;
            _root.SetParent(transform, false);
            _rig = _root.gameObject.AddComponent<SwingProceduralRig>();
            if (!_rig.RigBuilt) _rig.BuildRig();
            _rig.enabled = false;
            var skin = SwingCharacterSkin.Default();
            skin.outfitPreset = 48;
            skin.skinColor = BlueSkin;
            skin.clothingColor = "";
            skin.parts.Clear();
            // The return skips the fallback materials when the skin applies cleanly.
            try { SwingCharacterSkin.Apply(_rig, skin); return; }
            catch (Exception e) { Debug.LogException(e); }

            // The skin failed: plain materials instead.
            Material bodyMat = Mat("RivalBody", 0x0D1A8C, 0.35f, 0.3f, 0x1A00C8, 0.85f);
            Material limbMat = Mat("RivalLimb", 0x14239E, LeaveUp, 0.2f, 0x1400A0, 0.6f);
            var bodies = new List<Renderer>(32);
            var limbs = new List<Renderer>(32);
            var others = new List<Renderer>(4);
            _rig.CollectSkin(bodies, limbs, others);
            foreach (Renderer r in bodies) r.sharedMaterial = bodyMat;
            foreach (Renderer r in limbs) r.sharedMaterial = limbMat;
            foreach (Renderer r in others) r.sharedMaterial = bodyMat;
        }
    }
}
