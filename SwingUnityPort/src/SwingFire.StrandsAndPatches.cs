/*
 * Simulates the fire-jet weapon: airborne fuel strands that fly, stick to surfaces or vans and are
 * drawn as lines, plus the burning fuel patches they leave behind. StepStrands moves each strand's
 * points and, on impact, splashes flames and turns the point into a stuck marker; Draw then
 * renders the live part of each strand and scatters flame, smoke and shimmer effects along it.
 * Gather refreshes the per-frame lists of nearby people, animals, rivals and vans that HitsSomeone
 * and TruckAlong test against, so it must run before those checks. AddFuel creates or grows
 * patches, and StepPatches burns them down, moves them with their host or the sea, and spreads
 * ignition between them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingFire : MonoBehaviour
    {
        /// <summary>
        /// Advances every point of every strand on both sides by dt, resolves impacts, drops
        /// expired points and recycles strands that have emptied out.
        /// </summary>
        private void StepStrands(float dt, Vector3 wind)
        {
            for (int side = 0; side < 2; side++)
            {
                System.Collections.Generic.List<Strand> strands = this._strands[side];
                // Walks backwards so RemoveAt(i) below does not shift strands that are still to be
                // visited.
                for (int i = strands.Count - 1; i >= 0; i--)
                {
                    Strand strand = strands[i];
                    System.Collections.Generic.List<JetPt> pts = strand.pts;
                    for (int j = 0; j < pts.Count; j++)
                    {
                        JetPt pt = pts[j];
                        // Age advances even for stuck points, so they still expire on the same
                        // schedule as flying ones.
                        pt.age += dt;
                        if (!pt.stuck)
                        {
                            Vector3 vel = pt.v;
                            vel.y -= SwingFire.Gravity * dt;
                            // Drag is quadratic: the velocity shrinks by Drag times its own speed
                            // times dt, so fast points slow much more than slow ones.
                            vel -= vel * (SwingFire.Drag * vel.magnitude * dt);
                            // Relaxes the velocity toward the wind at 30% of the difference per
                            // second, which makes older points drift downwind.
                            vel += (wind - vel) * (0.3f * dt);
                            Vector3 next = pt.p + vel * dt;
                            Vector3 step = next - pt.p;
                            float len = step.magnitude;
                            RaycastHit hit = default(RaycastHit);
                            // The raycast is skipped for near-zero steps, because step / len would
                            // divide by almost nothing.
                            bool hitEnv = len > 1E-05f && Physics.Raycast(pt.p, step / len, out hit, len, SwingFire.Env, QueryTriggerInteraction.Ignore);
                            // A van hit wins only if it comes before any environment hit along the
                            // step; truckT is a fraction of the step, so truckT * len converts it
                            // to a distance comparable with hit.distance.
                            if (this._nearTrucks.Count > 0 && this.TruckAlong(pt.p, next, out var van, out var truckT, out var truckN) && (!hitEnv || truckT * len < hit.distance))
                            {
                                Vector3 at = pt.p + step * truckT;
                                // Stuck points sit 0.06 off the surface so the line and effects
                                // are not buried in it.
                                pt.p = at + truckN * 0.06f;
                                // For stuck points the velocity field stores the surface normal
                                // instead; Draw passes it to Splash as the normal.
                                pt.v = truckN;
                                pt.stuck = true;
                                this.Splash(at, truckN, vel, 7);
                            }
                            else if (hitEnv)
                            {
                                pt.p = hit.point + hit.normal * 0.06f;
                                pt.v = hit.normal;
                                pt.stuck = true;
                                this.Splash(hit.point, hit.normal, vel, 7);
                            }
                            else
                            {
                                pt.p = next;
                                pt.v = vel;
                            }
                        }
                        // The modified copy has to be stored back into the list for the changes to
                        // persist.
                        pts[j] = pt;
                    }
                    // Counts only the leading run of too-old points, since the front of the list
                    // holds the oldest ones; an old point behind a younger one stays until it
                    // reaches the front.
                    int expired = 0;
                    while (expired < pts.Count && pts[expired].age > SwingFire.JetLife)
                    {
                        expired++;
                    }
                    if (expired > 0)
                    {
                        pts.RemoveRange(0, expired);
                    }
                    // A strand that received a point within the last 0.12 seconds is kept even
                    // with fewer than two points, so a jet that has only just started is not
                    // recycled.
                    bool fresh = Time.time - strand.lastAdd < 0.12f;
                    if (pts.Count < 2)
                    {
                        if (!fresh)
                        {
                            strand.line.enabled = false;
                            strand.line.positionCount = 0;
                            // The strand's line is blanked and the strand is parked in the spare
                            // list to be reused rather than destroyed.
                            this._spare.Add(strand);
                            strands.RemoveAt(i);
                        }
                    }
                    else
                    {
                        this.Draw(strand, wind);
                    }
                }
            }
        }
        /// <summary>
        /// Fills the shared _linePts buffer from the newest point backwards and pushes it into the
        /// strand's LineRenderer with widths and alpha taken from the end ages, then spawns
        /// particle effects along the strand.
        /// </summary>
        private void Draw(Strand s, Vector3 wind)
        {
            System.Collections.Generic.List<JetPt> pts = s.pts;
            // The buffer length caps how many points can be drawn, whatever the strand holds.
            int max = Mathf.Min(pts.Count, this._linePts.Length);
            int count = 0;
            for (int k = pts.Count - 1; k >= 0 && count < max; k--)
            {
                this._linePts[count++] = pts[k].p;
                if (pts[k].stuck)
                {
                    // The line stops at the newest stuck point, so older points beyond an impact
                    // are never joined to it.
                    break;
                }
            }
            if (count < 2)
            {
                s.line.enabled = false;
                return;
            }
            // headAge is the newest drawn point and tailAge the oldest, so the line starts at the
            // nozzle end.
            float headAge = pts[pts.Count - 1].age;
            float tailAge = pts[pts.Count - count].age;
            s.line.positionCount = count;
            s.line.SetPositions(this._linePts);
            s.line.startWidth = SwingFire.JetWidth(headAge);
            s.line.endWidth = SwingFire.JetWidth(tailAge);
            this._ga[0].time = 0f;
            this._ga[0].alpha = headAge / 1.05f;
            this._ga[1].time = 1f;
            // Only the tail alpha is clamped to 0..1; both ages are divided by 1.05 to give a 0..1
            // life fraction.
            this._ga[1].alpha = Mathf.Clamp01(tailAge / 1.05f);
            s.grad.SetKeys(this._gc, this._ga);
            s.line.colorGradient = s.grad;
            s.line.enabled = true;
            // Roughly 18 points per strand spawn effects each frame; with 54 points the stride is
            // 3.
            int stride = Mathf.Max(1, pts.Count / 18);
            // Starting at frameCount % stride rotates which points are sampled, so with stride 3
            // each point gets a turn every three frames.
            for (int k = Time.frameCount % stride; k < pts.Count; k += stride)
            {
                JetPt jetPt = pts[k];
                float life = jetPt.age / 1.05f;
                if (jetPt.stuck)
                {
                    // Stuck points occasionally spit a single small splash along their stored
                    // normal, with no incoming velocity.
                    if (Random.value < 0.35f)
                    {
                        this.Splash(jetPt.p, jetPt.v, Vector3.zero, 1);
                    }
                }
                else
                {
                    // Thresholds on the life fraction stage the effects: flames after 28% of the
                    // point's life, smoke after 60%, heat shimmer after 15%.
                    if (life > 0.28f)
                    {
                        this.Flame(jetPt.p + Random.insideUnitSphere * SwingFire.JetWidth(jetPt.age) * 0.3f, jetPt.v * 0.3f + Vector3.up * 1.2f + wind * 0.3f, 0.35f + SwingFire.JetWidth(jetPt.age) * 0.9f, Random.Range(0.3f, 0.55f));
                    }
                    if (life > 0.6f && Random.value < 0.18f)
                    {
                        this.Smoke(jetPt.p + Vector3.up * 0.4f, jetPt.v * 0.12f + Vector3.up * 1.4f + wind * 0.4f, 0.8f + SwingFire.JetWidth(jetPt.age), Random.Range(2.5f, 4.5f), 0.6f);
                    }
                    if (life > 0.15f && Random.value < 0.06f)
                    {
                        this.Shimmer(jetPt.p + Vector3.up * (0.3f + SwingFire.JetWidth(jetPt.age) * 0.6f), 0.8f + SwingFire.JetWidth(jetPt.age) * 1.2f);
                    }
                }
            }
            // The far end of the drawn line, the stuck point when there is one, is handed to
            // Consider.
            this.Consider(this._linePts[count - 1], 2.5f);
        }
        /// <summary>
        /// Sprays count flames outward across the surface plane at the impact point, biased along
        /// the tangential part of the incoming velocity and lifted off the surface.
        /// </summary>
        private void Splash(Vector3 at, Vector3 n, Vector3 v, int count)
        {
            // Up is used to build the tangent unless the normal is close to vertical, where the
            // cross product with up would collapse, so right is used instead.
            Vector3 side = Vector3.Cross(n, (Mathf.Abs(n.y) < 0.9f) ? Vector3.up : Vector3.right).normalized;
            Vector3 across = Vector3.Cross(n, side);
            // Only 35% of the along-surface component of the impact velocity carries into the
            // spray.
            Vector3 slide = Vector3.ProjectOnPlane(v, n) * 0.35f;
            for (int i = 0; i < count; i++)
            {
                float angle = Random.value * Mathf.PI * 2f;
                // Each flame gets a random direction around the normal at 1.5 to 4 speed, plus the
                // slide, a push of 0.3 to 1.2 along the normal and a fixed upward 0.8.
                Vector3 vel = (side * Mathf.Cos(angle) + across * Mathf.Sin(angle)) * Random.Range(1.5f, 4f) + slide + n * Random.Range(0.3f, 1.2f) + Vector3.up * 0.8f;
                this.Flame(at + n * 0.1f, vel, Random.Range(0.35f, 0.8f), Random.Range(0.3f, 0.6f));
            }
        }
        /// <summary>
        /// Builds the jet material once and caches it statically; if the custom shader is missing
        /// or unsupported, the shared flame material is cached instead and returned from then on.
        /// </summary>
        private static Material JetMaterial
        {
            get
            {
                if (_jetMat != null)
                {
                    return _jetMat;
                }
                Shader shader = Shader.Find("Swing/FireJet");
                if (shader != null && shader.isSupported)
                {
                    _jetMat = new Material(shader)
                    {
                        name = "FirePillar",
                        mainTexture = Turbulence()
                    };
                    // Sets the ramp and gain straight after creation so the material matches the
                    // current flame style.
                    ApplyJet();
                }
                else
                {
                    _jetMat = FlameMaterial;
                }
                return _jetMat;
            }
        }
        /// <summary>
        /// Writes the two flame-style parameters, only when the cached material exposes _Ramp, so
        /// the fallback material is left alone.
        /// </summary>
        private static void ApplyJet()
        {
            if (!(_jetMat == null) && _jetMat.HasProperty("_Ramp"))
            {
                _jetMat.SetFloat("_Ramp", (!_oldFlames) ? 1f : 0f);
                _jetMat.SetFloat("_Gain", _oldFlames ? 5f : 1.4f);
            }
        }
        /// <summary>
        /// Generates a tileable grayscale value-noise texture from three octaves of random grids,
        /// 8, 16 and 32 cells across 128 pixels, with weights summing to 1.
        /// </summary>
        private static Texture2D Turbulence()
        {
            // A fixed seed makes every call produce the same texture.
            System.Random rng = new System.Random(911);
            int[] sizes = new int[3] { 8, 16, 32 };
            float[] weights = new float[3] { 0.55f, 0.3f, 0.15f };
            float[][] grids = new float[sizes.Length][];
            for (int i = 0; i < sizes.Length; i++)
            {
                float[] grid = (grids[i] = new float[sizes[i] * sizes[i]]);
                for (int j = 0; j < grid.Length; j++)
                {
                    grid[j] = (float)rng.NextDouble();
                }
            }
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float sum = 0f;
                    for (int octave = 0; octave < sizes.Length; octave++)
                    {
                        int size = sizes[octave];
                        // Maps the pixel into grid cells: for size 8 and x = 100, fx = 6.25, so x0
                        // = 6 and tx = 0.25.
                        float fx = (float)x / 128f * (float)size;
                        float fy = (float)y / 128f * (float)size;
                        int x0 = (int)fx;
                        int y0 = (int)fy;
                        float tx = fx - (float)x0;
                        float ty = fy - (float)y0;
                        // Smoothstep easing removes visible creases at cell borders; tx = 0.25
                        // becomes 0.15625.
                        tx = tx * tx * (3f - 2f * tx);
                        ty = ty * ty * (3f - 2f * ty);
                        // The modulo wraps the last cell back to the first, so at size 8 and x =
                        // 127 the neighbours are cells 7 and 0 and the texture tiles seamlessly
                        // under Repeat wrapping.
                        int x1 = (x0 + 1) % size;
                        int y1 = (y0 + 1) % size;
                        float c00 = grids[octave][y0 * size + x0];
                        float c10 = grids[octave][y0 * size + x1];
                        float c01 = grids[octave][y1 * size + x0];
                        float c11 = grids[octave][y1 * size + x1];
                        sum += Mathf.Lerp(Mathf.Lerp(c00, c10, tx), Mathf.Lerp(c01, c11, tx), ty) * weights[octave];
                    }
                    // The clamp protects the byte cast in case the weighted sum rounds above 1.
                    byte shade = (byte)(Mathf.Clamp01(sum) * 255f);
                    pixels[y * 128 + x] = new Color32(shade, shade, shade, byte.MaxValue);
                }
            }
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, mipChain: true, linear: true)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            tex.SetPixels32(pixels);
            // Uploads with mipmaps and drops the CPU-side copy, so the pixels cannot be read back
            // afterwards.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }
        /// <summary>
        /// Rebuilds the lists of candidates near the player that the fire can reach this frame,
        /// locating the player motor, bystanders and opponent director lazily on first use.
        /// </summary>
        private void Gather()
        {
            this._nearCivs.Clear();
            this._nearOpps.Clear();
            if (this._motor == null)
            {
                this._motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            }
            if (this._civs == null)
            {
                this._civs = SwingBystanders.Instance;
            }
            if (this._dir == null)
            {
                this._dir = Object.FindFirstObjectByType<SwingOpponentDirector>();
            }
            // Without a player motor there is no centre to measure from, so the method returns
            // with the civilian and opponent lists empty.
            if (this._motor == null)
            {
                return;
            }
            Vector3 position = this._motor.transform.position;
            if (this._civs != null)
            {
                foreach (SwingBystanders.Civ civ in this._civs.Civs)
                {
                    // 3600 is 60 squared, so people are kept within 60 units of the player; the
                    // same 60 is passed to the animal and seated-civilian queries below.
                    if (civ != null && civ.root != null && civ.root.gameObject.activeSelf && (civ.chest / U - position).sqrMagnitude < 3600f)
                    {
                        this._nearCivs.Add(civ);
                    }
                }
            }
            if (this._dir != null && this._dir.Opponents != null)
            {
                foreach (SwingOpponent opponent in this._dir.Opponents)
                {
                    if (opponent != null && !SwingOpponentDirector.Off(opponent) && !opponent.corpseRemoved && !opponent.vanPassenger && (opponent.N[1].pos / U - position).sqrMagnitude < 3600f)
                    {
                        this._nearOpps.Add(opponent);
                    }
                }
            }
            this._nearActors.Clear();
            for (int i = 0; i < SwingActor.All.Count; i++)
            {
                SwingActor actor = SwingActor.All[i];
                if (actor != null && actor.Takes && (actor.Body - position).sqrMagnitude < 3600f)
                {
                    this._nearActors.Add(actor);
                }
            }
            SwingRival live = SwingRival.Live;
            this._nearRival = (live != null && live.Takes && (live.ChestPos / U - position).sqrMagnitude < 3600f) ? live : null;
            this._nearAnimals.Clear();
            SwingAnimals.Burnable(position, 60f, this._nearAnimals);
            // Appends seated civilians to the list that was filled above rather than replacing it.
            SwingBystanders.SeatedCivs(position, 60f, this._nearCivs);
            this._nearTrucks.Clear();
            IReadOnlyList<SwingVan> vans = SwingVanController.AllVans;
            for (int k = 0; vans != null && k < vans.Count; k++)
            {
                SwingVan van = vans[k];
                // Vans use a wider 70-unit radius (4900); army vans, unbuilt or inactive vans and
                // vans without bodywork are excluded.
                if (van != null && van.bodywork && !van.army && van.initialized && van.root != null && van.root.gameObject.activeInHierarchy && (van.root.position - position).sqrMagnitude < 4900f)
                {
                    this._nearTrucks.Add(van);
                }
            }
        }
        /// <summary>
        /// Tests one fire segment against the gathered targets and burns the first one it touches,
        /// returning true so the caller knows the segment was stopped.
        /// </summary>
        private bool HitsSomeone(Vector3 a, Vector3 b, bool player)
        {
            foreach (SwingBystanders.Civ nearCiv in this._nearCivs)
            {
                Vector3 chest = nearCiv.chest / U;
                // People are probed at the chest and 0.7 below it; 0.1764 is 0.42 squared, so the
                // segment must pass within about 0.42 of either point.
                if (SwingFire.SegDist2(chest, a, b) < 0.17639999f || SwingFire.SegDist2(chest + Vector3.down * 0.7f, a, b) < 0.17639999f)
                {
                    this.BurnCiv(nearCiv, player);
                    return true;
                }
            }
            foreach (SwingOpponent nearOpp in this._nearOpps)
            {
                Vector3 chest = nearOpp.N[1].pos / U;
                if (SwingFire.SegDist2(chest, a, b) < 0.17639999f || SwingFire.SegDist2(chest + Vector3.down * 0.7f, a, b) < 0.17639999f)
                {
                    this.BurnOpp(nearOpp, player);
                    return true;
                }
            }
            // Actors can only be burned by the player's own fire.
            if (player)
            {
                foreach (SwingActor nearActor in this._nearActors)
                {
                    if (!(nearActor == null))
                    {
                        Vector3 body = nearActor.Body;
                        if (SwingFire.SegDist2(body, a, b) < 0.17639999f || SwingFire.SegDist2(body + Vector3.down * 0.7f, a, b) < 0.17639999f)
                        {
                            this.BurnActor(nearActor, player);
                            return true;
                        }
                    }
                }
            }
            for (int i = 0; i < this._nearAnimals.Count; i++)
            {
                SwingGoreBody animal = this._nearAnimals[i];
                if (animal != null && !animal.Gone && animal.There)
                {
                    // Animal hit radius scales with their size but never drops below 0.25; Reach 2
                    // gives 0.9.
                    float reach = Mathf.Max(0.25f, animal.Reach * 0.45f);
                    if (SwingFire.SegDist2(animal.Middle, a, b) < reach * reach)
                    {
                        this.BurnAnimal(animal, player);
                        return true;
                    }
                }
            }
            if (SwingAnimals.Flocks.Count > 0)
            {
                // Flocks are burned as a side effect and never stop the segment, so checking
                // continues to the rival and the player.
                SwingAnimals.FireOnFlocks(a, b, 0.15f, player);
            }
            if (this._nearRival != null)
            {
                Vector3 chest = this._nearRival.ChestPos / U;
                if (SwingFire.SegDist2(chest, a, b) < 0.17639999f || SwingFire.SegDist2(chest + Vector3.down * 0.7f, a, b) < 0.17639999f)
                {
                    this.BurnRival(this._nearRival, player);
                    return true;
                }
            }
            // The player can only be hit by fire that is not their own, and not at all while
            // Fireproof is set.
            if (!SwingFire.Fireproof && !player && this._motor != null && SwingFire.SegDist2(this._motor.transform.position + Vector3.up * 1.1f, a, b) < 0.17639999f)
            {
                this.BurnPlayer();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the squared distance from p to the nearest point on segment a–b; the denominator
        /// floor makes a zero-length segment measure the distance to a.
        /// </summary>
        private static float SegDist2(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1E-06f, ab.sqrMagnitude));
            return (a + ab * t - p).sqrMagnitude;
        }
        /// <summary>
        /// Applies a fuel drop that hit a collider: heats the vehicle or lights an army truck,
        /// kindles any breakable, then leaves a fuel patch fixed to whatever object was hit.
        /// </summary>
        private void Stick(RaycastHit hit, Drop d)
        {
            // car and stuff can both be set when a breakable sits on a vehicle, so both get
            // heated.
            Transform on = this.ThingOf(hit.collider, out var car, out var stuff);
            if (car != null && car.truck != null && car.truck.army)
            {
                SwingArmyTrucks.Flame(car.truck);
            }
            else if (car != null)
            {
                SwingCarFire.Heat(car, 0.045f * d.fuel, d.player);
            }
            if (stuff != null)
            {
                this.Kindle(stuff, 0.1f * d.fuel, d.player);
            }
            this.AddFuel(hit.point, hit.normal, on, d.fuel, d.lit, d.player, false);
        }
        /// <summary>
        /// Same as Stick for a van hit found by TruckAlong, anchoring the patch to the van's root.
        /// </summary>
        private void StickTruck(SwingVan v, Vector3 at, Vector3 n, Drop d)
        {
            SwingCarFire.Heat(v.AsCar(), 0.045f * d.fuel, d.player);
            this.AddFuel(at, n, v.root, d.fuel, d.lit, d.player, false);
        }
        /// <summary>
        /// Finds the nearest near-by van box crossed by segment a–b using the slab method in each
        /// van's local space, returning the fraction along the segment and the world normal of the
        /// entered face.
        /// </summary>
        private bool TruckAlong(Vector3 a, Vector3 b, out SwingVan v, out float t, out Vector3 n)
        {
            v = null;
            // t starts at 1, so only hits within the segment count and each accepted hit must be
            // nearer than the last.
            t = 1f;
            n = Vector3.up;
            // Box transforms are cached per frame so many segments in one frame do not recompute
            // them.
            if (this._truckBoxesAt != Time.frameCount)
            {
                this._truckBoxesAt = Time.frameCount;
                this._truckBoxes.Clear();
                for (int i = 0; i < this._nearTrucks.Count; i++)
                {
                    SwingVan van = this._nearTrucks[i];
                    if (van != null && !(van.root == null) && van.initialized && van.root.gameObject.activeInHierarchy)
                    {
                        this._truckBoxes.Add(new TruckBox
                        {
                            v = van,
                            toLocal = van.root.worldToLocalMatrix,
                            c = van.BoxMidLocal,
                            h = van.BoxHalfM
                        });
                    }
                }
            }
            int axis = -1;
            float sign = 0f;
            for (int j = 0; j < this._truckBoxes.Count; j++)
            {
                TruckBox box = this._truckBoxes[j];
                Vector3 from = box.toLocal.MultiplyPoint3x4(a) - box.c;
                Vector3 dir = box.toLocal.MultiplyPoint3x4(b) - box.c - from;
                float tIn = 0f;
                float tOut = 1f;
                int inAxis = -1;
                float inSign = 0f;
                bool inside = true;
                for (int k = 0; k < 3 && inside; k++)
                {
                    float start = from[k];
                    float delta = dir[k];
                    float half = box.h[k];
                    if (Mathf.Abs(delta) < 1E-07f)
                    {
                        if (start < 0f - half || start > half)
                        {
                            inside = false;
                        }
                        continue;
                    }
                    float t0 = (0f - half - start) / delta;
                    float t1 = (half - start) / delta;
                    // Moving toward +axis the segment enters through the -half face, so the normal
                    // is -1; when the ends swap it enters through +half and the normal is +1. For
                    // from.x = -3, half 1 and delta 4, it enters the -x face at t = 0.5.
                    float faceSign = -1f;
                    if (t0 > t1)
                    {
                        float swap = t0;
                        t0 = t1;
                        t1 = swap;
                        faceSign = 1f;
                    }
                    if (t0 > tIn)
                    {
                        tIn = t0;
                        inAxis = k;
                        inSign = faceSign;
                    }
                    if (t1 < tOut)
                    {
                        tOut = t1;
                    }
                    if (tIn > tOut)
                    {
                        inside = false;
                    }
                }
                // inAxis stays -1 when the segment starts inside the box, so a point already
                // inside a van never counts as a new hit.
                if (inside && inAxis >= 0 && !(tIn >= t))
                {
                    t = tIn;
                    v = box.v;
                    axis = inAxis;
                    sign = inSign;
                }
            }
            if (v == null)
            {
                return false;
            }
            Vector3 normal = Vector3.zero;
            normal[axis] = sign;
            // Only the van's rotation applies to the face normal.
            n = v.root.TransformDirection(normal);
            return true;
        }
        /// <summary>
        /// Heats every eligible van whose box surface lies within radius of the point, using a
        /// centre distance of radius plus 7 as a cheap first cull.
        /// </summary>
        private static void HeatTrucks(Vector3 at, float radius, float heat, bool player)
        {
            IReadOnlyList<SwingVan> allVans = SwingVanController.AllVans;
            if (allVans == null)
            {
                return;
            }
            float reach2 = (radius + 7f) * (radius + 7f);
            for (int i = 0; i < allVans.Count; i++)
            {
                SwingVan van = allVans[i];
                if (van != null && van.bodywork && !van.army && van.initialized && !(van.root == null) && van.root.gameObject.activeInHierarchy && !((van.root.position - at).sqrMagnitude > reach2) && !((van.NearestOnBox(at) - at).sqrMagnitude > radius * radius))
                {
                    SwingCarFire.Heat(van.AsCar(), heat, player);
                }
            }
        }
        /// <summary>
        /// Merges fuel into a nearby patch on the same object and of the same water kind, or
        /// otherwise creates a new patch, evicting the lowest-fuel patch once 320 exist.
        /// </summary>
        private void AddFuel(Vector3 at, Vector3 n, Transform on, float fuel, bool lit, bool player, bool water)
        {
            for (int i = 0; i < this._patches.Count; i++)
            {
                Patch patch = this._patches[i];
                if (!(patch.on != on) && patch.water == water)
                {
                    // A patch absorbs drops within 60% of its size, never less than 0.35.
                    float reach = Mathf.Max(0.35f, patch.size * 0.6f);
                    if (!((patch.pos - at).sqrMagnitude > reach * reach))
                    {
                        patch.fuel = Mathf.Min(patch.fuel + fuel, 40f);
                        // Growth adds area: a 0.28 patch taking 2 fuel becomes sqrt(0.0784 + 0.1),
                        // about 0.42, capped at 4 on water and 2.4 elsewhere.
                        patch.size = Mathf.Min(Mathf.Sqrt(patch.size * patch.size + 0.05f * fuel), water ? 4f : 2.4f);
                        patch.maxSize = Mathf.Max(patch.maxSize, patch.size);
                        // Lit and player flags only ever turn on when fuel merges.
                        patch.lit |= lit;
                        patch.player |= player;
                        return;
                    }
                }
            }
            if (this._patches.Count >= 320)
            {
                int weakest = 0;
                for (int j = 1; j < this._patches.Count; j++)
                {
                    if (this._patches[j].fuel < this._patches[weakest].fuel)
                    {
                        weakest = j;
                    }
                }
                this._patches.RemoveAt(weakest);
            }
            Patch item = new Patch
            {
                on = on,
                water = water,
                fuel = fuel,
                size = 0.28f,
                maxSize = 0.28f,
                lit = lit,
                player = player,
                local = ((on != null) ? on.InverseTransformPoint(at) : at),
                localN = ((on != null) ? on.InverseTransformDirection(n) : n),
                pos = at,
                n = n,
                spreadAt = Time.time + Random.Range(0.05f, 0.3f)
            };
            this._patches.Add(item);
        }
        /// <summary>
        /// Advances every patch: follows its host or the sea, drowns it, evaporates or burns its
        /// fuel, emits fire and heat, and every 0.1 seconds spreads flame to unlit neighbours.
        /// </summary>
        private void StepPatches(float dt, Vector3 wind, float now)
        {
            float rain = Mathf.Clamp01(SwingWeather.Rain + SwingWeather.Storm * 0.5f);
            for (int k = this._patches.Count - 1; k >= 0; k--)
            {
                Patch patch = this._patches[k];
                // ReferenceEquals tells patches that never had a host from those whose host was
                // since destroyed, which Unity's == reports as null; the latter are removed.
                if (!ReferenceEquals(patch.on, null))
                {
                    if (patch.on == null)
                    {
                        this._patches.RemoveAt(k);
                        continue;
                    }
                    patch.pos = patch.on.TransformPoint(patch.local);
                    patch.n = patch.on.TransformDirection(patch.localN);
                }
                if (patch.water)
                {
                    // Water patches drift with the horizontal wind at 6% and ride the sea surface
                    // 0.03 above it.
                    patch.local += new Vector3(wind.x, 0f, wind.z) * 0.06f * dt;
                    patch.pos = new Vector3(patch.local.x, SwingFire.SeaAt(patch.local) + 0.03f, patch.local.z);
                    patch.n = Vector3.up;
                }
                else if (patch.pos.y < 0.42899418f && !SwingOcean.IsLand(patch.pos.x * U, patch.pos.z * U) && patch.pos.y < SwingFire.SeaAt(patch.pos) - 0.1f)
                {
                    if (patch.lit)
                    {
                        this.Hiss(patch.pos, patch.size);
                    }
                    this._patches.RemoveAt(k);
                    continue;
                }
                if (!patch.lit)
                {
                    // Unlit fuel evaporates very slowly, at 0.004 per second.
                    patch.fuel -= dt * 0.004f;
                    if (patch.fuel <= 0f)
                    {
                        this._patches.RemoveAt(k);
                    }
                    continue;
                }
                float wet = rain;
                if (wet > 0f && !patch.water)
                {
                    // The shelter test is done once per patch and cached: 0 means unchecked, 1
                    // sheltered and dry, 2 exposed.
                    if (patch.roof == 0)
                    {
                        patch.roof = (SwingDam.Holds(patch.pos) ? ((byte)1) : ((byte)2));
                    }
                    if (patch.roof == 1)
                    {
                        wet = 0f;
                    }
                }
                // Burn rate is 0.7 per second on water and 1 + 3.5 × wet elsewhere, so heavy rain
                // makes a patch burn out up to 4.5 times faster.
                patch.fuel -= dt * (patch.water ? 0.7f : (1f + wet * 3.5f));
                // Visible size shrinks as fuel runs low: at 0.6 fuel the factor is 0.5 + 0.15 =
                // 0.65.
                float size = patch.size * Mathf.Clamp01(patch.fuel / 1.2f + 0.15f);
                if (patch.fuel <= 0f)
                {
                    if (!patch.water)
                    {
                        // Burnt-out ground patches leave a mark; water patches leave nothing.
                        this.Mark(patch);
                    }
                    this._patches.RemoveAt(k);
                }
                else
                {
                    if (SwingFire.Fluid && size > 0.55f)
                    {
                        SwingFluidFire.Feed(patch.pos + patch.n * 0.15f, size * 0.55f, JetLife, 2.4f + size * 2.1f, 1.2f, 0.6f);
                    }
                    this.Emit(patch, size, dt, wind);
                    if (now >= patch.spreadAt)
                    {
                        // Heat pulses repeat every 0.35 seconds.
                        patch.spreadAt = now + 0.35f;
                        this.HeatAround(patch.pos + patch.n * 0.2f, size * 0.55f + 0.3f, 0.35f * size, patch.player);
                    }
                    this.Consider(patch.pos, size * 2.2f + 0.8f);
                }
            }
            // The spread pass is throttled to once every 0.1 seconds of game time.
            if (!(now >= this._runAt))
            {
                return;
            }
            this._runAt = now + 0.1f;
            for (int i = 0; i < this._patches.Count; i++)
            {
                Patch burning = this._patches[i];
                if (!burning.lit)
                {
                    continue;
                }
                for (int j = 0; j < this._patches.Count; j++)
                {
                    Patch other = this._patches[j];
                    if (!other.lit)
                    {
                        // Two patches touch when their centres are closer than the sum of their
                        // sizes plus 0.45; a newly lit patch can spread on in the same pass once
                        // the outer loop reaches it.
                        float reach = burning.size + other.size + 0.45f;
                        if (!((burning.pos - other.pos).sqrMagnitude >= reach * reach))
                        {
                            other.lit = true;
                            other.player |= burning.player;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Draws a patch as a disc of fire at half its size, carrying the host's velocity for
        /// attached patches, and adds a burning effect just above it.
        /// </summary>
        private void Emit(Patch p, float size, float dt, Vector3 wind)
        {
            Burn(Shape.Disc, p.pos, p.n, new Vector3(size * 0.5f, 0f, 0f), Quaternion.identity, null, null, ReferenceEquals(p.on, null) ? Vector3.zero : this.VelOf(p, p.pos, dt), Mathf.Max(size, 0.15f), 1f, SwingFire.Fuel.Fuel, dt, false);
            SwingFx.Burning(p.pos + p.n * 0.05f, p.n, size, dt);
        }
        /// <summary>
        /// Maps a hit collider to the transform a patch should attach to, preferring a vehicle
        /// root, then a breakable, then a rigidbody; the breakable is still returned alongside a
        /// vehicle.
        /// </summary>
        private Transform ThingOf(Collider c, out SwingTraffic.Car car, out SwingBreakable stuff)
        {
            car = null;
            stuff = null;
            if (c == null)
            {
                return null;
            }
            stuff = c.GetComponentInParent<SwingBreakable>();
            car = this.CarOf(c.transform);
            if (car != null)
            {
                return car.root;
            }
            if (stuff != null)
            {
                return stuff.transform;
            }
            Rigidbody body = c.attachedRigidbody;
            if (body != null)
            {
                return body.transform;
            }
            return null;
        }
        /// <summary>
        /// Finds the vehicle record owning a transform: army trucks are checked directly by
        /// parentage, then the transform and up to six ancestors are looked up in a root map
        /// rebuilt at most once per second.
        /// </summary>
        private SwingTraffic.Car CarOf(Transform t)
        {
            if (Time.time - this._carRootsAt > 1f)
            {
                this._carRootsAt = Time.time;
                this._carRoots.Clear();
                SwingTraffic traffic = SwingTraffic.Instance;
                if (traffic != null)
                {
                    foreach (SwingTraffic.Car car in traffic.Cars)
                    {
                        if (car != null && car.root != null)
                        {
                            // Later sources overwrite earlier ones with the same root, so vans win
                            // over traffic, cruisers and responders.
                            this._carRoots[car.root] = car;
                        }
                    }
                }
                IReadOnlyList<SwingCopCars.Cruiser> allCruisers = SwingCopCars.AllCruisers;
                if (allCruisers != null)
                {
                    foreach (SwingCopCars.Cruiser cruiser in allCruisers)
                    {
                        if (cruiser != null && cruiser.shell != null && cruiser.shell.root != null)
                        {
                            this._carRoots[cruiser.shell.root] = cruiser.shell;
                        }
                    }
                }
                // _responders is a scratch list filled here and cleared once copied into the map.
                SwingStoreResponders.Shells(this._responders);
                foreach (SwingTraffic.Car responder in this._responders)
                {
                    if (responder.root != null)
                    {
                        this._carRoots[responder.root] = responder;
                    }
                }
                this._responders.Clear();
                IReadOnlyList<SwingVan> vans = SwingVanController.AllVans;
                for (int i = 0; vans != null && i < vans.Count; i++)
                {
                    if (vans[i] != null && vans[i].bodywork && vans[i].root != null)
                    {
                        this._carRoots[vans[i].root] = vans[i].AsCar();
                    }
                }
            }
            IReadOnlyList<SwingVan> armyTrucks = SwingArmy.Trucks;
            // Army trucks bypass the cache and are checked on every call.
            for (int k = 0; k < armyTrucks.Count; k++)
            {
                SwingVan van = armyTrucks[k];
                if (van != null && van.root != null && t != null && t.IsChildOf(van.root))
                {
                    return van.AsCar();
                }
            }
            // The walk stops after seven levels, so a collider nested deeper below a vehicle root
            // is not matched.
            for (int depth = 0; depth < 7 && t != null; depth++, t = t.parent)
            {
                if (this._carRoots.TryGetValue(t, out var value))
                {
                    return value;
                }
            }
            return null;
        }
    }
}
