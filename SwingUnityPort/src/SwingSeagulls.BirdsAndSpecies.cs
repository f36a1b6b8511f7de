/*
 * Builds the gulls of this flock system at runtime and keeps them in per-species pools.
 * EnsureParts runs once to create the shared body material, the feather material, the species
 * table and every species' meshes. MakeBird then takes a bird from that species' spare stack, or
 * builds one with NewBird, and resets all of its motion state; Release deactivates a bird and
 * pushes it back onto the stack. Carcass turns a live bird into loose pieces driven by a
 * SwingGoreBody. When that body stops being limp, Rejoin tries to launch a fresh bird of the same
 * species into the nearest live flock and drop the carcass. Fine swaps wing meshes between plain
 * and feathered versions by viewing distance, and FeatherPaint colours the feathered meshes for
 * each species.
 */
using UnityEngine;

namespace Swing.UnityPort {
    public partial class SwingSeagulls {
        // Five looks: bull-headed ring-billed, heavy herring, young gull, black-headed, and the great black-backed.
        // Each is built at runtime.
        private SwingPigeons.Fallen.Body Carcass(Bird b) {
            // Every piece is made by SwingPigeons.Fallen.Piece under a new host object placed at
            // the bird's root, with the matching live part passed in alongside; the species' k
            // scales all joint offsets below.
            Species s = _sp[b.sp];
            float k = s.k;
            bool shadows = b.shadows;
            GameObject host = new GameObject("Gull (dead)");
            Transform ground = host.transform;
            ground.position = b.root.position;
            Material m = _mat;
            // The body piece uses the tucked mesh, which has no legs, because LegPiece adds each
            // leg as its own piece.
            Transform body = SwingPigeons.Fallen.Piece(ground, "Body", s.tucked, m, b.body.transform, shadows);
            Transform head = SwingPigeons.Fallen.Piece(ground, "Head", s.head, m, b.head, shadows);
            // Feathered wings are used only if the live bird was already showing them, the feather
            // material exists and the species has feather meshes. Checking armFR alone covers all
            // four, since BuildMeshes creates them together.
            bool fine = b.fine && _featherMat != null && s.armFR != null;
            Material fm = fine ? _featherMat : m;
            Transform armL = SwingPigeons.Fallen.Piece(ground, "ArmL", fine ? s.armFL : s.armL, fm, b.armL, shadows);
            Transform handL = SwingPigeons.Fallen.Piece(ground, "HandL", fine ? s.handFL : s.handL, fm, b.handL, shadows);
            Transform armR = SwingPigeons.Fallen.Piece(ground, "ArmR", fine ? s.armFR : s.armR, fm, b.armR, shadows);
            Transform handR = SwingPigeons.Fallen.Piece(ground, "HandR", fine ? s.handFR : s.handR, fm, b.handR, shadows);
            Transform legL = LegPiece(ground, b, s, -1f, shadows);
            Transform legR = LegPiece(ground, b, s, 1f, shadows);
            // Joint points in body and head local space, scaled by k so they fit each species; for
            // the herring, k = 1.24 puts the tail point at z = -0.248.
            Vector3 jBody = new Vector3(0f, 0f, -0.04f) * k;
            Vector3 jBreast = new Vector3(0f, -0.005f, 0.07f) * k;
            Vector3 jTail = new Vector3(0f, 0.01f, -0.2f) * k;
            Vector3 jHead = new Vector3(0f, 0.013f, 0.03f) * k;
            // Wing tips use hand length and span rather than k, because wing meshes are sized from
            // span (hand = 0.3 * span). For the laughing gull, span 0.86 puts the tip at x =
            // 0.258.
            Vector3 tipR = new Vector3(s.hand, 0f, -0.096f * s.span);
            Vector3 tipL = new Vector3(-s.hand, 0f, -0.096f * s.span);
            // The foot point is the ankle of the standing body mesh, (0.024, -0.1, 0.012) * k,
            // minus the hip offset, because leg pieces sit at the hip. For k = 1, x is 0.003;
            // footL mirrors it to -0.003.
            Vector3 footR = new Vector3(0.024f * k - s.hip.x, -0.1f * k - s.hip.y, 0.012f * k - s.hip.z);
            Vector3 footL = new Vector3(-footR.x, footR.y, footR.z);
            SwingGoreBody gore = new SwingGoreBody(PlanOf(b.sp), ground, "a gull", -1f) { coat = Plumage(s) };
            // Fills the node array from the pieces' current transforms, using the same indices as
            // the Drive calls: body 0, 1 and 4, head 2 and 3, left wing 5 to 7, right wing 8 to
            // 10, feet 11 and FarTarget.
            gore.ReadNodes = delegate (Vector3[] n) {
                n[0] = body.TransformPoint(jBody);
                n[1] = body.TransformPoint(jBreast);
                n[4] = body.TransformPoint(jTail);
                n[2] = head.position;
                n[3] = head.TransformPoint(jHead);
                n[5] = armL.position;
                n[6] = handL.position;
                n[7] = handL.TransformPoint(tipL);
                n[8] = armR.position;
                n[9] = handR.position;
                n[10] = handR.TransformPoint(tipR);
                n[11] = legL.TransformPoint(footL);
                n[FarTarget] = legR.TransformPoint(footR);
            };
            // Each Drive ties a piece to a pair of node indices. Both legs hang from node 0, the
            // body node, to their own foot node, and only the body call passes true.
            gore.Drive(body, 0, 1, true);
            gore.Drive(head, 2, 3, false);
            gore.Drive(armL, 5, 6, false);
            gore.Drive(handL, 6, 7, false);
            gore.Drive(armR, 8, 9, false);
            gore.Drive(handR, 9, 10, false);
            gore.Drive(legL, 0, 11, false);
            gore.Drive(legR, 0, FarTarget, false);
            // The water level is looked up once, from the host's starting position.
            gore.WaterAt = SwingPigeons.Fallen.WaterFor(ground.position);
            SwingPigeons.Fallen.Body back = new SwingPigeons.Fallen.Body {
                go = host,
                body = gore,
                made = Time.time,
                kind = b.sp
            };
            // When the gore body is gone, the same record that is returned here is handed back to
            // _fallen.
            gore.OnGone = delegate {
                _fallen.Gone(back);
            };
            // Only the change back to not limp matters: the gull then tries to fly off through
            // Rejoin. Going limp does nothing here.
            gore.OnLimp = delegate (SwingGoreBody x, bool limp) {
                if (!limp) {
                    Rejoin(back);
                }
            };
            SwingReplay.Adopt(host);
            return back;
        }

