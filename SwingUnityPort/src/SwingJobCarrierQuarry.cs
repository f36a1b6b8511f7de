using UnityEngine;

namespace Swing.UnityPort
{
    // The quarry in the water.
    //
    // A copy of the sub that patrols towards a point, runs deep and comes
    // shallow to raise its periscope, takes hits, and once dead can be held
    // and boarded.
    //
    // The controller owns when it may be seen and what counts as a hit;
    // this owns where it is and how it is drawn.
    public sealed class SwingJobCarrierQuarry
    {
        const float U = 6.76f;

        const float Axis = 0.72f;        // the depth it holds when wounded or held
        const float ScopeEvery = 18f;    // between scope cycles while it is patrolling
        const float ScopeFor = 7f;
        const float Deep = 11f, Shallow = 4.3f;

        const float Pace = 3.2f;         // m/s
        const float PaceFound = 5.5f;    // once it has been found
        const float PaceHurt = 2.4f;     // limping

        // ---- the hull, in metres, local to the boat ----
        public const float HullR = 1.2f;
        public const float DeckY = 1.2f;
        public const float SailZ0 = -0.5f, SailZ1 = 2.1f;
        const float SailTop = 2.55f;
        // Top is the highest anything on her is.
        public const float Top = SailTop;
        const float TailEnd = -4.8f, DomeTip = 4.6f;
        public Vector3 W(Vector3 local) => _root != null ? _root.TransformPoint(local) : _pos + local;
        const float HeldList = 6f;       // degrees of list while held

        public static readonly Vector3 HatchLocal = new Vector3(0f, 2.55f, 0.55f);

        Transform _root, _mast, _mark, _hinge;
        Transform _steel;                            // her colliders
        Material _mastMat;
        Vector3 _pos;
        Vector3 _dest;
        float _yaw, _depth;
        float _age, _hatch, _hatchTo;
        float _list;                  // degrees, showing how sick she is
        float _featherAt, _smokeAt;
        bool _scopeWas;               // edge for ScopeShown
        bool _held;                   // dead and held at Axis

        public Transform Mark => _mark;
        public Vector3 Position => _pos;

        public Vector3 Surface => new Vector3(_pos.x, -2.0710058f, _pos.z);
        public float Yaw => _yaw;
        public bool Found { get; set; }         // a single hit and it runs faster
        public bool Dead { get; private set; }  // a second one and it will not move again
        public int Hits { get; private set; }
        public bool ScopeUp { get; private set; }
        // True on exactly the frame the scope comes up, not just while it is.
        public bool ScopeShown { get; private set; }
        public bool Held => _held;

        public Transform Root => _root;

        public static SwingJobCarrierQuarry Make(Transform under, Vector3 from, Vector3 fires)
        {
            // Returns null when the sub cannot be copied; callers must check.
            var r = SwingSub.NetCopy(under);
            if (r == null) return null;
            r.name = "The sub he hunts (carrier job)~nomerge";
            var q = new SwingJobCarrierQuarry { _root = r, _dest = fires };
            q._depth = SwingJobCarrierSea.DepthFor(from, Deep);
            // The boat starts at the depth the sea gives for its start point, at most Deep.
            q._pos = new Vector3(from.x, -2.0710058f - q._depth, from.z);
            q._yaw = SwingJobCarrierSea.YawTo(from, fires);
            r.SetPositionAndRotation(q._pos, Quaternion.Euler(0f, q._yaw, 0f));
            var mat = new Material(Shader.Find("Standard")) { name = "Periscope (carrier job)", color = new Color(0.15f, 0.16f, 0.17f) };
            q._mast = SwingPrimitives.Create(under, "Its periscope", PrimitiveType.Capsule, mat);
            q._mast.gameObject.SetActive(false);
            q._mastMat = mat;
            q._mark = new GameObject("The water over it").transform;
            q._mark.SetParent(under, false);
            q._mark.position = q.Surface + Vector3.up * 3.5f;
            SwingReplay.Keep(r);
            SwingReplay.Keep(q._mast);
            // The hinge lets the hatch be opened and closed.
            q._hinge = r.Find("Hatch hinge");
            return q;
        }

