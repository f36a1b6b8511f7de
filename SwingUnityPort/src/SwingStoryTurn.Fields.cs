using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>THE TURN: the fields, tables and steps the other pieces use (the walk to the
    /// desk, the pod, the card, the escape and the way out).</summary>
    public sealed partial class SwingStoryTurn : MonoBehaviour
    {
        // ---- THE CHARGE ----------------------------------------------------
        /// <summary>Seconds on the charge from the panel blowing to the blast (the settings row).</summary>
        public static float ChargeSeconds = 85f;
        float _bombLeft;
        float _armAt = -1f;
        float _lockAt = -1f;

        // ---- THE DART AND THE DESK -----------------------------------------
        float _dartT = -1f;
        Vector3 _muzzleLocal;
        // The yaw his feet are held to at the desk; NaN for none.
        float _faceYaw = float.NaN;
        Vector3 _focusAt;
        bool _focusHeld;

        // ---- THE BEAM ------------------------------------------------------
        // Film times of the five surges, from the arc to the readouts blowing (chosen).
        static readonly float[] Surges = { 26.1f, 28.4f, 33.0f, 34.6f, BBlow };
        float _beatRate = 1.5f;
        float _strainFrom = -1f;

        // ---- THE CARD AND THE WAY OUT --------------------------------------
        float _cardAt = -1f;
        float _roomUntil = -1f;
        readonly List<SwingActor> _men = new List<SwingActor>(2);

        // ---- THE BLAST, THE HALL AND THE SEA -------------------------------
        readonly List<Parcel> _jet = new List<Parcel>(64);
        readonly List<Vector3> _jv = new List<Vector3>(640);
        readonly List<Vector2> _juv = new List<Vector2>(640);
        readonly List<Color> _jc = new List<Color>(640);
        readonly List<int> _jt = new List<int>(3456);
        float _jetFrom = -1f;
        readonly List<Vector3> _webAt = new List<Vector3>(16);
        readonly List<Vector3> _webN = new List<Vector3>(16);
        readonly List<float> _webT = new List<float>(16);
        readonly List<Transform> _hallShards = new List<Transform>(36);
        readonly List<Vector3> _hallShardV = new List<Vector3>(36);
        readonly List<Vector3> _hallShardSpin = new List<Vector3>(36);
        readonly List<Transform> _shards = new List<Transform>(18);
        readonly List<Vector3> _shardV = new List<Vector3>(18);
        readonly List<Fin> _fins = new List<Fin>(3);
        Vector3 _faceDir = Vector3.forward;
        Vector3 _frontDir = Vector3.forward;
        Vector3 _sideDir = Vector3.right;
        float _glowFrom = -1f;
        // Lift per ragdoll node in the water: hips, chest, head, then the arms (chosen); the
        // legs get none and hang.
        static readonly float[] Buoy = { 0.55f, 0.75f, 0.6f, 0.35f, 0.3f, 0.25f, 0.35f, 0.3f, 0.25f };
        // The slow turn of the water round him, in radians a second about each axis (chosen).
        static readonly Vector3 Eddy = new Vector3(0.02f, 0.09f, 0.03f);
        static readonly int IdPhase = Shader.PropertyToID("_Phase");
        static readonly int IdSwim = Shader.PropertyToID("_Swim");
        static readonly int IdStun = Shader.PropertyToID("_Stun");
        static readonly int IdBend = Shader.PropertyToID("_Bend");

        /// <summary>One shark circling him in the float: angle, radius, height, speed, tail
        /// phase, turn direction and size, with its own property blocks.</summary>
        private sealed class Fin
        {
            public float at, r, depth, speed, ph, dir, scale;
            public MaterialPropertyBlock mpb, jmpb;
        }

        // ---- THE SCORE -----------------------------------------------------
        readonly HashSet<SwingDam.ApexTank> _pawed = new HashSet<SwingDam.ApexTank>();
        float _bedK;
        float _floatTop;
        readonly float[] _finD = new float[3];
        readonly float[] _finWas = new float[3];
        readonly float[] _finSaid = new float[3];
        // Every loop the turn starts, so it can be faded out in one sweep.
        static readonly string[] Beds =
        {
            "turn_hall_hum", "turn_hall_pumps", "turn_tank_bubbles", "turn_emitter_hum", "aquarium_hum", "core_hum",
            "turn_alarm_tone", "turn_water_rush", "turn_underwater_deep", "turn_column_roar", "turn_arc_loop",
            "turn_panel_short", "space_ship_hum", "substation_hum", "turn_klaxon", "underwater_loop",
        };

        // ---- THE EYES ------------------------------------------------------
        Quaternion _eyesRot = Quaternion.identity;
        float _eyesFov = 60f;
        // His head as he comes to: (time, pitch, yaw, roll), slumped and rolled at first, lifting
        // to the man (chosen).
        static readonly Vector4[] EyesHead =
        {
            new Vector4(0f, 38f, -12f, 9f),
            new Vector4(1.6f, 30f, -8f, 6f),
            new Vector4(2.6f, 18f, 4f, 3f),
            new Vector4(3.8f, 8f, 10f, -2f),
            new Vector4(5.2f, 2f, 3f, 0f),
            new Vector4(7.4f, 4f, 0f, 0f),
        };

        /// <summary>Keeps a copy of the camera's frame for the double image while his eyes are on.</summary>
        private sealed class EyesSeen : MonoBehaviour
        {
            public SwingStoryTurn it;
            public RenderTexture copy;

            void OnRenderImage(RenderTexture src, RenderTexture dst)
            {
                if (it != null && it._eyesOn && src != null)
                {
                    if (copy == null || copy.width != src.width || copy.height != src.height)
                    {
                        if (copy != null) { copy.Release(); Destroy(copy); }
                        copy = new RenderTexture(src.width, src.height, 0) { name = "THE TURN · his eyes" };
                    }
                    Graphics.Blit(src, copy);
                }
                Graphics.Blit(src, dst);
            }

            void OnDestroy()
            {
                if (copy != null) { copy.Release(); Destroy(copy); }
                copy = null;
            }
        }

        /// <summary>Draws the cut-through lesson box on its own GUI pass.</summary>
        private sealed class Lesson : MonoBehaviour
        {
            void OnGUI()
            {
                if (_it != null) _it.DrawCutLesson();
            }
        }

        // ============================================================ THE DESK

        Vector3 ManHeadNow() => (_man != null ? _man.Feet : SwingDam.ApexHold) + Vector3.up * 1.65f;

        // A point laid out against the man's head when the desk film was built, moved with him
        // to where his head is now.
        Vector3 MovedWithMan(Vector3 p) => p + (ManHeadNow() - manHead0);

        void StepWalk(Vector3 me)
        {
            Vector3 desk = SwingDam.ApexDeskStand;
            if (Flat(me - desk) < 1.6f && Mathf.Abs(me.y - desk.y) < 2f)
            {
                Go(Part.Desk);
                PlayDesk();
                return;
            }
            SwingJobs.Objective("GO TO HIM");
            SwingMarker.Post(desk + Vector3.up * 1.7f, Who, SwingMarker.Kind.Story, null, true);
        }

        void WakeAtDesk()
        {
            if (_motor == null) return;
            SwingJobCut.Put(_motor, SwingDam.ApexDeskStand, SwingDam.ApexFile);
            LookDown();
        }

        void LookUp() { _faceYaw = YawOf(ManHeadNow() - SwingDam.ApexDeskStand); }

        void LookDown() { _faceYaw = YawOf(SwingDam.ApexFile - SwingDam.ApexDeskStand); }

        void WatchUp(Vector3 from) { _faceYaw = YawOf(ManHeadNow() - from); }

        // ============================================================ THE POD

        void WakeUnder()
        {
            if (_motor == null) return;
            DartAway();
            SwingJobCut.Put(_motor, SwingDam.ApexHold, SwingDam.ApexPodGlass);
            SwingDam.ApexClamps(true);
            _strainFrom = -1f;
            Go(Part.Contained);
            PlayEyes();
        }

        void Cage()
        {
            SwingDam.ApexClamps(true);
            if (!SwingAbilityWheel.StoryBlock) { SwingAbilityWheel.StoryBlock = true; _blockedWheel = true; }
            if (_cage != null || _set == null) return;
            // Four walls round the hold, so he stays in the pod whatever his feet do.
            _cage = new GameObject("THE TURN · the pod's walls");
            _cage.transform.SetParent(_set, false);
            _cage.transform.SetPositionAndRotation(SwingDam.ApexHold, Quaternion.Euler(0f, SwingDam.ApexHoldYaw, 0f));
            Vector3[] sides = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
            foreach (Vector3 s in sides)
            {
                BoxCollider c = _cage.AddComponent<BoxCollider>();
                c.center = s * 0.8f + Vector3.up * 1.2f;
                c.size = new Vector3(s.x != 0f ? 0.1f : 1.7f, 2.4f, s.z != 0f ? 0.1f : 1.7f);
            }
        }

        void Uncage()
        {
            if (_cage != null) Destroy(_cage);
            _cage = null;
        }

        // Keeps him on the hold while the pod has him, and the lens on what the film wants.
        void Pin()
        {
            if (_motor == null) return;
            if (Flat(_motor.transform.position - SwingDam.ApexHold) > 0.08f)
                SwingJobCut.Put(_motor, SwingDam.ApexHold, SwingDam.ApexPodGlass);
            if (_part == Part.Beam && _film != null)
            {
                float ft = _film.Now;
                // The red climbs over two seconds once the column is on him.
                _red = ft >= BHit && ft < BQuiet ? Mathf.Clamp01((ft - BHit) / 2f) : 0f;
                if (_focusHeld)
                {
                    Camera cam = Camera.main;
                    SwingCutsceneLens lens = cam != null ? cam.GetComponent<SwingCutsceneLens>() : null;
                    if (lens != null) lens.focus = Vector3.Distance(cam.transform.position, _focusAt);
                }
            }
            else _focusHeld = false;
        }

        void FocusOn(Vector3 at)
        {
            _focusAt = at;
            _focusHeld = true;
        }

        Vector3 Lever() => SwingDam.ApexLeverAt(0.5f);

        void StowForBeam()
        {
            if (_rig == null) return;
            _rig.HandAccessory(null);
            _rig.SetHandRaise(0f, 0.2f);
            _rig.ClearGuidedHands();
        }

        void StepContained(float dt)
        {
            Pin();
            if (_eyesOn || SwingTitleCard.Up) return;
            if (_strainFrom < 0f)
            {
                _strainFrom = Time.time;
                Cage();
                Log("in the clamps");
            }
            Strained();
            // A few seconds against the clamps, then the beam (chosen).
            if (Time.time - _strainFrom < 3.5f) return;
            Go(Part.Beam);
            PlayBeam();
        }

        void HideHim(bool hide)
        {
            if (hide)
            {
                if (_hide != null || _motor == null) return;
                _hide = _motor.GetComponentsInChildren<Renderer>();
                _hideWas = new bool[_hide.Length];
                for (int i = 0; i < _hide.Length; i++)
                {
                    _hideWas[i] = _hide[i].enabled;
                    _hide[i].enabled = false;
                }
                return;
            }
            if (_hide == null) return;
            for (int i = 0; i < _hide.Length; i++)
                if (_hide[i] != null) _hide[i].enabled = _hideWas[i];
            _hide = null;
            _hideWas = null;
        }

        // ============================================================ THE CARD

        void ShowCard()
        {
            _cardAt = Time.time;
            _cardC = Ink;
            _cardLines = _hero
                ? new[] { "THE SAMPLE", "HE MADE YOU WHAT YOU ARE.", "NOW HE WANTS YOU GONE." }
                : new[] { "THE PROOF", "HE MADE YOU WHAT YOU ARE.", "NOW HE WANTS YOU GONE." };
            SwingSpiderSense.Override = 1f;
            Log("the card");
        }

        void StepCard()
        {
            if (_cardAt >= 0f && Time.time - _cardAt < CardLen) return;
            _cardAt = -1f;
            if (SwingSpiderSense.Override >= 0f) SwingSpiderSense.Override = -1f;
            _white = 0f;
            _grantDone = false;
            Go(Part.Grant);
            SwingPowerGrant.Grant("LASERS", SwingPowerGrant.Dna, () => _grantDone = true);
        }

        void DrawCard(float w, float h, float k)
        {
            if (_cardAt < 0f || _cardLines == null) return;
            float t = Time.time - _cardAt;
            // In over 0.4 s, out over the last 0.5 s.
            float a = Mathf.Clamp01(t / 0.4f) * Mathf.Clamp01((CardLen - t) / 0.5f);
            SwingUI.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.85f * a));
            float lh = 44f * k;
            float y = h * 0.5f - lh * _cardLines.Length * 0.5f;
            for (int i = 0; i < _cardLines.Length; i++)
            {
                Color c = i == 0 ? _cardC : SwingUI.Ink;
                c.a *= a;
                SwingUI.Text(new Rect(0f, y + i * lh, w, lh), _cardLines[i], (i == 0 ? 34f : 22f) * k, c);
            }
        }

        // ============================================================ THE ESCAPE

        void StartEscape()
        {
            Go(Part.Escape);
            if (!SwingAbilityWheel.StoryHas("LASERS")) SwingAbilityWheel.StoryGive("LASERS");
            if (_blockedWheel) { SwingAbilityWheel.StoryBlock = false; _blockedWheel = false; }
            // In the pod only the lasers fit: every other pick is refused.
            _refuse = i =>
            {
                SwingAbilityWheel w = SwingAbilityWheel.Instance;
                return w != null && w.slots != null && i >= 0 && i < w.slots.Length && !w.slots[i].lasers;
            };
            SwingAbilityWheel.Refuse = _refuse;
            SwingAbilityWheel.RefuseWhy = RoomWord;
            _panelHeat = 0f;
            _panelCut = false;
            if (_cut == null && _set != null)
            {
                GameObject panel = new GameObject("THE TURN · the pod's panel");
                panel.transform.SetParent(_set, false);
                panel.transform.SetPositionAndRotation(SwingDam.ApexPanelAt, Quaternion.Euler(0f, SwingDam.ApexPodYaw, 0f));
                panel.AddComponent<BoxCollider>().size = new Vector3(0.7f, 0.7f, 0.12f);
                _cut = SwingLaserCuttable.Make(panel, 2.5f, c => PanelCut());
            }
            Log("the escape: the beam on the panel");
        }

        void StepEscape(float dt)
        {
            if (_panelCut) return;
            bool taking = _cut != null && _cut.Taking;
            _panelHeat = taking ? _panelHeat + dt : Mathf.Max(0f, _panelHeat - dt * 0.5f);
            if (taking && Time.time >= _sparkAt)
            {
                _sparkAt = Time.time + 0.12f;
                SwingFire.Sparks(SwingDam.ApexPanelAt, 4, 1.5f);
            }
            if (_cut != null && _cut.Done)
            {
                PanelCut();
                return;
            }
            // A refused pick shows him straining against the pod for a moment.
            if (Time.time < _roomUntil) Strained();
            SwingJobs.Objective("CUT YOUR WAY OUT");
            if (SwingAbilityWheel.LaserEnabled)
                SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "BURN THE PANEL", -1f), SwingHud.Pri.Interact);
            else
                SwingHud.Prompt(SwingAsk.Hold(SwingBtn.LB, "TAB", "PICK LASERS ON THE WHEEL", -1f), SwingHud.Pri.Interact);
        }

        void OnPickRefused(int i)
        {
            if (_refuse == null || SwingAbilityWheel.Refuse != _refuse) return;
            _roomUntil = Time.time + 1.6f;
            Log("a pick refused in the pod: " + RoomWord);
        }

        void PanelCut()
        {
            if (_panelCut) return;
            _panelCut = true;
            SwingDam.ApexPanelBlow(true);
            SwingSfx.Scene("electric_slam", SwingDam.ApexPanelAt, 1f, 12f);
            SwingFire.Sparks(SwingDam.ApexPanelAt, 30, 3f);
            Freed();
        }

        // Out of the clamps and the pod: the charge starts and the way out begins.
        void Freed()
        {
            SwingDam.ApexClamps(false);
            SwingDam.ApexPodOpen(true, true);
            SwingDam.ApexEmergency(true);
            Uncage();
            ReleaseWheel();
            ChargeBegin(true);
            _crackNext = Time.time + 1.2f;
            Go(Part.Out);
            Log("out of the pod: the way out");
        }

        void StepOut(Vector3 me, float dt)
        {
            if (_blown)
            {
                StepCharge(me, dt);
                // Up again after the blast: again from THE WAY OUT.
                if (!SwingPlayerDamage.Dead && !SwingJobs.Retrying && _white <= 0f) RetryOut();
                return;
            }
            if (StepCharge(me, dt)) return;
            if (SwingDam.SeaHallIn(me))
            {
                ChargeEnd();
                PlayBlast();
                return;
            }
            // The hall groaning as it goes.
            if (Time.time >= _crackNext)
            {
                _crackNext = Time.time + UnityEngine.Random.Range(2.5f, 5f);
                SwingSfx.Scene("turn_glass_crack", me + UnityEngine.Random.insideUnitSphere * 6f, 0.6f, 14f);
            }
            SwingJobs.Objective("GET TO THE SEA HALL");
            if (!StepSeals(me))
                SwingMarker.Post(SwingDam.ApexDoorAt + Vector3.up * 1.7f, "THE SEA HALL", SwingMarker.Kind.Story, null, true);
        }

        // ============================================================ THE END

        void FloatOver()
        {
            if (_part != Part.Float || _test) return;
            Go(Part.Cards);
            SwingTitleCard.Cut(null, Name, _hero ? "HE WANTED THE SAMPLE GONE" : "HE WANTED THE PROOF GONE", () =>
            {
                if (_part != Part.Cards) return;
                PlayerPrefs.SetInt(Ch4Key, 1);
                LetGo();
                SwingJobs.Done(Key, 1);
            }, CardLen);
        }
    }
}
