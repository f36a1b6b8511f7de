using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The story's case: one heavy crate at a time, made where a chapter wants it. He grabs it (Y) and
    /// pushes it before him, lets it go, or it is stowed on a truck, a boat or a hoist, strapped down,
    /// or led along a path on its own (down a ramp, over a plank) and handed back when it arrives.
    /// </summary>
    public sealed class SwingCase : MonoBehaviour
    {
        const float W = 0.9f, H = 0.8f, L = 1.2f;       // its size: across, up, along
        const float Reach = 1.8f, Ahead = 1.15f;        // how near he must be to grab it, and how far before him it rides

        public static SwingCase It { get; private set; }
        /// <summary>His hands are on the case.</summary>
        public static bool Held => It != null && It._held;
        public static bool HandsOn => Held;
        /// <summary>Whether the chapter lets him grab it now, and the line that asks him to.</summary>
        public static Func<bool> MayGrab;
        public static Func<string> GrabLine;

        Transform _lid;
        readonly Renderer[] _straps = new Renderer[2];
        bool _held, _grabbable = true;
        List<Vector3> _path; List<float> _yaws; int _next; float _speed; Action _arrived;
        SwingPlayerMotor _motor;
        SwingInput _input;

        public Vector3 Feet => transform.position;
        public Vector3 Middle => transform.position + transform.up * (H * 0.5f);
        public float Yaw => transform.eulerAngles.y;
        public Vector3 Forward => transform.forward;
        /// <summary>Riding on something (a truck, a boat, a hoist).</summary>
        public bool Stowed => transform.parent != null;
        /// <summary>Being led along a path on its own.</summary>
        public bool Gliding => _path != null;
        /// <summary>It has been led somewhere at least once.</summary>
        public bool Led { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { It = null; MayGrab = null; GrabLine = null; }

        /// <summary>Makes the case standing at <paramref name="feet"/> facing <paramref name="yaw"/>; any case before it goes.</summary>
        public static SwingCase Make(Vector3 feet, float yaw)
        {
            Strike();
            var go = new GameObject("~SwingCase");
            var c = go.AddComponent<SwingCase>();
            c.Build();
            go.transform.SetPositionAndRotation(feet, Quaternion.Euler(0f, yaw, 0f));
            It = c;
            Debug.Log("[SWING] case · made at " + feet.ToString("0.0") + ", facing " + yaw.ToString("0"));
            return c;
        }

        /// <summary>Whether the case would stand at <paramref name="feet"/> facing <paramref name="yaw"/> without going into anything.</summary>
        public static bool Fits(Vector3 feet, float yaw)
        {
            var own = It != null ? It.GetComponentsInChildren<Collider>() : new Collider[0];
            foreach (var c in own) c.enabled = false;
            var rot = Quaternion.Euler(0f, yaw, 0f);
            bool hit = Physics.CheckBox(feet + Vector3.up * (H * 0.5f + 0.05f), new Vector3(W, H, L) * 0.48f, rot, ~4, QueryTriggerInteraction.Ignore);
            foreach (var c in own) c.enabled = true;
            return !hit;
        }

        /// <summary>The case is gone.</summary>
        public static void Strike()
        {
            if (It == null) return;
            Destroy(It.gameObject);
            It = null;
        }

        void Build()
        {
            Transform Box(string name, Vector3 at, Vector3 size, Color c)
            {
                var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                b.name = name;
                b.transform.SetParent(transform, false);
                b.transform.localPosition = at;
                b.transform.localScale = size;
                b.GetComponent<Renderer>().material.color = c;
                return b.transform;
            }
            var steel = new Color(0.32f, 0.34f, 0.36f);
            Box("body", new Vector3(0f, H * 0.45f, 0f), new Vector3(W, H * 0.9f, L), steel);
            // The lid hinges along its back edge.
            var hinge = new GameObject("lid").transform;
            hinge.SetParent(transform, false);
            hinge.localPosition = new Vector3(0f, H * 0.9f, -L * 0.5f);
            Box("plate", new Vector3(0f, H * 0.05f, L * 0.5f), new Vector3(W, H * 0.1f, L), steel * 1.2f).SetParent(hinge, false);
            _lid = hinge;
            for (int i = 0; i < 2; i++)
            {
                _straps[i] = Box("strap" + i, new Vector3(0f, H * 0.5f, (i == 0 ? -0.25f : 0.25f) * L), new Vector3(W + 0.04f, H + 0.02f, 0.06f), new Color(0.9f, 0.55f, 0.1f)).GetComponent<Renderer>();
                _straps[i].enabled = false;
                Destroy(_straps[i].GetComponent<Collider>());
            }
        }

        /// <summary>How far the lid stands open, 0 shut to 1 thrown back.</summary>
        public void Open(float k) => _lid.localRotation = Quaternion.Euler(-110f * Mathf.Clamp01(k), 0f, 0f);

        /// <summary>How many of its two straps are done up.</summary>
        public void Strap(int n)
        {
            for (int i = 0; i < _straps.Length; i++) _straps[i].enabled = i < n;
        }

        public void Grab()
        {
            if (Stowed || Gliding) return;
            _held = true;
            Debug.Log("[SWING] case · in his hands");
        }

        /// <summary>He lets go; <paramref name="again"/> says whether he may take it up again.</summary>
        public void Let(bool again)
        {
            _held = false;
            _grabbable = again;
        }

        /// <summary>Stows it on a carrier, standing (or hanging) at a point of the world; it rides with the carrier from then on.</summary>
        public void Stow(Transform on, Vector3 feet, float yaw, bool hang = false)
        {
            _held = false;
            _path = null;
            transform.SetParent(null, true);
            transform.SetPositionAndRotation(hang ? feet - Vector3.up * H : feet, Quaternion.Euler(0f, yaw, 0f));
            transform.SetParent(on, true);
        }

        /// <summary>Moves it to another spot on what it rides, keeping its facing.</summary>
        public void Reseat(Vector3 feet) => transform.position = feet;

        /// <summary>Off whatever it rode, standing free.</summary>
        public void Free(Vector3 feet, float yaw)
        {
            _path = null;
            _grabbable = true;
            transform.SetParent(null, true);
            transform.SetPositionAndRotation(feet, Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>Leads it along a path at <paramref name="speed"/> m/s, turning to each point's yaw if given;
        /// <paramref name="arrived"/> runs at the end.</summary>
        public void Lead(List<Vector3> path, List<float> yaws, float speed, Action arrived)
        {
            if (path == null || path.Count == 0) { arrived?.Invoke(); return; }
            _held = false;
            transform.SetParent(null, true);
            _path = new List<Vector3>(path);
            _yaws = yaws != null ? new List<float>(yaws) : null;
            _next = 0;
            _speed = Mathf.Max(0.01f, speed);
            _arrived = arrived;
            Led = true;
        }

        void Update()
        {
            if (_path != null) { Glide(Time.deltaTime); return; }
            if (_motor == null) { _motor = FindAnyObjectByType<SwingPlayerMotor>(); _input = _motor != null ? _motor.GetComponent<SwingInput>() : null; }
            if (_motor == null || Stowed) return;
            Vector3 me = _motor.transform.position;
            bool press = _input != null && _input.InteractPressed;
            if (_held)
            {
                // He pushes it before him, turned as he is.
                Vector3 f = _motor.transform.forward; f.y = 0f;
                if (f.sqrMagnitude > 1e-4f) transform.SetPositionAndRotation(me + f.normalized * Ahead, Quaternion.LookRotation(f.normalized));
                if (press) { _input.ConsumeInteract(); Let(true); Debug.Log("[SWING] case · let go at " + Feet.ToString("0.0")); }
                return;
            }
            if (press && CanGrab(me)) { _input.ConsumeInteract(); Grab(); }
        }

        bool CanGrab(Vector3 me) => _grabbable && (MayGrab == null || MayGrab())
            && Vector3.Distance(new Vector3(me.x, Feet.y, me.z), Feet) < Reach;

        void Glide(float dt)
        {
            float left = _speed * dt;
            while (_path != null && left > 0f)
            {
                Vector3 to = _path[_next];
                Vector3 gap = to - transform.position;
                float d = gap.magnitude;
                float yaw = _yaws != null && _next < _yaws.Count ? _yaws[_next] : d > 1e-3f && new Vector2(gap.x, gap.z).sqrMagnitude > 1e-6f ? Mathf.Atan2(gap.x, gap.z) * Mathf.Rad2Deg : Yaw;
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, yaw, 0f), 180f * dt);
                if (d > left) { transform.position += gap / d * left; return; }
                transform.position = to;
                left -= d;
                if (++_next >= _path.Count)
                {
                    transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                    _path = null;
                    var done = _arrived;
                    _arrived = null;
                    done?.Invoke();
                }
            }
        }

        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || _held || Gliding || Stowed || _motor == null || GrabLine == null) return;
            if (CanGrab(_motor.transform.position)) SwingUI.HintLine(Screen.height * 0.78f, GrabLine(), SwingUI.Ink);
        }

        void OnDestroy() { if (It == this) It = null; }
    }
}