        private Transform LegPiece(Transform root, Bird b, Species s, float side, bool shadows) {
            // side > 0 picks the right leg and any other value picks the left.
            Transform real = side > 0f ? b.legR : b.legL;
            Mesh m = side > 0f ? s.legR : s.legL;
            string name = side > 0f ? "LegR" : "LegL";
            // With legsAs set to 1 and a live leg present, the piece is built from that leg.
            // Otherwise it is placed by hand from the hip.
            if (b.legsAs == 1 && real != null) {
                return SwingPigeons.Fallen.Piece(root, name, m, _mat, real, shadows);
            }
            // The hip offset is mirrored by side and taken to world space through the bird's root.
            Vector3 loc = new Vector3(side * s.hip.x, s.hip.y, s.hip.z);
            // The leg is tilted forward by 95° * (1 - legW). legW 1 (standing) gives no tilt, 0.5
            // gives 47.5° and 0 gives 95°.
            Quaternion rot = b.root.rotation * Quaternion.Euler(95f * (1f - b.legW), 0f, 0f);
            // Its height shrinks from full at legW 1 to 0.35 at legW 0, on top of the root's x
            // scale, so a tucked leg comes out short.
            Vector3 scale = b.root.lossyScale.x * new Vector3(1f, Mathf.Lerp(0.35f, 1f, b.legW), 1f);
            return SwingPigeons.Fallen.Piece(root, name, m, _mat, b.root.TransformPoint(loc), rot, scale, shadows);
        }

        private void Rejoin(SwingPigeons.Fallen.Body c) {
            SwingGoreBody gore = c.body;
            // Does nothing if the gore body is missing, dead or gone.
            if (gore == null || gore.Dead || gore.Gone) {
                return;
            }
            Vector3 at = gore.RootNow;
            Flock to = null;
            // The search starts at 150 squared, so only flocks whose centre lies within 150 units
            // count. Flocks that are gone or empty are skipped, and squared distances are compared
            // to avoid square roots.
            float best = 150f * 150f;
            for (int i = 0; i < _flocks.Count; i++) {
                Flock f = _flocks[i];
                if (f.gone || f.birds.Count == 0) {
                    continue;
                }
                float d2 = (f.c - at).sqrMagnitude;
                if (d2 < best) {
                    best = d2;
                    to = f;
                }
            }
            // With no flock in range, or no motor or species table, the body falls back to a
            // carcass: zero vector and gore.LastHitByHim are passed through, and the function
            // returns.
            if (to == null || _motor == null || _sp == null) {
                gore.Carcass(Vector3.zero, gore.LastHitByHim);
                return;
            }
            // A pooled bird is taken with the flock's shadow setting. MakeBird leaves it landed
            // and standing, so the lines below override that for flight from the carcass spot.
            Bird b = MakeBird(c.kind, to.shadows);
            Vector3 me = _motor.transform.position;
            // The launch direction is horizontal and away from the motor. Within 0.1 units
            // (squared length 0.01) it falls back to world forward rather than normalising a
            // near-zero vector.
            Vector3 away = at - me;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            b.pos = at;
            b.yaw = gore.FacingNow;
            b.airborne = true;
            b.landed = false;
            b.fold = 0f;
            b.sitW = 0f;
            b.legW = 0f;
            b.wb.phase = Random.value;
            // Launch speed: 3 to 5 away plus 4 to 6 up. For example, 4 away and 5 up gives a speed
            // of about 6.4.
            b.vel = away * Random.Range(3f, 5f) + Vector3.up * Random.Range(4f, 6f);
            b.flapFor = Random.Range(1.4f, 2.4f);
            b.nextFlap = Time.time + Random.Range(3f, 7f);
            // The bird aims for a random slot in the flock and is wet if the flock sits on water.
            // With no slots, it targets the carcass spot with its current facing and keeps wet
            // false from MakeBird.
            if (to.slots.Count > 0) {
                int k = Random.Range(0, to.slots.Count);
                b.slot = to.slots[k];
                b.slotYaw = to.slotYaws[k];
                b.wet = to.site == Site.Water;
            } else {
                b.slot = at;
                b.slotYaw = b.yaw;
            }
            to.birds.Add(b);
            // An idle (default) or floating flock is scattered from the motor's position, and a
            // kiting flock gets PeelOff with true. Other states are left as they are.
            if (to.state == default(State) || to.state == State.Float) {
                Scatter(to, me);
            } else if (to.state == State.Kite) {
                PeelOff(to, me, true);
            }
            // The carcass leaves _fallen only after its replacement bird has been added.
            _fallen.Drop(c);
        }

