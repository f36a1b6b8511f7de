using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Swing;


namespace Swing.UnityPort {
public sealed partial class SwingApexGiant : MonoBehaviour
{
    /// <summary>
    /// Sets the body maker and button labels for the wolf, bear, elephant and ape makers; every
    /// other maker is handed to WildMoves. Each case shown here sets lt to null, so those bodies
    /// have no left-trigger move.
    /// </summary>
    private static void FormMoves(SwingApexBeasts.Animal a, Form f)
    {
        switch (a.maker)
        {
            case SwingApexBeasts.Maker.Beast:
            {
                // Kind 0 gives the wolf; any other kind value gives the bear.
                bool wolf = a.kind == 0;
                SwingBeast.Kind bk = wolf ? SwingBeast.Kind.Wolf : SwingBeast.Kind.Bear;
                // The lambda captures bk, so each later call to make builds that kind at the given
                // position and yaw.
                f.make = (at, yaw) => new BeastBody(bk, at, yaw);
                if (wolf) { f.x = "SWIPES"; f.b = "MAUL"; f.rt = "CHARGE"; f.lt = null; }
                else { f.x = "BITES"; f.b = "LUNGE"; f.rt = "SPRINT"; f.lt = null; }
                break;
            }
            case SwingApexBeasts.Maker.Elephant:
                f.make = (at, yaw) => new ElephantBody(at, yaw);
                f.x = "TRUNK"; f.b = "GORE"; f.rt = "CHARGE"; f.lt = null;
                break;
            case SwingApexBeasts.Maker.Primate:
                f.make = (at, yaw) => new ApeBody(at, yaw);
                f.x = "PUNCH"; f.b = "GRAB"; f.rt = "CHARGE"; f.lt = null;
                break;
            default:
                WildMoves(a, f);
                break;
        }
    }

    // ---------------------------------------------------------------------------------
    private bool EmoteAsked(float now)
    {
        // Needs a fresh d-pad-down press, a grounded body that is not climbing, clinging, leaping
        // or wet, at least ApeSpinFor seconds since _charging, and no run asked in the same frame.
        if (_input == null || _motor == null || !_input.DpadDownPressed) return false;
        if (!_motor.Grounded || _motor.Climbing || _cling || _leaping || Wet) return false;
        return now - _charging >= ApeSpinFor && !RunAsked();
    }

    /// <summary>Tilt the stick down and hold it.</summary>
    private bool EmoteHeld => _input != null && _input.Trick.y < -0.5f;

    /// <summary>The row HOLD-DOWN shows for this face, or null where that face has no such thing.</summary>
    private string EmoteRowName()
    {
        // Uses the same ground, climb, cling and wet checks as EmoteAsked, but not the leap check.
        // Forms not listed, such as APE, get null.
        if (_form == null || _motor == null || !_motor.Grounded || _motor.Climbing || _cling || Wet) return null;
        switch (_form.name)
        {
            case "WOLF": return "HOWL";
            case "BEAR": return "REAR UP";
            case "CAT": return "ROAR";
            case "ELEPHANT": return "TRUMPET";
            case "SNAKE": return "HISS";
            default: return null;
        }
    }

    // ---------------------------------------------------------------------------------
    /// <summary>A face's moves, by face.</summary>
    private bool FormMovesNow(string f, float now)
    {
        // WildMovesNow is tried first, and its true wins. APE runs ApeTricks on every call before
        // its moves are checked. Names that are not listed give false.
        if (WildMovesNow(f, now)) return true;
        if (f == "APE") { ApeTricks(now); return ApeMovesNow(now); }
        if (f == "BEAR" || f == "WOLF") return BeastMovesNow(now);
        if (f == "ELEPHANT") return ElephantMovesNow(now);
        return false;
    }

    /// <summary>
    /// Only the APE form takes over driving. With any other form, or none, this gives false.
    /// </summary>
    private bool FormDrive(float dt) { return _form != null && _form.name == "APE" && ApeDrive(dt); }

    /// <summary>
    /// Calls the ape's fixed step with no form check here; FormLens below does the same with the
    /// ape lens.
    /// </summary>
    private void FormFixed(float dt) { ApeFixed(dt); }

    private void FormLens(ref float k, ref float h, ref float fov) { ApeLens(ref k, ref h, ref fov); }

    private void NoRoom(string why)
    {
        // Calls within 2 seconds of unscaled time are dropped, so the toast and log show at most
        // once per 2 s, even while time is scaled to zero.
        if (Time.unscaledTime - _noRoomAt < 2f) return;
        _noRoomAt = Time.unscaledTime;
        SwingToast.Say("NO ROOM · " + why, SwingUI.VillainC, 2.2f);
        Say("no room: " + why.ToLowerInvariant());
    }

