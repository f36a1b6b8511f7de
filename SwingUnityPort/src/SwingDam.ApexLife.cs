/*
 * Builds and runs the animals of the APEX wing. MakeApexLife fills each tank according to its
 * kind, using AddBeast for pacing animals, Tag for ID tags and DartIn for darts, and counts what
 * it made for a log line. The sharks and the megalodon have no scene objects: MakeApexSharks and
 * MakeApexMeg prepare meshes and materials, and StepApexSharks and StepApexMeg must then draw them
 * with Graphics.DrawMesh every frame. AxElephant and AxSharkRam carry out one attack order per
 * call and return true when it is finished. The shark ram is split across two methods that share
 * static fields: AxSharkRam arms the ram clock, StepApexSharks advances it and sets it below zero
 * when the shark is back.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Attacks. The animal says what it is doing (elephant trumpet and
        // stomp, shark ram) and really moves against its pane.
        // ------------------------------------------------------------------
        static bool AxElephant(AxAtk a, Vector3 me, Vector3 head, float dt)
        {
            // Each call advances the order by one frame. The order's clock a.T is read here and
            // reset to zero at every stage change. With no elephant, the order ends at once and
            // the busy flag is cleared.
            SwingElephant e = _axElephant;
            if (e == null) { _axElephantBusy = false; return true; }
            Vector3 outw = Outward(a.t);
            float towardPane = YawOf(outw);
            // Stage 0 only sets things up: it starts the foot at the elephant's home, picks the
            // glass point three units off, trumpets, and moves to stage 1. The switch below then
            // runs stage 1 in the same call.
            if (a.stage == 0)
            {
                _axElephantBusy = true;
                a.foot = _axElephantAt;
                a.pane = PaneAt(a.t, me, 3.0f);
                e.Trumpet(true);
                a.stage = 1; a.T = 0;
            }
            switch (a.stage)
            {
                case 1: // rear and charge the pane
                {
                    // The target is two units outward from home, and the foot moves at 2 units a
                    // second. It arrives after about 1 s, just before the 1.1 s toss.
                    Vector3 target = _axElephantAt + outw * 2.0f;
                    a.foot = Vector3.MoveTowards(a.foot, target, dt * 2.0f);
                    // The yaw leans from home toward the pane side, by up to 20 degrees over the
                    // first 0.8 s. At T = 0.4 the lean is 10 degrees.
                    e.Drive(a.foot, Vector3.zero,
                        _axElephantYaw + 20f * Mathf.Clamp01(a.T / 0.8f) * TossSide(outw));
                    // The first impact comes at 1.1 s, with glass strength 1.6.
                    if (a.T >= 1.1f)
                    {
                        e.Toss(TossSide(outw));
                        AxGlassHit(a.t, a.pane, 1.6f);
                        a.stage = 2; a.T = 0;
                    }
                    break;
                }
                // Stage 2 timeline: a stomp at 0.6 s, a second lean and glass hit at 1.2 s, and
                // the move to stage 3 at 2.1 s. The hits count climbs from 0 to 1 to 2, so each
                // beat fires on one frame only even though this case runs every frame.
                case 2: // the bounce: lean, hard thud, again
                    e.Drive(a.foot, Vector3.zero, _axElephantYaw + 20f * TossSide(outw));
                    if (a.hits == 0 && a.T >= 0.6f)
                    {
                        a.hits = 1;
                        e.Stomp();
                    }
                    if (a.hits == 1 && a.T >= 1.2f)
                    {
                        a.hits = 2;
                        e.Trumpet(true);
                        e.Toss(TossSide(outw)); // lean again
                        // The second hit lands half a unit along the wing's forward axis from the
                        // first, so it strikes a different spot.
                        AxGlassHit(a.t, a.pane + Dir(Vector3.forward) * 0.5f, YColRank);
                    }
                    if (a.T >= 2.1f)
                    {
                        a.stage = 3; a.T = 0;
                    }
                    break;
                // The foot walks home at 0.9 units a second; from two units out that takes about
                // 2.2 s. The lean eases back to the home yaw over the same 2.2 s, and the order
                // ends at 2.4 s with the busy flag cleared.
                case 3: // back off the glass
                    a.foot = Vector3.MoveTowards(a.foot, _axElephantAt, dt * 0.9f);
                    e.Drive(a.foot, Vector3.zero,
                        Mathf.LerpAngle(_axElephantYaw + 20f * TossSide(outw), _axElephantYaw,
                            Mathf.Clamp01(a.T / 2.2f)));
                    if (a.T >= 2.4f)
                    {
                        _axElephantBusy = false;
                        return true;
                    }
                    break;
            }
            // False tells the caller to call again next frame.
            return false;
        }

        /// <summary>Which way the elephant leans: to its right or to its
        /// left, whichever side the pane is on.</summary>
        static float TossSide(Vector3 outw)
        {
            // Compares the outward direction with the elephant's right-hand vector at its home
            // yaw. A non-negative dot gives +1 (lean right), a negative one gives -1. A pane dead
            // ahead counts as right.
            return Vector3.Dot(outw, Quaternion.Euler(0f, _axElephantYaw, 0f) * Vector3.right) >= 0f
                ? 1f : -1f;
        }

        /// <summary>The shark charges its pane and rams it hard enough to
        /// hear, then backs off. The swim itself is driven by
        /// StepApexSharks.</summary>
        static bool AxSharkRam(AxAtk a, Vector3 me)
        {
            // Stage 0 arms the shared ram state that StepApexSharks reads. The ram point is the
            // pane point pulled 0.95 units back inside the tank, along the tank's outward
            // direction.
            if (a.stage == 0)
            {
                // The order runs until the shark reports it is back
                // (the ram clock set below zero), not on a timer here.
                _axSharkRamT = 0f;
                // Clearing the hit flag lets the thud fire once during this ram.
                _axSharkRamHit = false;
                _axSharkRamAt = PaneAt(a.t, me, 1.6f) - Outward(a.t) * 0.95f;
                _axSharkRamTank = a.t; // which tank's shark the driver reads this

                a.stage = 1;
                a.T = 0f;
                // The first call never finishes the order; from then on only the clock decides.
                return false;
            }

            // Out once the shark is back on its loop.
            return _axSharkRamT < 0f;
        }

        /// <summary>How far through a ram the shark is at <paramref name="t"/>
        /// seconds: it goes out and comes straight back, so the trip is a
        /// half-sine over <paramref name="len"/>. Zero outside it, so the same
        /// number that drives the swim says when the shark is home.</summary>
        static float RamK(float t, float len)
        {
            // Example with len 3.2: t = 0.8 gives sin(π/4) ≈ 0.71, t = 1.6 gives 1 (at the glass),
            // and t = 3.2 gives about 0. Negative or overrun times give exactly 0.
            if (t < 0f || t > len) return 0f;
            return Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / len));
        }

        /// <summary>The APEX wing's lion, once it has been made.</summary>
        public static SwingBigCat ApexLion { get; private set; }

        /// <summary>Puts every APEX tank's animals into it, by the tank's kind.</summary>
        static void MakeApexLife()
        {
            // All APEX lists are cleared first, so a second call does not stack new animals on old
            // entries.
            _life = Group("APEX life", _apex);
            _axBeasts.Clear();
            _axBeastWays.Clear();
            _axBeastWait.Clear();
            _axBeastAt.Clear();
            _axEagles.Clear();
            _axSharks.Clear();
            _axSubjects.Clear();
            // count only feeds the log line. The shark and eagle branches add 2 without checking
            // what was made.
            int count = 0;
            foreach (ApexTank tank in ApexTanks)
            {
                // Each tank gets its own frame. side is the wing's forward axis and fwd is the
                // tank's yaw. halfW and halfD are the half-sizes less a 0.6 margin; for size.z =
                // 10, halfW = 4.4. front and back are lanes 55% ahead of and 50% behind the floor
                // centre.
                Vector3 floor = tank.floor;
                Vector3 side = Dir(Vector3.forward);
                Vector3 fwd = Quaternion.Euler(0f, tank.yaw, 0f) * Vector3.forward;
                float halfW = tank.size.z * 0.5f - 0.6f;
                float halfD = tank.size.x * 0.5f - 0.6f;
                Vector3 front = floor + fwd * (halfD * 0.55f);
                Vector3 back = floor - fwd * (halfD * 0.5f);
                switch (tank.kind)
                {
                    case "wolves":
                    {
                        // Three wolves walk side to side on lanes offset along fwd by -1, 0 and +1
                        // times FinSink. They start 25%, 50% and 75% along their lanes, with seeds
                        // 3101 to 3103 and paces 1.1, 1.25 and 1.4.
                        for (int w = 0; w < 3; w++)
                        {
                            float off = (w - 1) * FinSink;
                            Vector3 from = floor + fwd * off - side * halfW;
                            Vector3 to = floor + fwd * off + side * halfW;
                            SwingBeast wolf = SwingBeast.Make(SwingBeast.Kind.Wolf, _life,
                                Vector3.Lerp(from, to, 0.25f + w * 0.25f), YawOf(side), 3101 + w, 1.3f);
                            // The lambdas capture these copies, so each wolf keeps its own tank's
                            // floor height and box.
                            float wolfFloor = floor.y;
                            Bounds wolfBox = tank.inside;
                            if (wolf != null)
                            {
                                wolf.GroundAt = q => wolfFloor;
                                wolf.Keep = q => KeepIn(wolfBox, q);
                            }
                            AddBeast(wolf, new[] { from, to }, 1.1f + 0.15f * w);
                            count++;
                        }
                        break;
                    }
                    case "bears":
                    {
                        // One bear patrols the full front lane at pace 0.85. The second bear paces
                        // a short stretch near the back, between 50% and 20% of halfW, at pace
                        // 0.5.
                        float bearFloor = floor.y;
                        Bounds bearBox = tank.inside;
                        Vector3 from = front - side * halfW;
                        Vector3 to = front + side * halfW;
                        SwingBeast bear = SwingBeast.Make(SwingBeast.Kind.Bear, _life, from, YawOf(side), 3201, 1.3f);
                        if (bear != null)
                        {
                            bear.GroundAt = q => bearFloor;
                            bear.Keep = q => KeepIn(bearBox, q);
                        }
                        AddBeast(bear, new[] { from, to }, 0.85f);
                        count++;
                        SwingBeast bear2 = SwingBeast.Make(SwingBeast.Kind.Bear, _life,
                            back + side * (halfW * 0.5f), YawOf(fwd), 3202, 1.3f);
                        if (bear2 != null)
                        {
                            bear2.GroundAt = q => bearFloor;
                            bear2.Keep = q => KeepIn(bearBox, q);
                        }
                        AddBeast(bear2, new[] { back + side * (halfW * 0.5f), back + side * (halfW * 0.2f) }, 0.5f);
                        count++;
                        break;
                    }
                    case "sharks":
                        MakeApexSharks(tank);
                        count += 2;
                        break;
                    case "silverback":
                    {
                        // The silverback stands a little behind centre. Drive puts it in pose at
                        // once, and the dart sits 1.62 up and 0.5 to its right, pointing inward
                        // and slightly down.
                        _axApeAt = floor - fwd * (halfD * 0.15f);
                        _axApeYaw = YawOf(fwd);
                        _axApe = SwingPrimate.Make(_life, SwingPrimateBody.Kind.Gorilla, 0, 3.066f, 1f, 3301,
                            "the APEX silverback", null, _axApeAt, _axApeYaw);
                        // If Make returns null, the break skips the setup and the count.
                        if (_axApe == null) break;
                        _axApe.male = true;
                        _axApe.knuckles = true;
                        _axApe.Drive(_axApeAt, _axApeYaw);
                        Tag(_axApe.root, 0.16f);
                        count++;
                        Vector3 right = Quaternion.Euler(0f, _axApeYaw, 0f) * Vector3.right;
                        DartIn(_axApe.root, _axApeAt + Vector3.up * 1.62f + right * 0.5f,
                            -right + Vector3.down * 0.3f);
                        break;
                    }
                    case "elephant":
                    {
                        // These home values are what AxElephant charges from and walks back to.
                        // The elephant faces opposite to side, hence the +180.
                        _axElephantAt = floor - fwd * (halfD * 0.1f);
                        _axElephantYaw = YawOf(side) + 180f;
                        _axElephant = SwingElephant.Make(SwingElephant.Kind.Matriarch, _life,
                            _axElephantAt, _axElephantYaw, 4201, 1.3f);
                        if (_axElephant == null) break;
                        float ground = floor.y;
                        _axElephant.groundHook = q => ground;
                        _axElephant.Place(_axElephantAt, _axElephantYaw);
                        Tag(_axElephant.transform, 0.16f);
                        count++;
                        break;
                    }
                    case "crocodile":
                    {
                        // The crocodile rests on a bank at the back, raised by tank.bank. Its home
                        // position and yaw are kept in fields so it can be returned there. The rig
                        // is made with new, so only its root is checked.
                        Vector3 bank = floor - fwd * (halfD * 0.55f) + Vector3.up * tank.bank;
                        float bankY = bank.y;
                        float crocYaw = YawOf(side) + 8f;
                        _axCroc = new SwingReptileRig(SwingReptileRig.SpecOf(SwingReptileRig.Kind.Crocodile),
                            _life, bank, crocYaw, 4301);
                        _axCrocHome = bank;
                        _axCrocHomeYaw = crocYaw;
                        _axCroc.Resize(1.3f);
                        _axCroc.groundAt = q => bankY;
                        _axCroc.liftTo = 0f;
                        if (_axCroc.root != null)
                        {
                            Tag(_axCroc.root, 0.12f);
                            DartIn(_axCroc.root, bank + Vector3.up * 0.42f + side * ShaftT,
                                Vector3.down + side * 0.2f);
                        }
                        count++;
                        break;
                    }
                    case "lion":
                    {
                        // The lion is made asleep, with its tag on the ear rather than the head.
                        Vector3 at = floor - fwd * (halfD * 0.15f) + side * (halfW * 0.1f);
                        ApexLion = SwingBigCat.Make(SwingBigCat.Kind.Lion, _life, at, YawOf(side) + 20f, 4111, 1.3f);
                        if (ApexLion == null) break;
                        ApexLion.Do(SwingBigCat.Doing.Sleep);
                        Tag(ApexLion.transform, SchAnthiasLen, true);
                        count++;
                        DartIn(ApexLion.transform, at + Vector3.up * SchJackLen + fwd * 0.15f,
                            Vector3.down + fwd * ShaftT);
                        break;
                    }
                    case "tiger":
                        // The lane ends are stored even when the tiger is null; the tiger then
                        // paces between them.
                        _axTiger = SwingBigCat.Make(SwingBigCat.Kind.Tiger, _life,
                            front - side * halfW * 0.8f, YawOf(side), 3401, 1.3f);
                        _axTigerA = front - side * halfW;
                        _axTigerB = front + side * halfW;
                        if (_axTiger == null) break;
                        _axTiger.Pace(_axTigerA, _axTigerB);
                        Tag(_axTiger.transform, 0.09f);
                        count++;
                        break;
                    case "lioness":
                        _axLioness = SwingBigCat.Make(SwingBigCat.Kind.Lioness, _life,
                            floor - side * (halfW * 0.3f), YawOf(fwd) - RecvV, 3402);
                        if (_axLioness == null) break;
                        _axLioness.Do(SwingBigCat.Doing.Lie);
                        Tag(_axLioness.transform, 0.08f);
                        count++;
                        break;
                    case "snakes":
                        // The snake has four waypoints zigzagging across the floor. It starts on
                        // the first one, and _axSnakeAt = 1 marks the second as its current
                        // target.
                        _axSnakeWay = new[]
                        {
                            floor - side * halfW + fwd * ShaftT,
                            floor + side * halfW * 0.2f - fwd * 0.5f,
                            floor + side * halfW + fwd * 0.3f,
                            floor - side * halfW * 0.3f - fwd * ShaftT
                        };
                        _axSnake = SwingSnake.Make(_life, SwingSnake.Look.Python, 5.9799995f,
                            _axSnakeWay[0], YawOf(side), 3501);
                        _axSnakeAt = 1;
                        _axSnakeWait = 0f;
                        if (_axSnake == null) break;
                        _axSnake.GoTo(_axSnakeWay[1], false);
                        count++;
                        break;
                    case "eagles":
                        MakeApexEagles(tank);
                        count += 2;
                        break;
                    case "subjects":
                    case "subject":
                    {
                        // subjects makes two people and subject makes one. The feet offset along
                        // side is (n - (people-1)/2) × 1.6: -0.8 and +0.8 for two people, 0 for
                        // one. The names come out as APEX subject 7-1, 7-2, or APEX subject 12.
                        int people = tank.kind == "subjects" ? 2 : 1;
                        for (int n = 0; n < people; n++)
                        {
                            SwingCharacterSkinData skin = SwingCharacterSkin.Default();
                            skin.outfitPreset = n == 0 ? 13 : GiantGV;
                            skin.skinColor = n == 0 ? "#C9A88C" : "#8E6A52";
                            skin.clothingColor = "";
                            skin.parts.Clear();
                            Vector3 feet = floor + side * ((n - (people - 1) * 0.5f) * 1.6f)
                                         - fwd * 0.3f + Vector3.up * 0.35f;
                            float yaw = YawOf(fwd) + (n == 0 ? 12f : -20f);
                            string name = "APEX subject " + (tank.kind == "subjects" ? 7 : 12)
                                        + (people > 1 ? "-" + (n + 1) : "");
                            SwingActor actor = SwingActor.Create(name, skin, feet, yaw, null);
                            if (actor == null) continue;
                            actor.transform.SetParent(_life, true);
                            // The gaze target is 0.6 ahead and 1.2 below the feet, so each person
                            // looks down at the floor in front.
                            actor.LookAt(feet + fwd * 0.6f + Vector3.down * 1.2f, 0f, 75f);
                            // Per-person phase offsets keep the two subjects from moving in step.
                            _axSubjects.Add(new AxSubject { a = actor, feet = feet, yaw = yaw, ph = n * ShaftIn });
                            count++;
                        }
                        break;
                    }
                }
            }
            // The megalodon is counted even if MakeApexMeg returns early.
            MakeApexMeg();
            count++;
            // The drip and call times are set 2 s and 6 s from now.
            _axDripAt = Time.time + 2f;
            _axCallAt = Time.time + 6f;
            Debug.Log(string.Format("[SWING] dam · the APEX wing's animals: {0} in their tanks", count));
        }

        /// <summary>A tranquilliser dart stuck in an animal's hide at
        /// <paramref name="at"/>, pointing along <paramref name="into"/>.</summary>
        static void DartIn(Transform body, Vector3 at, Vector3 into)
        {
            // The holder keeps its world pose when parented, then sits 0.04 back from the hit
            // point along the dart's line. The dart built under it points along into and is shrunk
            // to two thirds of its size.
            if (body == null) return;
            Transform holder = new GameObject("APEX dart (in its hide)").transform;
            holder.SetParent(body, true);
            holder.position = at - into.normalized * 0.04f;
            holder.rotation = Quaternion.LookRotation(into.normalized);
            Transform dart = SwingGunProp.DartRound(holder);
            if (dart != null) dart.localScale /= 1.5f;
        }

        /// <summary>Keeps the megalodon's hull, turned by
        /// <paramref name="rotation"/>, inside its tank.</summary>
        static Vector3 FitTankMeg(Vector3 local, Quaternion rotation)
        {
            // Builds the axis-aligned bounds of the hull after rotation, then clamps the local
            // position so every rotated hull point stays in the box: x 66.05 to 105.95, y
            // AxY-7+0.05 to AxY+MegY1-0.05, z 78.42 to 99.95. For example, hi.x = 3 caps x at
            // 102.95. tankMegHull needs at least one point.
            Vector3 lo = rotation * tankMegHull[0];
            Vector3 hi = lo;
            for (int i = 1; i < tankMegHull.Count; i++)
            {
                Vector3 p = rotation * tankMegHull[i];
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            local.x = Mathf.Clamp(local.x, 66.05f - lo.x, 105.95f - hi.x);
            local.y = Mathf.Clamp(local.y, AxY - 7f + 0.05f - lo.y, AxY + MegY1 - 0.05f - hi.y);
            local.z = Mathf.Clamp(local.z, 78.42f - lo.z, 99.95f - hi.z);
            return local;
        }

        static void MakeApexMeg()
        {
            // Nothing is set up if the look fails or has no body material. The materials are
            // copies, so the tank settings do not touch the originals, and the jaw falls back to
            // the body material.
            if (!SwingApexMegalodons.Look(out Mesh body, out Mesh jaw, out Material mat, out Material jawMat)
                || mat == null) return;
            _axMegBody = body;
            _axMegJaw = jaw;
            float top = ApexMegFloor.y + ApexMegSize.y;
            _axMegMat = new Material(mat) { name = "APEX megalodon" };
            _axMegJawMat = new Material(jawMat != null ? jawMat : mat) { name = "APEX megalodon jaw" };
            foreach (Material m in new[] { _axMegMat, _axMegJawMat })
            {
                m.SetFloat("_TankOn", 1f);
                m.SetFloat("_TankTop", top);
                m.SetVector("_TankLight", new Vector4(0.6f, 0.85f, 0.95f, 0.45f));
            }
            _axMegJawMat.SetFloat("_Wave", 0f);
            _axMegMpb = new MaterialPropertyBlock();
            _axMegJmpb = new MaterialPropertyBlock();
            // The hull used by FitTankMeg is built with the body material's _Wave, while the jaw
            // copy has _Wave set to 0. The loop then starts at 2.6 radians.
            BuildTankMegHull(body, jaw, _axMegMat.GetFloat("_Wave"));
            _axMegAt = 2.6f;
            _axMegPh = 0f;
        }

        /// <summary>The megalodon's tank water, its loop round the tank and
        /// its ram at the glass.</summary>
        static void StepApexMeg(float dt)
        {
            // The tank water is updated on every call, before the check for a missing megalodon.
            SwingUnderwaterRoom.TankBox(ApexMegFloor, YawL(0f, 1f), ApexMegSize, new SwingUnderwaterRoom.TankLook
            {
                deep = new Color(0.01f, 0.05f, PitHeight),
                shallow = new Color(0.1f, 0.34f, ShaftT),
                murk = 0.075f,
                lamp = 0.9f,
                veil = 10f,
                ripple = 0.1f
            });
            if (_axMegBody == null || _axMegMat == null) return;
            // 162.045 is (16.5² + 7.2²) / 2 for the ellipse radii below, the same lap estimate
            // StepApexSharks uses. √162.045 ≈ 12.73, so a lap is about 80 units. At 3.2 units a
            // second the angle grows by about 0.25 rad/s, roughly 25 s a lap.
            float lap = 2f * Mathf.PI * Mathf.Sqrt(162.045f);
            _axMegAt += dt * 3.2f / lap * 2f * Mathf.PI;
            float cos = Mathf.Cos(_axMegAt);
            float sin = Mathf.Sin(_axMegAt);
            Vector3 right = Dir(Vector3.right);
            Vector3 fwd = Dir(Vector3.forward);
            // The path is an ellipse around local (86, 89.6) that bobs 1.1 up and down at half the
            // loop rate. heading is the ellipse's tangent.
            Vector3 pos = ApexMegAt(86f, RecvIn + 1.1f * Mathf.Sin(_axMegAt * 0.5f), 89.6f)
                        + right * (16.5f * cos) + fwd * (7.2f * sin);
            Vector3 heading = right * (-16.5f * sin) + fwd * (7.2f * cos);
            // A ram runs while _axMegRamT is zero or more. RamK pulls the body toward the ram
            // point, offset by the nose length so the nose meets the glass. Between 50% and 88% of
            // the ram, the heading turns from -fwd to away from the glass. The thud fires once at
            // the midpoint (1.6 s), when k = 1.
            if (_axMegRamT >= 0f)
            {
                _axMegRamT += dt;
                float k = RamK(_axMegRamT, 3.2f);
                float u = _axMegRamT / 3.2f;
                pos = Vector3.Lerp(pos, _axMegRamAt + fwd * (tankMegNose + 0.02f), k);
                float turn = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.88f, u));
                Vector3 want = Vector3.Slerp(-fwd, (fwd + right * FinSink).normalized, turn);
                heading = Vector3.Slerp(heading.sqrMagnitude > 1e-06f ? heading.normalized : right, want, k);
                if (!_axMegRamHit && u >= 0.5f)
                {
                    _axMegRamHit = true;
                    SwingSfx.Scene("shark_glass_thud", _axMegRamAt, YColRank, CastGridU, 22000f);
                    AxGlassHit(null, _axMegRamAt, 1.6f);
                }
                // Setting -1 marks the ram as over, and the normal loop takes back full control.
                if (_axMegRamT >= 3.2f) _axMegRamT = -1f;
            }
            // A fixed roll of YT4U is added on top of the heading.
            Quaternion rot = Quaternion.LookRotation(heading.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, YT4U);
            _axMegPh += dt * (0.8f + 0.1f * Mathf.Sin(Time.time * 0.3f));
            // The clamp is done in the tank's local frame and the result is converted back to
            // world. This keeps even a ram from pushing the hull through the walls.
            pos = W(FitTankMeg(Loc(pos), _inv * rot));
            Matrix4x4 m = Matrix4x4.TRS(pos, rot, Vector3.one * 2.9f);
            _axMegMpb.SetFloat(IdAxPhase, _axMegPh);
            _axMegMpb.SetFloat(IdAxSwim, 0.75f);
            _axMegMpb.SetFloat(IdAxStun, 0f);
            _axMegMpb.SetFloat(IdAxBend, 0.06f);
            Camera cam = Camera.main;
            // DrawMesh renders only for the current frame, so the megalodon shows only while this
            // runs every frame. The jaw uses the body matrix times TankMegJaw.
            Graphics.DrawMesh(_axMegBody, m, _axMegMat, 0, cam, 0, _axMegMpb, ShadowCastingMode.Off, false);
            if (_axMegJaw != null)
            {
                _axMegJmpb.SetFloat(IdAxPhase, _axMegPh);
                _axMegJmpb.SetFloat(IdAxSwim, 0.75f);
                Graphics.DrawMesh(_axMegJaw, m * TankMegJaw, _axMegJawMat, 0, cam, 0, _axMegJmpb,
                    ShadowCastingMode.Off, false);
            }
        }

        static Vector3 KeepIn(Bounds inside, Vector3 p)
        {
            // Only x and z are clamped, with a FinSink margin from each wall; height is left as it
            // is.
            p.x = Mathf.Clamp(p.x, inside.min.x + FinSink, inside.max.x - FinSink);
            p.z = Mathf.Clamp(p.z, inside.min.z + FinSink, inside.max.z - FinSink);
            return p;
        }

        /// <summary>A pacing animal: tagged, set walking to the second point
        /// of its way.</summary>
        static void AddBeast(SwingBeast b, Vector3[] way, float pace)
        {
            // The four lists are parallel and share an index. Each beast waits a random 0 to 2 s
            // and starts heading to way[1], so way needs at least two points.
            if (b == null) return;
            Tag(b.transform, 0.1f);
            _axBeasts.Add(b);
            _axBeastWays.Add(way);
            _axBeastWait.Add(UnityEngine.Random.Range(0f, 2f));
            _axBeastAt.Add(1);
            b.Walk(way[1], pace);
            b.Pace(pace);
        }

        /// <summary>An ID tag on the animal's head (or its ear).</summary>
        static void Tag(Transform animal, float size, bool ear = false)
        {
            // The first pass looks for a transform named exactly head, or with head as its first
            // or last word. The second pass accepts any name containing head. With neither, no tag
            // is made.
            if (animal == null) return;
            Transform head = null;
            foreach (Transform t in animal.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n == "head" || n.EndsWith(" head") || n.StartsWith("head "))
                {
                    head = t;
                    break;
                }
            }
            if (head == null)
            {
                foreach (Transform t in animal.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name.ToLowerInvariant().Contains("head"))
                    {
                        head = t;
                        break;
                    }
                }
            }
            if (head == null) return;
            Transform tag = SwingPrimitives.Create(head, "APEX tag~nomerge", PrimitiveType.Cube, _axTag);
            // Dividing by the head's world scale (at least 0.001, to avoid division by zero) keeps
            // the tag at the requested world size. For size 0.16 the cube is 0.04 × 0.088 ×
            // 0.0672.
            float unscale = 1f / Mathf.Max(0.001f, head.lossyScale.x);
            tag.localScale = new Vector3(size * 0.25f, size * 0.55f, size * 0.42f) * unscale;
            tag.localPosition = (ear
                ? new Vector3(size * 1.1f, size * 0.9f, -size * 0.2f)
                : new Vector3(size * 0.95f, size * ShaftT, 0f)) * unscale;
            tag.localRotation = Quaternion.Euler(0f, 0f, ear ? 25f : 8f);
        }

        /// <summary>Two sand tigers for the shark tank, drawn by hand.</summary>
        static void MakeApexSharks(ApexTank t)
        {
            // Without this shader the shark tank stays empty and StepApexSharks does nothing,
            // since the mesh fields stay null.
            Shader shader = Shader.Find("Swing/OpenSeaFish");
            if (shader == null || !shader.isSupported)
            {
                Debug.Log("[SWING] dam · APEX: no Swing/OpenSeaFish, the shark tank is water with nothing in it");
                return;
            }
            SwingShark.Meshes(out _axSharkMesh, out _axSharkJaw, SwingShark.Species.SandTiger);
            foreach (Mesh mesh in new[] { _axSharkMesh, _axSharkJaw })
            {
                if (mesh == null) continue;
                // Bounds.Expand adds 1.2 to the size, 0.6 on each side. This gives Unity's culling
                // a bigger box than the rest mesh.
                Bounds b = mesh.bounds;
                b.Expand(1.2f);
                mesh.bounds = b;
            }
            float top = t.floor.y + t.size.y;
            Material Fish(string name, Material from)
            {
                // Every fish material is forced onto the shader, has instancing on, and uses the
                // tank's top height. The jaw material copies the finished body material and sets
                // only _Wave to 0.
                Material m = from != null ? new Material(from) : new Material(shader);
                m.name = name;
                m.shader = shader;
                m.enableInstancing = true;
                m.SetFloat("_TankOn", 1f);
                m.SetFloat("_TankTop", top);
                m.SetVector("_TankLight", new Vector4(1f, 1f, 1f, ShaftT));
                return m;
            }
            _axSharkMat = Fish("APEX sand tiger", null);
            _axSharkMat.SetFloat("_Length", 7.15f);
            _axSharkMat.SetFloat("_Mid", GiantMidZ);
            _axSharkMat.SetFloat("_Wave", 0.42f);
            _axSharkMat.SetFloat("_Waves", 0.55f);
            _axSharkMat.SetFloat("_Sheen", 0.08f);
            _axSharkMat.SetFloat("_Rim", SearchLampR);
            _axSharkMat.SetColor("_Color", new Color(1f, 0.97f, 0.92f));
            _axSharkMat.SetFloat("_Cull", 2f);
            _axSharkMat.SetFloat("_Counter", 1f);
            _axSharkMat.SetFloat("_Spots", 0.85f);
            _axSharkMat.SetColor("_SpotC", new Color(ShaftT, 0.24f, 0.14f));
            _axSharkJawMat = Fish("APEX sand tiger jaw", _axSharkMat);
            _axSharkJawMat.SetFloat("_Wave", 0f);
            // Two sharks share the tank's floor centre. The ellipse radii come from the tank size
            // less margins, the depths are 38% and 66% of the height, and the start angles are 0
            // and 3.1, about half a loop apart.
            for (int i = 0; i < 2; i++)
            {
                _axSharks.Add(new AxShark
                {
                    c = t.floor,
                    ru = t.size.x * 0.5f - 0.9f,
                    rv = t.size.z * 0.5f - YColRank,
                    depth = t.size.y * (i == 0 ? 0.38f : 0.66f),
                    speed = i == 0 ? LightBeamEnd : 0.5f,
                    at = i * 3.1f,
                    ph = i * 1.7f,
                    mpb = new MaterialPropertyBlock(),
                    jmpb = new MaterialPropertyBlock()
                });
            }
        }

        /// <summary>The sharks' opposite loops round their tank; the first
        /// one also carries out a ram order.</summary>
        static void StepApexSharks(ApexTank t, float dt)
        {
            // Shark 0 loops with dir +1 and shark 1 with -1, so they circle in opposite
            // directions. Mathf.Max(1, lap) keeps a tiny tank from giving a huge angle step.
            if (_axSharkMesh == null || _axSharkMat == null) return;
            Camera cam = Camera.main;
            Vector3 fwd = Dir(Vector3.forward);
            Vector3 right = Dir(Vector3.right);
            for (int i = 0; i < _axSharks.Count; i++)
            {
                AxShark s = _axSharks[i];
                float dir = i == 0 ? 1f : -1f;
                float lap = 2f * Mathf.PI * Mathf.Sqrt((s.ru * s.ru + s.rv * s.rv) * 0.5f);
                s.at += dt * s.speed / Mathf.Max(1f, lap) * 2f * Mathf.PI * dir;
                float cos = Mathf.Cos(s.at);
                float sin = Mathf.Sin(s.at);
                // Each shark bobs 0.15 at twice its loop rate, offset by its index.
                Vector3 pos = s.c + right * (s.ru * cos) + fwd * (s.rv * sin)
                            + Vector3.up * (s.depth + 0.15f * Mathf.Sin(s.at * 2f + i));
                Vector3 heading = (right * (-s.ru * sin) + fwd * (s.rv * cos)) * dir;
                // Only shark 0 rams, and only while the clock is armed and the order's tank is
                // this one. In the first half of the ram it faces outward into the glass; in the
                // second it turns back toward -outw plus some fwd.
                if (i == 0 && _axSharkRamT >= 0f && ReferenceEquals(_axSharkRamTank, t))
                {
                    _axSharkRamT += dt;
                    float k = RamK(_axSharkRamT, YT4R);
                    float u = _axSharkRamT / YT4R;
                    Vector3 outw = Quaternion.Euler(0f, t.yaw, 0f) * Vector3.forward;
                    pos = Vector3.Lerp(pos, _axSharkRamAt, k);
                    Vector3 want = u < 0.5f ? outw : (-outw + fwd * 0.8f).normalized;
                    heading = Vector3.Slerp(heading.sqrMagnitude > 1e-06f ? heading.normalized : fwd, want, k);
                    if (!_axSharkRamHit && u >= 0.5f)
                    {
                        _axSharkRamHit = true;
                        // The impact point is 0.9 out from the ram point, close to the pane, since
                        // the ram point was set 0.95 inside it.
                        SwingSfx.Scene("shark_glass_thud", _axSharkRamAt + outw * 0.9f, 1f, 10f, 22000f);
                        AxGlassHit(t, _axSharkRamAt + outw * 0.9f, 1f);
                    }
                    // The clock set to -1 is what makes AxSharkRam return true.
                    if (_axSharkRamT >= YT4R) _axSharkRamT = -1f;
                }
                // The roll of -dir × 8 degrees banks each shark into its turn; the bend sign below
                // follows the same direction.
                Quaternion rot = Quaternion.LookRotation(heading.sqrMagnitude > 1e-06f ? heading.normalized : fwd,
                                     Vector3.up) * Quaternion.Euler(0f, 0f, -dir * 8f);
                s.ph += dt * (1.6f + s.speed);
                // The scale is 0.34 × 1.3 ≈ 0.44, and the matrix is stored on the shark entry.
                s.m = Matrix4x4.TRS(pos, rot, Vector3.one * 0.34f * 1.3f);
                s.mpb.SetFloat(IdAxPhase, s.ph);
                s.mpb.SetFloat(IdAxSwim, 1f);
                s.mpb.SetFloat(IdAxStun, 0f);
                s.mpb.SetFloat(IdAxBend, dir * 0.18f);
                Graphics.DrawMesh(_axSharkMesh, s.m, _axSharkMat, 0, cam, 0, s.mpb, ShadowCastingMode.Off, false);
                if (_axSharkJaw != null)
                {
                    s.jmpb.SetFloat(IdAxPhase, s.ph);
                    s.jmpb.SetFloat(IdAxSwim, 1f);
                    Graphics.DrawMesh(_axSharkJaw, s.m, _axSharkJawMat, 0, cam, 0, s.jmpb, ShadowCastingMode.Off, false);
                }
            }
        }
    }
}
