/*
 * Animates a hose team's work each frame and builds the objects that work needs. Water moves an
 * aim point in a sweep and shows the nozzle while its holder is in place. While water is on, it
 * feeds hand-counted particles into two script-driven systems and drives a wet patch and a looping
 * hiss, all built on first use. Held pins carried props, the tape roll and the hose bundle to rig
 * bones. HoseMesh threads the attack line along the route and out through the bundle or the
 * nozzle, using whatever poses those last received. Created materials and meshes go into
 * _ownedMats and _made, and Bake merges renderers under a transform into one mesh per material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        sealed partial class Response
        {
            /// <summary>
            /// Runs once per frame with the frame time. The nozzle pose is updated whether or not
            /// water is on, and the charge front advances before the early return, so the line can
            /// fill even with water off. Every particle stream after that point uses a fractional
            /// accumulator, which makes its emission rate independent of frame rate.
            /// </summary>
            void Water(float dt)
            {
                float now = Time.time;
                // Sweeps the aim sideways along _ax and vertically along world up, using the
                // different frequencies 0.9 and 0.63 so the path does not retrace a simple loop.
                // For example, at now = 0 the sideways term is zero and the vertical term is
                // sin(1.1), about 0.89, times 0.22 in store mode or times HoseLevel otherwise.
                _aimNow = _target + _ax * (Mathf.Sin(now * 0.9f) * (store ? SirenPeak : 0.3f))
                          + Vector3.up * (Mathf.Sin(now * 0.63f + 1.1f) * (store ? 0.22f : HoseLevel));
                Hand fn = Of(Role.Nozzle);
                // The nozzle is shown only when all of these hold: it is held, a Nozzle hand
                // exists, that hand is not homeward, Able accepts it, and it has arrived within
                // 0.8.
                bool flowing = _nozzleHeld && fn != null && !fn.homeward && Able(fn) && Arrived(fn, 0.8f);
                if (flowing)
                {
                    // Built once and then only hidden or shown, so the same transform persists
                    // between flows.
                    if (_nozzle == null) _nozzle = NozzleProp(_root);
                    Vector3 tip = NozzleAt(fn);
                    // v0 is used here only to orient the prop. When v0 is shorter than 0.01
                    // (squared length 0.0001), _az is used instead, because
                    // Quaternion.LookRotation with a zero vector has no direction.
                    Vector3 v0 = Launch(tip, _aimNow, 16f);
                    if (!_nozzle.gameObject.activeSelf) _nozzle.gameObject.SetActive(true);
                    _nozzle.SetPositionAndRotation(tip, Quaternion.LookRotation(
                        v0.sqrMagnitude > 0.0001f ? v0.normalized : _az, Vector3.up));
                }
                else if (_nozzle != null && _nozzle.gameObject.activeSelf) _nozzle.gameObject.SetActive(false);
                // The charge front runs the whole route in 1.4s once the line is charged.
                if (_charged && _chargeFront >= 0f && _chargeFront < _routeLen + 3f)
                    _chargeFront += dt * (_routeLen + 3f) / 1.4f;
                // Requires _waterOn on top of the nozzle being shown, so a held, visible nozzle
                // can stand dry.
                _flowing = _waterOn && flowing && _nozzle != null;
                if (!_flowing) return;
                // Both particle systems are created on the first frame of flow, not before.
                if (_drops == null) MakeWater();

                // The emission point sits 0.2 ahead of the nozzle pivot along the forward axis set
                // just above, so the jet leaves the tip rather than the middle of the prop.
                Vector3 tipNow = _nozzle.position + _nozzle.forward * 0.2f;
                Vector3 v = Launch(tipNow, _aimNow, 16f);
                // Estimates time to the aim as the Flat distance from tip to aim over the Flat
                // speed of v, with the divisor floored at 1. For example, 8 at a speed of 10 gives
                // 0.8 s, while a speed of 0.5 is raised to 1 and gives 8 s.
                float flight = Vector3.Distance(Flat(tipNow), Flat(_aimNow))
                               / Mathf.Max(1f, Flat(v).magnitude);
                // _night at 0 keeps full brightness, _night at 1 scales colours to 0.28, and 0.5
                // gives 0.64.
                float bright = Mathf.Lerp(1f, 0.28f, _night);
                Color jet = new Color(0.86f * bright, 0.92f * bright, 1f * bright, 0.72f);

                // Outside store mode this points from the aim back toward the tip. If the two
                // coincide on the Flat plane, Unity's normalized returns a zero vector, and splash
                // and backspray then lose their sideways push.
                Vector3 awayCar = store ? -_az : Flat(tipNow - _aimNow).normalized;
                // At 320 drops per second and dt = 1/60, the debt is 5.33 per frame. Frames
                // therefore emit 5, 5 and then 6 drops, with the remainder carried over each time.
                _dropOwed += dt * 320f;
                while (_dropOwed >= 1f)
                {
                    _dropOwed -= 1f;
                    // _ep is one EmitParams shared by all four loops. Each loop sets every field
                    // it relies on before emitting.
                    _ep.position = tipNow + Random.insideUnitSphere * 0.02f;
                    _ep.velocity = v + Random.insideUnitSphere * 0.35f;
                    _ep.startSize = Random.Range(0.045f, 0.085f);
                    // Lifetime is the flight time with a small jitter, so most drops expire close
                    // to the aim instead of piling up or falling short.
                    _ep.startLifetime = flight * Random.Range(0.94f, 1.04f);
                    _ep.startColor = jet;
                    _drops.Emit(_ep, 1);
                }
                _mistOwed += dt * 16f;
                while (_mistOwed >= 1f)
                {
                    _mistOwed -= 1f;
                    float at = Random.Range(0.15f, 0.95f);
                    // Places mist on the jet's arc at fraction at of the flight, using tip + v·t −
                    // 4.9·t² with t = flight·at. For example, flight 0.8 and at 0.5 give t = 0.4
                    // and a drop of 0.784 below the straight line.
                    _ep.position = tipNow + v * flight * at + Vector3.down * (4.9f * flight * flight * at * at)
                                  + Random.insideUnitSphere * HoseLevel;
                    // Mist keeps a quarter of the jet's velocity and picks up 0.3 of
                    // SwingFire.WindNow, so it drifts rather than following the stream.
                    _ep.velocity = v * 0.25f + Random.insideUnitSphere * 0.6f + SwingFire.WindNow * 0.3f;
                    _ep.startSize = Random.Range(0.25f, Quiet);
                    _ep.startLifetime = Random.Range(0.5f, 0.9f);
                    _ep.startColor = new Color(0.92f * bright, 0.95f * bright, 1f * bright, 0.16f);
                    _ep.rotation = Random.value * 360f;
                    _mist.Emit(_ep, 1);
                    // Rotation is reset after every mist, splash and steam emit, because the
                    // _drops loops never set it and would otherwise inherit a random angle.
                    _ep.rotation = 0f;
                }
                // The landing point is simply the aim point; nothing here traces the actual arc to
                // a surface.
                Vector3 hit = _aimNow;
                // Splash is emitted at 34 per second around the landing point and thrown outward
                // along awayCar and upward.
                _splashOwed += dt * 34f;
                while (_splashOwed >= 1f)
                {
                    _splashOwed -= 1f;
                    _ep.position = hit + Random.insideUnitSphere * 0.25f;
                    _ep.velocity = awayCar * Random.Range(0.6f, 1.6f) + Vector3.up * Random.Range(0.4f, 1.4f)
                                  + Random.insideUnitSphere * 0.5f;
                    _ep.startSize = Random.Range(0.4f, 0.9f);
                    _ep.startLifetime = Random.Range(0.6f, AmbTankR);
                    _ep.startColor = new Color(0.94f * bright, 0.95f * bright, 0.97f * bright, 0.26f);
                    _ep.rotation = Random.value * 360f;
                    _mist.Emit(_ep, 1);
                    _ep.rotation = 0f;
                }
                // Steam rises off where the stream lands and drifts with the wind.
                _steamOwed += dt * 6f;
                // The tint runs from light grey toward orange as _night rises, reaching at most
                // 0.8 of the way, and is then dimmed by bright. Multiplying a Color scales alpha
                // too, which is why alpha is rebuilt as 0.24 when the colour is used.
                var steamTint = Color.Lerp(new Color(0.9f, 0.9f, 0.9f), new Color(1f, 0.72f, 0.5f),
                    _night * 0.8f) * bright;
                while (_steamOwed >= 1f)
                {
                    _steamOwed -= 1f;
                    // Steam starts on the far side of the landing point, offset against awayCar by
                    // between PumpLevel and 0.6, and then rises.
                    _ep.position = hit - awayCar * Random.Range(PumpLevel, 0.6f) + Random.insideUnitSphere * 0.35f;
                    _ep.velocity = Vector3.up * Random.Range(AmbTankR, 2.1f) + awayCar * Random.Range(0.3f, 0.8f)
                                  + SwingFire.WindNow * 0.5f;
                    _ep.startSize = Random.Range(1.1f, SecondCar);
                    _ep.startLifetime = Random.Range(2.4f, 3.8f);
                    _ep.startColor = new Color(steamTint.r, steamTint.g, steamTint.b, 0.24f);
                    _ep.rotation = Random.value * 360f;
                    _mist.Emit(_ep, 1);
                    _ep.rotation = 0f;
                }
                // Backspray goes into the stretched drop system at 40 per second, so it draws as
                // streaks that bounce back toward awayCar.
                _backOwed += dt * 40f;
                while (_backOwed >= 1f)
                {
                    _backOwed -= 1f;
                    _ep.position = hit + Random.insideUnitSphere * 0.2f;
                    _ep.velocity = awayCar * Random.Range(1.4f, 3.2f) + Vector3.up * Random.Range(0.8f, Enough)
                                  + Random.insideUnitSphere * 0.9f;
                    _ep.startSize = Random.Range(0.035f, MotorLevel);
                    _ep.startLifetime = Random.Range(0.45f, 0.75f);
                    _ep.startColor = jet;
                    _drops.Emit(_ep, 1);
                }

                // The wet patch under the stream.
                if (_wet == null) _wet = WetPatch(_root);
                // Ramps from 0 to 1 over 25 seconds of flow. This method only ever raises it. For
                // example, after 10 s the value is 0.4 and the patch scale is 40% of the way from
                // 0.5 to Brake.
                _wetK = Mathf.MoveTowards(_wetK, 1f, dt / 25f);
                // In store mode the position comes from Pg and Loc of the landing point. Otherwise
                // it comes from Ground at a point 0.8 along awayCar from the landing point.
                Vector3 wetAt = store ? Pg(Loc(hit).x - 0.3f, -1.15f) : Ground(hit + awayCar * 0.8f);
                // The 0.015 lift keeps the patch from fighting the ground surface for depth.
                _wet.position = wetAt + Vector3.up * 0.015f;
                // Points the patch's forward axis straight down and its up along _az, so the quad
                // lies flat and its long side keeps a fixed heading.
                _wet.rotation = Quaternion.LookRotation(Vector3.down, _az);
                float wetScale = Mathf.Lerp(0.5f, Brake, _wetK);
                // The x scale is 1.3 times the y scale, which stretches the patch into an oval.
                _wet.localScale = new Vector3(wetScale * 1.3f, wetScale, 1f);

                // The hiss where it lands.
                if (_hoseSound == null)
                {
                    // The holder is created only once. If the "hose_stream" clip is missing,
                    // _hoseSound still exists but has no clip and is never played, and no later
                    // frame retries. It also starts at volume 0, and nothing in this method raises
                    // that volume.
                    var holder = new GameObject("Sound · hose");
                    holder.transform.SetParent(_root, false);
                    _hoseSound = holder.AddComponent<AudioSource>();
                    var clip = SwingSfx.Clip("hose_stream");
                    if (clip != null)
                    {
                        _hoseSound.clip = clip;
                        _hoseSound.loop = true;
                        _hoseSound.spatialBlend = 1f;
                        _hoseSound.spread = 110f;
                        _hoseSound.dopplerLevel = 0f;
                        _hoseSound.rolloffMode = AudioRolloffMode.Logarithmic;
                        _hoseSound.minDistance = 3f;
                        _hoseSound.maxDistance = 70f;
                        _hoseSound.volume = 0f;
                        // The low-pass filter is added only when the clip loads, so _hoseLp can
                        // stay null.
                        _hoseLp = holder.AddComponent<AudioLowPassFilter>();
                        _hoseSound.Play();
                    }
                }
                // Follows the landing point every frame, so the hiss comes from where the stream
                // lands.
                _hoseSound.transform.position = hit;
            }
            /// <summary>
            /// Creates the two systems that Water feeds. The jet system holds up to 1600 particles
            /// and uses full gravity, and its drops are stretched by speed. The mist system holds
            /// up to 500 particles and uses a slight negative gravity, so mist, splash and steam
            /// lift a little as they fade.
            /// </summary>
            void MakeWater()
            {
                // The jet: stretched drops whose trail length follows their speed.
                _drops = Particles("Hose water", 1600, DropTexture(),
                    ParticleSystemRenderMode.Stretch, 1f);
                var dr = _drops.GetComponent<ParticleSystemRenderer>();
                // Trail length grows with speed through velocityScale and with size through
                // lengthScale.
                dr.velocityScale = 0.035f;
                dr.lengthScale = 1.4f;
                // The mist, the steam and the splash: billboards that grow and fade over their life.
                _mist = Particles("Hose spray and steam", 500, MistTexture(),
                    ParticleSystemRenderMode.Billboard, -0.02f);
                var sz = _mist.sizeOverLifetime;
                sz.enabled = true;
                // Each mist particle starts at 0.6 of its emitted size and grows linearly to
                // Enough times that size by the end of its life.
                sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, Enough));
                var col = _mist.colorOverLifetime;
                col.enabled = true;
                var fade = new Gradient();
                // Alpha fades in from 0 to full by 15% of life, drops to 0.45 at time Quiet, and
                // reaches 0 at the end. This curve multiplies the low alpha set at emit time.
                fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                            new GradientAlphaKey(0.45f, Quiet), new GradientAlphaKey(0f, 1f) });
                col.color = fade;
            }
            /// <summary>
            /// Builds a particle system that spawns nothing by itself. Emission and shape are off,
            /// start speed is zero, and every particle comes from an explicit Emit with its own
            /// position and velocity. World simulation space keeps emitted particles where they
            /// were spawned when the nozzle moves.
            /// </summary>
            ParticleSystem Particles(string name, int max, Texture2D tex, ParticleSystemRenderMode mode, float gravity)
            {
                var holder = new GameObject(name);
                holder.transform.SetParent(_root, false);
                var ps = holder.AddComponent<ParticleSystem>();
                // Stopped and cleared first so it is configured while not running, then started at
                // the end with Play.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.playOnAwake = false;
                main.maxParticles = max;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startSpeed = 0f;
                main.gravityModifier = gravity;
                var em = ps.emission;
                em.enabled = false;
                var sh = ps.shape;
                sh.enabled = false;
                var pr = holder.GetComponent<ParticleSystemRenderer>();
                pr.renderMode = mode;
                var mat = new Material(Shader.Find("Sprites/Default"))
                {
                    name = name,
                    mainTexture = tex
                };
                // The material goes into _ownedMats alongside the others this code creates.
                _ownedMats.Add(mat); pr.sharedMaterial = mat;
                pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
                // maxParticleSize is a fraction of the viewport. A value of 3 lets large steam
                // puffs close to the camera grow past the default cap of 0.5.
                pr.maxParticleSize = 3f;
                ps.Play();
                return ps;
            }
            /// <summary>
            /// Builds a flat quad under parent with its own semi-transparent black material
            /// carrying the wet texture, so it darkens whatever it lies on.
            /// </summary>
            Transform WetPatch(Transform parent)
            {
                var go = new GameObject("Wet ground", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(parent, false);
                go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Quad;
                // Built here, not handed around: only this script makes it, so only this script owns it.
                var mat = new Material(Shader.Find("Sprites/Default"))
                {
                    name = "Wet ground", mainTexture = WetTexture(), color = new Color(0f, 0f, 0f, 0.3f)
                };
                _ownedMats.Add(mat);
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
                return go.transform;
            }
            /// <summary>
            /// Renames the prop so Held's name-prefix matching recognises it. A null prop passes
            /// through as null.
            /// </summary>
            static Transform Carried(string what, Transform prop)
            {
                if (prop == null) return null;
                prop.name = what;
                return prop;
            }
            /// <summary>
            /// Each carried item is hidden while its hand is in a car or its rig lacks either wrist
            /// bone. Items are positioned by the prefix of their name, and the tape roll and hose
            /// bundle are handled after the loop.
            /// </summary>
            void Held()   // goods follow the boys' wrists while they are held
            {
                foreach (var h in _hands)
                {
                    if (h.carry == null) continue;
                    var rig = RigOf(h);
                    Transform l = rig != null ? rig.BoneWristL : null, r = rig != null ? rig.BoneWristR : null;
                    bool shown = !h.inCar && l != null && r != null;
                    // SetActive is called only when the state actually changes.
                    if (h.carry.gameObject.activeSelf != shown) h.carry.gameObject.SetActive(shown);
                    if (!shown) continue;
                    // Facing comes from the upper body's Flat forward. It falls back to world
                    // forward when that bone is missing or that forward is near vertical.
                    Vector3 fwd = rig.BoneUpperBody != null ? Flat(rig.BoneUpperBody.forward) : Vector3.forward;
                    fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
                    var face = Quaternion.LookRotation(fwd, Vector3.up);
                    // A name matching none of the prefixes below stays visible but is not moved.
                    string what = h.carry.name;
                    // The blanket spans between the wrists, the cone and the radio hang off the left hand,
                    // the oxygen cylinder off the right.
                    if (what.StartsWith("Blanket"))
                        h.carry.SetPositionAndRotation((l.position + r.position) * 0.5f + fwd * 0.08f, face);
                    else if (what.StartsWith("Cone"))
                        h.carry.SetPositionAndRotation(l.position + Vector3.down * 0.66f, face);
                    else if (what.StartsWith("Radio"))
                        h.carry.SetPositionAndRotation(l.position + Vector3.down * 0.04f, face);
                    else if (what.StartsWith("Oxygen"))
                        h.carry.SetPositionAndRotation(r.position + Vector3.down * 0.18f, face);
                }
                // The tape roll follows the Tape hand's right wrist, 0.05 below it. Only its
                // position is set, so it keeps whatever rotation it already has.
                if (_roll != null)
                {
                    var hd = Of(Role.Tape);
                    var rig = hd != null ? RigOf(hd) : null;
                    bool shown = rig != null && rig.BoneWristR != null;
                    if (_roll.gameObject.activeSelf != shown) _roll.gameObject.SetActive(shown);
                    if (shown) _roll.position = rig.BoneWristR.position + Vector3.down * 0.05f;
                }
                // The hose bundle rides on the layer's shoulder.
                if (_bundle != null)
                {
                    var hd = Of(Role.Layer);
                    var rig = hd != null ? RigOf(hd) : null;
                    var shoulder = rig != null ? rig.BoneUpperBody : null;
                    bool shown = shoulder != null;
                    if (_bundle.gameObject.activeSelf != shown) _bundle.gameObject.SetActive(shown);
                    // The offset (0.2, 0.32, −0.02) is in the shoulder bone's local space, and the
                    // bundle takes the shoulder's rotation, so it tilts with the body.
                    if (shown)
                        _bundle.SetPositionAndRotation(
                            shoulder.TransformPoint(new Vector3(0.2f, 0.32f, -0.02f)), shoulder.rotation);
                }
            }
            /// <summary>
            /// Rebuilds the attack-line tube from scratch on each call. Route points up to the laid
            /// distance are joined by one of three endings: a run up to the bundle, a run through
            /// the backup's hands to the nozzle, or the rest of the route. The point list is then
            /// smoothed and measured before it is handed to BuildTube.
            /// </summary>
            void HoseMesh()
            {
                // A route of zero or negative length draws nothing and leaves any existing line as
                // it was.
                if (_routeLen <= 0f) return;
                // A line whose pumper is gone is gone too.
                if (_engine == null || _engine.leaving || EngineAway) { _laid = 0; _lineLaid = false; }
                // The line shows once more than 0.05 of it has been laid, or once it is fully
                // laid.
                bool shown = _laid > 0.05f || _lineLaid;
                if (_hoseT != null && _hoseT.gameObject.activeSelf != shown) _hoseT.gameObject.SetActive(shown);
                if (!shown) return;
                if (_hoseMesh == null)
                {
                    var go = new GameObject("Attack line", typeof(MeshFilter), typeof(MeshRenderer));
                    go.transform.SetParent(_root, false);
                    // Places the object at the world origin with no rotation so that route points
                    // and bone positions can be written into the mesh unchanged.
                    go.transform.position = Vector3.zero;
                    go.transform.rotation = Quaternion.identity; _hoseT = go.transform;
                    _hoseMesh = new Mesh { name = "Attack line" };
                    // MarkDynamic suits a mesh that is rewritten on every call.
                    _hoseMesh.MarkDynamic();
                    _made.Add(_hoseMesh);
                    go.GetComponent<MeshFilter>().sharedMesh = _hoseMesh;
                    var mr = go.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = Mat("Hose red", 0x9B1B1B, 0.3f, 0f);
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                }
                _hosePts.Clear();
                // Sets how far along the route the drawn line reaches. A fully laid line stops 0.7
                // short of the end, so a route of length 20 gives 19.3.
                float u = _lineLaid ? _routeLen - 0.7f : _laid;
                var layer = Of(Role.Layer);
                var backup = Of(Role.Backup);
                // The layer's hands count only from step 5 onward, while the layer is not homeward
                // and has arrived within 0.8.
                Vector3? layerHands = layer != null && layer.step >= 5 && !layer.homeward && Arrived(layer, 0.8f)
                    ? HandsOf(layer) : (Vector3?)null;
                for (int i = 0; i < _route.Count; i++)
                {
                    // The break assumes _routeAt rises along the route, so the first value past u
                    // ends the laid part.
                    if (_routeAt[i] > u) break;
                    Vector3 q = _route[i];
                    // Near the layer's hands the line rises up onto them.
                    if (layerHands is Vector3 hands)
                    {
                        float near = Flat(q - hands).magnitude;
                        if (near < 0.9f)
                            q.y = Mathf.Lerp(q.y, hands.y, Smooth(1f - near / 0.9f) * 0.95f);
                    }
                    _hosePts.Add(q);
                }
                // The bundle is active only while Held finds the layer's shoulder. With no bundle,
                // an unfinished line simply ends at the last laid route point.
                if (!_lineLaid)
                {
                    // While it is being laid, the line runs up to the bundle.
                    if (_bundle != null && _bundle.gameObject.activeSelf && _hosePts.Count > 0)
                    {
                        // A midpoint lifted 0.25 between the last laid point and the bundle makes
                        // the line arch up to the shoulder instead of cutting straight to it.
                        _hosePts.Add(Vector3.Lerp(_hosePts[_hosePts.Count - 1], _bundle.position, 0.5f)
                                     + Vector3.up * 0.25f);
                        _hosePts.Add(_bundle.position);
                    }
                }
                else if (_nozzle != null && _nozzle.gameObject.activeSelf)
                {
                    // A laid line runs through the backup's hands, when he holds it, to the nozzle.
                    Vector3? low = backup != null && backup.step >= 4 && !backup.homeward && Arrived(backup, 0.8f)
                        ? HandsOf(backup) : (Vector3?)null;
                    // The backup's hands are used only from step 4 onward, while he is not
                    // homeward and has arrived within 0.8. The last two points sit 0.36 and 0.16
                    // behind the nozzle along its back axis, so the tube meets the rear of the
                    // prop.
                    if (low is Vector3 h) _hosePts.Add(h + Vector3.down * 0.04f);
                    _hosePts.Add(_nozzle.position - _nozzle.forward * 0.36f + Vector3.down * 0.05f);
                    _hosePts.Add(_nozzle.position - _nozzle.forward * 0.16f);
                }
                else
                {
                    // When the line is laid but no nozzle is showing, the remaining route points
                    // beyond u are appended. The whole route is then drawn in order.
                    for (int i = 0; i < _route.Count; i++)
                        if (_routeAt[i] > u) _hosePts.Add(_route[i]);
                }
                // With fewer than two points no tube is built, and the mesh keeps its previous
                // shape.
                if (_hosePts.Count < 2) return;
                // Longer legs are smoothed into a curve.
                var spine = new List<Vector3>(_hosePts.Count * 3);
                // Catmull-Rom segments repeat the end points at both ends of the list. Legs longer
                // than 0.35 are sampled at t = 0, 1/3 and 2/3, and shorter legs only at t = 0. For
                // example, five points with all legs long give 4 × 3 + 1 = 13 spine points.
                for (int i = 0; i < _hosePts.Count - 1; i++)
                {
                    Vector3 p0 = _hosePts[Mathf.Max(0, i - 1)], p1 = _hosePts[i];
                    Vector3 p2 = _hosePts[i + 1], p3 = _hosePts[Mathf.Min(_hosePts.Count - 1, i + 2)];
                    int n = Vector3.Distance(p1, p2) > 0.35f ? 3 : 1;
                    for (int k = 0; k < n; k++) spine.Add(CatmullRom3(p0, p1, p2, p3, k / (float)n));
                }
                spine.Add(_hosePts[_hosePts.Count - 1]);
                // _hoseAt holds the running arc length along the spine, starting at 0.
                _hoseAt.Clear();
                float len = 0f;
                for (int i = 0; i < spine.Count; i++)
                {
                    if (i > 0) len += Vector3.Distance(spine[i - 1], spine[i]);
                    _hoseAt.Add(len);
                }
                // The charge front is passed only once the line is charged; otherwise −1 is
                // passed.
                BuildTube(_hoseMesh, spine, _hoseAt, _charged ? _chargeFront : -1f);
            }
            /// <summary>
            /// Builds the bundle from four "Hose flake" parts made with B. The offset argument (i −
            /// 1.5) × HoseLevel gives −1.5, −0.5, 0.5 and 1.5 times HoseLevel, which is symmetric
            /// around zero.
            /// </summary>
            Transform HoseBundle()
            {
                // The stack of hose the line is laid out from: four red flakes.
                var bundle = new GameObject("Hose bundle").transform;
                bundle.SetParent(_root, false);
                // Uses the same Mat arguments as the attack line's material.
                var red = Mat("Hose red", 0x9B1B1B, 0.3f, 0f);
                for (int i = 0; i < 4; i++)
                    B(bundle, "Hose flake", red, 0.9f, 0.45f, 3.2f,
                        (i - 1.5f) * HoseLevel, -i * SirenPeak, 0f, 0f, 0f, 0f);
                return bundle;
            }
            /// <summary>
            /// Assembles the nozzle prop under parent from C and B parts in two materials. Water
            /// aims it by its forward axis, and HoseMesh attaches the line behind it.
            /// </summary>
            Transform NozzleProp(Transform parent)
            {
                var nozzle = new GameObject("Nozzle").transform;
                nozzle.SetParent(parent, false);
                var chrome = Mat("Engine chrome", 0xD4D9DE, 0.88f, 0.92f);
                var black = Mat("Engine black", 0x121315, 0.35f, 0.2f);
                C(nozzle, "Nozzle body", chrome, 0.24f, 1.6f, 0f, 0f, 0f, 2);
                C(nozzle, "Nozzle tip", black, 0.3f, 0.5f, 0f, 0f, 1f, 2);
                C(nozzle, "Coupling", chrome, 0.3f, 0.4f, 0f, 0f, -0.95f, 2);
                B(nozzle, "Pistol grip", black, 0.26f, 0.9f, 0.36f, 0f, -0.5f, -0.35f, -15f, 0f, 0f);
                // The bail the boy's hand fits under.
                B(nozzle, "Bail", black, HoseLevel, HoseLevel, 0.9f, 0.3f, 0.32f, 0.2f, 0f, 0f, 0f);
                // This second bail matches the first except that its 0.3 argument is negated to
                // −0.3.
                B(nozzle, "Bail", black, HoseLevel, HoseLevel, 0.9f, -0.3f, 0.32f, 0.2f, 0f, 0f, 0f);
                return nozzle;
            }
            // Combines every renderer under `under` into one mesh per material, disables the originals into
            // `keep` (or destroys them when `keep` is null), and adds the baked objects to `stand`. Meshes
            // that are not readable are left as they are.
            int Bake(Transform under, System.Func<Transform, bool> held,
                List<MeshRenderer> keep = null, List<GameObject> stand = null)
            {
                // Without a root nothing is baked, and the method returns 0.
                if (under == null) return 0;
                // Combine instances are grouped by material. shadowed records whether any renderer
                // contributing to a material casts shadows.
                var groups = new Dictionary<Material, List<CombineInstance>>(16);
                var shadowed = new Dictionary<Material, bool>(16);
                var used = new List<MeshRenderer>(128);
                // Each mesh is mapped into under's local space. The baked objects are parented to
                // under with an identity local transform, so they land exactly where the originals
                // were.
                Matrix4x4 to = under.worldToLocalMatrix;
                // Passing false skips inactive objects, and the search includes under itself.
                foreach (var mr in under.GetComponentsInChildren<MeshRenderer>(false))
                {
                    if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                    // Renderers for which InHeld, given held, returns true are left out and stay
                    // untouched.
                    if (held != null && InHeld(mr.transform, under, held)) continue;
                    if (SwingCarShadow.Is(mr)) continue;
                    var mf = mr.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                    var mesh = mf.sharedMesh;
                    var mats = mr.sharedMaterials;
                    bool any = false;
                    // Submeshes pair with materials by index. Extra submeshes or extra materials
                    // are ignored, and null materials are skipped. A renderer counts as used only
                    // if at least one of its submeshes was added.
                    for (int s = 0; s < mesh.subMeshCount && s < mats.Length; s++)
                    {
                        var mat = mats[s];
                        if (mat == null) continue;
                        if (!groups.TryGetValue(mat, out var insts)) { groups[mat] = insts = new List<CombineInstance>(); shadowed[mat] = false; }
                        insts.Add(new CombineInstance
                        {
                            mesh = mesh,
                            subMeshIndex = s,
                            transform = to * mr.localToWorldMatrix
                        });
                        // Any casting mode other than Off turns shadows on for the whole baked
                        // mesh of that material.
                        if (mr.shadowCastingMode != ShadowCastingMode.Off) shadowed[mat] = true;
                        any = true;
                    }
                    if (any) used.Add(mr);
                }
                int made = 0;
                foreach (var kv in groups)
                {
                    int verts = 0;
                    foreach (var ci in kv.Value) verts += ci.mesh.vertexCount;
                    var mesh = new Mesh { name = "Baked " + kv.Key.name };
                    // Past 60000 vertices, 32-bit indices are used, because 16-bit indices cannot
                    // address more than 65535 vertices.
                    if (verts > 60000) mesh.indexFormat = IndexFormat.UInt32;
                    // Merging submeshes with matrices applied and no lightmap data produces one
                    // single-submesh mesh per material.
                    mesh.CombineMeshes(kv.Value.ToArray(), true, true, false);
                    mesh.RecalculateBounds();
                    _made.Add(mesh);
                    var go = new GameObject("Baked " + kv.Key.name, typeof(MeshFilter), typeof(MeshRenderer));
                    go.transform.SetParent(under, false);
                    // The baked object takes under's layer so it stays in the same cameras and
                    // culling groups as the originals.
                    go.layer = under.gameObject.layer;
                    go.GetComponent<MeshFilter>().sharedMesh = mesh;
                    var mr = go.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = kv.Key;
                    mr.shadowCastingMode = shadowed[kv.Key] ? ShadowCastingMode.On : ShadowCastingMode.Off;
                    stand?.Add(go);
                    made++;
                }
                // Originals are disabled or removed only after every baked object exists.
                // Object.Destroy takes effect at the end of the frame.
                foreach (var mr in used)
                {
                    if (keep != null) { mr.enabled = false; keep.Add(mr); }
                    else
                    {
                        var mf = mr.GetComponent<MeshFilter>();
                        Object.Destroy(mr);
                        if (mf != null) Object.Destroy(mf);
                    }
                }
                // The return value is the number of baked objects, one for each distinct material
                // found.
                return made;
            }
        }
    }
}