    private static View ViewOf(string form)
    {
        View v;
        // A null name, or a form whose view was never cycled, falls back to Third.
        return form != null && _views.TryGetValue(form, out v) ? v : View.Third;
    }

    /// <summary>Steps the current form's view on. True = first person now.</summary>
    public static bool CycleView()
    {
        if (_it == null || _it._form == null) return false;
        string f = _it._form.name;
        // Adds one to the view's enum number and takes it mod 3, so the three views loop; which
        // view follows which depends on the enum's order.
        View v = (View)(((int)ViewOf(f) + 1) % 3);
        // Kept per form name in the static map, so each form remembers its own view across
        // changes.
        _views[f] = v;
        // Raises _rowFor to at least PlungePullG; it is never lowered here.
        _it._rowFor = Mathf.Max(_it._rowFor, PlungePullG);
        string word;
        switch (v)
        {
            case View.Wide: word = "WIDE"; break;
            case View.Third: word = "THIRD PERSON"; break;
            default: word = "FIRST PERSON"; break;
        }
        SwingToast.Say(word, SwingUI.VillainC, BwFat);
        Say("view: " + v.ToString());
        return v == View.First;
    }

    /// <summary>Lens on as a giant, the player's back afterwards.</summary>
    private void TakeView(bool giant)
    {
        // The rig is looked up once and cached; with no rig in the scene, nothing happens.
        if (_camRig == null) _camRig = UnityEngine.Object.FindAnyObjectByType<SwingCameraRig>();
        SwingCameraRig rig = _camRig;
        if (rig == null) return;
        if (giant)
        {
            // The player's own first-person setting is saved only when nothing is saved yet, so
            // repeated giant calls never overwrite it with the giant's setting. The restore branch
            // clears the flag, and a restore with nothing saved does nothing.
            if (!_manFpKept) { _manFp = rig.FirstPerson; _manFpKept = true; }
            rig.SetFirstPerson(_form != null && ViewOf(_form.name) == View.First);
        }
        else if (_manFpKept)
        {
            rig.SetFirstPerson(_manFp);
            _manFpKept = false;
        }
    }

    /// <summary>Where the lens should stand, while this body owns the camera. False = the chase camera's.</summary>
    public static bool GiantEye(out Vector3 eye)
    {
        eye = Vector3.zero;
        // Only answers in the Giant phase with a body and a form; the megalodon gets its own eye.
        if (_it == null || _it._body == null || _it._form == null || _it._phase != Phase.Giant) return false;
        if (_it._form.name == "MEGALODON") return MegaEye(out eye);
        SwingApexGiant g = _it;
        Vector3 root = g._motor != null ? g._motor.transform.position : g._body.Middle;
        // The target offset from the root is the known first-person offset when one is set, else
        // the body's eye minus the root.
        Vector3 want = g._fpOffKnown ? g._fpOff : g._body.Eye - root;
        // If this was not called within the last 2 frames, the eye snaps to the target and its
        // velocity is zeroed, so an old offset does not glide in after a gap.
        if (Time.frameCount - g._eyeFrame > 2) { g._eye = want; g._eyeV = Vector3.zero; }
        // Unscaled time, floored at 0.0001, keeps SmoothDamp moving while time is paused and never
        // hands it a zero step.
        float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
        g._eye = Vector3.SmoothDamp(g._eye, want, ref g._eyeV, GrabClose, float.PositiveInfinity, dt);
        g._eyeFrame = Time.frameCount;
        // Only the offset is smoothed. The root is added exactly, so the eye follows body movement
        // at once and eases only the change of pose.
        eye = root + g._eye;
        return true;
    }

    /// <summary>
    /// The lens turn for every form goes through MegaLens.
    /// </summary>
    public static Quaternion GiantLens(Quaternion want, float realDt) { return MegaLens(want, realDt); }

    /// <summary>
    /// Gives the flat unit direction from `from` to `at`. When the two points nearly coincide on
    /// the ground plane (squared distance 1e-4 or less), it gives world forward.
    /// </summary>
    private static Vector3 Away(Vector3 at, Vector3 from)
    {
        Vector3 d = at - from;
        d.y = 0f;
        return d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
    }

