using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The power station job (swing.job.power), at the plant SwingGunRange builds through
    /// SwingJobPowerSet; the blackout is SwingJobPowerGrid. The hero's side: the city goes dark out
    /// from the plant as he takes the job, and Y at the plant brings it back, its streets first and
    /// then its blocks. The villain's side: Y at the plant puts the city out, out from the plant,
    /// and it stays out. Either way the job ends once the grid has done it.
    /// </summary>
    public sealed class SwingJobPower : MonoBehaviour
    {
        const string Key = SwingJobs.PowerKey, Name = "THE POWER STATION";
        const int EndHero = 1, EndVillain = 2;
        /// <summary>The grid's own first paces, in metres a second: its front (400) and its streets coming back (120).</summary>
        const float OutPace = 400f, BackPace = 120f;
        /// <summary>Y takes as far from the plant's door as T takes a ring: its 2.4 m and 0.4 m beyond.</summary>
        const float Reach = 2.8f;

        enum Part { Off, Plant, Streets, Blocks, Out }

        static SwingJobPower _it;
        static SwingJobs.Job _job;

        /// <summary>The job holds Y at the plant while it runs and waits for him there.</summary>
        public static bool OwnsY { get; private set; }

        Part _part;
        bool _hero, _allDark;
        float _backAt, _findAt;
        SwingPlayerMotor _motor;
        SwingInput _input;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; _job = null; OwnsY = false; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingJobPower");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingJobPower>();
            _job = new SwingJobs.Job
            {
                key = Key, name = Name,
                begin = side => _it.Begin(side),
                running = () => _it != null && _it._part != Part.Off,
                abort = () => { if (_it != null) _it.LetGo(); },
                blocked = () => SwingJobPowerSet.Ready ? null : "THE POWER STATION ISN'T READY YET",
            };
            SwingJobs.Register(_job);
        }

        void Awake() { _it = this; useGUILayout = false; }

        void OnDestroy() { if (_it == this) _it = null; }

        /// <summary>The metres the grid's front and streets run: from the plant to the city's farthest corner.</summary>
        static float Span => SwingJobPowerGrid.Reach;

        void Begin(SwingSides.Side side)
        {
            if (!SwingJobPowerSet.Ready) throw new System.InvalidOperationException("no power station");
            _hero = side == SwingSides.Side.Military;
            _allDark = false;
            SwingJobs.Note("the power station accepted, " + (_hero ? "the hero's: bring the city's power back" : "the villain's: put the city out"));
            SwingJobPowerGrid.Configure(SwingJobPowerSet.Plant);
            if (_hero) Out();
            Vector3 door = SwingJobPowerSet.Door, d = SwingJobPowerSet.Plant - door;
            SwingJobs.Stage("THE PLANT", door, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, Restage);
            Go(Part.Plant);
        }

        /// <summary>The grid goes out from the plant to the city's edge at its own pace.</summary>
        static void Out()
        {
            SwingJobPowerGrid.Set(1f, Span / OutPace);
            Vector3 p = SwingJobPowerSet.Plant;
            SwingJobs.Note($"the grid goes out from the plant at ({p.x:0.0}, {p.z:0.0}), {Span:0} m in {Span / OutPace:0.0} s");
        }

        /// <summary>A retry puts the grid back as it stood when he took the job.</summary>
        void Restage()
        {
            SwingJobPowerGrid.Snap(_hero ? 1f : 0f);
            SwingJobPowerGrid.SnapStreets(0f);
            _allDark = false;
            Go(Part.Plant);
        }

        void LetGo()
        {
            SwingJobPowerGrid.Clear();
            _part = Part.Off;
        }

        void Go(Part p) { _part = p; SwingJobs.Note("the power station's part: " + p); }

        void Update()
        {
            OwnsY = false;
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) _input = _motor.GetComponent<SwingInput>();
            }
            if (_job == null) return;
            _job.ringAt = SwingJobPowerSet.Ready ? SwingJobPowerSet.Door : Vector3.zero;
            if (_part == Part.Off || _motor == null || SwingJobs.Retrying) return;

            if (!_allDark && SwingJobPowerGrid.Dark >= 1f)
            {
                _allDark = true;
                SwingJobs.Note("the whole city's dark");
            }
            SwingHud.Step("job.power", Name);
            switch (_part)
            {
                case Part.Plant:
                    SwingJobs.Objective(_hero ? "BRING THE POWER BACK  ·  AT THE PLANT" : "PUT THE CITY OUT  ·  AT THE PLANT");
                    SwingMarker.Post(SwingJobPowerSet.Door + Vector3.up * 2f, "THE PLANT", SwingMarker.Kind.Target, null, true);
                    if (!AtTheDoor(_hero ? "BRING THE POWER BACK" : "PUT THE CITY OUT")) break;
                    if (!_hero) { Out(); Go(Part.Out); break; }
                    // The streets come back out from the plant first, the blocks behind them.
                    SwingJobPowerGrid.Streets(Span, Span / BackPace);
                    _backAt = Time.time + Span / BackPace;
                    Go(Part.Streets);
                    break;
                case Part.Streets:
                    SwingJobs.Objective("THE STREETS ARE COMING BACK");
                    if (Time.time < _backAt) break;
                    SwingJobPowerGrid.Set(0f, Span / OutPace);
                    Go(Part.Blocks);
                    break;
                case Part.Blocks:
                    SwingJobs.Objective("THE BLOCKS ARE COMING BACK");
                    if (!SwingJobPowerGrid.Live) End(EndHero);
                    break;
                case Part.Out:
                    SwingJobs.Objective("THE CITY IS GOING DARK");
                    if (_allDark) End(EndVillain);
                    break;
            }
        }

        /// <summary>In reach of the plant's door: holds Y and shows its prompt; true on the press.</summary>
        bool AtTheDoor(string what)
        {
            Vector3 rel = _motor.transform.position - SwingJobPowerSet.Door;
            if (new Vector2(rel.x, rel.z).magnitude > Reach || Mathf.Abs(rel.y) > 2.5f) return false;
            if (SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated || SwingPlayerDamage.Dead) return false;
            OwnsY = true;
            SwingHud.Prompt(SwingAsk.Interact(what), SwingHud.Pri.Interact);
            if (_input == null || !_input.InteractPressed) return false;
            _input.ConsumeInteract();
            return true;
        }

        void End(int ending)
        {
            _part = Part.Off;
            SwingJobs.Done(Key, ending, SwingJobs.PassBeat, true);
        }
    }
}
