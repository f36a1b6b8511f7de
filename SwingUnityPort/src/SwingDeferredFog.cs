using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
  // fog as a post pass
  //
  // RenderSettings.fog does not reach geometry drawn in the deferred path, so this pass
  // reconstructs world position from the depth buffer and blends toward the fog colour.
  // It also publishes the fog to transparent shaders and hands off to the wet-street
  // capture and the underwater passes.
  [RequireComponent(typeof(Camera))]
  [ExecuteAlways]
  public sealed class SwingDeferredFog : MonoBehaviour
  {
    static readonly int TransparentFogEnabled = Shader.PropertyToID("_SwingTransparentFogEnabled");
    static readonly int TransparentFogColor = Shader.PropertyToID("_SwingFogColor");
    static readonly int TransparentFogDensity = Shader.PropertyToID("_SwingFogDensity");

    const int FogPass = 4;

    /// <summary>
    /// Transparent shaders read these globals instead of the fog pass, so this has to run whenever
    /// the fog or the render path changes, or they fog differently from the opaque scene.
    /// </summary>
    public static void SyncTransparentFog()
    {
      bool enabled = SwingRenderPath.FogIsPostPass && RenderSettings.fogDensity > 0.0f;
      Shader.SetGlobalFloat(TransparentFogEnabled, enabled ? 1.0f : 0.0f);
      if (!enabled) return;

      Color color = RenderSettings.fogColor;
      // The fog colour is given in gamma space; in a linear project it is converted so it matches
      // what the shader blends in.
      if (QualitySettings.activeColorSpace == ColorSpace.Linear) color = color.linear;
      Shader.SetGlobalVector(TransparentFogColor, color);
      Shader.SetGlobalFloat(TransparentFogDensity, RenderSettings.fogDensity);
    }

    Material _mat;
    Camera _cam;
    bool _inTank; // set while the tank image is run back through this pass

    // capture the frame for the wet street reflections
    public bool wet = true;

    void OnEnable()
    {
      SyncTransparentFog();
      var sh = Shader.Find("Swing/PostFX");
      if (sh) _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
      else Debug.LogError("SWING: Shader.Find(\"Swing/PostFX\") returned null — DEFERRED FOG IS DISABLED. Every building will render unfogged and the far clip becomes a hard edge. The shader must be in Always Included Shaders.");
      GetComponent<Camera>().depthTextureMode |= DepthTextureMode.Depth;
    }

    void OnDisable()
    {
      // Turns transparent fog off when the pass goes away, so transparent shaders stop fogging.
      Shader.SetGlobalFloat(TransparentFogEnabled, 0.0f);
      if (_mat) DestroyImmediate(_mat);
      _mat = null;
    }

    /// <summary>
    /// Runs before transparents are drawn, so they are not fogged twice; they fog themselves
    /// through the globals.
    /// </summary>
    [ImageEffectOpaque]
    void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
      if (!_cam) _cam = GetComponent<Camera>();
      // The capture is skipped on the re-entrant pass, so each frame is captured once, before the
      // tanks are composited.
      if (wet && !_inTank) SwingWetStreets.Capture(_cam, src);

      // tanks seen by this camera are composited first; the result then runs through this
      // pass once more, without entering the tank branch again
      if (Application.isPlaying && !_inTank
          && SwingUnderwaterRoom.TanksFor(_cam))
      {
        RenderTextureDescriptor d = src.descriptor;
        // A plain colour target is enough for the tank image; it needs no depth and no
        // multisampling.
        d.depthBufferBits = 0; d.msaaSamples = 1;
        RenderTexture tankImage = RenderTexture.GetTemporary(d);
        if (SwingUnderwaterRoom.RenderTanks(_cam, src, tankImage))
        {
          _inTank = true;
          // The finally block clears the flag and releases the texture even if the nested pass
          // throws, so the next frame still enters the tank branch.
          try { OnRenderImage(tankImage, dst); } finally { _inTank = false; RenderTexture.ReleaseTemporary(tankImage); }
          return;
        }
        RenderTexture.ReleaseTemporary(tankImage);
      }

      // underwater the room's own pass replaces the fog
      if (Application.isPlaying
          && SwingUnderwaterRoom.Render(_cam, src, dst)) {
        SyncTransparentFog();
        return;
      }

      // Without the material or with zero density the frame is copied through, and transparent fog
      // is switched off to match.
      if (!_mat || RenderSettings.fogDensity <= 0.0f)
      {
        Shader.SetGlobalFloat(TransparentFogEnabled, 0.0f);
        Graphics.Blit(src, dst);
        return;
      }

      Color fog = RenderSettings.fogColor;
      if (QualitySettings.activeColorSpace == ColorSpace.Linear)
        fog = fog.linear;
      SyncTransparentFog();
      _mat.SetVector("_SwingFogColor", fog);
      _mat.SetFloat("_SwingFogDensity", RenderSettings.fogDensity);

      // the matrices of the exact camera being drawn, every frame
      Matrix4x4 p = _cam.projectionMatrix;
      _mat.SetMatrix("_FogCamToWorld", _cam.cameraToWorldMatrix);
      // Gives the shader the inverse focal lengths and the off-centre terms, so view rays can be
      // rebuilt from screen position; these are read every frame because the field of view changes
      // with speed.
      _mat.SetVector("_FogProj", new Vector4(1.0f / p.m00, 1.0f / p.m11, p.m02, p.m12));
      Graphics.Blit(src, dst, _mat, FogPass);
    }
  }
}