    private static void Corpses()
    {
        // Walks backwards so RemoveAt does not skip entries. Entries whose corpse or root is gone
        // are dropped. The others are freed only after 25 s, and only when unseen.
        for (int i = _dead.Count - 1; i >= 0; i--)
        {
            var (c, once) = _dead[i];
            if (c == null || c.root == null) { _dead.RemoveAt(i); continue; }
            if (Time.time - once < 25f) continue;
            // The test box is a cube at the chest, with side max(2, size): size 1 gives a 2-unit
            // cube, and size 5 gives a 5-unit cube.
            if (SwingJobUnseen.Seen(new Bounds(c.ChestPos, Vector3.one * Mathf.Max(2f, c.size)), null)) continue;
            c.Free();
            _dead.RemoveAt(i);
        }
    }

    // ---------------------------------------------------------------------------------
    // === The lab's hooks into the forms ===
    // ---------------------------------------------------------------------------------
    /// <summary>The form on, or null.</summary>
    public static string LabForm => _it != null && _it._form != null && _it._body != null && _it._phase == Phase.Giant ? _it._form.name : null;

    /// <summary>The form on, else the form a pick is coming to; null for the man.</summary>
    public static string LabFormOrNext
    {
        get
        {
            // The current form's name comes first; with no form, the pending pick is given unless
            // it is empty or the man.
            if (_it == null) return null;
            if (_it._form != null) return _it._form.name;
            if (_it._next == null || _it._next == Man) return null;
            return _it._next.name;
        }
    }

    /// <summary>Whether a change is under way.</summary>
    public static bool LabChanging => _it != null && (_it._phase == Phase.Growing || _it._phase == Phase.Shrinking);

    public static Body LabBody => _it != null ? _it._body : null;

    public static Transform LabRoot => Root;

    public static bool LabInHand => InHand;

    /// <summary>
    /// A null list is ignored. Otherwise the list is cleared and filled, in _forms order, with
    /// forms that are ready and have a maker, leaving out the man.
    /// </summary>
    public static void LabForms(List<string> into)
    {
        if (into == null) return;
        into.Clear();
        BuiltIn();
        foreach (Form f in _forms)
        {
            if (f != null && f != Man && f.ready && f.make != null) into.Add(f.name);
        }
    }

    public static bool LabWater(string form, out bool both)
    {
        // both is true only for CROCODILE, and it is set even when no form has that name.
        both = form == "CROCODILE";
        Form f = FormNamed(form);
        return f != null && f.water;
    }

    public static float LabSize(string form)
    {
        Form f = FormNamed(form);
        // An unknown name gives size 1.
        return f == null ? 1f : Size(f);
    }

    public static bool LabInWater(string form)
    {
        Form f = FormNamed(form);
        // True when the form's need for water matches whether the current spot counts as water for
        // it, so for a land form, true means dry.
        return _it != null && f != null && _it.InWaterFor(f) == f.water;
    }

    public static bool LabPick(string form)
    {
        // Resolve must succeed first. An empty name or MAN clears any pending pick and changes
        // back only when a body is out; it gives true even when already the man. Other names need
        // InHand and a known form.
        if (_it == null || !_it.Resolve()) return false;
        if (string.IsNullOrEmpty(form) || form == "MAN")
        {
            _it._next = null;
            if (_it._body != null) _it.Change(Man);
            return true;
        }
        if (!InHand) return false;
        Form f = FormNamed(form);
        if (f == null) return false;
        _it.Pick(f);
        Say("the lab: into the " + form);
        return true;
    }

    public static bool LabRemake()
    {
        // Rebuilds the current form through Change. This runs only in the Giant phase, in hand,
        // with a body.
        if (_it == null || _it._body == null || _it._form == null || _it._phase != Phase.Giant || !InHand) return false;
        Form f = _it._form;
        _it.Change(f);
        Say("the lab: the " + f.name + " made again");
        return true;
    }

    public static object LabApeClimb
    {
        get
        {
            if (_it == null) return null;
            // The reflection lookup runs at most once. If the field is missing, _apeClimbLooked
            // stops retries and the getter gives null from then on. A found field is read fresh on
            // every get.
            if (_apeClimbField == null && !_apeClimbLooked)
            {
                _apeClimbLooked = true;
                _apeClimbField = typeof(SwingApexGiant).GetField("_apeClimb", BindingFlags.Instance | BindingFlags.NonPublic);
            }
            return _apeClimbField != null ? _apeClimbField.GetValue(_it) : null;
        }
    }

    private static Form FormNamed(string name)
    {
        // Built-ins are ensured first, and the first form with that name wins.
        if (string.IsNullOrEmpty(name)) return null;
        BuiltIn();
        foreach (Form f in _forms)
        {
            if (f != null && f.name == name) return f;
        }
        return null;
    }

