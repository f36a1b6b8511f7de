using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The standoff: the player holding a gun on a civilian, a driver, an officer on foot or a crewed cruiser.
    /// Bystanders and drivers react; an officer held at, or one who sees a civilian held at, opens a police call and draws.
    /// The police warn while the gun stays up, give a last warning, and open fire if it is held past that or a shot is fired.
    /// Lowering the gun brings other lines; the call ends when no officer is left on him or he is out of their sight.</summary>
    [DefaultExecutionOrder(70)]
    public sealed class SwingAimThreat : MonoBehaviour
    {
        static SwingAimThreat _it;
        /// <summary>
        /// Positions from the bystander, opponent and scene systems are in their own units, this
        /// many to one world unit; divide by U to get world, multiply to go back.
        /// </summary>
        const float U = 6.76f;

        public static float Reach = 35f;        // feet, the long way - a person or a car
        public static float Width = 1f;         // feet around the aim line still counted
        public static float CivDwell = .35f;    // seconds held on them
        public static float DriverDwell = .4f;  // seconds held on a driver at the window
        public static float CopDwell = .5f;     // seconds held on an officer on foot
        public static float WarnEvery = 2.4f;   // seconds between the first warnings
        public static float LastAt = 5f;        // seconds of held gun before the last warning
        public static float FireAt = 7.5f;      // seconds held before they open fire
        public static float CopReach = 45f;     // feet within which officers join a standoff

        /// <summary>
        /// True while the police are drawn and holding fire; it turns false the moment they fire,
        /// though End soon clears the incident as well.
        /// </summary>
        public static bool Holding    => _it != null && _it._incident && !_it._fired;
        public static bool Standoff   => _it != null && _it._incident;  // a call the threat opened, until it settles or ends
        /// <summary>True for two seconds after the police open fire.</summary>
        public static bool Shooting   => _it != null && _it._firedAt > 0f && Time.time - _it._firedAt < 2f;
        public static float Menace    => _it != null ? _it._menace : 0f;
        public static int Drawn       => _it != null ? _it._drawn.Count : 0;
        public static int OnKind      => _it != null ? _it._kind : 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A scene may already carry one; the boot copy is made only when none exists, and
            // Awake takes over _it either way.
            if (FindFirstObjectByType<SwingAimThreat>() != null) return;
            var go = new GameObject("~SwingAimThreat");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingAimThreat>();
        }
        void Awake() { _it = this; }

        /// <summary>True while a scene, a menu, a replay or a death is up - a standoff is put down quietly.</summary>
        internal static bool Blocked => SwingCutscene.Playing || SwingIntroCutscene.Playing || SwingStoryOpening.Up
            || SwingHomeScreen.Active || SwingReplay.Replaying || SwingPlayerDamage.Dead
            || SwingCharacterEditor.Active || SwingPauseMenu.Up || SwingSurrender.Busy;

        SwingGunner _gun;
        SwingPlayerMotor _motor;
        SwingOpponentDirector _dir;
        float _findAt;
        /// <summary>
        /// Starts at -1 so the first frame only records the count; a difference counts as a shot
        /// only once a previous count exists.
        /// </summary>
        int _shotsWas = -1;

        const int KNone = 0, KCiv = 1, KCar = 2, KCop = 3, KCruiser = 4, KActor = 5;
        int _kind;            // what the cone is on
        object _on;           // SwingBystanders.Civ / SwingTraffic.Car / SwingOpponent / SwingCopCars.Cruiser / SwingActor
        float _dwell, _offFor;
        bool _told;           // this target has been answered (once)
        bool _incident;       // a police call is accepted
        bool _fired;          // they have opened fire
        float _firedAt = -99f;
        bool _starred;
        float _menace, _low;
        float _age, _nextLine;
        float _seenAt;
        float _lowSaidAt;
        int _stage, _warn, _lowLine;
        readonly List<SwingOpponent> _drawn = new List<SwingOpponent>(16);
        readonly List<SwingCopCars.Cruiser> _stopped = new List<SwingCopCars.Cruiser>(4);
        float _scanAt;

        bool CopsMayAct => _dir != null && _dir.policeEnabled && !SwingNet.InRoom && !SwingStoryGuide.CityQuiet && !SwingArmy.Active;

        /// <summary>Runs late in the frame, once the gun has settled its aim.</summary>
        void LateUpdate()
        {
            if (_gun == null || _motor == null || _dir == null)
            {
                // Searches the scene at most once a second while any reference is missing, in
                // unscaled time so a paused clock does not stall the search.
                if (Time.unscaledTime > _findAt) { _findAt = Time.unscaledTime + 1f;
                    if (_gun == null) _gun = FindFirstObjectByType<SwingGunner>();
                    if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
                    if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>(); }
            }
            if (_gun == null || _motor == null) return;
            float dt = Time.deltaTime;
            int sc = _gun.ShotCount;
            // Any change in the shot count counts as a shot, including a drop back after a reset.
            bool fired = _shotsWas >= 0 && sc != _shotsWas;
            // Kept up to date even while Blocked, so a shot fired during a menu or scene does not
            // register on the first free frame.
            _shotsWas = sc;
            if (Blocked)
            {
                Forget();
                if (_incident) End("a scene, a menu or a death");
                return;
            }
            if (fired) SwingBystanders.AimFired();
            // The player's chest height in world units; ranges are measured from here, while the
            // aim line itself starts at the camera.
            Vector3 me = _motor.transform.position + Vector3.up * 1.3f;
            bool up = Raised(out Vector3 from, out Vector3 dir, out float len);
            // Point first, then step the standoff with what the gun is on.
            if (up) Look(from, dir, len, me, dt); else Forget();
            if (_incident) StepStandoff(dt, up, fired, me);
        }

        /// <summary>The player's own gun is up - aimed or scoped on foot, drawn from the car when driving. The direction is
        /// from the camera to the point the gun aims at.</summary>
        bool Raised(out Vector3 from, out Vector3 dir, out float len)
        {
            from = dir = Vector3.zero; len = 0f;
            // On foot the gunner must be enabled and the aim more than half blended or scoped; in
            // a car only the drawn drive-by weapon counts.
            if (!(SwingAbilityWheel.GunnerEnabled && !SwingDriver.Active
                ? _gun.AimBlend > 0.5f || _gun.Scoped   // pedestrian: aimed or the scope
                : SwingDriver.Active && SwingDriveBy.Drawn > 0.5f)) return false;
            Camera cam = _gun.aimCamera != null ? _gun.aimCamera : Camera.main;
            if (cam == null) return false;
            from = cam.transform.position; dir = _gun.AimPoint - from; len = dir.magnitude;  // camera to the point the player is looking at
            // An aim point almost on the camera gives no usable direction, so it is treated as not
            // raised rather than normalised.
            if (len < .05f) return false;
            dir /= len; return true;
        }

        void Forget() { _on = null; _kind = KNone; _dwell = 0f; _told = false; }

        /// <summary>What the gun is on: the nearest of civilians, actors, officers on foot, crewed cruisers and driven cars,
        /// all within Reach. Everything here is read, never moved.</summary>
        void Look(Vector3 from, Vector3 dir, float len, Vector3 me, float dt)
        {
            float best = float.MaxValue; object cand = null; int kind = KNone;
            // Reach is compared squared against squared distances; the 35 default gives 1225.
            float civR = Reach * Reach;
            // People only count up to just past the aim point, t below len + 0.6, so a body behind
            // the wall the gun is on is not taken; cars and cruisers get 3.6 past it, as the point
            // lands on their near side.
            float civHi = len + 0.6f, farHi = len + 3.6f;
            SwingBystanders bs = SwingBystanders.Instance;
            if (bs != null)
                foreach (var c in bs.Civs)
                {
                    if (!SwingBystanders.AimReaches(c) || c.root == null || !c.root.gameObject.activeSelf) continue;
                    // Civilian positions are in scene units; dividing by U brings them into the
                    // world units the aim line uses.
                    Vector3 pos = c.pos / U;
                    if ((pos - me).sqrMagnitude > civR) continue;
                    // A body is the segment from 0.25 to 1.75 above the feet; the nearest hit
                    // along the line wins, so someone standing in front shields whoever is behind.
                    if (OnLine(from, dir, pos + Vector3.up * .25f, pos + Vector3.up * 1.75f, Width, out float t) && t < best && t < civHi)
                    { best = t; cand = c; kind = KCiv; }
                }
            List<SwingActor> actors = SwingActor.All;
            for (int a = 0; a < actors.Count; a++)
            {
                SwingActor n = actors[a];
                if (n == null || !n.GunReacts) continue;
                Vector3 pos = n.Feet;
                if ((pos - me).sqrMagnitude > civR) continue;
                if (OnLine(from, dir, pos + Vector3.up * .25f, pos + Vector3.up * 1.75f, Width, out float t) && t < best && t < civHi)
                { best = t; cand = n; kind = KActor; }
            }
            if (_dir != null && CopsMayAct)
            {
                foreach (var o in _dir.Opponents)
                {
                    if (!CopOnFoot(o)) continue;
                    Vector3 pos = o.anchor / U;
                    if ((pos - me).sqrMagnitude > civR) continue;
                    if (OnLine(from, dir, pos + Vector3.up * .25f, pos + Vector3.up * 1.75f, Width, out float t) && t < best && t < civHi)
                    { best = t; cand = o; kind = KCop; }
                }
                var cruisers = SwingCopCars.AllCruisers;
                for (int k = 0; cruisers != null && k < cruisers.Count; k++)
                {
                    var cr = cruisers[k];
                    // Only a cruiser still with police aboard and not loose, driven or taken can
                    // be held up; an empty one is scenery.
                    if (cr == null || cr.root == null || !cr.root.gameObject.activeSelf || cr.loose || cr.driven || cr.taken || !Crewed(cr)) continue;
                    Vector3 pos = cr.root.position + Vector3.up * 1.1f;
                    if ((pos - me).sqrMagnitude > civR) continue;
                    if (NearPoint(from, dir, pos, 1.9f, out float t) && t < best && t < farHi)
                    { best = t; cand = cr; kind = KCruiser; }
                }
            }
            SwingTraffic tr = SwingTraffic.Instance;
            if (tr != null)
            {
                SwingTraffic.Car own = SwingDriver.Active && SwingDriver.Instance != null ? SwingDriver.Instance.Car : null;
                foreach (var c in tr.Cars)
                {
                    if (c == null || c == own || c.loose || c.parked || c.bway || c.root == null) continue;
                    // Cruisers and trucks are skipped in traffic; cruisers are handled above, with
                    // their crew.
                    if (c.cruiser != null || c.truck != null) continue;
                    Vector3 pos = c.root.position + Vector3.up * 1.1f;
                    if ((pos - me).sqrMagnitude > civR) continue;
                    if (!NearPoint(from, dir, pos, 1.7f, out float t) || t >= best || t >= farHi) continue;
                    if (!SwingTrafficOccupants.HasDriver(c)) continue;         // nobody driving
                    best = t; cand = c; kind = KCar;
                }
            }
            // A quarter second off target is forgiven; longer and the dwell and the answered flag
            // start over.
            if (cand == null) { _offFor += dt; if (_offFor > .25f) Forget(); return; }   // short blips, a turning head, do not reset it
            _offFor = 0f;
            // A new target restarts the dwell and may be answered once more.
            if (cand != _on) { _on = cand; _kind = kind; _dwell = 0f; _told = false; }
            _dwell += dt;
            // Each kind needs its own hold before anything happens; at 60 fps a civilian takes
            // about 21 frames, an officer 30.
            float need = kind == KCiv || kind == KActor ? CivDwell : kind == KCar ? DriverDwell : CopDwell;
            if (_dwell < need) return;
            Vector3 meS = me * U;
            switch (kind)
            {
                case KCiv:
                    var cv = (SwingBystanders.Civ)cand;
                    // Called each frame while held, not just once, so the civilian keeps reacting
                    // while the gun stays on them.
                    SwingBystanders.AimedAt(cv, _motor.transform.position * U);   // the civilian sees it too
                    // Only the first answer to this target looks for a police witness; holding on
                    // longer does not raise a fresh call.
                    if (!_told) { _told = true; if (CopsMayAct) Witnessed(meS); }
                    break;
                case KActor:
                    var act = (SwingActor)cand;
                    act.GunSeen(_motor.transform.position + Vector3.up * 1.5f, true);   // no call, no witness
                    if (!_told) { _told = true; SwingBystanders.AimedNear(act.Feet * U, _motor.transform.position * U); }
                    break;
                case KCar:
                    // The last argument is true only on the first frame, so the driver's first
                    // reaction happens once while the scare carries on.
                    SwingTraffic.Scare((SwingTraffic.Car)cand, _motor.transform.position * U, !_told);
                    _told = true;
                    break;
                case KCop:
                    if (!_told) { _told = true; Begin((SwingOpponent)cand, meS, "an officer"); }
                    break;
                default:                                                // a cruiser pulls over
                    var cr = (SwingCopCars.Cruiser)cand;
                    // Renewed with a 4 second hold every frame the gun is on it; StepStandoff
                    // keeps stopped cruisers at a 1 second renewal after that.
                    SwingCopCars.PullOver(cr, 4f);
                    if (!_stopped.Contains(cr)) _stopped.Add(cr);
                    if (!_told) { _told = true; Begin(null, meS, "a cruiser"); }
                    break;
            }
        }

        /// <summary>An armed officer standing on foot, free to answer a call.</summary>
        internal static bool CopOnFoot(SwingOpponent o) => o != null && o.faction == "cop" && o.gun && o.state == "stand"
            && !o.populationDisabled && !o.vanPassenger && !o.corpseRemoved && !o.Dead
            && !o.dismount && !o.armyMan && !o.armyHold && !o.armyPin;

        static bool Crewed(SwingCopCars.Cruiser c)
        {
            for (int a = 0; a < c.responders.Count; a++)
            {
                var o = c.responders[a];
                if (o != null && o.vanPassenger && !o.populationDisabled && !o.Dead) return true;
            }
            return false;
        }

        /// <summary>A civilian with a gun on him - is there an officer close by who sees it and can make that call.</summary>
        void Witnessed(Vector3 meS)
        {
            // 30 feet in scene units, squared to match sqrMagnitude.
            float r = 30f * U; r *= r;
            foreach (var o in _dir.Opponents)
            {
                // An officer on his way back to his car is not taken as a witness.
                if (!CopOnFoot(o) || o.returning) continue;
                if ((o.anchor - meS).sqrMagnitude > r || Busy(o, meS)) continue;
                if (!SwingBullets.GunnerLOS(o, meS, true)) continue;
                Begin(o, meS, "a person, in front of an officer"); return;
            }
        }

        /// <summary>Bring the cops into it. <paramref name="first"/> is the officer being held at - he is drawn on at once.</summary>
        void Begin(SwingOpponent first, Vector3 meS, string what)
        {
            if (!CopsMayAct || SwingSides.Military) return;
            // A call already open only adds the officer held at; the state is not reset.
            if (_incident) { if (first != null) Draw(first, meS); return; }
            // When the police are already hostile no standoff opens, and the held officer is not
            // drawn.
            if (SwingOpponentAI.PolicePlayerAggro) return;   // already after them: the call is answered, nothing to open
            _incident = true; _fired = false; _starred = false; _menace = 0f; _low = 0f; _age = 0f;
            _stage = 0; _warn = 0; _lowLine = 0; _seenAt = Time.time; _scanAt = 0f; _nextLine = Time.time + 0.2f;
            _lowSaidAt = -99f; _saidFirst = false; _saidGun = false; _saidBackup = false;
            if (first != null) Draw(first, meS);
            int stars = SwingWanted.Stars;
            SwingWanted.Crime(0.5f, "officer threatened", meS / U);
            // Stars are compared before and after the crime report to tell whether this threat
            // raised the wanted level.
            _starred = SwingWanted.Stars > stars;
            Debug.Log("[SWING] aim · a gun on " + what + ": the police draw" + (_starred ? ", WANTED " + SwingWanted.Stars + (SwingWanted.Stars == 1 ? " star" : " stars") : ", no star (stars " + SwingWanted.Stars + ")"));
        }

        /// <summary>Draw one officer on the player. One on his way back to his car stops there and his cruiser pulls over.
        /// The first officer drawn calls "drop", a later one "gun".</summary>
        void Draw(SwingOpponent o, Vector3 meS)
        {
            // Each officer is drawn once; the list holds no duplicates.
            if (o == null || _drawn.Contains(o)) return;
            if (o.returning)
            {
                var cr = SwingCopCars.CarOf(o);
                if (cr != null) { SwingCopCars.PullOver(cr, 4f); if (!_stopped.Contains(cr)) _stopped.Add(cr); }
                // Speed zero keeps him where he stood, facing the player, instead of walking on to
                // his car.
                o.returning = false; o.moveSpeed = 0f;
            }
            // drawHold keeps an officer from firing while the standoff holds; one drawn after fire
            // is opened gets false and fires freely.
            _drawn.Add(o); o.drawn = true; o.drawHold = !_fired; o.tgtCd = 0f; o.tgtPos = meS;
            if (!_saidFirst) { _saidFirst = true; Say(o, "drop"); _nextLine = Time.time + 2.2f; }
            else if (!_saidGun && Time.time > _nextLine - 1f) { _saidGun = true; Say(o, "gun"); _nextLine = Mathf.Max(_nextLine, Time.time + 1.8f); }
        }

        /// <summary>An officer already after a target elsewhere - away from the player, near his own post.</summary>
        internal static bool Busy(SwingOpponent o, Vector3 meS) => o.tgtPos.HasValue
            && (o.tgtPos.Value - meS).sqrMagnitude > 60f * 60f && (o.tgtPos.Value - o.anchor).sqrMagnitude < 420f * 420f;

        /// <summary>One of the crew of a cruiser this standoff has pulled over.</summary>
        bool StoppedCrew(SwingOpponent o)
        {
            for (int a = 0; a < _stopped.Count; a++) if (_stopped[a].responders.Contains(o)) return true;
            return false;
        }

        void StepStandoff(float dt, bool up, bool fired, Vector3 me)
        {
            Vector3 meS = me * U;
            _age += dt;
            // Walked from the end so RemoveAt does not skip the next entry.
            for (int k = _drawn.Count - 1; k >= 0; k--)   // an officer the world took back is gone
            {
                var o = _drawn[k];
                // The flags are cleared on a removed officer still there, so he is not left frozen
                // drawn.
                if (o == null || o.populationDisabled || o.corpseRemoved || o.Dead || o.state == "dead" || o.vanPassenger) { if (o != null) { o.drawn = false; o.drawHold = false; } _drawn.RemoveAt(k); }
            }
            // Cruisers pulled over stay put while the standoff lasts.
            for (int k = 0; k < _stopped.Count; k++) SwingCopCars.PullOver(_stopped[k], 1.0f);
            if (!CopsMayAct) { End("the police are not his to face here"); return; }
            // Every quarter second, officers in reach who see him draw on him too.
            if (Time.time >= _scanAt) { _scanAt = Time.time + 0.25f;
                float r = CopReach * U; r *= r;
                foreach (var o in _dir.Opponents)
                {
                    if (!CopOnFoot(o) || (o.anchor - meS).sqrMagnitude > r) continue;
                    bool mine = o.drawn && _drawn.Contains(o);
                    // Crew of a stopped cruiser within 30 feet join even without line of sight.
                    bool stopped = StoppedCrew(o) && (o.anchor - meS).sqrMagnitude < 30f * U * 30f * U;   // a cruiser stopped on his position
                    // An officer busy with a target elsewhere is left alone, unless he is already
                    // drawn, on a stopped cruiser or returning to his car.
                    if (!mine && !stopped && !o.returning && Busy(o, meS)) continue;
                    if (!(stopped || SwingBullets.GunnerLOS(o, meS, true))) continue;
                    // Any drawn officer who still sees him refreshes _seenAt; the sight ending
                    // below relies on this scan.
                    _seenAt = Time.time; if (!mine) Draw(o, meS);
                }
                // A lone officer calls for backup a while after the first draw, with the radio.
                if (_drawn.Count == 1 && !_saidBackup && _stage == 0 && _age > 1.5f && !_fired && Time.time >= _nextLine)
                {
                    _saidBackup = true; Say(_drawn[0], "backup"); _nextLine = Time.time + 2.0f;
                    // N[1] is taken as the head, as in Say.
                    var bu = _drawn[0]; if (bu.N != null) SwingSfx.Scene("police_radio", bu.N[1].pos / U, 0.6f, 4f, 22000f);
                } }
            // A shot fired during the standoff opens fire at once, before any warning stage.
            if (fired && !_fired) { Escalate("shots", "he fired"); return; }
            if (!_fired && SwingOpponentAI.PolicePlayerAggro) { Escalate(null, "the police are after him now (an officer hurt)"); return; }
            if (!_fired)
            {
                bool has = _drawn.Count > 0;
                // Menace builds only while the gun is up and someone is drawn, and is never reset
                // by lowering; defaults give the last warning at 5 s held, fire at 7.5 s.
                if (up) { if (has) _menace += dt; _low = 0f; }
                else { _low += dt; }
                if (has && up)
                {
                    // The last warning may come up to a second before the next line is due, so it
                    // is not held back by a regular warning.
                    if (_stage == 0 && _menace >= LastAt && Time.time >= _nextLine - 1f)
                    { _stage = 1; Say(Nearest(meS), "last"); _nextLine = Time.time + 2f; Debug.Log("[SWING] aim · last warning"); }
                    else if (_stage == 1 && _menace >= FireAt) { Escalate(null, "he held it on them past the last warning"); return; }
                    else if (Time.time >= _nextLine && _stage == 0)
                    { Say(Nearest(meS), Warnings[_warn++ % Warnings.Length]); _nextLine = Time.time + WarnEvery; }
                }
                else if (has && !up && _low > 0.8f && Time.time >= _nextLine && Time.time - _lowSaidAt > 3.2f)
                {
                    Say(Nearest(meS), LowLines[_lowLine++ % LowLines.Length]);
                    _lowSaidAt = Time.time; _nextLine = Time.time + 2f;
                }
            }
            // The four-second grace lets officers be found by the scan before an empty standoff is
            // dropped.
            if (_drawn.Count == 0 && _age > 4f && !_fired) { End("no officer left on him"); return; }
            // Someone drawn must have seen him lately.
            if (!_fired && Time.time - _seenAt > 3f) { End("out of their sight"); return; }
        }

        bool _saidFirst, _saidGun, _saidBackup;

        /// <summary>The police open fire. <paramref name="line"/>, if any, is spoken by the nearest officer drawn.</summary>
        void Escalate(string line, string why)
        {
            _fired = true; _firedAt = Time.time;
            for (int k = 0; k < _drawn.Count; k++) if (_drawn[k] != null) _drawn[k].drawHold = false;
            // Escalate is reached only from StepStandoff, which needs the motor, so the zero
            // fallback is a guard.
            Vector3 me = _motor != null ? _motor.transform.position * U : Vector3.zero;
            if (_dir != null) SwingOpponentAI.AngerPoliceAtPlayer(me, _dir.Opponents);
            if (line != null) Say(Nearest(me), line);
            Debug.Log("[SWING] aim · the police open fire: " + why + " (" + _drawn.Count + " drawn on him)");
            // Ending the standoff lets the drawn officers go; drawHold was already cleared, so
            // they act as angered police.
            End("they open fire");
        }

        void End(string why)
        {
            for (int k = 0; k < _drawn.Count; k++) if (_drawn[k] != null) { _drawn[k].drawn = false; _drawn[k].drawHold = false; }
            _drawn.Clear();
            for (int k = 0; k < _stopped.Count; k++) SwingCopCars.LetGo(_stopped[k]);
            _stopped.Clear();
            _incident = false;
            Debug.Log("[SWING] aim · the standoff is over: " + why + " (stars " + SwingWanted.Stars + ")");
        }

        /// <summary>The officer drawn and nearest the player - the one who says the line.</summary>
        SwingOpponent Nearest(Vector3 meS)
        {
            // Only officers within CopReach count; with none inside it the line goes unsaid.
            SwingOpponent best = null; float r = CopReach * U; float bd = r * r;
            for (int k = 0; k < _drawn.Count; k++)
            {
                var o = _drawn[k]; if (o == null) continue;
                float d = (o.anchor - meS).sqrMagnitude;
                if (d < bd) { bd = d; best = o; }
            }
            return best;
        }

        /// <summary>Say <paramref name="line"/> in that officer's voice, at his head.</summary>
        internal static void Say(SwingOpponent o, string line)
        {
            if (o == null) return;
            Vector3 pos = o.N != null ? o.N[1].pos / U : o.anchor / U + Vector3.up * 1.4f;
            // Picks take 1 to 3 from skin and tee index, so an officer always speaks with the same
            // voice.
            SwingSfx.SceneTake("aim_cop_" + line, 1 + (o.skinIdx * 7 + o.teeIdx) % 3, pos, 1.8f, 16f);
        }

        // distance from the aim ray to a segment, within width
        static bool OnLine(Vector3 from, Vector3 dir, Vector3 a, Vector3 b, float width, out float t)
        {
            Vector3 ab = b - a; Vector3 ao = from - a;
            float A = Vector3.Dot(dir, ab), B = Vector3.Dot(ab, ab);
            float V = Vector3.Dot(dir, ao), W = Vector3.Dot(ab, ao);
            float den = B - A * A;
            // Closest point on the body segment to the aim line; when the two are near parallel,
            // den near zero, the segment's start is used.
            float s = den > 1e-6f ? Mathf.Clamp01((W - A * V) / den) : 0f;
            // Points behind the camera are clamped to t = 0, so t is the distance along the aim to
            // the nearest approach.
            t = Mathf.Max(0f, A * s - V);
            // The point on the line is projected back onto the segment and clamped, so the
            // distance is to the segment, not its infinite line.
            float u = B > 1e-6f ? Mathf.Clamp01(Vector3.Dot(from + dir * t - a, ab) / B) : 0f;
            return (from + dir * t - (a + ab * u)).sqrMagnitude <= width * width;
        }

        static bool NearPoint(Vector3 from, Vector3 dir, Vector3 p, float width, out float t)
        {
            t = Mathf.Max(0f, Vector3.Dot(p - from, dir));
            return (from + dir * t - p).sqrMagnitude <= width * width;
        }

        static readonly string[] Warnings = { "putitdown", "dont", "drop" };   // the warnings while the gun stays up, in turn
        static readonly string[] LowLines = { "hands", "ground" };              // after the gun is lowered, in turn
    }
}
