/*
 * Prepares character looks ahead of use by dressing one hidden dummy actor per distinct look, a
 * little at a time over frames. Callers register looks with Want, which dedups them by their JSON
 * form and adds the owning dresser to a static list. A persistent Runner calls StepAll every
 * frame. StepAll builds at most one new dummy per frame and advances the stepwise dressing of all
 * dummies within one time budget shared by every dresser. Make creates an actor for a look,
 * dressing it synchronously if it is not ready yet, and adds rank items to that actor alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Swing.UnityPort
{
    public sealed class SwingCastDresser
    {
        /// <summary>
        /// Per-frame time budget in milliseconds, shared by all registered dressers together rather
        /// than given to each one.
        /// </summary>
        private const double DressMs = 2.5;
        /// <summary>
        /// StepAll builds a new dummy only while fewer than this many dummies still have dressing
        /// in progress.
        /// </summary>
        private const int AtOnce = 4;

        /// <summary>
        /// Dummies are parked at this offset, spaced 3 units apart by look index on x and by
        /// dresser index on z.
        /// </summary>
        private static readonly Vector3 Below = new Vector3(0f, -600f, 0f);
        /// <summary>
        /// Holds dressers with looks: a dresser joins on its first Want and leaves on Clear, and
        /// StepAll walks the list in rotating order.
        /// </summary>
        private static readonly List<SwingCastDresser> All = new List<SwingCastDresser>(8);
        private static readonly Stopwatch Clock = new Stopwatch();

        private readonly string _who;
        private readonly List<Look> _looks = new List<Look>(12);
        /// <summary>
        /// Unscaled time when the current reporting window began, or -1 before any look is wanted;
        /// together with _said, _worst and _atOnceN it feeds the single report that Said writes.
        /// </summary>
        private float _from = -1f;
        private bool _listed;
        private bool _said;
        private double _worst;
        private int _atOnceN;
        /// <summary>
        /// Rotating start index, so that a different dresser gets first claim on the budget each
        /// frame.
        /// </summary>
        private static int _turn;

        public SwingCastDresser(string who)
        {
            _who = who;
        }

        public int Count { get { return _looks.Count; } }

        public int Left
        {
            get
            {
                int n = 0;
                foreach (Look e in _looks) { if (!e.Ready) n++; }
                return n;
            }
        }

        /// <summary>
        /// True for an empty list.
        /// </summary>
        public bool AllReady
        {
            get
            {
                foreach (Look e in _looks) { if (!e.Ready) return false; }
                return true;
            }
        }

        public static double SpentThisFrame { get; private set; }

        /// <summary>
        /// One distinct look: key is its JSON text, look is a private parsed copy, and bare is that
        /// copy with rank items stripped (the same object when there are none). Ready holds once
        /// dressing has finished and either a dummy exists or the look fell back to whole dressing.
        /// </summary>
        public sealed class Look
        {
            internal SwingCastDresser of;
            internal string key;
            internal SwingCharacterSkinData look;
            internal SwingCharacterSkinData bare;
            internal bool rank;
            internal bool ready;
            internal bool whole;
            internal bool gone;
            internal bool toldOwn;
            internal SwingActor dummy;
            internal IEnumerator steps;

            public bool Ready { get { return !gone && ready && (whole || dummy != null); } }
            public bool Gone { get { return gone; } }
        }

        /// <summary>
        /// Returns the existing entry when an equal look was already wanted, so separate objects
        /// with the same field values share one dummy. For example, headgear 12 with medals 3 gives
        /// rank true and a bare copy with headgear 0 and medals 0.
        /// </summary>
        public Look Want(SwingCharacterSkinData look)
        {
            if (look == null) return null;
            string key = JsonUtility.ToJson(look);
            foreach (Look e in _looks)
            {
                if (e.key == key) return e;
            }
            // Parsing the key yields a new object, so later edits to the caller's object cannot
            // change this entry.
            var strip = JsonUtility.FromJson<SwingCharacterSkinData>(key);
            SwingCharacterSkinData bare = strip;
            bool rank = strip.headgear == 12 || strip.facialHair == 1 || strip.medals > 0;
            if (rank)
            {
                bare = JsonUtility.FromJson<SwingCharacterSkinData>(key);
                if (bare.headgear == 12) bare.headgear = 0;
                if (bare.facialHair == 1) bare.facialHair = 0;
                bare.medals = 0;
            }
            var e2 = new Look { of = this, key = key, look = strip, bare = bare, rank = rank };
            _looks.Add(e2);
            // A look wanted after the last report opens a new timing window.
            if (_from < 0f || _said) { _from = Time.unscaledTime; _worst = 0; _said = false; }
            if (!_listed) { _listed = true; All.Add(this); }
            Runner.Ensure();
            return e2;
        }

        /// <summary>
        /// Re-wants the look when the entry belongs to another dresser or was cleared, so entries
        /// held from before Clear stay usable. An unready look is dressed synchronously here and
        /// counted in the report. The actor is passed the dummy unless the look is marked whole.
        /// </summary>
        public SwingActor Make(Look e, string name, Vector3 feet, float yaw)
        {
            if (e == null) return null;
            if (e.of != this || e.gone) e = Want(e.look);
            if (!e.Ready)
            {
                Whole(e);
                _atOnceN++;
                Debug.Log("[SWING] cast dresser · " + _who + ": a look not dressed yet, dressed at once (under the cut)");
            }
            var rig = SwingActor.Create(name, e.bare, feet, yaw, e.whole ? null : e.dummy);
            // Rank items go on this actor only, and each one follows its body's visibility through
            // WithBody.
            if (e.rank && rig != null && rig.Rig != null) Rank(rig.Rig, e.look);
            return rig;
        }

        public SwingActor Make(SwingCharacterSkinData look, string name, Vector3 feet, float yaw)
        {
            return Make(Want(look), name, feet, yaw);
        }

        /// <summary>
        /// Dresses every unready look synchronously, so no later Make has to; it logs nothing when
        /// all looks were already ready.
        /// </summary>
        public void Finish()
        {
            var all = 0;
            foreach (Look e in _looks)
            {
                if (!e.Ready) { Whole(e); all++; }
            }
            if (all == 0) return;
            _atOnceN += all;
            Debug.Log(string.Format("[SWING] cast dresser · {0}: {1} look(s) not dressed yet, dressed at once (under the cut)", _who, all));
        }

        /// <summary>
        /// Marks entries gone, so holders see Ready turn false and Make re-wants them. It also
        /// destroys the dummies and leaves the static list, so StepAll stops visiting this dresser.
        /// </summary>
        public void Clear()
        {
            foreach (Look e in _looks)
            {
                e.gone = true;
                e.steps = null;
                if (e.dummy != null) UnityEngine.Object.Destroy(e.dummy.gameObject);
                e.dummy = null;
            }
            _looks.Clear();
            if (_listed) { _listed = false; All.Remove(this); }
            _from = -1f;
            _said = false;
            _atOnceN = 0;
        }

        /// <summary>
        /// Creates a hidden dummy under the runner host, which survives scene loads; its position
        /// comes from the look's and the dresser's list indices.
        /// </summary>
        private void Body(Look e)
        {
            int at = _looks.IndexOf(e);
            var rig = SwingActor.Create("Wardrobe · " + _who + " · " + at, null,
                Below + new Vector3(at * 3f, 0f, All.IndexOf(this) * 3f), 0f, null);
            rig.transform.SetParent(Runner.Home, true);
            rig.keepHeight = true;
            rig.Show(false);
            rig.ghost = true;
            rig.notHisRound = delegate { };
            e.dummy = rig;
        }

        /// <summary>
        /// Dresses in one go, dropping any partial stepwise work and creating the dummy if needed.
        /// If that throws, the look is marked whole. In either case it ends up ready and is not
        /// retried.
        /// </summary>
        private void Whole(Look e)
        {
            e.steps = null;
            try
            {
                if (e.dummy == null) Body(e);
                SwingCharacterSkin.Apply(e.dummy.Rig, e.bare);
                Own(e);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                e.whole = true;
                Debug.LogWarning("[SWING] cast dresser · " + _who + ": a look couldn't be dressed on its dummy: its people dressed whole");
            }
            e.ready = true;
        }

        /// <summary>
        /// Logs once per look when its dressed dummy has an accessory slot anywhere beneath it.
        /// </summary>
        private void Own(Look e)
        {
            if (e.toldOwn || e.dummy == null) return;
            if (e.dummy.GetComponentInChildren<SwingCharacterAccessorySlot>(true) == null) return;
            e.toldOwn = true;
            Debug.LogWarning(string.Format("[SWING] cast dresser · {0}: outfit {1} builds its own things onto a body: its people can't be its dummy's twins, each is dressed whole", _who, e.look.outfitPreset));
        }

        /// <summary>
        /// Adds back what Want stripped from bare: a cap for headgear 12, a moustache for facial
        /// hair 1, and medals when there are any. An unset colour falls back to the fixed default.
        /// </summary>
        private static void Rank(SwingProceduralRig rig, SwingCharacterSkinData d)
        {
            if (d.headgear == 12)
            {
                var uniform = new Color(0.30f, 0.34f, 0.24f);
                WithBody.On(SwingCharacterSkin.WearServiceCap(rig,
                    string.IsNullOrEmpty(d.clothingColor) ? uniform : SwingCharacterSkin.Parse(d.clothingColor, uniform)));
            }
            if (d.facialHair == 1)
            {
                var hair = new Color(0.36f, 0.34f, 0.32f);
                WithBody.On(SwingCharacterSkin.WearMoustache(rig,
                    string.IsNullOrEmpty(d.facialHairColor) ? hair : SwingCharacterSkin.Parse(d.facialHairColor, hair)));
            }
            if (d.medals > 0) WithBody.On(SwingCharacterSkin.WearMedals(rig));
        }

        /// <summary>
        /// Writes one report once every look is ready, then stays silent until Want reopens the
        /// window.
        /// </summary>
        private void Said()
        {
            if (_said || _looks.Count == 0 || !AllReady) return;
            _said = true;
            Debug.Log("[SWING] cast dresser · " + _who + ": " + _looks.Count + " look(s) dressed on their dummies over "
                + string.Format("{0:0.0} s", Time.unscaledTime - _from) + ", " +
                "the worst frame's dressing " + string.Format("{0:0.0} ms", _worst) + " (every cast's together)" +
                (_atOnceN > 0 ? "; " + _atOnceN + " dressed at once under a cut" : "; none at once"));
        }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, and drops static state
        /// left from an earlier play session; Ensure then makes a new host.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            All.Clear();
            _turn = 0;
            SpentThisFrame = 0;
            Runner.Forget();
        }

        /// <summary>
        /// The first pass skips whole looks and resets a ready look whose dummy is gone. It gives
        /// each look that has a dummy an enumerator and counts it as busy, and picks the first look
        /// without a dummy. Then at most one dummy is built, and the second pass advances the
        /// enumerators.
        /// </summary>
        private static void StepAll()
        {
            SpentThisFrame = 0;
            int n = All.Count;
            if (n == 0) return;
            Clock.Restart();
            int busy = 0;
            Look sizeUp = null;
            for (int m = 0; m < n; m++)
            {
                // With 3 dressers and _turn 1, the order is 1, 2, 0.
                var c = All[(m + _turn) % n];
                foreach (Look e in c._looks)
                {
                    if (e.whole) continue;
                    if (e.ready)
                    {
                        if (e.dummy != null) continue;
                        // The dummy was destroyed after the look became ready; clearing ready
                        // makes the code below build and dress it again.
                        e.ready = false;
                    }
                    if (e.dummy != null)
                    {
                        if (e.steps == null) e.steps = SwingCharacterSkin.ApplySlowly(e.dummy.Rig, e.bare);
                        busy++;
                    }
                    else if (sizeUp == null) sizeUp = e;
                }
            }
            if (sizeUp != null && busy < AtOnce)
            {
                try
                {
                    sizeUp.of.Body(sizeUp);
                    sizeUp.steps = SwingCharacterSkin.ApplySlowly(sizeUp.dummy.Rig, sizeUp.bare);
                }
                catch (Exception e2)
                {
                    Debug.LogException(e2);
                    // A failed build falls back to whole dressing and is not retried.
                    sizeUp.whole = true;
                    sizeUp.ready = true;
                }
            }
            // Both loops stop once the shared budget is spent, and unfinished enumerators keep
            // their place for the next frame.
            for (int m = 0; m < n && Clock.Elapsed.TotalMilliseconds < DressMs; m++)
            {
                SwingCastDresser c = All[(m + _turn) % n];
                for (int i = 0; i < c._looks.Count && Clock.Elapsed.TotalMilliseconds < DressMs; i++)
                {
                    Look e = c._looks[i];
                    if (e.ready || e.whole || e.steps == null || e.dummy == null) continue;
                    int s = Steps(e.steps);
                    // 0 means paused or out of time, so the enumerator is kept.
                    if (s == 0) continue;
                    e.steps = null;
                    // 1 means finished on the dummy; -1 means it threw, so Whole retries the look
                    // synchronously.
                    if (s > 0) { e.ready = true; c.Own(e); }
                    else c.Whole(e);
                }
            }
            // Masking keeps _turn non-negative and bounded; only its value modulo the dresser
            // count matters.
            _turn = (_turn + 1) & 0xFFFF;
            SpentThisFrame = Clock.Elapsed.TotalMilliseconds;
            for (int m = 0; m < All.Count; m++)
            {
                SwingCastDresser c = All[m];
                // A dresser's worst frame counts the time spent by all dressers together, and is
                // recorded only until its report is written.
                if (!c._said && SpentThisFrame > c._worst) c._worst = SpentThisFrame;
                c.Said();
            }
        }

        /// <summary>
        /// Advances an enumerator until it ends (1), yields the Waiting marker or the shared budget
        /// runs out (0), or throws (-1). If the budget is already spent, it returns 0 without
        /// taking a step.
        /// </summary>
        private static int Steps(IEnumerator steps)
        {
            try
            {
                while (Clock.Elapsed.TotalMilliseconds < DressMs)
                {
                    if (!steps.MoveNext()) return 1;
                    if (steps.Current == SwingCharacterSkin.Waiting) return 0;
                }
                return 0;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return -1;
            }
        }

        /// <summary>
        /// Sits on each rank item root, and its late execution order lets it run after other
        /// scripts have toggled renderers. On its first LateUpdate it caches its own renderers and
        /// the first renderer under its parent that lies outside itself and outside any other
        /// WithBody. From then on it copies that renderer's enabled state onto its own renderers
        /// whenever the state changes. With no such renderer, the body counts as shown.
        /// </summary>
        [DefaultExecutionOrder(30700)]
        private sealed class WithBody : MonoBehaviour
        {
            private Renderer _part;
            private Renderer[] _mine;
            private bool _found;
            /// <summary>
            /// Starts true, so nothing is touched until the body renderer is first seen disabled.
            /// </summary>
            private bool _was = true;

            public static void On(Transform root)
            {
                if (root != null) root.gameObject.AddComponent<WithBody>();
            }

            private void LateUpdate()
            {
                if (!_found)
                {
                    _found = true;
                    _mine = GetComponentsInChildren<Renderer>(true);
                    if (transform.parent != null)
                    {
                        foreach (Renderer r in transform.parent.GetComponentsInChildren<Renderer>(true))
                        {
                            if (!r || r.transform.IsChildOf(transform) || r.GetComponentInParent<WithBody>() != null) continue;
                            _part = r;
                            break;
                        }
                    }
                }
                bool now = _part == null || _part.enabled;
                if (now == _was) return;
                _was = now;
                foreach (Renderer r in _mine) { if (r) r.enabled = now; }
            }
        }

        /// <summary>
        /// Single persistent host created on demand; its early execution order runs StepAll before
        /// most scripts' Update each frame.
        /// </summary>
        [DefaultExecutionOrder(-300)]
        private sealed class Runner : MonoBehaviour
        {
            private static Runner _it;

            /// <summary>
            /// Creates the host on first access, so Body can parent dummies under it.
            /// </summary>
            public static Transform Home { get { Ensure(); return _it.transform; } }

            public static void Ensure()
            {
                if (_it != null) return;
                var host = new GameObject("~SwingCastDresser");
                DontDestroyOnLoad(host);
                _it = host.AddComponent<Runner>();
            }

            /// <summary>
            /// Drops the reference without destroying the object.
            /// </summary>
            public static void Forget() { _it = null; }

            private void Update()
            {
                try { StepAll(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