        private int PickSpecies() {
            // Weighted pick: shares are subtracted from a random value until it reaches zero. The
            // shares 0.50, 0.26, 0.13, 0.08 and 0.03 add up to 1, so r = 0.7 leaves 0.2 after the
            // first species and -0.06 after the second, and returns 1.
            float r = Random.value;
            for (int i = 0; i < _sp.Length; i++) {
                r -= _sp[i].share;
                if (r <= 0f) {
                    return i;
                }
            }
            // Reached only if float rounding leaves r just above zero. It returns the first
            // species, the most common one.
            return 0;
        }

        private Bird MakeBird(int sp, bool shadows) {
            // Reuses a bird from this species' stack, or builds one. It then reactivates the bird
            // and resets every motion field, so nothing from an earlier life carries over.
            Species s = _sp[sp];
            Bird b = _spare[sp].Count > 0 ? _spare[sp].Pop() : NewBird(sp);
            b.go.SetActive(true);
            b.pos = Vector3.zero;
            b.vel = Vector3.zero;
            b.slot = Vector3.zero;
            b.yaw = 0f;
            b.pitch = 0f;
            b.roll = 0f;
            b.slotYaw = 0f;
            b.headYaw = 0f;
            b.headPitch = 0f;
            b.headYawTo = 0f;
            b.headPitchTo = 0f;
            // Head looks are staggered by up to 2.5 s so pooled birds don't turn their heads
            // together.
            b.headNext = Time.time + Random.Range(0f, 2.5f);
            b.flap = 0f;
            // The bird starts landed and standing with wings folded: fold, sitW and legW are 1,
            // landed is true and airborne is false.
            b.fold = 1f;
            b.spread = 0f;
            b.wl = 0f;
            b.wh = -12f;
            b.act = 0;
            b.actT = 0f;
            b.actLen = 1f;
            b.turnTo = 0f;
            b.launchAt = 0f;
            b.airborne = false;
            b.landed = true;
            b.wet = false;
            b.floating = false;
            b.leader = false;
            b.kite = false;
            b.called = false;
            b.taken = false;
            b.bank = 0f;
            b.flapFor = 0f;
            b.nextFlap = 0f;
            b.flare = 0f;
            b.run = 0f;
            b.runLen = 1f;
            b.runDir = Vector3.forward;
            b.kiteOff = Vector3.zero;
            // Per-bird variety: size 0.94 to 1.06 scales the root, rate and amplitude factors fall
            // between 0.88 and 1.12, seed between 0 and 100, and life between 0.87 and 1.13.
            b.size = Random.Range(0.94f, 1.06f);
            b.root.localScale = Vector3.one * b.size;
            b.rateK = Random.Range(0.88f, 1.12f);
            b.ampK = Random.Range(0.88f, 1.12f);
            b.seed = Random.value * 100f;
            b.life = Random.Range(0.87f, 1.13f);
            // A bird that comes back with legs up gets the standing body mesh, which includes the
            // legs, again.
            if (!b.legsDown) {
                b.legsDown = true;
                b.body.sharedMesh = s.stand;
            }
            b.wb.Hold(Random.value);
            b.wb.lead = Random.Range(0.01f, 0.15f);
            b.foldV = 0f;
            b.sitW = 1f;
            b.sitWV = 0f;
            b.kiteW = 0f;
            b.kiteWV = 0f;
            b.legW = 1f;
            b.legWV = 0f;
            b.walk = Random.value;
            b.walkV = 0f;
            b.dip = 0f;
            b.dipV = 0f;
            b.yawV = 0f;
            b.walkDir = Vector3.forward;
            b.settle = false;
            // If the legs had been split into their own parts, the bird goes back to the standing
            // body mesh and hides the two leg renderers in slots 6 and 7.
            if (b.legsAs != 0) {
                b.legsAs = 0;
                b.body.sharedMesh = s.stand;
                if (b.parts[6]) {
                    b.parts[6].enabled = false;
                }
                if (b.parts[7]) {
                    b.parts[7].enabled = false;
                }
            }
            // Renderers are only touched when the shadow setting actually changes.
            if (b.shadows != shadows) {
                SetShadows(b, shadows);
            }
            return b;
        }

