/*
 * Models one van in the world, from its body and crew through driving, parking and pursuit choices
 * to free-body physics once it is knocked loose. Create builds an inactive body and crew. Callers
 * then drive it by setting pos, yaw and speed and calling WriteTransform(dt, clock), which also
 * animates the lightbar. GoLoose switches the van to loose mode, where StepLoose integrates lv,
 * spin and tilt against sea, ground, lamps, buildings and bystanders, reports crashes through
 * Jolt, and can return the van to parked through Settle. Lightbar changes are logged per van in a
 * static list, so a persistent BarTape behaviour can re-pose the bars while a replay runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A world-level van: its body, its crew, where it parks, how it drives and how it behaves once it
    /// has been knocked loose. Positions are kept in game units; the transform is written in metres.
    /// </summary>
    public sealed class SwingVan
    {
        /// <summary>
        /// Game units per metre. Every position and size here stays in game units and is divided by
        /// U only where a transform is written, so a pos.x of 67.6 lands at 10 m.
        /// </summary>
        private const float U = 6.76f;
        private const float HW = 7.4f;
        private const float FLOOR = 2.3f;
        private const float ROOF = 19f;
        private const float CABTOP = 14.2f;
        private const float NOSE = 18f;
        private const float TAIL = -23f;
        /// <summary>
        /// Half-width, half-length and top of the van's solid box in game units. BoxHalfW, BoxHalfL
        /// and BoxTop fall back to these when carKind is unset, and CollidePlayer and the
        /// seated-bystander hit use SolidTop directly.
        /// </summary>
        public const float SolidHalfW = 8.6f;
        public const float SolidHalfL = 21.5f;
        public const float SolidTop = 19.4f;
        /// <summary>
        /// Reference mass for impulses. GoLoose scales pushes by MRef / mass, and MassRatio is the
        /// inverse, so a 4300 police van takes about 0.35 of a push and reports a ratio of about
        /// 2.87.
        /// </summary>
        private const float MRef = 1500f;
        /// <summary>
        /// Mass-scaled upward lift above which Heave adds random tumble; any lift at or below it
        /// leaves avx and avz alone.
        /// </summary>
        private const float HeaveTumble = 14f;
        /// <summary>
        /// Decay time constant, in seconds, of the accumulated shock in Jolt.
        /// </summary>
        private const float CrashPulse = 0.1f;

        public enum Kind
        {
            Police = 0,
            Villain = 1,
        }

        public enum Model
        {
            Swat = 0,
            Transport = 1,
        }

        public Model model;
        public Kind kind;
        public int id;
        public Transform root;
        private Transform _doorL;
        private Transform _doorR;
        public bool initialized;
        /// <summary>
        /// Behaviour state kept as a string. This class reads or writes hunt, approach, parked,
        /// deployed, recall, dead and abandoned, and compares them literally.
        /// </summary>
        public string state = "hunt";
        public int deployed;
        public float deployT;
        public float spotT;
        public float recallT;
        public float struckT;
        /// <summary>
        /// pos, park, speed and lv are in game units. yaw is in radians, and the heading is (sin
        /// yaw, cos yaw) on the XZ plane.
        /// </summary>
        public Vector3 pos;
        public Vector3 park;
        public float yaw;
        public float speed;
        /// <summary>
        /// alongZ and dir set the lane axis and direction used by ChooseParking's fallback, and are
        /// copied into the traffic shell when AsCar first builds it.
        /// </summary>
        public bool alongZ;
        public float lane;
        public float dir = 1f;
        public float mass;
        public float maxHp;
        public float hp;
        public bool loose;
        public bool wrecked;
        public float blockedT;
        /// <summary>
        /// The previous frame's yaw and speed feed the roll and pitch estimate. _hasPrev is cleared
        /// wherever they would be stale, so the first driving frame afterwards applies no lean.
        /// </summary>
        private float _prevYaw;
        private float _prevSpeed;
        private float _roll;
        private float _pitch;
        private bool _hasPrev;

        // Loose-body state.
        public Vector3 lv;
        /// <summary>
        /// spin and the pitch and roll rates avx and avz are integrated, together with lv, only by
        /// the loose step. rest counts seconds spent nearly still, and sinkT is advanced by the sea
        /// step.
        /// </summary>
        public float spin;
        public float avx;
        public float avz;
        public float rest;
        public float abandonedAge;
        public float sinkT;
        /// <summary>
        /// Picked once per instance as plus or minus 0.14 rad. It is the roll a wrecked van on the
        /// ground eases toward.
        /// </summary>
        private float _wreckLean = Random.value < 0.5f ? -0.14f : 0.14f;

        private Transform _barRed;
        private Transform _barBlue;
        public float DoorOpenL;
        public float DoorOpenR;
        public bool taken;
        public bool driven;
        public int netTaker;
        public bool army;
        public bool owned;
        public bool scene;
        public bool ownerSteps;
        /// <summary>
        /// Crew carried by this van. Create flags each as vanPassenger, and EjectCrew clears that
        /// flag when the van goes loose.
        /// </summary>
        public readonly List<SwingOpponent> passengers = new List<SwingOpponent>(5);
        public SwingCabCrew.Seat driver;
        public bool noDriver;
        public bool wheelMan;
        public bool work;
        public string workName;
        public float letPassUntil;
        public List<SwingCabCrew.Seat> bay;
        public Vector3 roam;
        public float roamT;
        public float lostT;
        public bool chasing;
        /// <summary>
        /// Traffic-system view of this van, built lazily by AsCar and reused afterwards.
        /// </summary>
        private SwingTraffic.Car _asCar;
        public SwingTraffic.Kind? carKind;
        public Vector3 cabShift;
        public bool bodywork;
        private readonly List<MeshFilter> panels = new List<MeshFilter>(64);
        private readonly List<SwingCarGlass> glass = new List<SwingCarGlass>(6);
        public readonly List<Transform> swings = new List<Transform>(4);
        /// <summary>
        /// Set after Bodywork fills panels, so the next read of Panels drops destroyed entries
        /// once.
        /// </summary>
        private bool _prune;
        public Vector3 tankAt;
        public Vector3 tankHalf;
        public float playerT;
        private SwingOpponentDirector _director;
        private SwingBystanders _civs;
        /// <summary>
        /// Last known good position and yaw, written by StampSafePhysics and read back by
        /// RestoreSafePhysics.
        /// </summary>
        private Vector3 _safePhysicsPos;
        private float _safePhysicsYaw;
        private bool _safeStamped;

        // Crash detection.
        private Vector3 _lvWas;
        /// <summary>
        /// _lvWas is lv as the previous loose step left it, so its difference from lv at the start
        /// of the next step measures pushes applied from outside. _peakWay is the unit direction
        /// opposite the largest change at the current shock peak.
        /// </summary>
        private Vector3 _peakWay;
        private float _shock;
        private float _peak;

        // Lightbar history, so a replay can pose the bars as they were.
        private float _clockLead;
        /// <summary>
        /// Parallel lists of lightbar changes: the Time.time of each change and whether the bar was
        /// on after it.
        /// </summary>
        private readonly List<float> _alertAt = new List<float>(4);
        private readonly List<bool> _alertOn = new List<bool>(4);
        /// <summary>
        /// Shared by all vans. _barred lists every van that has logged an alert, and _barsPosed
        /// records that a replay pose is in effect and must be undone.
        /// </summary>
        private static bool _barsPosed;
        private static readonly List<SwingVan> _barred = new List<SwingVan>(8);
        private static MaterialPropertyBlock _mpbInstance;

        /// <summary>
        /// Heading offsets in radians tried by HuntHeading: zero, then alternating plus and minus
        /// with growing size up to PI, 18 entries in all, so smaller deviations are scored first.
        /// </summary>
        private static readonly float[] Fan =
        {
            0f, 0.26f, -0.26f, 0.52f, -0.52f, 0.79f, -0.79f, 1.05f, -1.05f,
            1.31f, -1.31f, 1.57f, -1.57f, 1.92f, -1.92f, 2.36f, -2.36f, Mathf.PI
        };

        /// <summary>
        /// Mass relative to MRef, with mass floored at 1 so a zero mass cannot produce 0. For
        /// example, 3700 gives about 2.47.
        /// </summary>
        public float MassRatio => Mathf.Max(1f, mass) / MRef;

        /// <summary>
        /// Builds the body under parent, hands it the crew and leaves the root inactive until the
        /// van is placed and shown.
        /// </summary>
        public static SwingVan Create(Transform parent, Kind kind, int id, List<SwingOpponent> crew, Color? paint = null, Model model = Model.Swat)
        {
            var van = new SwingVan { kind = kind, id = id, model = model };
            bool police = kind == Kind.Police;
            van.root = new GameObject(police ? "PoliceVan" : "VillainVan_" + id).transform;
            van.root.SetParent(parent, false);

            // An explicit paint overrides the colour. Otherwise police vans take one body colour,
            // and villain vans take one for id 0 and another for any other id.
            Color bodyColour = paint ?? (police ? Hex(0xF3F5F7) : id == 0 ? Hex(0x252A31) : Hex(0x35151C));
            Color darkColour = police ? Hex(0x151A20) : Hex(0x111820);
            Material bodyMat = Mat("VanBody" + kind + id, bodyColour, 0.52f, 0.18f);
            Material darkMat = Mat("VanDark" + kind + id, darkColour, 0.28f, 0.25f);
            SwingVanBody.Parts parts = SwingVanBody.Build(van.root, police, id, bodyMat, darkMat);
            SwingAnatomy.Register(van);
            van._doorL = parts.doorL;
            van._doorR = parts.doorR;
            van._barRed = parts.barRed;
            van._barBlue = parts.barBlue;
            // Only police vans of the Transport model get the side lettering.
            if (police && model == Model.Transport)
                Transport(van.root);

            van.tankAt = SwingVanBody.TankAt;
            van.tankHalf = new Vector3(2.0500002f, 2.0500002f, 3.1999998f);
            van.mass = police ? 4300f : 3700f;
            van.maxHp = police ? 18f : 15f;
            van.hp = van.maxHp;
            // Police vans and villain id 0 run along +Z. Other villain vans run along X in the
            // negative direction.
            van.alongZ = police || id == 0;
            van.dir = police ? 1f : id == 0 ? 1f : -1f;
            // Crew are marked as riding so EjectCrew later treats them as aboard.
            for (int i = 0; i < crew.Count; i++)
            {
                SwingOpponent o = crew[i];
                o.vanPassenger = true;
                van.passengers.Add(o);
            }
            van.root.gameObject.SetActive(false);
            return van;
        }

        /// <summary>
        /// Adds two text labels to each side of the body, in root-local metres. Each faces outward
        /// through a plus or minus 90 degree turn chosen by side.
        /// </summary>
        private static void Transport(Transform root)
        {
            float sideX = 1.1183431f;
            float z = -1.6715976f;
            foreach (float side in new[] { -1f, 1f })
            {
                float turn = side > 0f ? -90f : 90f;
                SwingStoreResponders.Label(root, "CORRECTIONS", new Vector3(side * sideX, 2.6035502f, z), turn, 0.34f, new Color(0.09f, 0.2f, 0.52f));
                SwingStoreResponders.Label(root, "PRISONER TRANSPORT", new Vector3(side * sideX, 1.5976331f, z), turn, 0.15f, new Color(0.06f, 0.08f, 0.13f));
            }
        }

        /// <summary>
        /// Splits a 24-bit RGB integer into channels, for example 0x102030 gives 16/255, 32/255 and
        /// 48/255.
        /// </summary>
        private static Color Hex(int rgb) =>
            new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);

        /// <summary>
        /// Standard-shader material. Emission is enabled only when an emissive colour is passed.
        /// </summary>
        private static Material Mat(string name, Color c, float smooth, float metal, Color? emissive = null)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", metal);
            if (emissive.HasValue)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emissive.Value);
            }
            return m;
        }

        /// <summary>
        /// Unit-cube child sized and placed from game-unit arguments divided by U.
        /// </summary>
        private static Transform Box(Transform parent, string name, Material mat, float w, float h, float d, float x, float y, float z)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localScale = new Vector3(w, h, d) / U;
            return go.transform;
        }

        /// <summary>
        /// Cylinder child turned 90 degrees about Z so the mesh's own Y axis lies along the body's
        /// X axis, with radius and length given in game units.
        /// </summary>
        private static void Cyl(Transform parent, string name, Material mat, float r, float len, float x, float y, float z)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            go.transform.localScale = new Vector3(r * 2f, len * 0.5f, r * 2f) / U;
        }

        /// <summary>
        /// Pivot placed at a door edge, with the leaf shifted half a width toward the body centre,
        /// so rotating the pivot swings the leaf about its edge.
        /// </summary>
        private static Transform Hinge(Transform parent, string name, Material mat, float xEdge, float zTail)
        {
            Transform hinge = new GameObject(name).transform;
            hinge.SetParent(parent, false);
            hinge.localPosition = new Vector3(xEdge, 10.65f, zTail) / U;
            Box(hinge, "Leaf", mat, HW, 15.500001f, 0.6f, 0f, 0f, 0f).localPosition =
                new Vector3(-Mathf.Sign(xEdge) * HW * 0.5f, 0f, 0f) / U;
            return hinge;
        }

        /// <summary>
        /// Keeps the caller's openness values as given, and passes them to the body divided by
        /// 1.32.
        /// </summary>
        public void SetDoors(float openL, float openR)
        {
            DoorOpenL = openL;
            DoorOpenR = openR;
            SwingVanBody.SetDoors(_doorL, _doorR, openL / 1.32f, openR / 1.32f);
        }

        /// <summary>
        /// True once the van is loose, wrecked, not yet initialized or being driven.
        /// </summary>
        public bool TakenFromScene => loose || wrecked || !initialized || driven;
        public Transform DoorL => _doorL;
        public Transform DoorR => _doorR;

        /// <summary>
        /// Collision box half-extents and top. They come from carKind when set, otherwise from the
        /// solid van constants.
        /// </summary>
        public float BoxHalfW => carKind.HasValue ? carKind.Value.w * 0.5f : SolidHalfW;
        public float BoxHalfL => carKind.HasValue ? carKind.Value.l * 0.5f : SolidHalfL;
        public float BoxTop => carKind.HasValue ? carKind.Value.top : SolidTop;

        /// <summary>How much further a car body reaches past the standard van box.</summary>
        public float ReachPastVan
        {
            get
            {
                // Extra radius of a car body's footprint diagonal over the van's own diagonal,
                // since 536.21 is 8.6 squared plus 21.5 squared. A kind 18 wide and 50 long gives
                // sqrt(81 + 625) minus 23.16, about 3.41. The result is never negative and is 0
                // without carKind.
                if (!carKind.HasValue) return 0f;
                return Mathf.Max(0f, Mathf.Sqrt(BoxHalfW * BoxHalfW + BoxHalfL * BoxHalfL) - Mathf.Sqrt(536.21f));
            }
        }

        /// <summary>
        /// Centre of the collision box in root-local metres. The van box sits 2.3 game units toward
        /// the rear, and car kinds are centred.
        /// </summary>
        public Vector3 BoxMidLocal => new Vector3(0f, BoxTop * 0.5f, carKind.HasValue ? 0f : -2.3000002f) / U;
        public Vector3 BoxHalfM => new Vector3(BoxHalfW, BoxTop * 0.5f, BoxHalfL) / U;

        /// <summary>
        /// Clamps the point into the box in root space and maps it back to world space. Points
        /// already inside come back unchanged, and with no root the input is returned.
        /// </summary>
        public Vector3 NearestOnBox(Vector3 world)
        {
            if (root == null) return world;
            Vector3 mid = BoxMidLocal;
            Vector3 half = BoxHalfM;
            Vector3 local = root.InverseTransformPoint(world) - mid;
            local.x = Mathf.Clamp(local.x, -half.x, half.x);
            local.y = Mathf.Clamp(local.y, -half.y, half.y);
            local.z = Mathf.Clamp(local.z, -half.z, half.z);
            return root.TransformPoint(mid + local);
        }

        public List<MeshFilter> Panels
        {
            get
            {
                // Destroyed Unity objects compare equal to null, so this removes panels whose
                // objects were destroyed since the last prune.
                if (_prune)
                {
                    _prune = false;
                    panels.RemoveAll(m => m == null);
                }
                return panels;
            }
        }

        public List<SwingCarGlass> Glass => glass;
        public SwingTraffic.Car Shell => _asCar;

        /// <summary>Collects the swinging parts, glass and damageable panels of the body once.</summary>
        public void Bodywork(IList<Transform> moving = null)
        {
            // Registers with the anatomy system on every call, but gathers parts only on the first
            // call with a live root. Later calls, even with new moving parts, change nothing.
            SwingAnatomy.Register(this);
            if (bodywork || root == null) return;
            bodywork = true;

            swings.Clear();
            // Rear doors come first, then the cab doors found by name, then any extra moving parts
            // not already listed.
            if (_doorL != null) swings.Add(_doorL);
            if (_doorR != null) swings.Add(_doorR);
            Transform cabL = root.Find("CabDoorL");
            Transform cabR = root.Find("CabDoorR");
            if (cabL != null) swings.Add(cabL);
            if (cabR != null) swings.Add(cabR);
            if (moving != null)
            {
                for (int i = 0; i < moving.Count; i++)
                {
                    if (moving[i] != null && !swings.Contains(moving[i]))
                        swings.Add(moving[i]);
                }
            }

            // Tags the glass by name first, so the panel scan below can skip the pieces that now
            // carry SwingCarGlass.
            SwingCarGlass.Tag(root, true, SwingCarGlass.TruckGlassNames);
            SwingCarGlass.HoldAsTruck(root, glass);

            panels.Clear();
            // Damageable panels are every mesh, including inactive ones, except glass, text
            // labels, meshes without a renderer, and shadow renderers.
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.GetComponent<SwingCarGlass>() != null || mf.GetComponent<TextMesh>() != null)
                    continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || SwingCarShadow.Is(mr))
                    continue;
                panels.Add(mf);
            }
            _prune = true;
        }

        public void GoneUp(bool his = true)
        {
            // Only vans this side steps and that are initialized are thrown. A damage of 999
            // drives hp to zero, and the extra upward velocity and tumble are added unscaled by
            // mass. Any other van is just marked wrecked.
            if (SwingVanController.Steps(this) && initialized)
            {
                GoLoose(Random.Range(-1f, 1f) * 40f, Random.Range(-1f, 1f) * 40f, Random.Range(-2f, 2f), 999f, 0f, his);
                lv.y += Random.Range(4.5f, 6.5f) * U;
                avx += Random.Range(-1f, 1f) * 1.6f;
                avz += Random.Range(-1f, 1f) * 1.2f;
            }
            wrecked = true;
            hp = 0f;
        }

        public void Mend()
        {
            if (root == null) return;
            // Damage visuals are cleared only when bodywork was gathered and a traffic shell
            // exists.
            if (bodywork && _asCar != null)
            {
                SwingCarDamage.Forget(_asCar);
                SwingCarGlass.RestoreAll(root);
                SwingCarGore.ClearCar(root);
                SwingBulletMark.ClearFor(root);
            }
            // Resets the whole loose and wreck state, so the next driving frame starts with no
            // lean and full hp.
            if (loose || wrecked)
            {
                loose = false;
                wrecked = false;
                hp = maxHp;
                lv = Vector3.zero;
                spin = 0f;
                avx = 0f;
                avz = 0f;
                _pitch = 0f;
                _roll = 0f;
                rest = 0f;
                sinkT = 0f;
                abandonedAge = 0f;
                _hasPrev = false;
            }
        }

        public SwingTraffic.Car AsCar()
        {
            // The shell is built once and keeps the lane, direction and kind from that moment.
            // Without carKind a default truck kind is used, taking the van's current mass.
            if (_asCar == null)
            {
                bool police = kind == Kind.Police;
                _asCar = new SwingTraffic.Car
                {
                    root = root,
                    truck = this,
                    alongZ = alongZ,
                    dir = dir,
                    kind = carKind ?? new SwingTraffic.Kind
                    {
                        k = "truck",
                        w = 15.400001f,
                        l = 41f,
                        h = 20.6f,
                        top = 20.6f,
                        m = mass,
                        p = 0f,
                        colour = police ? new Color(0.12f, 0.16f, 0.24f) : new Color(0.16f, 0.16f, 0.17f)
                    }
                };
            }
            // Speed is refreshed on every call so traffic code sees the current value.
            _asCar.speed = speed;
            _asCar.vel = speed;
            return _asCar;
        }

        /// <summary>
        /// Inverse of WriteTransform for position and yaw. Pitch, roll and speed are zeroed rather
        /// than read back.
        /// </summary>
        public void SyncFromRoot()
        {
            if (root == null) return;
            pos = root.position * U;
            yaw = root.eulerAngles.y * Mathf.Deg2Rad;
            _pitch = 0f;
            _roll = 0f;
            speed = 0f;
        }

        public void SetCabGlass(bool on)
        {
            if (root == null) return;
            // Bodies with a car kind toggle one named glass renderer. The van body toggles its
            // windscreen and door glass.
            if (carKind.HasValue)
            {
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.name == "Baked Responders Engine glass")
                        r.enabled = on;
                }
                return;
            }
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name == "Windscreen" || r.name == "DoorGlass")
                    r.enabled = on;
            }
        }

        public void SetVisible(bool on)
        {
            // Calls SetActive only on a real change, and does nothing when root is missing or
            // destroyed.
            if (root && root.gameObject.activeSelf != on)
                root.gameObject.SetActive(on);
        }

        /// <summary>
        /// True as soon as one passenger is not population-disabled. It is false for an empty crew.
        /// </summary>
        public bool AnyCrewActive()
        {
            for (int i = 0; i < passengers.Count; i++)
            {
                if (!passengers[i].populationDisabled)
                    return true;
            }
            return false;
        }

        public void GoLoose(float vx, float vz, float spinAdd = 0f, float dmg = 1f, float lift = 0f, bool byPlayer = false)
        {
            // The first call turns the driving speed into a planar velocity along the heading,
            // clears the loose state and ejects the crew. Every call, the first included, then
            // adds a mass-scaled impulse and damage. Uninitialized vans ignore the call.
            if (!initialized) return;
            if (!loose)
            {
                loose = true;
                state = scene ? "dead" : "abandoned";
                wrecked = false;
                lv = new Vector3(Mathf.Sin(yaw) * speed, 0f, Mathf.Cos(yaw) * speed);
                spin = 0f;
                _pitch = 0f;
                _roll = 0f;
                avx = 0f;
                avz = 0f;
                rest = 0f;
                abandonedAge = 0f;
                speed = 0f;
                spotT = 0f;
                _lvWas = lv;
                _shock = _peak = 0f;
                EjectCrew();
            }

            // For example, a 40 push on the 4300 police van adds about 13.95, while the 3700
            // villain van gets about 16.2.
            float k = MRef / Mathf.Max(1f, mass);
            lv.x += vx * k;
            lv.z += vz * k;
            lv.y += lift * k;
            spin += spinAdd * k;
            if (byPlayer)
                playerT = Mathf.Max(playerT, 30f);
            Heave(lift * k);
            hp -= dmg;
            if (hp <= 0f)
            {
                hp = 0f;
                wrecked = true;
            }
            rest = 0f;
        }

        /// <summary>
        /// Crew who are disabled, dead or already off the van are skipped.
        /// </summary>
        private void EjectCrew()
        {
            for (int i = 0; i < passengers.Count; i++)
            {
                SwingOpponent o = passengers[i];
                if (o.populationDisabled || o.Dead || !o.vanPassenger)
                    continue;

                // Even and odd seats alternate sides. The spot lies 16 units from the centre
                // opposite the yaw plus or minus 1.2 rad direction, on the street surface, and is
                // then moved to a free standing spot.
                float side = yaw + (i % 2 == 0 ? 1f : -1f) * 1.2f;
                o.anchor = new Vector3(pos.x - Mathf.Sin(side) * 16f,
                    SwingCityBoxes.StreetSurfaceHeightAt(pos.x, pos.z),
                    pos.z - Mathf.Cos(side) * 16f);
                Vector3 spot = o.anchor;
                SwingOpponentAI.FreeStandingSpot(ref spot);
                o.anchor = spot;
                o.sx = o.anchor.x;
                o.sz = o.anchor.z;
                o.vanPassenger = false;
                o.returning = false;
                SwingOpponentPose.PrepareStanding(o, "chase");
                o.vanJumpT = 0.72f;
            }
        }

        /// <summary>A loose van moving fast enough runs down whoever stands in its box.</summary>
        private void HitBodies(float dt)
        {
            // Nothing happens below a planar speed of 18 game units. playerT also counts down only
            // on steps at or above that speed.
            float planar = Mathf.Sqrt(lv.x * lv.x + lv.z * lv.z);
            if (planar < 18f) return;
            if (playerT > 0f)
                playerT -= dt;

            // Rotation by minus yaw, so HitAt can project offsets onto the van's right and forward
            // axes.
            float co = Mathf.Cos(-yaw);
            float si = Mathf.Sin(-yaw);
            float dx = lv.x / planar;
            float dz = lv.z / planar;
            // Kills only when the gore rules call the speed in metres lethal. Blame goes to the
            // player only while playerT runs and the speed exceeds 4 m/s.
            bool lethal = SwingCarGore.Lethal(planar / U);
            bool blameable = playerT > 0f && planar / U > 4f;
            Vector3 planarVel = new Vector3(lv.x, 0f, lv.z) / U;

            if (_civs == null) _civs = SwingBystanders.Instance;
            if (_director == null) _director = Object.FindFirstObjectByType<SwingOpponentDirector>();

            if (_civs != null)
            {
                IReadOnlyList<SwingBystanders.Civ> civs = _civs.Civs;
                for (int i = 0; i < civs.Count; i++)
                {
                    SwingBystanders.Civ civ = civs[i];
                    if (civ.root == null || !civ.root.gameObject.activeSelf || civ.state != "stand" || !HitAt(civ.pos.x, civ.pos.z, co, si))
                        continue;

                    bool wasAlive = !civ.isDead;
                    // Each standing, active bystander inside the padded box is knocked along the
                    // travel direction. Force and lift grow with speed, and the van loses 3% of
                    // its velocity per victim.
                    SwingBystanders.Hit(civ, dx, dz, planar * 1.42f, 32f + planar * 0.15f, lethal, false, -1, false, null);
                    SwingCarGore.StruckCiv(root, planarVel, civ);
                    if (wasAlive && blameable)
                        SwingBystanders.ByHim(civ, civ.isDead, civ.isDead ? 1f : 0.3f, civ.isDead ? "run down" : "innocent hurt", civ.pos / U);
                    lv *= 0.97f;
                }
            }

            // Seated bystanders are checked against the full solid van height.
            SwingBystanders.HitSeated(pos, SolidTop, dx, dz, planar * 1.42f, 32f + planar * 0.15f, lethal,
                SwingBystanders.Harm.Car, blameable, 0.3f, "innocent hurt", false, root);

            SwingRival rival = SwingRival.Live;
            // The rival is hit only when the chest sits in the same vertical band used for
            // opponents, and at most once every 0.62 s through driverHitUntil.
            if (rival != null && rival.driverHitUntil <= Time.time && HitAt(rival.pos.x, rival.pos.z, co, si)
                && rival.ChestPos.y >= pos.y - 2f && rival.ChestPos.y <= pos.y + 22f && !rival.Down && rival.Takes)
            {
                rival.driverHitUntil = Time.time + 0.62f;
                if (rival.Struck(dx, dz, planar * 1.42f, 32f + planar * 0.15f, lethal, rival.ChestPos / U, 0f))
                {
                    rival.CarStruck(root, planarVel);
                    lv *= 0.97f;
                }
            }

            if (_director == null) return;
            IReadOnlyList<SwingOpponent> opponents = _director.Opponents;
            if (opponents == null) return;

            // Damage from opponent hits is flagged as not caused by the player unless playerT is
            // running.
            bool byPlayer = playerT > 0f;
            for (int i = 0; i < opponents.Count; i++)
            {
                SwingOpponent o = opponents[i];
                if (SwingOpponentDirector.Off(o)) continue;
                if (o.state != "stand" && o.state != "recover") continue;

                // Uses the chest node's position and the same vertical band as the rival. Only
                // standing or recovering opponents are hit, each costing 6% of the planar
                // velocity.
                Vector3 chest = o.N[1].pos;
                if (chest.y < pos.y - 2f || chest.y > pos.y + 22f || !HitAt(chest.x, chest.z, co, si))
                    continue;

                o.cd = 0f;
                // Lethal speed passes an overwhelming kill amount. Otherwise no kill amount is
                // given.
                float? kill = lethal ? 9999f : (float?)null;
                SwingOpponentDamage.Hit(o, dx, dz, planar * 1.55f, 44f, null, kill, !byPlayer, -1, false, false);
                SwingCarGore.StruckOpp(root, planarVel, o, _director, false);
                lv.x *= 0.94f;
                lv.z *= 0.94f;
            }
        }

        /// <summary>
        /// Projects the offset onto the van's right and forward axes and tests it against the box
        /// half-extents, each padded by 3 units.
        /// </summary>
        private bool HitAt(float x, float z, float co, float si)
        {
            float dx = x - pos.x;
            float dz = z - pos.z;
            return Mathf.Abs(dx * co + dz * si) < BoxHalfW + 3f && Mathf.Abs(-dx * si + dz * co) < BoxHalfL + 3f;
        }

        /// <summary>
        /// Loose vans and those hunting or approaching count as moving.
        /// </summary>
        public bool IsDynamic => loose || state == "hunt" || state == "approach";

        /// <summary>
        /// Plain transform write with the current pitch and roll, and no lean update.
        /// </summary>
        public void WriteTransform()
        {
            if (root == null) return;
            root.position = pos / U;
            root.rotation = Quaternion.Euler(_pitch * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg, _roll * Mathf.Rad2Deg);
        }

        public void StampSafePhysics()
        {
            _safePhysicsPos = pos;
            _safePhysicsYaw = yaw;
            _safeStamped = true;
        }

        /// <summary>
        /// Position rolls back only if a stamp exists. Yaw and loose velocity are replaced only
        /// when not finite, and speed always drops to zero.
        /// </summary>
        public void RestoreSafePhysics()
        {
            if (_safeStamped)
                pos = _safePhysicsPos;
            if (float.IsNaN(yaw) || float.IsInfinity(yaw))
                yaw = _safeStamped ? _safePhysicsYaw : 0f;
            if (loose && (float.IsNaN(lv.x) || float.IsInfinity(lv.x) || float.IsNaN(lv.z) || float.IsInfinity(lv.z)))
                lv = Vector3.zero;
            speed = 0f;
        }

        /// <summary>
        /// Unlike GoLoose's lift, this value is not scaled by mass.
        /// </summary>
        public void AddLift(float dy)
        {
            lv.y += dy;
            Heave(dy);
        }

        private void Heave(float up)
        {
            // For example, a lift of 40 gives k = 1, so avx moves by -0.19 to +0.56 (biased one
            // way) and avz by up to 0.29 either way. Lifts of 44 or more are capped at k = 1.1.
            if (up <= HeaveTumble) return;
            float k = Mathf.Min(1.1f, up / 40f);
            avx += (Random.value - 0.25f) * k * 0.75f;
            avz += (Random.value - 0.5f) * k * 0.58f;
        }

        public void CapPlanar(float max)
        {
            // Scales x and z by the same factor so the direction holds, and leaves y alone. For
            // example, (300, y, 400) with a max of 250 becomes (150, y, 200).
            float planar = Mathf.Sqrt(lv.x * lv.x + lv.z * lv.z);
            if (planar > max && planar > 0.0001f)
            {
                float k = max / planar;
                lv.x *= k;
                lv.z *= k;
            }
        }

        public void StepLoose(float dt)
        {
            // Keeps the velocity from before the step so Jolt can separate outside pushes from
            // changes made inside the step.
            Vector3 before = lv;
            StepLooseBody(dt);
            Jolt(before, dt);
        }

        /// <summary>Sums velocity changes into a decaying shock and reports the peak once it has passed.</summary>
        private void Jolt(Vector3 before, float dt)
        {
            // The shock resets whenever the van is not loose, is sinking, gets no time step, or
            // sees a non-finite or implausibly large change.
            Vector3 external = before - _lvWas;
            Vector3 internalChange = lv - before;
            _lvWas = lv;
            if (!loose || !initialized || sinkT > 0f || dt <= 0f)
            {
                _shock = _peak = 0f;
                return;
            }

            float ext = external.magnitude;
            float inn = internalChange.magnitude;
            if (float.IsNaN(ext) || float.IsNaN(inn) || ext > 4000f || inn > 4000f)
            {
                _shock = _peak = 0f;
                return;
            }

            // Decays with time constant CrashPulse, a factor of about 0.85 per step at 60 fps,
            // then adds both changes. A peak is recorded while the shock still rises.
            _shock = _shock * Mathf.Exp(-dt / CrashPulse) + ext + inn;
            if (_shock > _peak)
            {
                _peak = _shock;
                Vector3 way = ext >= inn ? external : internalChange;
                _peakWay = way.sqrMagnitude > 1e-06f ? -way.normalized : Vector3.zero;
                return;
            }

            // The crash fires once the shock falls below 60% of the peak. Peaks under 7 m/s, about
            // 47 game units, are dropped, and the stored direction is used unless it is zero, in
            // which case the van's forward is used.
            if (_peak > 0f && _shock < _peak * 0.6f)
            {
                float strength = _peak / U;
                _peak = 0f;
                _shock = 0f;
                if (strength < 7f || root == null) return;
                Vector3 dir = _peakWay.sqrMagnitude > 0.5f ? _peakWay : root.forward;
                SwingVanController.Jolt(this, strength, dir, playerT > 0f || HisNear());
            }
        }

        private bool HisNear()
        {
            // Near means within the van's half-diagonal plus half the player car's longer side,
            // plus 0.8 m, between roots in metres. Being the van the player drives does not count.
            SwingDriver player = SwingDriver.Instance;
            if (!SwingDriver.Active || player == null || player.Car == null || !player.Car.root || player.Car.truck == this || root == null)
                return false;
            float reach = Mathf.Sqrt(BoxHalfW * BoxHalfW + BoxHalfL * BoxHalfL) / U
                + Mathf.Max(player.Car.kind.l, player.Car.kind.w) / U * 0.5f + 0.8f;
            return (player.Car.root.position - root.position).sqrMagnitude < reach * reach;
        }

        private void StepLooseBody(float dt)
        {
            // The sea branch comes first and is taken while sinking or when off land and off any
            // bridge.
            abandonedAge += dt;

            if (sinkT > 0f || (!SwingOcean.IsLand(pos.x, pos.z) && !SwingDam.OnBridge(pos.x, pos.z)))
            {
                // When the sea step reports the van gone, it is fully reset, hidden and marked
                // uninitialized, so GoLoose ignores it until it is set up again.
                if (SwingLooseCars.SeaStep(ref pos, ref lv, ref spin, ref sinkT, BoxTop + 4f, dt))
                {
                    loose = false;
                    wrecked = false;
                    hp = maxHp;
                    taken = false;
                    driven = false;
                    lv = Vector3.zero;
                    spin = 0f;
                    avx = 0f;
                    avz = 0f;
                    _pitch = 0f;
                    _roll = 0f;
                    rest = 0f;
                    sinkT = 0f;
                    speed = 0f;
                    initialized = false;
                    SetVisible(false);
                    return;
                }
                yaw += spin * dt;
                // The sinking van tilts by 0.28 rad per sinkT unit up to 0.42 rad, with the
                // transform written here because the rest of the step is skipped.
                _pitch = Mathf.Min(sinkT * 0.28f, 0.42f);
                root.position = pos / U;
                root.rotation = Quaternion.Euler(_pitch * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg, _roll * Mathf.Rad2Deg);
                return;
            }

            // After more than 1.2 s nearly still, the step hands over to Settle, which may refuse
            // and leave the van loose and frozen here.
            if (rest > 1.2f && lv.magnitude + Mathf.Abs(spin) < 1.2f)
            {
                Settle();
                return;
            }

            // Vertical speed is clamped to plus or minus 372 after gravity.
            lv.y -= SwingLooseCars.Gravity * dt;
            lv.y = Mathf.Clamp(lv.y, -372f, 372f);
            Vector3 from = pos;
            pos += lv * dt;
            float ground = SwingCityBoxes.StreetSurfaceHeightAt(pos.x, pos.z);

            if (pos.y <= ground)
            {
                pos.y = ground;
                // Small landings stick and larger ones rebound at 20%, so lv.y of -50 becomes +10.
                lv.y = Mathf.Abs(lv.y) < 22f ? 0f : -lv.y * 0.2f;
                SwingLooseCars.Tyres(ref lv, ref spin, yaw, 43f, 17.2f, wrecked, false, false, dt);
                // Only a driverless, unwrecked van gets this extra rolling drag of about 39% per
                // second.
                if (noDriver && !wrecked)
                {
                    float drag = Mathf.Exp(-dt * 0.5f);
                    lv.x *= drag;
                    lv.z *= drag;
                }
                // On the ground spin keeps 80% per second, lean eases toward the wreck pose, and
                // tumble rates nearly vanish at 8% per second.
                spin *= Mathf.Pow(0.8f, dt);
                yaw += spin * dt;
                float rollTo = wrecked ? _wreckLean : 0f;
                float pitchTo = wrecked ? 0.075f : 0f;
                _roll += (rollTo - _roll) * Mathf.Min(1f, dt * 2.2f);
                _pitch += (pitchTo - _pitch) * Mathf.Min(1f, dt * 2f);
                avx *= Mathf.Pow(0.08f, dt);
                avz *= Mathf.Pow(0.08f, dt);
            }
            else
            {
                // In the air, pitch and roll follow the tumble rates, which decay slowly at 86%
                // per second.
                yaw += spin * dt;
                _pitch += avx * dt;
                _roll += avz * dt;
                avx *= Mathf.Pow(0.86f, dt);
                avz *= Mathf.Pow(0.86f, dt);
            }

            float halfW = BoxHalfW;
            float halfL = BoxHalfL;
            float top = BoxTop;
            // Lamp posts are resolved first, using the pre-move position to sweep the body.
            SwingLampImpacts.ResolveBody(from, ref pos, ref lv, Mathf.Sin(yaw), Mathf.Cos(yaw), halfW, halfL, top);

            IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
            // Candidate boxes within the half-width plus half-length of the van.
            IReadOnlyList<int> near = SwingCityBoxes.OrderedNearBoxes(pos.x, pos.z, halfW + halfL);
            for (int i = 0; i < near.Count; i++)
            {
                SwingCityBoxes.Box b = boxes[near[i]];
                // Boxes the van is fully above, or raised boxes whose base is above the roof, are
                // skipped.
                if (pos.y > b.top + 2f) continue;
                if (b.baseY > 0f && pos.y + top < b.baseY) continue;
                // Only the first contacting building is resolved each step. Impacts over 58 cost 2
                // hp, down to zero, and wreck the van at zero.
                if (SwingLooseCars.BuildingContact(b, ref pos, yaw, halfW, halfL, mass, 0.04f, ref lv, ref spin, out float impact))
                {
                    if (impact > 58f)
                    {
                        hp = Mathf.Max(0f, hp - 2f);
                        if (hp <= 0f)
                            wrecked = true;
                    }
                    break;
                }
            }

            HitBodies(dt);
            // The rest timer grows only while speed plus spin stays under 1.2, and any motion
            // restarts it.
            rest = lv.magnitude + Mathf.Abs(spin) < 1.2f ? rest + dt : 0f;
            root.position = pos / U;
            root.rotation = Quaternion.Euler(_pitch * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg, _roll * Mathf.Rad2Deg);
        }

        /// <summary>A loose van at rest on an open road goes back to being a parked van.</summary>
        private void Settle()
        {
            // Army, wrecked, driven, sinking and uninitialized vans never settle, nor do vans more
            // than 0.35 above the street.
            if (army || wrecked || driven || sinkT > 0f || !initialized) return;
            float ground = SwingCityBoxes.StreetSurfaceHeightAt(pos.x, pos.z);
            if (pos.y > ground + 0.35f) return;
            // An untaken van settles only on a road-allowed spot clear of footprints, so it does
            // not park inside a building or off the road.
            if (!taken && (!SwingRoads.RoadAllowed(pos.x, pos.z, 12f) || PointBlocked(pos.x, pos.z, 11f)))
                return;

            loose = false;
            lv = Vector3.zero;
            spin = 0f;
            avx = 0f;
            avz = 0f;
            rest = 0f;
            speed = 0f;
            pos.y = ground;
            _hasPrev = false;
            // A taken van stops being loose but keeps its state. Others become parked where they
            // stopped.
            if (taken) return;

            state = "parked";
            park = pos;
            deployT = 0f;
            spotT = 0f;
            blockedT = 0f;
            // Crew already on foot stop heading back to the van.
            for (int i = 0; i < passengers.Count; i++)
            {
                if (!passengers[i].vanPassenger)
                    passengers[i].returning = false;
            }
        }

        /// <summary>Lets the player stand on the roof and pushes them out of the body's sides.</summary>
        public void CollidePlayer(Transform player, Rigidbody rb, SwingPlayerMotor motor)
        {
            // Acts only when the player's feet are between 8 below the van base and 1 above the
            // roof, using SolidTop whatever the body kind.
            if (!initialized || !root || !root.gameObject.activeSelf || !player) return;

            Vector3 p = player.position * U;
            float roof = pos.y + SolidTop;
            float feet = p.y;
            if (feet > roof + 1f || feet < pos.y - 8f) return;

            float co = Mathf.Cos(-yaw);
            float si = Mathf.Sin(-yaw);
            float dx = p.x - pos.x;
            float dz = p.z - pos.z;
            // side and along are the player's offset on the van's right and forward axes, tested
            // against half-extents of 11.8 and 24.7.
            float side = dx * co + dz * si;
            float along = -dx * si + dz * co;
            float overlapSide = 11.8f - Mathf.Abs(side);
            float overlapAlong = 24.7f - Mathf.Abs(along);
            if (overlapSide <= 0f || overlapAlong <= 0f) return;

            Vector3 vel = rb ? rb.linearVelocity : Vector3.zero;
            // Feet within 3.5 of the roof while not rising snap onto the roof, with downward speed
            // removed.
            if (feet > roof - 3.5f && vel.y <= 0f)
            {
                p.y = roof;
                if (vel.y < 0f) vel.y = 0f;
                player.position = p / U;
                if (rb) rb.linearVelocity = vel;
                return;
            }

            // The player is pushed out along the axis of smaller overlap. For example, side 10 and
            // along 5 give overlaps 1.8 and 19.7, so the player moves out sideways to side 11.8. A
            // player exactly on an axis is pushed the positive way.
            if (overlapSide < overlapAlong)
            {
                float s = Mathf.Sign(side);
                if (s == 0f) s = 1f;
                p.x = pos.x + (side + s * overlapSide) * co - along * si;
                p.z = pos.z + (side + s * overlapSide) * si + along * co;
            }
            else
            {
                float s = Mathf.Sign(along);
                if (s == 0f) s = 1f;
                p.x = pos.x + side * co - (along + s * overlapAlong) * si;
                p.z = pos.z + side * si + (along + s * overlapAlong) * co;
            }
            player.position = p / U;

            // Planar velocity drops to 35% whenever it has any component along the van's heading.
            if (Mathf.Abs(vel.x * Mathf.Sin(yaw) + vel.z * Mathf.Cos(yaw)) > 0f && rb)
            {
                vel.x *= 0.35f;
                vel.z *= 0.35f;
                rb.linearVelocity = vel;
            }
        }

        /// <summary>
        /// Needs the target within 250 flat and 85 vertical, and inside a forward cone whose cosine
        /// is at least 0.18, about 80 degrees either side.
        /// </summary>
        public bool CanSee(Vector3 target)
        {
            float dx = target.x - pos.x;
            float dz = target.z - pos.z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            if (dist > 250f || Mathf.Abs(target.y - pos.y) > 85f) return false;

            float fx = Mathf.Sin(yaw);
            float fz = Mathf.Cos(yaw);
            if ((dx * fx + dz * fz) / (dist < 0.0001f ? 1f : dist) < 0.18f) return false;

            IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
            // Samples seven points at eighths of the way, on a line rising from 7 above the van to
            // 6 above the target. A point inside a box footprint and below its top blocks the
            // view.
            for (int step = 1; step < 8; step++)
            {
                float t = step / 8f;
                float x = pos.x + dx * t;
                float z = pos.z + dz * t;
                float y = pos.y + 7f + (target.y + 6f - (pos.y + 7f)) * t;
                IReadOnlyList<int> near = SwingCityBoxes.OrderedNearBoxes(x, z, 0f);
                for (int i = 0; i < near.Count; i++)
                {
                    SwingCityBoxes.Box b = boxes[near[i]];
                    if (y < b.top && x > b.MinX && x < b.MaxX && z > b.MinZ && z < b.MaxZ)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Water counts as blocked, and on land the footprint test uses the given pad.
        /// </summary>
        public static bool PointBlocked(float x, float z, float pad = 13f)
        {
            if (!SwingOcean.IsLand(x, z)) return true;
            return SwingCityBoxes.FootprintAt(x, z, pad);
        }

        /// <summary>
        /// Tests evenly spaced points at most 24 apart and at least two, the end included and the
        /// start not. A length of 100 checks 5 points.
        /// </summary>
        private static bool PathBlocked(float ax, float az, float bx, float bz)
        {
            float dx = bx - ax;
            float dz = bz - az;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            int steps = Mathf.Max(2, Mathf.CeilToInt(len / 24f));
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps;
                if (PointBlocked(ax + dx * t, az + dz * t))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Picks a free, reachable spot around the target, nearest to the van's own bearing first; failing
        /// that, a spot further along its lane.
        /// </summary>
        public bool ChooseParking(Vector3 target, float[] radii, List<SwingVan> others)
        {
            // bearing points from the target toward the van, so spots on the van's side are tried
            // first.
            float bearing = Mathf.Atan2(pos.x - target.x, pos.z - target.z);
            for (int r = 0; r < radii.Length; r++)
            {
                for (int i = 0; i < 12; i++)
                {
                    // Offsets alternate 0, -15, +15, -30 degrees and so on. The twelve tries reach
                    // -90 degrees, and each radius is exhausted before the next.
                    float angle = bearing + (i % 2 == 1 ? -1f : 1f) * Mathf.Ceil(i / 2f) * 0.2617994f;
                    float x = target.x + Mathf.Sin(angle) * radii[r];
                    float z = target.z + Mathf.Cos(angle) * radii[r];
                    if (!PointBlocked(x, z, 15f) && !PathBlocked(pos.x, pos.z, x, z) && !ParkingReserved(x, z, others))
                    {
                        park = new Vector3(x, SwingCityBoxes.StreetSurfaceHeightAt(x, z), z);
                        return true;
                    }
                }
            }

            // The fallback tries 55, 110 up to 275 units ahead along the lane, skipping the path
            // check. If all fail, park stays at the van's own position on the street and false is
            // returned.
            park = pos;
            for (int i = 1; i <= 5; i++)
            {
                float x = pos.x + (alongZ ? 0f : dir * 55f * i);
                float z = pos.z + (alongZ ? dir * 55f * i : 0f);
                if (!PointBlocked(x, z, 15f) && !ParkingReserved(x, z, others))
                {
                    park = new Vector3(x, SwingCityBoxes.StreetSurfaceHeightAt(x, z), z);
                    return true;
                }
            }
            park.y = SwingCityBoxes.StreetSurfaceHeightAt(park.x, park.z);
            return false;
        }

        /// <summary>True when moving to (x, z) would close in on another active van already within the gap.</summary>
        public static bool MoveCrowded(SwingVan self, float x, float z, float minGap = 52f)
        {
            // Vans that are uninitialized, loose, wrecked, dead or owned are ignored.
            IReadOnlyList<SwingVan> vans = SwingVanController.AllVans;
            if (vans == null || self == null) return false;

            float gapSq = minGap * minGap;
            for (int i = 0; i < vans.Count; i++)
            {
                SwingVan other = vans[i];
                if (other == null || other == self || !other.initialized || other.loose || other.wrecked || other.state == "dead" || other.owned)
                    continue;

                float dx = x - other.pos.x;
                float dz = z - other.pos.z;
                float distSq = dx * dx + dz * dz;
                if (distSq >= gapSq) continue;

                // A move counts as crowded only if it lands inside the gap and nearer the other
                // van than now. With the other at 0 and self at 40, a move to 30 is crowded, while
                // one to 45 is allowed.
                float nx = self.pos.x - other.pos.x;
                float nz = self.pos.z - other.pos.z;
                float now = Mathf.Sqrt(nx * nx + nz * nz);
                if (Mathf.Sqrt(distSq) < now - 0.01f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 4624 is 68 squared. Owned vans reserve the area around their current position, and
        /// approaching, parked or deployed vans the area around their parking spot.
        /// </summary>
        private bool ParkingReserved(float x, float z, List<SwingVan> others)
        {
            if (others == null) return false;
            for (int i = 0; i < others.Count; i++)
            {
                SwingVan other = others[i];
                if (other == this || !other.initialized) continue;

                if (other.owned)
                {
                    float dx = x - other.pos.x;
                    float dz = z - other.pos.z;
                    if (dx * dx + dz * dz < 4624f) return true;
                }
                else if (other.state == "approach" || other.state == "parked" || other.state == "deployed")
                {
                    float dx = x - other.park.x;
                    float dz = z - other.park.z;
                    if (dx * dx + dz * dz < 4624f) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fans out around the bearing to the target and scores each heading by the open road ahead,
        /// the turn it needs and how close it comes to other vans and their parking spots.
        /// </summary>
        public float? HuntHeading(Vector3 target, List<SwingVan> others)
        {
            // Returns null when every fan heading is blocked within its first 18 units.
            float bearing = Mathf.Atan2(target.x - pos.x, target.z - pos.z);
            float? best = null;
            float bestScore = float.NegativeInfinity;

            for (int f = 0; f < Fan.Length; f++)
            {
                float offset = Fan[f];
                float heading = bearing + offset;
                float hx = Mathf.Sin(heading);
                float hz = Mathf.Cos(heading);

                float open = 0f;
                // Probes at 18, 36, 54, 72 and 90 units, and open keeps the last clear distance
                // before the first blocked probe.
                for (float d = 18f; d <= 96f; d += 18f)
                {
                    float x = pos.x + hx * d;
                    float z = pos.z + hz * d;
                    if (!SwingRoads.RoadAllowed(x, z, 14f) || PointBlocked(x, z, 13f))
                        break;
                    open = d;
                }
                if (open < 18f) continue;

                float turn = Mathf.Abs(Mathf.Atan2(Mathf.Sin(heading - yaw), Mathf.Cos(heading - yaw)));
                // For example, a straight clear heading scores 90. An offset of 0.52 with open 90
                // and the same turn scores 90 - 13.52 - 11.44, about 65.
                float score = open - Mathf.Abs(offset) * 26f - turn * 22f;
                // Crowding is measured at a point up to 72 units along the heading.
                float ax = pos.x + hx * Mathf.Min(72f, open);
                float az = pos.z + hz * Mathf.Min(72f, open);

                if (others != null)
                {
                    for (int i = 0; i < others.Count; i++)
                    {
                        SwingVan other = others[i];
                        if (other == this || !other.initialized) continue;

                        // Each van within 92 of that point costs 4.2 per unit of closeness, and
                        // each reserved parking spot within 76 costs 2.8.
                        float dVan = Mathf.Sqrt((ax - other.pos.x) * (ax - other.pos.x) + (az - other.pos.z) * (az - other.pos.z));
                        if (dVan < 92f)
                            score -= (92f - dVan) * 4.2f;

                        if (!other.owned && (other.state == "approach" || other.state == "parked" || other.state == "deployed"))
                        {
                            float dPark = Mathf.Sqrt((ax - other.park.x) * (ax - other.park.x) + (az - other.park.z) * (az - other.park.z));
                            if (dPark < 76f)
                                score -= (76f - dPark) * 2.8f;
                        }
                    }
                }

                // The strict comparison keeps the earlier, smaller offset on ties.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = heading;
                }
            }
            return best;
        }

        /// <summary>Writes a driving van's transform with body roll and pitch from turning and braking.</summary>
        public void WriteTransform(float dt, float worldClock)
        {
            // The van is snapped to the street surface each frame.
            pos.y = SwingCityBoxes.StreetSurfaceHeightAt(pos.x, pos.z);
            root.position = pos / U;
            if (_hasPrev && dt > 0f)
            {
                // The yaw change wraps across plus or minus PI. Turn rate times speed and the
                // speed change are each normalised by 170.5 and clamped to plus or minus 1.4.
                float lateral = Mathf.Clamp(Mathf.DeltaAngle(_prevYaw * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg) * Mathf.Deg2Rad / dt * speed / 170.5f, -1.4f, 1.4f);
                float accel = Mathf.Clamp((speed - _prevSpeed) / dt / 170.5f, -1.4f, 1.4f);
                // Roll eases toward at most 0.175 rad against the turn, and pitch toward at most
                // 0.105 rad against acceleration.
                _roll += (-lateral * 0.125f - _roll) * Mathf.Min(1f, dt * 6f);
                _pitch += (-accel * 0.075f - _pitch) * Mathf.Min(1f, dt * 5f);
            }
            root.rotation = Quaternion.Euler(_pitch * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg, _roll * Mathf.Rad2Deg);
            _prevYaw = yaw;
            _prevSpeed = speed;
            _hasPrev = true;
            SetLightbar(worldClock, dt);
        }

        /// <summary>
        /// A van that is not dead flashes while it has spotted something for over 0.3 or is in an
        /// approach, parked, deployed or recall state.
        /// </summary>
        public bool NetAlert =>
            state != "dead" && (spotT > 0.3f || state == "approach" || state == "parked" || state == "deployed" || state == "recall");

        /// <summary>
        /// Same strobe as SetLightbar with the alert supplied by the caller. Nothing is recorded
        /// for replay.
        /// </summary>
        public void NetLightbar(bool alert, float worldClock, float dt)
        {
            if (!_barRed || !_barBlue) return;
            // The cycle lasts about 0.645 s. Blue runs half a cycle behind red.
            float phase = worldClock * 1.55f % 1f;
            float red = alert ? Strobe(phase) : 0f;
            float blue = alert ? Strobe(phase - 0.5f < 0f ? phase + 0.5f : phase - 0.5f) : 0f;
            SetEmissive(_barRed, Hex(0xFF2A3C), red > 0f ? 1f : 0.06f);
            SetEmissive(_barBlue, Hex(0x2A6CFF), blue > 0f ? 1f : 0.06f);
        }

        private void SetLightbar(float worldClock, float dt)
        {
            if (!_barRed || !_barBlue) return;
            bool alert = NetAlert;
            // History and the world-clock offset are recorded only live, so replayed frames do not
            // write into the tape.
            if (!SwingReplay.Replaying)
            {
                _clockLead = worldClock - Time.time;
                AlertNote(alert);
            }
            float phase = worldClock * 1.55f % 1f;
            float red = alert ? Strobe(phase) : 0f;
            float blue = alert ? Strobe(phase - 0.5f < 0f ? phase + 0.5f : phase - 0.5f) : 0f;
            SetEmissive(_barRed, Hex(0xFF2A3C), red > 0f ? 1f : 0.06f);
            SetEmissive(_barBlue, Hex(0x2A6CFF), blue > 0f ? 1f : 0.06f);
        }

        /// <summary>
        /// Lit for the first 10% of the cycle and again between 17% and 27%. The bar drops to 6%
        /// intensity otherwise.
        /// </summary>
        private static float Strobe(float w) =>
            w < 0.1f || (w > 0.17f && w < 0.27f) ? 1f : 0f;

        /// <summary>
        /// Only changes are stored, and a van's first entry must be a switch-on. That first entry
        /// registers the van and ensures the replay helper exists.
        /// </summary>
        private void AlertNote(bool on)
        {
            int count = _alertAt.Count;
            if (count > 0 ? _alertOn[count - 1] == on : !on) return;

            float now = Time.time;
            if (count == 0)
            {
                _barred.Add(this);
                BarTape.Ensure();
            }
            else if (count > 2 && _alertAt[1] < now - 200f)
            {
                // Once entry 1 is over 200 s old, entry 0 no longer decides any pose after it, so
                // one oldest entry is dropped per change.
                _alertAt.RemoveAt(0);
                _alertOn.RemoveAt(0);
            }
            _alertAt.Add(now);
            _alertOn.Add(on);
        }

        /// <summary>
        /// Pose from any clock value, wrapped with Repeat so negative clocks still give a phase in
        /// 0 to 1.
        /// </summary>
        private void BarAt(float clock, bool alert)
        {
            float phase = Mathf.Repeat(clock * 1.55f, 1f);
            SetEmissive(_barRed, Hex(0xFF2A3C), alert && Strobe(phase) > 0f ? 1f : 0.06f);
            SetEmissive(_barBlue, Hex(0x2A6CFF), alert && Strobe(Mathf.Repeat(phase + 0.5f, 1f)) > 0f ? 1f : 0.06f);
        }

        /// <summary>
        /// Walks backwards so removing vans with destroyed bars does not skip entries. Army vans
        /// and inactive vans are left as they are.
        /// </summary>
        private static void PoseBars()
        {
            _barsPosed = true;
            float t = SwingReplay.PoseTime;
            for (int i = _barred.Count - 1; i >= 0; i--)
            {
                SwingVan van = _barred[i];
                if (van.root == null || !van._barRed || !van._barBlue)
                {
                    _barred.RemoveAt(i);
                }
                else if (!van.army && van.root.gameObject.activeInHierarchy)
                {
                    bool alert = false;
                    // Takes the state of the last change at or before the pose time. Before the
                    // first entry the bar is off.
                    for (int e = 0; e < van._alertAt.Count && van._alertAt[e] <= t; e++)
                        alert = van._alertOn[e];
                    van.BarAt(t + van._clockLead, alert);
                }
            }
        }

        /// <summary>
        /// Puts each bar back to its latest recorded state at the current time once a replay ends.
        /// </summary>
        private static void BarsBack()
        {
            _barsPosed = false;
            float now = Time.time;
            for (int i = _barred.Count - 1; i >= 0; i--)
            {
                SwingVan van = _barred[i];
                if (van.root == null || !van._barRed || !van._barBlue)
                {
                    _barred.RemoveAt(i);
                }
                else if (!van.army)
                {
                    int count = van._alertOn.Count;
                    van.BarAt(now + van._clockLead, count > 0 && van._alertOn[count - 1]);
                }
            }
        }

        /// <summary>
        /// Clears the static registry at subsystem registration, before any scene loads, so vans
        /// from an earlier play session are not kept.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshBars()
        {
            _barred.Clear();
            _barsPosed = false;
        }

        /// <summary>
        /// One block is shared by every bar and cleared before each use so no earlier property
        /// carries over.
        /// </summary>
        private static MaterialPropertyBlock Mpb => _mpbInstance ?? (_mpbInstance = new MaterialPropertyBlock());

        private static void SetEmissive(Transform t, Color c, float intensity)
        {
            Renderer r = t.GetComponent<Renderer>();
            if (!r) return;
            Mpb.Clear();
            Mpb.SetColor("_EmissionColor", c * intensity);
            r.SetPropertyBlock(Mpb);
        }

        /// <summary>Poses the lightbars from their recorded history while a replay runs.</summary>
        private sealed class BarTape : MonoBehaviour
        {
            /// <summary>
            /// Single persistent instance, not created on WebGL, so no replay posing happens there.
            /// </summary>
            private static BarTape _one;

            public static void Ensure()
            {
                if (_one != null || Application.platform == RuntimePlatform.WebGLPlayer) return;
                var go = new GameObject("~SwingVanBars");
                DontDestroyOnLoad(go);
                _one = go.AddComponent<BarTape>();
            }

            private void Awake()
            {
                useGUILayout = false;
            }

            /// <summary>
            /// LateUpdate runs after every Update, so during a replay the recorded pose is applied
            /// last in the frame. On the first live frame afterwards the bars are restored once.
            /// </summary>
            private void LateUpdate()
            {
                if (SwingReplay.Replaying)
                {
                    PoseBars();
                    return;
                }
                if (_barsPosed)
                    BarsBack();
            }
        }
    }
}
