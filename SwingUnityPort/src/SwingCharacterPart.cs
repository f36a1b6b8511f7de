/*
 * Tags a character mesh part with its region and side, and maps each surface to a skin key,
 * falling back to the part's own key.
 */
using UnityEngine;

namespace Swing.UnityPort {
public sealed class SwingCharacterPart : MonoBehaviour {
  public SwingCharacterRegion region;
  public SwingCharacterSide side;
  public string[] surfaceKeys;   // surface index = material index (hands) or submesh index
  public string Key { get { return SwingCharacterSkin.Key(region, side); } }
  public int SurfaceCount { get { return surfaceKeys == null || surfaceKeys.Length == 0 ? 1 : surfaceKeys.Length; } }
  /// <summary>
  /// A missing array or an out-of-range index falls back to Key.
  /// </summary>
  public string KeyAt(int materialIndex) { return surfaceKeys == null || materialIndex < 0 || materialIndex >= surfaceKeys.Length ? Key : surfaceKeys[materialIndex]; }
}
}