        private Bird NewBird(int sp) {
            // Each bird is parented under this component. Its eight renderers sit in fixed slots:
            // 0 body, 1 head, 2 right arm, 3 left arm, 4 right hand, 5 left hand, 6 right leg, 7
            // left leg. Fine, MakeBird and SetShadows depend on these indices.
            Species s = _sp[sp];
            GameObject go = new GameObject("Gull");
            go.transform.SetParent(transform, false);
            Bird b = new Bird { sp = sp, go = go, root = go.transform, parts = new MeshRenderer[8] };
            // Only the body keeps its MeshFilter, so its standing mesh can be swapped later. Left
            // parts mirror the x of the shoulder or hip, and both hands start at the shoulder too.
            b.body = Part("Body", b, 0, s.stand, Vector3.zero).GetComponent<MeshFilter>();
            b.head = Part("Head", b, 1, s.head, s.neck);
            b.armR = Part("ArmR", b, 2, s.armR, s.shoulder);
            b.armL = Part("ArmL", b, 3, s.armL, new Vector3(-s.shoulder.x, s.shoulder.y, s.shoulder.z));
            b.handR = Part("HandR", b, 4, s.handR, s.shoulder);
            b.handL = Part("HandL", b, 5, s.handL, s.shoulder);
            b.legR = Part("LegR", b, 6, s.legR, s.hip);
            b.legL = Part("LegL", b, 7, s.legL, new Vector3(-s.hip.x, s.hip.y, s.hip.z));
            // The separate leg renderers start hidden because the standing body mesh already draws
            // the legs. shadows is true to match Part, which turns shadow casting on.
            b.parts[6].enabled = false;
            b.parts[7].enabled = false;
            b.legsDown = true;
            b.shadows = true;
            b.legsAs = 0;
            return b;
        }

        private Transform Part(string name, Bird b, int k, Mesh mesh, Vector3 at) {
            // Creates a child with a filter and renderer, sets the shared gull material with
            // shadows on, and stores the renderer in the bird's slot k.
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(b.root, false);
            go.transform.localPosition = at;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            b.parts[k] = r;
            return go.transform;
        }

        private void Release(Bird b) {
            // Marks the bird taken and parks it inactive on its species' stack; MakeBird clears
            // taken when it pops the bird again.
            b.taken = true;
            b.go.SetActive(false);
            _spare[b.sp].Push(b);
        }

        private static void SetShadows(Bird b, bool on) {
            b.shadows = on;
            UnityEngine.Rendering.ShadowCastingMode m = on ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            // Unity's bool test on each slot skips empty or destroyed renderers.
            for (int i = 0; i < b.parts.Length; i++) {
                if (b.parts[i]) {
                    b.parts[i].shadowCastingMode = m;
                }
            }
        }

        private void EnsureParts() {
            // _mat serves as the once-only guard, so the species table, pools and meshes are built
            // only on the first call. MakeBird and NewBird index _sp and _spare, so this must run
            // before them.
            if (_mat != null) {
                return;
            }
            Shader sh = Shader.Find("Swing/VertexColorLit");
            // Falls back to the Standard shader when the custom one is not found. _Gloss is set
            // only if the chosen shader has it.
            _mat = new Material(sh != null ? sh : Shader.Find("Standard")) {
                name = "Gull",
                enableInstancing = true
            };
            if (_mat.HasProperty("_Gloss")) {
                _mat.SetFloat("_Gloss", 0.2f);
            }
            _featherMat = SwingFeathers.Mat("Gull feathers", 0.22f, 0.08f);
            _sp = MakeSpecies();
            _spare = new System.Collections.Generic.Stack<Bird>[_sp.Length];
            for (int i = 0; i < _sp.Length; i++) {
                _spare[i] = new System.Collections.Generic.Stack<Bird>();
                BuildMeshes(_sp[i]);
            }
        }

        // ----- The species -------------------------------------------------------------------------

        private static Color S(float r, float g, float b) {
            // Palette values are written in gamma space and converted to linear here.
            return new Color(r, g, b).linear;
        }

        private static Color Shade(Color c, float k) {
            // Scales the colour channels by k and forces alpha to 1.
            return new Color(c.r * k, c.g * k, c.b * k, 1f);
        }

        private static Color Gloss(Color c) {
            return new Color(c.r, c.g, c.b, 0.9f);
        }

