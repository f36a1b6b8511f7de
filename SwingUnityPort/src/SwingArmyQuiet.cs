// Puts the city down while the army runs, and brings it back up.
//
//   The lane traffic, parked cars, Broadway cars, street crime, store
//   responders, pigeons, pigeon cards, seagulls and subway train are
//   switched off through their own `enabled`. The bystanders' count
//   dial goes to 0 and back. The police go off through
//   SetPoliceEnabled. The boats go off through SwingBoats.On and the
//   rival through rivalEnabled. The wanted stars are forgotten at once
//   and again four times a second. The far street lamps are hidden
//   through HideFar / RestoreFar. The lamps and bodies of the small
//   cars across the water are put out as the ARMY tab asks.
//   Nothing is destroyed. A switch that was already off is not ours
//   to put back.
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    public sealed class SwingArmyQuiet : MonoBehaviour {
        /// <summary>
        /// The one instance the static calls reach. OnEnable and Ensure set it, OnDestroy clears it
        /// if it is still this one, and Fresh clears it at subsystem registration.
        /// </summary>
        private static SwingArmyQuiet _it;

        // --- flags ---

        [SerializeField] private bool _off;
        /// <summary>
        /// These two flags record whether the lamps or bodies pass has been taken. Update compares
        /// them with the ARMY tab's options four times a second and calls CarLamps or CarBodies
        /// only when they differ.
        /// </summary>
        [SerializeField] private bool _carLampsOut;
        [SerializeField] private bool _carsHidden;

        // the serialised turns (a switch that was already off is not
        // ours to put back)
        [SerializeField] private bool _policeSet;
        /// <summary>
        /// Each "Set" flag is true only when this switch turned that system off itself. SwitchOn
        /// restores only those systems and then clears every flag.
        /// </summary>
        [SerializeField] private bool _peopleSet;
        [SerializeField] private bool _boatsSet;
        [SerializeField] private bool _rivalSet;
        /// <summary>
        /// The bystanders' count before it went to 0. SwitchOn reads it only while _peopleSet is
        /// true.
        /// </summary>
        [SerializeField] private int _peopleWas;

        // the gathered owners
        [SerializeField] private SwingOpponentDirector _dir;
        /// <summary>
        /// These owners are serialised so the restore can still reach them after a reload. The
        /// fields below are not, so they are null until Gather runs again.
        /// </summary>
        [SerializeField] private SwingBystanders _people;
        [SerializeField] private SwingRival _rival;

        // --- non-serialised bookkeeping ---

        private bool _gathered;
        /// <summary>
        /// Found by Gather. Any of them may be null, and each step below handles null on its own.
        /// </summary>
        private SwingTraffic _traffic;
        private SwingParkedCars _parked;
        private SwingBroadwayCars _bway;
        private SwingCrime _crime;
        private SwingStoreResponders _resp;
        private SwingPigeons _pigeons;
        private SwingPigeonCards _cards;
        private SwingSeagulls _gulls;
        private SwingSubwayTrain _subway;
        private SwingStreetLamps _lamps;

        private float _forgetAt;       // ~4 Hz wanted-star clears
        /// <summary>
        /// Frame-timing sample for Mark: summed unscaled seconds, the frame count and the longest
        /// frame. All three reset every five seconds and whenever the wave is below 1.
        /// </summary>
        private float _markT, _markWorst;
        private int _markN;

        // the scale between the traffic's coordinates and the world's
        private const float U = 6.76f;

        /// <summary>
        /// False when there is no instance, so callers may ask before anything has booted.
        /// </summary>
        public static bool IsOff => _it != null && _it._off;

        // Put the city down.
        public static void Off() {
            // Ensure creates the component if none exists yet, so Off also works before the
            // after-scene-load boot.
            try {
                var it = Ensure();
                if (it != null) it.SwitchOff();
            } catch (System.Exception e) { Debug.LogError("[SWING] army · city off threw: " + e); }
        }

        // Bring the city back up.
        public static void On() {
            try {
                // The view and yard lamp flags, the inside and the bridge are reset even when the
                // city is not off, so On always leaves the dam side open.
                SwingDam.EscapeView = false;
                SwingDam.ForceYardLamps = false;
                // Read before the switch, so the log line reports only what actually changed.
                bool yard = SwingDam.InsideIsOff;
                bool wall = SwingDam.BridgeIsShut;
                SwingDam.InsideOff(false);
                SwingDam.BridgeShut(false, 12f);
                if (yard || wall) Log("city on · " + (yard ? "the inside is on again (its renderers, lights and buttons, as they were)" : "the inside was on") + ", " + (wall ? "the wall across the bridge is gone" : "the bridge was open"));
                // The restore runs only if this switch put the city down. The reason string feeds
                // the log and nothing else: "count 0" when the army is active, at wave 1 or later
                // and with none left, otherwise "strike".
                if (_it != null && _it._off)
                    _it.SwitchOn(SwingArmy.Active && SwingArmy.Wave >= 1 && SwingArmy.Left == 0
                        ? "count 0" : "strike");
            } catch (System.Exception e) { Debug.LogError("[SWING] army · city on threw: " + e); }
        }

        /// <summary>
        /// Clears the static at subsystem registration, so a play session started without a domain
        /// reload does not reach a destroyed instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() => _it = null;

        /// <summary>
        /// Makes sure the component exists after the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() => Ensure();

        /// <summary>
        /// Reuses the cached instance, then any instance in the scene, and creates one only when
        /// neither exists.
        /// </summary>
        private static SwingArmyQuiet Ensure() {
            if (_it != null) return _it;
            _it = Object.FindFirstObjectByType<SwingArmyQuiet>();
            if (_it != null) return _it;
            // The object is hidden in the inspector and kept across scene loads, so the off state
            // and its restore lists outlive a scene change.
            var go = new GameObject("~SwingArmyQuiet") { hideFlags = HideFlags.HideInInspector };
            Object.DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingArmyQuiet>();
            return _it;
        }

        private static void Log(string s) => Debug.Log("[SWING] army · " + s);

        /// <summary>
        /// Claims the static slot. If the serialised _off is still set here (a reload happened with
        /// the city down), the serialised lists are replayed to bring it back.
        /// </summary>
        private void OnEnable() {
            _it = this;
            // a reload with the city still off brings it back on
            if (_off) {
                try { SwitchOn("reload"); }
                catch (System.Exception e) { Debug.LogError("[SWING] army · city on (reload) threw: " + e); }
            }
        }

        // Play stopping with the city down: bring it back up.
        private void OnApplicationQuit() {
            // On stopping play with the city down, the restore runs so the changed components and
            // renderers are put back. Any throw here is swallowed.
            if (_off) {
                try { SwitchOn("play stopped"); }
                catch (System.Exception) { }
            }
        }

        private void OnDestroy() {
            // Only the instance that owns the slot clears it, so a second copy being destroyed
            // does not orphan the first.
            if (_it == this) _it = null;
        }

        // --- gather ---

        private void Gather() {
            // The flag is set before the lookups. Update re-gathers only after the army has gone
            // inactive and then active again.
            _gathered = true;
            // A published Instance is used when there is one, and the first object of that type in
            // the scene otherwise.
            _traffic = SwingTraffic.Instance != null ? SwingTraffic.Instance : Object.FindFirstObjectByType<SwingTraffic>();
            _parked = Object.FindFirstObjectByType<SwingParkedCars>();
            _bway = Object.FindFirstObjectByType<SwingBroadwayCars>();
            _people = SwingBystanders.Instance != null ? SwingBystanders.Instance : Object.FindFirstObjectByType<SwingBystanders>();
            _crime = Object.FindFirstObjectByType<SwingCrime>();
            _resp = Object.FindFirstObjectByType<SwingStoreResponders>();
            _dir = Object.FindFirstObjectByType<SwingOpponentDirector>();
            _pigeons = Object.FindFirstObjectByType<SwingPigeons>();
            _cards = Object.FindFirstObjectByType<SwingPigeonCards>();
            _gulls = Object.FindFirstObjectByType<SwingSeagulls>();
            _subway = Object.FindFirstObjectByType<SwingSubwayTrain>();
            _rival = Object.FindFirstObjectByType<SwingRival>();
            _lamps = SwingStreetLamps.Instance != null ? SwingStreetLamps.Instance : Object.FindFirstObjectByType<SwingStreetLamps>();
            // Hands the traffic root, the director root and the city root to the options.
            SwingArmyOptions.Owners(_traffic != null ? _traffic.transform : null, _dir != null ? _dir.transform : null, SwingDam.CityRoot);
        }

        // One switch-off step of the list: a throw is logged and the
        // rest go on.
        private delegate void Step();

        /// <summary>
        /// Wraps one step. A throw is logged with the step's name, and the systems that step
        /// touches are left as they are.
        /// </summary>
        private static void Try(string thing, Step step) {
            try { step(); } catch (System.Exception e) { Debug.LogError("[SWING] army · city off · " + thing + " threw (left as it is): " + e); }
        }

        // --- the off ---

        private void SwitchOff() {
            // These two are set before the guard, so calling Off again while off still asserts
            // them.
            SwingDam.EscapeView = true;
            SwingDam.ForceYardLamps = true;

            // A second Off while off changes nothing else, and the restore lists keep what the
            // first Off recorded.
            if (_off) return;
            _off = true;
            if (!_gathered) Gather();

            // The lists and flags start empty, so this pass records only what it switches itself.
            // SwitchOn is what empties them after a restore.
            _disabled.Clear();
            _disabledName.Clear();
            _hidden.Clear();
            _carLamps.Clear();
            _carRends.Clear();
            _carLampsOut = false;
            _carsHidden = false;
            _policeSet = _peopleSet = _boatsSet = _rivalSet = false;

            // Each step runs inside its own Try, in this order, so one failing system does not
            // keep the rest on.
            Try("lane traffic", () => {
                // while he is driving, the traffic stays on
                if (SwingDriver.Active) { Say("lane traffic", "left on (he is driving)"); return; }
                // Disable records the component only if it was enabled here.
                Disable("lane traffic", _traffic, "its cars stand where they are, across the water");
            });
            Try("parked cars", () => { Disable("parked cars", _parked, "nothing recycled"); });
            Try("Broadway cars", () => { Disable("Broadway cars", _bway, "they stand where they are"); });
            Try("bystanders", () => {
                if (_people == null) { Say("bystanders", "not found"); return; }
                // A count already at 0 is neither changed nor recorded, so SwitchOn leaves it at
                // 0.
                if (_people.activeCount <= 0) { Say("bystanders", "none already (not ours to put back)"); return; }
                _peopleWas = _people.activeCount;
                _peopleSet = true;
                // The count goes to 0 through SetCount. SwitchOn writes activeCount back directly,
                // and only if it is still 0.
                SwingBystanders.SetCount(0);
                Say("bystanders", "its count dial " + _peopleWas + " → 0, not saved");
            });
            Try("street crime", () => {
                // a crime already in progress plays out
                if (SwingCrime.Active) { Say("street crime", "left on (one is in progress: it plays out)"); return; }
                Disable("street crime", _crime, "none can start");
            });
            Try("responders", () => {
                // The responders stay on if either responders are live or a store fire is running.
                // They are then not recorded and are not touched on the way back.
                if (SwingResponders.Live > 0 || SwingStoreFire.Running)
                { Say("responders", "left on (a response is out: it finishes its call)"); return; }
                Disable("responders", _resp, "no watch on the fires, no engine or cruiser sent");
            });
            Try("police", () => {
                if (_dir == null) { Say("police", "not found (no director)"); return; }
                // A director whose police are already off is left alone and not recorded.
                if (!_dir.policeEnabled) { Say("police", "off already in his settings (not ours to put back)"); return; }
                _policeSet = true;
                _dir.SetPoliceEnabled(false);
                Say("police", "the director's police dial off (SetPoliceEnabled)");
                // The cop cars get no switch of their own. The log notes they follow the police
                // dial.
                Say("cop cars", "stood down by the police dial (their own rule: left running)");
            });
            Try("wanted stars", () => {
                SwingWanted.Forget();
                // The next forget is due a quarter second later on the unscaled clock. Update
                // keeps that cadence for as long as the city is off.
                _forgetAt = Time.unscaledTime + 0.25f;
                Say("wanted stars", "forgotten, and again four times a second");
            });
            Try("boats", () => {
                // The off-already check comes before the aboard check, so boats that were already
                // off are never recorded. Boats left on because he is aboard are not recorded
                // either.
                if (!SwingBoats.On) { Say("boats", "off already in his settings (not ours to put back)"); return; }
                // not while he is aboard one
                if (SwingBoats.Aboard || SwingBoats.AtHelm)
                { Say("boats", "left on (he is aboard one)"); return; }
                _boatsSet = true;
                SwingBoats.On = false;
                Say("boats", "its own switch (SwingBoats.On)");
            });
            // the birds: their component off and their renderers forced
            // out of the frame
            Try("pigeons", () => { Birds("pigeons", _pigeons); });
            Try("pigeon cards", () => { Birds("pigeon cards", _cards); });
            Try("gulls", () => {
                // The seagull sea loop is set to 0 here along with the gulls themselves.
                Birds("gulls", _gulls);
                SwingSfx.SeaLoop("seagulls", 0f);
            });
            Try("subway", () => {
                if (SwingSubwayTrain.Riding) { Say("subway", "left on (he is on a train)"); return; }
                Disable("subway", _subway, "its trains stand in their stations");
            });
            Try("the rival", () => {
                if (_rival == null) { Say("the rival", "not found"); return; }
                if (!_rival.rivalEnabled) { Say("the rival", "held already (the way out's, or his settings)"); return; }
                _rivalSet = true;
                _rival.rivalEnabled = false;
                Say("the rival", "its own switch (rivalEnabled)");
            });
            // The lamps step is passed as a method group. FarLamps logs its own result.
            Try("far street lamps", FarLamps);
            // The lamps and bodies start from the options' current values. Update then follows any
            // change made on the ARMY tab.
            Try("the city's cars' lamps", () => { CarLamps(SwingArmyOptions.CarLampsOutNow, "its default"); });
            Try("the city's cars", () => { CarBodies(SwingArmyOptions.CarsHiddenNow, "its default"); });
            Try("the HUD", () => { Say("the HUD", "left as it is (the radar, the compass and the goals have no switch; the stars are forgotten)"); });
            Try("the view", () => { Log("cap · view: " + SwingDam.EscapeViewLine); });

            // The frame sample starts fresh, so Mark's first report covers only frames from after
            // the switch-off.
            _markT = 0f;
            _markN = 0;
            _markWorst = 0f;
        }

        private static void Say(string thing, string how) => Log("city off · " + thing + ": " + how);

        /// <summary>
        /// The shared path for components that only need `enabled` turned off. A missing component
        /// or one already off is only logged.
        /// </summary>
        private void Disable(string thing, Behaviour b, string what) {
            if (b == null) { Say(thing, "not found"); return; }
            // Components already off are not recorded, so SwitchOn will not turn on what someone
            // else left off.
            if (!b.enabled) { Say(thing, "off already (not ours to put back)"); return; }
            b.enabled = false;
            _disabled.Add(b);
            _disabledName.Add(thing);
            Say(thing, "its component switched off (" + what + ")");
        }

        // pigeons/gulls: the script switched off and every renderer
        // under it forced out of the frame
        private void Birds(string thing, Behaviour b) {
            // Works like Disable, and also holds every renderer under the component out of the
            // frame.
            if (b == null) { Say(thing, "not found"); return; }
            if (!b.enabled) { Say(thing, "off already (not ours to put back)"); return; }
            b.enabled = false;
            _disabled.Add(b);
            _disabledName.Add(thing);
            // Inactive children are included (true), so renderers under disabled objects are also
            // held out when those objects come back.
            var rs = b.GetComponentsInChildren<Renderer>(true);
            var n = 0;
            for (var i = 0; i < rs.Length; i++) {
                var r = rs[i];
                // Renderers that are already forced off are skipped, so the restore will not draw
                // a renderer that something else is holding out.
                if (r == null || r.forceRenderingOff) continue;
                r.forceRenderingOff = true;
                _hidden.Add(r);
                n++;
            }
            Say(thing, "its component switched off, " + n + " renderers out of the frame");
        }

        // The mesh renderers that HideFar switches off are recorded and
        // forced out of the frame instead; then RestoreFar puts the
        // lamps' own state back.
        private void FarLamps() {
            // Reuses the lamps' own far-hiding: HideFar shows which renderers count as far, and
            // RestoreFar undoes it.
            if (_lamps == null) { Say("far street lamps", "not found"); return; }
            var rs = _lamps.GetComponentsInChildren<MeshRenderer>(true);
            // A snapshot of which renderers were enabled before HideFar runs. It is index-aligned
            // with rs.
            var before = new bool[rs.Length];
            for (var i = 0; i < rs.Length; i++) before[i] = rs[i] != null && rs[i].enabled;
            // The value HideFar returns is handed back unchanged to RestoreFar.
            var was = SwingStreetLamps.HideFar();
            var n = 0;
            for (var i = 0; i < rs.Length; i++) {
                var r = rs[i];
                // Only renderers that were on before and that HideFar turned off are taken. For
                // example, 40 renderers with 12 on, of which HideFar turns off 9, gives n = 9.
                if (r == null || !before[i] || r.enabled || r.forceRenderingOff) continue;
                r.forceRenderingOff = true;
                _hidden.Add(r);
                n++;
            }
            // The lamps get their own enabled state back, while the nine from the example stay
            // held out of the frame by forceRenderingOff until SwitchOn clears it.
            SwingStreetLamps.RestoreFar(was);
            Say("far street lamps", n > 0 ? n + " far stand-ins out of the frame (the flares, the far pools)" : "none lit (nothing to hide)");
        }

        // Is this a car across the water: not a truck, not the one he is
        // driving, and neither on the island nor on the bridge.
        private static bool CarAcross(SwingTraffic.Car c) {
            // Null cars, cars without a root and cars carrying a truck are never counted as across
            // the water.
            if (c == null || c.root == null || c.truck != null) return false;
            if (SwingDriver.Active && SwingDriver.Instance != null
                && SwingDriver.Instance.Car == c) return false;
            // Traffic coordinates are scaled by U before the island and bridge checks. For
            // example, a root at (10, 0, -3) becomes (67.6, 0, -20.28).
            var p = c.root.position * U;
            return !SwingDam.IsIsland(p.x, p.z) && !SwingDam.OnBridge(p.x, p.z);
        }

        // Put the lamps of the cars across the water out, or light them
        // again: a lamp is a childless object holding a Light and one
        // other component, and it is switched off as a whole object.
        private void CarLamps(bool put, string why) {
            // The put-back branch relights only the objects recorded in _carLamps and is a no-op
            // when no pass is in effect.
            if (!put) {
                if (!_carLampsOut) return;
                var back = 0;
                for (var i = 0; i < _carLamps.Count; i++) {
                    if (_carLamps[i] == null) continue;
                    _carLamps[i].SetActive(true);
                    back++;
                }
                _carLamps.Clear();
                _carLampsOut = false;
                Say("the city's cars' lamps", back + " lit again (" + why + ")");
                return;
            }
            if (_carLampsOut) return;
            // The flag is set before the traffic and driver checks. A pass skipped for either
            // reason is not retried until the option changes.
            _carLampsOut = true;
            if (_traffic == null) { Say("the city's cars' lamps", "not found (no traffic)"); return; }
            if (SwingDriver.Active) { Say("the city's cars' lamps", "left lit (he is driving)"); return; }
            var cars = _traffic.Cars;
            var n = 0;
            var cx = 0;
            var left = 0;
            for (var i = 0; i < cars.Count; i++) {
                var c = cars[i];
                if (c == null || c.root == null) continue;
                // Cars on the island or the bridge only add to the left count in the log.
                if (!CarAcross(c)) { left++; continue; }
                cx++;
                // Fills the shared buffer with every Light under the car, including inactive ones.
                // The list overload clears the buffer first.
                c.root.GetComponentsInChildren(true, _lightBuf);
                for (var j = 0; j < _lightBuf.Count; j++) {
                    var l = _lightBuf[j];
                    if (l == null) continue;
                    var go = l.gameObject;
                    // The component count includes the Transform, so a count of 2 takes only
                    // childless, active objects that hold the Light and nothing else.
                    if (!go.activeSelf || go.transform.childCount != 0 || go.GetComponentCount() != 2) continue;
                    // The whole object is deactivated and the Light's own `enabled` is left
                    // untouched, so whatever drives that flag does not light it again.
                    go.SetActive(false);
                    _carLamps.Add(go);
                    n++;
                }
            }
            // Emptied so the static buffer does not keep references to car lights between calls.
            _lightBuf.Clear();
            Say("the city's cars' lamps", n + " put out on " + cx + " cars across the water (" + why + "; each lamp's own object: the fleet's clock keeps its `enabled`)" + (left > 0 ? ", " + left + " cars on the island or the bridge left lit" : ""));
        }

        // Force the bodies of the cars across the water out of the frame,
        // or put them back: only renderers that are enabled, drawn and
        // active are taken, and only those are put back.
        private void CarBodies(bool hide, string why) {
            // The put-back branch clears forceRenderingOff only on the renderers this pass
            // recorded.
            if (!hide) {
                if (!_carsHidden) return;
                var back = 0;
                for (var i = 0; i < _carRends.Count; i++) {
                    if (_carRends[i] == null) continue;
                    _carRends[i].forceRenderingOff = false;
                    back++;
                }
                _carRends.Clear();
                _carsHidden = false;
                Say("the city's cars", back + " renderers back in the frame (" + why + ")");
                return;
            }
            // The flag is set before the checks, as in CarLamps, so Update stops asking until the
            // tab's option changes.
            if (_carsHidden) return;
            _carsHidden = true;
            SwingFarCars.Whole();
            if (_traffic == null) { Say("the city's cars", "not found (no traffic)"); return; }
            if (SwingDriver.Active) { Say("the city's cars", "left drawn (he is driving)"); return; }
            var cars = _traffic.Cars;
            var n = 0;
            var cx = 0;
            var left = 0;
            for (var i = 0; i < cars.Count; i++) {
                var c = cars[i];
                if (c == null || c.root == null) continue;
                if (!CarAcross(c)) { left++; continue; }
                cx++;
                c.root.GetComponentsInChildren(true, _rendBuf);
                for (var j = 0; j < _rendBuf.Count; j++) {
                    var r = _rendBuf[j];
                    // Renderers that are disabled, already forced off or under an inactive object
                    // are not taken, so the restore never draws one that was hidden another way.
                    if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
                    r.forceRenderingOff = true;
                    _carRends.Add(r);
                    n++;
                }
            }
            _rendBuf.Clear();
            Say("the city's cars", n + " renderers of " + cx + " cars across the water out of the frame (" + why + ")" + (left > 0 ? ", " + left + " cars on the island or the bridge left drawn" : ""));
        }

        // --- the on (the switch's own restore, or a reload's) ---

        private void SwitchOn(string why) {
            // Cleared first, so Update stops asserting the off state even if a later step throws.
            _off = false;
            try {
                SwingDam.EscapeView = false;
                SwingDam.ForceYardLamps = false;
            } catch (System.Exception ex) { Debug.LogException(ex); }
            // Each restore group has its own try, so one failure does not stop the others.
            try {
                SwingDam.InsideOff(false);
                SwingDam.BridgeShut(false, 12f);
            } catch (System.Exception ex) { Debug.LogException(ex); }
            // the switched-off components, back on
            for (var i = 0; i < _disabled.Count; i++) {
                // The name list runs parallel to _disabled. The guard keeps a shorter list from
                // throwing and falls back to a generic name.
                var thing = i < _disabledName.Count ? _disabledName[i] : "a system";
                try {
                    var b = _disabled[i];
                    // A component destroyed while the city was off is only logged.
                    if (b != null) { b.enabled = true; Log("city on · " + thing); }
                    else Log("city on · " + thing + ": gone meanwhile");
                } catch (System.Exception e) { Debug.LogError("[SWING] army · city on · " + thing + " threw: " + e); }
            }
            _disabled.Clear();
            _disabledName.Clear();

            // the forced-off renderers, back
            try {
                var back = 0;
                for (var i = 0; i < _hidden.Count; i++) {
                    if (_hidden[i] == null) continue;
                    _hidden[i].forceRenderingOff = false;
                    back++;
                }
                // The birds' renderers and the far lamp renderers share one list, so one count
                // covers both.
                if (_hidden.Count > 0) Log("city on · the birds and the far street lamps: " + back + " renderers back in the frame");
                _hidden.Clear();
            } catch (System.Exception e) { Debug.LogError("[SWING] army · city on · renderers threw: " + e); }

            // the lamps the page put out, back lit; the bodies the page
            // took, back in the frame
            try {
                // The same restore as the put-back branches of CarLamps and CarBodies, done here
                // together whatever the tab says.
                var back = 0;
                for (var i = 0; i < _carLamps.Count; i++) {
                    if (_carLamps[i] == null) continue;
                    _carLamps[i].SetActive(true);
                    back++;
                }
                var bodies = 0;
                for (var i = 0; i < _carRends.Count; i++) {
                    if (_carRends[i] == null) continue;
                    _carRends[i].forceRenderingOff = false;
                    bodies++;
                }
                if (_carLamps.Count > 0 || _carRends.Count > 0)
                    Log("city on · the city's cars: " + back + " lamps lit again, " + bodies + " renderers back in the frame");
                _carLamps.Clear();
                _carRends.Clear();
                _carLampsOut = false;
                _carsHidden = false;
            } catch (System.Exception e) { Debug.LogError("[SWING] army · city on · the city's cars threw: " + e); }

            // the bystanders' count dial, back to what it was
            try {
                if (_peopleSet) {
                    if (_people != null) {
                        // The earlier count is written back only if the dial is still 0, so a
                        // value someone set meanwhile stands. For example, a dial of 40 that went
                        // to 0 and was then set to 15 stays at 15.
                        if (_people.activeCount == 0) _people.activeCount = _peopleWas;
                        Log("city on · bystanders: its count dial back to " + _people.activeCount);
                    } else Log("city on · bystanders: gone meanwhile");
                }
            } catch (System.Exception e) { Debug.LogError("[SWING] army · city on · bystanders threw: " + e); }
            try {
                if (_policeSet) {
                    // SetPoliceEnabled(true) runs only if this switch turned the police off.
                    if (_dir != null) { _dir.SetPoliceEnabled(true); Log("city on · police (and the cop cars with them)"); }
                    else Log("city on · police: the director is gone");
                }
            } catch (System.Exception e) { Debug.LogError("[SWING] army · city on · police threw: " + e); }
            try {
                // The stars are cleared unconditionally on the way back, whether or not any step
                // was recorded.
                SwingWanted.Forget();
                Log("city on · wanted stars (clean: nothing he did in the yard is held against him)");
            } catch (System.Exception e) { Debug.LogError("[SWING] army · city on · wanted stars threw: " + e); }
            try {
                if (_boatsSet) { SwingBoats.On = true; Log("city on · boats"); }
            } catch (System.Exception e) { Debug.LogError("[SWING] army · city on · boats threw: " + e); }
            try {
                if (_rivalSet) {
                    if (_rival != null) { _rival.rivalEnabled = true; Log("city on · the rival"); }
                    else Log("city on · the rival: gone meanwhile");
                }
            } catch (System.Exception e) { Debug.LogError("[SWING] army · city on · the rival threw: " + e); }

            // The flags are cleared last, after every restore has read them.
            _policeSet = _peopleSet = _boatsSet = _rivalSet = false;
            Log("city on · all back (" + why + "); the view eases out over 2 s");
        }

        // --- update ---

        private void Update() {
            try {
                // With the army inactive, the owners are marked for a fresh Gather on the next
                // activation. The update carries on only if the city is still off, to keep holding
                // it down.
                if (!SwingArmy.Active) {
                    _gathered = false;
                    if (!_off) return;
                } else if (!_gathered) {
                    Gather();
                }
                if (!_off) return;
                // Four times a second, on the unscaled clock so a paused time scale does not stop
                // it, this re-forgets the stars, re-asserts the view and yard lamps, and follows
                // the tab.
                if (Time.unscaledTime >= _forgetAt) {
                    _forgetAt = Time.unscaledTime + 0.25f;
                    SwingWanted.Forget();
                    SwingDam.EscapeView = true;
                    SwingDam.ForceYardLamps = true;
                    // follow the ARMY tab's lamp and body options
                    if (SwingArmyOptions.CarLampsOutNow != _carLampsOut)
                        CarLamps(SwingArmyOptions.CarLampsOutNow, "the ARMY tab");
                    // The bodies pass follows the tab's option the same way the lamps pass does.
                    if (SwingArmyOptions.CarsHiddenNow != _carsHidden)
                        CarBodies(SwingArmyOptions.CarsHiddenNow, "the ARMY tab");
                }
                // Called every frame while off, so the frame-time sample sees each frame.
                Mark();
            } catch (System.Exception e) { Debug.LogException(e); }
        }

        private void Mark() {
            // Before wave 1 the sample is held at zero, so the first report starts with the first
            // wave.
            if (SwingArmy.Wave < 1) { _markT = 0f; _markN = 0; _markWorst = 0f; return; }
            var dt = Time.unscaledDeltaTime;
            // A zero or negative frame time is skipped, so avg and worst never divide by zero.
            if (dt <= 0f) return;
            _markT += dt;
            _markN++;
            if (dt > _markWorst) _markWorst = dt;
            // Reports once at least five seconds have summed. For example, 300 frames over 5.0 s
            // gives avg 60.0, and a longest frame of 0.05 s gives worst 20.0.
            if (_markT < 5f) return;
            var avg = _markN / _markT;
            var worst = 1f / _markWorst;
            _markT = 0f;
            _markN = 0;
            _markWorst = 0f;
            var on = 0;
            var wr = 0;
            var trucks = SwingArmy.Trucks;
            // Null entries are skipped, and the rest are split into wrecked and running for the
            // log.
            for (var i = 0; i < trucks.Count; i++) {
                if (trucks[i] == null) continue;
                if (trucks[i].wrecked) wr++;
                else on++;
            }
            // A helicopter counts when it is not down and its plan is not Parked.
            var ch = 0;
            var rigs = SwingStoryDamChopper.All;
            for (var i = 0; i < rigs.Count; i++)
                if (rigs[i] != null && !rigs[i].Down && rigs[i].plan != SwingStoryDamChopper.Plan.Parked)
                    ch++;
            // the light census, refreshed when older than two seconds
            if (!SwingArmyOptions.ViewFresh(2f))
                SwingArmyOptions.View(null, Object.FindObjectsByType<Light>(FindObjectsSortMode.None));
            var ln = SwingArmyOptions.LightsIn;
            var lsh = SwingArmyOptions.LightsShadowed;
            var sc = SwingArmyOptions.LightsScene;
            // Besides the frame rates and truck and helicopter counts, the line carries the army's
            // up, cap, left and figure counts and the light census.
            Log("fps · avg " + avg.ToString("0.0") + " · worst " + worst.ToString("0.0") + " · up " + SwingArmy.Up + " of " + SwingArmy.UpCap + " · left " + SwingArmy.Left + " · figures " + SwingArmy.Figures + " · trucks " + on + (wr > 0 ? " (+" + wr + " wrecked)" : "") + " · helicopters " + ch + " · lights in view " + ln + " (" + lsh + " shadowed)" + SwingArmyOptions.LightOwnersLine() + " · in the scene " + sc + SwingArmyOptions.MarkTail());
        }

        // --- the lists (the switched-off components and their names,
        //     the renderers held out of the frame, the car lamp objects
        //     put out and the car body renderers hidden) ---

        [SerializeField] private System.Collections.Generic.List<Behaviour> _disabled = new(12);
        /// <summary>
        /// Index-matched with _disabled; each Add in Disable and Birds appends to both lists
        /// together.
        /// </summary>
        [SerializeField] private System.Collections.Generic.List<string> _disabledName = new(12);
        /// <summary>
        /// Renderers held out by Birds and FarLamps. SwitchOn clears forceRenderingOff on every one
        /// of them.
        /// </summary>
        [SerializeField] private System.Collections.Generic.List<Renderer> _hidden = new(512);
        /// <summary>
        /// Car lamp objects deactivated and car body renderers held out. They are restored by the
        /// put-back branches or by SwitchOn.
        /// </summary>
        [SerializeField] private System.Collections.Generic.List<GameObject> _carLamps = new(256);
        [SerializeField] private System.Collections.Generic.List<Renderer> _carRends = new(1024);

        /// <summary>
        /// Static scratch buffers shared by CarLamps and CarBodies. They are emptied after each
        /// pass.
        /// </summary>
        private static readonly List<Light> _lightBuf = new(8);
        private static readonly List<Renderer> _rendBuf = new(512);
    }
}
