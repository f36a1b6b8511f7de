using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
  // the player's camera while driving or riding
  //   D-pad up / R                 - look straight ahead
  //   D-pad left / Z               - look over the left shoulder
  //   D-pad right / X              - look over the right shoulder
  //   D-pad down / G               - overhead view
  //   right stick click, C or V    - next camera mode
  //   1 / 2 / 3                    - first person, close third person, far third person
  public static class SwingDriverCamera
  {
    const float U = 6.76f; // content units per world unit

    public static int Mode { get; private set; } // 0 = first person, 1 = close, 2 = far third person
    public enum View { FirstPerson, Close, Far } // the values of Mode
    public static string ModeLabel => Mode == 0 ? "FIRST-PERSON DRIVER" : Mode == 1 ? "THIRD-PERSON · CLOSE" : "THIRD-PERSON · FAR";
    public static bool Cinema = false;

    static bool _rsPrev, _cPrev, _d1Prev, _d2Prev, _d3Prev, _upPrev;

    // the side currently looked over (-1 left, 0 none, 1 right) and the view kept to return to
    static int _lookSide = 0; static float _lookKeptYaw, _lookKeptPitch;
    /// <summary>
    /// Shoulder looks hold this fixed pitch, which is the same level as 1.4323945 used when the
    /// view recentres.
    /// </summary>
    const float LookLevel = 1.1459156f; // pitch held while looking over a shoulder

    static int _overheadFrame = -9; // last frame the overhead view was drawn

    /// <summary>
    /// The overhead view counts as on only if it was drawn this frame or the last, so a reader
    /// running before or after the camera step sees the same answer.
    /// </summary>
    public static bool Overhead => SwingDriver.Active && Time.frameCount - _overheadFrame <= 1;
    public static Vector3 OverheadMark { get; private set; } // ground point ahead of the car along the view

    public static void OverheadAim(out Vector3 origin, out Vector3 dir)
    { // one ray for the pick so it cannot disagree with the view it lands on
      origin = _overheadEye; dir = _overheadDir;
    }
    static Vector3 _overheadEye, _overheadDir;

    public static void SetMode(int mode, SwingTraffic.Car car, ref float yaw, ref float pitch)
    {
      // The double modulo keeps the mode in 0..2 for negative input too; -1 gives 2.
      Mode = ((mode % 3) + 3) % 3;
      if (car != null && car.root)
        { yaw = car.root.eulerAngles.y; pitch = 1.4323945f; }
      _boom = float.PositiveInfinity;
      _lookSide = 0;
      Dress(car);
    }

    // shows or hides the cockpit dressing to suit the view
    static void Dress(SwingTraffic.Car car)
    {
      if (car == null || !car.root) return;
      bool third = Mode != 0;
      SwingFidelityCar.SetCameraDressing(car, third);
      if (car.truck != null) { car.truck.SetCabGlass(third); SwingFidelityCar.VanDriver(car.truck, true, third); SwingFidelityCar.VanLights(car.truck, true); }
    }

    struct Glance { public bool up, down, left, right; } // this frame's look request

    static Glance Poll(SwingTraffic.Car car, bool menuOpen, ref float yaw, ref float pitch)
    {
      var g = new Glance();
      var kb = Keyboard.current; var pad = Gamepad.current;
      bool tapShoulder = kb != null && (kb.cKey.isPressed || kb.vKey.isPressed); // C/V = next mode
      bool d1 = kb != null && kb.digit1Key.isPressed; // 1 = first person
      bool d2 = kb != null && kb.digit2Key.isPressed; // 2 = close third person
      bool d3 = kb != null && kb.digit3Key.isPressed; // 3 = far third person
      bool stickPress = pad != null && pad.rightStickButton.isPressed; // right stick click = next mode
      bool lookAhead = pad != null && pad.dpad.up.isPressed || kb != null && kb.rKey.isPressed;
      bool lookBack = pad != null && pad.dpad.down.isPressed || kb != null && kb.gKey.isPressed;
      g.down = lookBack; g.left = pad != null && pad.dpad.left.isPressed || kb != null && kb.zKey.isPressed;
      g.right = pad != null && pad.dpad.right.isPressed || kb != null && kb.xKey.isPressed;
      // While a menu is open the edge states are still recorded, so a key held as the menu closes
      // does not fire on the following frame.
      if (menuOpen) { _rsPrev = stickPress; _cPrev = tapShoulder; _d1Prev = d1; _d2Prev = d2; _d3Prev = d3; _upPrev = lookAhead; return new Glance(); }

      // Only one mode change can happen per frame; cycling has priority over the number keys.
      if ((stickPress && !_rsPrev) || (tapShoulder && !_cPrev))
        SetMode(Mode + 1, car, ref yaw, ref pitch);
      else if (d1 && !_d1Prev) SetMode(0, car, ref yaw, ref pitch);
      else if (d2 && !_d2Prev) SetMode(1, car, ref yaw, ref pitch);
      else if (d3 && !_d3Prev) SetMode(2, car, ref yaw, ref pitch);
      _rsPrev = stickPress; _cPrev = tapShoulder; _d1Prev = d1; _d2Prev = d2; _d3Prev = d3;

      if (lookAhead && !_upPrev && car != null && car.root)
        { yaw = car.root.eulerAngles.y; pitch = 1.4323945f; } // looking ahead recentres the view on the car
      _upPrev = lookAhead;

      g.up = lookAhead;
      return g;
    }

    static void LookOver(Glance view, float bas, ref float yaw, ref float pitch)
    {
      int want = view.up ? 0 : view.left ? -1 : view.right ? 1 : 0;
      if (want == _lookSide) return;
      // The view is saved only as a glance starts from straight ahead, so moving from one shoulder
      // to the other keeps the original view; yaw is kept relative to the car so the car can turn
      // meanwhile.
      if (_lookSide == 0) { _lookKeptYaw = Mathf.DeltaAngle(bas, yaw); _lookKeptPitch = pitch; }
      if (want != 0) { yaw = bas + want * 90f; pitch = LookLevel; }
      // letting go returns to the kept view, unless looking ahead or a drive-by still holds it
      else if (!view.up && !SwingDriveBy.Up) { yaw = bas + _lookKeptYaw; pitch = _lookKeptPitch; }
      _lookSide = want;
    }

    static bool _enterPending; // first person applies on the next step, on the car we got into
    public static int SeatEyeFrame { get; private set; } = -9;

    // a point in the car's own frame, in content units, to world
    static Vector3 Local(SwingTraffic.Car car, float x, float y, float z)
      => car.root.TransformPoint(new Vector3(x, y + car.ride, -z) / U);

    static float _boom = float.PositiveInfinity;
    static readonly RaycastHit[] _boomHits = new RaycastHit[24];

    public static bool Step(Transform camT, Camera cam, ref float yaw, ref float pitch,
                            float dt, bool menuOpen, float collisionRadius,
                            LayerMask collisionMask)
    {
      var drv = SwingDriver.Instance;
      var car = SwingDriver.Active && drv != null ? drv.Car : SwingRide.On ? SwingRide.Car : null;
      if (car == null || !car.root || !cam) return false;
      // Applied on the step after entering, so that the car read here is the one just got into.
      if (_enterPending) { _enterPending = false; SetMode(0, car, ref yaw, ref pitch); } // first person, before this frame draws

      var view = Poll(car, menuOpen, ref yaw, ref pitch);
      float bas = car.root.eulerAngles.y;
      LookOver(view, bas, ref yaw, ref pitch);

      // in first person the head only turns so far from the car's heading
      if (Mode == 0)
        yaw = bas + Mathf.Clamp(Mathf.DeltaAngle(bas, yaw), -SwingDriveBy.SeatTurn, SwingDriveBy.SeatTurn);

      // with the right stick at rest and no look held, the view drifts back behind the car
      var pad = Gamepad.current;
      // With no gamepad, push is 1 so the view never drifts back.
      float push = pad != null ? pad.rightStick.ReadValue().magnitude : 1f;
      if (pad != null && push < 0.13f && !view.left && !view.right && !view.down && !SwingDriveBy.Up)
      {
        // The rate is frame-rate independent: at 60 fps with 4.6, k is about 0.074 each frame.
        float k = 1f - Mathf.Exp(-dt * (Mode == 0 ? 5.8f : 4.6f));
        yaw = Mathf.LerpAngle(yaw, bas, k);
        pitch = pitch + (1.4323945f - pitch) * k;
      }
      float tYaw = yaw, tPitch = pitch;

      // overhead view, held on the D-pad: high above the car, looking down ahead of it
      if (view.down)
      {
        _overheadFrame = Time.frameCount;
        _overheadDir = (Dir(yaw, pitch) * Vector3.forward);
        _overheadEye = car.root.position + Vector3.up * 1.4f;
        var overT = _overheadDir; // the view's heading on the ground
        overT.y = 0f;
        OverheadMark = car.root.position + (overT.sqrMagnitude > 1e-4f ? overT.normalized : car.root.forward) * 5.5f;
        var look = Local(car, 0, 0.5f, -3f);
        camT.position = Local(car, 0, 92f, 0);
        _boom = 92f;
        camT.rotation = Quaternion.LookRotation(look - camT.position, car.root.forward);
        Fov(cam, 58f, dt, 7f);
        return true;
      }

      if (Mode == 0)
      {
        if (!Cinema) SeatEyeFrame = Time.frameCount;
        camT.position = SwingSeatedBodies.EyeOf(car, out Vector3 legsFaceEye)
          ? legsFaceEye
          : car.truck != null
          ? Local(car, SwingVanBody.DriverEye.x + car.truck.cabShift.x, SwingVanBody.DriverEye.y + car.truck.cabShift.y, -(SwingVanBody.DriverEye.z + car.truck.cabShift.z))
          : car.root.TransformPoint(SwingFidelityCar.DriverPointLocal(car.kind, -3.08f, 5.38f, -2.9f));
        camT.rotation = Dir(tYaw, tPitch) * Shake(dt);
        Fov(cam, 66f + Mathf.Min(4f, SwingDriver.Mph * 0.032f) + Rush(SwingDriver.Mph), dt, 6f); // widens with speed
        return true;
      }

      bool far = Mode == 2;
      bool truck = car.truck != null;
      // car offsets are scaled up a little; the truck has its own
      float scale = truck ? 1.6f : 1.12f;
      // Only the car values are scaled; the ternary binds the scale to the car branch. Example:
      // close car boom 29 * 1.12 = 32.48 content units, about 4.8 world units back.
      float boom = truck ? (far ? 150f : 64f) : (far ? 84f : 29f) * scale;
      float back = boom / U; // how far behind the car the camera sits
      float rise = truck ? (far ? 66f : 33.6f) : (far ? 24f : 9.2f) * scale;
      float tilt = tPitch * Mathf.Deg2Rad;
      // tilting the view up lowers the camera, tilting it down raises it, within each view's band
      float height = rise - Mathf.Sin(tilt) * boom * 0.4f;
      height = truck
        ? Mathf.Clamp(height, far ? 46f : 26.6f, far ? 92f : 50f)
        : Mathf.Clamp(height, (far ? 13f : 6f) * scale, (far ? 38f : 16f) * scale);
      // the point the camera looks at, and the arm is swung from
      Vector3 center = truck
        ? Local(car, 0, far ? 8f : 12f, far ? -62f : -36f)
        : Local(car, 0, far ? 2.7f : 3.5f, far ? 1f : -4.8f);
      Vector3 above = Local(car, 0, height, 0);
      float yawRad = tYaw * Mathf.Deg2Rad;
      Vector3 want = new Vector3(
        above.x - Mathf.Sin(yawRad) * back,
        above.y,
        above.z - Mathf.Cos(yawRad) * back);
      // spring-arm the boom: out from the look point, stopping just short of anything in between
      var toCam = want - center;
      float need = toCam.magnitude;
      if (need > 0.001f)
      {
        int hits = Physics.SphereCastNonAlloc(center, collisionRadius, toCam / need, _boomHits, need, collisionMask, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        for (int i = 0; i < hits; i++)
        {
          var hit = _boomHits[i].collider;
          // Hits on the player's own car are ignored, or the boom would collapse onto the car.
          if (hit == null || hit.transform.IsChildOf(car.root)) continue; // our own car
          if (_boomHits[i].distance >= nearest) continue;
          nearest = _boomHits[i].distance;
        }
        // The camera stops one radius short of the hit, but never nearer than 0.25 to the look
        // point.
        if (nearest < float.MaxValue) want = center + (toCam / need) * Mathf.Max(0.25f, nearest - collisionRadius);
      }
      _boom = (want - center).magnitude;
      // never below the street surface under the camera
      float floor = SwingCityBoxes.StreetSurfaceHeightAt(want.x * U, want.z * U) / U + 0.33284023f;
      if (want.y < floor) want.y = floor;
      camT.position = want;
      camT.rotation = Quaternion.LookRotation((center - want).normalized, Vector3.up) * Shake(dt);
      Fov(cam, (far ? 76f : 65f) + Mathf.Min(far ? 4f : 7f, SwingDriver.Mph * (far ? 0.022f : 0.04f)) + Rush(SwingDriver.Mph), dt, 6f);
      return true;
    }

    // extra field of view at high speed: from 165 mph, steeper up to 250, gentler beyond
    static float Rush(float mph)
      => (Mathf.Clamp(mph, 165f, 250f) - 165f) * 0.1f + Mathf.Max(0f, mph - 250f) * 0.05f;

    static float _kick, _kickT;
    static float _recoil, _recoilSide;

    // a jolt shakes the camera; a stronger one replaces a weaker shake still decaying
    public static void Kick(float jolt)
    {
      // Jolts of 6 and below do nothing; strength grows linearly to full at 76.
      float k = Mathf.Clamp01((jolt - 6f) / 70f);
      if (k > _kick) _kick = k;
    }

    // weapon recoil: the view kicks up and a little to a random side
    public static void Recoil(float deg)
    {
      // Recoil adds up but is capped at 4 degrees.
      _recoil = Mathf.Min(_recoil + deg, 4f);
      _recoilSide = Random.Range(-0.35f, 0.35f);
    }

    static Quaternion Shake(float dt)
    {
      Quaternion recoil = Quaternion.identity;
      if (_recoil > 0.005f)
      {
        recoil = Quaternion.Euler(-_recoil, _recoil * _recoilSide, 0f);
        _recoil *= Mathf.Exp(-dt * 15f);
      }

      if (_kick <= 0.001f) return recoil;

      // A full shake dies away over 0.38 s; squaring it makes the tail fade faster.
      _kick = Mathf.Max(0f, _kick - dt / 0.38f);
      float k = _kick * _kick;
      _kickT += dt * 13f;

      float N(float s) => (Mathf.PerlinNoise(_kickT, s) - 0.5f) * 2f;
      return recoil * Quaternion.Euler(N(1.7f) * 2.4f * k, N(5.3f) * 1.3f * k, N(9.1f) * 3.4f * k);
    }

    static Quaternion Dir(float yawDeg, float pitchDeg)
    {
      float yaw = yawDeg * Mathf.Deg2Rad, pitch = pitchDeg * Mathf.Deg2Rad;
      float cos = Mathf.Cos(pitch);
      return Quaternion.LookRotation(new Vector3(Mathf.Sin(yaw) * cos, Mathf.Sin(pitch), Mathf.Cos(yaw) * cos));
    }

    static void Fov(Camera cam, float target, float dt, float k)
      => cam.fieldOfView += (target - cam.fieldOfView) * (1f - Mathf.Exp(-dt * k));

    public static void OnEnter() => _enterPending = true;
    public static void OnExit(SwingTraffic.Car car)
    {
      // restore the third-person dressing on the car being left, keeping the mode
      int kept = Mode; Mode = 1; Dress(car); Mode = kept;
    }
  }
}
