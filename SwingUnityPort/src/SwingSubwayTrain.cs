/*
 * Builds the subway cars of a station rig in Unity and holds the train's ride state in static
 * fields that every instance shares: springs and sway poses per car, strap swing arrays, odometer,
 * spark and flash timers, and the halt and resume values. Dress is the entry point for a rig. It
 * prepares materials and sway state, hands each "CarN" child to DressCar, dresses the bore, turns
 * off shadows and logs renderer and triangle counts. DressCar moves a car's authored child meshes
 * into baked banks, one per material, and adds trim, lamp and door-lamp meshes, skinned straps and
 * SwingSeat components. Places fills the shared _placeZ list that both DressCar and SnapToBench
 * read. FreshCars resets part of this static state at subsystem registration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(60)]
    public sealed partial class SwingSubwayTrain : MonoBehaviour
    {
        /// <summary>
        /// These and the fields below are static, so one train's state is shared by all
        /// SwingSubwayTrain components, and FreshCars nulls them before a new Play session.
        /// </summary>
        private static Spring[] _pitch;
        private static Spring[] _surge;
        private static Spring[] _roll;
        private static Spring[] _bounce;
        private static Pose[] _swayWas;
        private static Pose[] _swayNow;
        private static int[,] _jointAt;
        private static float[][] _strapA;
        private static float[][] _strapAV;
        private static float[][] _strapB;
        private static float[][] _strapBV;
        private static float[][] _strapAWas;
        private static float[][] _strapBWas;
        private static float[][] _strapLen;
        private static float _odo;
        private static float _speedWas;
        private static float _sparkAt;
        private static float _flashUntil;
        private static bool _swayKnown;
        private static Material _trim;
        private static Material _lit;
        private static Texture2D _atlas;
        private static Mesh _strapMesh;
        private static MeshRenderer _seatProxy;
        private static ParticleSystem _sparks;
        private static Light _flash;
        private static float _seatsCheckedAt;

        /// <summary>
        /// Places divides the bay span from BayZ0 to BayZ1 into BayPlaces equal places: 24 / 7 ≈
        /// 3.4285715 m each, the same pitch DressCar writes as a literal for bay seat cushions.
        /// </summary>
        private const float BayZ0 = 36.5f;
        private const float BayZ1 = 60.5f;
        private const int BayPlaces = 7;
        /// <summary>
        /// The two middle places sit at ±PierZ/2 = ±1.8 m, and each pier seat cushion is PierZ
        /// long.
        /// </summary>
        private const float PierZ = 3.6f;
        /// <summary>
        /// With SeatBack and SeatDeep, SeatFront gives carWidth/2 − 5.78, and SitX adds PelvisIn
        /// for carWidth/2 − 3.88.
        /// </summary>
        private const float SeatTop = 3.25f;
        private const float SeatDeep = 2.9f;
        private const float SeatBack = 0.88f;
        private const float BackTop = 6.4f;
        private const float PelvisIn = 1.9f;
        /// <summary>
        /// Strap bones hang at x = ±BarX and y = BarY − PoleR = 13.93, at z = ±(38 + 4s) for s =
        /// 0..5, which gives 38 to 58 m from the car centre.
        /// </summary>
        private const float BarY = 14.2f;
        private const float BarX = 8.6f;
        private const float PoleR = 0.27f;
        private const float StrapZ0 = 38f;
        private const float StrapStep = 4f;
        private const int StrapsPerBar = 6;
        private const float TruckZ = 49f;
        private const float WheelBase = 7.1f;
        private const float WheelR = 2.45f;
        internal const float HatchHalfX = 5f;
        private const float RailTop = -7.76f;
        private const float ThirdX = -9.6f;
        private const float ThirdTop = -7.1f;
        private const float BoardY = -6.1f;
        private const float TunnelLampEvery = 40f;
        private const float TunnelLampY = 13.5f;

        private static MaterialPropertyBlock _mpbRead;
        private static bool _glassClear;

        private const float TrimGlow = 0.42f;
        private const float LampGlow = 2.2f;
        private const string GlyphOrder = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 ";
        private const string Base32 = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
        private const string GlyphRows = "EHHVHHHUHHUHHUFGGGGGFUHHHHHUVGGUGGVVGGUGGGEHGJHHEHHHVHHHV44444V72222ICHIKOKIHGGGGGGVHRLHHHHHPLJHHHEHHHHHEUHHUGGGEHHHLIDUHHUKIHFGGE11UV444444HHHHHHEHHHHHA4HHHHLRHHHA4AHHHHA4444V1248GVEHJLPHE4C4444EEH1248VU11E11U26AIV22VGU11HEEGGUHHEV124888EHHEHHEEHHF11E0000000";
        private const float CrewMakeIn = 150f;
        private const float CrewDropOut = 260f;
        private const int MaxTrainBodies = 10;
        private const float HaltBrake = 209f;
        private const float HaltAtLeast = 4f;

        private static float _haltJ;
        private static float _haltV;
        private static float _haltA;
        private static float _haltStop;
        private static float _resumeFrom;
        private static float _resumeFor;
        private static bool _resuming;
        private static bool _openForHim;

        /// <summary>
        /// Divisor between metres and scene units: DressCar divides metre positions by U and
        /// multiplies scene positions by U to get back to metres.
        /// </summary>
        private const float U = 6.76f;
        private const float NearDwellSeconds = 3f;
        private const float AboardChimeSeconds = 0.9f;
        private const float ChimeSeconds = 0.9f;
        private const float CloseSeconds = 0.6f;
        private const float OpenSeconds = 0.6f;
        private const float RampSeconds = 1.5f;
        private const float CruiseSource = 418f;

        private static float _t;
        private static int _atStation;
        private static Rig _ridden;
        private static float _journey;
        private static float _aboardFor;
        private SwingPlayerMotor _motor;
        private Rigidbody _rb;
        private Transform _cam;
        private bool _riding;
        private Vector3 _cutShift;
        private static float _heldJ;
        private static SwingSubwayTrain _live;
        private const float HeldDoors = 25f;
        private static bool _driven;
        private static bool _doorsForHim;
        private static float _heldRunV;
        private static float _heldRunTo;
        private static float _heldRunRate;
        private static bool _heldShut;

        /// <summary>Static train-scene cleanup for domain-reload-disabled Play Mode.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshCars()
        {
            // Nulled arrays are left for later code to reallocate, and the halt, resume and
            // material fields are not touched here.
            _bounce = _roll = _surge = _pitch = null;
            _swayNow = _swayWas = null;
            _jointAt = null; _strapLen = null; _strapBWas = _strapAWas = _strapBV = null;
            _strapB = null; _strapAV = null;
            _strapA = null;
            _odo = 0; _speedWas = 0; _sparkAt = 0; _flashUntil = 0;
            _swayKnown = false; _glassClear = false;
            // _seatRig is cleared in place rather than set to null, so the map object itself is
            // kept.
            _seatRig.Clear(); _seatProxy = null; _sparks = null; _flash = null;
        }

        /// <summary>The roof-hatch span of car <paramref name="i"/> along the train line:
        /// the last two cars of a train of three or more carry one.</summary>
        internal static bool HatchOf(int i, int cars, out float z0, out float z1)
        {
            z0 = z1 = 0f;
            // Trains of fewer than three cars have no hatch; z0 and z1 stay 0 when false is
            // returned. Example with cars = 4: car 2 gets −12..7, car 3 gets 23..42, and cars 0
            // and 1 return false.
            if (cars < 3) return false;
            if (i == cars - 2) { z0 = -12f; z1 = 7f; }
            else if (i == cars - 1) { z0 = 23f; z1 = 42f; }
            else return false;
            return true;
        }

        // ---------------------------------------------------------------
        //  Seats
        // ---------------------------------------------------------------

        static float SeatFront(SwingStationSpec.Train t)
        {
            // Seat front edge measured from the car centre line: the half-width, minus 2, minus
            // the back and the cushion depth. For carWidth 20 this is 10 − 5.78 = 4.22.
            return t.carWidth * 0.5f - 2f - SeatBack - SeatDeep;
        }
        static float SitX(SwingStationSpec.Train t) { return SeatFront(t) + PelvisIn; }

        /// <summary>The standing places along the walk, metres along the train line.</summary>
        static void Places(List<float> into)
        {
            // Produces 16 entries: the seven negative-z bay places first, then the seven positive
            // ones, then the two pier places. DressCar relies on this order, so indices 0–13 are
            // bay places.
            into.Clear();
            float u = (BayZ1 - BayZ0) / BayPlaces;
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < BayPlaces; i++)
                    into.Add(side * (BayZ0 + u * (i + 0.5f)));
            into.Add(-PierZ * 0.5f); into.Add(PierZ * 0.5f);
        }

        /// <summary>Snap a remembered perch to the form the car wears for this train's
        /// spec, so a ride onto a longer or shorter bench lands somewhere that exists.</summary>
        static void SnapToBench(SwingStationSpec.Train t, ref float x, ref float z, out float top)
        {
            // Picks the nearest place by |p − z|. Because the comparison is strict, a tie keeps
            // the earlier entry. Example: z = 40 lies between 38.21 and 41.64, the distances are
            // 1.79 and 1.64, so z becomes 41.64.
            Places(_placeZ);
            float zz = z, best = float.MaxValue;
            foreach (float p in _placeZ)
            {
                float d = Mathf.Abs(p - z);
                if (d < best) { best = d; zz = p; }
            }
            z = zz;
            // Keeps the bench side from the sign of x, with x = 0 treated as the positive side,
            // and moves x to the sitting line SitX.
            x = Mathf.Sign(x == 0f ? 1f : x) * SitX(t);
            top = SeatTop;
        }

        // ================================================================
        //  Cars
        // ================================================================

        /// <summary>Dress every car of a rig once, then its bore, and log how many
        /// renderers and triangles the train draws.</summary>
        static void Dress(Rig r, SwingStationSpec.Hull h, SwingStationSpec.Train t)
        {
            // Nothing is built for a missing rig, a missing root, a null spec or a train with no
            // cars.
            if (r == null || !r.root || t == null || t.carCount <= 0) return;
            // Already dressed?
            if (r.root.Find("Car1/Body") != null) return;
            EnsureCarMaterials();
            ClearGlass();
            // Counts inactive renderers as well (includeInactive true), before any car is changed.
            Kit kit = new Kit { renderersBefore = r.root.GetComponentsInChildren<Renderer>(true).Length };
            EnsureSway(t.carCount);
            for (int i = 0; i < t.carCount; i++)
            {
                Transform g = r.root.Find("Car" + (i + 1));
                if (g == null) continue;
                // Each car is dressed inside its own try. A failure is logged with the car and
                // train numbers, that car is left out of kit.cars, and the loop goes on to the
                // next car.
                try { kit.cars.Add(DressCar(r, kit, g, i, h, t)); }
                catch (Exception e)
                {
                    Debug.LogError(string.Format("[SWING] subway · car {0} of train {1} could not be dressed: {2}", i + 1, r.index, e));
                }
            }
            try { DressBore(r, h); }
            catch (Exception e)
            {
                Debug.LogError(string.Format("[SWING] subway · the bore of station {0} could not be dressed: {1}", r.index, e));
            }

            // No renderer of the train casts a shadow.
            foreach (Renderer rr in r.root.GetComponentsInChildren<Renderer>(true))
                rr.shadowCastingMode = ShadowCastingMode.Off;
            r.kit = kit;
            int renderers = 0, tris = 0;
            // Only enabled renderers are counted. Triangles come from each submesh's index count
            // divided by 3 and only through MeshFilters, so the skinned strap renderer adds to the
            // renderer count but not to the triangle count.
            foreach (Renderer rr in r.root.GetComponentsInChildren<Renderer>(true))
            {
                if (!rr.enabled) continue;
                renderers++;
                MeshFilter f = rr.GetComponent<MeshFilter>();
                if (f != null && f.sharedMesh != null)
                    for (int s = 0; s < f.sharedMesh.subMeshCount; s++) tris += (int)f.sharedMesh.GetIndexCount(s) / 3;
            }
            kit.renderersAfter = renderers;
            kit.trisAdded = tris;
            Debug.Log("[SWING] subway · train " + r.index + " dressed: " + kit.renderersBefore + " renderers as built, "
                + renderers + " drawn now (" + tris + " triangles), " + kit.seats.Count + " places to sit");
        }

        /// <summary>
        /// Rebuilds one car group g. Door leaves are baked into two side banks, glazing and door
        /// groups are kept, and other meshes are baked into one shell per material. It then adds
        /// trim, lamps, straps and seats and returns the Car record.
        /// </summary>
        static Car DressCar(Rig r, Kit kit, Transform g, int i, SwingStationSpec.Hull h, SwingStationSpec.Train t)
        {
            float fy = h.floorY;
            float W = t.carWidth, L = t.carLength, CH = t.carHeight;
            float half = W * 0.5f, partW = half - 2f;
            float car_z = t.CarZ(i);

            // o is the car's floor centre in metres: the rig origin raised by the hull floor
            // height and moved to this car's z along the line.
            Vector3 o = new Vector3(r.origin.x, r.origin.y + fy, r.origin.z + car_z);
            // The first car faces its cab toward −z, the last toward +z, and middle cars have
            // none. A one-car train takes −1 because the first test wins.
            int cabDir = i == 0 ? -1 : (i == t.carCount - 1 ? 1 : 0);
            // Every car except the last gets gangway ribs toward the next car.
            bool gangA = i < t.carCount - 1;

            Car c = new Car { index = i, group = g };
            c.body = new GameObject("Body").transform;
            c.body.SetParent(g, false);
            // The car's pivot, in scene units.
            c.pivot = (o + new Vector3(0f, -4f, 0f)) / U;
            bool trainHatch = HatchOf(i, t.carCount, out c.hatchZ0, out c.hatchZ1);

            // One shell bank per body material; the door leaves get a bank per side.
            Dictionary<Material, Kit3> shells = new Dictionary<Material, Kit3>(8);
            Kit3 leavesA = new Kit3(o), leavesB = new Kit3(o);
            List<Transform> kept = new List<Transform>(32);
            for (int ci = 0; ci < g.childCount; ci++)
            {
                Transform ch = g.GetChild(ci);
                // The new Body transform is already a child of g, so it is skipped.
                if (ch == c.body) continue;

                // Door leaves: the plain lower halves are baked into the leaf banks,
                // the upper panes are hidden.
                if (ch.name.StartsWith("Door_"))
                {
                    foreach (Transform card in ch)
                    {
                        // A card named "LeafA" goes to bank A (side −1); any other name goes to
                        // bank B.
                        int card_side = card.name == "LeafA" ? -1 : 1;
                        foreach (Transform seg in card)
                        {
                            if (seg.name != "LeafLo") continue;
                            MeshRenderer lr = seg.GetComponent<MeshRenderer>();
                            if (lr != null) lr.enabled = false;
                            // Converts the lower leaf's world position back to metres relative to
                            // o. LeafPanels receives the side of x as a sign and the distance as a
                            // magnitude.
                            float sx = seg.position.x * U - o.x;
                            float sz = seg.position.z * U - o.z;
                            LeafPanels(card_side < 0 ? leavesA : leavesB, Mathf.Sign(sx), Mathf.Abs(sx), sz, card_side);
                        }
                        foreach (Transform pane in card)
                        {
                            if (pane.name != "LeafHi") continue;
                            MeshRenderer pr = pane.GetComponent<MeshRenderer>();
                            if (pr != null) pr.enabled = false;
                        }
                    }
                    // Door groups are collected rather than reparented here, and so are the
                    // glazing parts below. Moving children out of g while the loop indexes
                    // g.GetChild(ci) would shift the indices and skip children.
                    kept.Add(ch);
                    continue;
                }

                MeshRenderer rend = ch.GetComponent<MeshRenderer>();
                if (rend == null) continue;
                // Glazing stays a part of its own; a hatch car keeps its car light.
                if (ch.GetComponent<SwingCarGlass>() != null || ch.GetComponent<SwingApartmentGlass>() != null)
                {
                    // Only a hatch car records its CarLight.
                    if (trainHatch && ch.name == "CarLight") c.carLight = ch.gameObject;
                    kept.Add(ch);
                    continue;
                }

                // The placeholder seats and cab door are hidden.
                if (ch.name == "Seats" || ch.name == "CabDoor") { rend.enabled = false; continue; }

                MeshFilter f = ch.GetComponent<MeshFilter>();
                // Children without a mesh or a material are neither baked, hidden nor moved to
                // Body.
                if (f == null || f.sharedMesh == null || rend.sharedMaterial == null) continue;

                Kit3 bank;
                // The first child using a material opens its bank, and later children with the
                // same material are appended to it.
                if (!shells.TryGetValue(rend.sharedMaterial, out bank))
                    shells[rend.sharedMaterial] = bank = new Kit3(Vector3.zero);
                // On a hatch car the roof is baked with the hatch span cut out, and its box
                // collider is kept in the Car record.
                if (trainHatch && ch.name == "Roof")
                {
                    // The hatch car's roof is baked around its opening.
                    BakeAroundHole(bank, f.sharedMesh, ch, c.body, Tiling(rend), t.carWidth, L,
                        HatchHalfX, c.hatchZ0, c.hatchZ1);
                    c.roofCollider = ch.GetComponent<BoxCollider>();
                }
                else bank.Bake(f.sharedMesh, ch, c.body, Tiling(rend));
                // The source renderer is turned off because the baked shell now draws the same
                // geometry.
                rend.enabled = false;
            }
            // worldPositionStays is true, so kept parts keep their world placement under Body.
            foreach (Transform l in kept) l.SetParent(c.body, true);

            // One shell mesh per body material.
            foreach (KeyValuePair<Material, Kit3> kv in shells)
                Draw(c.body, "Shell" + kv.Key.name, kv.Value.Build("TrainShell", false), kv.Key, ShadowCastingMode.Off);

            Transform leavesAt = new GameObject("LeavesA").transform;
            leavesAt.SetParent(c.body, false);
            Transform leavesBt = new GameObject("LeavesB").transform;
            leavesBt.SetParent(c.body, false);
            Draw(leavesAt, "Leaves", leavesA.Build("TrainLeaves", false), _trim, ShadowCastingMode.Off);
            Draw(leavesBt, "Leaves", leavesB.Build("TrainLeaves", false), _trim, ShadowCastingMode.Off);
            // The signs −1 and +1 match the LeafA / other split used when filling the two banks.
            r.leaves.Add(new Leaf { t = leavesAt, sign = -1 });
            r.leaves.Add(new Leaf { t = leavesBt, sign = +1 });

            Kit3 trim = new Kit3(o);
            Kit3 lamp = new Kit3(o);
            Kit3 door = new Kit3(o);
            // Outside, Under and Inside all append to the same trim bank, which becomes one Trim
            // mesh.
            Outside(trim, lamp, t, i, cabDir, gangA, half, L, CH);
            Under(trim, t, c, o, half, L);
            Inside(trim, lamp, door, t, i, cabDir, gangA, half, partW, L, CH);

            Draw(c.body, "Trim", trim.Build("TrainTrim", false), _trim, ShadowCastingMode.Off);
            // The lamp runs, under the lit material.
            Mesh lightsMesh = lamp.Build("TrainLamps", true);
            c.lit = Draw(c.body, "Lamps", lightsMesh, _lit, ShadowCastingMode.Off).GetComponent<MeshFilter>();
            c.litNorth = lamp.UvFor(1);
            c.litSouth = lamp.UvFor(-1);
            c.doorLamps = Draw(c.body, "DoorLamps", door.Build("TrainDoorLamps", false), _trim, ShadowCastingMode.Off);
            // Only the hatch car gets the extra hatch parts.
            if (trainHatch) HatchParts(c, o, half, CH);

            // The straps: 24 bones, six to a run at each end of each side, under
            // one skinned renderer.
            c.straps = new Transform[24];
            int bi = 0;
            for (int side = -1; side <= 1; side += 2)
                for (int k = -1; k <= 1; k += 2)
                    for (int s = 0; s < StrapsPerBar; s++)
                    {
                        Transform bn = new GameObject("StrapBone").transform;
                        bn.SetParent(c.body, false);
                        bn.localPosition = (o + new Vector3(
                            side * BarX, BarY - PoleR, k * (StrapZ0 + s * StrapStep))) / U;
                        c.straps[bi++] = bn;
                    }
            GameObject strapBody = new GameObject("Straps", typeof(SkinnedMeshRenderer));
            strapBody.transform.SetParent(c.body, false);
            SkinnedMeshRenderer skin = strapBody.GetComponent<SkinnedMeshRenderer>();
            // The mesh is built from the bone transforms first, then the same array is assigned as
            // bones so its order matches.
            skin.sharedMesh = StrapsMesh(c.straps, strapBody.transform);
            skin.bones = c.straps;
            skin.rootBone = c.body;
            // With Bone1 each vertex follows a single bone.
            skin.quality = SkinQuality.Bone1;
            skin.updateWhenOffscreen = false;
            Bounds bnds = skin.sharedMesh.bounds;
            // Expand(1.2) grows each axis of the bounds by 1.2 (0.6 per side). These fixed local
            // bounds are what culling uses, because updateWhenOffscreen is off.
            bnds.Expand(1.2f);
            skin.localBounds = bnds;
            skin.sharedMaterial = _trim;
            skin.shadowCastingMode = ShadowCastingMode.Off;
            skin.receiveShadows = false;
            skin.lightProbeUsage = LightProbeUsage.Off;
            skin.reflectionProbeUsage = ReflectionProbeUsage.Off;

            // The seats, one per place on both sides: bay places a bay apart,
            // the two platform places a pier apart.
            Places(_placeZ);
            float sitX = SitX(t), front = SeatFront(t);
            for (int side = -1; side <= 1; side += 2)
                for (int p = 0; p < _placeZ.Count; p++)
                {
                    float z = _placeZ[p];
                    bool platform = p < 2 * BayPlaces;
                    // Uses the name as it stands: indices below 14 are the bay places and get the
                    // bay pitch 24/7; the last two use PierZ, so the pier cushions span −3.6..0
                    // and 0..3.6.
                    float step = platform ? 3.4285715f : PierZ;
                    // Midway between the seat front and the partition at half − 2. For half = 10:
                    // front 4.22, partW 8, cx = 6.11, so the cushion runs ±1.89 around cx, and the
                    // sit point SitX = 6.12 lies 0.01 outward.
                    float cx = side * (front + partW) * 0.5f;  // the cushion's own centre
                    GameObject go = new GameObject("Seat");
                    go.transform.SetParent(c.body, false);
                    go.transform.localPosition = (o + new Vector3(cx, 0f, z)) / U;
                    SwingSeat seat = go.AddComponent<SwingSeat>();
                    Bounds bdx = new Bounds(Vector3.zero, Vector3.zero);
                    bdx.SetMinMax(
                        new Vector3(Mathf.Min(side * front, side * partW) - cx, 0f, -step * 0.5f) / U,
                        new Vector3(Mathf.Max(side * front, side * partW) - cx, BackTop, step * 0.5f) / U);
                    Vector3 local = new Vector3(side * sitX - cx, SeatTop, 0f) / U;
                    // The facing (−side, 0, 0) points each seat across the car toward the centre
                    // line.
                    seat.ConfigureRiding(bdx, local, new Vector3(-side, 0f, 0f), SeatOutline);
                    kit.seats.Add(seat); kit.seatCar.Add(i);
                    // Sit points are stored in rig-root space, so they stay valid as the root
                    // moves.
                    kit.seatLocal.Add(r.root.InverseTransformPoint(go.transform.TransformPoint(local)));
                    kit.seatYellow.Add(Yellow(side, p));
                    _seatRig[seat] = r;
                }
            return c;
        }


        static Vector4 Tiling(Renderer r)
        {
            // One property block is created on first use and reused for every read.
            if (_mpbRead == null) _mpbRead = new MaterialPropertyBlock();
            r.GetPropertyBlock(_mpbRead);
            Vector4 tex = _mpbRead.GetVector("_MainTex_ST");
            // A zero _MainTex_ST, the result when the block carries no such value, falls back to
            // plain tiling (1, 1, 0, 0).
            return tex.sqrMagnitude < 1e-12f ? new Vector4(1f, 1f, 0f, 0f) : tex;
        }
        private static MeshRenderer Draw(Transform parent, string name, Mesh mesh, Material mat, ShadowCastingMode shadows)
        {
            GameObject g = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(parent, false);
            g.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = g.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows;
            // Receives shadows only when it also casts them; every call in this file passes Off.
            r.receiveShadows = shadows != ShadowCastingMode.Off;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return r;
        }

        /// <summary>
        /// Alternates along each bench and is offset by one between sides. Place 0 is false on side
        /// −1 and true on side +1; place 1 is the reverse.
        /// </summary>
        static bool Yellow(int side, int place) { return ((place + (side > 0 ? 1 : 0)) & 1) == 1; }

        /// <summary>The outside of a car: flutes along the lower sides, the rocker
        /// strips, the upper band with its car number and route lamps, the roof rail,
        /// the gangway ribs towards the next car, and the bonnet on a cab car.</summary>
        static void Outside(Kit3 k, Kit3 lamps, SwingStationSpec.Train t, int i,
            int cab, bool gangway, float half, float CL, float CH)
        {
            // len is half the car length; the ±33.25 and ±4.75 bounds split each side into flute
            // runs and strut spans.
            float len = CL * 0.5f;
            for (int side = -1; side <= 1; side += 2)
            {
                Flutes(k, side, half, -3f, 0f, -33.25f, -4.75f);
                Flutes(k, side, half, -3f, 0f, 4.75f, 33.25f);
                foreach (Vector2 strut in new[]
                {
                    new Vector2(-len, -33.25f),
                    new Vector2(-4.75f, 4.75f),
                    new Vector2(33.25f, len)
                })
                {
                    // Strut spans have flutes that reach up to 5.3 and are capped by a thin box at
                    // that height.
                    Flutes(k, side, half, -3f, 5.3f, strut.x, strut.y);
                    k.Box(new Vector3(side * (half + 0.3f), 5.3f,
                        (strut.x + strut.y) * 0.5f), new Vector3(0.6f, 0.3f, strut.y - strut.x), 0);
                }
                k.Box(new Vector3(side * (half + 0.1f), -3.1f, 0f),
                    new Vector3(0.5f, 0.25f, CL), 3);
                for (int e = -1; e <= 1; e += 2)
                {
                    // For e = −1 and +1 the upper band runs from ±34 to the car end, and the car
                    // number card sits PierZ in from that end.
                    float a = e * 34f, b = e * len;
                    float mid = (a + b) * 0.5f, span = Mathf.Abs(b - a);
                    k.Box(new Vector3(side * (half + 0.05f), 21.75f, mid),
                        new Vector3(0.3f, 4.5f, span), 1);
                    k.Box(new Vector3(side * (half + 0.2f), 19.6f, mid),
                        new Vector3(0.4f, 0.25f, span), 3);
                    Vector3 fwd = new Vector3(side, 0f, 0f);
                    k.Card(new Vector3(side * (half + 0.22f), 21.6f, e * (len - PierZ)),
                        fwd, Vector3.up, 2.8f, 0.7f, Atlas.CarNumber(i));
                    // Route lamps, bullet and destination are placed only on the +z half of each
                    // side.
                    if (e >= 0)
                    {
                        lamps.Card(new Vector3(side * (half + 0.24f), 21.75f, mid - side * 6.9f),
                            fwd, Vector3.up, 1.6f, 1.6f, Atlas.Bullet);
                        lamps.Box(new Vector3(side * (half + 0.12f), 21.75f, mid + side * 1.6f),
                            new Vector3(0.18f, PierZ, 13.6f), 37);
                        lamps.Dest(new Vector3(side * (half + 0.24f), 21.75f, mid + side * 1.6f), fwd, BackTop, 0.8f);
                    }
                }
                k.Box(new Vector3(side * (half - 0.2f), CH + 1.25f, 0f),
                    new Vector3(0.7f, 0.6f, CL), 3);
            }
            if (gangway)
            {
                // Six ribs are spread evenly from len + 0.3 to len + carGap − 0.3 (steps of n/5),
                // with TrimGlow as their depth along z.
                float from = len, to = len + t.carGap;
                for (int side = -1; side <= 1; side += 2)
                    for (int n = 0; n < 6; n++)
                    {
                        float z = Mathf.Lerp(from + 0.3f, to - 0.3f, n / 5f);
                        k.Box(new Vector3(side * (half + 0.12f), CH * 0.5f - 0.5f, z), new Vector3(0.55f, CH + 1.6f, TrimGlow), 16);
                    }
                for (int n = 0; n < 6; n++)
                {
                    float z = Mathf.Lerp(from + 0.3f, to - 0.3f, n / 5f);
                    k.Box(new Vector3(0f, CH + 1.15f, z), new Vector3(2f * half - 0.6f, 0.5f, TrimGlow), 16);
                }
            }

            // Only the two end cars, whose cabDir is nonzero, get a bonnet.
            if (cab != 0)
                Bonnet(k, lamps, t, i, cab, half, CL, CH);
        }

        /// <summary>A run of flutes on one side of a car between y0 and y1 over a span
        /// of z: each one a flat, a ramp out, a raised face and a ramp back in.</summary>
        static void Flutes(Kit3 k, int side, float half, float y0, float y1, float z0, float z1)
        {
            float wall = side * (half + 0.06f), porch = side * (half + 0.06f + 0.24f);
            Vector3 fwd = new Vector3(side, 0f, 0f);
            // At least one flute, each about 0.7 wide. Example span 4.75..33.25: 28.5 / 0.7 =
            // 40.7, so u = 40 and w = 0.7125.
            int u = Mathf.Max(1, Mathf.FloorToInt((z1 - z0) / 0.7f));
            float w = (z1 - z0) / u;
            for (int i = 0; i < u; i++)
            {
                // Within a slot of width w, a ramp of 0.09 rises to a 0.34 raised face 0.24 proud
                // of the wall, then a 0.09 ramp falls back. With w = 0.7125 the flat parts are
                // 0.14125 before and 0.05125 after.
                float a = z0 + i * w, tail = a + (w - 0.34f) * 0.5f - 0.045f;
                float seam = tail + 0.09f, nose = seam + 0.34f, foot = nose + 0.09f, b = a + w;
                k.Face(new Vector3(wall, y0, a), new Vector3(wall, y1, a),
                    new Vector3(wall, y1, tail), new Vector3(wall, y0, tail), fwd, 2);
                // The two ramps get normals tilted back and forward along z, so their shading
                // differs from the flat faces.
                k.Face(new Vector3(wall, y0, tail), new Vector3(wall, y1, tail),
                    new Vector3(porch, y1, seam), new Vector3(porch, y0, seam),
                    (fwd * 0.6f + Vector3.back * 0.8f).normalized, 1);
                k.Face(new Vector3(porch, y0, seam), new Vector3(porch, y1, seam),
                    new Vector3(porch, y1, nose), new Vector3(porch, y0, nose), fwd, 0);
                k.Face(new Vector3(porch, y0, nose), new Vector3(porch, y1, nose),
                    new Vector3(wall, y1, foot), new Vector3(wall, y0, foot),
                    (fwd * 0.6f + Vector3.forward * 0.8f).normalized, 1);
                k.Face(new Vector3(wall, y0, foot), new Vector3(wall, y1, foot),
                    new Vector3(wall, y1, b), new Vector3(wall, y0, b), fwd, 2);
            }
        }
    }
}
