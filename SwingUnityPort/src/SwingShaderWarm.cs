/*
 * Unity component exposing a float constant and a static flag only this class can set.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {
  public sealed class SwingShaderWarm : MonoBehaviour {
    public const float MostHold = 240f;

    public static bool Holding { get; private set; }
  }
}
