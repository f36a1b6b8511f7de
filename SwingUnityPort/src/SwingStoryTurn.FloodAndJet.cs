/*
 * Runs a flooding sequence in two phases. In the hall phase, StepHall does four things: it fires
 * scheduled glass holes, drops shards to the floor, advances the water jet through StepJet, and
 * keeps a downed ragdoll inside the hall's tube while the jet pushes it. StepJet keeps the _jet
 * parcel list ordered newest first and draws it as a tube mesh plus a rising water plane. In the
 * sea phase, StepSea floats the ragdoll with buoyancy and eddies, smooths body directions for the
 * camera and lights, and drives the heartbeat, glow, breath bubbles and key light. DrawFins,
 * DrawFlood and FloatAway handle circling fins, the screen flood overlay and the reset of all
 * per-turn state.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryTurn : MonoBehaviour
    {
        /// <summary>
        /// ft is time into the hall phase, and nothing happens while it is negative. _webAt, _webN
        /// and _webT are parallel lists indexed by _websDone.
        /// </summary>
        private void StepHall(float ft, float dt)
        {
            if (ft < 0f) return;
            // A long frame can fire several holes in one call. The loop stops at the first hole
            // whose time is still ahead, so _webT must be ascending for later holes not to be held
            // back.
            while (_websDone < _webAt.Count && ft >= _webT[_websDone])
            {
                // Each hole uses a 0.2-unit cube at its impact point as bounds. Indices 0 to 3 use
                // the heavy round and all later ones the light round.
                SwingGlassCracks.Hole(_set, new Bounds(_webAt[_websDone], Vector3.one * 0.2f), _webN[_websDone], _webAt[_websDone],
                    _websDone < 4 ? SwingGlassCracks.Round.Heavy : SwingGlassCracks.Round.Light);
                _websDone++;
            }
            // _hallShardV and _hallShardSpin are indexed in step with _hallShards. Position moves
            // by last frame's velocity, and gravity is added afterwards (explicit Euler).
            for (int i = 0; i < _hallShards.Count; i++)
            {
                Transform shard = _hallShards[i];
                // Destroyed shards keep their slot so the parallel lists stay aligned.
                if (shard == null) continue;
                Vector3 vel = _hallShardV[i];
                Vector3 pos = shard.position + vel * dt;
                // On landing the shard is held 0.02 above the floor and both velocity and spin are
                // zeroed. From then on it only re-enters this branch and stays at rest.
                if (pos.y <= _hallFloor + 0.02f)
                {
                    pos.y = _hallFloor + 0.02f;
                    vel = Vector3.zero;
                    _hallShardSpin[i] = Vector3.zero;
                }
                else
                {
                    vel += Vector3.down * 9.8f * dt;
                }
                _hallShardV[i] = vel;
                shard.position = pos;
                shard.Rotate(_hallShardSpin[i] * dt, Space.Self);
            }
            // The jet is stepped before the ragdoll test, so NearJet sees this frame's parcels.
            StepJet(ft, dt);
            if (_standIn != null && _standIn.Down)
            {
                SwingRigRagdoll rag = _standIn.Rag;
                // Water acts only when a jet exists (_jetFrom not negative) and either 2.12 s have
                // passed or a parcel lies within 1.3 of _floatC.
                if (_jetFrom >= 0f && (ft >= 2.12f || NearJet(_floatC, 1.3f)))
                {
                    Vector3 push = -_hV * 5.5f + _breakIn * 3.2f;
                    // Hall positions are multiplied by U to reach ragdoll units, matching the
                    // division by U used when reading node positions.
                    rag.Brain.Water((_floatC.y + 4f) * U, _hallFloor * U, push * U);
                }
                KeepInTube(rag);
            }
            // The linear ramp runs from 0 at BlastSwamp to 1 about 0.32 later, then clamps.
            // DrawFlood eases this value before use.
            _flood = ft >= BlastSwamp ? Mathf.Clamp01((ft - BlastSwamp) / 0.31999987f) : 0f;
        }

        /// <summary>
        /// Squared distances avoid a square root. An empty jet returns false.
        /// </summary>
        private bool NearJet(Vector3 p, float r)
        {
            for (int i = 0; i < _jet.Count; i++)
            {
                if ((_jet[i].p - p).sqrMagnitude < r * r) return true;
            }
            return false;
        }

        /// <summary>
        /// The hall cross-section is two straight walls at 3.2 either side of HallU, with a half
        /// circle of the same radius centred at HallArchY above them. Any node outside this shape
        /// has its pos moved onto the boundary, while prev is left alone.
        /// </summary>
        private void KeepInTube(SwingRigRagdoll rag)
        {
            float radius = 3.2f;
            for (int i = 0; i < rag.N.Length; i++)
            {
                SwingRigRagdoll.Node node = rag.N[i];
                // across is the offset from the hall centreline along _hU, and height is measured
                // from _hO. Position along the hall is not constrained.
                Vector3 local = node.pos / U - _hO;
                float across = Vector3.Dot(local, _hU) - HallU;
                float height = local.y;
                float pushAcross = 0f;
                float pushUp = 0f;
                if (height > HallArchY)
                {
                    float overArch = height - HallArchY;
                    float dist = Mathf.Sqrt(across * across + overArch * overArch);
                    // Worked example: across 4 and overArch 3 give dist 5 and k 0.64. That makes
                    // pushAcross -1.44 and pushUp -1.08, landing the node at (2.56, 1.92) on the
                    // arc.
                    if (dist > radius)
                    {
                        float k = radius / dist;
                        pushAcross = across * k - across;
                        pushUp = overArch * k - overArch;
                    }
                }
                else if (Mathf.Abs(across) > radius)
                {
                    // Below the arch only the wall clamp applies. For example, across -3.5 gives a
                    // push of +0.3 back to -3.2.
                    pushAcross = Mathf.Sign(across) * radius - across;
                }
                if (pushAcross != 0f || pushUp != 0f)
                {
                    // The correction is built in world units and scaled by U back into ragdoll
                    // units.
                    node.pos += (_hU * pushAcross + Vector3.up * pushUp) * U;
                }
            }
        }

        private void StepJet(float ft, float dt)
        {
            // Nothing runs without a jet or before BlastGives. since counts from BlastGives.
            if (_jetFrom < 0f || ft < BlastGives) return;
            float since = ft - BlastGives;
            _jetClock += dt;
            // One parcel is emitted per 0.02 of _jetClock, so a 0.05 s frame emits two or three
            // depending on where _jetNext sits. Inserting at index 0 keeps the list newest first,
            // which DrawJet's ring order relies on.
            while (_jetNext <= _jetClock)
            {
                Vector3 scatter = Random.insideUnitSphere * DartFlight;
                _jet.Insert(0, new Parcel
                {
                    p = _breakAt + Random.insideUnitSphere * Mathf.Lerp(BeamTight, 0.4f, since * 2f),
                    v = (_breakIn + scatter).normalized * JetSpeed * Random.Range(0.9f, 1.05f),
                    born = _jetNext
                });
                _jetNext += 0.02f;
            }
            bool spray = SwingBoats.CanSpray;
            // The list is walked backwards so RemoveAt does not skip entries. A parcel marked down
            // this frame is removed on the next pass, and any parcel older than JetLife goes at
            // once.
            for (int i = _jet.Count - 1; i >= 0; i--)
            {
                Parcel parcel = _jet[i];
                if (_jetClock - parcel.born > JetLife || parcel.down)
                {
                    _jet.RemoveAt(i);
                    continue;
                }
                parcel.v += Vector3.down * 9.8f * dt;
                parcel.p += parcel.v * dt;
                float across = Vector3.Dot(parcel.p - _hO, _hU) - HallU;
                // A parcel lands within 0.15 of the floor, or when it is past 3.1 on the positive
                // across side below arch height. The negative side is not tested.
                if (parcel.p.y <= _hallFloor + 0.15f || (across > 3.1f && parcel.p.y < _hallFloor + HallArchY))
                {
                    parcel.down = true;
                    if (spray)
                    {
                        // Each landing throws six splash drops, but only while SwingBoats allows
                        // spray.
                        for (int d = 0; d < 6; d++)
                        {
                            SwingBoats.DiveDrop(parcel.p + Vector3.up * BeamTight,
                                Vector3.up * Random.Range(2f, 6f) + parcel.v * BlastSlow + Random.insideUnitSphere * 2.5f,
                                Random.Range(DartLead, 0.22f), Random.Range(0.5f, 1.1f), Random.Range(0.6f, 0.9f), false, 0.9f);
                        }
                    }
                }
                _jet[i] = parcel;
            }
            if (spray)
            {
                // Drop count scales with frame time at 900 per second, capped at 40. For example,
                // dt 0.0167 gives ceil(15.03) = 16.
                int drops = Mathf.Min(40, Mathf.CeilToInt(dt * 900f));
                for (int k = 0; k < drops && _jet.Count > 0; k++)
                {
                    Parcel parcel = _jet[Random.Range(0, _jet.Count)];
                    SwingBoats.DiveDrop(parcel.p + Random.insideUnitSphere * 0.35f,
                        parcel.v * Random.Range(0.6f, 1f) + Random.insideUnitSphere * HallR,
                        Random.Range(0.05f, 0.18f), Random.Range(0.5f, 1f), Random.Range(0.6f, 0.95f), false, 0.8f);
                }
                // Mist fires with probability dt * 40 per frame, about 40 per second on average.
                // Once dt reaches 0.025 it fires every frame.
                if (Random.value < dt * 40f)
                {
                    SwingBoats.DiveMist(_breakAt + _breakIn * 0.4f, _breakIn * Random.Range(2f, 4f) + Random.insideUnitSphere,
                        Random.Range(1f, FloatFade), Random.Range(1.2f, LightPulse), 0.4f);
                }
            }
            // Both draws live inside StepJet, so nothing is drawn before BlastGives or after
            // _jetFrom is reset.
            DrawJet(since);
            DrawFloodSheet(since);
        }

        /// <summary>
        /// Each parcel becomes a ring of 10 vertices, and neighbouring rings are joined by 9 quads.
        /// The first and last vertex sit at the same angle, so u runs cleanly from 0 to 1 across
        /// the seam.
        /// </summary>
        private void DrawJet(float since)
        {
            if (_jet.Count < 2) return;
            if (_jetMat == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                // Without the shader it returns undrawn, and creation is retried next frame.
                if (shader == null) return;
                _jetMat = new Material(shader) { name = "THE TURN, the sea coming in", mainTexture = JetTex() };
            }
            if (_jetMesh == null)
            {
                _jetMesh = new Mesh { name = "THE TURN jet" };
                _jetMesh.MarkDynamic();
            }
            _jv.Clear();
            _juv.Clear();
            _jc.Clear();
            _jt.Clear();
            float grow = Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(since / 0.35f));
            Color young = new Color(JetLife, 0.82f, 0.86f, 0.9f);
            Color old = new Color(0.94f, 0.97f, 0.98f, BlastGo);
            int rings = 0;
            for (int i = 0; i < _jet.Count; i++)
            {
                Parcel parcel = _jet[i];
                float age = _jetClock - parcel.born;
                float life = Mathf.Clamp01(age / JetLife);
                // For all but the last parcel the tube direction points away from the next, older
                // parcel. The last one uses the direction from its newer neighbour. Because at
                // least two parcels exist, i - 1 is valid there.
                Vector3 along = i + 1 < _jet.Count ? parcel.p - _jet[i + 1].p : _jet[i - 1].p - parcel.p;
                if (i == 0) along = parcel.v;
                // Near-zero directions fall back to _breakIn so normalizing never divides by zero.
                along = along.sqrMagnitude > 1e-06f ? along.normalized : _breakIn;
                // When along is almost vertical, _hV replaces world up so the cross product does
                // not collapse.
                Vector3 side = Vector3.Cross(along, Mathf.Abs(along.y) < 0.95f ? Vector3.up : _hV).normalized;
                Vector3 up = Vector3.Cross(along, side);
                // The base radius 0.42 grows from 30% to full over the first 0.35 s after
                // BlastGives, then widens further with parcel age.
                float radius = 0.42f * grow * (1f + life * HallArchY);
                Color color = Color.Lerp(young, old, life * BlastGo);
                // Alpha fades with age squared, down to 40% of its value at life 1.
                color.a *= 1f - life * life * 0.6f;
                for (int s = 0; s <= 9; s++)
                {
                    float angle = s * Mathf.PI * 2f / 9f;
                    // The three-lobed wobble of ±18% is animated by age and varied per index.
                    float wobble = 1f + 0.18f * Mathf.Sin(angle * 3f + age * 23f + i);
                    _jv.Add(parcel.p + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * (radius * wobble));
                    // v follows age, so the texture stays attached to each parcel instead of
                    // sliding along the tube.
                    _juv.Add(new Vector2(s / 9f, age * 3f));
                    _jc.Add(color);
                }
                if (rings > 0)
                {
                    // Ring r starts at vertex r * 10. rings equals i because every parcel writes
                    // exactly one ring.
                    int prev = (rings - 1) * 10;
                    int cur = rings * 10;
                    for (int s = 0; s < 9; s++)
                    {
                        _jt.Add(prev + s);
                        _jt.Add(cur + s);
                        _jt.Add(cur + s + 1);
                        _jt.Add(prev + s);
                        _jt.Add(cur + s + 1);
                        _jt.Add(prev + s + 1);
                    }
                }
                rings++;
            }
            _jetMesh.Clear();
            _jetMesh.SetVertices(_jv);
            _jetMesh.SetUVs(0, _juv);
            _jetMesh.SetColors(_jc);
            _jetMesh.SetTriangles(_jt, 0);
            _jetMesh.RecalculateBounds();
            // Vertices are already in world space, hence the identity matrix. A null camera draws
            // the mesh for every camera.
            Graphics.DrawMesh(_jetMesh, Matrix4x4.identity, _jetMat, 0, null, 0, null, ShadowCastingMode.Off, false);
        }

        private void DrawFloodSheet(float since)
        {
            // The sheet starts rising 0.3 s after BlastGives and reaches full height about 0.64 s
            // later.
            float rise = Mathf.Clamp01((since - 0.3f) / 0.6399999f);
            if (rise <= 0f) return;
            if (_floodMat == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) return;
                _floodMat = new Material(shader)
                {
                    name = "THE TURN, the hall flooding",
                    mainTexture = JetTex(),
                    color = new Color(0.36f, 0.62f, 0.66f, 0.88f)
                };
                _floodMpb = new MaterialPropertyBlock();
            }
            if (_floodMesh == null)
            {
                _floodMesh = new Mesh { name = "THE TURN flood" };
                // This is a unit quad in the XZ plane, centred on the origin. Its six indices list
                // both windings so the sheet is visible from above and below. UVs tile the texture
                // 3 by 9.
                _floodMesh.vertices = new[]
                {
                    new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                    new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f)
                };
                _floodMesh.uv = new[]
                {
                    new Vector2(0f, 0f), new Vector2(3f, 0f), new Vector2(0f, 9f), new Vector2(3f, 9f)
                };
                _floodMesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 0, 1, 2, 1, 3, 2 };
                _floodMesh.RecalculateBounds();
            }
            // Smoothstep easing (3r² - 2r³) lifts the level from 0.05 above the floor to
            // BlastBreak more. For example, rise 0.5 puts it halfway.
            float level = _hallFloor + 0.05f + BlastBreak * rise * rise * (3f - 2f * rise);
            Vector3 center = H(HallU, 0f, 60f);
            center.y = level;
            // The centre comes from H with its height replaced by level. The sheet is scaled to
            // 6.9 wide and 26 long, and its length is aligned to _hV.
            Matrix4x4 matrix = Matrix4x4.TRS(center, Quaternion.LookRotation(_hV, Vector3.up), new Vector3(6.9f, 1f, 26f));
            // The property block overrides texture offset for this draw only: x sways sinusoidally
            // and y scrolls with the jet clock. The shared material is not changed.
            _floodMpb.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0.3f * Mathf.Sin(Time.time * 0.7f), -_jetClock * 1.6f));
            Graphics.DrawMesh(_floodMesh, matrix, _floodMat, 0, null, 0, _floodMpb, ShadowCastingMode.Off, false);
        }

        private void StepSea(float dt, float t)
        {
            if (_standIn == null || !_standIn.Down) return;
            SwingRigRagdoll rag = _standIn.Rag;
            SwingRigRagdoll.Node[] nodes = rag.N;
            Vector3 mid = RagMid();
            // The home point moves with the current, so the pull toward it does not fight _drift.
            _floatHome += _drift * dt;
            Vector3 sway = new Vector3(0.16f * Mathf.Sin(t * 0.78f), 0.07f * Mathf.Sin(t * JetLife + 1f), 0.13f * Mathf.Cos(t * 0.66f));
            Vector3 home = _floatHome - mid;
            home.y = 0f;
            // Horizontal pull toward home is 30% of the gap, and its y was zeroed so it never
            // sinks or lifts the body.
            Vector3 flow = sway + home * 0.3f + _drift;
            float floor = _seaBed / U + 3f;
            if (mid.y < floor)
            {
                // If the body's middle dips below 3 above the sea bed, flow rises by 0.6 per unit
                // of depth. For example, 1 unit below gives +0.6.
                flow.y += (floor - mid.y) * 0.6f;
            }
            rag.Brain.Water(_seaTop, _seaBed, flow * U);
            // Nodes 0, 1 and 2 are read as hip, chest and head. Nodes 3 and 6 give the side axis.
            Vector3 hip = nodes[0].pos / U;
            Vector3 chest = nodes[1].pos / U;
            Vector3 head = nodes[2].pos / U;
            Vector3 side = (nodes[6].pos - nodes[3].pos) / U;
            Vector3 spine = (chest - hip).normalized;
            Vector3 neck = (head - chest).normalized;
            // Removing the spine part of side keeps front = side × spine perpendicular to both.
            side = (side - spine * Vector3.Dot(side, spine)).normalized;
            Vector3 front = Vector3.Cross(side, spine);
            Vector3 face = Vector3.Cross(side, neck);
            if (face.sqrMagnitude > 1e-06f)
            {
                // 1 - exp(-dt * rate) makes smoothing independent of frame rate. For example, rate
                // 3 at dt 0.0167 blends about 4.9% per frame.
                _faceDir = Vector3.Slerp(_faceDir, face.normalized, 1f - Mathf.Exp(-dt * SeaDrag));
            }
            _faceAt = Vector3.Lerp(_faceAt, head, 1f - Mathf.Exp(-dt * 3f));
            if (front.sqrMagnitude > 1e-06f)
            {
                _frontDir = Vector3.Slerp(_frontDir, front.normalized, 1f - Mathf.Exp(-dt * SeaDrag));
            }
            if (side.sqrMagnitude > 1e-06f)
            {
                _sideDir = Vector3.Slerp(_sideDir, side, 1f - Mathf.Exp(-dt * SeaDrag));
            }
            _chestAt = Vector3.Lerp(_chestAt, chest, 1f - Mathf.Exp(-dt * 3f));
            _handAt = Vector3.Lerp(_handAt, nodes[8].pos / U, 1f - Mathf.Exp(-dt * 2.5f));
            if (Time.time >= _beatAtF)
            {
                // Each beat eases the rate toward 0.62 by 0.018 / rate, so slow rates take larger
                // steps. The next beat is set 1 / rate later.
                _beatRateF = Mathf.MoveTowards(_beatRateF, 0.62f, 0.018f / Mathf.Max(0.3f, _beatRateF));
                _beatAtF = Time.time + 1f / _beatRateF;
                // Beat strength goes from 0.3 at rate 0.62 to JetLife at rate 1.25, since (1.25 -
                // 0.62) / 0.63 = 1.
                Beat(Mathf.Lerp(0.3f, JetLife, (_beatRateF - 0.62f) / 0.63f));
            }
            if (_glow != null)
            {
                // The steady glow ramps in over 1.6 s from _glowFrom and stays zero while
                // _glowFrom is negative.
                float steady = _glowFrom < 0f ? 0f : Mathf.Clamp01((Time.time - _glowFrom) / 1.6f) * (0.28f + DartLead * Mathf.Sin(Time.time * 1.1f));
                // The pulse decays linearly at 1.2 per second and is squared, so it fades quickly
                // near the end. The light turns off once the sum drops below 0.01.
                _glowPulse = Mathf.MoveTowards(_glowPulse, 0f, dt * 1.2f);
                float pulse = _glowPulse * _glowPulse;
                _glow.enabled = steady + pulse > 0.01f;
                _glow.intensity = steady + 2.6f * pulse;
                _glow.range = 1.1f + 0.9f * pulse;
                _glow.transform.position = chest + front * 0.24f - spine * 0.06f;
            }
            // pull and match are frame-rate independent blend factors, while lift scales buoyancy
            // by frame time.
            float pull = 1f - Mathf.Exp(-3f * dt);
            float match = 1f - Mathf.Exp(-1.5f * dt);
            float lift = 90f * dt;
            // The loop stops at the shorter of nodes and Buoy.
            for (int i = 0; i < nodes.Length && i < Buoy.Length; i++)
            {
                SwingRigRagdoll.Node node = nodes[i];
                Vector3 rel = node.pos / U - mid;
                Vector3 want = (flow + Vector3.Cross(Eddy, rel)) * U;
                // Velocity is rebuilt from the Verlet pair, with the step guarded against zero.
                Vector3 vel = (node.pos - node.prev) / Mathf.Max(1e-05f, rag.h);
                // The push has three parts: buoyancy weighted per node by Buoy, rotation about mid
                // from Eddy, and damping toward the wanted velocity.
                Vector3 push = Vector3.up * (Buoy[i] * lift) + Vector3.Cross(Eddy, rel) * (U * pull) + (want - vel) * match;
                if (i == 2)
                {
                    // The head is eased backward, against front.
                    push -= front * (0.025f * lift);
                }
                if (i == 5 || i == 8)
                {
                    // Nodes 5 and 8 are pushed away from the spine axis along the part of rel
                    // perpendicular to it.
                    Vector3 outward = rel - spine * Vector3.Dot(rel, spine);
                    if (outward.sqrMagnitude > 0.0001f)
                    {
                        push += outward.normalized * (0.02f * lift);
                    }
                }
                // Velocity here is (pos - prev) / h, so lowering prev by push * h adds push to
                // that velocity.
                node.prev -= push * rag.h;
            }
            if (Time.time >= _breathAtF)
            {
                // Breaths come at random intervals between LightPulse and 4.8 s. About 30% of
                // breaths also release bubbles from the chest.
                _breathAtF = Time.time + Random.Range(LightPulse, 4.8f);
                Bubbles(head + _faceDir * DartFlight, Random.Range(3, 8), BlastSlow, 0.015f, 0.05f);
                SwingSfx.Scene("aquarium_bubble", head, 0.45f, 6f, 22000f);
                if (Random.value < 0.3f)
                {
                    Bubbles(chest, Random.Range(2, 4), 0.3f, 0.02f, 0.045f);
                }
            }
            if (_faceLit)
            {
                Vector3 wander = new Vector3(0.35f * Mathf.Sin(t * 1.3f), 0f, 0.3f * Mathf.Cos(t * 0.9f + 1f));
                float flicker = SeaDrag + JetLife * Mathf.Sin(t * 2.3f) + 0.35f * Mathf.Sin(t * 3.7f + 2f);
                KeyLight(_faceAt + Vector3.up * 1.7f + _faceDir * 0.5f + wander, _faceAt, flicker);
                if (_key != null)
                {
                    // These settings are applied after KeyLight every frame, so they hold whatever
                    // KeyLight sets.
                    _key.color = new Color(0.72f, 0.93f, 1f);
                    _key.range = 5f;
                    _key.spotAngle = 42f;
                }
            }
        }

        private Vector3 FinAt(Fin f, int i)
        {
            // The fin sits on a circle of radius r around _floatC at angle at, bobbing with a
            // phase set by its index.
            Vector3 at = _floatC + new Vector3(Mathf.Cos(f.at) * f.r, f.depth + 0.3f * Mathf.Sin(f.at * 1.7f + i), Mathf.Sin(f.at) * f.r);
            if (_inSea)
            {
                // In the sea, fins are kept at least 1.4 above the sea bed.
                at.y = Mathf.Max(at.y, _seaBed / U + 1.4f);
            }
            return at;
        }

        private void DrawFins(float dt)
        {
            if (_finMesh == null || _finMat == null) return;
            Camera cam = Camera.main;
            for (int i = 0; i < _fins.Count; i++)
            {
                Fin fin = _fins[i];
                // Angular step is speed / r, so linear speed stays at speed whatever the radius.
                // dir sets the direction of travel.
                fin.at += dt * fin.speed / fin.r * fin.dir;
                fin.ph += dt * (1.1f + fin.speed);
                float cos = Mathf.Cos(fin.at);
                float sin = Mathf.Sin(fin.at);
                Vector3 pos = FinAt(fin, i);
                // (-sin, 0, cos) is the circle's tangent. Multiplying by dir faces the fin along
                // its motion, and it rolls 10° into the turn.
                Quaternion rot = Quaternion.LookRotation(new Vector3(-sin, 0f, cos) * fin.dir, Vector3.up) * Quaternion.Euler(0f, 0f, -fin.dir * 10f);
                Matrix4x4 matrix = Matrix4x4.TRS(pos, rot, Vector3.one * fin.scale);
                fin.mpb.SetFloat(IdPhase, fin.ph);
                fin.mpb.SetFloat(IdSwim, 0.6f);
                fin.mpb.SetFloat(IdStun, 0f);
                // Bend scales with 1 / r, so tighter circles bend more.
                fin.mpb.SetFloat(IdBend, -fin.dir * 0.22f * EyesCleared / fin.r);
                Graphics.DrawMesh(_finMesh, matrix, _finMat, 0, cam, 0, fin.mpb, ShadowCastingMode.Off, false);
                if (_finJaw != null)
                {
                    fin.jmpb.SetFloat(IdPhase, fin.ph);
                    fin.jmpb.SetFloat(IdSwim, 0.6f);
                    // The jaw mesh is placed in the fin's space at JawHinge, pitched 4°.
                    Graphics.DrawMesh(_finJaw, matrix * Matrix4x4.TRS(SwingShark.JawHinge, Quaternion.Euler(4f, 0f, 0f), Vector3.one), _finJawMat, 0, cam, 0, fin.jmpb, ShadowCastingMode.Off, false);
                }
            }
        }

        private void Bubbles(Vector3 at, int n, float spread, float small, float big)
        {
            // Built once, the particle system has emission off and particles come only from Emit.
            // World simulation leaves bubbles where they were released, and the negative gravity
            // modifier makes them rise.
            if (_bubbles == null)
            {
                GameObject go = new GameObject("THE TURN · his breath");
                if (_set != null)
                {
                    go.transform.SetParent(_set, false);
                }
                _bubbles = go.AddComponent<ParticleSystem>();
                // The system is stopped and cleared before its modules are configured.
                _bubbles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = _bubbles.main;
                main.playOnAwake = false;
                main.startSpeed = 0f;
                main.startLifetime = 4f;
                main.startSize = 0.04f;
                main.gravityModifier = -0.1f;
                main.maxParticles = 400;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                ParticleSystem.EmissionModule emission = _bubbles.emission;
                emission.enabled = false;
                ParticleSystem.ShapeModule shape = _bubbles.shape;
                shape.enabled = false;
                ParticleSystem.LimitVelocityOverLifetimeModule limit = _bubbles.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.drag = 1.2f;
                limit.multiplyDragByParticleSize = false;
                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Mesh;
                renderer.mesh = SwingSwim.BubbleMesh();
                if (_bubbleMat == null)
                {
                    _bubbleMat = Solid("THE TURN bubble", new Color(0.78f, 0.88f, 0.95f), new Color(0.35f, 0.5f, 0.6f), 0.95f);
                }
                renderer.sharedMaterial = _bubbleMat;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // Play is needed for emitted particles to simulate.
                _bubbles.Play();
            }
            var emit = new ParticleSystem.EmitParams();
            for (int i = 0; i < n; i++)
            {
                emit.position = at + Random.insideUnitSphere * spread;
                emit.velocity = Vector3.up * Random.Range(0.35f, 0.8f) + Random.insideUnitSphere * 0.15f;
                emit.startSize = Random.Range(small, big);
                emit.startLifetime = Random.Range(3f, 5f);
                _bubbles.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Returns null when the Standard shader cannot be found, so callers may receive null. The
        /// emission keyword is enabled so _EmissionColor has an effect.
        /// </summary>
        private static Material Solid(string name, Color albedo, Color emission, float gloss)
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null) return null;
            Material mat = new Material(shader) { name = name, color = albedo };
            mat.SetFloat("_Glossiness", gloss);
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", emission);
            return mat;
        }

        private static Material GlassMat(string name)
        {
            return Solid(name, new Color(0.5f, 0.66f, 0.7f), new Color(0.05f, DartLead, 0.09f), 0.96f);
        }

        private static Texture2D JetTex()
        {
            // The texture is cached in a static field and shared by every caller.
            if (_jetTex != null) return _jetTex;
            Texture2D tex = new Texture2D(32, 128, TextureFormat.RGBA32, false)
            {
                name = "THE TURN jet",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            // 32 × 128 = 4096 pixels, stored row by row.
            Color32[] pixels = new Color32[4096];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // x is mapped around a circle before sampling Perlin noise, so columns 0 and
                    // 32 match and the texture wraps seamlessly around the tube.
                    float angle = x * Mathf.PI * 2f / 32f;
                    float noise = 0.6f * Mathf.PerlinNoise(3f + Mathf.Cos(angle) * FloatFade, y * 0.05f + Mathf.Sin(angle) * FloatFade)
                                + 0.4f * Mathf.PerlinNoise(BLever + Mathf.Cos(angle) * 5f, y * 0.13f + Mathf.Sin(angle) * 5f);
                    byte shade = (byte)(190f + 65f * noise);
                    // Alpha reaches 1 once noise hits 0.75, since 0.4 + 0.8 × 0.75 = 1.
                    byte alpha = (byte)(255f * Mathf.Clamp01(0.4f + 0.8f * noise));
                    pixels[y * 32 + x] = new Color32(shade, shade, shade, alpha);
                }
            }
            tex.SetPixels32(pixels);
            // No mip update, and the CPU copy is released. After this the pixels can no longer be
            // read back.
            tex.Apply(false, true);
            return _jetTex = tex;
        }

        private void DrawFlood(float W, float Hs)
        {
            // Smoothstep of _flood times 1.1 × Hs, so full flood overshoots the screen height. For
            // example, _flood 0.5 rises 0.55 × Hs.
            float rise = _flood * _flood * (3f - 2f * _flood) * Hs * 1.1f;
            float time = Time.unscaledTime;
            float margin = 16f * SwingUI.K;
            // Screen y grows downward. The solid body begins a margin below the mean crest line,
            // leaving room for the waves.
            float top = Hs - rise + margin;
            Color water = new Color(DartLead, 0.26f, 0.3f, 0.94f);
            // Once top reaches Hs, nothing has risen yet and the body fill is skipped.
            if (top < Hs)
            {
                SwingUI.Fill(new Rect(0f, top, W, Hs - top), water);
            }
            float step = W / 32f;
            // 32 columns each draw a light crest band 5 × K tall. Columns are one pixel wider than
            // the step to close the gaps between them.
            for (int i = 0; i < 32; i++)
            {
                float wave = (Mathf.Sin(i * 0.9f + time * 5.1f) + 0.6f * Mathf.Sin(i * 2.3f - time * 7.7f)) * 10f * SwingUI.K;
                float crest = Hs - rise + wave;
                SwingUI.Fill(new Rect(i * step, crest - 5f * SwingUI.K, step + 1f, 5f * SwingUI.K), new Color(BlastGo, 0.95f, 1f, JetLife));
                // Where a crest sits above the body's top, the gap below it is filled with water.
                if (top > crest)
                {
                    SwingUI.Fill(new Rect(i * step, crest, step + 1f, top - crest + 1f), water);
                }
            }
        }

        private void FloatAway()
        {
            // Negative _jetFrom and _glowFrom values below switch off StepJet, the hall water push
            // and the steady glow.
            _floating = false;
            _inSea = false;
            _faceLit = false;
            _flood = 0f;
            _blastAsked = false;
            _drift = Vector3.zero;
            foreach (Transform shard in _shards)
            {
                if (shard != null) Destroy(shard.gameObject);
            }
            _shards.Clear();
            _shardV.Clear();
            _fins.Clear();
            foreach (Transform shard in _hallShards)
            {
                if (shard != null) Destroy(shard.gameObject);
            }
            _hallShards.Clear();
            _hallShardV.Clear();
            _hallShardSpin.Clear();
            _jet.Clear();
            _jetFrom = -1f;
            _websDone = 0;
            _webAt.Clear();
            _webN.Clear();
            _webT.Clear();
            if (_glow != null) _glow.enabled = false;
            _glowFrom = -1f;
            _glowPulse = 0f;
            if (_bubbles != null) Destroy(_bubbles.gameObject);
            _bubbles = null;
            if (_standIn != null)
            {
                _standIn.gameObject.SetActive(false);
                Destroy(_standIn.gameObject);
            }
            _standIn = null;
            SwingDam.ApexShow(false);
            // The underwater loop is faded out through LoopAt with level 0.
            SwingSfx.LoopAt("underwater_loop", 0f, null, 14f, 1f, 3f);
        }

        /// <summary>
        /// Music/turn_float_epic is used if it loads from Resources, otherwise tower_fall_a. The
        /// check loads on every access.
        /// </summary>
        private static string MusicFloat =>
            Resources.Load<AudioClip>("Music/turn_float_epic") != null ? "turn_float_epic" : "tower_fall_a";

        /// <summary>
        /// The epic track uses FloatEpicTop. Otherwise the result is the fallback clip's length
        /// minus 6, at least 4, or 18 if the clip is missing. For example, a 30 s clip gives 24.
        /// </summary>
        private static float FloatResolve
        {
            get
            {
                if (MusicFloat == "turn_float_epic") return FloatEpicTop;
                AudioClip clip = Resources.Load<AudioClip>("Music/tower_fall_a");
                if (clip == null) return 18f;
                return Mathf.Max(4f, clip.length - 6f);
            }
        }

        private static void Stop(string loop)
        {
            // Sets the named loop to level 0 with the same call shape as FloatAway's underwater
            // fade, but with 14 as the last argument.
            SwingSfx.LoopAt(loop, 0f, null, 14f, 1f, 14f);
        }

        private Vector3 FloatEar(float side, float up)
        {
            // The ear position is offset from _filmEar by side and up, with a fixed depth of
            // SeaDrag.
            return _filmEar + new Vector3(side, up, SeaDrag);
        }
    }
}
