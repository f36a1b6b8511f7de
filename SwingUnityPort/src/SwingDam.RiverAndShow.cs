namespace Swing.UnityPort {
    public sealed partial class SwingDam : UnityEngine.MonoBehaviour {
        // ---------- sea river (show) ----------
        private static void RiverBegin(int via) {
            int n = _riverN;
            // The catch-up set counts as snapped only after a reveal: 8 s since it or him past s
            // 74.
            bool recvSnap = SeaRevealAge >= 0f && (SeaRevealAge >= 8f || SeaHimS >= 74f);
            float noise;
            float hubMax = 0f;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            for (int k = 0; k < n; k++)
                if (_rvAt[k] == 0) { minZ = UnityEngine.Mathf.Min(minZ, _rvPos[k].x); maxZ = UnityEngine.Mathf.Max(maxZ, _rvPos[k].x); }
            switch (via) {
                case 1: noise = 1.1f; _rvOwn = ShaftIn; break;
                case 3: noise = 0.8f; _rvOwn = 2.6f; break;
                case 4: noise = 0.5f; _rvOwn = 10f / 3f; break;
                case 5: case 6: noise = 1.5f; _rvOwn = 4f; break;
                default: noise = 0.8f; _rvOwn = 2.6f; break;
            }
            int count = 0;
            for (int k = 0; k < n; k++) {
                bool include = via == 1 ? _rvAt[k] == 0
                            : via == 2 ? _rvAt[k] == 1
                            : via == 3 || via == 4 ? _rvAt[k] == 2
                            : _rvAt[k] == 3 && (!_schAway || recvSnap && _rvKeep[k]);
                if (!include) continue;
                count++;
                _rvVia[k] = (byte)via;
                _rvFromP[k] = _rvPos[k];
                _rvFlee[k] = 0f;
                if (via == 1) {
                    // where it stands on the arch; the start is spread across
                    // the row, with a little noise
                    float fwdZ = SHV1 - _rvPos[k].z;
                    RiverArchInv(PierU - _rvPos[k].x, _rvPos[k].y + 18.281656f, 3.5f, 4.8f, out float phi, out float rd);
                    _rvFrom[k] = new UnityEngine.Vector3(fwdZ, phi, rd);
                    // Fish further along the row start later: the first leaves at 0, the last at
                    // FinSink plus its noise, capped at one.
                    float turn = maxZ > minZ ? (_rvPos[k].x - minZ) / (maxZ - minZ) : 0f;
                    _rvGo[k] = noise * UnityEngine.Mathf.Clamp01(FinSink * turn + 0.3f * _rvRand[k]);
                } else {
                    if (via == 3 || via == 4) _rvFrom[k] = RiverSleeveCoords(k);
                    _rvGo[k] = noise * _rvRand[k];
                }
                if (via == 2)
                    hubMax = UnityEngine.Mathf.Max(hubMax,
                        (_rvHub[k] - _rvPos[k]).magnitude
                        + UnityEngine.Mathf.Abs(RiverSleeveCoords(k).x - RvHubS));
            }
            // Hub journeys last by their longest path: 6 units per second, e.g. a 24-unit path
            // gives 4 s, kept between 2.6 and 7 s.
            if (via == 2) _rvOwn = UnityEngine.Mathf.Clamp(hubMax / 6f, 2.6f, 7f);
            _rvMove = via;
            _rvMoveT = 0f;
            // Total time is the largest start delay plus the travel time, so the last-starting
            // fish still arrives.
            _rvDur = noise + _rvOwn;
            _rvDry = 0;
            for (int k = 0; k < n; k++)
                if (_rvVia[k] == via) _rvRes[k] = _rvPos[k] - RiverPath(via, k, 0f);
            UnityEngine.Debug.Log($"[SWING] dam · sea river · {RvMoveName[via]} ({count} fish, {_rvDur:0.0} s), he is at s {SeaHimS:0.0}");
        }

        // world position of fish i under journey via at movement fraction g
        private static UnityEngine.Vector3 RiverPath(int via, int i, float g) {
            switch (via) {
                case 1: {
                    // from the arch into the walk on the glass: the depth
                    // eases in early and is capped by the lift's own ease
                    UnityEngine.Vector3 A = _rvFrom[i];
                    UnityEngine.Vector3 R = RiverWalkCoords(i);
                    float lift = UnityEngine.Mathf.Lerp(A.y, R.y, g);
                    // Depth reaches its target by g 0.59, then a smoothstep eases it so the fish
                    // do not snap inward.
                    float tr = UnityEngine.Mathf.Clamp01(g * 1.7f);
                    tr = tr * tr * (3f - 2f * tr);
                    // The cap ties depth to the lift so fish near the arch's low angles cannot
                    // sink deep into the glass.
                    float dV = UnityEngine.Mathf.Min(UnityEngine.Mathf.Lerp(A.z, R.z, tr), 2.6f + 6f * SchEase(2.0734513f, 2.7017698f, lift));
                    UnityEngine.Vector3 pC2;
                    return GlassAt(UnityEngine.Mathf.Lerp(A.x, R.x, g), lift, dV, out pC2, out pC2);
                }

                case 2: {
                    // dash into the hub, then over the crest into the sleeve
                    if (g < ShaftT) return UnityEngine.Vector3.Lerp(_rvFromP[i], _rvHub[i], g / ShaftT);
                    UnityEngine.Vector3 R = RiverSleeveCoords(i);
                    UnityEngine.Vector3 p = RiverCrest(i, (g - ShaftT) / 0.6f, R.x, R.y, R.z);
                    return p;
                }

                case 3: {
                    // back out of the sleeve over the crest to the hub, then
                    // on into the walk
                    UnityEngine.Vector3 A = _rvFrom[i];
                    // The crest is run backwards over the first 60 percent, so u goes 1 to 0.
                    if (g < 0.6f) return RiverCrest(i, 1f - g / 0.6f, A.x, A.y, A.z);
                    return UnityEngine.Vector3.Lerp(_rvHub[i], RiverWalkPoint(i, out UnityEngine.Vector3 inW, out UnityEngine.Vector3 outW), (g - 0.6f) / ShaftT);
                }

                case 4: {
                    // out of the sleeve along the tube to the exit, then into
                    // its place in the turning ball
                    UnityEngine.Vector3 A = _rvFrom[i];
                    UnityEngine.Vector3 E = _rvExit[i];
                    if (g < 0.6f) {
                        float u = g / 0.6f;
                        return RiverTubeAt(UnityEngine.Mathf.Lerp(A.x, E.x, u), UnityEngine.Mathf.Lerp(A.y, E.y, u), UnityEngine.Mathf.Lerp(A.z, E.z, u));
                    }
                    float mc = UnityEngine.Mathf.Cos(_rvMill), ms = UnityEngine.Mathf.Sin(_rvMill);
                    return UnityEngine.Vector3.Lerp(_rvExitP[i], RiverBallAt(RvParkC, _rvPark[i], mc, ms, i, SeaT), (g - 0.6f) / ShaftT);
                }

                case 5: {
                    // from the ball to the exit, then along the tube back
                    // into the sleeve
                    if (g < ShaftT) return UnityEngine.Vector3.Lerp(_rvFromP[i], _rvExitP[i], g / ShaftT);
                    UnityEngine.Vector3 Eb = _rvExit[i];
                    UnityEngine.Vector3 R = RiverSleeveCoords(i);
                    float u = (g - ShaftT) / 0.6f;
                    return RiverTubeAt(UnityEngine.Mathf.Lerp(Eb.x, R.x, u), UnityEngine.Mathf.Lerp(Eb.y, R.y, u), UnityEngine.Mathf.Lerp(Eb.z, R.z, u));
                }

                default:
                    // into the hub, then the walk
                    if (g < 0.5f) return UnityEngine.Vector3.Lerp(_rvFromP[i], _rvHub[i], g / 0.5f);
                    return UnityEngine.Vector3.Lerp(_rvHub[i], RiverWalkPoint(i, out _, out _), (g - 0.5f) / 0.5f);
            }
        }

        // from the hub over the crest to (s, phi, d) on the tube: the run
        // along the tube arrives first, the turn round it follows in the
        // second half
        private static UnityEngine.Vector3 RiverCrest(int i, float u, float s, float phi, float d) {
            float a = UnityEngine.Mathf.Clamp01(u / LightBeamEnd);
            // The turn round the tube waits for u 0.5 and then smoothsteps, so the run along it
            // leads.
            float ps = UnityEngine.Mathf.Clamp01((u - 0.5f) / 0.5f);
            ps = ps * ps * (3f - 2f * ps);
            return RiverTubeAt(UnityEngine.Mathf.Lerp(RvHubS, s, a),
                               UnityEngine.Mathf.Lerp(_rvHubPhi[i], phi, ps),
                               UnityEngine.Mathf.Lerp(_rvHubD[i], d, ps));
        }

        // the walk's coordinates on the glass (s, phi, depth): a slow loop
        // along and around, each fish lagging its own way, with a little drift
        private static UnityEngine.Vector3 RiverWalkCoords(int i) {
            float u = _rvTau - _rvLag[i];
            float r = _river.phase[i];
            float s = UnityEngine.Mathf.Clamp(_rvS + 4f * UnityEngine.Mathf.Cos(u) + 0.3f * UnityEngine.Mathf.Sin(SeaT * FinSink + r), 1.2f, 39.5f);
            float p = RvWalkPhi + RvWalkSweep * UnityEngine.Mathf.Sin(u) + _rvOPhi[i] * 0.025f * UnityEngine.Mathf.PI;
            float dW = 1.3f + 1.1f * _rvOD[i] + 0.1f * UnityEngine.Mathf.Sin(SeaT * 0.9f + r * 3f);
            return new UnityEngine.Vector3(s, p, dW);
        }
        private static UnityEngine.Vector3 RiverWalkPoint(int i, out UnityEngine.Vector3 fwd, out UnityEngine.Vector3 outw) {
            UnityEngine.Vector3 c = RiverWalkCoords(i);
            return GlassAt(c.x, c.y, c.z, out fwd, out outw);
        }

        // the same loop inside the sleeve: riding its own cylinder, the
        // angle kept within the half round
        private static UnityEngine.Vector3 RiverSleeveCoords(int i) {
            float u = _rvTau2 - _rvLag[i];
            float r = _river.phase[i];
            float s = UnityEngine.Mathf.Clamp(_rvS2 + _rvHalf * UnityEngine.Mathf.Cos(u) + 0.3f * UnityEngine.Mathf.Sin(SeaT * FinSink + r), 44.699997f, 79.7f);
            float p = UnityEngine.Mathf.PI * 0.5f + UnityEngine.Mathf.PI * 0.5f * UnityEngine.Mathf.Sin(u) + _rvOPhi[i] * 0.05f * UnityEngine.Mathf.PI;
            // The angle is held to the half round with 0.05 rad slack on either side so offsets
            // cannot wrap under the floor.
            if (p < -0.05f) p = -0.05f;
            if (p > UnityEngine.Mathf.PI + 0.05f) p = UnityEngine.Mathf.PI + 0.05f;
            float dW = 0.75f + 1.05f * _rvOD[i] + 0.08f * UnityEngine.Mathf.Sin(SeaT * 0.9f + r * 3f);
            return new UnityEngine.Vector3(s, p, dW);
        }

        // a parked fish in the turning ball: its local offset o turned by
        // (mc, ms) about the centre c, with a gentle bob
        private static UnityEngine.Vector3 RiverBallAt(UnityEngine.Vector3 c, UnityEngine.Vector3 o, float mc, float ms, int i, float t) {
            return c + new UnityEngine.Vector3(o.x * mc + o.z * ms, o.y + 0.12f * UnityEngine.Mathf.Sin(t * 0.8f + _river.phase[i]), o.z * mc - o.x * ms);
        }

        // a world point on the elliptic tube: (s, phi) with d the inset along
        // the wall's normal; past the fall the glass takes over
        private static UnityEngine.Vector3 RiverTubeAt(float s, float phi, float d) {
            // Beyond s 42.2 points come from the glass instead of the tube.
            if (s >= 42.199997f) {
                UnityEngine.Vector3 fwd, outw;
                return GlassAt(s, phi, d, out fwd, out outw);
            }
            float c1 = UnityEngine.Mathf.Cos(phi), s1 = UnityEngine.Mathf.Sin(phi);
            float bowW = 1.3f, bowH = 2.65f;
            // The normal of an ellipse scales each axis by the inverse of its radius, so onw
            // points out of the wall.
            UnityEngine.Vector3 onw = UnityEngine.Vector3.left * (c1 / bowW) + UnityEngine.Vector3.up * (s1 / bowH);
            UnityEngine.Vector3 n = onw.normalized;
            return new UnityEngine.Vector3(PierU, SHFloor, SHV1 - s)
                + UnityEngine.Vector3.up * (0.25f + bowH * s1)
                + UnityEngine.Vector3.left * (bowW * c1)
                + n * d;
        }

        // inverse of the arc at a box section's pivot
        private static void RiverArchInv(float ax, float ky, float a, float b, out float phi, out float d) {
            float l = 0f, r = UnityEngine.Mathf.PI;
            // Ternary search over 0 to pi for the closest arc angle; it assumes one minimum, and
            // more sections mean a finer answer.
            for (int q = 0; q < GiantSections; q++) {
                float m1 = l + (r - l) / 3f, m2 = r - (r - l) / 3f;
                float d1 = ax - a * UnityEngine.Mathf.Cos(m1), e1 = ky - b * UnityEngine.Mathf.Sin(m1);
                float d2 = ax - a * UnityEngine.Mathf.Cos(m2), e2 = ky - b * UnityEngine.Mathf.Sin(m2);
                if (d1 * d1 + e1 * e1 < d2 * d2 + e2 * e2) r = m2; else l = m1;
            }
            phi = (l + r) * 0.5f;
            float dx = ax - a * UnityEngine.Mathf.Cos(phi), dy = ky - b * UnityEngine.Mathf.Sin(phi);
            d = UnityEngine.Mathf.Sqrt(dx * dx + dy * dy);
        }

        // ---------- the show: clear, print (SeaShow.gd) ----------
        // A/B/C latch when the rule holds and fire on the cue's next beat,
        // so the print lands on the cue's accent:
        //   A: back in the walk, within 12 deg of his gaze
        //   B: after the cue's turn (s 70), within RecvV of his gaze
        //   C: after 8 s of hush with him standing still, within RecvV
        // D once he is past the far sleeve whether or not he looks; E after
        // 20 s of hush; K by F5, on the next beat
        private static void ShowClear() {
            _firstLightDone = false;
            _showFreeNext = -1f;
            _showHush = 0;
            _showAgain = false;
            _showShown = false;
            _showStruck = false;
            _showRule = '\0';
            _showLatchT = 0f;
            _showStruckT = 0f;
            _showPrint = 0;
            _showPeak = 1f;
            _showFrames = 0;
            _showPulseT = 0f;
            _showPrintT = 0f;
            _showAfterT = 0f;
            _showFiredBy = '\0';
            _showHold = false;
            _showHoldFlash = 0f;
            _giantDoubtOn = false;
            _giantSwimT = 0f;
            _giantT = 0f;
        }

        // one bolt for free, before the story's: while the road is still
        // coming round he glimpses the water, so the attended reveals that
        // follow read as a second look. It yields to a line, a hit, a run,
        // or a road already past its window
        private static void ShowFirstLight() {
            if (_firstLightDone) return;
            // a free bolt that beat the story to it has taken the glimpse
            // already
            if (SeaFlashAge == 0f && SeaZone == 1 && SeaHimS >= 12f) {
                _firstLightDone = true;
                if (SeaStory) UnityEngine.Debug.Log($"[SWING] dam · sea show · first light not called: a bolt lit the water at his s {SeaHimS:0.0}");
                return;
            }
            if (SeaHimS >= FirstLightTo || SeaZone == 2) {
                _firstLightDone = true;
                if (SeaStory) UnityEngine.Debug.Log($"[SWING] dam · sea show · first light skipped: he is past s {FirstLightTo:0} (a run, a line or the hit was in the way)");
                return;
            }
            if (!SeaStory || SeaZone != 1 || SeaHimS < 24f) return;
            // Held off while he runs at 4 or more, a line plays, or a hit is within 4 s or near.
            if (SeaLineBusy || UnityEngine.Mathf.Abs(SeaHimSpeed) >= 4f || ShowHitNear()) return;
            // A failed strike leaves the flag unset so the bolt is tried again next frame.
            if (!SeaStrike(0.55f, false)) return;
            _firstLightDone = true;
            UnityEngine.Debug.Log($"[SWING] dam · sea show · first light at his s {SeaHimS:0.0}");
        }

        private static bool ShowHitNear() {
            if (SeaThudAge < 4f) return true;
            for (int k = 0; k < 6; k++) {
                UnityEngine.Vector3 p = _sharkAt[k];
                if (p.z > Ring2 && p.z < 75.2f && UnityEngine.Mathf.Abs(p.x - PierU) < ROut)
                    return true;
            }
            return false;
        }

        // free play: idle bolts in a storm while no story runs, held off
        // while the show is busy
        private static void ShowFreePlay() {
            if (SeaStory || SwingWeather.Storm <= 0.5f || SeaZone == 0) {
                _showFreeNext = -1f;
                return;
            }
            // The first idle bolt waits a random 9 s to ROut.
            if (_showFreeNext < 0f) _showFreeNext = SeaT + UnityEngine.Random.Range(9f, ROut);
            if (SeaT < _showFreeNext || SeaHush > 0.01f || _showHold || _showPrint != 0 || _showRule != '\0' || _showStruck) return;
            // A refused strike retries half a second later instead of a full wait.
            _showFreeNext = SeaStrike(UnityEngine.Random.Range(ShaftT, 0.55f), false)
                ? SeaT + UnityEngine.Random.Range(9f, ROut)
                : SeaT + 0.5f;
        }

        private static void ShowHushStep(float dt) {
            if (_showBuilt && SeaStory && !_showShown && SeaCaseS >= 37f)
                SeaHoldUntil = UnityEngine.Mathf.Max(SeaHoldUntil, UnityEngine.Time.time + 0.5f);
            bool trigger = _showBuilt && SeaStory && !_showShown && SeaCaseS >= ShowHushCaseS;
            switch (_showHush) {
                case 0:
                    // after a recede the gate is s 55: backing off and
                    // walking in again is what re-arms it
                    if (trigger) {
                        // After a walk back the gate is s 55 instead of the usual one, so a brief
                        // back-off cannot re-arm it.
                        float gate = _showAgain ? 55f : ShowHushHimS;
                        if (SeaHimS >= gate) ShowHushBegin();
                    }
                    break;
                case 1:
                    SeaHush = UnityEngine.Mathf.MoveTowards(SeaHush, 1f, dt / 3f);
                    SeaHushT += dt;
                    if (_showShown) {
                        // once the reveal has settled the hush lifts
                        if (SeaRevealAge >= 6f && _showPrint != 5) {
                            _showHush = 3;
                        }
                    } else if (_showRule == '\0' && !_showStruck) {
                        // a walk back before the giant abandons the hush
                        if (SeaHimS < 50f || !SeaStory) {
                            _showHush = 2;
                            _showAgain = true;
                            UnityEngine.Debug.Log($"[SWING] dam · sea show · the hush lifts: he walked back to s {SeaHimS:0.0} before the giant (it begins again from s 55)");
                        }
                    }
                    break;
                case 2:
                    // A receding hush lifts slowly, over ten seconds from full.
                    SeaHush = UnityEngine.Mathf.MoveTowards(SeaHush, 0f, dt / 10f);
                    SeaHushT += dt;
                    if (trigger && SeaHimS >= 55f) ShowHushBegin();
                    else if (SeaHush <= 0f) {
                        _showHush = 0;
                        SeaHushT = -1f;
                        UnityEngine.Debug.Log("[SWING] dam · sea show · hush lifted (he walked back out of it)");
                    }
                    break;
                case 3:
                    // the reveal held the hush; now the sea fills again
                    SeaHush = UnityEngine.Mathf.MoveTowards(SeaHush, 0f, dt / 20f);
                    SeaHushT += dt;
                    if (SeaHush <= 0f) {
                        _showHush = 0;
                        SeaHushT = -1f;
                        UnityEngine.Debug.Log("[SWING] dam · sea show · hush lifted (the sea has filled again)");
                    }
                    break;
            }
        }

        private static void ShowHushBegin() {
            _showHush = 1;
            SeaHushT = 0f;
            // A negative age masks the giant until the print resets it to zero.
            if (!_showShown) SeaRevealAge = -1f; // the un-hushed shot masks until revealed
            SeaScaleGo = false;                  // the river scales while the sea stays down
            UnityEngine.Debug.Log($"[SWING] dam · sea show · hush begun (case s {SeaCaseS:0.0}, him {SeaHimS:0.0})");
        }

        // the rule that holds, or '\0': the first of A/B/C he is looking
        // for, else D/E
        private static char ShowRule() {
            float his = SeaHimS;
            bool a = his >= 66.5f && his <= RvSleeveFar;            // he is walking toward the glass
            bool bb = his >= 70f && his <= RvSleeveFar;             // his turn has landed
            // Rule C needs 8 s of hush and him still at least a second.
            bool c = SeaHushT >= 8f && SeaStill >= 1f && his >= ShowHushCaseS && his <= RvSleeveFar;
            if (a || bb || c) {
                float off = ShowOffAxis();
                if (a && off <= 12f) return 'A';
                if (bb && off <= RecvV) return 'B';
                if (c && off <= RecvV) return 'C';
            }
            if (his >= RvSleeveFar && SeaCaseS >= 70f) return 'D';
            if (SeaHushT >= 20f && his >= 50f) return 'E';
            return '\0';
        }

        // degrees off the gaze to the spot the giant would be fitted at now
        private static float ShowOffAxis() {
            UnityEngine.Vector3 spot = GiantFitted(GiantSpot(SeaEye, SeaEyeFwd, GiantRange), out _);
            UnityEngine.Vector3 off = spot - SeaEye;
            // A lens on top of the spot counts as 180 deg, so the looking rules cannot fire on a
            // zero vector.
            return off.sqrMagnitude < 0.0001f ? 180f : UnityEngine.Vector3.Angle(SeaEyeFwd, off);
        }

        private static void ShowLatch(char rule) {
            _showRule = rule;
            _showLatchT = 0f;
            // The beat reading is stored so the first frame after latching does not count as a new
            // bar.
            _showBeatWas = SeaBeatIn;
            _showStruck = false;
        }

        private static void ShowRevealStep(float dt) {
            if (!_showBuilt) return;

            if (_showRule == '\0' && !_showStruck && _showPrint == 0 && _showHush == 1 && !_showShown
                && SeaHushT >= 3f && SeaZone == 2 && SeaFlashAge >= 12f) {
                char fired = ShowRule();
                if (fired != '\0') ShowLatch(fired);
            }

            if (_showRule != '\0' && !_showStruck) {
                _showLatchT += dt;
                float beatNow = SeaBeatIn;
                // A new bar counts when the time to the next beat is unknown (negative), within
                // about one frame, or jumps up by more than 0.2 s, meaning the previous beat just
                // passed.
                bool bar = beatNow < 0f || beatNow <= UnityEngine.Mathf.Max(dt, 0.02f) || beatNow > _showBeatWas + 0.2f;
                _showBeatWas = beatNow;
                // The 0.75 s cap fires the latch even if no beat is detected, so a cue without a
                // beat never holds the reveal forever.
                if (bar || _showLatchT >= 0.75f) {
                    // if he turned away while the beat came round, the rule
                    // lets go and is judged again on his next look
                    float off = _showRule <= 'C' ? ShowOffAxis() : 0f;
                    // Past 40 degrees the latch is dropped, not kept, so ShowRevealStep can latch
                    // again only once a rule holds on a later frame.
                    if (off > 40f) {
                        UnityEngine.Debug.Log($"[SWING] dam · sea show · the reveal waited for the beat and he had turned away ({off:0} deg): not fired yet");
                        _showRule = '\0';
                    } else if (SeaStrike(1f, true)) {
                        _showStruck = true;
                        _showStruckT = 0f;
                        _showStruckFrame = UnityEngine.Time.frameCount;
                    }
                }
            }
            // the print starts on the bolt's own ignition, a frame later so
            // the bolt has registered on the sea; a strike that has not lit
            // the water within half a second lets the latch go
            if (_showStruck && UnityEngine.Time.frameCount != _showStruckFrame) {
                // SeaFlashAge of exactly zero marks the frame a bolt ignited; any other struck
                // frame counts toward the half-second give-up.
                if (SeaFlashAge == 0f) ShowPrintBegin();
                else if ((_showStruckT += dt) > 0.5f) _showStruck = false;
            }

            if (_showPrint >= 1 && _showPrint <= 3) {
                _showPrintT += dt;
                // The flash is read relative to the peak captured at print start, so 0.6 means
                // sixty percent of that bolt's brightness whatever the gain.
                float fa = SeaFlash / _showPeak;
                // Phases 1 to 3 follow the flash down below 0.6, back up above it for the second
                // pulse, then end once it falls under 0.985 of the peak.
                if (_showPrint == 1 && fa < 0.6f) _showPrint = 2;
                else if (_showPrint == 2 && fa > 0.6f) { _showPrint = 3; _showPulseT = 0f; }
                else if (_showPrint == 3) {
                    _showPulseT += dt;
                    if (fa < 0.985f) ShowAfterBegin();
                }
                // A print lasts at most 2.5 s even if the flash never makes its second pulse.
                if (_showPrint <= 3 && _showPrintT > 2.5f) ShowAfterBegin();
                if (_showPrint <= 3) _showFrames++;
            } else if (_showPrint == 4) {
                _showAfterT += dt;
                if (_showAfterT >= 5f) {
                    _showPrint = 0;
                    // Without a shown reveal the sea goes back to masking once the after-glow
                    // ends, as it was before the print.
                    if (!_showShown) SeaRevealAge = -1f;
                }
            }
        }

        private static void ShowPrintBegin() {
            _showStruck = false;
            _showFiredBy = _showRule;
            _showRule = '\0';
            // A replay outside the hush does not count as the story's reveal, so the real one can
            // still fire later.
            if (_showHush == 1 || _showFiredBy != 'K') _showShown = true;
            _giantDoubtOn = false;
            // the giant is placed where he is looking, before the reveal shows
            GiantPlace(SeaEye, SeaEyeFwd);
            SeaRevealAge = 0f;
            SeaHoldUntil = UnityEngine.Time.time + 7f;
            // Print phases: 1 falling, 2 dark, 3 second pulse, 4 after-glow, 5 held by the tuning
            // key, 0 idle.
            _showPrint = 1;
            // The 0.05 floor keeps the division in the print phases from blowing up on a dim or
            // zero flash.
            _showPeak = UnityEngine.Mathf.Max(0.05f, SeaFlash);
            _showFrames = 0;
            _showPulseT = 0f;
            _showPrintT = 0f;
            _showAfterT = 0f;
            UnityEngine.Vector3 off = _giantAt0 - SeaEye;
            _showFiredS = SeaHimS;
            _showFiredRange = off.magnitude;
            _showFiredOff = off.sqrMagnitude > 0.0001f ? UnityEngine.Vector3.Angle(SeaEyeFwd, off) : 0f;
        }

        private static void ShowAfterBegin() {
            _showPrint = 4;
            _showAfterT = 0f;
            // Only the first call after a print logs; clearing _showFiredBy makes repeat calls
            // silent.
            if (_showFiredBy == '\0') return;
            string letter = _showFiredBy == 'K' ? "F5" : _showFiredBy.ToString();
            UnityEngine.Debug.Log($"[SWING] dam · sea show · reveal fired by {letter} at his s {_showFiredS:0.0}, {_showFiredOff:0.0} deg off axis, giant at ({_giantAt0.x:0.0}, {_giantAt0.z:0.0}), {_showFiredRange:0.0} m, {_showFrames} frames");
            _showFiredBy = '\0';
        }

        // draw the giant while the print, its after-glow or the hold owns the
        // stage, swimming on from where it was placed (still while held);
        // otherwise the faint doubt before the flash, while the hush holds
        // or a rule waits for its beat
        private static void ShowGiantStep(float dt) {
            if (_showPrint != 0) {
                _giantT += dt;
                // While held the swim clock stops, so the giant stays still at its placed spot.
                if (_showPrint != 5) _giantSwimT += dt;
                float name;
                if (_showPrint <= 3 || _showPrint == 5) name = GiantPrint;
                else {
                    // the exit: a fading steady presence, or whatever the
                    // flash still gives him while one burns
                    float glow = GiantPrint * (_showAfterT < 1.2f
                        ? UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Max(SeaFlash / _showPeak, _showHoldFlash)) : 0f);
                    // The steady presence eases from 0.45 down to zero over the 5 s after-glow,
                    // and a live flash in the first 1.2 s can lift it higher.
                    name = UnityEngine.Mathf.Max(0.45f * (1f - GiantEase(_showAfterT / 5f)), glow);
                }
                // During the second pulse the giant splits sideways by up to 6 units, peaking at
                // 0.225 s and closing again by 0.45 s.
                float split = _showPrint == 3 ? -6f * _giantSide * UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * UnityEngine.Mathf.Clamp01(_showPulseT / 0.45f)) : 0f;
                UnityEngine.Vector3 spot = _giantAt0 + UnityEngine.Vector3.forward * GiantTravel(_giantSwimT);
                GiantDraw(SeaGiantAt = spot, split, name, GiantPhase0 + _giantT * GiantBeat);
                return;
            }
            if (GiantDoubt <= 0.001f || !_showBuilt
                || !(_showHush == 1 && !_showShown && SeaHushT >= 1.5f || _showRule != '\0' || _showStruck)) {
                _giantDoubtOn = false;
                return;
            }
            if (!_giantDoubtOn) {
                _giantDoubtOn = true;
                _giantT = 0f;
                UnityEngine.Vector3 lens = GiantRestLens(67f, out UnityEngine.Vector3 eye);
                // The doubt spot is picked once from a resting lens at s 67, not his live gaze, so
                // it does not follow him.
                _giantDoubtAt = GiantFitted(GiantSpot(lens, eye, GiantRange), out _);
            }
            _giantT += dt;
            // The doubt fades in from 1.5 s to 3 s of hush; outside the hush it is drawn at full
            // doubt strength.
            float name2 = _showHush == 1 && SeaHushT >= 0f ? GiantEase((SeaHushT - 1.5f) / 1.5f) : 1f;
            GiantDraw(_giantDoubtAt, 0f, GiantDoubt * name2, GiantPhase0 + _giantT * GiantBeat);
        }

        // ---------- the show: tuning keys (SeaShow.gd) ----------
        // editor and development builds only: F5 (or \) replays the reveal,
        // shift holds it, alt cycles the sea off; while held, - =, , .,
        // ; ', 9 0 and 7 8 tune flash gain, presence, range, scale and doubt
        private static void ShowKeys() {
            // Outside the editor and debug builds the keys do nothing.
            if (!UnityEngine.Application.isEditor && !UnityEngine.Debug.isDebugBuild) return;
            UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;

            bool runPressed = kb.f5Key.wasPressedThisFrame || kb.backslashKey.wasPressedThisFrame;
            if (runPressed) {
                bool back = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
                if (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed) SeaOffCycle();
                else if (back) ShowHoldToggle();
                else ShowReplay();
            }
            // The tuning keys act only while the reveal is held.
            if (!_showHold) return;

            if (kb.minusKey.wasPressedThisFrame || kb.equalsKey.wasPressedThisFrame) {
                SeaFlashGain = ShowNudge(SeaFlashGain, 0.05f, 0.5f, 1.5f, kb.equalsKey.wasPressedThisFrame);
                UnityEngine.Debug.Log($"[SWING] dam · sea tune · flash gain {SeaFlashGain:0.00}: {ShowTuneNow()}");
            }
            if (kb.commaKey.wasPressedThisFrame || kb.periodKey.wasPressedThisFrame) {
                GiantPrint = ShowNudge(GiantPrint, 0.05f, 0.5f, 1f, kb.periodKey.wasPressedThisFrame);
                UnityEngine.Debug.Log($"[SWING] dam · sea tune · presence at the print {GiantPrint:0.00}: {ShowTuneNow()}");
            }
            if (kb.semicolonKey.wasPressedThisFrame || kb.quoteKey.wasPressedThisFrame) {
                GiantRange = ShowNudge(GiantRange, 1f, ST1, SndPassNear, kb.quoteKey.wasPressedThisFrame);
                // A new range or scale re-places the giant and resets its swim so it is judged in
                // place.
                GiantPlaceAgain();
                _giantSwimT = 0f;
                UnityEngine.Debug.Log($"[SWING] dam · sea tune · range {GiantRange:0} m: {ShowTuneNow()}");
            }
            if (kb.digit9Key.wasPressedThisFrame || kb.digit0Key.wasPressedThisFrame) {
                GiantScale = ShowNudge(GiantScale, 0.1f, 2.6f, GateHalf, kb.digit0Key.wasPressedThisFrame);
                GiantPlaceAgain();
                _giantSwimT = 0f;
                UnityEngine.Debug.Log($"[SWING] dam · sea tune · scale {GiantScale:0.0} ({7.15f * GiantScale:0.0} m long): {ShowTuneNow()}");
            }
            if (kb.digit7Key.wasPressedThisFrame || kb.digit8Key.wasPressedThisFrame) {
                GiantDoubt = ShowNudge(GiantDoubt, 0.01f, 0f, 0.15f, kb.digit8Key.wasPressedThisFrame);
                UnityEngine.Debug.Log($"[SWING] dam · sea tune · doubt before the flash {GiantDoubt:0.00}: {ShowTuneNow()}");
            }
        }

        private static float ShowNudge(float v, float step, float lo, float hi, bool up) {
            // Steps snap to the step grid, e.g. 0.73 up by 0.05 gives 0.80, then clamp to the
            // range.
            return UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Round((v + (up ? step : -step)) / step) * step, lo, hi);
        }

        private static string ShowTuneNow() {
            UnityEngine.Vector3 spot = _giantAt0 + UnityEngine.Vector3.forward * GiantTravel(_giantSwimT);
            return $"flash gain {SeaFlashGain:0.00}, presence {GiantPrint:0.00}, range {GiantRange:0} m, scale {GiantScale:0.0}, doubt {GiantDoubt:0.00}; the giant at ({spot.x:0.0}, {spot.z:0.0}), {(spot - SeaEye).magnitude:0.0} m from the lens, {_giantRoom:0.0} m to drift; it fits at {_giantGridFits} of 153 spots at this scale";
        }

        // F5: the reveal again, latched to fire on the cue's next beat
        private static void ShowReplay() {
            if (!_showBuilt) { UnityEngine.Debug.Log("[SWING] dam · sea tune · F5: no giant was made (its shader is missing)"); return; }
            // A print cut short still logs what fired it.
            if (_showPrint >= 1 && _showPrint <= 3) ShowAfterBegin();
            _showHold = false;
            _showPrint = 0;
            _showStruck = false;
            _giantDoubtOn = false;
            ShowLatch('K');
            UnityEngine.Debug.Log("[SWING] dam · sea tune · F5: the reveal again, slid to the lens, on the cue's next beat");
        }

        // hold (shift+F5): the flash at its peak and the giant at presence,
        // held still at the lens's spot until released
        private static void ShowHoldToggle() {
            if (!_showBuilt) { UnityEngine.Debug.Log("[SWING] dam · sea tune · hold: no giant was made (its shader is missing)"); return; }
            if (!_showHold) {
                if (_showPrint >= 1 && _showPrint <= 3) ShowAfterBegin();
                // From idle the hold places the giant at his gaze; a print in progress keeps its
                // spot.
                if (_showPrint == 0) { _giantDoubtOn = false; GiantPlace(SeaEye, SeaEyeFwd); }
                _showRule = '\0';
                _showStruck = false;
                _showHold = true;
                _showPrint = 5;
                UnityEngine.Debug.Log($"[SWING] dam · sea tune · hold: {ShowTuneNow()}");
            } else {
                _showHold = false;
                _showPrint = 4;
                _showAfterT = 0f;
                // Peak at one makes the after-glow judge the fading hold flash against full
                // brightness.
                _showPeak = 1f;
                UnityEngine.Debug.Log($"[SWING] dam · sea tune · let go: {ShowTuneNow()}");
            }
        }

        // keep the flash lit while held; once released it burns off
        private static void ShowHoldStep(float dt) {
            if (_showHold) {
                _showHoldFlash = 1f;
                SwingTimeOfDay.FlashSky(1.25f);
                SeaHoldUntil = UnityEngine.Mathf.Max(SeaHoldUntil, UnityEngine.Time.time + 2f);
            } else if (_showHoldFlash > 0f) {
                // Released, the hold flash burns off at 1.6 per second, about 0.6 s from full.
                _showHoldFlash = UnityEngine.Mathf.Max(0f, _showHoldFlash - 1.6f * dt);
            }
            if (_showHoldFlash <= 0f) return;
            float g = UnityEngine.Mathf.Clamp(_showHoldFlash * SeaFlashGain, 0f, 1.5f);
            // The hold only raises the sea flash; a brighter real bolt is left alone.
            if (g <= SeaFlash) return;
            GiantIdsOnce();
            SeaFlash = g;
            UnityEngine.Shader.SetGlobalFloat(_giantIdFlash, g);
        }
    }
}
