using UnityEngine;

namespace Swing.UnityPort {
// Poses the carrier's arms and the throw arc late in the frame, after the
// carry itself has moved for this frame.
[DefaultExecutionOrder(70)]
public sealed class SwingCarryLate : MonoBehaviour {
  SwingCarry _carry;
  float _hold, _ready, _coil;
  /// <summary>
  /// The carry must sit on this same GameObject; without it LateUpdate does nothing.
  /// </summary>
  void Awake(){ _carry=GetComponent<SwingCarry>(); }
  /// <summary>
  /// Nothing is posed during a replay or a paused frame, so the held timers stay frozen.
  /// </summary>
  void LateUpdate(){ if(_carry==null||SwingReplay.Replaying)return; float dt=Time.deltaTime; if(dt<=0f)return; _carry.PoseArms(dt,ref _hold,ref _ready,ref _coil); _carry.ThrowArc(); }
}
}