        private static Species[] MakeSpecies() {
            // Array order matters: the index becomes a bird's sp and a carcass's kind, and index 0
            // is PickSpecies' fallback. k scales the body and head, span scales the wings, and
            // share feeds PickSpecies.
            Color white = S(0.95f, 0.95f, 0.94f);
            Color tip = S(0.07f, 0.07f, 0.08f);
            Color under = S(0.93f, 0.93f, 0.92f);
            Color amber = S(0.93f, 0.8f, 0.28f);
            Color pale = S(0.95f, 0.85f, 0.42f);
            Color red = S(0.85f, 0.15f, 0.1f);
            return new Species[] {
                new Species {
                    name = "RingBilled",
                    share = 0.50f,
                    k = 1.00f,
                    span = 1.00f,
                    bill = 0.040f,
                    depth = 0.014f,
                    hook = 0.30f,
                    white = white,
                    back = S(0.72f, 0.75f, 0.79f),
                    tips = tip,
                    mirror = white,
                    bill0 = amber,
                    bill1 = S(0.10f, 0.10f, 0.10f),
                    bill2 = amber,
                    legs = S(0.9f, 0.78f, 0.3f),
                    eye = S(0.93f, 0.88f, 0.6f),
                    under = under,
                    ring = true,
                    paleEye = true,
                    mirrors = 1,
                    beat = 3.2f
                },
                new Species {
                    name = "Herring",
                    share = 0.26f,
                    k = 1.24f,
                    span = 1.17f,
                    bill = 0.055f,
                    depth = 0.020f,
                    hook = 0.35f,
                    white = white,
                    back = S(0.66f, 0.7f, 0.75f),
                    tips = tip,
                    mirror = white,
                    bill0 = amber,
                    bill1 = amber,
                    bill2 = pale,
                    spot = red,
                    redSpot = true,
                    legs = S(0.88f, 0.68f, 0.64f),
                    eye = S(0.95f, 0.9f, 0.62f),
                    under = under,
                    paleEye = true,
                    mirrors = 2,
                    beat = 2.9f
                },
                new Species {
                    name = "Juvenile",
                    share = 0.13f,
                    k = 1.16f,
                    span = 1.12f,
                    bill = 0.050f,
                    depth = 0.018f,
                    hook = 0.30f,
                    white = S(0.8f, 0.75f, 0.68f),
                    back = S(0.53f, 0.46f, 0.39f),
                    tips = S(0.24f, 0.19f, 0.15f),
                    mirror = S(0.24f, 0.19f, 0.15f),
                    bill0 = S(0.42f, 0.34f, 0.32f),
                    bill1 = S(0.12f, 0.11f, 0.11f),
                    bill2 = S(0.10f, 0.09f, 0.09f),
                    legs = S(0.72f, 0.58f, 0.56f),
                    eye = S(0.13f, 0.11f, 0.10f),
                    under = S(0.7f, 0.64f, 0.57f),
                    speckled = true,
                    mirrors = 0,
                    beat = 3.0f
                },
                new Species {
                    name = "Laughing",
                    share = 0.08f,
                    k = 0.86f,
                    span = 0.86f,
                    bill = 0.045f,
                    depth = 0.012f,
                    hook = 0.45f,
                    white = white,
                    back = S(0.36f, 0.38f, 0.42f),
                    tips = S(0.05f, 0.05f, 0.06f),
                    mirror = white,
                    bill0 = S(0.45f, 0.1f, 0.1f),
                    bill1 = S(0.45f, 0.1f, 0.1f),
                    bill2 = S(0.38f, 0.07f, 0.07f),
                    legs = S(0.32f, 0.12f, 0.12f),
                    eye = S(0.1f, 0.08f, 0.08f),
                    hood = S(0.11f, 0.11f, 0.12f),
                    hooded = true,
                    under = S(0.8f, 0.81f, 0.83f),
                    mirrors = 0,
                    beat = 3.4f
                },
                new Species {
                    name = "GreatBlackBacked",
                    share = 0.03f,
                    k = 1.55f,
                    span = 1.33f,
                    bill = 0.065f,
                    depth = 0.026f,
                    hook = 0.35f,
                    white = white,
                    back = S(0.15f, 0.15f, 0.17f),
                    tips = S(0.08f, 0.08f, 0.09f),
                    mirror = white,
                    bill0 = amber,
                    bill1 = amber,
                    bill2 = pale,
                    spot = S(0.85f, 0.15f, 0.1f),
                    redSpot = true,
                    legs = S(0.9f, 0.72f, 0.7f),
                    eye = S(0.9f, 0.86f, 0.6f),
                    under = S(0.88f, 0.88f, 0.88f),
                    paleEye = true,
                    mirrors = 3,
                    beat = 2.6f
                }
            };
        }

        // ----- The geometry ------------------------------------------------------------------------

