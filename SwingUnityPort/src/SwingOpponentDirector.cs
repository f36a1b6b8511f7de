using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The men on foot: the city's crooks, police and SWAT, one pool of bodies that the jobs,
    /// crimes and the army borrow from and hand back. Each frame it runs every man (standing,
    /// getting up or down), fades old corpses out of sight, shows the bodies that are in play
    /// and keeps the switches for enemies, police and SWAT. Made by the start.
    /// </summary>
    public sealed class SwingOpponentDirector : MonoBehaviour
    {
        const float U = 6.76f;
        /// <summary>The fight ground at the city's middle (model units), where the men first stand.</summary>
        public const float ArenaX = 0f, ArenaZ = 0f;
        const int Crooks = 16, Cops = 8, Swat = 4, ActiveSlots = 4;

        public static SwingOpponentDirector Live { get; private set; }

        public bool enemiesEnabled = true;
        public bool swatEnabled = true;
        [SerializeField] private bool _police = true;
        public bool policeEnabled => _police;

        readonly List<SwingOpponent> _men = new List<SwingOpponent>();
        readonly Dictionary<SwingOpponent, SwingEnemyMesh> _mesh = new Dictionary<SwingOpponent, SwingEnemyMesh>();
        readonly HashSet<SwingOpponent> _kept = new HashSet<SwingOpponent>();
        readonly Dictionary<SwingOpponent, float> _gone = new Dictionary<SwingOpponent, float>();
        readonly List<float> _near = new List<float>();
        Transform _player;
        Rigidbody _playerRb;
        SwingPlayerCombatState _combat;
        SwingPlayerMotor _motor;
        SwingCombat _strikes;
        int _struckStage = -1;
        float _lookT;

        public IReadOnlyList<SwingOpponent> Opponents => _men;
        /// <summary>True while any man's body is shown.</summary>
        public bool AnyShown { get; private set; }

        void Awake()
        {
            Live = this;
        }

        void OnDestroy()
        {
            if (Live == this) Live = null;
            foreach (SwingEnemyMesh m in _mesh.Values) m.Destroy();
            _mesh.Clear();
        }

        void Start()
        {
            for (int i = 0; i < Crooks + Cops + Swat; i++)
            {
                var o = new SwingOpponent(ArenaX, ArenaZ);
                if (i >= Crooks) { o.faction = "cop"; o.role = i >= Crooks + Cops ? "swat" : "cop"; o.gun = true; }
                o.skinIdx = i % 6; o.teeIdx = i;
                var mesh = new SwingEnemyMesh();
                if (mesh.Build(transform)) { mesh.Dress(o); _mesh[o] = mesh; }
                _men.Add(o);
            }
            RespawnOpponents();
            Debug.Log("[SWING] men on foot · " + _men.Count + " bodies (" + Crooks + " crooks, " + Cops + " police, " + Swat + " SWAT)");
        }

        /// <summary>Whether a man is out of play: not on the street, or his side is switched off.</summary>
        public static bool Off(SwingOpponent o)
        {
            return o == null || o.populationDisabled || (Live != null && !Live.Allowed(o));
        }

        bool Allowed(SwingOpponent o)
        {
            if (o.armyMan || o.crimeMan || o.armySlot >= 0) return true;
            if (o.faction == "crook") return enemiesEnabled;
            return _police && (o.role != "swat" || swatEnabled);
        }

        /// <summary>Whether his body is shown.</summary>
        public bool Shows(SwingOpponent o)
        {
            return o != null && !Off(o) && !o.corpseRemoved && _mesh.ContainsKey(o);
        }

        public SwingEnemyMesh MeshOf(SwingOpponent o)
        {
            return o != null && _mesh.TryGetValue(o, out SwingEnemyMesh m) ? m : null;
        }

        /// <summary>The root of his body while it is shown; null otherwise.</summary>
        public Transform ShownRoot(SwingOpponent o)
        {
            SwingEnemyMesh m = Shows(o) ? MeshOf(o) : null;
            return m != null && m.Visible ? m.root : null;
        }

        public int IndexOf(SwingOpponent o) => _men.IndexOf(o);

        /// <summary>Adds the renderers of his body to the list.</summary>
        public void RenderersOf(SwingOpponent o, List<Renderer> into)
        {
            SwingEnemyMesh m = MeshOf(o);
            if (m != null && m.root != null) into.AddRange(m.root.GetComponentsInChildren<Renderer>(true));
        }

        /// <summary>His corpse stays where it is and is not faded away.</summary>
        public void KeepCorpse(SwingOpponent o)
        {
            if (o == null) return;
            _kept.Add(o);
            o.corpseFade = 1f;
        }

        /// <summary>Whether his body can be seen from the camera (in range, on screen, not behind a wall).</summary>
        public bool SeenBody(SwingOpponent o) => o != null && !SwingBystanders.OutOfSight(o.N[1].pos, 1.8f);

        /// <summary>Whether he is shown and on the screen just now.</summary>
        public bool SeenNow(SwingOpponent o) => Shows(o) && !SwingBystanders.HiddenFromView(o.N[1].pos);

        /// <summary>Whether a point (model units) is off the screen.</summary>
        public static bool HiddenFromViewStatic(Vector3 p) => SwingBystanders.HiddenFromView(p);

        public void SetPoliceEnabled(bool on)
        {
            if (_police == on) return;
            _police = on;
            Debug.Log("[SWING] men on foot · police " + (on ? "on" : "off"));
        }

        /// <summary>A street spot for a crime (model units) between near and far of p, where a man can stand; null when this try found none.</summary>
        public static Vector3? CrimeSpot(Vector3 p, float near, float far)
        {
            float a = Random.value * Mathf.PI * 2f, r = Random.Range(near, Mathf.Max(near, far));
            float x = p.x + Mathf.Cos(a) * r, z = p.z + Mathf.Sin(a) * r;
            float y = SwingCityBoxes.StreetSurfaceHeightAt(x, z);
            if (!SwingOpponentAI.StandingSpotFree(x, z, y)) return null;
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Puts up to n free crooks at a spot (model units) for a crime, each a little round it and
        /// facing in, added to crew. A crook is free when he is off the street, or idle where the
        /// player (at p) doesn't see him. Returns how many came.
        /// </summary>
        public int StageCrime(Vector3 spot, int n, List<SwingOpponent> crew, Vector3 p)
        {
            int got = 0;
            for (int i = 0; i < _men.Count && got < n; i++)
            {
                SwingOpponent o = _men[i];
                if (o.faction != "crook" || o.armyMan || o.crimeMan || o.armySlot >= 0 || o.carried || o.vanPassenger || crew.Contains(o)) continue;
                bool free = o.populationDisabled || o.corpseRemoved
                    || (o.state == "stand" && o.aiMode == "idle" && !SeenNow(o) && (o.anchor - p).sqrMagnitude > 40f * U * 40f * U);
                if (!free) continue;
                float a = got * 2.4f;
                Vector3 at = spot + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (1.6f * U);
                SwingOpponentAI.FreeStandingSpot(ref at);
                Fresh(o, at, spot - at);
                crew.Add(o);
                got++;
            }
            return got;
        }

        /// <summary>Takes him off the street; a city man comes back later somewhere out of sight.</summary>
        public void Vanish(SwingOpponent o)
        {
            if (o == null) return;
            o.populationDisabled = true;
            o.crimeMan = false; o.cityPlaced = false; o.carried = false; o.tgtPos = null; o.hunts = null;
            _kept.Remove(o);
            _gone[o] = Time.time;
            SwingEnemyMesh m = MeshOf(o);
            if (m != null) m.SetVisible(false);
        }

        /// <summary>Puts every city man (not one the jobs or the army hold) back on the street near the player; quiet leaves the ones he can see.</summary>
        public void RespawnOpponents(bool quiet = false)
        {
            Vector3 c = Centre();
            foreach (SwingOpponent o in _men)
            {
                if (Owned(o) || (quiet && !Off(o) && SeenBody(o))) continue;
                Place(o, c);
            }
        }

        static bool Owned(SwingOpponent o) => o.armyMan || o.crimeMan || o.armySlot >= 0 || o.carried || o.vanPassenger;

        void Place(SwingOpponent o, Vector3 around)
        {
            Vector3? at = null;
            for (int t = 0; t < 12 && !at.HasValue; t++) at = CrimeSpot(around, 30f * U, 160f * U);
            Fresh(o, at ?? new Vector3(around.x, SwingCityBoxes.StreetSurfaceHeightAt(around.x, around.z), around.z), Random.insideUnitSphere);
            o.cityPlaced = true;
        }

        /// <summary>A man made new: whole, alive, standing at a spot facing a way.</summary>
        void Fresh(SwingOpponent o, Vector3 at, Vector3 face)
        {
            o.populationDisabled = false; o.corpseRemoved = false; o.shotDead = false; o.placed = true;
            o.health = o.maxHealth; o.deadAge = 0f; o.corpseFade = 1f; o.corpseSleeping = false;
            o.noticed = false; o.leaving = false; o.tgtPos = null; o.hunts = null;
            o.anchor = at; o.lastAnchor = at; o.sx = at.x; o.sz = at.z;
            face.y = 0f;
            if (face.sqrMagnitude > 1e-4f) o.forward = face.normalized;
            _kept.Remove(o);
            _gone.Remove(o);
            SwingOpponentPose.PrepareStanding(o, "idle");
            SwingEnemyMesh m = MeshOf(o);
            if (m != null && m.root != null) { SwingCorpseFade.Release(m.root); SwingFleshDummy.Clear(m.root); }
        }

        /// <summary>The player crossed him: he and the idle men of his side near him turn on the player; crossing an officer sets the police on him.</summary>
        public static void Crossed(SwingOpponent o, bool killed)
        {
            if (o == null) return;
            o.noticed = true;
            SwingOpponentDirector d = Live;
            if (d == null) return;
            if (o.faction == "cop") SwingOpponentAI.AngerPoliceAtPlayer(o.N[1].pos, d._men);
            foreach (SwingOpponent m in d._men)
            {
                if (m == o || Off(m) || m.Dead || m.faction != o.faction || m.state != "stand" || m.aiMode != "idle") continue;
                if ((m.anchor - o.anchor).sqrMagnitude > 40f * U * 40f * U) continue;
                m.noticed = true; m.aiMode = "chase";
            }
        }

        Vector3 Centre()
        {
            FindPlayer();
            return _player != null ? _player.position * U : new Vector3(ArenaX, 0f, ArenaZ);
        }

        void FindPlayer()
        {
            if (_player != null || Time.unscaledTime < _lookT) return;
            _lookT = Time.unscaledTime + 1f;
            var m = FindFirstObjectByType<SwingPlayerMotor>();
            if (m == null) return;
            _player = m.transform;
            _playerRb = m.GetComponent<Rigidbody>();
            _combat = m.GetComponent<SwingPlayerCombatState>();
            _motor = m;
            _strikes = m.GetComponent<SwingCombat>();
        }

        /// His punches and kicks: each stage of a swing lands once, at 48% of it (the men's guard
        /// reads the wind-up before that), on the standing men in reach in front of him.
        void TakeStrikes(Vector3 pp)
        {
            if (_strikes == null || !_strikes.Active || _strikes.ComboKind == SwingCombat.Kind.Web) { _struckStage = -1; return; }
            if (_strikes.Progress < 0.48f || _struckStage == _strikes.Stage) return;
            _struckStage = _strikes.Stage;
            bool kick = _strikes.ComboKind == SwingCombat.Kind.Kick;
            float r = _motor.FacingYaw * Mathf.Deg2Rad, fx = Mathf.Sin(r), fz = Mathf.Cos(r);
            foreach (SwingOpponent o in _men)
            {
                if (Off(o) || o.state != "stand" || o.vanPassenger || o.carried) continue;
                float dx = o.N[1].pos.x - pp.x, dz = o.N[1].pos.z - pp.z, d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > (kick ? 9.5f : 8.5f) || Mathf.Abs(pp.y + 6f - o.N[1].pos.y) > (kick ? 6f : 5f)) continue;
                if (d < 0.001f) { dx = fx; dz = fz; d = 1f; }
                if ((dx * fx + dz * fz) / d < 0.3f) continue;
                SwingOpponentDamage.Hit(o, dx / d, dz / d, kick ? SwingRagConfig.KickForce : SwingRagConfig.PunchForce, SwingRagConfig.Up);
            }
        }

        void Update()
        {
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            Vector3 pp = Centre();
            Vector3 pv = _playerRb != null ? _playerRb.linearVelocity * U : Vector3.zero;
            SwingOpponent.PlayerPos = pp;
            if (_player != null) TakeStrikes(pp);
            // The nearest few standing men are the ones who fight just now.
            _near.Clear();
            foreach (SwingOpponent o in _men) if (!Off(o) && !o.Dead && o.state == "stand") _near.Add((o.anchor - pp).sqrMagnitude);
            _near.Sort();
            float active = _near.Count == 0 ? 0f : _near[Mathf.Min(ActiveSlots, _near.Count) - 1];
            bool any = false;
            for (int i = 0; i < _men.Count; i++)
            {
                SwingOpponent o = _men[i];
                if (o.populationDisabled && _gone.TryGetValue(o, out float at) && Time.time - at > 20f && !Owned(o))
                {
                    Vector3? spot = CrimeSpot(pp, 60f * U, 160f * U);
                    if (spot.HasValue && HiddenFromViewStatic(spot.Value)) { Fresh(o, spot.Value, Random.insideUnitSphere); o.cityPlaced = true; }
                }
                bool live = !Off(o) && !o.corpseRemoved;
                SwingEnemyMesh mesh = MeshOf(o);
                if (mesh != null) mesh.SetVisible(live);
                if (!live) continue;
                any |= mesh != null;
                if (!o.vanPassenger && !o.carried)
                {
                    if (o.state == "stand")
                        SwingOpponentAI.StepStanding(o, i, dt, _men, pp, pv, (o.anchor - pp).sqrMagnitude <= active, _combat);
                    else if (o.state == "recover")
                        SwingOpponentDamage.StepRecovery(o, dt);
                    else
                    {
                        o.RagdollStep(dt);
                        if (o.WantsRecovery && !o.Dead) SwingOpponentDamage.StartRecovery(o, pp);
                    }
                }
                if (o.Dead) Corpse(o, mesh, dt);
                if (mesh != null && mesh.root != null && !mesh.LimpHeld) Pose(o, mesh.root);
            }
            AnyShown = any;
        }

        /// <summary>An old corpse nobody keeps fades out once he can't be seen, then is gone.</summary>
        void Corpse(SwingOpponent o, SwingEnemyMesh mesh, float dt)
        {
            o.deadAge += dt;
            if (_kept.Contains(o) || o.deadAge < 25f || SeenBody(o)) return;
            o.corpseFade = Mathf.MoveTowards(o.corpseFade, 0f, dt * 0.5f);
            if (mesh != null && mesh.root != null) SwingCorpseFade.Apply(mesh.root, o.corpseFade);
            if (o.corpseFade <= 0f)
            {
                o.corpseRemoved = true;
                if (mesh != null) mesh.SetVisible(false);
            }
        }

        /// <summary>Places his body: upright on his anchor while he stands, along his torso when he is down.</summary>
        static void Pose(SwingOpponent o, Transform root)
        {
            if (o.state == "stand" || o.state == "recover")
            {
                Vector3 f = new Vector3(o.forward.x, 0f, o.forward.z);
                root.SetPositionAndRotation(o.anchor / U, f.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(f.normalized) : Quaternion.identity);
                return;
            }
            Quaternion q = o.BodyQuaternion();
            root.SetPositionAndRotation(o.N[0].pos / U - q * new Vector3(0f, 5.9f / U, 0f), q);
        }
    }
}
