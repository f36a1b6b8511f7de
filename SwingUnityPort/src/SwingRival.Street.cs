// SwingRival's giant forms in the street: the cat he adopts, the wolf's hunt, and their ways
// along the street.
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingRival : MonoBehaviour
    {
        /// <summary>Takes a cat already standing in the street as his giant form: it is out at
        /// once (no grow), shootable, and hunts him like a cat he grew himself.</summary>
        void AdoptCat(SwingBigCat cat)
        {
            if (cat == null) return;
            _cat = cat;
            _cat.shootable = true;
            _cat.holds = 100000;
            _catHolds = _cat.holds;
            _cat.LookAt(() => Him + Vector3.up);
            _giantLen = SwingBigCat.LengthOf(cat.kind) * Mathf.Clamp(SwingApexGiant.CatScale, 1.5f, 12f);
            _catSmr = _cat.GetComponentInChildren<SkinnedMeshRenderer>(true);
            _cat.Show(true);
            _giant = Giant.Out;
            _gT = 0f;
            _between = false;
        }

        /// <summary>The giant wolf hunting him: close in, then snap when his head is near
        /// (at most one snap per 2.2 s, sooner on harder settings).</summary>
        private void HuntAsWolf(float dt, string aside)
        {
            if (FormWounds()) return;
            if (_wolf == null) return;
            if (RiddenWolf(dt)) return;
            float now = Time.time;
            pos = _wolf.Feet * U;
            Vector3 him = Him;
            Vector3 own = _wolf.Feet;
            float d = Flat(him - own);
            bool reach = Mathf.Abs(him.y - own.y) < 0.5f * _giantLen && !SwingSwim.Wet;
            if (!_wolf.Leaping && FormOver(aside, reach, d, dt)) return;
            if (_wolf.Leaping) return;
            if (reach && Vector3.Distance(_wolf.HeadAt, him) < 0.75f * _giantLen && now >= _pounceAt)
            {
                _wolf.StrikeAt(true, him);
                _wolf.Bite();
                _wolf.Say("snap");
                _pounceAt = now + 2.2f / Hard;
                return;
            }
            // Within 1.5 m the wolf stays where it is rather than walking into him.
            if (d > 1.5f)
                _wolf.Walk(new Vector3(him.x, Ground(him, own.y + 2f), him.z), 9f);
        }
            // ================================================================
        //  The street's versions: he stands on the street, not on a tower.
        // ================================================================

        /// <summary>A spot `dist` along the street from `from`, the way that leads away from him,
        /// kept inside the kerbs and on open ground; false off the street or with no room either
        /// way.</summary>
        bool StreetAhead(Vector3 from, float dist, out Vector3 safe)
        {
            safe = from;
            if (_tw == null || !_tw.street) return false;
            Vector3 ax = _tw.axis;
            ax.y = 0f;
            if (ax.sqrMagnitude < 1e-4f) return false;
            ax.Normalize();
            Vector3 across = new Vector3(ax.z, 0f, -ax.x);
            float way = Vector3.Dot(from - Him, ax) >= 0f ? 1f : -1f;
            // chosen: keep to the middle 70% of the street, clear of the kerbs
            float side = Mathf.Clamp(Vector3.Dot(from - _tw.mid, across), -0.7f * _tw.halfW, 0.7f * _tw.halfW);
            // Away from him first; if that way is blocked, the other way.
            for (int i = 0; i < 2; i++, way = -way)
            {
                Vector3 along = from + ax * (way * dist);
                Vector3 at = _tw.mid + across * side + ax * Vector3.Dot(along - _tw.mid, ax);
                at.y = Ground(at, from.y + 2f);
                if (!OnLand(at) || Inside(at + Vector3.up * 0.6f)) continue;
                safe = at;
                return true;
            }
            return false;
        }

        /// <summary>The street's FindFace: a low building face beside the street near him (one
        /// of the set's faces not tried lately), found by a ray from the street's middle line in
        /// toward the box. Fills _twFaceN, _twFaceAt, _twFaceTop and _twFaceLip on success.</summary>
        bool StreetFace(Vector3 him)
        {
            var faces = _tw.faces;
            int pick = -1;
            float best = float.MaxValue;
            for (int i = 0; i < faces.Count; i++)
            {
                if (_faceTried.Contains(i) || i == _faceLast) continue;
                float d = Flat(faces[i].center - him);
                if (d < best) { best = d; pick = i; }
            }
            // All tried: start the round of faces again next time.
            if (pick < 0) { _faceTried.Clear(); _faceLast = -1; return false; }
            _faceTried.Add(pick);
            _faceLast = pick;
            Bounds b = faces[pick];
            Vector3 ax = _tw.axis;
            ax.y = 0f;
            ax = ax.sqrMagnitude > 1e-4f ? ax.normalized : Vector3.forward;
            float deck = _tw.deck;
            // From the street's middle line abreast of the box, 2 m up, across toward it.
            Vector3 start = _tw.mid + ax * Vector3.Dot(b.center - _tw.mid, ax);
            start.y = deck + 2f;
            Vector3 dir = b.center - start;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1f) return false;     // the box stands on the street's line
            float reach = dir.magnitude + 5f;
            dir.Normalize();
            if (!UnityEngine.Physics.Raycast(start, dir, out var hit, reach, UnityEngine.Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return false;
            b.Expand(2f);
            if (!b.Contains(hit.point)) return false;    // another building in front of it
            Vector3 n = hit.normal;
            n.y = 0f;
            if (n.sqrMagnitude < 0.5f) return false;     // a roof or a ledge, not a wall
            n.Normalize();
            Vector3 beneath = hit.point - n * 1.6f;
            float top = Ground(beneath, b.max.y + 3f);
            if (top - deck < 2f || top - deck > SwingFrom) return false;
            _twFaceN = n;
            _twFaceAt = hit.point + n * 0.55f;
            _twFaceTop = top;
            _twFaceLip = new Vector3(beneath.x, top, beneath.z);
            return true;
        }

        /// <summary>The street's SprayHover: 10 up over the street, off his shoulder (13 m along
        /// the street on his own side) or ringR along the street on the bearing's side; kept
        /// between the kerbs.</summary>
        Vector3 StreetHover(Vector3 him, bool shoulder)
        {
            Vector3 ax = _tw.axis;
            ax.y = 0f;
            ax = ax.sqrMagnitude > 1e-4f ? ax.normalized : Vector3.forward;
            Vector3 across = new Vector3(ax.z, 0f, -ax.x);
            float along = shoulder
                ? (Vector3.Dot(Feet - him, ax) >= 0f ? 13f : -13f)
                : (Mathf.Sin(_twBearing * Mathf.Deg2Rad) >= 0f ? 1f : -1f) * Mathf.Clamp(_tw.ringR, 9f, 20f);
            Vector3 p = him + ax * along;
            float side = Mathf.Clamp(Vector3.Dot(p - _tw.mid, across), -_tw.halfW, _tw.halfW);
            p = _tw.mid + across * side + ax * Vector3.Dot(p - _tw.mid, ax);
            p.y = Mathf.Max(him.y, _tw.deck) + 10f + 1.2f * Mathf.Sin(Time.time * 0.6f);
            return p;
        }

        /// <summary>The street's FormOver: a form in the street is kept until its share of him
        /// is beaten off (StreetFormHold01 at zero), whatever the time, reach or distance. True
        /// when it began to shrink.</summary>
        private bool StreetFormOver()
        {
            if (_formHurt - health < VillainMax * FormShare) return false;
            _counterTo = null;
            Say("a man again: the " + (_form ?? "form").ToLowerInvariant() + "'s share beaten off");
            StartShrink();
            return true;
        }

        /// <summary>The giant cat's round in the street: a wait, a bout by him (swipes when he is
        /// in reach, a roar now and then), then a run along the street ahead; repeating.</summary>
        private void StreetCat(float dt)
        {
            float now = Time.time;
            pos = _cat.Feet * U;
            Vector3 him = Him;
            Vector3 own = _cat.Feet;
            float d = Flat(him - own);
            bool reach = Mathf.Abs(him.y - own.y) < 0.5f * _giantLen && !SwingSwim.Wet;
            if (!_cat.Leaping && StreetFormOver()) return;
            if (_cat.Leaping) return;
            switch (_sc)
            {
                case Sc.Wait:
                    if (now < _scUntil) return;
                    _sc = Sc.Bout;
                    // chosen: a bout lasts 6 to 9 s, longer on harder settings
                    _scUntil = now + Mathf.Lerp(6f, 9f, (Hard - 0.5f) / 1.5f);
                    _scAttacks = 0;
                    _scRoarAt = now + 1.5f;
                    _cat.Growl();
                    return;
                case Sc.Bout:
                    if (now >= _scRoarAt) { _cat.Roar(); _scRoarAt = now + 5f; }
                    if (reach && d < 0.65f * _giantLen)
                    {
                        if (now >= _scSwipeAt)
                        {
                            _cat.StrikeAt(true, him);
                            _cat.Swipe(_scSide);
                            SwingContact.Strikes paw = _scSide == 0 ? SwingContact.Strikes.PawL : SwingContact.Strikes.PawR;
                            _scSide ^= 1;
                            _scAttacks++;
                            _scSwipeAt = now + 1.1f / Hard;
                            SwingGoreBody g = _cat.Gore;
                            GiantBlow(_cat.Feet, SwingContact.Of(g, paw),
                                180f, 40f, 90f, "the giant cat's swipe");
                        }
                    }
                    else if (d > 1.5f)
                        _cat.Walk(new[] { new Vector3(him.x, Ground(him, own.y + 2f), him.z) }, true);
                    // Three swipes, or the bout's time, and he breaks off into a run.
                    if (_scAttacks < 3 && now < _scUntil) return;
                    _cat.StrikeAt(false, him);
                    float want = 1.5f * Mathf.Max(4f, _giantLen);
                    if (_scRunTo > 0f) want = Mathf.Min(want * 2f, _scRunTo);
                    if (!StreetAhead(own, want, out Vector3 goal))
                    {
                        _sc = Sc.Wait;
                        _scUntil = now + 1f;
                        return;
                    }
                    _sc = Sc.Run;
                    _scDir = Vector3.Dot(goal - own, _tw.axis) >= 0f ? 1 : -1;
                    _scUntil = now + 8f;              // chosen: a run that cannot finish gives up after 8 s
                    _cat.Walk(new[] { goal }, true);
                    return;
                case Sc.Run:
                    if (!_cat.Arrived && now < _scUntil) return;
                    _sc = Sc.Wait;
                    _scUntil = now + 1.2f;
                    _cat.Do(SwingBigCat.Doing.Stand);
                    _cat.Roar();
                    return;
            }
        }

        /// <summary>The man back in the street after a form: the street round starts again from
        /// a breath where he stands, and the street is told (onManOut) where he is.</summary>
        private void StreetManBack(Vector3 f)
        {
            _sc = Sc.Wait;
            _scUntil = 0f;
            _faceTried.Clear();
            _faceLast = -1;
            TwBreath(1f);
            TwSay("a man again in the street, at " + f.ToString("0"));
            if (_tw.onManOut == null) return;
            try { _tw.onManOut(f); } catch (Exception ex) { Debug.LogException(ex); }
        }

        /// <summary>The street's wolf, as StreetCatAt does the cat: made at `at` turned to `yaw`;
        /// with grow it comes out of him in a form change, else it is out at once. False when no
        /// wolf could be made (the set is let go).</summary>
        public static bool StreetWolfAt(TowerSet set, Vector3 at, float yaw, bool grow)
        {
            var r = _live;
            if (r == null || set == null || r._root == null || r._rig == null || !r._rig.RigBuilt) return false;
            r.TakeBase(set);
            if (_giantRoot == null)
            {
                GameObject holder = new GameObject("~Rival's giant");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _giantRoot = holder.transform;
                SwingReplay.Keep(_giantRoot);
            }
            float scale = Mathf.Clamp(SwingApexGiant.WolfScale, 1f, 12f);
            SwingBeast wolf;
            try { wolf = SwingBeast.Make(SwingBeast.Kind.Wolf, _giantRoot, at, yaw, 9320, scale); }
            catch (Exception e) { Debug.LogException(e); wolf = null; }
            if (wolf == null) { TowerLet(); return false; }
            r._wolf = wolf;
            r._wolfLife0 = 0f;
            // chosen: as the giant's wolf body, 1.6 m long at scale 1
            r._giantLen = 1.6f * scale;
            r._form = "WOLF";
            r._counterTo = null;
            r._giantFeet = at;
            r._formHurt = r.health;
            r._giantSince = Time.time;
            r._pounceAt = Time.time + 1.2f;
            r._outOfReach = 0f;
            r._giantDead = false;
            r._gT = 0f;
            r._sc = Sc.Wait;
            if (grow)
            {
                wolf.Show(false);
                r.FormChangeOff();
                r._fc = SwingFormChange.Begin(null, "WOLF", at + Vector3.up * 1.15f, false);
                r._fc.To = wolf.Body != null ? wolf.Body.Renderer : null;
                r._formBreathed = false;
                r.pos = at * U;
                r.BetweenAt(at, Vector3.zero, true);
                r._betweenTillDown = false;
                r._giant = Giant.Grow;
                r._act = Act.Giant;
                r._actT = 0f;
            }
            else
            {
                wolf.Show(true);
                r._giant = Giant.Out;
                r._between = false;
            }
            TwSay("taken in the street as his wolf, " + (grow ? "grown" : "out") + " at " + at.ToString("0"));
            return true;
        }

        /// <summary>In a replay of the street's form film: the form out in the street shrinks back
        /// into the man.</summary>
        public static void ReplayStreetShrink()
        {
            var r = _live;
            if (r == null || r._tw == null || !r._tw.street || r._giant != Giant.Out) return;
            TwSay("the replay: the " + (r._form ?? "form").ToLowerInvariant() + " shrinks back to the man");
            r.StartShrink();
        }
    }
}