        public void Step(float dt)
        {
            if (_root == null) return;
            _age += dt;
            float sea = -2.0710058f;

            float pace = 0f;
            if (!Dead) {
                pace = Hits > 0 ? PaceHurt : Found ? PaceFound : Pace;
                var to = _dest - _pos; to.y = 0f;
                // Within 90 of the destination it keeps turning, so it circles the point rather
                // than stopping.
                float want = to.sqrMagnitude > 90f * 90f
                    ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg
                    : _yaw + 30f; // at the point, keep turning
                // A boat that has been found weaves.
                if (Found) want += Mathf.Sin(_age * 0.3f) * 45f;
                // Heading turns at no more than 14 degrees a second, so the weave of plus or minus
                // 45 is smoothed.
                _yaw = Mathf.MoveTowardsAngle(_yaw, want, 14f * dt);
                _pos += Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward * (pace * dt);
            }

            float cyc = Mathf.Repeat(_age, ScopeEvery);
            // In each 18-second cycle the scope is up from 11 to 18 while unhurt; from 8 on it
            // already climbs towards Shallow.
            var scoping = Hits == 0 && cyc > Deep;
            var depthWant = _held ? Axis
                     : Hits > 0 ? Axis - SwingOcean.HeightAt(_pos.x, _pos.z) * 0.7f // wounded: rides the waves
                     : scoping || cyc > ScopeEvery - 10f ? Shallow
                     : SwingJobCarrierSea.DepthFor(_pos, Deep);
            // Held, it settles at 0.4 a second; wounded it follows the waves at 3 a second.
            _depth = Mathf.MoveTowards(_depth, depthWant, dt * (_held ? 0.4f : Hits > 0 ? 3f : 2.6f));
            _pos.y = sea - _depth;
            // List grows to 4 degrees wounded, 13 dead, and 6 once held.
            _list = Mathf.MoveTowards(_list, _held ? HeldList : Dead ? 13f : Hits > 0 ? 4f : 0f, dt * 3f);
            // The hatch eases open and shut.
            if (_hinge != null && (_hatch != _hatchTo || _hatch > 0f)) {
                _hatch = Mathf.MoveTowards(_hatch, _hatchTo, dt * 1.4f);
                _hinge.localRotation = Quaternion.Euler(-105f * Mathf.SmoothStep(0f, 1f, _hatch), 0f, 0f);
            }
            _root.SetPositionAndRotation(_pos, Quaternion.Euler(0f, _yaw, _list));

            _mark.position = new Vector3(_pos.x, sea + 3.5f, _pos.z);
            // The scope only counts as up once the boat is shallower than 6, not as soon as the
            // cycle starts.
            ScopeUp = scoping && _depth < 6f;
            ScopeShown = ScopeUp && !_scopeWas;
            _scopeWas = ScopeUp;
            if (_mast.gameObject.activeSelf != ScopeUp) _mast.gameObject.SetActive(ScopeUp);

            var fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            float now = Time.time;
            if (ScopeUp) {
                var top = _root.TransformPoint(new Vector3(0f, SailTop, 1.65f));
                var stand = new Vector3(top.x, sea + 1.7f, top.z);
                _mast.SetPositionAndRotation((top + stand) * 0.5f, Quaternion.identity);
                // A capsule's height is twice its y scale, so half the gap makes it span from sail
                // top to the standing point.
                _mast.localScale = new Vector3(0.22f, Mathf.Max(0.1f, stand.y - top.y) * 0.5f, 0.22f);
                if (now >= _featherAt) {
                    _featherAt = now + 0.30f;
                    SwingBoats.Splash(new Vector3(top.x, sea + 0.1f, top.z), fwd * pace + Vector3.up * 2f, 1.5f);
                }
                // The periscope's own wake.
                SwingBoats.AddTouch(new Vector2(top.x - fwd.x * 3f, top.z - fwd.z * 3f), new Vector2(fwd.x, fwd.z), 4f, 2.2f, 1f, 0.05f);
            }
            // A hit boat trails smoke when near the surface.
            if (Hits > 0) {
                if (now >= _smokeAt) {
                    _smokeAt = now + (_held ? 0.7f : Dead ? 0.3f : 0.6f);
                    if (_depth < 2f)
                        SwingAircraftFx.Smoke(new Vector3(_pos.x, sea + Pace, _pos.z) - fwd * 2f);
                }
                // ...and a bow wave while she is still making way.
                if (pace > 0f) SwingBoats.AddTouch(
                    new Vector2(_pos.x - fwd.x * 5f, _pos.z - fwd.z * 5f),
                    new Vector2(fwd.x, fwd.z), 3.5f, 1.6f, 0.8f, 0.05f);
            }
        }