    // ===================================================================== THE MEGALODON
    public static bool MegaFirstPerson => _it != null && _it.MegaUp;

    /// <summary>
    /// Both the shark body and the MEGALODON name are needed.
    /// </summary>
    private bool MegaUp => _body is SharkBody && _form != null && _form.name == "MEGALODON";

    /// <summary>
    /// SharkScale is held to the range 1 to 6.
    /// </summary>
    private static float MegaScale => Mathf.Clamp(SharkScale, 1f, 6f);

    private bool MegaAirborne => MegaUp && _mAir && !SwingPlayerDamage.Dead && _motor != null && !_motor.Grounded;

    private bool MegaCanChangeInAir(Form f)
    {
        // A midair change into the megalodon needs a ready form, a motor and a rigidbody. The body
        // must be off the ground, dry, not held by swimming and alive, and the predicted fall must
        // end in deep water.
        if (f == null || f.name != "MEGALODON" || !f.ready || _motor == null || _rb == null) return false;
        if (_motor.Grounded || Wet || SwingSwim.Holding || SwingPlayerDamage.Dead) return false;
        return FallsIntoDeep(_rb.position, _motor.Velocity);
    }
    private bool MegaRoom()
    {
        // With no rigidbody there is always room. When dry, there is room only if the body is off
        // the ground and its fall ends deep. In water, the depth from the surface to the floor
        // must reach DeepNeed.
        if (_rb == null) return true;
        if (!SwingSwim.Holding && !Wet) return _motor != null && !_motor.Grounded && FallsIntoDeep(_rb.position, _motor.Velocity);
        Vector3 p = _rb.position;
        float top; bool own;
        if (!SwingSwim.SurfaceAt(p, out top, out own)) return false;
        return top - Floor(p, top, own) >= DeepNeed;
    }
    /// <summary>Water needed under the head at this size.</summary>
    private static float DeepNeed => Mathf.Max(3f, 1.08f * MegaScale);

    /// <summary>The ground under a point in the water.</summary>
    private float Floor(Vector3 p, float top, bool own)
    {
        // In own water, it casts 60 units down from just under the surface, ignoring triggers; no
        // hit puts the floor 2 below the surface. Elsewhere it uses the sea bed or a fixed
        // fallback, and Max keeps the floor no lower than bottom minus MegaLine.
        if (own)
        {
            int mask = _motor != null ? (int)_motor.environmentMask : Physics.DefaultRaycastLayers;
            return Physics.Raycast(new Vector3(p.x, top - 0.05f, p.z), Vector3.down, out RaycastHit h, 60f, mask, QueryTriggerInteraction.Ignore)
                ? h.point.y : top - 2f;
        }
        const float bottom = -2.0710058f;
        return Mathf.Max(SwingOpenSea.Ready ? SwingOpenSea.BedY(p.x, p.z) : bottom - 15f, bottom - MegaLine);
    }

    public static bool MegaKeepsDeep(Vector3 p)
    {
        if (_it == null) return false;
        // Holds only while the megalodon is up or a deep-lift window is open, and only in water
        // that is not own water; then true while p is above the bed minus 3.
        if (!_it.MegaUp && !(_it._mDeepLift && Time.time < _it._mDeepUntil)) return false;
        if (!SwingSwim.SurfaceAt(p, out float top, out bool own) || own) return false;
        float bed = SwingOpenSea.Ready ? SwingOpenSea.BedY(p.x, p.z) : -42.071007f;
        return p.y > bed - 3f;
    }

