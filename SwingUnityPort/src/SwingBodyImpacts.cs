using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// What bodies sound like and feel when things hit them: the thud of a ragdoll stopped hard,
    /// a thrown body striking others and landing, rounds into animals and flocks, the calls of
    /// hurt and dying animals, and heavy landings that shake the men standing near and bounce
    /// the ones lying there.
    /// </summary>
    public static class SwingBodyImpacts
    {
        const float U = 6.76f;

        /// <summary>An animal's voice: the sounds it makes hurt, dying and flying, how far it carries and how it scales.</summary>
        public sealed class Calls
        {
            public string hurt, death, air;
            public float near = 10f, pitch = 1f, refKg = 80f, scale = 1f;
        }

        /// <summary>What a ragdoll brain's ears remember: each node's last speed and when it may thud again.</summary>
        internal sealed class Ears
        {
            public Vector3[] was;
            public float quietUntil;

            /// <summary>A new fall begins: the speeds it had before it fell are forgotten.</summary>
            public void Begun()
            {
                was = null;
                quietUntil = 0f;
            }
        }

        static readonly Dictionary<string, Calls> _calls = new Dictionary<string, Calls>();
        static readonly Calls Plain = new Calls { hurt = "animal_hurt", death = "animal_death" };

        /// <summary>Gives the animals of this name their calls; null leaves them silent.</summary>
        public static void CallsFor(string what, Calls calls)
        {
            if (!string.IsNullOrEmpty(what)) _calls[what] = calls;
        }

        static Calls Of(SwingGoreBody g)
        {
            if (g == null) return null;
            return g.what != null && _calls.TryGetValue(g.what, out Calls c) ? c : Plain;
        }

        static void Call(SwingGoreBody g, string name, Calls c, float loud)
        {
            if (c == null || string.IsNullOrEmpty(name) || g.root == null) return;
            float pitch = c.pitch * Mathf.Clamp(Mathf.Pow(c.refKg / Mathf.Max(0.05f, g.plan.kg), 0.125f), 0.6f, 1.6f);
            SwingSfx.Animal(name, g.root.position, Mathf.Clamp01(loud) * c.scale, c.near * c.scale, pitch, 0.35f);
        }

        /// <summary>An animal hurt by force (0..1).</summary>
        public static void AnimalHurt(SwingGoreBody g, float force)
        {
            Calls c = Of(g);
            if (c != null && force > 0.02f) Call(g, c.hurt, c, 0.45f + 0.55f * force);
        }

        /// <summary>An animal's dying call.</summary>
        public static void AnimalDied(SwingGoreBody g)
        {
            Calls c = Of(g);
            if (c != null) Call(g, c.death, c, 1f);
        }

        /// <summary>A round into an animal body: the wet strike, as loud as the hole is big.</summary>
        public static void Round(SwingGoreBody body, Vector3 at, Vector3 dir, float hole)
        {
            if (body == null) return;
            SwingSfx.BodyImpact("bullet_body", at, Mathf.Clamp(0.4f + hole * 0.3f, 0.3f, 1f), 6f, 1f, 1f, 0.08f, 0f);
        }

        /// <summary>A round into one of a flock (a bird or fish of radius r): a small strike, higher for small ones.</summary>
        public static void RoundIntoFlock(Vector3 at, Vector3 dir, float hole, float r)
        {
            SwingSfx.BodyImpact("bullet_body", at, Mathf.Clamp(0.2f + hole * 0.2f, 0.15f, 0.7f), 4f, Mathf.Clamp(0.25f / Mathf.Max(0.02f, r), 0.8f, 2f), 1f, 0.1f, 0f);
        }

        /// <summary>
        /// Each ragdoll step: a node whose speed was cut hard since the last step struck something,
        /// and the body thuds, as loud as the cut; then it keeps quiet a moment.
        /// </summary>
        internal static void Felt(SwingRagdollBrain brain, ISwingRagBody b, float h)
        {
            if (brain == null || b == null || h <= 0f) return;
            int n = b.NodeTotal;
            Ears e = brain.ears ??= new Ears();
            if (e.was == null || e.was.Length != n) { e.was = new Vector3[n]; for (int i = 0; i < n; i++) e.was[i] = b.NodeVel(i) / h; return; }
            // Animal bodies move in metres; people in model units.
            float toM = b is SwingRigRagdoll r && r.Plan != null ? 1f : 1f / U;
            float most = 0f; int at = -1;
            for (int i = 0; i < n; i++)
            {
                Vector3 v = b.NodeVel(i) / h;
                float cut = (e.was[i] - v).magnitude * toM;
                if (cut > most) { most = cut; at = i; }
                e.was[i] = v;
            }
            if (at < 0 || most < 4f || Time.time < e.quietUntil) return;
            e.quietUntil = Time.time + 0.22f;
            SwingSfx.BodyImpact(most > 12f ? "body_thud_heavy" : "body_thud", b.NodePos(at) * toM, Mathf.Clamp01(most / 14f), 8f, 1f, 1f, 0.1f, 0f);
        }

        /// <summary>A thrown body (key is who it is) struck another at a speed (m/s).</summary>
        public static void Bodies(SwingRagdollBrain brain, object key, object struck, Vector3 at, float speed, bool alive)
        {
            SwingSfx.BodyImpact("body_thud_heavy", at, Mathf.Clamp01(speed / 16f), 10f, 1f, 1f, 0.08f, 0f);
            if (alive) SwingSfx.PersonHit(struck, at, false, true, true);
            if (key is SwingGoreBody g) { Calls c = Of(g); if (c != null) Call(g, c.air ?? c.hurt, c, 1f); }
            // The thrown body's own thud on this blow is this one.
            if (brain != null) { Ears e = brain.ears ??= new Ears(); e.quietUntil = Time.time + 0.15f; }
        }

        /// <summary>How a thrown body's landing ended: lethal or hurt by sev (0..1), heard at p.</summary>
        public static void Verdict(SwingRagdollBrain brain, object key, bool lethal, float sev, Vector3 p)
        {
            if (key is SwingGoreBody g) { if (lethal) AnimalDied(g); else AnimalHurt(g, sev); }
            else SwingSfx.PersonHit(key, p, lethal, true, true);
            if (brain != null && lethal) brain.alive = false;
        }

        /// <summary>
        /// Something of kg landed at a speed (m/s) at a point (m); feet says it landed on its
        /// feet (the caller gives its own step sound). The ground shakes over a reach that grows
        /// with the energy: men standing in it stagger, men lying in it are bounced.
        /// </summary>
        public static void Landing(Vector3 at, float kg, float speed, bool feet)
        {
            float energy = 0.5f * Mathf.Max(0f, kg) * speed * speed;
            if (energy <= 0f) return;
            float reach = Mathf.Clamp(Mathf.Pow(energy, 1f / 3f) * 0.15f, 1f, 40f);
            if (!feet) SwingSfx.BodyImpact("land_heavy", at, Mathf.Clamp01(reach / 12f), reach * 2f, Mathf.Clamp(1.4f - reach / 40f, 0.6f, 1.2f), 1f, 0.06f, 0f);
            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            if (dir == null) return;
            IReadOnlyList<SwingOpponent> men = dir.Opponents;
            for (int i = 0; i < men.Count; i++)
            {
                SwingOpponent o = men[i];
                if (o == null || SwingOpponentDirector.Off(o) || o.carried) continue;
                Vector3 d = o.N[0].pos / U - at;
                float k = 1f - d.magnitude / reach;
                if (k <= 0f) continue;
                if (o.state == "stand")
                {
                    float m = Mathf.Max(0.01f, Mathf.Sqrt(d.x * d.x + d.z * d.z));
                    o.staggerT = o.staggerDur * k; o.staggerX = d.x / m * 1.2f * k; o.staggerZ = d.z / m * 1.2f * k;
                }
                else if (o.state == "ragdoll" || o.state == "dead")
                {
                    float up = 3f * k * U / 60f;
                    for (int j = 0; j < o.N.Length; j++) o.N[j].prev.y -= up;
                    o.corpseSleeping = false;
                }
            }
        }
    }
}