        // Whether a strike at this point reaches her: near her in the
        // horizontal and not too high above the water.
        public bool Takes(Vector3 at)
        {
            // A dead boat takes no more hits, so Hits stops at two.
            if (Dead) return false;
            var dx = at.x - _pos.x; var dz = at.z - _pos.z;
            // Within 30 horizontally and below a fixed height; depth below does not matter.
            return dx * dx + dz * dz < 30f * 30f && at.y < 19.928993f;
        }

        // The first hit only finds it; the second is the kill.
        public void Hit()
        {
            Hits++;
            Found = true;
            SwingSfx.Sea("sub_blow", Surface, 1f, 60f);
            SwingBoats.Splash(Surface, Vector3.up * 10f, 5f);
            // Any second hit kills; later hits cannot land because Takes refuses a dead boat.
            if (Hits >= 2) Dead = true;
        }

        // Only a dead boat can be held.
        public void Hold()
        {
            if (Dead) _held = true;
        }

        public void Solid()
        {
            // Colliders are built once; a second call does nothing.
            if (_root == null || _steel != null) return;
            var u = new GameObject("Her steel (carrier job)");
            u.transform.SetParent(_root, false);
            _steel = u.transform;
            var c = u.AddComponent<CapsuleCollider>();
            c.direction = 2;
            c.radius = 1.2f;
            c.height = 9.6f;
            // The hull capsule runs along z, centred halfway between tail end and dome tip.
            c.center = new Vector3(0f, 0f, DomeTip - (DomeTip - TailEnd) / 2f);
            var b = u.AddComponent<BoxCollider>();
            b.center = new Vector3(0f, (DeckY + SailTop) / 2f, 0.72f);
            b.size = new Vector3(0.82f, SailTop - DeckY, 2.35f);
            // The rail across the foredeck.
            var p = u.AddComponent<BoxCollider>();
            p.center = new Vector3(0f, DeckY - 0.06f, 0.15f);
            p.size = new Vector3(1.25f, 0.12f, 5.9f);
        }

        // Whether a collider is one of hers.
        public bool Owns(Collider c)
        {
            // False until Solid has run, since ownership is judged by being under the steel.
            return c != null && _steel != null && c.transform.IsChildOf(_steel);
        }

        public void Hatch(bool open, bool now = false)
        {
            _hatchTo = open ? 1f : 0f;
            if (now) {
                _hatch = _hatchTo;
                if (_hinge != null) _hinge.localRotation = Quaternion.Euler(-105f * _hatch, 0f, 0f);
            } else
                // Only here - the snap on `now` makes no sound.
                if (_root != null) SwingSfx.Sea("sub_hatch", W(HatchLocal), 1f, 10f);
        }

        public bool OnHer(Vector3 p)
        {
            // Without colliders nothing counts as standing on her.
            if (_root == null || _steel == null) return false;
            var l = _root.InverseTransformPoint(p);
            bool hull = Mathf.Abs(l.x) < HullR - 0.25f && l.z > -3f && l.z < 3.3f
                     && l.y > 0.85f && l.y < 2.2f;
            bool sail = Mathf.Abs(l.x) < 0.65f && l.z > -0.7f && l.z < SailZ1
                     && l.y > 2.2f && l.y < 3.55f;
            return hull || sail;
        }

        // Where a boarder stands: the foredeck, aft of the sail.
        public Vector3 DeckFeet => W(new Vector3(0f, DeckY + 0.06f, -1.7f));

        public Vector3 Tube => _root != null ? _root.TransformPoint(new Vector3(0f, 1.4f, -1.4f)) : _pos;

        // Everything of hers goes, the mark released first.
        public void Strike()
        {
            if (_mark != null) {
                // The mark is unlocked before destruction so nothing keeps aiming at a destroyed
                // object.
                SwingAircraft.LockMark(_mark, false);
                Object.Destroy(_mark.gameObject);
            }
            if (_mast != null) Object.Destroy(_mast.gameObject);
            if (_root != null) {
                SwingReplay.Ghost(_root.gameObject);
                Object.Destroy(_root.gameObject);
            }
            if (_mastMat != null) Object.Destroy(_mastMat);
            // Fields are nulled, so Step returns early and a second Strike does nothing.
            _mark = null; _mast = null; _root = null; _mastMat = null;
        }
    }
}
