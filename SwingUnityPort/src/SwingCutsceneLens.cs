using UnityEngine;

namespace Swing.UnityPort
{
  // cutscene camera lens: depth of field with manually racked focus, plus vignette, grain
  // and a colour grade
  [RequireComponent(typeof(Camera))]
  public sealed class SwingCutsceneLens : MonoBehaviour
  {
    public const float Pupil = 0.004f; // iris size behind the derived blur radius
    public const float MostBack = 4f;  // cap on the derived blur radius, at 1080 lines
    public const float MostAny = 8f;   // cap on the derived maximum blur, at 1080 lines

    public float vignette;
    public float grain;
    public float grade;
    // cold lifts the shadow floor, grade warms the hot end
    public float cold;
    public float maxBlur = 13f; // cap on the hand-set blur radius, at 1080 lines

    Material _mat;
    Camera _cam;

    // focus and aperture set by hand only hold for the frame they were set in
    float _handFocus = 4f, _handAperture = 9f; int _handFrame = -9;
    /// <summary>
    /// Setting either value counts for the current frame only; on the next frame the lens goes back
    /// to the aimed focus, or passes the frame through.
    /// </summary>
    public float focus { get => _used; set { _handFocus = value; _handFrame = Time.frameCount; } }
    public float aperture { get => _usedBack; set { _handAperture = value; _handFrame = Time.frameCount; } }

    // Aim focuses on the subject (or the look point when the subject is not seen).
    // Rack moves the focus distance from `from` to `to` by k (0 .. 1).
    Vector3 _subject, _look;
    bool _aimed;
    float _rack;              // 0 at `from` .. 1 at `to`
    float _rackFrom = -1f, _rackTo = -1f; // _rackTo > 0: the focus moves between them
    float _usedBack;          // the blur radius used last frame, at 1080 lines

    public void Aim(Vector3 subject, Vector3 look)
    { _subject = subject; _look = look; _aimed = true; _rackTo = -1f; }
    public void Rack(Vector3 subject, Vector3 look, float from, float to, float k)
    {
      _subject = subject; _look = look; _aimed = true;
      _rackFrom = from; _rackTo = to; _rack = Mathf.Clamp01(k);
    }

    void OnEnable()
    {
      _cam = GetComponent<Camera>();
      // The shader reads the depth texture, so it has to be asked for before the first frame is
      // rendered.
      _cam.depthTextureMode |= DepthTextureMode.Depth;
      _aimed = false;
      // Clears any hand focus left over from before the lens was disabled.
      _handFrame = -9;
      var sh = Shader.Find("Hidden/Swing/CutsceneLens");
      if (sh == null) { Debug.LogWarning("[SWING] cutscene lens · no Hidden/Swing/CutsceneLens shader: no depth of field"); return; }
      _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
    }

    void OnDisable()
    {
      if (_mat) DestroyImmediate(_mat);
      _mat = null;
      _aimed = false;
    }

    // view depth: how far along the lens axis a point sits
    float Depth(Vector3 p) => Vector3.Dot(p - _cam.transform.position, _cam.transform.forward);

    // the focus distance used last frame
    float _used = MostBack;

    bool Seen(Vector3 p)
    { // on screen and actually in front of the lens
      var vp = _cam.WorldToViewportPoint(p);
      // A small margin past the screen edges keeps the focus from jumping back to the look point
      // as the subject grazes the frame; z above 0.15 rejects points behind or almost at the lens.
      return vp.z > 0.15f && vp.x > -0.1f && vp.x < 1.1f && vp.y > -0.1f && vp.y < 1.1f;
    }

    void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
      if (_mat == null || _cam == null) { Graphics.Blit(src, dst); return; }

      // Blur sizes are set for 1080 lines, so they are scaled by the rendered height; at 540 lines
      // k is 0.5 and every radius halves.
      float k = src.height / 1080f; // blur radius scales with the picture that was rendered

      // neither set by hand this frame nor aimed: the frame passes through untouched
      if (_handFrame != Time.frameCount && !_aimed)
      { _usedBack = 0f; Graphics.Blit(src, dst); return; }

      float focus, back, reach;
      if (_handFrame == Time.frameCount)
      {
        focus = Mathf.Max(0.1f, _handFocus);
        back = Mathf.Max(0f, _handAperture) * k;
        reach = Mathf.Clamp(_handAperture * 2f, 1f, maxBlur) * k;
      }
      else
      {
        float ds = Depth(_subject), dl = Depth(_look);
        // the subject when it is seen, else the look point, else a near floor
        focus = ds > 0.15f && Seen(_subject) ? ds
              : dl > 0.15f ? dl
              : Mathf.Max(0.3f, ds);

        // A rack with no usable start (from not above zero) starts from the aimed focus, so only
        // the far end must be set.
        if (_rackTo > 0f) focus = Mathf.Lerp(_rackFrom > 0f ? _rackFrom : focus, _rackTo, _rack);
        focus = Mathf.Max(0.1f, focus);

        // blur radius = iris * height / (2 tan(fov/2) * distance), capped
        float halfFov = Mathf.Tan(Mathf.Clamp(_cam.fieldOfView, 1f, 170f) * 0.5f * Mathf.Deg2Rad);
        // Example: at a 60° field of view tan(30°) is about 0.577, so at 1080 lines and 2 m focus
        // the radius is 0.004 * 1080 / (2 * 0.577 * 2), about 1.87 px, below the cap of 4 * k.
        back = Mathf.Min(Pupil * src.height / (2f * halfFov * focus), MostBack * k);
        reach = Mathf.Clamp(back * 2f, 1f * k, MostAny * k);
      }
      _used = focus;
      // Stored back at 1080 lines so that the aperture reads the same whatever the render size;
      // the floor keeps a zero-height source from dividing by zero.
      _usedBack = back / Mathf.Max(0.0001f, k);

      // nothing visible to do: pass the frame through
      if (vignette <= 0.0f && grain <= 0.0f && grade <= 0.001f && reach < 0.9f) {
        Graphics.Blit(src, dst); return;
      }
      _mat.SetFloat("_Focus", focus);
      _mat.SetFloat("_Aperture", back);
      _mat.SetFloat("_MaxBlur", reach);
      _mat.SetFloat("_Vignette", vignette);
      _mat.SetFloat("_Grain", grain);
      // The seed cycles through 61 values, so the grain changes every frame.
      _mat.SetFloat("_Seed", (float)(Time.frameCount % 61));
      _mat.SetFloat("_Cold", Mathf.Clamp01(cold));
      _mat.SetFloat("_Grade", Mathf.Clamp01(grade));
      Graphics.Blit(src, dst, _mat, 0);
    }
  }
}
