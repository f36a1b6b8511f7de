using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Blood in the air finding a coat: every drop and spray particle thrown by the gore is
    /// followed until it lands on an animal's furred body (which then wears it, through
    /// CoatDrop) or its time runs out. The body that bled (From) is not stained by its own throw.
    /// </summary>
    public static class SwingCoatBlood
    {
        /// <summary>The body whose blood is being thrown just now; null when it is nobody's.</summary>
        public static SwingGoreBody From;

        struct Drop
        {
            public Vector3 at, vel;
            public float g, life, r;
            public GameObject obj;
            public bool follows;
            public SwingGoreBody from;
        }

        const int Most = 512;
        static readonly List<Drop> _drops = new List<Drop>(Most);

        /// <summary>
        /// Starts following one drop: where it is, how fast it flies, how strongly it falls (times
        /// gravity), how long it may fly (s) and its radius (m). With an object, the drop is where
        /// the object is (its own physics moves it) for as long as the object lives.
        /// </summary>
        public static void Throw(Vector3 at, Vector3 vel, float gravity, float life, float radius, GameObject obj)
        {
            if (life <= 0f || radius <= 0f) return;
            // The oldest drop gives way when too many are in the air.
            if (_drops.Count >= Most) _drops.RemoveAt(0);
            _drops.Add(new Drop { at = at, vel = vel, g = gravity, life = life, r = radius, obj = obj, follows = obj != null, from = From });
        }

        /// <summary>Moves every drop on by dt and lays the ones that touch a coat onto it.</summary>
        public static void Step(float dt)
        {
            if (dt <= 0f || _drops.Count == 0) return;
            List<SwingGoreBody> bodies = SwingAnimals.Bodies;
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                Drop d = _drops[i];
                d.life -= dt;
                if (d.follows)
                {
                    if (d.obj == null) d.life = 0f;
                    else d.at = d.obj.transform.position;
                }
                else
                {
                    d.vel += Physics.gravity * (d.g * dt);
                    d.at += d.vel * dt;
                }
                bool landed = false;
                for (int k = 0; k < bodies.Count && d.life > 0f; k++)
                {
                    SwingGoreBody b = bodies[k];
                    if (b == null || b == d.from || b.Gone || !b.Furred || b.root == null) continue;
                    if ((b.root.position - d.at).sqrMagnitude > 144f) continue;
                    int part = b.NearestPart(d.at, out float miss);
                    if (miss > d.r) continue;
                    b.CoatDrop(d.at, part, d.r);
                    landed = true;
                    break;
                }
                if (landed || d.life <= 0f) _drops.RemoveAt(i);
                else _drops[i] = d;
            }
        }
    }
}