        private static void BuildMeshes(Species s) {
            // The order matters here. Body dimensions come from k and wing lengths from span
            // before any mesh is built, and standH must be set before leg uses it.
            float k = s.k;
            s.shoulder = new Vector3(0.047f, 0.036f, 0.05f) * k;
            s.neck = new Vector3(0f, 0.075f, 0.106f) * k;
            s.arm = 0.235f * s.span;
            s.hand = 0.300f * s.span;
            s.standH = 0.106f * k;
            s.floatH = 0.035f * k;
            // tipFold is clamped to between 0.75 and 1. With k = span = 1 it is (0.345 - 0.065) /
            // 0.29 ≈ 0.966. For the great black-backed, k 1.55 and span 1.33 give about 1.16,
            // which clamps to 1.
            s.tipFold = Mathf.Clamp(((0.345f * k) - (0.065f * s.span)) / (0.29f * s.span), 0.75f, 1f);
            s.stand = Body(s, true);
            s.tucked = Body(s, false);
            // With k = 1, leg length is 0.106 - 0.015 = 0.091.
            s.hip = new Vector3(0.021f, -0.015f, 0.004f) * k;
            s.leg = s.standH + s.hip.y;
            s.legR = Leg(s, 1f);
            s.legL = Leg(s, -1f);
            s.head = Head(s);
            s.armR = Wing(s, false, 1f);
            s.armL = Wing(s, false, -1f);
            s.handR = Wing(s, true, 1f);
            s.handL = Wing(s, true, -1f);
            // One feather plan feeds all four feathered wing meshes. The names are prefixed with
            // the species name so each species gets its own meshes.
            SwingFeathers.Plan g = FeatherPlan(s);
            s.armFR = SwingFeathers.Wing(g, 1f, SwingFeathers.Piece.ArmFore, s.name + "ArmFeathersR", false);
            s.armFL = SwingFeathers.Wing(g, -1f, SwingFeathers.Piece.ArmFore, s.name + "ArmFeathersL", false);
            s.handFR = SwingFeathers.Wing(g, 1f, SwingFeathers.Piece.Hand, s.name + "HandFeathersR", false);
            s.handFL = SwingFeathers.Wing(g, -1f, SwingFeathers.Piece.Hand, s.name + "HandFeathersL", false);
        }

        private static SwingFeathers.Plan FeatherPlan(Species s) {
            // Plan lengths scale with span, either directly through d or through the arm and hand
            // lengths. The arm is split 42/58 between the inner arm and the forearm.
            float d = s.span;
            SwingFeathers.Plan p = new SwingFeathers.Plan();
            p.arm = 0.42f * s.arm;
            p.fore = 0.58f * s.arm;
            p.hand = 0.3f * s.hand;
            p.leadIn = 0.032f * d;
            p.leadOut = 0.036f * d;
            p.leadTip = 0.012f * d;
            p.thickIn = 0.014f * d;
            p.thickOut = 0.006f * d;
            p.y0 = 0f;
            p.nP = 10;
            p.pLen = 0.7f * s.hand;
            // Both arrays hold ten entries, one for each primary counted by nP, ordered from rank
            // 0 outward.
            p.pShape = new float[] { 0.95f, 1f, 0.95f, 0.87f, 0.79f, 0.72f, 0.67f, 0.63f, 0.6f, 0.58f };
            p.pAng = new float[] { 3f, 7f, 12f, 18f, 25f, 33f, 42f, 51f, 60f, 68f };
            p.pWid = 0.13f;
            p.pInner = 0.66f;
            p.slots = 0;
            p.roundTips = false;
            p.pCurl = 0.02f;
            p.pBend = 0.2f;
            p.nS = 13;
            p.sLen = 0.135f * d;
            p.sWid = 0.24f;
            p.sOut = 20f;
            p.sIn = -3f;
            p.sRoot = -0.01f * d;
            p.nT = 4;
            p.tLen = 0.12f * d;
            p.tAng = -20f;
            p.gcK = 0.48f;
            p.mcK = 0.28f;
            p.pcK = 0.3f;
            p.contour = 0.012f * d;
            p.alula = true;
            p.rows = 5;
            p.thick = 0.0009f * d;
            // The paint delegate captures the species, so each plan colours its feathers with its
            // own palette.
            p.paint = delegate (SwingFeathers.Layer layer, int rank, int rows, float r, float side, Vector3 at, bool under) {
                return FeatherPaint(s, layer, rank, rows, r, side, under);
            };
            return p;
        }

