/*
 * Runs the rival's giant forms: choosing a form, the wind-up that builds a cat or snake body under
 * a shared root, the per-frame Grow, Out, Shrink and Leave states, and the return to the man.
 * BeginChange settles _form and starts the Change act or a fallback act. ChangeStep builds the
 * body, starts a form change in _fc and sets _giant to Grow. StepGiant then moves _giant along,
 * with the hunts calling FormWounds and FormOver each think. _cat, _snake and _wolf hold the live
 * body, and GiantAlive, GiantAt and the shrink paths test them in that order. BackToMan nulls all
 * three and sets _giant to None; a body killed in giant form is kept as a corpse until it has been
 * unseen.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingRival : MonoBehaviour
    {
        #region Lines off

        /// <summary>
        /// Does nothing when there is no line or it is already inactive, so it can be called at any
        /// time.
        /// </summary>
        private void SwingOff()
        {
            if (_line != null && _line.Active) _line.Stop(true);
        }

        /// <summary>
        /// The third argument is true only when shown is asked for and the current move is Swing,
        /// so other moves redraw the lines with it false.
        /// </summary>
        private void SwingLines(bool shown)
        {
            if (_line == null || _rig == null) return;
            _line.Draw(_rig.GetWristWorld(true), _rig.GetWristWorld(false),
                shown && _move == Move.Swing);
        }

        /// <summary>
        /// Outside an active Swing the freshly constructed pose is returned untouched, so the
        /// animator gets no reach, line or anchor data from the hands.
        /// </summary>
        private SwingRivalAnim.SwingPose SwingPoseNow()
        {
            SwingRivalAnim.SwingPose pose = new SwingRivalAnim.SwingPose();
            if (_move != Move.Swing || _line == null || !_line.Active) return pose;
            SwingLineRun.Hand hl = _line.L;
            SwingLineRun.Hand hr = _line.R;
            pose.On = true;
            pose.ReachL = hl.Out;
            pose.ReachR = hr.Out;
            pose.LineL = hl.attached;
            pose.LineR = hr.attached;
            pose.AnchorL = hl.anchor;
            pose.AnchorR = hr.anchor;
            pose.ThwipL = hl.fireAnim;
            pose.ThwipR = hr.fireAnim;
            pose.StyleL = hl.style;
            pose.StyleR = hr.style;
            return pose;
        }
        #endregion

        #region The forms

        // The forms he may choose himself
        private static bool Drives(string form)
        {
            // The test is exact and case-sensitive. It filters a requested form in BeginChange and
            // is also passed to SwingApexZones.FormFor as its filter, so WOLF is never picked by
            // either route.
            return form == "CAT" || form == "SNAKE";
        }

        /// <summary>
        /// BackToMan nulls all three, so this turns false there even if _giant was not yet None.
        /// </summary>
        private bool GiantAlive
        {
            get
            {
                return _cat != null || _snake != null || _wolf != null;
            }
        }

        /// <summary>
        /// The snake has no feet, so its head stands in. With no body left, the feet last recorded
        /// by ChangeStep or StartShrink are used.
        /// </summary>
        private Vector3 GiantAt
        {
            get
            {
                if (_cat != null) return _cat.Feet;
                if (_snake != null) return _snake.Head;
                if (_wolf != null) return _wolf.Feet;
                return _giantFeet;
            }
        }

        /// <summary>
        /// Form positions are multiplied by U to match ChestPos, which TakenWhere divides by U to
        /// go back. While _giant is set but no body exists yet, the chest is used.
        /// </summary>
        public Vector3 LockPos
        {
            get
            {
                if (_giant != Giant.None)
                {
                    if (_cat != null) return _cat.Middle * U;
                    if (_snake != null) return (_snake.Head + Vector3.up * FadeFor) * U;
                    if (_wolf != null) return _wolf.Middle * U;
                }
                return ChestPos;
            }
        }

        /// <summary>
        /// The radius is 22% of the giant's length with a floor of 0.6, e.g. a 20 m snake gives
        /// 4.4, while a length of 2 would give 0.44 and is raised to 0.6.
        /// </summary>
        public float LockRadius
        {
            get
            {
                if (_giant == Giant.None || !GiantAlive) return 0.6f;
                return Mathf.Max(0.6f, 0.22f * _giantLen);
            }
        }

        /// <summary>
        /// Needs both a giant state and a live body, so it is true from Grow onward once a body was
        /// made, and false after BackToMan.
        /// </summary>
        public bool InGiantForm
        {
            get { return _giant != Giant.None && GiantAlive; }
        }

        /// <summary>
        /// IsChildOf is also true for the transform itself, so colliders on his own object, on
        /// _root or on the giant root all count; a null collider never does.
        /// </summary>
        public bool Owns(Collider col)
        {
            if (col == null) return false;
            Transform t = col.transform;
            if (t.IsChildOf(transform)) return true;
            if (_root != null && t.IsChildOf(_root)) return true;
            return _giantRoot != null && t.IsChildOf(_giantRoot);
        }

        private void BeginChange(float d, string want = null)
        {
            float now = Time.time;
            string haveWhy = null;
            // A requested form is kept only if Drives allows it and SwingApexGiant.Fits accepts it
            // at his feet; Fits runs only after the first two tests pass, so haveWhy can still be
            // null here.
            string own = want != null && Drives(want)
                && SwingApexGiant.Fits(want, Feet, out haveWhy) ? want : null;
            // _counterTo records SwingApexGiant.HisForm only when the requested form was taken;
            // FormOver ends the form early once that value has moved on.
            _counterTo = own != null ? SwingApexGiant.HisForm : null;
            // Without an accepted request, FormFor picks from the zone at his feet using d and the
            // wet flag, and as an out parameter it always overwrites haveWhy.
            string form = own != null ? own
                : SwingApexZones.FormFor(Feet, d, Drives, out haveWhy, SwingSwim.Wet);

            if (form != null)
            {
                _form = form;
                Begin(Act.Change);
                Say("changes form here: the " + form);
                return;
            }

            // No form fits here. In open zones he heads for room near by;
            // anywhere else he waits and does something that fits.
            SwingApexZones.Zone zAt = SwingApexZones.Of(Feet);
            Vector3 room;
            // Only street, park, roof and narrow zones look for room, and only within 40 for the
            // cat; other zones go straight to waiting.
            if ((zAt == SwingApexZones.Zone.Street || zAt == SwingApexZones.Zone.Park
                || zAt == SwingApexZones.Zone.Roof || zAt == SwingApexZones.Zone.Narrow)
                && SwingApexGiant.RoomNear("CAT", Feet, 40f, out room))
            {
                // The form is fixed to CAT because the room was searched for the cat, and
                // ChangeStep later reads _form.
                _openAt = room;
                _form = "CAT";
                // The distance printed is the flat offset rounded, e.g. 12.6 shows as 13 m.
                Say("no room for a form here (" + (haveWhy ?? "none fits")
                    + "): to open ground " + Mathf.RoundToInt(Flat(room - Feet))
                    + " m off");
                Begin(Act.ToOpen);
                return;
            }
            _changeAt = now + 6f;
            Say("no room to change (" + (haveWhy ?? "none near") + "): a move that fits");
            // Spray needs both MaySpray and its own timer _sprayAt to have passed; failing either,
            // he chases.
            if (MaySpray && now >= _sprayAt)
            {
                Begin(Act.Spray);
                return;
            }
            Begin(Act.Chase);
        }

        // the giant's life beside the man — the grow, the hunt, the shrink
        private void StepGiant(float dt, string aside)
        {
            // The form-change timer _gT uses unscaled time, so it keeps pace in real seconds even
            // when time is scaled, while the hunts still get the scaled dt.
            float real = Time.unscaledDeltaTime;
            switch (_giant)
            {
                case Giant.Grow:
                    _gT += real;
                    // the snake grows as it comes out
                    if (_snake != null && _fc != null)
                        _snake.Size = Mathf.Max(0.05f, _fc.Size01);
                    if (_fc != null && _fc.Breathe) FormBreath();
                    // Without a form change the giant comes out at once. Otherwise it waits for
                    // NewReal, then takes full size, turns the cat shootable (it was not while
                    // growing) and shows it.
                    if (_fc == null || _fc.NewReal)
                    {
                        Size(1f, true);
                        _giant = Giant.Out;
                        _gT = 0f;
                        _between = false;
                        if (_cat != null)
                        {
                            _cat.shootable = true;
                            _cat.Show(true);
                        }
                        else if (_wolf != null)
                            _wolf.Show(true);
                        // If the form change never asked for a breath, it is played here so the
                        // form does not come out silent.
                        if (!_formBreathed) FormBreath();
                    }
                    break;
                case Giant.Out:
                    // Each hunt first moves the form's wounds onto his health; with no body left,
                    // he is simply the man again.
                    if (_cat != null) { HuntAsCat(dt, aside); }
                    else if (_snake != null) { HuntAsSnake(dt, aside); }
                    else if (_wolf != null) { HuntAsWolf(dt, aside); }
                    else BackToMan();
                    break;
                // Shrink follows _fc.Size01 on the snake with a floor of 0.02 and ends when the
                // old form is gone; with no form change it ends at once.
                case Giant.Shrink:
                    _gT += real;
                    if (_fc != null)
                    {
                        if (_snake != null)
                            _snake.Size = Mathf.Max(0.02f, _fc.Size01);
                        if (_fc.OldGone) BackToMan();
                    }
                    else BackToMan();
                    break;
                // Leave shrinks the same way while a form change exists; without one it hands the
                // real delta to StepLeave.
                case Giant.Leave:
                    _gT += real;
                    if (_fc != null)
                    {
                        if (_snake != null)
                            _snake.Size = Mathf.Max(0.02f, _fc.Size01);
                        if (_fc.OldGone) BackToMan();
                    }
                    else StepLeave(real);
                    break;
            }
        }

        // The wind-up, then the giant is made where he stands
        private void ChangeStep(float dt)
        {
            // Only the horizontal velocity is cleared, so he stands in place but still falls if
            // airborne.
            vel.x = 0f; vel.z = 0f;
            _glowFlare = true;                   // the shivering lamp
            // While winding up, _swellK rises linearly with _stepT, e.g. a tell of 0.8 at _stepT
            // 0.4 gives 0.5; the body is built only after the tell has passed.
            float tell = Tell(LeaveUp);
            if (_stepT < tell)
            {
                _swellK = Mathf.Clamp01(_stepT / tell);
                return;
            }
            _swellK = 0f;
            _glowFlare = false;

            Vector3 f = Feet;
            string form = _form ?? "CAT";
            string why;
            // the place may no longer fit the form after the wind-up
            if (!SwingApexGiant.Fits(form, f, out why))
            {
                Say("no room after all (" + why + ")");
                // The next try waits five seconds and he rests for 0.8 meanwhile.
                _changeAt = Time.time + 5f;
                Begin(Act.Rest, 0.8f);
                return;
            }

            // The root is made once, survives scene loads and is kept by SwingReplay; every later
            // giant is built under the same root.
            if (_giantRoot == null)
            {
                GameObject go = new GameObject("~Rival's giant");
                DontDestroyOnLoad(go);
                _giantRoot = go.transform;
                SwingReplay.Keep(_giantRoot);
            }
            Vector3 toHim = Him - f;
            toHim.y = 0f;
            // Atan2(x, z) gives the yaw with +z as 0 degrees, e.g. him at (1, 0, 1) from the feet
            // gives 45. When he is within 0.1 horizontally, the current facing is converted to
            // degrees instead.
            float yaw = toHim.sqrMagnitude > 0.01f ? Mathf.Atan2(toHim.x, toHim.z) * Mathf.Rad2Deg
                : facing * Mathf.Rad2Deg;

            string giantWas;
            if (form == "SNAKE")
            {
                // Length is held to 6 to 60. A failed Make is logged, and with no body he rests
                // one second and waits ten before changing again.
                float len = Mathf.Clamp(SwingApexGiant.SnakeLength, 6f, 60f);
                try { _snake = SwingSnake.Make(_giantRoot, SwingSnake.Look.Python, len, f, yaw, 9400); }
                catch (Exception ex) { Debug.LogException(ex); _snake = null; }
                if (_snake == null) { _changeAt = Time.time + 10f; Begin(Act.Rest, 1f); return; }
                _snake.Size = 0.05f;             // scale from nothing
                // Zero marks the snake's life as not yet recorded; FormWounds then captures the
                // body's full life on its first pass.
                _snakeLife0 = 0f;
                _giantLen = len;
                giantWas = "into the giant snake (" + Mathf.RoundToInt(len) + " m)";
            }
            else
            {
                // CatKind 1 gives a tiger; any other value gives a lion.
                SwingBigCat.Kind kind = SwingApexGiant.CatKind == 1
                    ? SwingBigCat.Kind.Tiger : SwingBigCat.Kind.Lion;
                float kscale = Mathf.Clamp(SwingApexGiant.CatScale, 1.5f, 12f);
                try { _cat = SwingBigCat.Make(kind, _giantRoot, f, yaw, 9300, kscale); }
                catch (Exception ex) { Debug.LogException(ex); _cat = null; }
                if (_cat == null) { _changeAt = Time.time + 10f; Begin(Act.Rest, 1f); return; }
                _cat.shootable = false;         // not shootable while it grows
                _cat.Show(true);
                // The hold count is set huge and snapshotted; FormWounds turns any drop in it into
                // his wound and resets the cat's count back to the snapshot.
                _cat.holds = 100000;
                _catHolds = _cat.holds;
                // The lambda is evaluated by the cat itself, so it can follow his current
                // position, one unit up, rather than where he stood now.
                _cat.LookAt(() => Him + Vector3.up);
                // Length is the kind's base length times the scale, e.g. a base of 3 at 4.0 gives
                // 12; this feeds reach, pounce distance and lock radius.
                _giantLen = SwingBigCat.LengthOf(kind) * kscale;
                _catSmr = _cat.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (_catSmr != null) _catSmr.forceRenderingOff = true;  // hidden until it's out
                giantWas = "into the giant " + kind.ToString().ToLowerInvariant() + " (×" + kscale.ToString("0.0") + ")";
            }
            // Any running form change is turned off before a new one starts from no form into this
            // one, 1.15 above his feet.
            FormChangeOff();
            _fc = SwingFormChange.Begin(null, form,
                f + Vector3.up * 1.15f, !grounded);
            // the cat's renderer is shown by the form change; the snake's body
            // is scaled above
            _fc.To = form == "SNAKE" ? null : _catSmr;
            // Cleared so Grow can play the breath once the new form appears.
            _formBreathed = false;
            BetweenAt(f, Vector3.zero, true);
            _betweenTillDown = false;
            _giantFeet = f;
            _giant = Giant.Grow;
            _gT = 0f;
            // The act is set directly and its timer zeroed here, not through Begin.
            _act = Act.Giant;
            _actT = 0f;
            // Longer in later phases, and scaled by how hard he is.
            _giantUntil = Time.time + (_phase >= 3 ? 12f : 10f)
                * Mathf.Lerp(0.85f, 1.15f, (Hard - 0.5f) / 1.5f);
            // The first pounce or strike can come no sooner than 1.2 s after the change.
            _pounceAt = Time.time + 1.2f;
            _outOfReach = 0f;
            _giantDead = false;
            _crouchUntil = 0f;
            // Health at the start of the form, so FormOver can measure how much he lost while in
            // it.
            _formHurt = health;
            _giantSince = Time.time;
            // A counter change cools down faster; an ordinary one adds ten seconds to its
            // cooldown.
            _changeAt = Time.time + (_counterTo != null
                ? Cool(12f, 8f, 6f)
                : Cool(22f, 12f, 10f) + 10f);
            SwingBystanders.TriggerAlert(f.x * U, f.z * U, 6f, 3f);
            Say(giantWas);
        }

        // The form's first breath: a roar, a hiss or a growl
        private void FormBreath()
        {
            // Set first, so the fallback at the end of Grow does not play a second breath.
            _formBreathed = true;
            if (_cat != null) { _cat.Roar(); return; }
            if (_snake != null)
                SwingSfx.Scene("cat_hiss", _snake.Head, 1.2f, SwingFrom, 22000f);
            else if (_wolf != null)
                _wolf.Say("growl", 1f);
        }

        // Moves the form's wounds onto his health. True when the form fell
        // or he died in it.
        private bool FormWounds()
        {
            float wound = 0f;
            bool down = false;
            if (_cat != null)
            {
                if (_cat.Down) down = true;
                else if (_cat.holds != _catHolds)
                {
                    // The drop in holds is scaled by the rival's bullet damage and halved, e.g. 4
                    // holds at a scale of 10 cost a wound of 20, and the count is reset to the
                    // snapshot.
                    wound = Mathf.Max(0, _catHolds - _cat.holds) * BulletDamageOnRivalScale(KeepOff) * 0.5f;
                    _cat.holds = _catHolds;
                }
            }
            else if (_snake != null)
            {
                SwingGoreBody bd = _snake.Body;
                if (_snake.Dead || (bd != null && bd.Dead)) down = true;
                else if (bd != null)
                {
                    // On the first pass the body's full life is stored and the body is cut to the
                    // small margin SnakeAbsorb, with no wound taken.
                    if (_snakeLife0 <= 0f)
                    {
                        _snakeLife0 = Mathf.Max(1f, bd.lifeMax);
                        // the body keeps a small margin of life; what it
                        // loses below that becomes his wound
                        bd.lifeMax = SnakeAbsorb;
                        bd.life = SnakeAbsorb;
                    }
                    else if (bd.life < SnakeAbsorb)
                    {
                        // Later losses below the margin count as a share of the stored full life,
                        // e.g. full life 500, margin 50 and life 25 give 25/500 of VillainMax
                        // times 0.6, which is 3 when VillainMax is 100; the body is then refilled
                        // to the margin.
                        wound = (SnakeAbsorb - bd.life) / _snakeLife0 * VillainMax * 0.6f;
                        bd.life = SnakeAbsorb;
                    }
                }
            }
            else if (_wolf != null)
            {
                SwingGoreBody bd = _wolf.Gore;
                if (_wolf.Down || (bd != null && bd.Dead)) down = true;
                else if (bd != null)
                {
                    if (_wolfLife0 <= 0f)
                    {
                        _wolfLife0 = Mathf.Max(1f, bd.lifeMax);
                        bd.lifeMax = SnakeAbsorb;       // same margin as the snake's
                        bd.life = SnakeAbsorb;
                    }
                    else if (bd.life < SnakeAbsorb)
                    {
                        wound = (SnakeAbsorb - bd.life) / _wolfLife0 * VillainMax * 0.6f;
                        bd.life = SnakeAbsorb;
                    }
                }
            }
            // Once he is defeated, neither felling nor wounds are applied again.
            if (Defeated) return false;
            // A felled form costs him a full hit, and he leaves it.
            if (down)
            {
                health = Mathf.Max(0f, health - VillainCost(VillainMax));
                TowerKeep();
                if (_tw != null && _tw.street)
                    SwingGiantTags.RaiseBroken(_giantRoot, _form
                        ?? "CAT", "a blow that felled it");
                Say("the giant broken by one blow: a man again");
                // A true return stops the calling hunt for this frame; the form leaves rather than
                // shrinks.
                StartLeave();
                return true;
            }
            // A wound is applied through VillainCost and the form ends only if his health hits
            // zero.
            if (wound <= 0f) return false;
            health = Mathf.Max(0f, health - VillainCost(wound));
            TowerKeep();
            if (health > 0f) return false;
            // Killed as the giant: beaten.
            Defeated = true;
            _giantDead = true;
            // The last blow pushes the body away from him on the flat; if the two stand within
            // 0.1, it falls forward.
            Vector3 away = GiantAt - Him;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            pos = GiantAt * U;
            if (_cat != null)
            {
                // Holds are set to one so the strike can fell the cat, and the body is then kept
                // as his corpse.
                _cat.holds = 1;
                _cat.Struck(away.x, away.z, 300f, 40f, true, _cat.Middle,
                    "his last wound", true);
                Lie(_cat, null);
                _cat = null;
            }
            if (_snake != null)
            {
                SwingGoreBody bd = _snake.Body;
                // A snake with no gore body is killed outright instead of struck.
                if (bd != null) bd.Struck(away.x, away.z, 300f, 40f, true,
                    _snake.Head, "his last wound", true);
                else _snake.Kill();
                Lie(null, _snake);
                _snake = null;
            }
            // The wolf is struck and dropped, not kept as a corpse; _giant goes to None directly,
            // without the man's return.
            if (_wolf != null) { _wolf.Strike(); _wolf = null; }
            _giant = Giant.None;
            Say("killed as the giant: beaten");
            SwingApexBeasts.SendOff();
            return true;
        }

        // Whether the form ends now. True when it began to shrink.
        private bool FormOver(string aside, bool reach, float d, float dt)
        {
            // On the street a separate rule decides the end.
            if (_tw != null && _tw.street) return StreetFormOver();
            float now = Time.time;
            // Out-of-reach time builds with dt and is reset by any frame in reach.
            _outOfReach = reach ? 0f : _outOfReach + dt;
            // A young form holds on unless sent aside, out of time or too far.
            bool young = now - _giantSince < 4f;
            // Hurt means he lost more than a fifth of VillainMax in this form, e.g. 80 to 59 with
            // VillainMax 100 is a loss of 21.
            bool hurt = _formHurt - health > VillainMax * 0.2f;
            string herForm = SwingApexGiant.HisForm;
            // Answered means the form he countered has changed and this form is no longer the
            // counter to his present one, or he has none now.
            bool answered = _counterTo != null && herForm != _counterTo
                && (herForm == null || Counter(herForm) != _form);
            // Aside, time running out or a distance over 80 end even a young form; youth only
            // shields it from being hurt, being out of reach for more than 2 s, or being answered.
            if (aside == null && now <= _giantUntil && d <= 80f
                && (young || !(hurt || _outOfReach > 2f || answered)))
                return false;
            // The message names the first cause in the order aside, answered, out of reach, hurt.
            Say(aside != null ? "a man again (" + aside + ")"
                : answered ? "a man again: the " + (_form ?? "form").ToLowerInvariant()
                    + " answered a giant he isn't now"
                : _outOfReach > 2f ? "a man again: he's out of its reach"
                : hurt ? "a man again: the form's losing" : "a man again");
            // An answered counter shortens the wait, so he may change again soon.
            if (answered)
                _changeAt = Mathf.Min(_changeAt, now + Cool(6f, 4f, 3f));
            _counterTo = null;
            StartShrink();
            return true;
        }

        // The giant cat hunting him: walk in, crouch, pounce
        private void HuntAsCat(float dt, string aside)
        {
            // FormWounds can null the cat when he is killed in it, hence the null check after it.
            if (FormWounds()) return;
            if (_cat == null) return;
            if (RiddenCat(dt, aside)) return;    // that cat is his to ride
            if (_tw != null && _tw.street) { StreetCat(dt); return; }
            float now = Time.time;
            pos = _cat.Feet * U;
            // Bystanders are alerted at most every 0.8 s.
            if (now - _panicAt > 0.8f)
            {
                _panicAt = now;
                SwingBystanders.TriggerAlert(pos.x, pos.z, 3f, 2f);
            }

            Vector3 him = Him;
            Vector3 own = _cat.Feet;
            float d = Flat(him - own);
            // In reach means a height gap under half the giant's length and him not in water, e.g.
            // under 6 for a 12 m cat.
            bool reach = Mathf.Abs(him.y - own.y) < 0.5f * _giantLen && !SwingSwim.Wet;

            // FormOver is not asked mid-leap, so a leap under way always finishes first.
            if (!_cat.Leaping && FormOver(aside, reach, d, dt)) return;

            // Leaping, or mid-crouch: nothing chosen until it's done
            if (_cat.Leaping || now < _thinkCat) return;
            // Decisions come at most every 0.2 s.
            _thinkCat = now + 0.2f;
            if (now < _crouchUntil) return;                  // telegraphing

            // A passed crouch time means the tell is over: leap at the ground under him, taking
            // 0.35 plus 0.025 per metre, clamped between FadeFor and 0.8, e.g. 0.6 at 10 m. The
            // next pounce waits 2.2 over Hard.
            if (_crouchUntil > 0f)
            {
                _crouchUntil = 0f;
                Vector3 anyLand = new Vector3(him.x, Ground(him, him.y + 1f), him.z);
                _cat.Leap(anyLand, Mathf.Clamp(0.35f + 0.025f * d, FadeFor, 0.8f), Pounced);
                _pounceAt = now + 2.2f / Hard;
                return;
            }
            // Close enough: crouch first, then pounce
            if (reach && d < 0.65f * _giantLen && now >= _pounceAt)
            {
                _crouchUntil = now + Tell(LeaveUp);
                _cat.Do(SwingBigCat.Doing.Crouch);
                _cat.Growl();
                return;
            }
            // Within 1.5 it stands; farther, it walks to the ground under him.
            if (d > 1.5f)
                _cat.Walk(new[] { new Vector3(him.x, Ground(him, own.y + 2f), him.z) }, true);
        }

        private void Pounced()
        {
            // Runs when the leap lands; the cat may be gone by then.
            if (_cat == null) return;
            Vector3 land = _cat.Feet;
            SwingGoreBody g = _cat.Gore;
            // The blow uses the cat's feet and chest contact parts together.
            GiantBlow(land,
                Both(SwingContact.Of(g, SwingContact.Strikes.Feet),
                     SwingContact.Of(g, SwingContact.Strikes.Chest)),
                230f, 60f, 140f, "the giant cat's pounce");
            _cat.Roar();
        }

        // The giant snake hunting him: close in, coil, strike
        private void HuntAsSnake(float dt, string aside)
        {
            // As with the cat, FormWounds may null the snake.
            if (FormWounds()) return;
            if (_snake == null) return;
            if (RiddenSnake(dt, aside)) return;  // that snake is his to ride
            float now = Time.time;
            pos = _snake.Head * U;
            if (now - _panicAt > 0.8f)
            {
                _panicAt = now;
                SwingBystanders.TriggerAlert(pos.x, pos.z, 3f, 2f);
            }

            Vector3 him = Him;
            Vector3 own = _snake.Head;
            float d = Flat(him - own);
            // Reach for the snake is a fixed height gap under 3 and him not in water.
            bool reach = Mathf.Abs(him.y - own.y) < 3f && !SwingSwim.Wet;

            // Not asked while the snake is busy, so a strike under way finishes first.
            if (!_snake.Busy && FormOver(aside, reach, d, dt)) return;

            if (_snake.Busy || now < _thinkCat) return;
            _thinkCat = now + 0.25f;
            if (now < _crouchUntil) return;                   // coiling up

            // The coil is over: strike at a point 0.6 above the ground under him; the next strike
            // waits 1.8 over Hard.
            if (_crouchUntil > 0f)
            {
                _crouchUntil = 0f;
                // straight at him
                Vector3 into = new Vector3(him.x, Ground(him, own.y + 2f) + 0.6f, him.z);
                _snake.Strike(into, Struck);
                _pounceAt = now + 1.8f / Hard;
                return;
            }
            // Coil up to strike when he's in reach
            if (reach && d < _snake.Reach + 0.5f && now >= _pounceAt)
            {
                _crouchUntil = now + Tell(LeaveUp);
                _snake.Stop();
                SwingSfx.Scene("cat_hiss", own, 1.1f, 20f, 22000f);
                return;
            }
            // Otherwise move toward him
            _snake.GoTo(him, true);
        }

        private void Struck()
        {
            // Runs when the strike ends; the snake may be gone by then.
            if (_snake == null) return;
            SwingGoreBody bd = _snake.Body;
            GiantBlow(_snake.Snout,
                Both(SwingContact.Of(bd, SwingContact.Strikes.Jaws),
                     SwingContact.Of(bd, SwingContact.Strikes.Head)),
                160f, SwingFrom, 120f, "the giant snake's strike");
        }

        // A giant's blow: heavy sounds, and a contact window that hurts him
        // and hits cars
        private void GiantBlow(Vector3 at, SwingContact.Part[] parts, float force,
            float up, float damage, string by)
        {
            // The sounds play even before a body root exists; only the contact window needs the
            // root.
            SwingSfx.Scene("land_heavy", at, 1.4f, SwingFrom, 22000f);
            SwingSfx.Scene("impact_concrete", at, 1.2f, 24f, 22000f);
            if (_giantRoot == null) return;         // no body while it's born

            float hard = Hard;                      // captured for the callback
            SwingContact.Window w = SwingContact.Animal(_giantRoot, parts,
                0f, 0.25f, force, up, damage, by, false, t =>
                {
                    // The callback does nothing once the player is dead or has no combat;
                    // otherwise it pushes along the flattened velocity of t, or forward if that is
                    // nearly zero.
                    if (SwingPlayerDamage.Dead || _playerCombat == null) return;
                    Vector3 shove = t.vel;
                    shove.y = 0f;
                    shove = shove.sqrMagnitude > 0.0001f ? shove.normalized : Vector3.forward;
                    _playerCombat.TakeRivalBlow(shove.x, shove.z, true);
                    // The player's hurt uses Hard as it was when the blow began, not the damage
                    // given to the window.
                    SwingPlayerDamage.Hurt(_playerCombat, 0.5f * hard, by);
                    _playerCombat.AddShake(1.2f);
                }, 1f);
            if (w != null) w.cars = true;
        }

        private static SwingContact.Part[] Both(SwingContact.Part[] a, SwingContact.Part[] b)
        {
            // Either list alone is returned as it is, and two nulls give null; otherwise a's parts
            // come first, then b's.
            if (a == null) return b;
            if (b == null) return a;
            SwingContact.Part[] both = new SwingContact.Part[a.Length + b.Length];
            a.CopyTo(both, 0);
            b.CopyTo(both, a.Length);
            return both;
        }

        // The giant collapses: a form change from it back to the man
        private void BeginCollapse()
        {
            FormChangeOff();
            // It breaks from the form whose body is live, else the form chosen last, else the cat.
            string breaks = _cat != null ? "CAT"
                : _snake != null ? "SNAKE"
                : _wolf != null ? "WOLF"
                : _form ?? "CAT";
            Vector3 at = GiantAlive ? GiantAt : _giantFeet;
            _fc = SwingFormChange.Begin(breaks, null,
                at + Vector3.up * 1.15f,
                at.y > Ground(at, at.y + 1.5f) + 0.6f);
            // The renderer hidden by the change is the cat renderer for any form but the snake.
            _fc.From = _snake != null ? null : _catSmr;
            SwingGoreBody bd = _cat != null ? _cat.Gore
                : _snake != null ? _snake.Body : _wolf != null ? _wolf.Gore : null;
            // Marked when the body has pieces.
            _fc.Marked = bd != null && bd.HasPieces;
        }

        private void StartShrink()
        {
            // With no body he is the man at once; a damaged form leaves instead of shrinking.
            if (!GiantAlive) { BackToMan(); return; }
            if (FormShows()) { StartLeave(); return; }
            _giantFeet = GiantAt;
            if (_cat != null)
            {
                // The cat stops taking shots while it shrinks and stays shown.
                _cat.shootable = false;
                _cat.Show(true);
            }
            if (_snake != null) _snake.Stop();
            if (_wolf != null) _wolf.Stop();
            BeginCollapse();
            _giant = Giant.Shrink;
            _gT = 0f;
        }

        // The man again, where the giant was
        private void BackToMan()
        {
            // He returns where the giant is, or where it was last recorded.
            Vector3 f = GiantAlive ? GiantAt : _giantFeet;
            float gnd = Ground(f, f.y + 1.5f);
            if (_catBaked != null) { UnityEngine.Object.Destroy(_catBaked); _catBaked = null; }
            // Lifted means the collapse change finished with no target of its own, so its motion
            // and height are kept; otherwise the change is turned off and the flare fades, at
            // least 2.5 wide or half the giant's length.
            bool lifted = _fc != null && _fc.OldGone && _fc.to == null;
            if (!lifted) FormChangeOff();
            bool lifts = lifted && f.y > gnd + 0.6f;
            // Unless lifted and more than 0.6 above the ground, he is set on the ground.
            if (!lifts) f.y = gnd;
            if (!lifted) FadeFlare((_flareLight != null && _flareLight.enabled
                ? _flareLight.transform.position : f + Vector3.up * 2f),
                Mathf.Max(2.5f, _giantLen * 0.5f));
            // Any remaining body is removed before all three references are cleared.
            if (_cat != null) _cat.Strike();
            if (_snake != null) _snake.Gone();
            if (_wolf != null) _wolf.Strike();
            _cat = null;
            _snake = null;
            _wolf = null;
            _giant = Giant.None;
            // Wounds owed to him as a man land shortly after.
            if (_manWoundsDue > 0) _manWoundsAt = Time.time + 0.1f;

            pos = f * U;
            vel = Vector3.zero;
            grounded = true;
            mode = "approach";
            // Lifted high, he falls from there with the change's motion; lifted low, only its
            // horizontal motion is kept, scaled up.
            if (lifted)
            {
                Vector3 inherit = _fc.Vel;   // keeps the form change's motion
                if (lifts)
                {
                    BetweenAt(f, inherit, false);
                    _betweenTillDown = true;
                }
                else vel = new Vector3(inherit.x, 0f, inherit.z) * 4.056f;
            }
            _unswell = 1f;
            // He rests half his usual rest, held between FadeFor and one second.
            Begin(Act.Rest, Mathf.Clamp(RestFor() * 0.5f, FadeFor, 1f));
            if (_tw != null && _tw.street) StreetManBack(f);
        }

        private void GiantGone(bool now)
        {
            // Repeated calls are harmless: a shrink or leave already under way is left alone.
            if (_giant == Giant.None) return;
            if (now || !GiantAlive) { BackToMan(); return; }
            if (_giant != Giant.Shrink && _giant != Giant.Leave) StartShrink();
        }

        // His giant's body, lying
        private Transform CorpseT
        {
            get
            {
                if (_corpseCat != null) return _corpseCat.transform;
                if (_corpseSnake != null) return _corpseSnake.transform;
                return null;
            }
        }

        private bool CorpseLies
        {
            get { return _corpseCat != null || _corpseSnake != null; }
        }

        private Vector3 CorpseMiddle
        {
            get
            {
                if (_corpseCat != null)
                    return _corpseCat.Gore != null ? _corpseCat.Gore.Middle : _corpseCat.Middle;
                if (_corpseSnake != null)
                    return _corpseSnake.Body != null ? _corpseSnake.Body.Middle : _corpseSnake.Head;
                return Feet;
            }
        }

        private void Lie(SwingBigCat cat, SwingSnake snake)
        {
            // Any earlier corpse is put away first, so only one is current.
            ClearCorpse(false);
            _corpseCat = cat;
            _corpseSnake = snake;
            _corpseAt = Time.time;
            _corpseLen = Mathf.Max(2f, _giantLen);
            Transform corpse = CorpseT;
            if (corpse == null) return;
            // Captures this corpse's time, so the 40 s test belongs to it even after a newer
            // corpse is laid.
            float mine = _corpseAt;
            // The last condition stays true for 40 s after it is laid, or while taking is under
            // way and it is still the current corpse.
            SwingUnseen.When(() => SwingUnseen.Of(corpse), () => CorpseUnseen(corpse),
                corpse, () => Time.time - mine < 40f
                || (_takenT > 0f && corpse == CorpseT));
        }

        // Once the body has been out of sight, it's removed.
        private void CorpseUnseen(Transform corpse)
        {
            if (corpse == null) return;
            // A corpse no longer current is destroyed outright.
            if (corpse != CorpseT)                  // an older corpse
            {
                UnityEngine.Object.Destroy(corpse.gameObject);
                return;
            }
            ClearCorpse(true);
            Say("his giant's body taken off out of his sight (40 s down)");
            // If he was beaten and is neither devoured nor taken yet, the down and dead timers are
            // zeroed before Devoured.
            if (Defeated && _devouredT <= 0f && _takenT <= 0f)
            {
                _downFor = 0f;
                _deadFor = 0f;
                Devoured();
            }
        }

        private void ClearCorpse(bool now)
        {
            // Now removes the body at once; otherwise it is put away.
            if (_corpseCat != null)
            {
                if (now) _corpseCat.Strike(); else _corpseCat.PutAway();
            }
            if (_corpseSnake != null)
            {
                if (now) _corpseSnake.Gone(); else _corpseSnake.PutAway();
            }
            _corpseCat = null;
            _corpseSnake = null;
        }

        private void TakenWhere(out Vector3 at, out float size)
        {
            // A lying corpse sets the spot half a unit above its middle, sized half its length but
            // no less than 2.5; otherwise his chest is used, converted back by U.
            if (CorpseLies)
            {
                at = CorpseMiddle + Vector3.up * 0.5f;
                size = Mathf.Max(2.5f, _corpseLen * 0.5f);
            }
            else
            {
                at = ChestPos / U;
                size = 2.5f;
            }
        }

        private void TakenAtHeight()
        {
            // With a corpse lying, it is cleared at once.
            if (CorpseLies) ClearCorpse(true);
        }

        // Whether the form shows damage, so it leaves instead of shrinking
        private bool FormShows()
        {
            SwingGoreBody bd = _cat != null ? _cat.Gore
                : _snake != null ? _snake.Body : _wolf != null ? _wolf.Gore : null;
            // With no gore body, only the felled or dead flags count; with one, any hole, piece,
            // fire, char, death or limpness does.
            if (bd == null)
                return _cat != null && _cat.Down || _snake != null && _snake.Dead
                    || _wolf != null && _wolf.Down;
            return bd.HoleCount > 0 || bd.HasPieces || bd.Burning || bd.Charred
                || bd.Dead || bd.Limp;
        }
        #endregion
    }
}
