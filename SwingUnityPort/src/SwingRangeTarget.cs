using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A gun range's pop-up target: a board on a hinge that stands up and folds flat. A shot that
    /// finds it is scored from where it landed (the bull's middle, a figure's head) and folds it
    /// down; a blast scores by how near it went off. A board with its rounds off shrugs bullets and
    /// falls only to a blast.
    /// </summary>
    public sealed class SwingRangeTarget : MonoBehaviour
    {
        public enum Kind { Bullseye, Hostile, Friendly, Plate }

        const float BoardW = 0.6f, BoardH = 0.9f, PostH = 1.0f;

        static readonly List<SwingRangeTarget> _all = new List<SwingRangeTarget>(32);
        public static IReadOnlyList<SwingRangeTarget> All => _all;

        public Kind kind;
        /// <summary>Only a blast puts it down; bullets are shrugged off.</summary>
        public bool roundsOff;
        /// <summary>Stands in free practice.</summary>
        public bool practice = true;
        /// <summary>A mover slides this far each side of its spot, at this speed (m/s); 0 stands still.</summary>
        public float slideHalf, slideSpeed;
        /// <summary>The room it stands in: only a blast inside it reaches it.</summary>
        public Bounds? room;
        public Action<SwingRangeTarget, float, Vector3, SwingGunner.Weapon> Struck;
        public Action<SwingRangeTarget, float, Vector3> Blown;
        public Action<SwingRangeTarget> Shrugged;

        public bool Up { get; private set; } = true;
        public bool Hit { get; private set; }
        public float ChangedAt { get; private set; }

        Transform _hinge, _board;
        float _scale = 1f, _slide;
        Vector3 _home;

        /// <summary>The board's middle, where it is aimed at.</summary>
        public Vector3 Centre => _board != null ? _board.position : transform.position;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _all.Clear(); }

        /// <summary>Sets up a target standing at <paramref name="at"/>, its face turned to <paramref name="yaw"/>.</summary>
        public static SwingRangeTarget Create(Transform parent, Kind kind, Vector3 at, float yaw, float scale)
        {
            var go = new GameObject("RangeTarget · " + kind);
            go.transform.SetParent(parent, true);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            var t = go.AddComponent<SwingRangeTarget>();
            t.kind = kind;
            t._scale = Mathf.Max(0.1f, scale);
            t.Build();
            t._home = go.transform.localPosition;
            return t;
        }

        void OnEnable() { if (!_all.Contains(this)) _all.Add(this); }
        void OnDisable() { _all.Remove(this); }

        void Build()
        {
            var face = kind == Kind.Friendly ? new Color(0.3f, 0.5f, 0.95f) : kind == Kind.Hostile ? new Color(0.85f, 0.2f, 0.18f)
                : kind == Kind.Plate ? new Color(0.7f, 0.7f, 0.72f) : new Color(0.95f, 0.93f, 0.85f);
            var post = GameObject.CreatePrimitive(PrimitiveType.Cube);
            post.transform.SetParent(transform, false);
            post.transform.localScale = new Vector3(0.06f, PostH, 0.06f) * _scale;
            post.transform.localPosition = Vector3.up * PostH * 0.5f * _scale;
            _hinge = new GameObject("hinge").transform;
            _hinge.SetParent(transform, false);
            _hinge.localPosition = Vector3.up * PostH * _scale;
            var board = GameObject.CreatePrimitive(kind == Kind.Bullseye || kind == Kind.Plate ? PrimitiveType.Cylinder : PrimitiveType.Cube);
            _board = board.transform;
            _board.SetParent(_hinge, false);
            _board.localPosition = Vector3.up * BoardH * 0.5f * _scale;
            _board.localRotation = kind == Kind.Bullseye || kind == Kind.Plate ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
            _board.localScale = kind == Kind.Bullseye || kind == Kind.Plate ? new Vector3(BoardW, 0.02f, BoardW) * _scale : new Vector3(BoardW, BoardH, 0.03f) * _scale;
            board.GetComponent<Renderer>().material.color = face;
            ChangedAt = Time.time;
        }

        void Update()
        {
            if (slideHalf <= 0f || slideSpeed <= 0f || !Up) return;
            _slide += slideSpeed * Time.deltaTime;
            // Back and forth across the rail: a triangle wave over the whole width.
            float x = Mathf.PingPong(_slide + slideHalf, slideHalf * 2f) - slideHalf;
            transform.localPosition = _home + transform.localRotation * Vector3.right * x;
        }

        public void Raise()
        {
            Up = true; Hit = false; ChangedAt = Time.time;
            if (_hinge != null) _hinge.localRotation = Quaternion.identity;
        }

        public void Lower()
        {
            Up = false; ChangedAt = Time.time;
            if (_hinge != null) _hinge.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        }

        /// <summary>How good a shot landing at <paramref name="at"/> is, 0 to 1.</summary>
        float ScoreAt(Vector3 at)
        {
            // A target put on a thing of its own (the store fire's padlock) has no board: its own frame.
            Vector3 l = (_board != null ? _board : transform).InverseTransformPoint(at);
            switch (kind)
            {
                case Kind.Bullseye:
                    // The board is a disc of radius 0.5 in its own space: 1 in the middle, falling by rings.
                    float r = new Vector2(l.x, l.z).magnitude / 0.5f;
                    return Mathf.Clamp01(1f - Mathf.Floor(r * 10f) / 10f);
                case Kind.Plate: return 1f;
                default:
                    // A figure: the head is the top fifth of the board.
                    return l.y > 0.3f ? 1f : 0.7f;
            }
        }

        void TakeShot(Vector3 at, SwingGunner.Weapon weapon)
        {
            if (!Up || Hit) return;
            if (roundsOff) { Shrugged?.Invoke(this); return; }
            float score = ScoreAt(at);
            Hit = true;
            Lower();
            Struck?.Invoke(this, score, at, weapon);
        }

        /// <summary>A shot found a collider: if it is a target's board, that target takes it.</summary>
        public static bool TryStrike(Collider c, Vector3 at, SwingGunner.Weapon weapon)
        {
            if (c == null) return false;
            var t = c.GetComponentInParent<SwingRangeTarget>();
            if (t == null) return false;
            t.TakeShot(at, weapon);
            return true;
        }

        /// <summary>A blast: every standing target within its reach goes down, scored by how near it was.</summary>
        public static void Blast(Vector3 at, float radius)
        {
            if (radius <= 0f) return;
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var t = _all[i];
                if (t == null || !t.Up || t.Hit) continue;
                float d = Vector3.Distance(t.Centre, at);
                if (d > radius || t.room.HasValue && !t.room.Value.Contains(at)) continue;
                t.Hit = true;
                t.Lower();
                t.Blown?.Invoke(t, Mathf.Clamp01(1f - d / radius), at);
            }
        }
    }
}
