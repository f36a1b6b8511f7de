using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {

// The spaceplane rides like the skiff. A berthed Starfighter at the station's
// bay and one more on the carrier's deck: walk to one and a rider's prompt
// appears — ride down, or ride up — and she shoots out to the other ship.
//
// Two berths, not one: the station's bay is a parked frame (SwingSpaceplaneBay)
// and the carrier's deck is the other, so a ship rests wherever the ride left her.
[DefaultExecutionOrder(990)]
public sealed class SwingSpaceplane : MonoBehaviour {

    public const string LineDown = "I'll take you down.";
    public const string LineUp = "I'll take you up.";
    const string Who = "PILOT";

    // How far past the carrier the ride up starts its climb.
    const float GoHomeFrom = 600f;

    // The pilot's feet are the boarding point: near him, his prompt shows;
    // within the wider reach, he's stood there at all.
    const float PilotNear = 3.2f;
    const float PilotMakeIn = 140f;

    static SwingSpaceplane _it;

    // The station's bay berth, kept in the bay's own frame.
    Transform _bayParent;
    Vector3 _bayLocal;
    Quaternion _bayLocalRot = Quaternion.identity;
    bool _hasBay;
    SwingSpaceplaneBay _bay;

    // The two ships, and the berth each one sits on (0 none, 1 the station's
    // bay, 2 the carrier's deck).
    readonly SwingAircraft[] _crafts = new SwingAircraft[2];
    readonly int[] _at = new int[2];

    SwingActor _pilot;
    Ride _ride;
    float _tryAt;
    float _homeAt;

    SwingPlayerMotor _motor;
    SwingInput _input;

    // The ship a scene means: the one on a berth, else either.
    public static SwingAircraft Craft {
        get {
            if (_it == null) return null;
            // Berthed ships are preferred: the station's first, then the carrier's, then any ship
            // at all.
            return _it.On(1) ?? _it.On(2) ?? _it._crafts[0] ?? _it._crafts[1];
        }
    }
    public static SwingAircraft CraftOn(int berth) { return _it != null ? _it.On(berth) : null; }
    public static SwingAircraft CraftA { get { return _it != null ? _it._crafts[0] : null; } }
    public static SwingAircraft CraftB { get { return _it != null ? _it._crafts[1] : null; } }
    public static bool BesideTheCarriers(out Vector3 feet) {
        SwingAircraft c = CraftOn(2);
        feet = Vector3.zero;
        if (c == null) return false;
        feet = c.transform.TransformPoint(new Vector3(-7.5f, -c.rig.wheelDrop, 9f));
        return true;
    }
    public static bool OnTheCarrier(out Vector3 at) {
        SwingAircraft c = CraftOn(2);
        at = c != null ? c.transform.position : Vector3.zero;
        return c != null;
    }
    // A ride is under way.
    public static bool Riding => _it != null && _it._ride != null;
    // His prompt is up this frame.
    public static bool OwnsY { get; private set; }

    public static SwingSpaceplaneBay Bay => _it != null ? _it._bay : null;

    /// <summary>
    /// Clears the statics before each play session, for when domain reload is off, so a destroyed
    /// instance isn't kept.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Fresh() { _it = null; OwnsY = false; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot() { Ensure(); }

    static SwingSpaceplane Ensure() {
        if (_it == null) _it = new GameObject("~SwingSpaceplane").AddComponent<SwingSpaceplane>();
        return _it;
    }

    // The station's bay berth: where the station keeps the spaceplane, once
    // her frame's built.
    public static void Berth(Transform parent, Vector3 deck, Quaternion facing, SwingSpaceplaneBay bay = null) {
        var s = Ensure();
        s._bayParent = parent;
        // A null parent withdraws the bay berth. The last local pose stays stored but unused.
        s._hasBay = parent != null;
        s._bay = bay;
        if (parent != null) {
            // Stored in the parent's frame so the berth follows a moving station. BerthPose turns
            // it back into world space.
            s._bayLocal = parent.InverseTransformPoint(deck);
            s._bayLocalRot = Quaternion.Inverse(parent.rotation) * facing;
        }
        Debug.Log($"[SWING] spaceplane · the station's berth at ({deck.x:0}, {deck.y:0}, {deck.z:0})");
    }

    // With the pilot driving: the ride up or down. Otherwise: put him in the
    // craft on the berth where he is.
    public static void Board(bool pilotDrives) {
        var s = Ensure();
        if (pilotDrives) {
            // The pilot's ride goes by where he is: down when up, otherwise up. Here done is null.
            if (HeIsUp()) RideDown(null); else RideUp(null);
            return;
        }
        // Seating him waits until the ships exist, and is refused while he already pilots one.
        if (s.Ready() == null || SwingAircraft.Piloting) return;
        // The station's craft where he's up, the carrier's otherwise.
        int wanted = HeIsUp() ? 1 : 2;
        SwingAircraft c = s.On(wanted);
        if (c == null) {
            c = s.Free();
            // If his side's berth is empty, a free parked ship is moved onto it first.
            if (c != null && s.BerthPose(wanted, out var parent, out var deck, out var facing)) {
                c.ParkAt(parent, deck, facing);
                s.SetAt(c, wanted);
            }
        }
        if (c != null) SwingAircraft.TakeSeat(c);
    }

    // Down from the station's bay to the carrier's deck.
    public static void RideDown(System.Action done) { Ensure().Begin(false, done); }

    // Up from the carrier's deck to the station's bay.
    public static void RideUp(System.Action done) { Ensure().Begin(true, done); }

    static bool HeIsUp() {
        var m = _it != null && _it._motor != null ? _it._motor : Object.FindFirstObjectByType<SwingPlayerMotor>();
        // Above 2400m of altitude he counts as up, even outside space.
        return SwingSpace.InSpace || SwingSpace.AtStation || (m != null && SwingSpace.Alt(m.transform.position) > 2400f);
    }

    bool BerthPose(int which, out Transform parent, out Vector3 deck, out Quaternion facing) {
        parent = null; deck = Vector3.zero; facing = Quaternion.identity;
        if (which == 1) {
            if (_hasBay && _bayParent != null) {
                parent = _bayParent;
                deck = _bayParent.TransformPoint(_bayLocal);
                facing = _bayParent.rotation * _bayLocalRot;
                return true;
            }
            return false;
        }
        if (which == 2) return SwingCarrier.SpaceplaneBerth(out parent, out deck, out facing);
        return false;
    }

    // The station's mouth to go out and in by: the bay's own, when there's a
    // bay. Otherwise the warship's hangar mouth.
    bool Mouth(out Vector3 deck, out Vector3 mouth, out Vector3 outward, out Quaternion facing) {
        if (BerthPose(1, out _, out deck, out facing)) {
            outward = facing * Vector3.forward; outward.y = 0f; outward.Normalize();
            // With no bay object, the mouth is taken as 20m straight out from the deck, flat along
            // the berth's facing.
            mouth = _bay != null ? _bay.Mouth : deck + outward * 20f;
            return true;
        }
        deck = SwingSpaceShip.Deck;
        mouth = SwingSpaceShip.HangarMouth;
        outward = mouth - deck; outward.y = 0f;
        // Mouth and deck nearly level-aligned would give a zero direction. Forward is used
        // instead.
        outward = outward.sqrMagnitude > 1f ? outward.normalized : Vector3.forward;
        facing = Quaternion.LookRotation(outward, Vector3.up);
        // Fallback to the warship's hangar counts only while space is active.
        return SwingSpace.Active;
    }

    // -- The two ships: berths and seats --

    int IndexOf(SwingAircraft a) {
        if (a == null) return -1;
        if (a == _crafts[0]) return 0;
        if (a == _crafts[1]) return 1;
        return -1;
    }
    // The ship sitting on a berth, or none.
    SwingAircraft On(int berth) {
        for (int i = 0; i < 2; i++)
            if (_crafts[i] != null && _at[i] == berth) return _crafts[i];
        return null;
    }
    void SetAt(SwingAircraft a, int berth) { int i = IndexOf(a); if (i >= 0) _at[i] = berth; }
    int AtOf(SwingAircraft a) { int i = IndexOf(a); return i < 0 ? 0 : _at[i]; }

    // A ship to sit on a free berth: parked, unhooked, not the one flown.
    SwingAircraft Free() {
        for (int i = 0; i < 2; i++)
            if (_crafts[i] != null && _at[i] == 0 && _crafts[i].ParkedNow && !_crafts[i].IsDriven)
                return _crafts[i];
        return null;
    }

    // Both berths filled; returns the ship the pilot's at, else either, else null.
    SwingAircraft Ready() {
        // A destroyed ship drops its berth, so her slot can be refilled below.
        for (int i = 0; i < 2; i++) if (_crafts[i] == null) _at[i] = 0;
        // Spawns are tried at most once a second, on unscaled time so pauses don't stall it.
        if (Time.unscaledTime >= _tryAt) {
            _tryAt = Time.unscaledTime + 1f;
            for (int berth = 1; berth <= 2; berth++) {
                if (On(berth) != null) continue;
                // Slot -1 means both ships already exist. No more are made, even if a berth is
                // empty.
                int slot = _crafts[0] == null ? 0 : _crafts[1] == null ? 1 : -1;
                if (slot < 0) break;
                if (!BerthPose(berth, out var parent, out var deck, out var facing)) continue;
                // Only made out of his sight.
                if (!SwingOutOfSight.Of(deck, parent, 14f)) continue;
                var c = SwingAircraft.Spawn(SwingAircraftBuild.Type.Starfighter, parent, deck, facing, -1);
                c.name = berth == 1 ? "The station's Starfighter" : "The carrier's Starfighter";
                c.ParkAt(parent, deck, facing);
                _crafts[slot] = c;
                _at[slot] = berth;
                Debug.Log($"[SWING] spaceplane · a Starfighter made on her berth, out of his sight: {(berth == 1 ? "the station's bay" : "the carrier's deck")}");
            }
        }
        int up = HeIsUp() ? 1 : 2;
        // His own side's berth first: 1 when HeIsUp, else 2. 3 - up gives the other berth.
        return On(up) ?? On(3 - up) ?? _crafts[0] ?? _crafts[1];
    }

    void Update() {
        // Cleared every frame and set again only while the prompt shows, so other systems know
        // whether he has the interact key.
        OwnsY = false;
        if (_motor == null) {
            _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            if (_motor != null) _input = _motor.GetComponent<SwingInput>();
        }
        if (_motor == null || SwingSpace.SpaceMap) { HidePilot(); return; }
        if (Ready() == null) { HidePilot(); return; }

        // During a ride, KeepHome and the pilot are paused. Ride.Update drives the ending.
        if (_ride != null) { _ride.Update(this); return; }

        // A ship he's flying sits on no berth.
        for (int i = 0; i < 2; i++) {
            // A ship he flies himself loses its berth, so NearestBerthed and the pilot ignore her.
            if (_crafts[i] != null && SwingAircraft.Flown == _crafts[i]) _at[i] = 0;
        }

        // A ship left in the open comes home on her own.
        KeepHome();

        StepPilot(NearestBerthed());
    }
    // Every second and a half, either ship: parked off any berth, she's seated
    // on a free one close by, or — out of his sight — put back on a free berth
    // that's out of his sight too.
    void KeepHome() {
        // Runs every 1.5 s of unscaled time, not every frame.
        if (Time.unscaledTime < _homeAt) return;
        _homeAt = Time.unscaledTime + 1.5f;
        var mine = _motor.transform.position;
        for (int i = 0; i < 2; i++) {
            var a = _crafts[i];
            if (a == null || _at[i] != 0 || !a.ParkedNow || a.IsDriven) continue;
            var p = a.transform.position;
            // Seating: within 60m of a free berth, she's on it.
            for (int b = 1; b <= 2; b++) {
                if (_at[i] != 0 || On(b) != null) continue;
                if (!BerthPose(b, out _, out var deck, out _)) continue;
                // 3600 is 60 squared. She snaps to the berth's record without moving, since she is
                // already within 60m of it.
                if ((p - deck).sqrMagnitude < 3600f) _at[i] = b;
            }
            if (_at[i] != 0) continue;
            // Within 150m of him she is left where she is, so he never sees her vanish.
            if ((mine - p).sqrMagnitude < 150f * 150f) continue;
            if (!SwingOutOfSight.Of(p, null, 14f)) continue;
            int up = HeIsUp() ? 1 : 2;
            for (int k = 0; k < 2; k++) {
                // Tries his side's berth first, then the other. Both the ship and the berth must
                // be out of his sight.
                int berth = k == 0 ? up : 3 - up;
                if (On(berth) != null) continue;
                if (!BerthPose(berth, out var parent, out var deck, out var facing)) continue;
                if (!SwingOutOfSight.Of(deck, parent, 14f)) continue;
                a.ParkAt(parent, deck, facing);
                _at[i] = berth;
                Debug.Log($"[SWING] spaceplane · she's back on {(berth == 1 ? "the station's bay" : "the carrier's deck")}, out of his sight");
                break;
            }
        }
    }
    SwingAircraft NearestBerthed() {
        SwingAircraft best = null;
        float bestSq = float.MaxValue;
        Vector3 me = _motor.transform.position;
        for (int i = 0; i < 2; i++) {
            var a = _crafts[i];
            if (a == null || _at[i] == 0) continue;
            float sq = (a.transform.position - me).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = a; }
        }
        return best;
    }

    // Where the pilot stands: off her wing, at her wheels' level, facing in
    // toward her.
    void PilotSpot(SwingAircraft a, out Vector3 feet, out float yaw) {
        var t = a.transform;
        feet = t.TransformPoint(new Vector3(-9.5f, -a.rig.wheelDrop, 6f));
        var to = t.TransformPoint(new Vector3(0f, -a.rig.wheelDrop, 3f)) - feet;
        to.y = 0f;
        yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
    }

    void StepPilot(SwingAircraft a) {
        if (a == null || AtOf(a) == 0 || !a.ParkedNow || !a.gameObject.activeInHierarchy) { HidePilot(); return; }
        PilotSpot(a, out var spot, out var yaw);

        float dist = (_motor.transform.position - spot).magnitude;
        // Beyond 140m the pilot is hidden, not destroyed. He is reused once the player comes back
        // in reach.
        if (dist > PilotMakeIn) { HidePilot(); return; }

        if (_pilot == null) {
            try {
                // The same pilot every time: one fixed look.
                var skin = SwingCharacterSkin.Default();
                skin.outfitPreset = 11;
                skin.skinColor = "#B98A62";
                skin.clothingColor = "";
                skin.headgear = 0;
                skin.parts.Clear();
                _pilot = SwingActor.Create("Spaceplane · her pilot", skin, spot, yaw);
                _pilot.keepHeight = true;
                _pilot.LookAt(_motor.transform, 0.4f, 75f);
            } catch (System.Exception e) { Debug.LogException(e); _pilot = null; return; }
        }
        if (!_pilot.gameObject.activeSelf) _pilot.gameObject.SetActive(true);
        // He is only re-placed when more than 0.5m off, so a ship that jitters at rest doesn't
        // jerk him.
        if ((_pilot.Feet - spot).sqrMagnitude > 0.25f) _pilot.Place(spot, yaw);

        // Not under a scene's hands, nor while he's flying or driving.
        if (dist > PilotNear || SwingAircraft.Piloting || SwingCutscene.Playing || SwingDriver.Active || SwingParachute.Holding) return;
        OwnsY = true;
        bool up = AtOf(a) == 1;
        SwingHud.Prompt(SwingAsk.Interact(up ? "RIDE DOWN" : "RIDE UP"), SwingHud.Pri.Interact);
        if (_input != null && _input.InteractPressed) {
            // The press is consumed before the ride starts, so no other interact handler acts on
            // it this frame.
            _input.ConsumeInteract();
            Begin(!up, null);
        }
    }
    void HidePilot() {
        if (_pilot != null && _pilot.gameObject.activeSelf) _pilot.gameObject.SetActive(false);
    }

    // Under the cut, the ride's far berth is freed: whatever other ship sits
    // there goes to the berth the ride left, or, where that's taken or
    // missing, is put aside.
    void ClearFor(Ride r) {
        if (r.to != 1 && r.to != 2) return;
        var other = On(r.to);
        // The ride's own ship is left alone if she already counts as on the far berth.
        if (other == null || other == r.craft) return;
        if (BerthPose(r.from, out var parent, out var deck, out var facing)
            && On(r.from) == null) {
            other.ParkAt(parent, deck, facing);
            SetAt(other, r.from);
        } else {
            // With nowhere to go, she is hidden and unberthed. KeepHome skips her while inactive
            // only as far as ParkedNow reports.
            other.gameObject.SetActive(false);
            SetAt(other, 0);
        }
        Debug.Log($"[SWING] spaceplane · under the cut: the other ship off {(r.to == 1 ? "the bay" : "the carrier's deck")}, to {(r.from == 1 ? "the bay" : "the carrier's deck")}");
    }

    // --- Ride: one hermite spline, flown by the camera's own clock ----------

    struct Key {
        public float t;
        public Vector3 p;        // the wheels' feet
        public Vector3 v;        // their velocity (m/s)
        public float yaw;        // the nose's heading
        public float thr;        // 0..1, the burn
        public bool gear, boost, cut;
    }

    static Key K(float t, Vector3 p, Vector3 v, float yaw, float thr, bool gear, bool boost = false, bool cut = false)
        => new Key { t = t, p = p, v = v, yaw = yaw, thr = thr, gear = gear, boost = boost, cut = cut };
    static float YawOf(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

    // The ride: one berth -> the flight -> the berth on the other hull.
    // He's put in her, and the camera films it all the way out and back.
    void Begin(bool up, System.Action done) {
        if (_ride != null || SwingCutscene.Playing) return;
        if (Ready() == null || _motor == null) {
            Debug.LogWarning("[SWING] spaceplane · no ride: she has no berth yet");
            if (done != null) done();
            return;
        }
        // Already flying some craft: no ride is started, and done is not called either.
        if (SwingAircraft.Flown != null) return;

        // The ship to fly: the one on the berth he's leaving, else a free one,
        // else the one on the other berth.
        var a = On(up ? 2 : 1) ?? Free() ?? On(up ? 1 : 2);
        if (a == null) {
            Debug.LogWarning("[SWING] spaceplane · no ride: no ship to take");
            if (done != null) done();
            return;
        }

        // The station's mouth and the carrier's deck berth.
        bool mouthFound = Mouth(out var station, out var mouth, out var outward, out var facing);
        // Mouth is called first so its out values are set even when the carrier check fails. The
        // log then tells apart which of the two is missing.
        if (!SwingCarrier.SpaceplaneBerth(out var cPar, out var carrierAt, out var carrierFace) || !mouthFound) {
            Debug.LogWarning($"[SWING] spaceplane · no ride: {(mouthFound ? "the carrier isn't there" : "no bay and no space")}");
            if (done != null) done();
            return;
        }

        int far = up ? 2 : 1;
        // Going down needs the station's bay berth.
        if (far == 1 && !BerthPose(1, out _, out _, out _)) {
            Debug.LogWarning("[SWING] spaceplane · no ride down: the station has no berth for her");
            if (done != null) done();
            return;
        }
        // Putting her on the berth she flies from.
        if (AtOf(a) != far) {
            if (far == 2) a.ParkAt(cPar, carrierAt, carrierFace);
            else {
                BerthPose(1, out var sPar, out var sAt, out var sFace);
                a.ParkAt(sPar, sAt, sFace);
            }
            SetAt(a, far);
        }
        HidePilot();

        var r = new Ride { up = up, done = done, craft = a, from = far };

        float drop = a.rig.wheelDrop;
        Vector3 up3 = Vector3.up;
        Vector3 fwd = carrierFace * Vector3.forward; fwd.y = 0f; fwd.Normalize();
        Vector3 side = Vector3.Cross(up3, fwd);
        Vector3 outw = Vector3.Cross(up3, outward);
        float yBay = YawOf(fwd), yMouth = YawOf(outward), yCut = YawOf(-outward);

        var shots = new List<SwingCutscene.Shot>();
        var cues = new List<SwingCutscene.Cue>();
        var lines = new List<SwingCutscene.Line>();
        // Where she is; a little ahead of where she's going; and him.
        System.Func<Vector3> flownEye = () => a != null ? a.transform.position : Vector3.zero;
        // Looks a third of a second ahead along her velocity. The t0 argument is not used.
        System.Func<float, System.Func<Vector3>> lookFlown = t0 => () => a != null ? a.transform.position + a.FlownVelocity3 / 3.5f : Vector3.zero;
        System.Func<Vector3> lookHim = () => _motor != null ? _motor.transform.position + Vector3.up * 0.9f : Vector3.zero;

        // --- The outbound: off the cradle, out the bay's mouth into the dive,
        // the burn, in over the carrier's stern, down on her deck.
        if (!up) {
            Vector3 take = -SwingSpace.UpAt(station);
            Vector3 leave = outward * 0.5f + take; leave = leave.normalized;
            r.keys.Add(K(0.0f, station + up3 * drop, Vector3.zero, yMouth, 0.15f, true));
            r.keys.Add(K(1.3f, station + up3 * (drop + 3.5f), outward * 1.5f, yMouth, 0.30f, true));
            r.keys.Add(K(3.6f, mouth + up3 * (drop + 3.5f) + outward * 20f, outward * 40f, yMouth, 0.60f, false));
            r.keys.Add(K(6.6f, mouth + outward * 240f + take * 160f, leave * 220f, yMouth, 1.00f, false, boost: true));

            Vector3 climb = fwd * 0.86f - up3 * 0.50f; climb = climb.normalized * 300f;
            // The burn leg is set 4400m behind the carrier at a fixed height of 3010. The straight
            // climb then runs 4.2 s at 300 m/s, about 1260m, before the next cut.
            Vector3 burnStart = new Vector3(carrierAt.x, 3010f, carrierAt.z) - fwd * 4400f;
            r.keys.Add(K(7.0f, burnStart, climb, yBay, 1.00f, false, boost: true, cut: true));
            r.keys.Add(K(11.2f, burnStart + climb * 4.2f, climb, yBay, 1.00f, false, boost: true));
            r.keys.Add(K(11.6f, carrierAt - fwd * 950f - side * 16f + up3 * 230f, fwd * 110f - up3 * 22f, yBay, 0.60f, false, cut: true));
            r.keys.Add(K(15.0f, carrierAt - fwd * 40f - side * 16f + up3 * 40f, fwd * 16f - up3 * 7f, yBay, 0.40f, true));
            r.keys.Add(K(16.6f, carrierAt - side * 3f + up3 * (drop + 12f), side * 3f - up3 * 2.5f, yBay, 0.30f, true));
            r.keys.Add(K(18.4f, carrierAt + up3 * drop, Vector3.zero, yBay, 0.12f, true));

            r.downAt = 18.4f;
            r.stepOut = 18.9f;
            r.to = 2;
            r.endDeck = carrierAt; r.endFacing = carrierFace; r.endParent = cPar;

            shots.Add(new SwingCutscene.Shot { at = 0f, len = 3.8f,
                eye = station + outward * 13f + outw * 9f + up3 * 4.5f, lookOn = lookFlown(0f), focusOn = flownEye,
                aperture = 16f, fov = 50f, hand = 0.25f, note = "off her cradle" });
            // This shot's length reuses PilotNear, which is 3.2, a distance constant, as its
            // duration in seconds.
            shots.Add(new SwingCutscene.Shot { at = 3.8f, len = PilotNear,
                eye = mouth + outward * 35f + outw * 30f + up3 * 10f, lookOn = lookFlown(3.8f), focusOn = flownEye,
                aperture = 16f, fov = 42f, hand = 0.30f, note = "out of the bay, the dive" });
            Vector3 aimHat = climb.normalized;
            Vector3 aFrom = burnStart + climb * 0.6f, aTo = burnStart + climb * 4.2f;
            shots.Add(new SwingCutscene.Shot { at = 7.6f, len = 3.6f,
                eye = aFrom - aimHat * 26f + up3 * 7f, eyeTo = aTo - aimHat * 26f + up3 * 7f,
                look = aFrom + aimHat * 10f, lookTo = aTo + aimHat * 10f, ease = 0f,
                focusOn = flownEye, aperture = 16f, fov = 55f, hand = 0.50f, note = "the burn" });
            shots.Add(new SwingCutscene.Shot { at = 11.9f, len = 7.0f,
                eye = carrierAt + side * -28f + fwd * 40f + up3 * 9f, lookOn = lookFlown(11.9f), focusOn = flownEye,
                aperture = 16f, fov = 48f, hand = 0.25f, note = "in over the stern" });
            shots.Add(new SwingCutscene.Shot { at = 19.05f, len = 2.45f,
                eye = carrierAt + side * -11f + fwd * -6f + up3 * 4.5f, lookOn = lookHim, focusOn = lookHim,
                aperture = 16f, fov = 44f, hand = 0.20f, note = "out on her deck" });

            lines.Add(new SwingCutscene.Line { at = 0.4f, len = 2.4f, who = Who, text = LineDown });
            cues.Add(new SwingCutscene.Cue { at = 0.15f, act = () => SwingSfx.Sea("bay_clamps", station, 1f, 20f), sound = true });
        }
        // --- The inbound: off the carrier's deck, the burn up, in at the
        // bay's mouth, down on her cradle.
        else {
            Vector3 climbDir = fwd * 0.4f + up3; climbDir = climbDir.normalized;
            r.keys.Add(K(0.0f, carrierAt + up3 * drop, Vector3.zero, yBay, 0.15f, true));
            r.keys.Add(K(1.6f, carrierAt + up3 * (drop + 16f), up3 * 6f, yBay, 0.50f, false));
            r.keys.Add(K(4.0f, carrierAt + fwd * 180f + up3 * 160f, (fwd + up3).normalized * 120f, yBay, 1.00f, false, boost: true));

            // The climb starts GoHomeFrom (600m) ahead of the carrier at a height of 1950, then
            // coasts along climbDir at 320 m/s.
            Vector3 burnStart = new Vector3(carrierAt.x, 1950f, carrierAt.z) + fwd * GoHomeFrom;
            r.keys.Add(K(4.4f, burnStart, climbDir * 320f, yBay, 1.00f, false, boost: true, cut: true));
            r.keys.Add(K(8.6f, burnStart + climbDir * 320f * 4.2f, climbDir * 320f, yBay, 1.00f, false, boost: true));

            r.keys.Add(K(9.0f, mouth + outward * 420f + up3 * (drop + 33f), -outward * 90f - up3 * 7f, yCut, 0.60f, false, cut: true));
            r.keys.Add(K(12.4f, mouth + up3 * (drop + 3.5f) + outward * 15f, -outward * 14f, yCut, 0.35f, true));
            r.keys.Add(K(14.2f, station + up3 * (drop + 4f), -outward * 0.4f, yCut, 0.30f, true));
            r.keys.Add(K(15.8f, station + up3 * (drop + PilotNear), Vector3.zero, yMouth, 0.30f, true));
            r.keys.Add(K(17.0f, station + up3 * drop, Vector3.zero, yMouth, 0.12f, true));

            bool berthed = BerthPose(1, out var sPar, out _, out _);
            // With no station berth, the ride up still lands at the warship's hangar deck from
            // Mouth. Its end code of 3 marks that as no berth.
            r.to = berthed ? 1 : 3;
            r.endDeck = station; r.endFacing = facing; r.endParent = berthed ? sPar : null;

            r.downAt = 17.0f;
            r.stepOut = 17.5f;

            shots.Add(new SwingCutscene.Shot { at = 0f, len = 4.0f,
                eye = carrierAt + side * -26f + fwd * -20f + up3 * 6f, lookOn = lookFlown(0f), focusOn = flownEye,
                aperture = 16f, fov = 48f, hand = 0.25f, note = "off her deck" });
            Vector3 aFrom = burnStart + climbDir * 320f * 0.5f, aTo = burnStart + climbDir * 320f * 4.2f;
            shots.Add(new SwingCutscene.Shot { at = 4.9f, len = 3.7f,
                eye = aFrom - climbDir * 30f - up3 * 4f, eyeTo = aTo - climbDir * 30f - up3 * 4f,
                look = aFrom + climbDir * 10f, lookTo = aTo + climbDir * 10f, ease = 0f,
                focusOn = flownEye, aperture = 16f, fov = 55f, hand = 0.50f, note = "the burn, going up" });
            shots.Add(new SwingCutscene.Shot { at = 9.4f, len = PilotNear,
                eye = mouth + outward * 45f + outw * -28f + up3 * 10f, lookOn = lookFlown(9.4f), focusOn = flownEye,
                aperture = 16f, fov = 46f, hand = 0.30f, note = "in at the doors" });
            shots.Add(new SwingCutscene.Shot { at = 12.6f, len = 4.9f,
                eye = station - outward * 9f + outw * 10f + up3 * 5f, lookOn = lookFlown(12.6f), focusOn = flownEye,
                aperture = 16f, fov = 50f, hand = 0.20f, note = "on her cradle" });
            shots.Add(new SwingCutscene.Shot { at = 17.65f, len = 2.35f,
                eye = station + outward * 8f + outw * -10f + up3 * 2.5f, lookOn = lookHim, focusOn = lookHim,
                aperture = 16f, fov = 46f, hand = 0.20f, note = "out in the bay" });

            lines.Add(new SwingCutscene.Line { at = 0.4f, len = 2.4f, who = Who, text = LineUp });
            cues.Add(new SwingCutscene.Cue { at = 16.9f, act = () => SwingSfx.Sea("bay_clamps", station, 1f, 20f), sound = true });
        }

        // The bay holds for the ride.
        if (_bay != null) _bay.Hold(true);

        SwingAircraft.BoardRide(a);
        if (SwingAircraft.Flown != a) {
            Debug.LogWarning("[SWING] spaceplane · no ride: he couldn't board");
            if (_bay != null) _bay.Hold(false);
            if (done != null) done();
            return;
        }
        _ride = r;
        // The berth is cleared only after boarding succeeds. On a failed board, the ship keeps the
        // berth she was parked on above.
        SetAt(a, 0);     // on his hands: the pair's berths forget her
        // cutAt stays -1 if no key is a cut. In that case Ride.Update never clears the far berth.
        for (int i = 0; i < r.keys.Count; i++) if (r.keys[i].cut) { r.cutAt = r.keys[i].t; break; }
        // The driver is checked against the live ride each frame, so a stale closure from an
        // earlier ride stops flying once a new ride replaces it or this one has stepped out.
        a.driver = dt => { if (_ride == r && !r.outOf) r.Fly(dt); };
        // Places her on the first key at once, before the first frame renders.
        r.Fly(0f);

        var s = SwingCutscene.Play(up ? "Spaceplane: the ride up" : "Spaceplane: the ride down",
            shots, cues, lines, () => a != null ? a.transform.position : Vector3.zero, () => r.Finish(this, false), () => r.Finish(this, true));
        s.Fades(0.45f, 0.45f);
        r.film = s;
        Debug.Log($"[SWING] spaceplane · the ride {(up ? "up" : "down")}: her pilot has her");
    }

    // One ride under way: its path, its film, and where it sets him out.
    // Every ride ends with him out on the far berth, skipped or not.
    class Ride {
        public bool up;
        public System.Action done;
        public SwingCutscene film;
        public SwingAircraft craft;
        public readonly List<Key> keys = new List<Key>(16);
        public float cutAt = -1f, clock, stepOut, downAt;
        public bool landed, outOf, finished, cleared;
        public int from, to;
        public Vector3 endDeck;
        public Quaternion endFacing;
        public Transform endParent;

        public void Update(SwingSpaceplane s) {
            // The film's clock wins when the two drift more than a quarter second apart, as after
            // a skip or a hitch. Small drift is left alone so the flight doesn't stutter.
            if (film != null && Mathf.Abs(film.Now - clock) > 0.25f) clock = film.Now;
            // The far berth is cleared only once, at the first cut key, while the screen is cut
            // away, so the player never sees the other ship vanish or move.
            if (!cleared && cutAt >= 0f && clock >= cutAt) { cleared = true; s.ClearFor(this); }
            if (!landed && clock >= downAt) {
                landed = true;
                SwingSfx.Sea("gear_touchdown", endDeck, 1f, 30f);
            }
            if (!outOf && clock >= stepOut) StepOut(s);
            // She's gone: the ride's over with her.
            if (craft == null) Finish(s, false);
        }

        public void Sample(float t, out Vector3 p, out Vector3 v, out Quaternion rot, out float thr, out bool boost, out bool gear) {
            int i = 0;
            while (i + 1 < keys.Count && keys[i + 1].t <= t) i++;
            var a = keys[i];
            thr = a.thr; boost = a.boost; gear = a.gear;
            float yaw = a.yaw;
            if (i + 1 >= keys.Count) { p = a.p; v = Vector3.zero; }
            else {
                var b = keys[i + 1];
                // A key marked cut is not blended toward. The leg before it coasts straight on a's
                // velocity, so the ship can jump to b.p while the film cuts away.
                if (b.cut) { p = a.p + a.v * (t - a.t); v = a.v; }
                else {
                    // Cubic Hermite between two keys: the endpoint velocities are scaled by the
                    // span's length because h runs 0..1. At h=0 the position is a.p, and at h=1 it
                    // is b.p.
                    float dur = Mathf.Max(0.01f, b.t - a.t), h = Mathf.Clamp01((t - a.t) / dur);
                    float h2 = h * h, h3 = h2 * h;
                    p = (2f * h3 - 3f * h2 + 1f) * a.p + (h3 - 2f * h2 + h) * dur * a.v
                      + (-2f * h3 + 3f * h2) * b.p + (h3 - h2) * dur * b.v;
                    // This is the derivative of the position formula, divided by dur to give
                    // metres per second. At h=0 it is a.v and at h=1 it is b.v, so the nose and
                    // camera see no jump at a key.
                    v = ((6f * h2 - 6f * h) * a.p + (3f * h2 - 4f * h + 1f) * dur * a.v
                       + (-6f * h2 + 6f * h) * b.p + (3f * h2 - 2f * h) * dur * b.v) / dur;
                    yaw = Mathf.LerpAngle(a.yaw, b.yaw, Mathf.SmoothStep(0f, 1f, h));
                    thr = Mathf.Lerp(a.thr, b.thr, h);
                }
            }
            float speed = v.magnitude, flat = new Vector2(v.x, v.z).magnitude;
            // Pitch only fades in between 4 and 16 m/s, so a slow hover or touchdown stays level.
            // It is clamped to ±70°, and the horizontal speed is floored at 1 so a near-vertical
            // climb can't divide by a tiny number.
            float pitch = speed > 4f ? Mathf.Clamp(Mathf.Atan2(v.y, Mathf.Max(flat, 1f)) * Mathf.Rad2Deg, -70f, 70f) * Mathf.InverseLerp(4f, 16f, speed) : 0f;
            rot = Quaternion.Euler(-pitch, yaw, 0f);
        }

        public void Fly(float dt) {
            clock += dt;
            Sample(clock, out var p, out var v, out var rot, out var thr, out var boost, out var gear);
            craft.Drive(p, rot, v, thr, boost, gear);
        }

        // Out at the end: the ship parked on the far berth, him out of her,
        // and her berth recorded. Only once.
        public void StepOut(SwingSpaceplane s) {
            outOf = true;
            if (craft == null) return;
            craft.ParkAt(endParent, endDeck, endFacing);
            if (SwingAircraft.Flown == craft) SwingAircraft.StepOut();
            // A ride's end code of 3, or any other value, means the end point is not a berth. The
            // ship sits there unberthed and KeepHome may bring her back later.
            s.SetAt(craft, to == 2 ? 2 : to == 1 ? 1 : 0);
        }

        public void Finish(SwingSpaceplane s, bool skipped) {
            // Both the film's end callback and its skip callback come here, and so can a lost
            // ship. This guard makes the whole wind-down run only once.
            if (finished) return;
            finished = true;
            // On a skip the clock never reaches stepOut, so he is set out here instead.
            if (!outOf) {
                if (!cleared && craft != null) { cleared = true; s.ClearFor(this); }
                StepOut(s);
            }
            if (craft != null) { craft.driver = null; craft.passenger = false; }
            if (s._bay != null) s._bay.Hold(false);
            s._ride = null;
            Debug.Log($"[SWING] spaceplane · the ride {(up ? "up" : "down")} {(skipped ? "skipped" : "over")}: he's out on {(to == 2 ? "the carrier's deck" : to == 1 ? "the station's bay" : "the warship's hangar deck")}");
            // A throwing callback is logged, not raised, so the ride's own state is already wound
            // down either way.
            try { done?.Invoke(); } catch (System.Exception e) { Debug.LogException(e); }
        }
    }
}
}
