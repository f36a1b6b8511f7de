/*
 * Runs several parts of the warehouse level: the shark's pool in the shaft, three CCTV monitors,
 * the shark and crew actors, the floor guards, mesh and material helpers, a bubble emitter, the
 * set's teardown, and its wrecked state. BuildMonitors must run first, filling the render
 * textures, screen materials and view points that StepMonitors then renders into, one view every
 * third frame in turn. Materials, meshes, the monitor camera and the rifles are created under _set
 * or listed in _mats, _stairMeshes and _slung, so StrikeSet can destroy them all and null every
 * reference before a re-arm builds the set again. Wreck latches the sealed state and raises the
 * static Wrecked event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        // ---- the shark ------------------------------------------------------------------------
        void ShaftWater(Vector3 me)
        {
            // Releases the shark's pool only when the lease in _poolUntil has run out, the shark
            // holds nobody and the player is out of the shaft.
            if (_shaftPool && Time.time > _poolUntil && !SwingShark.Holding && !InShaft(me))
            { SwingShark.NoPool(); _shaftPool = false; }
            // Past this line the player is alive, has a motor, is inside the shaft and is not
            // already held.
            if (_motor == null || SwingShark.Holding || SwingPlayerDamage.Dead || !InShaft(me)) return;
            // _shaftPool stops the pool being registered again every frame while the player stays
            // in the shaft.
            if (!_shaftPool)
            {
                _shaftPool = true;
                // TookToShaft is handed over as the callback for an opponent that ends up in the
                // water.
                SwingShark.Pool(InShaftWater, WaterY, TookToShaft);
            }
            // Every frame spent in the shaft pushes the lease 15 s ahead, so after leaving the
            // shaft the pool lasts up to 15 s before the check above releases it.
            _poolUntil = Time.time + 15f;

            // In the shaft, over the water: it comes for the body.
            if (L(me).y > WaterY + 4.5f) return;
            // At most one attack every 3 s of game time.
            if (Time.time - _wetAt < 3f) return;
            _wetAt = Time.time;
            Log("he went in after him: the shark");
            // A refused attack puts the player back on dry ground at once; an accepted one passes
            // OutOfTheShaft for the shark to call later and films the attack.
            if (!SwingShark.Attack(me, WaterY, OutOfTheShaft)) OutOfTheShaft();
            else FilmTheShark();
        }

        /// <summary>
        /// Moves the player to a fixed dry spot, and turns them to TrapYaw only if the fast-travel
        /// move succeeds.
        /// </summary>
        void OutOfTheShaft()
        {
            if (_motor == null || _set == null) return;
            Vector3 dry = W(-11.3f, Yf, 27.9f);
            if (SwingFastTravel.ToSpot(_motor, dry, out _)) _motor.FaceYaw(TrapYaw);
            Log("out of the shark's water: back by the trapdoor");
        }

        /// <summary>
        /// Pool callback: any opponent the pool reports is counted down with the cause "shark".
        /// </summary>
        void TookToShaft(SwingOpponent o)
        {
            if (o == null) return;
            SwingArmy.ManDown(o, "shark");
        }

        // ---- his monitors ---------------------------------------------------------------------
        void BuildMonitors()
        {
            // The bank sits under _set, so destroying the set removes every monitor; StepMonitors
            // does nothing until the textures below exist.
            Transform bank = new GameObject("His monitors").transform;
            bank.SetParent(_set, false);
            Shader screenShader = Shader.Find("Swing/CctvScreen");
            for (int i = 0; i < 3; i++)
            {
                // 320x180 with a 16-bit depth buffer; index i matches _screenMats[i], _viewEye[i]
                // and _viewLook[i].
                _screens[i] = new RenderTexture(320, 180, 16, RenderTextureFormat.ARGB32)
                {
                    name = "Warehouse CCTV " + i,
                    filterMode = FilterMode.Bilinear,
                };
                _screens[i].Create();
            }
            Material dark = _mDark;
            for (int i = 0; i < 3; i++)
            {
                // i - 1 runs -1, 0, 1: i = 0 gives x -12.28 and a yaw of -16 degrees, i = 2 gives
                // x -10.92 and +16, so the outer screens angle inward.
                float bx = -11.6f + (i - 1) * 0.68f;
                float bz = (i - 1) * 16f;
                Transform mon = new GameObject("Monitor " + i).transform;
                mon.SetParent(bank, false);
                mon.localPosition = new Vector3(bx, Yf + 1.12f, 31.14f);
                mon.localRotation = Quaternion.Euler(0f, bz, 0f);

                // None of the monitor boxes is solid, so they carry no colliders.
                Box(mon, "Monitor body", dark, new Vector3(0f, 0f, 0.035f), new Vector3(0.64f, 0.39f, GInset), false);
                Box(mon, "Monitor stand", _mSteel, new Vector3(0f, -0.26f, GInset), new Vector3(GInset, ChargeRate, GInset), false);
                Box(mon, "Monitor foot", _mSteel, new Vector3(0f, -0.335f, GInset), new Vector3(0.22f, 0.012f, ChargeRate), false);

                Transform scr = SwingPrimitives.Create(mon, "Monitor screen", PrimitiveType.Quad, null);
                scr.localPosition = new Vector3(0f, 0f, 0.008f);
                scr.localScale = new Vector3(0.6f, 0.34f, 1f);
                Material m;
                // Without the CCTV shader the screen falls back to an emissive material, which may
                // lack _Gain and _Seed.
                if (screenShader != null)
                {
                    m = new Material(screenShader) { name = "Monitor " + i };
                    m.SetFloat("_Gain", 1.7f);
                }
                else
                {
                    m = Emit("Monitor " + i, Color.white * OffR);
                }
                // Either material shows the render texture as its main texture.
                m.mainTexture = _screens[i];
                // Listing it in _mats lets StrikeSet destroy it.
                _mats.Add(m);
                _screenMats[i] = m;
                scr.GetComponent<MeshRenderer>().sharedMaterial = m;
            }

            // Where the monitors point: one registry entry per view.
            DoorLocal(out Vector3 o, out Vector3 outW, out Vector3 ahead);

            // View 0 and view 2 are placed from the door's position and outward direction; view 1
            // is fixed. AimMonitor0 and _cctvFollow can change view 0 later.
            _viewEye[0] = W(o.x + LiftH, 8.6f, o.z + outW.z * OffR);
            _viewLook[0] = W(o.x, StairHalfW, o.z + outW.z * 9f);
            _viewEye[1] = W(24f, 9.2f, 31.5f);
            _viewLook[1] = W(-3f, 0.6f, 6f);

            // The eye's x is clamped into -26 to RamFull, the same range the guard posts use.
            _viewEye[2] = W(Mathf.Clamp(o.x + 9f, -26f, RamFull), 8.2f, o.z - outW.z * 1.6f);
            _viewLook[2] = W(o.x, StairHalfW, o.z - outW.z * 12f);
        }

        /// <summary>
        /// Replaces view 0's eye and look point; StepMonitors uses them the next time camera 0
        /// comes round, unless _cctvFollow overrides the look point.
        /// </summary>
        void AimMonitor0(Vector3 eye, Vector3 look)
        {
            _viewEye[0] = eye;
            _viewLook[0] = look;
        }

        void StepMonitors(Vector3 me)
        {
            // The player counts as at the lot in either half of the building or on the landing,
            // and only while the set exists.
            bool atLot = _set != null && (InPlayersHalf(me) || InHisHalf(me) || OnLanding(me));
            // Renders when the monitors are wanted, the player is at the lot, or a cutscene plays
            // outside the Floor and Over phases; never once the monitors are dead or before
            // BuildMonitors.
            if ((!_monitorsWanted && !atLot &&
                 !(SwingCutscene.Playing && _phase != Phase.Floor && _phase != Phase.Over)) ||
                _monitorsDead || _screens[0] == null) return;
            // One render every third frame, rotating over three screens, so each screen refreshes
            // once every nine frames.
            if (Time.frameCount % 3 != 0) return;
            Camera main = Camera.main;
            if (main == null) return;
            // Built once from the main camera's settings, then disabled so it draws only on the
            // explicit Render call below.
            if (_monCam == null)
            {
                GameObject go = new GameObject("Warehouse CCTV camera");
                // Parented to the set, so the set's teardown destroys it; StrikeSet nulls the
                // reference for that reason.
                go.transform.SetParent(_set, false);
                _monCam = go.AddComponent<Camera>();
                _monCam.CopyFrom(main);
                _monCam.enabled = false;
                _monCam.allowHDR = false;
                _monCam.allowMSAA = false;
                _monCam.fieldOfView = 58f;
                _monCam.nearClipPlane = 0.2f;
                _monCam.farClipPlane = 90f;
                _monCam.rect = new Rect(0f, 0f, 1f, 1f);
            }
            int cam = _monNext;
            // Round robin 0, 1, 2, 0 across the three views.
            _monNext = (_monNext + 1) % 3;
            Vector3 eye = _viewEye[cam], look = _viewLook[cam];
            if (cam == 0 && _cctvFollow != null) look = _cctvFollow();
            // Defensive: an eye exactly on the look point renders nothing but the sky.
            Vector3 dir = look - eye;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            _monCam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(dir.normalized, Vector3.up));
            _monCam.targetTexture = _screens[cam];
            // Shadows are turned off for the monitor render, and the finally block puts the
            // distance back even if Render throws.
            float save = QualitySettings.shadowDistance;
            QualitySettings.shadowDistance = 0f;
            // A failed render clears _monitorsWanted, so later renders happen only while the lot
            // or cutscene conditions hold.
            try { _monCam.Render(); }
            catch (Exception e) { Debug.LogWarning("[SWING] warehouse · a monitor's picture: " + e.Message); _monitorsWanted = false; }
            finally { QualitySettings.shadowDistance = save; _monCam.targetTexture = null; }
            // The seed cycles through 0 to 96, and is set only on a material that exposes _Seed.
            if (_screenMats[cam] != null && _screenMats[cam].HasProperty("_Seed")) _screenMats[cam].SetFloat("_Seed", Time.frameCount % 97);
        }

        // ---- the shark ------------------------------------------------------------------------
        void MakeShark()
        {
            // Starts from the default skin and clears its parts, so only the preset and colours
            // here shape the look.
            SwingCharacterSkinData raw = SwingCharacterSkin.Default();
            raw.outfitPreset = 48;
            raw.skinColor = "#B07A55";
            raw.clothingColor = "";
            raw.parts.Clear();
            _shark = SwingActor.Create("The Shark Man (the office)", raw, DeskMark, DeskYaw, null);
            // Keeps its world position while moving under the set.
            _shark.transform.SetParent(_set, true);
            _shark.keepHeight = true;
            _shark.shotproof = true;
            _shark.ghost = true;
            _shark.slowestSteps = 0.5f;
            if (_shark.Rig != null) _shark.Rig.postureLift = SwingSideJobs.Upright;
            // The lambda reads HisHead each time it is called, so the look target follows the
            // head.
            _shark.LookAt(() => HisHead(), 0f, 200f);
        }

        void SharkTo(Vector3 at, float yaw)
        {
            // Does nothing until MakeShark has built the actor.
            if (_shark == null) return;
            _shark.Show(true);
            _shark.Place(at, yaw);
        }

        // ---- the office's boys ----------------------------------------------------------------
        static Vector3 StairPost => W(-16.3f, Apron, 20.5f);

        /// <summary>
        /// The stair post goes first, ahead of the yard and bay posts, and the unit is manned with
        /// one man per post.
        /// </summary>
        void StandGuards()
        {
            List<Vector3> posts = Posts();
            posts.Insert(0, StairPost);
            _guardUnit = SwingArmy.AddUnit("the warehouse floor", SwingArmy.Kind.Foot, posts,
                                           YawOf(Vector3.back), false, false);
            SwingArmy.SetLook(_guardUnit, SwingArmyBodies.Look.Crew);
            SwingArmy.Ease(_guardUnit, true);
            SwingArmy.Man(_guardUnit, posts.Count, true, true);
            // Removing before adding keeps exactly one handler however many times the guards are
            // stood.
            SwingArmy.Fell -= OnGuardFell;
            SwingArmy.Fell += OnGuardFell;
            _armyUp = true;
            Log($"the floor: {posts.Count} posts, {SwingArmy.LeftIn(_guardUnit)} men, holding fire");
        }

        void OnGuardFell(SwingArmy.Slot s, string cause)
        {
            // Fell is raised for every unit; only this level's guard unit is logged.
            if (s == null || s.unit != _guardUnit) return;
            Log($"a guard down ({cause}) · {SwingArmy.LeftIn(_guardUnit)} left");
        }

        void StandDoorMan()
        {
            // The door man stands only on path 1.
            if (_path != 1) return;
            _good = Crewman("His crew (the door)",
                            W(-2.75f, Yf, 21.449999f), YawOf(Vector3.left));
        }

        SwingActor Crewman(string name, Vector3 feet, float yaw)
        {
            SwingCharacterSkinData raw = SwingCharacterSkin.Default();
            // Starts from the default skin with parts cleared, like the shark but with preset 46
            // and a dark skin colour.
            raw.outfitPreset = 46;
            raw.skinColor = "#2C2D33";
            raw.clothingColor = "";
            raw.parts.Clear();
            SwingActor a = SwingActor.Create(name, raw, feet, yaw, null);
            a.transform.SetParent(_set, true);
            a.keepHeight = true;
            a.stepSound = "boot_step";
            a.gear = true;
            a.LookSpeed(0.14f, 0.45f);
            if (a.Rig != null) a.Rig.postureLift = SwingSideJobs.Upright;
            // A rifle slung on the back, placed each frame by StepCrewRifles.
            Transform rifle = new GameObject("Slung rifle").transform;
            // The rifle hangs under the set, not under the man, and StepCrewRifles places it in
            // world space every frame.
            rifle.SetParent(_set, false);
            SwingGunProp prop = SwingGunProp.Rifle(rifle);
            if (prop != null && prop.root != null)
            {
                prop.root.localPosition = Vector3.zero;
                prop.root.gameObject.SetActive(true);
            }
            SwingReplay.Keep(rifle);
            // _slung pairs each man with his rifle; StrikeSet clears it.
            _slung[a] = rifle;
            _crew.Add(a);
            return a;
        }

        /// <summary>Keep the slung rifles where their men are, off that frame's bone pose.</summary>
        void StepCrewRifles()
        {
            foreach (KeyValuePair<SwingActor, Transform> kv in _slung)
            {
                SwingActor a = kv.Key;
                Transform rifle = kv.Value;
                if (a == null || rifle == null) continue;
                // A downed man, or one without an upper-body bone, has his rifle hidden.
                if (a.Down || a.Rig == null || a.Rig.BoneUpperBody == null)
                {
                    if (rifle.gameObject.activeSelf) rifle.gameObject.SetActive(false);
                    continue;
                }
                Transform up = a.Rig.BoneUpperBody;
                float yaw = a.Yaw * Mathf.Deg2Rad;
                // Forward from yaw: 0 degrees gives (0,0,1), 90 gives (1,0,0); side is forward
                // turned 90 degrees clockwise, (1,0,0) at yaw 0.
                Vector3 fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
                Vector3 side = new Vector3(fwd.z, 0f, -fwd.x);
                // Tilts mostly up with some lean to the side; the weights 0.82 and 0.57 are
                // already nearly unit length.
                Vector3 u = (Vector3.up * 0.82f + side * 0.57f).normalized;
                // Puts the rifle 0.2 behind the upper body, moves it back along its own axis by
                // FireAfter and raises it by GInset; the barrel points along u with its up
                // direction facing backward.
                rifle.SetPositionAndRotation(
                    up.position - fwd * 0.2f - u * FireAfter + Vector3.up * GInset,
                    Quaternion.LookRotation(u, -fwd));
            }
        }

        /// <summary>
        /// Returns twelve floor posts in the level's frame; the door's x shifts the six yard posts,
        /// the six bay posts stay fixed.
        /// </summary>
        static List<Vector3> Posts()
        {
            float dx = _doorX;
            List<Vector2> raw = new List<Vector2>
            {
                // The yard, about the truck.
                new Vector2(dx - 8f, -27f), new Vector2(dx + 8f, -27f),
                new Vector2(dx - 13, -14), new Vector2(dx + 13, -14),
                new Vector2(dx - 5, -4),  new Vector2(dx + 7, 2),
                // the high bay
                new Vector2(-21, 13), new Vector2(12, 12), new Vector2(2, 16),
                new Vector2(16, 27), new Vector2(-22, 28.5f),
                new Vector2(6, 29.5f),
            };
            List<Vector3> outPosts = new List<Vector3>(raw.Count);
            for (int i = 0; i < raw.Count; i++)
            {
                Vector2 q = raw[i];
                // When the door is not at the back, the six yard posts mirror in z to follow the
                // door's wall.
                if (i < 6 && !_backDoor) q.y = -q.y;          // the yard rows follow the door's wall
                // Clamped both before and after the rack test, since the push away from a rack can
                // take x outside -26 to RamFull.
                q.x = Mathf.Clamp(q.x, -26f, RamFull);
                // Not on a rack.
                foreach (float rx in new float[] {-19.23f, 19.23f}) foreach (float rz in new float[] {-20.71f, 0f, 20.71f})
                    if (Mathf.Abs(q.x - rx) < 2.7f && Mathf.Abs(q.y - rz) < 2.7f) q.x = rx + (q.x < rx ? DoorX1 : 2.8f);
                q.x = Mathf.Clamp(q.x, -26f, RamFull);
                outPosts.Add(W(q.x, Apron, q.y));
            }
            return outPosts;
        }

        // ---- replay body + primitives ---------------------------------------------------------
        Transform Box(Transform parent, string name, Material m, Vector3 centre, Vector3 size, bool solid)
        {
            // A collider is added only for a solid box.
            GameObject go = solid
                ? new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider))
                : new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = centre;
            go.transform.localScale = size;
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            // With no material the renderer is switched off, so a solid box becomes an invisible
            // collider.
            if (m != null) r.sharedMaterial = m; else r.enabled = false;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return go.transform;
        }

        /// <summary>A box by the edges of its own faces, in the level's frame.</summary>
        Transform BoxMM(Transform parent, string name, Material m,
                        float x0, float x1, float y0, float y1, float z0, float z1, bool solid)
            => Box(parent, name, m, new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f),
                   new Vector3(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0), Mathf.Abs(z1 - z0)), solid);

        /// <summary>
        /// Standard-shader material added to _mats so the teardown destroys it.
        /// </summary>
        Material Mat(string name, Color c, float metal, float gloss)
        {
            Material m = new Material(Shader.Find("Standard")) { name = name + " (warehouse)", color = c };
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Glossiness", gloss);
            _mats.Add(m);
            return m;
        }

        /// <summary>
        /// Without the emissive shader it falls back to Standard with a black base and the HDR
        /// colour as emission.
        /// </summary>
        Material Emit(string name, Color hdr)
        {
            Shader s = Shader.Find("Swing/Emissive");
            Material m;
            if (s != null) { m = new Material(s) { name = name + " (warehouse)" }; m.SetColor("_Color", hdr); }
            else
            {
                m = new Material(Shader.Find("Standard")) { name = name + " (warehouse)", color = Color.black };
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", hdr);
            }
            _mats.Add(m);
            return m;
        }

        /// <summary>
        /// Static and created once, flagged DontSave; it is not in _mats, so StrikeSet leaves it
        /// alone.
        /// </summary>
        static Texture2D Ribs()
        {
            if (_ribs != null) return _ribs;
            _ribs = new Texture2D(4, 32, TextureFormat.RGBA32, false) { name = "Roller door slats", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            Color32[] px = new Color32[4 * 32];
            for (int y = 0; y < 32; y++)
            {
                // Brightness follows half a sine over each 32-row tile: y = 16 gives 255, while
                // rows 0 and 1 are darkened by 0.45, so row 0 comes to about 43.
                float t = y / 32f;
                // Slats lit from one side and the channel between them dark: read sideways
                // this is a row of ribs, which is what a shutter is made of.
                byte v = (byte)(Mathf.Clamp01(0.62f + 0.38f * Mathf.Sin(t * Mathf.PI)
                       - (y < 2 ? 0.45f : 0f)) * 255f);
                // All four columns match, so the texture varies only along its height.
                for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color32(v, v, v, 255);
            }
            _ribs.SetPixels32(px);
            _ribs.Apply(false, false);
            return _ribs;
        }

        void Bubble(Vector3 at)
        {
            // Built on first use; emission and shape are off, so particles appear only through the
            // Emit call below.
            if (_bubbles == null)
            {
                GameObject go = new GameObject("Sub's wash");
                go.transform.SetParent(_set, false);
                _bubbles = go.AddComponent<ParticleSystem>();
                _bubbles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule m = _bubbles.main;
                m.loop = false;
                m.playOnAwake = false;
                m.maxParticles = 200;
                // Particles live in world space, so moving the set does not drag bubbles already
                // emitted.
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.startSpeed = 0f;
                m.gravityModifier = 0f;
                ParticleSystem.EmissionModule em = _bubbles.emission;
                em.enabled = false;
                ParticleSystem.ShapeModule sh = _bubbles.shape;
                sh.enabled = false;
                ParticleSystem.ColorOverLifetimeModule col = _bubbles.colorOverLifetime;
                col.enabled = true;
                Gradient g = new Gradient();
                // Alpha fades from 0.7 to nothing over each particle's life.
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                          new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = SwingSmokeSprite.Material;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _bubbles.Play();
            }
            // Emits one particle per call, with a random sideways drift of ±0.2, vertical speed
            // GStep, and random size and lifetime.
            _bubbles.Emit(new ParticleSystem.EmitParams
            {
                position = at,
                velocity = new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), GStep,
                                       UnityEngine.Random.Range(-0.2f, 0.2f)),
                startSize = UnityEngine.Random.Range(0.25f, 0.6f),
                startLifetime = UnityEngine.Random.Range(StairHalfW, 1.6f),
                startColor = new Color(0.75f, DefyHeat, 0.82f, 0.6f),
            }, 1);
        }

        // ---- teardown for re-arms -------------------------------------------------------------
        void StrikeSet()
        {
            for (int i = 0; i < _screens.Length; i++)
            {
                // Releases the GPU side of each texture before destroying the object.
                if (_screens[i] != null) { _screens[i].Release(); UnityEngine.Object.Destroy(_screens[i]); _screens[i] = null; }
                _screenMats[i] = null;
            }
            // Destroying the set also takes its children, including the monitor camera, the
            // monitor bank and the slung rifles.
            if (_set != null) UnityEngine.Object.Destroy(_set.gameObject);
            foreach (Material m in _mats) if (m != null) UnityEngine.Object.Destroy(m);
            _mats.Clear();
            _lights.Clear();
            _slung.Clear();
            StrikeGlass();
            StrikeWreck();
            _set = null;
            // The monitors' camera WAS the war's — built under the set — so a re-arm must
            // grow it new, not keep a reference the teardown just destroyed.
            _monCam = null;
            _mDoorSlats = null; _yardLight = null; _doorPivot = null; _doorBar = null;
            _bayShutter = null; _bayCol = null; _officeDoor = null; _officeDoorCol = null;
            _trapL = _trapR = null; _trapColL = _trapColR = null;
            _sub = null; _hatch = null; _doorCol = null; _bubbles = null; _smoke = null;
            _doorShut = _doorShutTo = 0f;
            _doorSlam = _doorBanged = _doorOpen = _trapOpen = false;
            if (_hullMesh != null) UnityEngine.Object.Destroy(_hullMesh);
            if (_sailMesh != null) UnityEngine.Object.Destroy(_sailMesh);
            _hullMesh = _sailMesh = null;
            foreach (Mesh m in _stairMeshes) if (m != null) UnityEngine.Object.Destroy(m);
            _stairMeshes.Clear();
            // The ramp's ground goes with the ramp.
            if (_heldRamp != null) { SwingPlayerMotor.RampsThatHold.Remove(_heldRamp); _heldRamp = null; }
            // Resets the stair cap only if this level set it.
            if (_stairCapped) { SwingPlayerMotor.StairCap = 0f; _stairCapped = false; }
            _officeDoorK = _trapK = 0f;
            _subT = -1f;
            _monitorsWanted = false;
            _monNext = 0;
            _cctvFollow = null;
        }

        // ---- the wreck (the building as he left it) -------------------------------------------
        public static event Action Wrecked;
        /// <summary>
        /// True only while an instance exists and has been wrecked.
        /// </summary>
        public static bool Sealed => _it != null && _it._wrecked;

        /// <summary>The cut-out the building makes in its own ceiling when the office burns.</summary>
        public static bool RoofHole(out Vector3 centre, out Vector3 size)
        {
            // Both outs are zeroed first, so a false return still leaves them defined.
            centre = size = Vector3.zero;
            if (!Frame()) return false;
            centre = W(-23.900002f, Yf + 7f + GStep, 27.95f);
            size = new Vector3(7.699999f, 0.3f, 5.3999996f);
            return true;
        }

        // ---- what the explosive did to it ----------------------------------------------------
        void BuildCeiling(Transform o)
        {
            // Four slabs surround the hole and a fifth covers it; Wreck hides the fifth to open
            // the roof.
            float slabY = Yf + 7f;
            // The sheet everywhere except where the hole is.
            BoxMM(o, "Office ceiling concrete", _mConcrete, OX0, HoleX0, slabY, slabY + 0.3f, 22.9f, OZ1, true);
            BoxMM(o, "Office ceiling concrete", _mConcrete, HoleX1, 1f, slabY, slabY + 0.3f, 22.9f, OZ1, true);
            BoxMM(o, "Office ceiling concrete", _mConcrete, HoleX0, HoleX1, slabY, slabY + 0.3f, 22.9f, HoleZ0, true);
            BoxMM(o, "Office ceiling concrete", _mConcrete, HoleX0, HoleX1, slabY, slabY + 0.3f, HoleZ1, OZ1, true);
            _ceilHole = BoxMM(o, "Office ceiling concrete (over the charges)", _mConcrete,
                HoleX0, HoleX1, slabY, slabY + 0.3f, HoleZ0, HoleZ1, true);
        }

        void BuildShutter(Transform o)
        {
            float w = 1.6999998f;
            float top = Yf + DoorH + FuelHeat;      // from the sill
            float d = 23.27f;
            BoxMM(o, "Door shutter housing steel", _mSteel, -4.3999996f, -2.6f,
                  top, top + BlastK, IZ0, d + 0.14f, false);
            _shutter = new GameObject("Door shutter").transform;
            _shutter.SetParent(o, false);
            // The pivot sits at the top, and the slat box below is centred at -0.5 with height 1,
            // so scaling the pivot's y grows the shutter downward from the housing.
            _shutter.localPosition = new Vector3(-3.5f, top, d);
            Material m = new Material(_mShutter) { name = "Door shutter (warehouse)" };   // its own slats: ours are +V = down
            _mats.Add(m);
            // The slat texture repeats 21 times down the shutter.
            m.mainTextureScale = new Vector2(1f, 3f * 7f);
            Transform s = Box(_shutter, "Door shutter slats", m, new Vector3(0f, -0.5f, 0f), new Vector3(w, 1f, 0.06f), true);
            _shutterCol = s.GetComponent<BoxCollider>();
            _shutterK = 0f;
            PaintShutter();
        }

        void PaintShutter()
        {
            if (_shutter == null) return;
            const float span = 2.52f;                // 2.44 m aperture plus the 40 mm rails each side
            // _shutterK of 0.5 gives 1.26 m of shutter, and 0 gives the 0.03 floor; the collider
            // blocks only once the shutter is more than half down.
            float k = Mathf.Max(0.03f, span * _shutterK);   // keep a scrap so the transform stays valid
            _shutter.localScale = new Vector3(1f, k, 1f);
            if (_shutterCol != null) _shutterCol.enabled = _shutterK > 0.5f;
        }

        void Wreck(bool instant)
        {
            // Runs once per set: later calls return, as does a call with no set built.
            if (_wrecked || _set == null) return;
            _wrecked = true;
            _jammed = true;
            _doorOpen = false;
            if (_ceilHole != null) _ceilHole.gameObject.SetActive(false);
            // The instant path goes straight to the end state: shutter down, office door placed,
            // room lights off, alarms, hole light and dead monitors; otherwise _wreckT starts at
            // 0.
            if (instant)
            {
                _officeDoorK = 0f;
                _shutterK = 1f;
                PaintShutter();
                if (_officeDoor != null) _officeDoor.localPosition = new Vector3(-3.5f, Yf + OffR, 23.16f);
                if (_officeDoorCol != null) _officeDoorCol.enabled = true;
                foreach (Light l in _roomLights) if (l != null) l.enabled = false;   // the mains are gone
                Alarms();
                HoleLight();
                MonitorsDead();
                _wreckT = 99f;
                Log("the room as he left it: the ceiling open at the far end, the door jammed, the emergency lights");
            }
            else { _wreckT = 0f; Log("his charges: the ceiling down at the far end, the room sealed"); }
            // An exception from a subscriber is logged rather than passed back to Wreck's caller.
            try { Wrecked?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
