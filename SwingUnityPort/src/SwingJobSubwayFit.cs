using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// What the subway hijack fits to the held train: a sliding door at each gangway that opens
    /// for whoever comes up to it, the door at the back of the front car chained shut, and
    /// blockers along the cars' sides while their doors are held. The cars behind the front car
    /// can be shifted away from it (Shift), and their fittings go with them.
    /// </summary>
    internal sealed class SwingJobSubwayFit
    {
        private const float U = 6.76f;
        private const float DoorW = 1.0f, DoorH = 2.0f, DoorT = 0.08f;   // world metres, chosen for a gangway door
        private const float SlideBy = 0.95f, OpenReach = 2.0f, OpenFor = 0.5f;

        private readonly int _station;
        private readonly bool _villain;
        private Transform _root;
        private Material _steel, _chain;

        private sealed class Part
        {
            public Transform t;
            public int car;
            public Vector3 home;
            public bool door, chained;
            public float open;
        }
        private readonly List<Part> _parts = new List<Part>(16);
        private readonly List<Transform> _sides = new List<Transform>(8);
        private float _shift;
        private Part _chainedDoor;

        public SwingJobSubwayFit(int station, bool villain)
        {
            _station = station;
            _villain = villain;
        }

        private static SwingStationSpec.Train T => SwingSubway.Spec.train;
        private int Last => T.carCount - 1;

        /// <summary>The chained door at the back of the front car, in the world; zero before it is built.</summary>
        public Vector3 ChainedAt => _chainedDoor != null && _chainedDoor.t != null ? _chainedDoor.t.position : Vector3.zero;

        /// <summary>The middle of the gangway door from car g into the car ahead, at the floor.</summary>
        public Vector3 DoorAt(int g)
        {
            return SwingSubwayTrain.HeldPoint(_station, g, 0f, 0f, T.carLength * 0.5f + T.carGap * 0.5f)
                + Vector3.forward * (g < Last ? _shift : 0f);
        }

        public void Build()
        {
            Strike();
            _root = new GameObject("~Subway job, the train's fittings~nomerge").transform;
            _steel = SwingLairKit.Std("Subway gangway door", new Color(0.55f, 0.57f, 0.58f), 0.5f, 0.6f);
            _chain = SwingLairKit.Std("Subway door chain", new Color(0.32f, 0.32f, 0.33f), 0.5f, 0.9f);
            for (int g = 0; g < Last; g++)
            {
                Vector3 at = DoorAt(g) + Vector3.up * DoorH * 0.5f;
                // The door at the back of the front car belongs to the front car: it stays when the
                // cars behind are let go.
                bool chained = g == Last - 1;
                var t = SwingLairKit.Box(_root, at, new Vector3(DoorW, DoorH, DoorT), _steel, true, 0f, chained ? "Gangway door, chained" : "Gangway door");
                var p = new Part { t = t, car = chained ? Last : g, home = at, door = true, chained = chained };
                _parts.Add(p);
                if (!chained)
                    continue;
                _chainedDoor = p;
                var chain = SwingLairKit.Box(_root, at + new Vector3(0f, 0.1f, -DoorT), new Vector3(DoorW * 0.9f, 0.06f, 0.05f), _chain, false, 0f, "Door chain");
                _parts.Add(new Part { t = chain, car = Last, home = chain.position });
            }
            // One blocker along each side of each car, the height of the car.
            float half = T.carWidth * 0.5f / U, len = T.carLength / U, high = T.carHeight / U;
            for (int c = 0; c <= Last; c++)
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 at = SwingSubwayTrain.HeldPoint(_station, c, 0f, 0f, 0f) + new Vector3(side * half, high * 0.5f, 0f);
                    var t = new GameObject("Side doors held").transform;
                    t.SetParent(_root, false);
                    t.position = at;
                    t.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, high, len);
                    _sides.Add(t);
                    _parts.Add(new Part { t = t, car = c, home = at });
                }
            // Under the train's root, so the fittings ride with the train; homes are kept in the root's frame.
            _root.SetParent(SwingSubwayTrain.TrainRoot(_station), true);
            foreach (var p in _parts)
                p.home = _root.InverseTransformPoint(p.home);
            Reset();
            Debug.Log($"[SWING] job · the subway hijack: fitted {Last} gangway doors, the front one chained ({(_villain ? "villain" : "hero")})");
        }

        /// <summary>Everything back as built: doors shut, the chain on, the side doors held, nothing shifted.</summary>
        public void Reset()
        {
            foreach (var p in _parts)
                p.open = 0f;
            Shift(0f);
            SideDoors(true);
        }

        /// <summary>Holds the cars' side doors (blocked) or lets them be walked through.</summary>
        public void SideDoors(bool held)
        {
            foreach (var t in _sides)
                if (t != null)
                    t.gameObject.SetActive(held);
        }

        /// <summary>Each gangway door but the chained one slides open while he or a walking man is at it.</summary>
        public void Step(float dt, Vector3 me, List<Vector3> walking)
        {
            if (_root == null)
                return;
            foreach (var p in _parts)
            {
                if (!p.door || p.chained || p.t == null)
                    continue;
                Vector3 at = _root.TransformPoint(Home(p));
                bool near = Near(me, at);
                for (int i = 0; i < walking.Count && !near; i++)
                    near = Near(walking[i], at);
                p.open = Mathf.MoveTowards(p.open, near ? 1f : 0f, dt / OpenFor);
            }
            Pose();
        }

        /// <summary>The cars behind the front car stand z metres along the track from home; their fittings with them.</summary>
        public void Shift(float z)
        {
            _shift = z;
            Pose();
        }

        public void Strike()
        {
            if (_root != null)
                Object.Destroy(_root.gameObject);
            _root = null;
            _parts.Clear();
            _sides.Clear();
            _chainedDoor = null;
            _shift = 0f;
        }

        // In the root's frame: the cars behind move along the track by the shift, in world metres.
        private Vector3 Home(Part p) => p.home + _root.InverseTransformVector(Vector3.forward * (p.car < Last ? _shift : 0f));

        private static bool Near(Vector3 who, Vector3 door)
        {
            Vector3 d = who - door;
            return Mathf.Abs(d.y) < DoorH && new Vector2(d.x, d.z).sqrMagnitude < OpenReach * OpenReach;
        }

        private void Pose()
        {
            if (_root == null)
                return;
            foreach (var p in _parts)
                if (p.t != null)
                    p.t.localPosition = Home(p) + _root.InverseTransformVector(Vector3.right * SlideBy * p.open);
        }
    }
}
