using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// One landing's door on the lift shaft. It sits open when the car is there and
    /// slides shut the moment the car moves away, so it never shows empty shaft.
    /// </summary>
    public sealed class SwingApartmentLiftDoor : MonoBehaviour
    {
        const float U = 6.76f;
        SwingApartmentLift _lift;
        float _floorY;
        Transform _leafL, _leafR;
        float _closedLX, _closedRX;   // leaf positions when shut, local x
        float _openOffset;            // how far each leaf slides out, each way, world units
        float _t;                     // 0 shut, 1 open
        bool _target;                 // where it is heading
        bool _moving;                 // still sliding
        [Tooltip("Seconds for a full open or close.")]
        public float slideTime = 0.35f;
        const float HoldOpen = 6f;     // seconds the doors stay open after an arrival or a call
        const float NearFt = 9f;       // how close somebody has to be to hold it open
        float _arrivedAt = -100f;      // when the lift last came to rest here
        Transform _player;
        public void ConfigureCarDoor(SwingApartmentLift lift, Transform leafL, Transform leafR, float openOffsetSource)
        {
            Configure(lift, 0f, leafL, leafR, openOffsetSource);
            _carDoor = true;
            // A car door starts open whenever the car is not moving.
            _target = !lift.IsMoving;
            _t = _target ? 1f : 0f;
            Apply();
        }
        bool _wasAtRest;
        bool _carDoor;
        bool _slideTaped;
        public void Configure(SwingApartmentLift lift, float floorLocalY,
            Transform leafL, Transform leafR, float openOffsetSource)
        {
            _lift = lift;
            _floorY = floorLocalY;
            _leafL = leafL;
            _leafR = leafR;
            _closedLX = leafL.localPosition.x;
            _closedRX = leafR.localPosition.x;
            // The leaves slide in local x, so the source offset is scaled into the same units.
            _openOffset = openOffsetSource / U;
            _target = _lift.IsAtRest(_floorY);
            _t = _target ? 1f : 0f;
            Apply();
        }
        void Start() {
            // Keep the leaves in the replay record.
            if (_leafL != null) SwingReplay.Keep(_leafL);
            if (_leafR != null) SwingReplay.Keep(_leafR);
        }
        public SwingApartmentLift Lift { get { return _lift; } }
        void Update()
        {
            // A broken lift's doors stand ajar, or fully open while the rider is inside.
            if (_lift != null && _lift.Broken)
            {
                float bowed = _lift.RiderInside ? 1f : 0.32f;
                // A landing door away from the broken car stays as it is, so it does not open onto
                // the empty shaft.
                if (_carDoor || _lift.IsAtRest(_floorY))
                {
                    _t = Mathf.MoveTowards(_t, bowed, Time.deltaTime * 3f);
                    // The door is left sliding toward a false target, so it closes through the
                    // normal path once the lift is repaired.
                    _moving = true; _target = false;
                    Apply();
                }
                return;
            }
            bool atRest = _lift != null && !_lift.Departing
                        && (_carDoor ? !_lift.IsMoving : _lift.IsAtRest(_floorY));
            if (atRest && _lift.HoldOpen)
            {
                if (!_target) { _target = true; _moving = true; }
            }
            else if (atRest && _lift.HoldShut)
            {
                if (_target) { _target = false; _moving = true; }
            }
            else
            {
                // Arrival is noted only on a rising edge, and only when neither hold is set. A
                // hold that overlaps an arrival hides it.
                if (atRest && !_wasAtRest) _arrivedAt = Time.time;
                _wasAtRest = atRest;
                // At rest here: open while somebody is near, for a while after
                // arriving, or after a call to this floor.
                if (atRest)
                {
                    bool near = false;
                    if (_player == null)
                    {
                        SwingPlayerMotor p = FindFirstObjectByType<SwingPlayerMotor>();
                        if (p != null) _player = p.transform;
                    }
                    if (_player != null)
                    {
                        Vector3 pp = _player.position * U;
                        Vector3 leaf = (_leafL.position + _leafR.position) * 0.5f * U;
                        float dx = pp.x - leaf.x, dz = pp.z - leaf.z;
                        // About nine feet, in source units.
                        near = Mathf.Sqrt(dx * dx + dz * dz) < 21.789f
                            && Mathf.Abs(pp.y - leaf.y) < 12f;   // and the floor underneath them
                    }
                    bool wanted = _carDoor ? Time.time - _lift.LastCallTime < HoldOpen
                        : _lift.CalledAt(_floorY) && Time.time - _lift.LastCallTime < HoldOpen;
                    atRest = (near || Time.time - _arrivedAt < HoldOpen) || wanted;
                }
                if (atRest != _target) { _target = atRest; _moving = true; }
            }
            // The replay Touch fires once per slide, at its start.
            if (!_moving) { _slideTaped = false; return; }
            if (!_slideTaped) { _slideTaped = true; SwingReplay.Touch(_leafL); SwingReplay.Touch(_leafR); }
            // slideTime has a floor of 0.05 s, so a zero or negative inspector value cannot divide
            // by zero.
            _t += (_target ? 1f : -1f) * Time.deltaTime / Mathf.Max(0.05f, slideTime);
            if (_t <= 0f) { _t = 0f; _moving = false; }
            else if (_t >= 1f) { _t = 1f; _moving = false; }
            Apply();
        }
        void Apply()
        {
            // Slide each leaf wholly into its jamb; never flatten the panel.
            float s = _t * _t * (3f - 2f * _t);
            Vector3 l = _leafL.localPosition;
            Vector3 r = _leafR.localPosition;
            l.x = _closedLX - _openOffset * s;
            r.x = _closedRX + _openOffset * s;
            _leafL.localPosition = l;
            _leafR.localPosition = r;
        }
    }
}
