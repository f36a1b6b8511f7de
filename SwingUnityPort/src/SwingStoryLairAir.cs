/*
 * While the main camera is inside a lair air set's sphere and indoors, each late update swaps the
 * scene's fog, trilight ambient, sky flag and sun intensity for the set's values, saving the
 * originals on the first frame it takes over. Sea sets also paint the camera's clear colour with
 * the fog, and in space full shadows are forced. Leaving the house, the set becoming null or
 * disabling the component calls Restore, which puts the held values back. The lit sun's colour
 * times intensity is shared statically through DaySun.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {

/// <summary>
/// A high execution order runs this LateUpdate after lower-ordered scripts, so its RenderSettings
/// writes land last in the frame.
/// </summary>
[DefaultExecutionOrder(30050)]
public sealed class SwingStoryLairAir : MonoBehaviour {

  static readonly int SkyOnId = Shader.PropertyToID("_SkyOn");
  static Color _daySun;
  static bool _daySunHeld;

  bool _held;
  bool _shadowHeld;
  Color _fog0, _sky0, _eq0, _gnd0;
  float _dens0;
  AmbientMode _amb0;
  ShadowQuality _shadow0;
  /// <summary>
  /// Minus one marks that no sun intensity was saved; Restore writes intensity back only when this
  /// is zero or more.
  /// </summary>
  float _sun0 = -1f;

  Camera _clearCam;
  CameraClearFlags _clear0;
  Color _bg0;
  Light _sun;

  /// <summary>The day sun's colour from before the lair dimmed it, while it is held.</summary>
  internal static bool DaySun(out Color sun) { sun = _daySun; return _daySunHeld; }

  /// <summary>
  /// Resets the static sun copy when subsystems register, so it does not carry into the next play
  /// session.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  static void FreshSun() { _daySunHeld = false; _daySun = Color.black; }

  void LateUpdate() {
    var set = SwingStoryLair.AirSet;
    if (set == null) { if (_held) Restore(); return; }
    if (SwingCharacterEditor.Active) return;
    var cam = Camera.main;
    if (cam == null) return;
    var p = cam.transform.position;
    // Outside the sphere it returns without restoring, so an earlier takeover stays in place
    // there.
    if ((p - set.middle).sqrMagnitude > set.radius * set.radius) return;
    if (!SwingStoryLairHouse.Indoors(p - set.centre, 0.5f)) {
      if (_held) Restore();
      return;
    }
    var sun = Sun();
    if (!_held) {
      _fog0 = RenderSettings.fogColor;
      _dens0 = RenderSettings.fogDensity;
      _amb0 = RenderSettings.ambientMode;
      _sky0 = RenderSettings.ambientSkyColor;
      _eq0 = RenderSettings.ambientEquatorColor;
      _gnd0 = RenderSettings.ambientGroundColor;
      _sun0 = sun != null ? sun.intensity : -1f;
      _held = true;
    }
    RenderSettings.fogColor = set.fog;
    RenderSettings.fogDensity = set.fogAt != null ? set.fogAt(p) : set.fogDensity;
    Shader.SetGlobalFloat(SkyOnId, 0f);
    SwingDeferredFog.SyncTransparentFog();
    RenderSettings.ambientMode = AmbientMode.Trilight;
    RenderSettings.ambientSkyColor = set.ambSky;
    RenderSettings.ambientEquatorColor = set.ambEquator;
    RenderSettings.ambientGroundColor = set.ambGround;
    if (sun != null) {
      // Only a lit sun refreshes the stored colour, so later frames after zeroing keep the day
      // value; white at intensity 1.2 stores linear white times 1.2.
      if (sun.intensity > 0f) { _daySun = sun.color.linear * sun.intensity; _daySunHeld = true; }
      sun.intensity = 0f;
    }
    if (set.sea && !SwingUnderwaterRoom.On) {
      // On a camera switch, the old camera's clear settings are returned before the new one's are
      // saved.
      if (_clearCam != cam) {
        if (_clearCam != null) { _clearCam.clearFlags = _clear0; _clearCam.backgroundColor = _bg0; }
        _clearCam = cam;
        _clear0 = cam.clearFlags;
        _bg0 = cam.backgroundColor;
      }
      cam.clearFlags = CameraClearFlags.SolidColor;
      cam.backgroundColor = set.fog;
    } else if (_clearCam != null) {
      _clearCam.clearFlags = _clear0;
      _clearCam.backgroundColor = _bg0;
      _clearCam = null;
    }
    if (!set.sea && SwingSpace.InSpace) {
      if (!_shadowHeld) { _shadow0 = QualitySettings.shadows; _shadowHeld = true; }
      if (QualitySettings.shadows != ShadowQuality.All)
        QualitySettings.shadows = ShadowQuality.All;
    }
  }

  private Light Sun() {
    if (_sun != null) return _sun;
    _sun = RenderSettings.sun;
    // A sun named as a lair light is dropped, and the search takes the first directional light on
    // layer 0 that isn't one.
    if (_sun != null && _sun.name.StartsWith("Lair light")) _sun = null;
    if (_sun == null)
      foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
        if (l != null && l.type == LightType.Directional && (l.cullingMask & 1) != 0
            && !l.name.StartsWith("Lair light")) { _sun = l; break; }
    return _sun;
  }

  private void Restore() {
    _held = false;
    RenderSettings.fogColor = _fog0;
    RenderSettings.fogDensity = _dens0;
    RenderSettings.ambientMode = _amb0;
    RenderSettings.ambientSkyColor = _sky0;
    RenderSettings.ambientEquatorColor = _eq0;
    RenderSettings.ambientGroundColor = _gnd0;
    Shader.SetGlobalFloat(SkyOnId, SwingSky.Material != null ? 1f : 0f);
    SwingDeferredFog.SyncTransparentFog();
    var sun = Sun();
    if (sun != null && _sun0 >= 0f) sun.intensity = _sun0;
    _sun0 = -1f;
    _daySunHeld = false;
    if (_clearCam != null) {
      _clearCam.clearFlags = _clear0;
      _clearCam.backgroundColor = _bg0;
      _clearCam = null;
    }
    if (_shadowHeld) {
      _shadowHeld = false;
      // Shadow quality is put back only while still in space.
      if (SwingSpace.InSpace) QualitySettings.shadows = _shadow0;
    }
    Debug.Log("[SWING] lair · the day's air put back");
  }

  private void OnDisable() { if (_held) Restore(); }
}
}
