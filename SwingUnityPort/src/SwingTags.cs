using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Target tagging through the rifle scope. While scoped, the tag
    /// press marks what is under the crosshair (up to <see cref="Most"/>; the
    /// oldest goes first) and the untag press drops the tag aimed at, else
    /// the newest. Tagged targets get an outline and a marker, and drop once
    /// dead, gone or past <see cref="DropPast"/> m. Also outlines what the
    /// reticle rests on, and teaches the presses once.</summary>
    [DefaultExecutionOrder(80)]
    public sealed class SwingTags : MonoBehaviour
    {
        /// <summary>How far a tag press reaches, metres.</summary>
        public const float Range = 300f;
        /// <summary>Farthest a tagged mark survives, metres.</summary>
        public const float DropPast = 320f;
        /// <summary>
        /// Tag list cap; TagNow drops the entry at index 0, the oldest, to make room for a new one.
        /// </summary>
        public const int Most = 8;

        /// <summary>
        /// Reticle reach when unscoped, metres; the scope uses ScopeAimRange.
        /// </summary>
        const float AimRange = 90f;
        const float ScopeAimRange = 300f;
        /// <summary>
        /// Least apparent size, reach over distance times zoom, to outline a target. At 60° FOV a 1
        /// m reach passes out to about 83 m; at 20° FOV (zoom 3) out to 250 m.
        /// </summary>
        const float SeeK = 0.012f;
        /// <summary>
        /// Seconds the same target must stay under the reticle before it is outlined, so a sweep
        /// past does not flicker outlines.
        /// </summary>
        const float OnFor = 0.06f;
        /// <summary>
        /// Seconds the reticle may slip off the aim before it is forgotten.
        /// </summary>
        const float OffFor = 0.12f;
        const float TeachFor = 7f;

        static SwingTags _it;
        /// <summary>
        /// Last one awake wins; Boot only makes one when none exists yet.
        /// </summary>
        void Awake() => _it = this;

        const string TaughtKey = "swing.taught.snipertag";
        SwingPlayerMotor _motor;
        SwingInput _input;
        SwingGunner _gun;
        SwingLockOn _lock;
        float _findAt = -10f;
        SwingAimPick.Target _aim;
        float _aimSince;
        float _aimLast = -10f;
        readonly List<SwingInteract.HandDrawn> _hand = new List<SwingInteract.HandDrawn>(2);
        bool _taught;       // taught already (kept in PlayerPrefs)
        bool _taughtRead;
        // The teach prompt: whether it shows, how long it has shown, and
        // when to look for something taggable in view next.
        bool _teachOn;
        float _teachT;
        float _teachLook;

        /// <summary>The ask the teach prompt shows for tagging.</summary>
        public static SwingAsk Ask { get { return TagAsk; } }
        /// <summary>
        /// Built once and handed to the HUD every frame the prompt shows.
        /// </summary>
        static readonly SwingAsk TagAsk = SwingAsk.Tap(SwingBtn.DPadRight, "'", "TAG");
        static readonly SwingAsk UntagAsk = SwingAsk.Tap(SwingBtn.DPadLeft, ";", "UNTAG");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A scene that already holds a SwingTags keeps it instead of getting a second.
            if (_it != null) return;
            var go = new GameObject("~SwingTags");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingTags>();
        }

        // Labels others write for a target each frame. A label no older than
        // the last frame decides its outline and dial ink (danger or tagged)
        // and keeps the tag marker off it; stale ones are dropped.
        struct Label { public object who; public int frame; public bool danger; }
        static readonly List<Label> _labels = new List<Label>(8);

        /// <summary>
        /// Call once per frame per target; a label lives only until the next frame, so skipping a
        /// frame drops it.
        /// </summary>
        public static void Labelled(object who, bool danger)
        {
            if (who == null) return;
            int f = Time.frameCount;
            for (int i = 0; i < _labels.Count; i++)
                if (_labels[i].who == who)
                { _labels[i] = new Label { who = who, frame = f, danger = danger }; return; }
            // Pruned only when a new target is added, and only labels older than two frames, so
            // refreshes stay cheap.
            for (int i = _labels.Count - 1; i >= 0; i--)
                if (_labels[i].frame < f - 2) _labels.RemoveAt(i);
            // Past 32 live labels new targets are silently not labelled.
            if (_labels.Count < 32) _labels.Add(new Label { who = who, frame = f, danger = danger });
        }

        static bool LabelOf(object who, out bool danger)
        {
            danger = false;
            int f = Time.frameCount;
            for (int i = 0; i < _labels.Count; i++)
                if (_labels[i].who == who && _labels[i].frame >= f - 1)
                { danger = _labels[i].danger; return true; }
            return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            // Statics survive a domain-reload-free play mode entry, so they are emptied here
            // before any scene loads.
            _tags.Clear();
            _labels.Clear();
            _it = null;
        }

        public static int Count => _tags.Count;

        public static bool Has(object who)
        {
            if (who == null) return false;
            for (int i = 0; i < _tags.Count; i++)
                if (_tags[i].t.who == who) return true;
            return false;
        }

        /// <summary>A tagged point and its ink, for the dial. ForDial fills
        /// the list and returns the count.</summary>
        public struct Dial { public Vector3 at; public Color32 ink; }
        public static int ForDial(List<Dial> into)
        {
            into.Clear();
            for (int i = 0; i < _tags.Count; i++)
            {
                bool danger; LabelOf(_tags[i].t.who, out danger);
                into.Add(new Dial
                {
                    at = _tags[i].where,
                    ink = danger
                        ? (Color32)SwingInteract.DangerInk : (Color32)SwingInteract.TagInk,
                });
            }
            return into.Count;
        }

        /// <summary>Drops every tag and label. Does NOT touch the taught
        /// flag.</summary>
        public static void Clear()
        {
            _tags.Clear();
            _labels.Clear();
        }

        /// <summary>
        /// True while any menu, cutscene, replay, death, vehicle or other full-screen mode owns the
        /// screen; tagging, outlines and markers pause then, but StepTags still prunes.
        /// </summary>
        bool Quiet()
        {
            if (SwingHomeScreen.HudSuppressed || SwingHomeScreen.Active
                || SwingCharacterEditor.Active) return true;
            if (SwingStoryGuide.Talking || SwingPauseMenu.Showing
                || SwingSettingsMenu.IsOpen || SwingAbilityWheel.Open) return true;
            if (SwingPlayerDamage.Dead || SwingReplay.Replaying || SwingCutscene.Playing
                || SwingTitleCard.Up || SwingBulletCam.Active) return true;
            if (SwingDriver.Active || SwingDriver.Transitioning) return true;
            if (_input) return _input.MenuOpen || _input.SettingsOpen
                || _input.CharacterStudioActive;
            return false;
        }

        void Update()
        {
            // Searches at most once a second while no player exists, since FindFirstObjectByType
            // scans the scene.
            if (_motor == null && Time.unscaledTime - _findAt > 1f)
            {
                _findAt = Time.unscaledTime;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null)
                {
                    _input = _motor.GetComponent<SwingInput>();
                    _gun = _motor.GetComponent<SwingGunner>();
                    _lock = _motor.GetComponent<SwingLockOn>();
                }
                if (_gun == null) _gun = FindFirstObjectByType<SwingGunner>();
                if (_lock == null) _lock = FindFirstObjectByType<SwingLockOn>();
            }
            if (_motor == null) return;

            // Pruning runs before the Quiet check so tags past range or gone still drop while
            // menus are up.
            StepTags();
            if (Quiet() || Camera.main == null) return;

            // Tagging works only with the rifle scoped and the gunner enabled.
            bool ready = _gun != null && _gun.isActiveAndEnabled
                && _gun.Scoped && SwingAbilityWheel.GunnerEnabled;
            // WheelUp blocks both presses while the weapon wheel is open.
            if (ready && _input != null && !SwingGunner.WheelUp)
            {
                // One action per frame; tag wins when both are pressed.
                if (_input.TagPressed) TagNow();
                else if (_input.UntagPressed) UntagNow();
            }

            StepAim(ready);

            // Outline every tagged target: danger ink if labelled so, else
            // tagged ink.
            for (int i = 0; i < _tags.Count; i++)
            {
                var td = _tags[i];
                var rd = SwingAimPick.RootOf(in td.t);
                if (rd == null) continue;
                bool dng; LabelOf(_tags[i].t.who, out dng);
                SwingInteract.Outline(rd, dng
                    ? SwingInteract.Ink.Danger : SwingInteract.Ink.Tagged);
            }
            Teach(ready);
        }

        void LateUpdate()
        {
            // Markers are posted in LateUpdate, after StepTags has moved each tag's point this
            // frame.
            if (_tags.Count == 0 || _motor == null || Quiet()) return;
            for (int i = 0; i < _tags.Count; i++)
            {
                var t = _tags[i];
                // A labelled target gets no tag marker.
                bool danger;
                if (LabelOf(_tags[i].t.who, out danger)) continue;
                // Nor does a loose animal; it still counts as a tag.
                var root = SwingAimPick.RootOf(in t.t);
                if (t.t.of == SwingAimPick.Of.Animal && SwingLooseAnimals.IsLoose(root))
                    continue;
                SwingMarker.Post(t.where + Vector3.up * Lift(in t.t),
                    null, SwingMarker.Kind.Target, null, false, -1f, true);
            }
        }

        /// <summary>Mark height above the tagged point: by size for an
        /// animal, higher for a car and a truck, a fixed height otherwise.</summary>
        static float Lift(in SwingAimPick.Target t)
        {
            switch (t.of)
            {
                case SwingAimPick.Of.Animal:
                    // Cast holds because only animal targets are SwingGoreBody; e.g. size 1 lifts
                    // 0.95 m.
                    return 0.35f + 0.6f * ((SwingGoreBody)t.who).size;
                case SwingAimPick.Of.Car: return 1.2f;
                case SwingAimPick.Of.Truck: return 1.7f;
                default: return 0.85f;
            }
        }

        // ---------------------------------------------------- the tag list

        struct Tag { public SwingAimPick.Target t; public float at; public Vector3 where; }
        static readonly List<Tag> _tags = new List<Tag>(8);

        /// <summary>Drops the tagged-and-gone, and anything past the drop
        /// distance from the player; refreshes where the rest are. Runs every
        /// frame, not only while scoped.</summary>
        void StepTags()
        {
            if (_tags.Count == 0) return;
            Vector3 me = _motor.transform.position;
            // Backwards so RemoveAt does not skip the next entry.
            for (int i = _tags.Count - 1; i >= 0; i--)
            {
                var k = _tags[i];
                if (!SwingAimPick.Here(in k.t, out Vector3 at))
                {
                    _tags.RemoveAt(i);
                    Debug.Log($"[SWING] tags · {SwingAimPick.Name(in k.t)} let go: dead or gone ({_tags.Count} tagged)");
                    continue;
                }
                // Drop distance is DropPast (320 m), a little past Range, so a tag made at the
                // edge of reach is not dropped at once.
                if ((at - me).sqrMagnitude > DropPast * DropPast)
                {
                    _tags.RemoveAt(i);
                    Debug.Log($"[SWING] tags · {SwingAimPick.Name(in k.t)} let go: out past {Range:0} m ({_tags.Count} tagged)");
                    continue;
                }
                k.where = at;
                _tags[i] = k;
            }
        }

        static int IndexOf(in SwingAimPick.Target t)
        {
            // Compared by Same, not by who, so targets sharing an owner stay distinct.
            for (int i = 0; i < _tags.Count; i++) if (_tags[i].t.Same(in t)) return i;
            return -1;
        }

        void TagNow()
        {
            if (!SwingInteract.CrosshairRay(out Ray ray)) return;
            if (!SwingAimPick.Pick(ray, Range, SwingAimPick.Kinds.Animals | SwingAimPick.Kinds.People | SwingAimPick.Kinds.Vehicles, out var t))
            {
                Debug.Log("[SWING] tags · tap: nothing taggable under the crosshair");
                return;
            }
            if (IndexOf(in t) >= 0)
            {
                Debug.Log($"[SWING] tags · tap: {SwingAimPick.Name(in t)} is tagged already");
                return;
            }
            // A pick whose position can't be read is never stored; StepTags would drop it next
            // frame anyway.
            if (!SwingAimPick.Here(in t, out Vector3 at)) return;
            // At the cap the oldest goes, since tags are appended in order and index 0 is the
            // earliest.
            if (_tags.Count >= Most)
            {
                var oldest = _tags[0];
                Debug.Log($"[SWING] tags · {Most} tagged: the oldest ({SwingAimPick.Name(in oldest.t)}) goes");
                _tags.RemoveAt(0);
            }
            _tags.Add(new Tag { t = t, at = Time.unscaledTime, where = at });
            SwingSfx.Ui("lamp_click");
            // Making a tag counts as learning the controls and ends the prompt for good.
            Taught();
            Debug.Log($"[SWING] tags · tagged {SwingAimPick.Name(in t)} at {t.dist:0} m ({_tags.Count} of {Most})");
        }

        // Untags the nearest tag the crosshair passes close to; with none,
        // the newest.
        void UntagNow()
        {
            if (_tags.Count == 0) return;
            int pick = -1;
            if (SwingInteract.CrosshairRay(out Ray ray))
            {
                float best = float.MaxValue;
                for (int i = 0; i < _tags.Count; i++)
                {
                    var k = _tags[i];
                    // Distance along the ray; tags behind the camera are skipped.
                    float along = Vector3.Dot(k.where - ray.origin, ray.direction);
                    if (along <= 0f) continue;
                    // How close the ray must pass: wide for a vehicle, by
                    // size for an animal, narrow otherwise.
                    float slack = k.t.of == SwingAimPick.Of.Car
                        || k.t.of == SwingAimPick.Of.Truck
                        ? 2.2f : (k.t.of == SwingAimPick.Of.Animal
                            ? 0.4f + 0.9f * ((SwingGoreBody)k.t.who).size : 0.75f);
                    float off = (k.where - ray.origin - ray.direction * along).sqrMagnitude;
                    // Among tags near enough to the ray the closest along it wins.
                    if (off > slack * slack || along >= best) continue;
                    best = along;
                    pick = i;
                }
            }
            bool newest = pick < 0;
            // No tag near the crosshair: the last tagged, at the end of the list, goes.
            if (newest) pick = _tags.Count - 1;
            var gone = _tags[pick];
            _tags.RemoveAt(pick);
            SwingSfx.Ui("ui_back");
            Debug.Log($"[SWING] tags · untagged {SwingAimPick.Name(in gone.t)}{(newest ? " (the last tagged)" : "")} ({_tags.Count} tagged)");
        }

        // -------------------------------------------- what's under the reticle

        void StepAim(bool @scoped)
        {
            float now = Time.unscaledTime;
            var cam = Camera.main;
            if (ReticleRay(@scoped, cam, out Ray ray))
            {
                if (SwingAimPick.Pick(ray, @scoped ? ScopeAimRange : AimRange,
                        SwingAimPick.Kinds.Animals | SwingAimPick.Kinds.Flocks
                            | SwingAimPick.Kinds.People, out var cand)
                    && (cand.IsAnimal
                        || cand.of == SwingAimPick.Of.Rival)
                    && BigEnough(in cand, cam))
                {
                    // The on-timer restarts only when the target changes, not on every hit.
                    if (!_aim.Same(in cand)) { _aim = cand; _aimSince = now; }
                    _aimLast = now;
                }
                else if (SwingLooseAnimals.Hunting
                    && HuntedNear(ray, @scoped ? ScopeAimRange : AimRange, out SwingAimPick.Target loose))
                {
                    // A loose animal being hunted is aimable too.
                    if (!_aim.Same(in loose)) { _aim = loose; _aimSince = now; }
                    _aimLast = now;
                }
            }
            // Forgotten once nothing has been seen for OffFor seconds.
            if (_aim.None || now - _aimLast > OffFor)
            {
                _aim = default;
                return;
            }
            // Already-tagged targets keep their tagged outline from Update instead.
            if (now - _aimSince < OnFor || IndexOf(in _aim) >= 0) return;
            if (!SwingAimPick.Here(in _aim, out _))
            {
                _aim = default;
                return;
            }
            // A bird outlines only itself, as its flock draws it.
            if (_aim.of == SwingAimPick.Of.Bird)
            {
                _hand.Clear();
                Transform hbody = null;
                if (_aim.who is SwingAnimals.IFlockDrawn got
                    && got.Drawn(_aim.id, out hbody, _hand))
                    SwingInteract.OutlineAim(hbody, _hand);
                return;
            }
            SwingInteract.OutlineAim(SwingAimPick.RootOf(in _aim), null);
        }

        /// <summary>The nearest live, loose animal the ray passes close to
        /// within <paramref name="range"/>.</summary>
        static bool HuntedNear(Ray ray, float range, out SwingAimPick.Target found)
        {
            found = default;
            float best = range;
            bool hit = false;
            var bodies = SwingAnimals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                if (body == null || body.Dead || !body.There || body.root == null
                    || !SwingLooseAnimals.IsLooseUnder(body.root)) continue;
                Vector3 to = body.Middle - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                if (along <= 0.5f || along >= best) continue;
                // Allowed miss grows with distance: 1.5 cm per metre past reach plus half a metre,
                // e.g. 2 m extra at 100 m.
                if ((to - ray.direction * along).magnitude > body.Reach + 0.5f + 0.015f * along) continue;
                found = new SwingAimPick.Target
                {
                    of = SwingAimPick.Of.Animal, who = body, at = body.Middle, dist = along,
                };
                best = along;
                hit = true;
            }
            return hit;
        }

        /// <summary>Through the lock-on target while it is held and unscoped,
        /// else through the crosshair.</summary>
        bool ReticleRay(bool @scoped, Camera cam, out Ray ray)
        {
            // The lock-on point wins only unscoped; scoped, the crosshair is always used.
            if (!@scoped && cam != null && _lock != null && _lock.Held && _lock.HasTarget)
            {
                Vector2? ndc = _lock.ScreenNDC();
                if (ndc.HasValue)
                {
                    // NDC -1..1 mapped to viewport 0..1.
                    ray = cam.ViewportPointToRay(new Vector3(
                        ndc.Value.x * 0.5f + 0.5f, ndc.Value.y * 0.5f + 0.5f, 0f));
                    return true;
                }
            }
            return SwingInteract.CrosshairRay(out ray);
        }

        /// <summary>Whether the target is big enough on screen to aim at:
        /// its reach over its distance, scaled by the zoom.</summary>
        static bool BigEnough(in SwingAimPick.Target t, Camera cam)
        {
            float reach = t.of == SwingAimPick.Of.Animal
                ? ((SwingGoreBody)t.who).Reach
                : t.of == SwingAimPick.Of.Rival
                    ? 1f : ((SwingAnimals.IFlock)t.who).Radius(t.id) * 2f;
            // 60° counts as zoom 1; FOV floors at 1° and distance at 0.5 m to keep the ratio
            // finite.
            float zoom = cam != null ? 60f / Mathf.Max(1f, cam.fieldOfView) : 1f;
            return (reach / Mathf.Max(0.5f, t.dist)) * zoom >= SeeK;
        }

        // ---------------------------------------------------- the teach

        void Taught()
        {
            if (_taught) return;
            _taught = true;
            _taughtRead = true;
            _teachOn = false;
            // Stored so the prompt never shows again on later runs.
            PlayerPrefs.SetInt(TaughtKey, 1);
        }

        /// <summary>Shows the TAG / UNTAG prompt while scoped with something
        /// taggable in view, until a tag is made or it has shown long
        /// enough.</summary>
        void Teach(bool @scoped)
        {
            // PlayerPrefs read lazily once, on the first Teach call.
            if (!_taughtRead)
            {
                _taughtRead = true;
                _taught = PlayerPrefs.GetInt(TaughtKey, 0) == 1;
            }
            if (_taught || !@scoped) return;
            float now = Time.unscaledTime;
            if (!_teachOn)
            {
                // While off, the view scan runs at most twice a second.
                if (now < _teachLook) return;
                _teachLook = now + 0.5f;
                if (!AnyInView()) return;
                _teachOn = true;
                Debug.Log("[SWING] tags · teaching TAG and UNTAG: in the scope with something taggable in view");
            }
            // Time counts only while the prompt shows, with unscaled time so slow motion doesn't
            // stretch it.
            _teachT += Time.unscaledDeltaTime;
            SwingHud.Prompt(TagAsk, UntagAsk, SwingHud.Pri.Teach);
            if (_teachT >= TeachFor) Taught();
        }

        bool AnyInView()
        {
            var cam = Camera.main;
            if (cam == null) return false;
            Vector3 me = _motor.transform.position;
            var director = SwingOpponentDirector.Live;
            if (director != null)
            {
                foreach (SwingOpponent o in director.Opponents)
                {
                    if (SwingOpponentDirector.Off(o) || o.Dead || o.vanPassenger
                        || o.N == null || o.N.Length == 0) continue;
                    // Index 1 is read after checking only that N is non-empty.
                    if (InView(cam, me, o.N[1].pos / 6.76f)) return true;
                }
            }
            foreach (SwingGoreBody body in SwingAnimals.Bodies)
            {
                if (body != null && !body.Dead && body.There
                    && InView(cam, me, SwingAimPick.BodyAt(body, out float _))) return true;
            }
            foreach (SwingActor actor in SwingActor.All)
            {
                if (actor != null && actor.isActiveAndEnabled && !actor.ghost
                    && !actor.DownDead && InView(cam, me, actor.Chest)) return true;
            }
            var crowd = SwingBystanders.Instance;
            if (crowd != null)
            {
                foreach (SwingBystanders.Civ civ in crowd.Civs)
                {
                    if (civ != null && civ.routeActive && !civ.isDead && civ.root != null
                        && civ.root.gameObject.activeInHierarchy
                        && InView(cam, me, civ.pos / 6.76f + Vector3.up)) return true;
                }
            }
            return false;
        }

        static bool InView(Camera cam, Vector3 me, Vector3 p)
        {
            // Only targets within tag Range, in front of the camera and inside the middle 80 % of
            // the screen count.
            if ((p - me).sqrMagnitude > Range * Range) return false;
            Vector3 v = cam.WorldToViewportPoint(p);
            return v.z > 0.5f && v.x > 0.1f && v.x < 0.9f && v.y > 0.1f && v.y < 0.9f;
        }
    }
}
