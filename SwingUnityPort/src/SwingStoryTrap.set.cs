/*
 * Stages a scripted trap sequence and later tears it down. MakeScene builds everything hidden,
 * dark or inactive under one `_set` transform: four armed actors with torches, a door leaf, a
 * flashbang canister, flash and fire lights, smoke systems, and PA and voice audio. It reads the
 * materials that Mats creates, so Mats has to run before it. Say and Cue queue timed cutscene
 * actions, and Puffs emits bursts into systems built by SmokeSystem. TakeDown undoes every global
 * flag, destroys `_set` in one call, and then either drops the room with DropRoom or restores it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Swing;
using Swing.UnityPort;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryTrap : MonoBehaviour
    {
        private void MakeScene()
        {
            // Every object staged below hangs under this transform, so TakeDown can remove the
            // whole scene with one Destroy.
            _set = new GameObject("Trap · the scene").transform;
            _set.SetParent(transform, false);
            // Resets per-run timing and one-shot flags, so staging a second time starts from the
            // same state as the first.
            _canClinked = _canRolled = false; _flashAt = -1f;
            _followCan = _followLook = Vector3.zero;
            _blastAt = _rollAt = -1; _boomed = _knocked = _crackled = _said = false;
            _breachAt = -1; _jumpAt = -10;

            var outfit = SwingCharacterSkin.Default();
            if (_military)
            {
                // Looks up the TACTICAL look by name, and falls back to preset index 33 when no
                // look has that name.
                int tactical = Array.FindIndex(SwingOutfits.Looks, l => l != null && l.name == "TACTICAL");
                outfit.outfitPreset = tactical >= 0 ? tactical : 33;
                outfit.skinColor = "#B98A64"; outfit.clothingColor = "";
                outfit.parts.Clear();
            }
            else
            {
                outfit.outfitPreset = 46;
                outfit.skinColor = "#2C2D33";
                outfit.clothingColor = "";
                outfit.parts.Clear();
            }
            var inward = DoorInward;
            // The squad stands 1.5 units outside the door, and the yaw turns them to face inward.
            // For example, an inward direction of (0,0,1) gives atan2(0,1) = 0°, and (1,0,0) gives
            // 90°.
            var stood = DoorAt - inward * 1.5f;
            float yaw = Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg;
            for (int i = 0; i < 4; i++)
            {
                // Only the first man gets the outfit. Later men pass `_men[0]`, which exists
                // because it is added to `_men` at the end of the first iteration.
                var m = SwingActor.Create((_military ? "Soldier (the trap) " : "Crew (the trap) ") + (i + 1),
                    i == 0 ? outfit : null, stood, yaw, i == 0 ? null : _men[0]);
                m.transform.SetParent(_set, true);
                m.keepHeight = true; m.stepSound = "boot_step"; m.gear = true;
                m.stepLoud = 1.1f; m.LookSpeed(0.12f, 0.45f);
                // `_men`, `_guns` and `_torches` are filled in the same iteration, so index i
                // refers to the same man in all three lists. ShowMan and the Act list rely on
                // that.
                _men.Add(m); m.Show(false);

                var g = _military ? SwingGunProp.Rifle(_set) : SwingGunProp.Pistol(_set);
                var hot = new GameObject("Torch").AddComponent<Light>();
                hot.transform.SetParent(g.root, false);
                hot.transform.localPosition = g.MuzzleLocal / 6.76f;
                hot.transform.localRotation = Quaternion.identity;
                hot.type = LightType.Spot; hot.spotAngle = 26; hot.range = 9;
                hot.intensity = 1.5f; hot.color = new Color(1f, 0.95f, 0.86f);
                hot.shadows = LightShadows.None;
                _guns.Add(g); _torches.Add(hot);
                if (g != null && g.root != null) SwingReplay.Keep(g.root);
            }
            // Helmets are built only in the military case. The civilian case adds null entries,
            // which keeps `_helmets` index-aligned with `_men`.
            for (int i = 0; i < _men.Count; i++)
            {
                // Helmet reads the head bone's current position, so it must run after the actor
                // exists. ShowMan then hides the helmet together with the man.
                _helmets.Add(_military ? Helmet(_men[i]) : null);
                ShowMan(i, false);
            }
            for (int i = 0; i < _men.Count; i++)
            {
                _men[i].slowestSteps = FastMost;
                // Each man gets a distinct seed: i*1.7+0.3 gives 0.3, 2.0, 3.7 and 5.4. The leader
                // starts with hold at 0 and the other three at 1.
                _acts.Add(new Act
                {
                    a = _men[i], gun = _guns[i], pup = new SwingStoreFire.Puppet(_men[i]) { calm = true, noFloor = true },
                    seed = i * 1.7f + 0.3f, up = 0.3f,
                    hold = i == 0 ? 0f : 1f, holdTo = i == 0 ? 0f : 1f,
                });
                // Guns stay inactive until the sequence brings them out.
                if (_guns[i] != null && _guns[i].root != null) _guns[i].root.gameObject.SetActive(false);
            }

            MakeLeaf();

            // The canister is assembled from primitives: a body, a hazard band, a cap and a spoon,
            // plus a point light standing for the fuse. It stays inactive until thrown and is
            // registered with SwingReplay.
            _can = new GameObject("The flashbang").transform;
            _can.SetParent(_set, false);
            SwingPrimitives.Create(_can, "Body", PrimitiveType.Cylinder, _mCan).localScale = new Vector3(0.065f, 0.07f, 0.065f);
            var band = SwingPrimitives.Create(_can, "Band", PrimitiveType.Cylinder, _mHazard);
            band.localScale = new Vector3(0.068f, 0.012f, 0.068f); band.localPosition = new Vector3(0, 0.03f, 0);
            {
                var f = new GameObject("Fuse"); f.transform.SetParent(_can, false);
                f.transform.localPosition = new Vector3(0, 0.12f, 0);
                _fuse = f.AddComponent<Light>(); _fuse.type = LightType.Point;
                _fuse.range = 1.4f; _fuse.intensity = 1.2f; _fuse.color = new Color(1f, 0.82f, 0.55f);
                _fuse.shadows = LightShadows.None;
            }
            var cap = SwingPrimitives.Create(_can, "Fuse", PrimitiveType.Cylinder, _mSteel);
            cap.localPosition = new Vector3(0, 0.085f, 0); cap.localScale = new Vector3(0.035f, 0.018f, 0.035f);
            var lip = SwingPrimitives.Create(_can, "Spoon", PrimitiveType.Cube, _mSteel);
            lip.localPosition = new Vector3(0.036f, 0.02f, 0); lip.localScale = new Vector3(0.006f, 0.11f, 0.018f);
            _can.gameObject.SetActive(false);
            SwingReplay.Keep(_can);

            // The bang, lit and smoked.
            {
                var fl = new GameObject("The flash").transform; fl.SetParent(_set, false);
                _flashLight = fl.gameObject.AddComponent<Light>(); _flashLight.type = LightType.Point;
                _flashLight.range = 18; _flashLight.color = new Color(0.94f, 0.96f, 1f);
                _flashLight.shadows = LightShadows.None; _flashLight.intensity = 0f;
                _flashLight.enabled = false;
            }
            // Because SmokeSystem sets gravityModifier to -rise, the positive values make the
            // can's smoke and the charge's smoke drift upward. The negative value makes the dust
            // sink.
            _smoke = SmokeSystem("Its smoke", 64, 0.03f);
            _dust = SmokeSystem("Dust off the wreck", 48, -0.06f);
            _doorSmoke = SmokeSystem("The charge's smoke", 48, 0.015f);
            {
                var bl = new GameObject("The charge's flash"); bl.transform.SetParent(_set, false);
                _blastLight = bl.AddComponent<Light>(); _blastLight.type = LightType.Point;
                _blastLight.range = 12; _blastLight.color = new Color(1f, 0.86f, 0.62f);
                _blastLight.shadows = LightShadows.None; _blastLight.intensity = 0f;
                _blastLight.enabled = false;
                var df = new GameObject("The door's frame, burning"); df.transform.SetParent(_set, false);
                _doorFire = df.AddComponent<Light>(); _doorFire.type = LightType.Point;
                _doorFire.range = 7; _doorFire.color = new Color(1f, 0.55f, 0.24f);
                _doorFire.shadows = LightShadows.None; _doorFire.intensity = 0f;
                _doorFire.enabled = false;
            }
            {
                var bo = new GameObject("Their lights, off him"); bo.transform.SetParent(_set, false);
                _bounce = bo.AddComponent<Light>(); _bounce.type = LightType.Spot;
                _bounce.spotAngle = 70; _bounce.range = 5;
                _bounce.color = new Color(1f, 0.93f, 0.84f);
                _bounce.shadows = LightShadows.None; _bounce.intensity = 0f;
                _bounce.enabled = false;
            }

            _paSource = new GameObject("The speakers").AddComponent<AudioSource>();
            // The speakers sit at `_paAt`. A spatialBlend of 0.6 mixes 2D and 3D sound, and linear
            // rolloff fades the volume between 8 and 60 units.
            _paSource.transform.SetParent(_set, false); _paSource.transform.position = _paAt;
            _paSource.spatialBlend = 0.6f; _paSource.minDistance = 8; _paSource.maxDistance = 60;
            _paSource.rolloffMode = AudioRolloffMode.Linear; _paSource.dopplerLevel = 0;
            _paSource.priority = 0; _paSource.playOnAwake = false;
            {
                // The voice is fully 3D. Say moves it to the leader's head each time a line plays.
                _voice = new GameObject("Their voice").AddComponent<AudioSource>();
                _voice.transform.SetParent(_set, false);
                _voice.spatialBlend = 1f;
                _voice.minDistance = 3; _voice.maxDistance = 30;
                _voice.rolloffMode = AudioRolloffMode.Linear; _voice.dopplerLevel = 0;
                _voice.priority = 0; _voice.playOnAwake = false;
                _voice.pitch = 0.8f;
            }
        }

        private void MakeLeaf()
        {
            // Children are placed at negative local y, so they hang below the pivot. The pivot
            // sits at the top of the doorway, 0.08 units inward, facing inward.
            var d = DoorAt; var inw = DoorInward;
            float wd = DoorWd, ht = DoorHt;
            var p = new GameObject("The door's leaf").transform;
            p.SetParent(_set, false);
            p.SetPositionAndRotation(d + inw * 0.08f + Vector3.up * ht, Quaternion.LookRotation(inw, Vector3.up));
            var sh = SwingPrimitives.Create(p, "Shutter", PrimitiveType.Cube, _mSteel);
            sh.localPosition = new Vector3(0, -ht * 0.5f, 0); sh.localScale = new Vector3(wd - 0.03f, ht - 0.02f, 0.07f);
            // Slats start 0.15 below the top and repeat every 0.16 while y < ht - 0.1. With ht =
            // 2.2, y runs 0.15, 0.31, … up to 2.07, which makes 13 slats.
            for (float y = 0.15f; y < ht - 0.1f; y += 0.16f)
            {
                var sl = SwingPrimitives.Create(p, "Shutter slat", PrimitiveType.Cube, _mSteelDark);
                sl.localPosition = new Vector3(0, -y, 0.04f); sl.localScale = new Vector3(wd - 0.06f, 0.025f, 0.012f);
            }
            // Six tilted stripes alternate between hazard and black near the bottom edge. They are
            // evenly spaced from -wd/2+0.15 (i=0) to wd/2-0.15 (i=5).
            for (int i = 0; i < 6; i++)
            {
                var stripe = SwingPrimitives.Create(p, "Shutter stripe", PrimitiveType.Cube, i % 2 == 0 ? _mHazard : _mBlack);
                stripe.localPosition = new Vector3(-wd * 0.5f + 0.15f + i * (wd - 0.3f) / 5f, -ht + 0.17f, 0.046f);
                stripe.localScale = new Vector3(0.17f, 0.26f, 0.01f);
                stripe.localRotation = Quaternion.Euler(0, 0, 40);
            }
            // The collider covers the full leaf width and height, centred half the height below
            // the pivot to match the shutter.
            var col = p.gameObject.AddComponent<BoxCollider>();
            col.center = new Vector3(0, -ht * 0.5f, 0); col.size = new Vector3(wd, ht, 0.1f);
            _leafCol = col; _leaf = p;
            SwingReplay.Keep(p);
            // The leaf is active only while Fed is false.
            p.gameObject.SetActive(!Fed);
        }

        private Renderer[] Helmet(SwingActor a)
        {
            // Returns null when there is no rig or head bone. ShowMan treats a null entry as a man
            // without a helmet.
            var head = a.Rig != null ? a.Rig.BoneHead : null;
            if (head == null) return null;
            // Despite its name, `up` is the horizontal facing taken from Yaw. The shell sits 0.055
            // above the head bone and 0.01 behind it, and is turned to that facing.
            var up = new Vector3(Mathf.Sin(a.Yaw * Mathf.Deg2Rad), 0, Mathf.Cos(a.Yaw * Mathf.Deg2Rad));
            var rot = Quaternion.LookRotation(up, Vector3.up);
            var shell = SwingPrimitives.Create(_set, "Helmet", PrimitiveType.Sphere, _mHelmet);
            shell.SetPositionAndRotation(head.position + Vector3.up * 0.055f - up * 0.01f, rot);
            shell.localScale = new Vector3(0.30f, 0.24f, 0.32f);
            var rim = SwingPrimitives.Create(_set, "Helmet rim", PrimitiveType.Cylinder, _mHelmet);
            rim.SetPositionAndRotation(head.position + Vector3.up * 0.0f - up * 0.01f, rot);
            rim.localScale = new Vector3(0.315f, 0.014f, 0.335f);
            // The shell and rim are placed in world space and then parented with world positions
            // kept, so they follow the head bone from then on.
            shell.SetParent(head, true); rim.SetParent(head, true);
            return new[] { shell.GetComponent<Renderer>(), rim.GetComponent<Renderer>() };
        }

        private void ShowMan(int i, bool on)
        {
            // Out-of-range indices and destroyed men are ignored.
            if (i < 0 || i >= _men.Count || _men[i] == null) return;
            _men[i].Show(on);
            // Hiding a man also deactivates his gun. Showing him leaves the gun as it is, so guns
            // are brought out separately.
            if (!on && i < _guns.Count && _guns[i] != null && _guns[i].root != null) _guns[i].root.gameObject.SetActive(false);
            var h = i < _helmets.Count ? _helmets[i] : null;
            if (h != null) foreach (var r in h) if (r != null) r.enabled = on;
        }

        /// <summary>
        /// Adds a sound cue and a subtitle line at the same converted time. The subtitle's length
        /// is the difference between Fr(atReal+realLen) and Fr(atReal), so it ends at the converted
        /// end time.
        /// </summary>
        private void Say(List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines,
            float atReal, float realLen, string clip, string who, string text)
        {
            float at = Fr(atReal);
            cues.Add(new SwingCutscene.Cue
            {
                at = at, sound = true,
                act = () =>
                {
                    // The clip is loaded from Resources only when the cue fires. A missing clip or
                    // voice source skips the audio, but the subtitle line is still shown.
                    var vo = Resources.Load<AudioClip>("VO/" + clip);
                    if (vo == null || _voice == null) return;
                    if (_men.Count > 0 && _men[0] != null) _voice.transform.position = _men[0].Head;
                    // Stopping before swapping clips makes a new line cut off any line still
                    // playing.
                    _voice.Stop();
                    _voice.clip = vo;
                    _voice.Play();
                },
            });
            lines.Add(new SwingCutscene.Line
            {
                at = at, len = Fr(atReal + realLen) - at, who = who, text = text,
                colour = _military ? new Color(0.72f, 0.78f, 0.58f) : SwingUI.Ink,
            });
        }

        /// <summary>
        /// Adds a plain timed action, unlike Say, which also sets the cue's sound flag.
        /// </summary>
        private static void Cue(List<SwingCutscene.Cue> cues, float at, Action act)
        { cues.Add(new SwingCutscene.Cue { at = at, act = act }); }

        private ParticleSystem SmokeSystem(string name, int max, float rise, Transform parent = null)
        {
            var go = new GameObject("Trap · " + name);
            // Systems default to `_set`, so TakeDown destroys them with the rest of the scene.
            go.transform.SetParent(parent != null ? parent : _set, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added system may already be playing, and Unity only accepts a new duration
            // on a stopped system, so the stop comes before the main module is edited.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.duration = 10f; main.playOnAwake = false; main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = -rise;
            main.startSpeed = 0f;
            // Emission and shape are turned off, so particles come only from Emit calls in Puffs.
            // The looping Play at the end keeps the system simulating what is emitted.
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var noise = ps.noise; noise.enabled = true;
            noise.strength = 0.08f; noise.frequency = 0.3f; noise.scrollSpeed = 0.08f;
            noise.quality = ParticleSystemNoiseQuality.Low;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Alpha climbs from 0 to 1 within the first 4% of a particle's life, falls to 0.7 at
            // halfway, and fades to 0 at the end.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.04f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            var siz = ps.sizeOverLifetime; siz.enabled = true;
            // Size eases from 0.5 to 2.6 times the start size, so each puff swells as it fades.
            siz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 2.6f));
            var lim = ps.limitVelocityOverLifetime; lim.enabled = true;
            // Velocity is capped at 0.25 with light damping, so fast bursts settle into a slow
            // drift.
            lim.limit = 0.25f; lim.dampen = 0.12f;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = SwingSmokeSprite.Material;
            rend.sortMode = ParticleSystemSortMode.Distance;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play();
            return ps;
        }

        // One burst, every particle its own size and colour a touch apart.
        private static void Puffs(ParticleSystem ps, Vector3 at, int n,
            float speed, float size, Color c, float life)
        {
            // A null system or n ≤ 0 emits nothing.
            if (ps == null) return;
            for (int i = 0; i < n; i++)
            {
                // Vertical speed is forced upward as |y|*0.5+0.1. For example, speed 1 with y =
                // -0.6 gives 0.4.
                var v = UnityEngine.Random.insideUnitSphere * speed; v.y = Mathf.Abs(v.y) * 0.5f + 0.1f;
                // Each particle varies from the given values: position within 0.2 units, size
                // ×0.6–1.2, life ×0.7–1.2, and alpha ×0.7–1.1.
                ps.Emit(new ParticleSystem.EmitParams
                {
                    position = at + UnityEngine.Random.insideUnitSphere * 0.2f,
                    velocity = v,
                    startSize = size * UnityEngine.Random.Range(0.6f, 1.2f),
                    startLifetime = life * UnityEngine.Random.Range(0.7f, 1.2f),
                    rotation = UnityEngine.Random.Range(0f, 360f),
                    angularVelocity = UnityEngine.Random.Range(-10f, 10f),
                    startColor = new Color(c.r, c.g, c.b, c.a * UnityEngine.Random.Range(0.7f, 1.1f)),
                }, 1);
            }
        }

        private void HideHim(bool hide)
        {
            // Does nothing without a motor. That includes the restore path, which leaves `_hid`
            // and HidesHim untouched in that case.
            if (_motor == null) return;
            if (hide)
            {
                // Repeat hide calls return early, so the first snapshot of renderer states is not
                // overwritten with already-disabled states.
                if (_hid) return;
                // Inactive children are included, so every renderer's prior state is recorded, and
                // `_hideWas` is kept index-aligned with `_hide`.
                _hide = _motor.GetComponentsInChildren<Renderer>(true);
                _hideWas = new bool[_hide.Length];
                for (int i = 0; i < _hide.Length; i++)
                {
                    _hideWas[i] = _hide[i] != null && _hide[i].enabled;
                    if (_hide[i] != null) _hide[i].enabled = false;
                }
                SwingCutscene.HidesHim = true; _hid = true;
            }
            else
            {
                // Restores each renderer to its recorded state rather than simply enabling it, so
                // renderers that were already off stay off.
                if (_hide != null) for (int i = 0; i < _hide.Length; i++)
                        if (_hide[i] != null) _hide[i].enabled = _hideWas[i];
                _hide = null; _hid = false;
                SwingCutscene.HidesHim = false;
            }
        }

        private void TakeDown(bool room)
        {
            // CancelInvoke drops any pending Invoke calls on this behaviour before the scene is
            // destroyed.
            CancelInvoke();
            // The phase is read now, because it is reset to Idle at the end.
            bool dark = _phase == Phase.Black;
            // Each cutscene field is cleared before its Stop call, so anything reached during Stop
            // finds the field already null.
            if (_cut != null) { var c = _cut; _cut = null; c.Stop(false); }
            if (_leadIn != null) { var c = _leadIn; _leadIn = null; c.Stop(false); }
            if (_hid) HideHim(false);
            RestoreLens();
            // Input is handed back only if it was taken. The settings view is closed, and the
            // cursor is locked and hidden again.
            if (_heldInput && _input != null)
            {
                _input.SetSettingsOpen(false);
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            _heldInput = false;
            // Each global switch is undone only if its own flag says it was set, so other systems'
            // settings are left alone.
            if (_hidHud) { SwingHomeScreen.HideHud(false); _hidHud = false; }
            if (_refusing) { SwingAbilityWheel.Refuse = null; SwingAbilityWheel.Pulse("NONE", 0); _refusing = false; }
            if (_fireproofed) { SwingFirePower.StoryFireproof = false; _fireproofed = false; }
            if (_hushed) { SwingMusic.Hush = false; _hushed = false; }
            // Leaving from the black phase sets `_lingerUntil` 0.35 seconds ahead in unscaled
            // time.
            if (dark) _lingerUntil = Time.unscaledTime + 0.35f;
            // A ring that is still playing gets a target of 0 and a rate of 0.6 rather than being
            // stopped here.
            if (_ring != null && _ring.isPlaying) { _ringTo = 0; _ringRate = 0.6f; }
            if (_set != null) Destroy(_set.gameObject);
            // These objects were destroyed with `_set`, so the lists and references are cleared to
            // keep stale entries from being reached.
            _set = null; _men.Clear(); _helmets.Clear(); _guns.Clear(); _torches.Clear();
            _can = null; _flashLight = null; _blastLight = null; _doorFire = null; _bounce = null;
            _smoke = null; _dust = null; _doorSmoke = null;
            _paSource = null; _voice = null;
            _leaf = null; _leafCol = null;
            _blastAt = _rollAt = -1;
            _acts.Clear(); _canHeld = false; _eyes = null;
            _earLp = null; _earGain = null; _flashAt = -1;
            // With `room` set, the whole room is dropped. Otherwise it stays, dimmed to 1, with
            // FloodBack called and `_lid` disabled.
            if (room) DropRoom();
            else
            {
                DimRoom(1f);
                FloodBack();
                if (_lid != null) _lid.enabled = false;
            }
            _phase = Phase.Idle;
        }

        // ------------------------------------------------------------------
        // The room
        // ------------------------------------------------------------------

        private void DropRoom()
        {
            // Clears every room reference, then destroys the materials in `_mats`. That includes
            // the trap's materials, so Mats must run again before MakeScene.
            if (_room != null) Destroy(_room.gameObject);
            _room = null; _lid = null; _flicker = null; _shaft = null;
            _flood = null; _floodLens = null; _floodParts = null; _floodPos0 = null;
            _roomLights.Clear(); _roomLit.Clear();
            // Materials made with `new Material` are not destroyed with GameObjects, so they are
            // destroyed explicitly.
            foreach (var m in _mats) if (m != null) Destroy(m);
            _mats.Clear();
        }

        private void Mats()
        {
            // Destroys the previous set first, so calling this again replaces the materials
            // instead of piling up copies in `_mats`.
            foreach (var m in _mats) if (m != null) Destroy(m);
            _mats.Clear();
            _mConcrete = Mat("Wreck concrete", new Color(0.44f, 0.43f, 0.41f), 0f, 0.15f);
            _mFloor = Mat("Wreck floor", new Color(0.26f, 0.26f, 0.25f), 0f, 0.2f);
            _mRust = Mat("Wreck rust", new Color(0.44f, 0.23f, 0.13f), 0.25f, 0.25f);
            _mSteel = Mat("Wreck steel", new Color(0.4f, 0.41f, 0.43f), 0.6f, 0.45f);
            _mSteelDark = Mat("Wreck steel dark", new Color(0.13f, 0.135f, 0.14f), 0.5f, 0.35f);
            _mHazard = Mat("Wreck hazard yellow", new Color(0.88f, 0.66f, 0.1f), 0.1f, 0.35f);
            _mBlack = Mat("Wreck hazard black", new Color(0.05f, 0.05f, 0.055f), 0.1f, 0.3f);
            _mRack = Mat("Wreck rack", new Color(0.06f, 0.065f, 0.07f), 0.4f, 0.45f);
            _mLedG = Glow("Wreck led green", new Color(0.2f, 1f, 0.35f), 3f);
            _mLedB = Glow("Wreck led blue", new Color(0.25f, 0.55f, 1f), 3f);
            _mTile = Mat("Wreck ceiling tile", new Color(0.7f, 0.69f, 0.66f), 0f, 0.1f);
            _mDuct = Mat("Wreck duct", new Color(0.56f, 0.57f, 0.58f), 0.7f, 0.5f);
            _mPipe = Mat("Wreck sprinkler red", new Color(0.55f, 0.09f, 0.06f), 0.3f, 0.4f);
            _mChain = Mat("Wreck chain", new Color(0.2f, 0.19f, 0.18f), 0.6f, 0.35f);
            _mHook = Mat("Wreck hook", new Color(0.62f, 0.46f, 0.12f), 0.5f, 0.4f);
            _mRedLamp = Glow("Wreck emergency red", new Color(1f, 0.12f, 0.08f), 3.5f);
            _mFlood = Glow("Wreck floodlight lens", new Color(1f, 0.92f, 0.75f), 1.8f);
            _mFloodKnocked = Glow("Wreck floodlight lens, knocked", new Color(1f, 0.86f, 0.66f), 0.7f);
            _mTube = Glow("Wreck tube", new Color(0.85f, 0.92f, 1f), 2.5f);
            _mGlass = Mat("Wreck glass", new Color(0.08f, 0.1f, 0.12f), 0.3f, 0.85f);
            _mCan = Mat("Trap canister", new Color(0.46f, 0.49f, 0.4f), 0.3f, 0.4f);
            _mHelmet = Mat("Trap helmet", new Color(0.24f, 0.27f, 0.19f), 0f, 0.25f);
            _mPlant = Mat("Wreck roof plant", new Color(0.5f, 0.52f, 0.5f), 0.4f, 0.3f);
            _mGrate = Mat("Wreck grating", new Color(0.22f, 0.23f, 0.24f), 0.5f, 0.4f);
        }

        private Material Mat(string name, Color c, float metal, float gloss)
        {
            // Builds a Standard-shader material and sets its _Metallic and _Glossiness properties.
            // Each one is registered in `_mats` so DropRoom and Mats can destroy it later.
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Glossiness", gloss);
            _mats.Add(m);
            return m;
        }

        private Material Glow(string name, Color c, float k)
        {
            // Emission is the base colour scaled by k. For example, the green LED (0.2, 1, 0.35) ×
            // 3 gives (0.6, 3, 1.05), which is above 1 and so brighter than the base colour.
            var m = Mat(name, c, 0f, 0.7f);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * k);
            // With no global illumination flags set, the glow does not feed realtime or baked GI.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return m;
        }
    }
}
