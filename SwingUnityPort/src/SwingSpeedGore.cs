using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>A running-speed hit. While super-speed is on and the player moves at or above <see cref="FromSpeed"/>, pedestrians, opponents and animals close to the line
    /// walked this frame are queued and torn apart: the body's parts are thrown along the direction of travel, meat chunks and blood are scattered, and the body itself is removed.</summary>
    public sealed class SwingSpeedGore : MonoBehaviour
    {
        /// <summary>
        /// Scale between the units used by bodies' positions and scene units; positions are divided
        /// by it to get scene coordinates.
        /// </summary>
        const float U = 6.76f;
        /// <summary>Horizontal distance from the walked line within which a body is hit.</summary>
        const float Reach = 0.95f;
        /// <summary>Largest height difference between the body and the player for a hit.</summary>
        const float ReachUp = 2.2f;
        public static float FromSpeed = 12f;
        /// <summary>
        /// Not read in this class.
        /// </summary>
        const float MostInAFrame = 6f;
        /// <summary>Most bodies taken per frame; the rest wait in the queue for the next frame.</summary>
        const int BodiesAFrame = 2;

        static SwingSpeedGore _it;

        SwingPlayerMotor _motor;
        float _findAt;
        Vector3 _last;
        bool _has;
        Material _meat; MaterialPropertyBlock _soak;
        readonly List<SwingGoreBody> _onLine = new List<SwingGoreBody>(8);
        /// <summary>Bodies waiting to be taken. <see cref="_taken"/> holds them by reference so a body still on the line is not queued twice.</summary>
        readonly List<Due> _due = new List<Due>(16);
        /// <summary>
        /// Every body in _due also has its entry here; Update removes both together, so a body
        /// leaves this set only when it is actually taken.
        /// </summary>
        readonly HashSet<object> _taken = new HashSet<object>();

        /// <summary>One queued hit: exactly one of civ, opp or animal is set.</summary>
        struct Due { public SwingBystanders.Civ civ; public SwingOpponent opp; public SwingGoreBody animal; public Vector3 way; public float speed; }
        readonly List<MeshRenderer> _parts = new List<MeshRenderer>(48);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Keeps a single instance across scene loads: if one already exists no second is made.
            if (FindFirstObjectByType<SwingSpeedGore>() != null) return;
            var go = new GameObject("~SwingSpeedGore");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingSpeedGore>();
        }

        /// <summary>Whether a player moving at <paramref name="speed"/> would take bodies on the way: gore must be on, super-speed active, and the player on foot and not
        /// in a vehicle, parachute, swim, shark ride, director mode, replay or cutscene.</summary>
        public static bool Takes(SwingPlayerMotor m, float speed)
        {
            return speed >= FromSpeed && Allowed(m);
        }

        static bool Allowed(SwingPlayerMotor m)
        {
            return SwingBreakable.GoreOn && SwingAbilityWheel.SuperSpeedActive
                && m != null && m.isActiveAndEnabled && !m.Seated
                && !SwingDriver.Active && !SwingDriver.Transitioning && !SwingParachute.Holding && !SwingSwim.Holding && !SwingShark.Holding
                && !SwingDirector.On && !SwingReplay.Replaying && !SwingCutscene.Playing;
        }

        void Update()
        {
            if (_motor == null)
            {
                // While no motor exists the search runs at most once a second in unscaled time, so
                // pausing does not stop it.
                if (Time.unscaledTime < _findAt) return;
                _findAt = Time.unscaledTime + 1f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                _has = false;
                if (_motor == null) return;
            }
            var p = _motor.transform.position;
            var v = _motor.Velocity; v.y = 0;
            var spd = v.magnitude;
            // _has is false on the first frame and after the motor is found again, so no sweep
            // runs from a stale last position.
            if (_has && spd >= FromSpeed && Allowed(_motor))
            {
                // A jump of more than 6 m in one frame (teleport, hitch) is not swept.
                if ((p - _last).sqrMagnitude < 36f) Sweep(_last, p, v / spd, spd);
            }
            _last = p; _has = true;
            // Up to BodiesAFrame takes per frame, oldest first; the rest stay queued for the next frame.
            for (int ki = 0; ki < BodiesAFrame && _due.Count > 0; ki++)
            {
                var d = _due[0];
                _due.RemoveAt(0);
                if (d.civ != null) { _taken.Remove(d.civ); Civ(d); }
                else if (d.animal != null) { _taken.Remove(d.animal); Animal(d); }
                else { _taken.Remove(d.opp); Opp(d); }
            }
        }

        static bool Crossed(Vector3 a, Vector3 b, Vector3 feet)
        {
            if (Mathf.Abs(feet.y - b.y) > ReachUp) return false;
            var dx = b.x - a.x; var dz = b.z - a.z;
            var l = dx * dx + dz * dz;
            // Projects the feet onto the walked segment in the horizontal plane and clamps to its
            // ends, so a body behind the start or past the end is measured to the nearer end. A
            // zero-length segment (player standing still) measures from a.
            var u = l > 1e-6f ? Mathf.Clamp01(((feet.x - a.x) * dx + (feet.z - a.z) * dz) / l) : 0f;
            var ox = feet.x - (a.x + dx * u); var oz = feet.z - (a.z + dz * u);
            return ox * ox + oz * oz <= Reach * Reach;
        }

        /// <summary>Queues every pedestrian, opponent and animal near the line from <paramref name="a"/> to <paramref name="b"/> that is not already queued.</summary>
        void Sweep(Vector3 a, Vector3 b, Vector3 way, float speed)
        {
            var bb = SwingBystanders.Instance;
            if (bb != null)
            {
                var civs = bb.Civs;
                for (var i = 0; i < civs.Count; i++)
                {
                    var c = civs[i];
                    if (c is null || c.root == null || !c.root.gameObject.activeInHierarchy || c.seated || c.mark || c.carried) continue;
                    if (_taken.Contains(c)) continue;
                    // A ragdolled pedestrian is found from its first ragdoll node, dropped 0.9 m
                    // to approximate the feet; otherwise from its position. Both are divided by U
                    // to get scene units.
                    var foot = c.state == "ragdoll" && c.rag != null ? c.rag.N[0].pos / U + Vector3.down * 0.9f : c.pos / U;
                    if (!Crossed(a, b, foot)) continue;
                    _taken.Add(c);
                    _due.Add(new Due { civ = c, way = way, speed = speed });
                }
            }
            var dir = SwingOpponentDirector.Live;
            if (dir != null)
            {
                var opps = dir.Opponents;
                for (var i = 0; i < opps.Count; i++)
                {
                    var o = opps[i];
                    if (o is null || SwingOpponentDirector.Off(o) || o.vanPassenger || o.N == null || o.carried || _taken.Contains(o)) continue;
                    // An opponent's first node is taken as the body and lowered by Reach to stand
                    // in for the feet before the line test.
                    if (!Crossed(a, b, o.N[0].pos / U + Vector3.down * Reach)) continue;
                    _taken.Add(o);
                    _due.Add(new Due { opp = o, way = way, speed = speed });
                }
            }
            _onLine.Clear();
            SwingAnimals.SpeedCross(a, b, Reach, ReachUp, _onLine, way, speed);
            for (var i = 0; i < _onLine.Count; i++)
            {
                var g = _onLine[i];
                if (_taken.Contains(g)) continue;
                _taken.Add(g);
                _due.Add(new Due { animal = g, way = way, speed = speed });
            }
        }

        void Animal(Due d)
        {
            var g = d.animal;
            // An animal may be gone by the time its queued hit is handled, so it is checked again
            // here rather than trusted from the sweep.
            if (g is null || g.Gone || !g.There) return;
            var chest = g.Middle;
            if (g.root != null)
                Apart(g.root, chest, d.way, d.speed, Mathf.Clamp(g.size, 0.2f, 1.4f));
            // The animal is removed even if it has no root to break apart.
            g.Obliterated(true);
        }

        void Civ(Due d)
        {
            var c = d.civ;
            // A pedestrian picked up or hidden since it was queued is dropped without gore.
            if (c.root == null || !c.root.gameObject.activeInHierarchy || c.carried) return;
            // Gore starts at the rig's upper body if there is one, else 1.2 m above the pedestrian's position.
            var rig = c.mesh != null ? c.mesh.Rig : null;
            var chest = rig != null && rig.BoneUpperBody != null ? rig.BoneUpperBody.position
                : c.pos / U + Vector3.up * 1.2f;
            Apart(c.root, chest, d.way, d.speed);
            SwingBystanders.Obliterated(c, chest);
        }

        void Opp(Due d)
        {
            var o = d.opp;
            var dir = SwingOpponentDirector.Live;
            // Checked again because the director or the opponent may have changed since the sweep
            // queued it.
            if (dir == null || SwingOpponentDirector.Off(o) || o.carried) return;
            var chest = o.N[0].pos / U + Vector3.up * 0.3f;
            var root = dir.ShownRoot(o);
            if (root != null)
                Apart(root, chest, d.way, d.speed);
            if (o.gunProp != null && o.gunProp.root != null && o.gunProp.root.gameObject.activeInHierarchy)
                // the gun drops at the body, thrown along the run
                SwingBreakable.DropClone(o.gunProp.root, SwingBreakable.Stuff.Metal, d.way * Mathf.Min(d.speed * 0.6f, 22f) + Vector3.up * 3f, Random.insideUnitSphere * 12f, 3f);
            // Cleared before the fatal hit so the hit is not blocked by a cooldown on the
            // opponent.
            o.cd = 0f;
            SwingOpponentDamage.Hit(o, d.way.x, d.way.z, 200f, 30f, null, 9999f, false);
            dir.Vanish(o);
        }

        /// <summary>Breaks the renderers under <paramref name="root"/> into flesh debris thrown along <paramref name="way"/>, adds meat chunks, blood mist, spatter and
        /// ground splats, and plays the hit sounds and rumble.</summary>
        void Apart(Transform root, Vector3 chest, Vector3 way, float speed, float scale = 1f)
        {
            root.GetComponentsInChildren<MeshRenderer>(false, _parts);
            // Largest parts first, so when cap is reached the pieces thrown are the big ones and
            // small trim is what gets dropped.
            _parts.Sort((x, y) => y.bounds.size.sqrMagnitude.CompareTo(x.bounds.size.sqrMagnitude));
            var k = SwingCarGore.GoreK;
            // At FromSpeed 12 this gives 7.2; it never goes below 6 or above 26, so very fast runs
            // do not launch parts without limit.
            var force = Mathf.Clamp(speed * 0.6f, 6f, 26f);
            var cap = SwingBreakable.GoreStyle >= 3 ? 26 : SwingBreakable.GoreStyle >= 2 ? 20 : 16;
            var placed = 0;
            _soak ??= new MaterialPropertyBlock();
            for (var i = 0; i < _parts.Count && placed < cap; i++)
            {
                var mr = _parts[i];
                if (mr == null || !mr.enabled || mr.GetComponent<MeshFilter>() == null) continue;
                var up = mr.transform.parent;
                // A renderer whose parent also renders is skipped, since cloning the parent
                // already carries it along and it would otherwise fly twice.
                if (up != null && up.GetComponent<MeshRenderer>() != null) continue;
                var ext = mr.bounds.size;
                // Parts smaller than 9 cm across (scaled with the body) are not worth a debris
                // piece; for an animal at the smallest scale 0.2 this floor is 1.8 cm.
                if (ext.magnitude < 0.09f * scale) continue;
                var ind = mr.bounds.center - chest;
                // Each piece flies mostly along the run, pushed outward from the chest and upward;
                // a part centred on the chest gets a random outward direction instead of a zero
                // normal.
                var throwV = way * (force * Random.Range(0.55f, 1.1f)) + (ind.sqrMagnitude > 1e-4f ? ind.normalized : Random.onUnitSphere) * Random.Range(2f, 7f) + Vector3.up * Random.Range(1.5f, 6f);
                var fb = SwingBreakable.DropClone(mr.transform, SwingBreakable.Stuff.Flesh, throwV, Random.insideUnitSphere * 18f, 0.5f + ext.magnitude * 3f);
                if (fb == null) continue;
                placed++;
                var deb = fb.GetComponent<SwingDebris>();
                if (deb != null) deb.lands = SwingDebris.Lands.Plain;
                foreach (var x in fb.GetComponentsInChildren<MeshRenderer>())
                {
                    var m = x.sharedMaterial;
                    if (m == null || !m.HasProperty("_Color")) continue;
                    // The block is shared across pieces, so it is cleared before each set to keep
                    // no value from the previous renderer.
                    _soak.Clear();
                    // Blends the piece's own colour 25 to 65 percent toward dark red through a
                    // property block, leaving the shared material untouched.
                    _soak.SetColor("_Color", Color.Lerp(m.color, new Color(0.34f, 0.015f, 0.025f), Random.Range(0.25f, 0.65f)));
                    x.SetPropertyBlock(_soak);
                }
            }
            if (_meat == null)
            {
                var sh = Shader.Find("Standard");
                if (sh != null) { _meat = new Material(sh) { name = "SpeedGoreMeat", color = new Color(0.4f, 0.035f, 0.045f) }; _meat.SetFloat("_Glossiness", 0.72f); }
            }
            if (_meat != null)
            {
                var chunks = SwingBreakable.GoreStyle >= 3 ? 16 : SwingBreakable.GoreStyle >= 2 ? 11 : 7;
                // At least one chunk is always thrown, however small the body; at style 3 and
                // scale 0.2 this is round(3.2) = 3.
                chunks = Mathf.Max(1, Mathf.RoundToInt(chunks * scale));
                for (var i = 0; i < chunks; i++)
                {
                    var sz = Random.Range(0.05f, 0.17f) * scale;
                    var v = way * (force * Random.Range(0.4f, 1.15f)) + Random.insideUnitSphere * 7f + Vector3.up * Random.Range(1f, 5f);
                    SwingBreakable.DropPiece("Flesh", chest + Random.insideUnitSphere * (0.3f * scale), Random.rotation, new Vector3(sz, sz * Random.Range(0.5f, 1f), sz * Random.Range(0.6f, 1.2f)), _meat, SwingBreakable.Stuff.Flesh, v, Random.insideUnitSphere * 20f, 0.4f);
                }
            }
            var along = way * force;
            // everything below is scaled by the body size and aimed along the hit
            SwingCarGore.RedMist(chest, along * 0.75f + Vector3.up * 2.5f, ReachUp * scale);
            SwingCarGore.Spatter(chest, along * 0.7f + Vector3.up * 2f, 110f * Mathf.Min(k, 2f) * scale, 3.5f * scale);
            // The street height helper works in unscaled units, so the chest is multiplied by U
            // going in and the result divided by U coming out.
            var g0 = new Vector3(chest.x, SwingCityBoxes.StreetSurfaceHeightAt(chest.x * U, chest.z * U) / U, chest.z);
            SwingCarGore.GroundSplat(g0, along, 1.7f * scale, 1f);
            // The second splat lands further along the run, at most 4 m on; at force 26 it would
            // be 5.2, so it is held to 4.
            SwingCarGore.GroundSplat(g0 + way * Mathf.Min(force * 0.2f, 4f), along, 1.2f * scale, 1f);
            // Volume is cut only for small bodies: scale 0.8 or more plays at full level, scale
            // 0.2 at 40 percent.
            SwingSfx.Sea("gore_splat", chest, 1.0f * Mathf.Min(1f, scale + 0.2f), 20f);       // gore
            SwingSfx.Sea("bone_snap", chest, 0.9f * Mathf.Min(1f, scale + 0.2f), 16f);        // the crunch
            SwingSfx.Sea("car_ped_hit", chest, 0.7f * Mathf.Min(1f, scale + 0.2f), 20f);      // the body going
            SwingRumble.Pulse(0.55f, 0.55f, 0.12f, 0f, 0f);
            SwingPathRecorder.Mark("kill");
        }
    }
}