        private static Color FeatherPaint(Species s, SwingFeathers.Layer layer, int rank, int rows, float r, float side, bool under) {
            // depth maps rank to 0..1 across the rows. A single row gives 0, which avoids dividing
            // by zero.
            float depth = rows > 1 ? (float)rank / (rows - 1) : 0f;
            // Speckled species take their own path: primaries get the dark tip colour, lesser
            // coverts get the back colour, and every other layer fades toward white outward.
            if (s.speckled) {
                if (layer == SwingFeathers.Layer.Primary) {
                    return under ? Color.Lerp(s.tips, s.under, 0.35f) : s.tips;
                }
                if (layer == SwingFeathers.Layer.Lesser) {
                    return under ? s.under : s.back;
                }
                // Example: with |side| = 1 the smoothstep term gives 0.6, and r = 0.9 adds 0.4,
                // for full fade. With |side| below 0.45 and r at most 0.85, fade is 0 and the
                // feather stays at the darkened back colour.
                float fade = Mathf.Clamp01((Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, Mathf.Abs(side))) * 0.6f) + (r > 0.85f ? 0.4f : 0f));
                Color c = Color.Lerp(Shade(s.back, 0.72f), Color.Lerp(s.back, s.white, 0.55f), fade);
                return under ? Color.Lerp(c, s.white, 0.35f) : c;
            }
            switch (layer) {
                case SwingFeathers.Layer.Primary: {
                    // A primary is black when rank is 5 or less and r is past a threshold that
                    // grows with depth. With 10 rows, rank 0 turns black past 0.3 and rank 5 past
                    // about 0.63.
                    bool black = rank <= 5 && r > Mathf.Lerp(0.3f, 0.9f, depth);
                    Color c = black ? s.tips : s.back;
                    bool edge = Mathf.Abs(side) < 0.75f;
                    // The mirrors count adds white spots: 1 gives rank 0 a spot for r between 0.78
                    // and 0.93, 2 adds rank 1 between 0.8 and 0.9, and 3 whitens every
                    // rank-5-or-less tip past 0.95. Otherwise, tips past 0.985 are lightened
                    // unless the species is hooded.
                    if (black && s.mirrors >= 1 && rank == 0 && r > 0.78f && r < 0.93f && edge) {
                        c = s.mirror;
                    } else if (black && s.mirrors >= 2 && rank == 1 && r > 0.8f && r < 0.9f && edge) {
                        c = s.mirror;
                    } else if (s.mirrors >= 3 && rank <= 5 && r > 0.95f) {
                        c = s.mirror;
                    } else if (rank <= 5 && r > 0.985f && !s.hooded) {
                        c = Color.Lerp(c, s.white, 0.7f);
                    }
                    // On the underside, the back colour becomes the under colour and black tips
                    // move 12% toward it. This is exact colour equality, so mirrors and lightened
                    // tips are left as they are.
                    if (under && c == s.back) {
                        c = s.under;
                    } else if (under && c == s.tips) {
                        c = Color.Lerp(s.tips, s.under, 0.12f);
                    }
                    return c;
                }
                case SwingFeathers.Layer.Secondary:
                case SwingFeathers.Layer.Tertial:
                    // The outer fifth of each secondary and tertial (r > 0.8) gets a pale trailing
                    // edge on both faces.
                    if (r > 0.8f) {
                        return Color.Lerp(s.back, s.white, 0.85f);
                    }
                    return under ? s.under : s.back;
                case SwingFeathers.Layer.Lesser:
                    return under ? s.under : Color.Lerp(s.back, s.white, 0.12f);
                default:
                    return under ? s.under : s.back;
            }
        }

        // Swaps the wings to feathered meshes while the bird is seen close, and back when it is not.
        private bool Fine(Bird b, Species s) {
            // Returns false, changing nothing, when there is no feather material, no species
            // feathers or fewer than six parts.
            if (_featherMat == null || s.armFR == null || b.parts == null || b.parts.Length < 6) {
                return false;
            }
            float d = SwingCritterView.Seen(b.pos);
            // Hysteresis: a plain bird turns fine closer than 45 and stays fine until 55. At a
            // distance of 50, each bird keeps whatever it had, so it doesn't flicker at the
            // boundary.
            bool fine = b.fine ? d < 55f : d < 45f;
            if (fine != b.fine) {
                b.fine = fine;
                Material m = fine ? _featherMat : _mat;
                // Slots 2 to 5 get both mesh and material swapped. Feather motion is reset only
                // when the bird enters fine mode.
                Set(b.parts[2], fine ? s.armFR : s.armR, m);
                Set(b.parts[3], fine ? s.armFL : s.armL, m);
                Set(b.parts[4], fine ? s.handFR : s.handR, m);
                Set(b.parts[5], fine ? s.handFL : s.handL, m);
                if (fine) {
                    b.featherMotion.Reset();
                }
            }
            return b.fine;
        }

        private static void Set(MeshRenderer r, Mesh mesh, Material m) {
            // A missing renderer or filter is tolerated rather than thrown on.
            if (r == null) {
                return;
            }
            MeshFilter f = r.GetComponent<MeshFilter>();
            if (f != null) {
                f.sharedMesh = mesh;
            }
            r.sharedMaterial = m;
        }

        private static float Hash(Vector3 p) {
            // Takes the fractional part of a scaled sine, which gives a value in [0, 1) that is
            // always the same for the same point.
            float f = Mathf.Sin((p.x * 12.9898f) + (p.y * 78.233f) + (p.z * 37.719f)) * 43758.5453f;
            return f - Mathf.Floor(f);
        }

        private static Color Speckle(Species s, Vector3 p, float pale) {
            // Scaling the point by 90 makes the hash change over short distances. h below 0.33
            // gives the darkened back colour, below 0.72 the back colour, and white otherwise; the
            // result is then lerped toward white by pale, clamped to 0..1.
            float h = Hash(p * 90f);
            Color c = h < 0.33f ? Shade(s.back, 0.7f) : h < 0.72f ? s.back : s.white;
            return Color.Lerp(c, s.white, Mathf.Clamp01(pale));
        }

        private static Color BodyColour(Species s, Vector3 p) {
            // Points arrive in unscaled species units because Body divides by k. Speckled birds
            // get up to 0.5 paler from y 0.03 down to y -0.06.
            if (s.speckled) {
                return Speckle(s, p, Mathf.InverseLerp(0.03f, -0.06f, p.y) * 0.5f);
            }
            // Back weight is a smoothstep over y from 0.012 to 0.036, times a ramp in z that is 1
            // at 0.05 or less and 0 at 0.11. At y 0.036 and z 0.08 that gives 0.5, half white and
            // half back.
            float back = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.012f, 0.036f, p.y)) * Mathf.InverseLerp(0.11f, 0.05f, p.z);
            return Color.Lerp(s.white, s.back, back);
        }

        private static Vector3 BodyShape(Vector3 p, float k) {
            // z is divided by k so the shape thresholds don't depend on species size.
            float z = p.z / k;
            // Behind the centre the body narrows: z = -0.08 gives a taper of 0.725, and Lerp holds
            // it at 0.45 beyond -0.16.
            float taper = z < 0f ? Mathf.Lerp(1f, 0.45f, -z / 0.16f) : 1f;
            float chest = z > 0.02f && p.y < 0f ? 1.05f : 1f;
            // The lower half is flattened by 6%, and rear points are lifted by -z * 0.12 * k. The
            // front lower half is widened by 5% through chest, and z is left unchanged.
            float belly = (p.y * taper * (p.y < 0f ? 0.94f : 1f)) + (z < 0f ? -z * 0.12f * k : 0f);
            return new Vector3(p.x * taper * chest, belly, p.z);
        }

        private static Mesh Body(Species s, bool legs) {
            // Body, head stub and tail are built into shared vertex, colour and index lists.
            // Colour callbacks receive positions divided by k so the palette thresholds fit every
            // species.
            System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>(700);
            System.Collections.Generic.List<Color> c = new System.Collections.Generic.List<Color>(700);
            System.Collections.Generic.List<int> t = new System.Collections.Generic.List<int>(3600);
            float k = s.k;
            SwingPigeons.Ellipsoid(v, c, t, new Vector3(0f, 0f, -0.02f) * k, new Vector3(0.056f, 0.06f, 0.16f) * k, 20, FarTarget, delegate (Vector3 p, Vector3 n) {
                return BodyColour(s, p / k);
            }, delegate (Vector3 p) {
                return BodyShape(p, k);
            });
            // The smaller front ellipsoid offsets its speckle point by one unit, so its pattern
            // doesn't repeat the body's hash values at the same spots.
            SwingPigeons.Ellipsoid(v, c, t, new Vector3(0f, 0.046f, 0.088f) * k, new Vector3(0.033f, 0.046f, 0.042f) * k, FarTarget, 8,
                delegate (Vector3 p, Vector3 n) { return s.speckled ? Speckle(s, p / k + Vector3.one, 0.35f) : s.white; }, null);
            Color above = s.speckled ? Shade(s.white, 0.92f) : s.white;
            Tail(v, c, t,
                new Vector3(0f, 0.012f, -0.15f) * k, 0.088f * k, 0.028f * k, 0.042f * k, 0.010f * k,
                above, s.speckled ? s.back : s.white, s.speckled ? s.tips : s.white);
            // Only the standing mesh carries legs: for each side, a tube runs from knee to ankle
            // and a foot is added. The ankle matches the foot point Carcass uses.
            if (legs) {
                for (int e = -1; e <= 1; e += 2) {
                    Vector3 knee = new Vector3(e * 0.021f, -0.045f, 0.004f) * k;
                    Vector3 ankle = new Vector3(e * 0.024f, -0.100f, 0.012f) * k;
                    Tube(v, c, t, knee, ankle, 0.0055f * k, 0.0055f * k, 0.0042f * k, 0.0042f * k, 6, s.legs, s.legs);
                    Foot(v, c, t, ankle, 0.046f * k, 0.016f * k, 0.006f * k, Shade(s.legs, 0.92f));
                }
            }
            // The mesh is named after the species plus Stand or Tucked, matching the two variants
            // BuildMeshes asks for.
            return SwingPigeons.Finish(s.name + (legs ? "Stand" : "Tucked"), v, c, t);
        }
    }
}
