/*
 * Takes over the player's body, the main camera and global render settings for character editing,
 * saving each value in Enter and writing it back in Exit. Enter picks one of two setups. A
 * grounded, unseated player stays where they stand, or is snapped to a nearby closet, and gets two
 * point lamps and a camera that stops short of walls. Anyone else is teleported to a far-off stage
 * with its own floor, lights, fog, ambient colours and a culling mask limited to one layer. While
 * entered, FixedUpdate pins the body to the origin and the held yaw, LateUpdate rebuilds the orbit
 * camera every frame, and Update runs a settle timer after which paint mode freezes the rig.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// Character-editing stage. A grounded, unseated player stays in the room
    /// and is lit by two lamps (or is moved to the closet when one is near);
    /// anyone else is taken to a bare stage far from the world.
    ///
    /// SetView points the camera at an angle from straight on, Raise lifts it,
    /// Orbit turns it, and FrameHead eases in to head and shoulders.
    /// </summary>
    [DefaultExecutionOrder(0)]
    public sealed class SwingCharacterStudio : MonoBehaviour
    {
        /// <summary>
        /// Divisor applied to the hot light's offset in BuildWorld before it is placed relative to
        /// the stage floor centre.
        /// </summary>
        private const float U = 6.76f;

        /// <summary>
        /// Enter looks these up from the first SwingPlayerMotor in the scene and from Camera.main,
        /// and returns false without entering if the motor, body, rig or camera is missing.
        /// </summary>
        private SwingPlayerMotor _motor;
        private SwingProceduralRig _rig;
        private SwingInput _input;
        private Rigidbody _body;
        private Camera _camera;
        /// <summary>
        /// Root of every object Enter builds, either the stage or the lamps; destroying it in Exit
        /// also removes every light AddLight parented under it.
        /// </summary>
        private GameObject _world;
        /// <summary>
        /// Captured by Enter before anything is changed and written back by Exit; they only hold
        /// meaningful values while _entered is true.
        /// </summary>
        private Vector3 _savedPosition;
        private Vector3 _savedVelocity;
        private Vector3 _savedAngularVelocity;
        private Quaternion _savedRotation;
        private RigidbodyConstraints _savedConstraints;
        private CameraClearFlags _savedClearFlags;
        private Color _savedCameraColor;
        private Color _savedAmbient;
        private RenderingPath _savedRenderingPath;
        private bool _savedAllowMsaa;
        private int _savedAntiAliasing;
        private SwingDeferredFog _deferredFog;
        private bool _savedDeferredFogEnabled;
        private bool _savedFog;
        private bool _savedRigEnabled;
        private SwingPostFX _postFx;
        private bool _savedBloom;
        private float _savedExposure;
        private float _savedFogStart;
        private float _savedFogEnd;
        private AmbientMode _savedAmbientMode;
        private Color _savedAmbientSky;
        private Color _savedAmbientEquator;
        private Color _savedAmbientGround;
        private Color _savedFogColor;
        private float _savedFogDensity;
        private FogMode _savedFogMode;
        /// <summary>
        /// Gates all per-frame work and makes Enter and Exit repeatable: a second Enter returns
        /// true at once, and a second Exit does nothing.
        /// </summary>
        private bool _entered;
        private bool _paintMode;
        /// <summary>
        /// Seconds of unscaled time left before paint mode may freeze the rig. Enter sets 0.8, or
        /// 1.6 after a closet move, and Update counts it down only while paint mode is on.
        /// </summary>
        private float _settle;
        /// <summary>
        /// True when Enter kept the player in place. It selects lamps over the stage, turns on the
        /// wall sphere cast in ApplyCamera, uses the player's floor height for the focus, and stops
        /// the periodic culling refresh.
        /// </summary>
        private bool _inRoom;
        private bool _fpWas;
        /// <summary>
        /// The culling mask is saved once, on the first ApplyStudioCulling call, so later calls
        /// cannot overwrite it with the studio mask; Exit clears the flag so the next entry saves
        /// again.
        /// </summary>
        private int _savedCullingMask;
        private bool _hasSavedCullingMask;
        /// <summary>
        /// Counts down in LateUpdate; on the stage, ApplyStudioCulling runs again every 0.25 s.
        /// </summary>
        private float _cullRefresh;
        private SwingCameraRig _camRig;
        private bool _savedRigEnabled2;
        private float _savedFov;
        private float _savedNear = 0.1f;
        /// <summary>
        /// Horizontal point the body is pinned to and the camera orbits around. It is the player's
        /// own position in the room, or StudioOrigin on the stage.
        /// </summary>
        private Vector3 _origin = StudioOrigin;
        /// <summary>
        /// Pairs of each re-layered transform and its former layer, filled by Adopt and undone by
        /// RestoreLayers; 96 is only the starting capacity.
        /// </summary>
        private readonly List<KeyValuePair<Transform, int>> _layerRestore = new List<KeyValuePair<Transform, int>>(96);
        /// <summary>
        /// Orbit state in degrees and metres. SetView resets it, Orbit and Raise change it, and
        /// ApplyCamera reads it.
        /// </summary>
        private float _orbitYaw;
        private float _orbitPitch = StraightOnPitch;
        private float _orbitLift;
        private float _holdYaw;
        private float _openYaw;
        /// <summary>
        /// One-shot closet request stored by AtCloset and consumed by the next Enter; it is static
        /// so it can be set before any studio instance exists.
        /// </summary>
        private static bool _askedCloset;
        private static Vector3 _askedSpot;
        private static Vector3 _askedRoomward;

        /// <summary>
        /// Adopt moves the stage and character onto this layer, and the stage camera's mask is just
        /// this bit, 1 &lt;&lt; 6 = 64.
        /// </summary>
        private const int StudioLayer = 6;
        /// <summary>
        /// Default downward tilt in degrees, restored by SetView and used by OpenSide's probes.
        /// </summary>
        public const float StraightOnPitch = 5.7296f;
        public const float StudioFov = 78f;
        /// <summary>
        /// The boom is BoomBase times the editor's distance scale, shrunk toward HeadBoomScale as
        /// head framing blends in, and never under MinBoom. With a scale s, that is 4s for the full
        /// body and 1.68s for the head.
        /// </summary>
        public const float BoomBase = 4f;
        public const float MinBoom = 0.42f;
        /// <summary>
        /// Height of the body focus above the floor when head framing is off.
        /// </summary>
        public const float FocusHeight = 1.02f;
        public const float HeadBoomScale = 0.42f;
        /// <summary>
        /// _headFrame moves 3.4 units per second, so a full switch between body and head framing
        /// takes about 0.29 s.
        /// </summary>
        private const float HeadFrameSpeed = 3.4f;
        /// <summary>
        /// Far from the playable world, so the stage and its lights stay apart from it.
        /// </summary>
        private static readonly Vector3 StudioOrigin = new Vector3(20000f, 0.7f, 20000f);

        /// <summary>
        /// _headFrame is the 0 to 1 blend toward head framing; _viewerShift is the smoothed
        /// horizontal projection offset.
        /// </summary>
        private float _headFrame;
        private float _viewerShift;

        /// <summary>
        /// Returns true when the studio is active, including when it already was. It returns false,
        /// having changed nothing in the scene, when a needed component is missing.
        /// </summary>
        public bool Enter()
        {
            // A closet request counts for this call only.
            bool asked = _askedCloset;
            _askedCloset = false;

            // The closet request has already been cleared above, so a request made while already
            // inside is dropped.
            if (_entered) return true;
            _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            _input = _motor ? _motor.GetComponent<SwingInput>() : null;
            _body = _motor ? _motor.GetComponent<Rigidbody>() : null;
            _rig = _motor ? _motor.GetComponentInChildren<SwingProceduralRig>(true) : null;
            _camera = Camera.main;
            if (!_motor || !_body || !_rig || !_camera) return false;

            // Everything is saved before any change so that Exit can restore it; the
            // post-processing bloom and exposure are saved and overridden together just below.
            _savedPosition = _body.position;
            _savedRotation = _body.rotation;
            _savedVelocity = _body.linearVelocity;
            _savedAngularVelocity = _body.angularVelocity;
            _savedConstraints = _body.constraints;
            _savedRigEnabled = _rig.enabled;
            _savedClearFlags = _camera.clearFlags;
            _savedCameraColor = _camera.backgroundColor;
            _savedRenderingPath = _camera.renderingPath;
            _savedAllowMsaa = _camera.allowMSAA;
            _savedAntiAliasing = QualitySettings.antiAliasing;
            _deferredFog = _camera.GetComponent<SwingDeferredFog>();
            _savedDeferredFogEnabled = _deferredFog && _deferredFog.enabled;
            _savedFog = RenderSettings.fog;
            _savedFogColor = RenderSettings.fogColor;
            _savedFogDensity = RenderSettings.fogDensity;
            _savedFogMode = RenderSettings.fogMode;
            _savedAmbient = RenderSettings.ambientLight;
            _savedAmbientMode = RenderSettings.ambientMode;
            _savedAmbientSky = RenderSettings.ambientSkyColor;
            _savedAmbientEquator = RenderSettings.ambientEquatorColor;
            _savedAmbientGround = RenderSettings.ambientGroundColor;
            _savedFogStart = RenderSettings.fogStartDistance;
            _savedFogEnd = RenderSettings.fogEndDistance;
            _postFx = Object.FindAnyObjectByType<SwingPostFX>();
            if (_postFx)
            {
                _savedBloom = _postFx.bloomOn;
                _postFx.bloomOn = false;
                _savedExposure = _postFx.toneMappingExposure;
                // Stage exposure; the room path puts the saved value back further down.
                _postFx.toneMappingExposure = 1.15f;
            }

            // This single test decides room versus stage for the whole session.
            _inRoom = _motor.Grounded && !_motor.Seated;
            _origin = _inRoom ? _body.position : StudioOrigin;
            bool closet = false;
            // Near the wardrobe the player is moved onto it, facing into the room.
            if (_inRoom && ClosetHere(asked, out Vector3 at, out Vector3 roomward))
            {
                closet = true;
                // Only x and z come from the closet spot; the body keeps its own height.
                _origin = new Vector3(at.x, _body.position.y, at.z);
                _body.position = _origin;
                _motor.transform.position = _origin;
                // Atan2(x, z) turns the flattened roomward vector into a yaw in degrees; for
                // example, roomward (1, 0, 0) gives 90.
                _motor.FaceYaw(Mathf.Atan2(roomward.x, roomward.z) * Mathf.Rad2Deg);
            }
            // _holdYaw is what FixedUpdate pins the body to; _openYaw is what
            // Exit hands back.
            _holdYaw = _openYaw = _motor.FacingYaw;
            // On the stage path, BuildWorld runs before the teleport and reads FacingYaw to orient
            // the stage lights.
            if (_inRoom) BuildLamps(); else { BuildWorld(); _body.position = StudioOrigin; _body.rotation = Quaternion.Euler(0f, 180f, 0f); }
            // Velocities are cleared so the body carries no motion into the studio.
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;

            // The studio takes over the camera. The rig is forced out of first person and
            // disabled, and _fpWas lets Exit switch first person back on.
            _camRig = _camera.GetComponent<SwingCameraRig>();
            _fpWas = _camRig != null && _camRig.FirstPerson;
            if (_camRig)
            {
                _camRig.LeaveFirstPersonNow();
                _savedRigEnabled2 = _camRig.enabled;
                _camRig.enabled = false;
            }
            _savedFov = _camera.fieldOfView;
            _savedNear = _camera.nearClipPlane;
            // A near plane of 0.03 lets close framings at short boom lengths show the model
            // without cutting into it.
            _camera.nearClipPlane = 0.03f;
            _camera.fieldOfView = StudioFov;

            if (_inRoom)
            {
                // The room keeps the game's exposure.
                if (_postFx) _postFx.toneMappingExposure = _savedExposure;
                // A closet placement looks straight on; otherwise OpenSide picks the angle with
                // the most room behind the camera.
                SetView(closet ? 0f : OpenSide());
                ApplyCamera();
                // The longer settle after a closet move gives the relocated body more time before
                // paint mode freezes it.
                _settle = closet ? 1.6f : 0.8f;
                _entered = true;
                return true;
            }

            // The stage renders forward with MSAA at no less than 4x; a saved level of 2 becomes
            // 4, and 8 stays 8.
            _camera.renderingPath = RenderingPath.Forward;
            _camera.allowMSAA = true;
            QualitySettings.antiAliasing = Mathf.Max(4, _savedAntiAliasing);
            // The stage uses plain linear fog instead of the deferred pass.
            if (_deferredFog) _deferredFog.enabled = false;

            SetView(0f);
            ApplyCamera();

            // Background and fog share one colour, so the floor fades into the backdrop between
            // about 5.9 and 22.2 units from the camera.
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color32(9, 12, 18, 255);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = new Color32(9, 12, 18, 255);
            RenderSettings.fogStartDistance = 5.9171596f;
            RenderSettings.fogEndDistance = 22.189348f;
            // Both stage colours are converted to linear and scaled by the same factor, and the
            // equator colour sits halfway between them.
            Color stageSky = ((Color)new Color32(201, 232, 255, 255)).linear * 0.63661975f;
            Color stageGround = ((Color)new Color32(25, 21, 27, 255)).linear * 0.63661975f;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = stageSky;
            RenderSettings.ambientEquatorColor = Color.Lerp(stageSky, stageGround, 0.5f);
            RenderSettings.ambientGroundColor = stageGround;
            RenderSettings.ambientLight = stageSky;
            // Applied at once; LateUpdate repeats it every 0.25 s to pick up objects added later
            // under the rig or stage.
            ApplyStudioCulling();
            _settle = 0.8f;
            _entered = true;
            return true;
        }

        /// <summary>Frame the head and shoulders.</summary>
        public bool FrameHead { get; set; }

        // Azimuth 0 looks at the body's front.
        public void SetView(float degreesFromFront)
        {
            _orbitYaw = (_motor ? _motor.FacingYaw : 0f) + 180f + degreesFromFront;
            _orbitPitch = StraightOnPitch;
            _orbitLift = 0f;
            ApplyCamera();
        }

        /// <summary>
        /// The lift accumulates and is clamped to -0.9 to 1.4 m; for example, 1.2 + 0.5 gives 1.4.
        /// The camera picks it up on the next LateUpdate.
        /// </summary>
        public void Raise(float metres) { _orbitLift = Mathf.Clamp(_orbitLift + metres, -0.9f, 1.4f); }

        /// <summary>
        /// Yaw is unbounded and pitch is clamped to -55 to 70 degrees; the change shows on the next
        /// ApplyCamera.
        /// </summary>
        public void Orbit(float deltaYaw, float deltaPitch)
        {
            _orbitYaw += deltaYaw;
            _orbitPitch = Mathf.Clamp(_orbitPitch + deltaPitch, -55f, 70f);
        }

        // Turns the character; FixedUpdate keeps it at this yaw.
        public void Turn(float degrees)
        {
            // The yaw accumulates without wrapping. While seated, only _holdYaw changes, and
            // neither this call nor FixedUpdate turns the motor.
            _holdYaw += degrees;
            if (_motor && !_motor.Seated) _motor.FaceYaw(_holdYaw);
        }

        // The clothing preview reads the rig the stage placed for dressing.
        public SwingProceduralRig Rig { get { return _rig; } }

        // The camera the preview sizes its overlay against.
        public Camera GameplayCamera { get { return _camera; } }

        // Asks the next Enter to place the player at this closet.
        public static void AtCloset(Vector3 spot, Vector3 roomward)
        {
            // The next Enter reads and clears the request, even when it returns early because the
            // studio is already active.
            _askedCloset = true;
            _askedSpot = spot;
            _askedRoomward = roomward;
        }
        /// <summary>
        /// Clears any request left over when Unity initializes subsystems at the start of play.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _askedCloset = false; }

        // The closet that was asked for, otherwise the apartment's own spot.
        bool ClosetHere(bool asked, out Vector3 spot, out Vector3 roomward)
        {
            spot = asked ? _askedSpot : SwingApartment.ClosetSpotWorld;
            roomward = asked ? _askedRoomward : SwingApartment.ClosetRoomwardWorld;
            // Roomward is flattened so only its horizontal direction counts. Without a request,
            // the apartment must report a closet spot.
            roomward.y = 0f;
            if (!asked && !SwingApartment.HasClosetSpot) return false;
            Vector3 d = spot - _body.position;
            d.y = 0f;
            // Requires the spot to be within 2.2 m horizontally and 1.5 m vertically, with a
            // usable roomward direction. A level spot 2 m away qualifies; one 2.5 m away does not.
            return d.magnitude < 2.2f
                && Mathf.Abs(spot.y - _body.position.y) < 1.5f
                && roomward.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Unscaled time keeps head framing and the culling refresh moving even when Time.timeScale
        /// is zero.
        /// </summary>
        void LateUpdate()
        {
            if (!_entered) return;
            _headFrame = Mathf.MoveTowards(_headFrame, FrameHead ? 1f : 0f, Time.unscaledDeltaTime * HeadFrameSpeed);
            ApplyCamera();
            // The timer runs in both modes, but the culling refresh only happens on the stage.
            _cullRefresh -= Time.unscaledDeltaTime;
            if (_cullRefresh <= 0f && !_inRoom)
            {
                _cullRefresh = 0.25f;
                ApplyStudioCulling();
            }
        }

        // On the stage the camera sees only the character and the stage.
        void ApplyStudioCulling()
        {
            if (!_camera) return;
            // Adopting again on every refresh catches newly added children. Objects already on the
            // studio layer are skipped, so repeat calls add no duplicate entries.
            Adopt(_rig ? _rig.transform : null);
            Adopt(_world ? _world.transform : null);
            if (!_hasSavedCullingMask)
            {
                _savedCullingMask = _camera.cullingMask;
                _hasSavedCullingMask = true;
            }
            int mask = 1 << StudioLayer;
            if (_camera.cullingMask != mask) _camera.cullingMask = mask;
        }

        /// <summary>
        /// GetComponentsInChildren with true includes the root itself and inactive children, so
        /// every object under the root is recorded once before its layer changes.
        /// </summary>
        void Adopt(Transform root)
        {
            if (!root) return;
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child && child.gameObject.layer != StudioLayer)
                {
                    _layerRestore.Add(new KeyValuePair<Transform, int>(child, child.gameObject.layer));
                    child.gameObject.layer = StudioLayer;
                }
            }
        }

        void RestoreLayers()
        {
            // Walks back to front, skipping transforms destroyed since they were recorded, then
            // empties the list so the next entry starts fresh.
            for (int i = _layerRestore.Count - 1; i >= 0; i--)
            {
                Transform t = _layerRestore[i].Key;
                if (t) t.gameObject.layer = _layerRestore[i].Value;
            }
            _layerRestore.Clear();
        }

        void ApplyCamera()
        {
            if (!_camera) return;
            // The head bone's height, or 1.64 without one, is the head-framing target. The focus
            // height blends from floor + FocusHeight toward it by _headFrame, then the lift is
            // added. In the room with the origin at y 3, no framing and no lift, the focus is at y
            // 4.02.
            float headY = _rig && _rig.BoneHead ? _rig.BoneHead.position.y : 1.64f;
            float scale = SwingCharacterEditor.CameraDistanceScale * Mathf.Lerp(1f, HeadBoomScale, _headFrame);
            float floorY = _inRoom ? _origin.y : 0f;
            Vector3 focus = new Vector3(_origin.x, Mathf.Lerp(floorY + FocusHeight, headY, _headFrame) + _orbitLift, _origin.z);
            Quaternion view = Quaternion.Euler(_orbitPitch, _orbitYaw, 0f);
            float distance = Mathf.Max(MinBoom, BoomBase * scale);
            // In the room the camera stops short of the walls.
            if (_inRoom && _motor != null
                && Physics.SphereCast(focus, 0.22f, -(view * Vector3.forward), out RaycastHit hit, distance, _motor.environmentMask, QueryTriggerInteraction.Ignore))
            {
                distance = Mathf.Max(0.7f, hit.distance - 0.1f);
            }
            _camera.transform.SetPositionAndRotation(focus - view * Vector3.forward * distance, view);
            // The projection is reset first so the current field of view and aspect are rebuilt
            // before the shift is written. m02 then offsets the image sideways without moving the
            // camera.
            _camera.ResetProjectionMatrix();
            Matrix4x4 projection = _camera.projectionMatrix;
            // Exponential smoothing at rate 12. At 60 fps each frame covers about 18% of the
            // remaining gap to the editor's target shift.
            _viewerShift = Mathf.Lerp(_viewerShift, SwingCharacterEditor.ViewerShift, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 12f));
            projection.m02 = -_viewerShift;
            _camera.projectionMatrix = projection;
        }

        /// <summary>
        /// Before Enter this only stores the flag. Turning paint mode off gives the rig back its
        /// saved enabled state. Turning it on freezes at once only if the settle time has run out;
        /// otherwise Update freezes when it does.
        /// </summary>
        public void SetPaintMode(bool paintMode)
        {
            _paintMode = paintMode;
            if (!_entered || !_rig) return;
            if (!paintMode)
            {
                _rig.enabled = _savedRigEnabled;
                return;
            }
            if (_settle <= 0f) FreezePose();
        }

        void FixedUpdate()
        {
            if (!_entered || !_body) return;
            Vector3 p = _body.position;
            // Only x and z are pinned; y stays free so gravity can land the body.
            _body.position = new Vector3(_origin.x, p.y, _origin.z);
            if (_motor && !_motor.Seated) _motor.FaceYaw(_holdYaw);
            if (_paintMode)
            {
                Vector3 v = _body.linearVelocity;
                // During settling only the vertical speed survives, so the body can finish
                // dropping; after that every velocity is zeroed each physics step.
                _body.linearVelocity = _settle > 0f ? new Vector3(0f, v.y, 0f) : Vector3.zero;
            }
        }

        void Update()
        {
            // Settle time only passes while paint mode is on, so a studio that never paints keeps
            // its full settle time.
            if (!_entered || !_paintMode || _settle <= 0f) return;
            _settle -= Time.unscaledDeltaTime;
            if (_settle <= 0f) FreezePose();
        }

        void FreezePose()
        {
            if (_body) _body.linearVelocity = Vector3.zero;
            // Disabling the procedural rig stops its updates, so the pose holds still for
            // painting.
            if (_rig) _rig.enabled = false;
        }

        void BuildWorld()
        {
            _world = new GameObject("PlayableCharacterStudio");
            _world.hideFlags = HideFlags.DontSave;

            // The floor is a flattened cylinder centred under StudioOrigin at y 0; its own
            // collider is removed and a BoxCollider is added, which sizes itself to the mesh
            // bounds.
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            floor.name = "Studio floor";
            floor.transform.SetParent(_world.transform, false);
            float size = 35.502956f;
            floor.transform.position = new Vector3(StudioOrigin.x, 0f, StudioOrigin.z);
            floor.transform.localScale = new Vector3(size, 0.06f, size);
            Collider shaped = floor.GetComponent<Collider>();
            if (shaped) Object.Destroy(shaped);
            floor.AddComponent<BoxCollider>();
            // The grid texture repeats 120 times across the floor. The material and texture are
            // marked DontSave and are not destroyed with _world.
            Material grid = new Material(Shader.Find("Standard"))
            {
                name = "Character studio grid",
                color = new Color32(17, 23, 32, 255),
                mainTexture = GridTexture(),
                mainTextureScale = new Vector2(120f, 120f),
                hideFlags = HideFlags.DontSave
            };
            grid.SetFloat("_Glossiness", 0.18f);
            floor.GetComponent<Renderer>().sharedMaterial = grid;

            // Each light direction is rotated by the player's facing. LookRotation of the negated
            // vector makes the light shine from that side toward the stage.
            Quaternion facing = Quaternion.Euler(0f, _motor ? _motor.FacingYaw : 0f, 0f);
            Vector3 keyDir = facing * new Vector3(9f, 17f, 11f);
            Light key = AddLight("Studio key", LightType.Directional, Quaternion.LookRotation(-keyDir.normalized), Color.white, 1.0185916f);
            key.shadows = LightShadows.Soft;
            key.shadowStrength = 0.85f;

            Vector3 rimDir = facing * new Vector3(-11f, 9f, -10f);
            AddLight("Studio rim", LightType.Directional, Quaternion.LookRotation(-rimDir.normalized), new Color32(64, 201, 255, 255), 0.70028174f);

            Vector3 hotOffset = facing * new Vector3(7f, 5f, -4f);
            float hotDistance = hotOffset.magnitude;
            float threeAtten = SwingLightRig.ThreeAttenuation(hotDistance, 30f, 2f);
            float unityAtten = SwingLightRig.UnityAttenuation(hotDistance, 30f);
            // The base value is scaled by the ratio of the two attenuation results at the same
            // distance and range; the 1e-06 floor keeps a zero Unity result from dividing by zero.
            float hotIntensity = 32f * threeAtten * 0.31830987f / Mathf.Max(1e-06f, unityAtten);
            Light hot = AddLight("Studio hot", LightType.Point, Quaternion.identity, new Color32(255, 36, 69, 255), hotIntensity);
            // The hot light's offset is divided by U before it is placed relative to the floor
            // centre.
            hot.transform.position = new Vector3(StudioOrigin.x, 0f, StudioOrigin.z) + hotOffset / U;
            hot.range = 4.4378695f;

            Debug.Log(string.Format("[SWING] character studio · key {0:0.000}", 1.0185916f)
                + string.Format("  rim {0:0.000}", 0.70028174f)
                + string.Format("  hot {0:0.000} @ {1:0.00} m", hotIntensity, hot.range)
                + string.Format("  key dir {0}", keyDir.normalized));
        }

        // The angle from the front with the most free room behind the camera,
        // with a bias toward straight on.
        float OpenSide()
        {
            float best = 0f;
            float bestScore = -1f;
            float reach = BoomBase * SwingCharacterEditor.CameraDistanceScale;
            Vector3 focus = _origin + Vector3.up * FocusHeight;
            // Twelve probes from -180 to 150 degrees in 30-degree steps. Each scores its free
            // fraction plus 0.35 cos(step). Straight on with half the reach free scores 0.85,
            // while 90 degrees fully free scores 1.0 and wins. Ties keep the earlier step because
            // the comparison is strict.
            for (int step = -180; step < 180; step += 30)
            {
                float yaw = (_motor ? _motor.FacingYaw : 0f) + 180f + step;
                Vector3 back = -(Quaternion.Euler(StraightOnPitch, yaw, 0f) * Vector3.forward);
                float free = reach;
                if (Physics.SphereCast(focus, 0.22f, back, out RaycastHit hit, reach, _motor.environmentMask, QueryTriggerInteraction.Ignore))
                    free = hit.distance;
                float score = Mathf.Min(free, reach) / reach + 0.35f * Mathf.Cos(step * Mathf.Deg2Rad);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = step;
                }
            }
            return best;
        }

        /// <summary>
        /// Two shadowless point lamps, placed relative to the player's facing around the origin;
        /// they are lit by the room's own exposure and render settings.
        /// </summary>
        void BuildLamps()
        {
            _world = new GameObject("CharacterStudioLamps");
            _world.hideFlags = HideFlags.DontSave;
            Quaternion facing = Quaternion.Euler(0f, _motor ? _motor.FacingYaw : 0f, 0f);

            Light Lamp(string lampName, Vector3 offset, Color color, float intensity, float range)
            {
                Light lamp = AddLight(lampName, LightType.Point, Quaternion.identity, color, intensity);
                lamp.transform.position = _origin + facing * offset;
                lamp.range = range;
                lamp.shadows = LightShadows.None;
                return lamp;
            }

            Lamp("Studio key", new Vector3(0.9f, 1.9f, 1.6f), new Color(1f, 0.95f, 0.88f), 1.8f, 4.5f);
            Lamp("Studio rim", new Vector3(-0.8f, 1.7f, -1.2f), new Color32(64, 201, 255, 255), 1.4f, 3.5f);
        }

        /// <summary>
        /// Needs _world to exist. Parenting under it lets Exit remove every light with one Destroy.
        /// </summary>
        Light AddLight(string name, LightType type, Quaternion rotation, Color color, float intensity)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_world.transform, false);
            go.transform.rotation = rotation;
            Light light = go.AddComponent<Light>();
            light.type = type;
            light.color = color;
            light.intensity = intensity;
            return light;
        }

        static Texture2D GridTexture()
        {
            // A 64x64 tile with 2-pixel lines along its left and bottom edges, so repeating it
            // draws one grid cell per tile. Apply(false, true) uploads it and drops the CPU-side
            // copy.
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Studio grid texture" };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.DontSave;
            Color fill = new Color32(22, 30, 41, 255);
            Color line = new Color32(52, 72, 91, 255);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    texture.SetPixel(x, y, x < 2 || y < 2 ? line : fill);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Restores in roughly the reverse order of Enter. _openYaw, the facing after any closet
        /// turn, is applied before the saved body state is written back. Layers are restored before
        /// _world is destroyed, and the culling flag is cleared so the next Enter saves a fresh
        /// mask.
        /// </summary>
        public void Exit()
        {
            if (!_entered) return;
            _entered = false;
            if (_motor && !_motor.Seated) _motor.FaceYaw(_openYaw);
            if (_camRig)
            {
                _camRig.enabled = _savedRigEnabled2;
                if (_fpWas) _camRig.SetFirstPerson(true);
                _camRig = null;
            }
            if (_camera)
            {
                _camera.ResetProjectionMatrix();
                _camera.fieldOfView = _savedFov;
                _camera.nearClipPlane = _savedNear;
                _camera.renderingPath = _savedRenderingPath;
                _camera.allowMSAA = _savedAllowMsaa;
                if (_hasSavedCullingMask) _camera.cullingMask = _savedCullingMask;
            }
            QualitySettings.antiAliasing = _savedAntiAliasing;
            if (_deferredFog) _deferredFog.enabled = _savedDeferredFogEnabled;
            _deferredFog = null;
            if (_rig) _rig.enabled = _savedRigEnabled;
            if (_body)
            {
                _body.constraints = _savedConstraints;
                _body.position = _savedPosition;
                _body.rotation = _savedRotation;
                _body.linearVelocity = _savedVelocity;
                _body.angularVelocity = _savedAngularVelocity;
            }
            if (_camera)
            {
                _camera.clearFlags = _savedClearFlags;
                _camera.backgroundColor = _savedCameraColor;
            }
            RenderSettings.fog = _savedFog;
            RenderSettings.fogColor = _savedFogColor;
            RenderSettings.fogDensity = _savedFogDensity;
            RenderSettings.fogMode = _savedFogMode;
            RenderSettings.ambientLight = _savedAmbient;
            RenderSettings.ambientMode = _savedAmbientMode;
            RenderSettings.ambientSkyColor = _savedAmbientSky;
            RenderSettings.ambientEquatorColor = _savedAmbientEquator;
            RenderSettings.ambientGroundColor = _savedAmbientGround;
            RenderSettings.fogStartDistance = _savedFogStart;
            RenderSettings.fogEndDistance = _savedFogEnd;
            if (_postFx)
            {
                _postFx.bloomOn = _savedBloom;
                _postFx.toneMappingExposure = _savedExposure;
            }
            _postFx = null;
            RestoreLayers();
            if (_world) Object.Destroy(_world);
            _world = null;
            _hasSavedCullingMask = false;
        }

        /// <summary>
        /// Exit returns at once when the studio is not active, so this only undoes an active
        /// session.
        /// </summary>
        void OnDestroy()
        {
            Exit();
        }
    }
}