    /// <summary>Steps a fall from here forward and says whether it ends in water deep enough for the head.</summary>
    private bool FallsIntoDeep(Vector3 p, Vector3 v)
    {
        // Simulates up to 120 steps of 0.05 s, or 6 s in all. Each step moves by the current
        // velocity and then applies gravity: with the 22.95 fallback and v.y 0, the first step is
        // level and v.y becomes -1.1475.
        float g = _motor != null ? _motor.gravity : 22.95f;
        int mask = _motor != null ? (int)_motor.environmentMask : Physics.DefaultRaycastLayers;
        for (int i = 0; i < 120; i++)
        {
            Vector3 next = p + v * 0.05f;
            v.y -= g * 0.05f;
            Vector3 d = next - p;
            // The step is cast from 0.9 above the point. A hit ends the fall with false unless it
            // lies at a water surface, within 0.5 below it.
            if (d.sqrMagnitude > 1e-6f && Physics.Raycast(p + Vector3.up * 0.9f, d.normalized, out RaycastHit h, d.magnitude, mask, QueryTriggerInteraction.Ignore)
                && (!SwingSwim.SurfaceAt(h.point, out float ws, out bool wown) || h.point.y < ws - 0.5f)) return false;
            p = next;
            if (SwingSwim.SurfaceAt(p, out float top, out bool own))
            {
                // The first point under a surface decides: the depth from there to the floor must
                // reach DeepNeed.
                if (p.y <= top) return top - Floor(p, top, own) >= DeepNeed;
            }
            else if (p.y < SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 2f) * U) / U + .2f) return false;
        }
        return false;
    }

    /// <summary>
    /// The first up call saves SwingDive.Enabled and turns it off; the first down call restores the
    /// saved value. Repeated calls do nothing, so the saved value is never overwritten with false.
    /// </summary>
    private void DiveGate(bool up)
    {
        if (up && !_diveOff)
        {
            _diveWas = SwingDive.Enabled;
            SwingDive.Enabled = false;
            _diveOff = true;
        }
        else if (!up && _diveOff)
        {
            SwingDive.Enabled = _diveWas;
            _diveOff = false;
        }
    }

    // ---------------------------------------------------------------------------------
    // === THE MEGALODON'S OWN HANDS ===
    // ---------------------------------------------------------------------------------
    private void MegaMoves(float now)
    {
        // Presses are stored as timestamps and taken by Took, so a press made during an attack
        // waits for the next cancel point. Each call runs, in order, the hurt check, the attack
        // states, the pounce sound, the breach, the ram and then the ram's slowdown.
        Vector3 fwd = _body.Forward, jaws = _body.Jaws;
        bool wet = SwingSwim.Holding;
        if (_input.GiantSwipePressed) _mgX = now;
        if (_input.GiantBitePressed) _mgB = now;
        MgHurt(now, fwd);
        float k = MgK;
        float t = now - _mgT0;
        switch (_mgDo)
        {
            case MgDo.None:
                if (now >= _xReady && Took(ref _mgX, now)) MgStart(MgDo.Bite, now);
                else if (now >= _bReady && Took(ref _mgB, now)) MgStart(MgDo.Thrash, now);
                break;
            case MgDo.Bite:
                // A bite can chain once the snap plus HeaveUp, scaled by k, has passed, and it
                // ends at MgBiteEnd × k.
                if (t >= (MgSnap + HeaveUp) * k)
                {
                    if (Took(ref _mgX, now)) { MgStart(MgDo.Bite, now); break; }
                    if (Took(ref _mgB, now)) { MgStart(MgDo.Thrash, now); break; }
                }
                if (t >= MgBiteEnd * k) _mgDo = MgDo.None;
                break;
            case MgDo.Thrash:
                // A bite may cut in after the first whip and a new thrash after the second;
                // otherwise the thrash ends at MgThrashEnd × k.
                if (t >= MgWhip(1) * k && Took(ref _mgX, now)) MgStart(MgDo.Bite, now);
                else if (t >= MgWhip(2) * k && Took(ref _mgB, now)) MgStart(MgDo.Thrash, now);
                else if (t >= MgThrashEnd * k) _mgDo = MgDo.None;
                break;
        }
        if (_input.GiantPouncePressed)
        {
            SwingSfx.Sea("speed_burst", jaws, ApeSpinFor, 20f);
            SwingRumble.Pulse(AimHold, 0.55f, 0.2f, 0f, 0f);
        }
        // A breach needs the roar press, its cooldown over, the body swimming, not airborne, not
        // in plunge and in Swim. It then starts a 4 s cooldown.
        if (_input.GiantRoarPressed && now >= _ltReady && wet && !_mAir && !_mPl && _mDo == MegaDo.Swim)
        {
            _ltReady = now + 4f;
            _mDo = MegaDo.Dip;
            _mDoAt = now;
            // The rise is max(30 + 2√scale, 1.05 × speed), capped at ApeSpinFor × MegaTop: at
            // scale 4 and speed 20 this gives max(34, 21) = 34 before the cap.
            _mBreachSp = Mathf.Min(ApeSpinFor * MegaTop, Mathf.Max(30f + 2f * Mathf.Sqrt(MegaScale), 1.05f * _mSpeed));
            Say(string.Format("the megalodon breaches (its rise {0:0} m/s)", _mBreachSp));
        }
        // Ramming needs pounce held above 60% of MegaTop and runs at most every 0.25 s. The
        // contact window is reused until it is over, while boats are struck on every ram tick.
        if (_input.GiantPounceHeld && _mSpeed > 0.6f * MegaTop && now - _mRamAt > 0.25f)
        {
            float L = _body.Length;
            _mRamAt = now;
            if (_mgRamW == null || _mgRamW.over)
            {
                _mgRamW = Contact(0f, 0f, 0.25f, Both(Parts(SwingContact.Strikes.Head), Parts(SwingContact.Strikes.Jaws)), 280f, 30f, 220f, true, "his ram", null, true);
                MgLands(_mgRamW, GrabHunt, MegaFxKind.Ram);
            }
            // The shove is 4 + 0.3 × speed, so speed 20 gives 10.
            Boats(jaws, 0.25f * L, fwd, 4f + 0.3f * _mSpeed, 2f);
        }
        if (_mgRamW != null && _mgRamW.took.sqrMagnitude > 1f)
        {
            // The impulse along forward, divided by mass, gives the speed lost. took is zeroed so
            // each impulse counts once.
            float lost = Vector3.Dot(_mgRamW.took, fwd) / MegaKg;
            _mgRamW.took = Vector3.zero;
            if (lost > 0.05f && !_mAir)
            {
                if (_mPl)
                {
                    float sp = _mPlV.magnitude;
                    // In plunge the velocity is rescaled to the new speed, floored at 0.3;
                    // otherwise speed is floored at 3. The flash strength is lost/6 clamped, so a
                    // loss of 3 gives 0.5.
                    if (sp > 0.1f) _mPlV *= Mathf.Max(0.3f, sp - lost) / sp;
                }
                else _mSpeed = Mathf.Max(3f, _mSpeed - lost);
                _mgLandAt = now;
                _mgLandK = Mathf.Clamp01(lost / 6f);
                Say(string.Format("its ram took {0:0.0} m/s off it", lost));
            }
        }
    }

    /// <summary>
    /// Mass grows with the cube of scale: scale 2 gives 8800.
    /// </summary>
    private static float MegaKg => 1100f * MegaScale * MegaScale * MegaScale;

    /// <summary>
    /// Chains onto any earlier landed handler, which still runs first. Each landing while the
    /// megalodon is up marks the land time and strength and, when not airborne, cuts speed by 12% ×
    /// k. Any effect is sized k × length, or k × 18 with no body.
    /// </summary>
    private void MgLands(SwingContact.Window w, float k, MegaFxKind? fx)
    {
        if (w == null) return;
        System.Action<SwingContact.Touch> was = w.landed;
        w.landed = (t) =>
        {
            was?.Invoke(t);
            if (!MegaUp) return;
            float now = Time.time;
            _mgLandAt = now; _mgLandK = Mathf.Clamp01(k);
            if (!_mAir)
            {
                if (_mPl) _mPlV *= 1f - 0.12f * k;
                else _mSpeed *= 1f - 0.12f * k;
            }
            if (fx.HasValue) FxAt(fx.Value, t.at, _rb != null ? _rb.linearVelocity : Vector3.zero, k * (_body != null ? _body.Length : 18f));
        };
    }

    private static float MgWk => Mathf.Clamp(MegaWindK, 0.3f, 3f);
    /// <summary>
    /// MgRk is an offset from 1, so a recover factor of 1 adds no recovery time.
    /// </summary>
    private static float MgRk => Mathf.Clamp(MegaRecoverK, 0.3f, 3f) - 1f;
    private static float MgSnap => 0.2f * MgWk;
    private static float MgBiteEnd => Oswald + (MgSnap - 0.2f) + 0.65000004f * MgRk;
    private static float MgThrashEnd => 1.05f + (1.05f - MgWhip(2)) * MgRk;
    /// <summary>
    /// The whip times are (0.25 + 0.5i)/Hz: at 2 Hz they are 0.125, 0.375 and 0.625 s.
    /// </summary>
    private static float MgWhip(int i) => (0.25f + 0.5f * i) / MgThrashHz;

    /// <summary>
    /// Every attack time is multiplied by this scale-based factor.
    /// </summary>
    private float MgK => SwingHeave.MoveTime(MegaScale);

    /// <summary>
    /// A bite leaves _xReady at now, so no extra cooldown. The strike latches only when an aim is
    /// found, and MgBite plus a jaw window are scheduled at the snap. A thrash adds a 0.2 s
    /// cooldown and schedules three hits and three windows at the whip times.
    /// </summary>
    private void MgStart(MgDo d, float now)
    {
        _mgDo = d; _mgT0 = now;
        float k = MgK;
        if (d == MgDo.Bite)
        {
            _xReady = now;
            if (AimAtBest(MegaLine, 0.6f * _body.Length, out _, MgSnap * k)) StrikeLatch(true);
            else StrikeLatch(false);
            SwingSfx.Scene("whoosh", _body.Jaws, 0.9f, 14f, 22000f);
            Strike(MgSnap * k, MgBite);
            MgLands(
                Contact(MgSnap * k, 0.10f * k, 0.12f * k, SwingContact.Strikes.Jaws, 260f, 20f, 200f, true, "his bite"),
                0.55f, null);
        }
        else
        {
            _bReady = now + .2f;
            SwingSfx.Scene("shark_thrash", _body.Middle, ApeSpinFor, ApeAimPlant, 22000f);
            // n copies the loop index, so each lambda keeps its own hit number instead of the
            // shared loop variable.
            for (int i = 0; i < 3; i++) { int n = i; Strike(MgWhip(i) * k, () => MgThrashHit(n)); }
            for (int i = 0; i < 3; i++) MgLands(Contact(MgWhip(i) * k, 0.16f * k, 0.10f * k,
                                Both(Parts(SwingContact.Strikes.Tail), Parts(SwingContact.Strikes.Head)), 200f, 45f, 90f, false,
                           "his thrash", null, true), 0.30f, null);
        }
    }

    private void MgBite()
    {
        // It returns if the megalodon is gone by the time the scheduled bite fires. The lunge flag
        // is set only when swimming and not airborne.
        if (!MegaUp) return;
        float L = _body.Length;
        Vector3 fwd = _body.Forward, jaws = _body.Jaws;
        Boats(jaws, HeaveUp * L, fwd, 6f, 1f);
        SwingSfx.Scene("shark_chomp", jaws, 1.4f, ApeAimPlant, 22000f);
        _mgLunge = SwingSwim.Holding && !_mAir;
        FxAt(MegaFxKind.Bite, jaws, _rb != null ? _rb.linearVelocity : fwd * _mSpeed, HeaveUp * L);
    }
    private void MgThrashHit(int i)
    {
        if (!MegaUp) return;
        bool wet = SwingSwim.Holding;
        // Even hits whip to +1 and odd hits to -1. Cross(up, forward) points right, so hits 0 and
        // 2 land right and hit 1 lands left.
        float L = _body.Length, s = (i & 1) == 0 ? 1f : -1f;
        Vector3 f = _body.Forward; f.y = 0f; f = f.sqrMagnitude > .0001f ? f.normalized : Vector3.forward;
        Vector3 thrash = Vector3.Cross(Vector3.up, f) * s;
        // The hit point sits 0.22 L to the side of the middle and 0.15 L behind it.
        Vector3 at = _body.Middle + thrash * (.22f * L) - f * (.15f * L);
        Boats(at, .30f * L, thrash, 5f, 2f);
        SwingSfx.Scene("shark_thrash", at, BwFat, ApeAimPlant, 22000f);
        FxAt(MegaFxKind.Thrash, at, thrash * (2f + .3f * L), .30f * L);
        // A splash is made only when wet and the point is above the surface minus SpinCatch ×
        // Height.
        if (wet && SwingSwim.SurfaceAt(at, out float top, out bool own) && at.y > top - SpinCatch * Height())
            SwingBoats.Splash(new Vector3(at.x, top, at.z), thrash * 3f, 2.2f * MegaScale / 2.6f);
    }

    private void MgHurt(float now, Vector3 fwd)
    {
        float hurt = SwingPlayerDamage.HurtAt;
        // The first call only records a baseline, found by the below -99 value. After that, only a
        // new hurt time less than 0.5 s old starts a reaction, turned away from the side HurtFrom
        // gives.
        if (_mgHurtSeen < -99f) { _mgHurtSeen = hurt; return; }
        if (hurt <= _mgHurtSeen) return;
        _mgHurtSeen = hurt;
        if (now - hurt > .5f) return;
        _mgReactT0 = now;
        _mgReactSide = -HurtFrom(fwd);
    }

    private float Height() => BwFat * MegaScale;

    /// <summary>A point striking the boats.</summary>
    private static void Boats(Vector3 at, float r, Vector3 dir, float shove, float lift)
    {
        // The strike comes from r back along dir. All values are multiplied by U for the boats.
        Vector3 from = at - (dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward) * r;
        SwingBoats.StrikeAt(at * U, r * U, from * U, shove * U, lift * U, true);
    }

    private void MegaFixed(float dt)
    {
        // On only in the Giant or Growing phase, as the megalodon and alive. When off, the swim
        // state is reset and only DeepLift runs.
        bool on = MegaUp && (_phase == Phase.Giant || _phase == Phase.Growing) && !SwingPlayerDamage.Dead;
        DiveGate(on);
        if (!on)
        {
            _mAir = false;
            _mDo = MegaDo.Swim;
            _mSprayK = 0f;
            _mPl = false;
            DeepLift();
            return;
        }
        if (dt <= 0f) return;
        float now = Time.time;
        bool wet = SwingSwim.Holding;
        Vector3 p = _rb.position;
        float g = _motor.gravity;
        // Below the line, an 8 s deep-lift window is opened; DeepLift acts on it only once the
        // megalodon is off.
        if (p.y < -20.671005f) { _mDeepLift = true; _mDeepUntil = now + 8f; }
        if (_mAir)
        {
            // Re-entry needs a downward velocity, more than 0.15 s in the air, and either the wet
            // state or a point 0.3 below the surface.
            bool falling = _mVel.y < 0f && now - _mAirAt > 0.15f;
            bool under = SwingSwim.SurfaceAt(p, out float top, out bool own) && p.y < top - 0.3f;
            if (falling && (wet || under))
            {
                Reenter(p, under ? top : p.y + 0.3f);
                _rb.linearVelocity = _mPl ? _mPlV : Quaternion.Euler(-_mPitch, _mYaw, 0f) * Vector3.forward * _mSpeed;
                return;
            }
            if (_motor.Grounded) { _mAir = false; return; }
            // A ballistic step with linear drag CD0. Yaw follows flat velocity above 0.5 (squared
            // 0.25), and pitch is the asin of the vertical share of speed.
            _mVel += Vector3.down * (g * dt);
            _mVel *= 1f - CD0 * dt;
            _rb.linearVelocity = _mVel;
            Vector3 flat = new Vector3(_mVel.x, 0f, _mVel.z);
            if (flat.sqrMagnitude > 0.25f)
            {
                _mYaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                _motor.FaceYaw(_mYaw);
            }
            _mPitch = Mathf.Asin(Mathf.Clamp(_mVel.y / Mathf.Max(0.1f, _mVel.magnitude), -1f, 1f)) * Mathf.Rad2Deg;
            _mSprayK = 0f;
            return;
        }
        if (!wet)
        {
            _mSprayK = 0f;
            // Dry and not airborne: within 0.2 above a surface the swim velocity is kept.
            // Otherwise, off the ground, the body starts a drop that carries the current velocity.
            if (SwingSwim.SurfaceAt(p, out float top, out _) && p.y < top + 0.2f)
            {
                _rb.linearVelocity = _mPl ? _mPlV : Quaternion.Euler(-_mPitch, _mYaw, 0f) * Vector3.forward * _mSpeed;
                return;
            }
            if (!_motor.Grounded)
            {
                _mAir = true;
                _mDrop = true;
                _mBreach = false;
                _mPl = false;
                _mAirAt = now;
                _mVel = _rb.linearVelocity;
            }
            return;
        }
        if (!SwingSwim.SurfaceAt(p, out float surface, out bool ownWater)) return;
        Swim(dt, now, p, surface, ownWater, g);
    }

    /// <summary>
    /// The lift ends once the window passes, the body rises above the line plus 0.3, or it leaves
    /// non-own water. Otherwise upward speed is raised to at least min(5, 2 × (line + 0.5 − y)): 2
    /// below the line gives 5, and 1 below gives 3.
    /// </summary>
    private void DeepLift()
    {
        if (!_mDeepLift || _rb == null) return;
        const float line = -20.671005f;
        Vector3 p = _rb.position;
        bool own = false;
        if (Time.time > _mDeepUntil || p.y > line + 0.3f || !SwingSwim.SurfaceAt(p, out _, out own) || own)
        {
            _mDeepLift = false;
            return;
        }
        Vector3 v = _rb.linearVelocity;
        v.y = Mathf.Max(v.y, Mathf.Min(5f, (line + 0.5f - p.y) * 2f));
        _rb.linearVelocity = v;
    }

    /// <summary>
    /// A breach angle goes from 56 to 68 as speed runs from 30 to 30 + PlungeClimb. Others go from
    /// ApeAimPlant to 48 between LeapMin and MegaTop, and Max(1, …) keeps the divisor nonzero.
    /// </summary>
    private static float LeapAngle(float speed, bool breach)
    {
        if (breach) return Mathf.Lerp(56f, 68f, Mathf.Clamp01((speed - 30f) / PlungeClimb));
        return Mathf.Lerp(ApeAimPlant, 48f, Mathf.Clamp01((speed - LeapMin) / Mathf.Max(1f, MegaTop - LeapMin)));
    }
}
}
