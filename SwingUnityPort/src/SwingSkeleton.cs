namespace Swing.UnityPort
{
    using System.Collections.Generic;
    using UnityEngine;
    using SW = SwingBodyPlan;

    /// <summary>
    /// The skeleton inside every body: modular limb bones and one long spine (head → throat → ribs & spine → pelvis → tail).
    /// Each part of a body plan gets a bone kind plus the weights the pose drives it to fill.
    /// </summary>
    public static class SwingSkeleton
    {
        // kind (bones): the values a part's bone may take; 11 is not used.
        /// <summary>Nothing to interweave for this part.</summary>
        public const int None = 0;
        /// <summary>Modern bones, jointed terms at every range: a limb bone (upper-arm / bicep / femur).</summary>
        public const int Long = 1;
        /// <summary>Modern bones: ribs, spine and breastbone — the ribcage.</summary>
        public const int Ribs = 2;
        /// <summary>Modern bones: a spine.</summary>
        public const int Loin = 3;
        /// <summary>Modern bones: a pelvis — a bird's pelvis under its folded body, or a theropod's hip.</summary>
        public const int Pelvis = 4;
        /// <summary>Modern bones: a skull.</summary>
        public const int Skull = 5;
        /// <summary>Modern bones: spine vertebrae — a neck, or a coiled tail.</summary>
        public const int Vertebrae = 6;
        /// <summary>A ball joint.</summary>
        public const int Ball = 7;
        /// <summary>Modern bones: a paw — heel, foot and toe bones.</summary>
        public const int Paw = 8;
        /// <summary>Modern bones: a skull and snout — a domed skull plus its visible muzzle / beak.</summary>
        public const int Muzzled = 9;
        /// <summary>Modern bones: a shoulder blade or a hip — the scapula seated on the chest at a front leg top, or the pelvis closing a body's back end.</summary>
        public const int Girdle = 10;
        /// <summary>Modern bones with fine ribs: a spine whose ribs run straight along it (a fish body — the ribcage's small cousin, joint-free).</summary>
        public const int FineRibs = 12;
        /// <summary>Modern bones: a skull with tusks; like Muzzled in the jaw, and tusked at the muzzle.</summary>
        public const int Tusked = 13;

        /// <summary>
        /// The cache is keyed by the plan object itself, so a plan whose parts or name change after
        /// its first lookup keeps the table built from the old state.
        /// </summary>
        static readonly Dictionary<SW, Bone[]> _of = new Dictionary<SW, Bone[]>(32);

        /// <summary>
        /// SubsystemRegistration runs before scene load, so a play session started with domain
        /// reload disabled does not reuse tables from the previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _of.Clear();
        }

        /// <summary>The whole plan's bone table, built once per plan (Own and Telegraph ask every frame).</summary>
        public static Bone[] Of(SW plan)
        {
            if (plan == null) return null;
            // A repeat call returns the same array, so a caller that writes into it changes the
            // table every later caller sees.
            if (_of.TryGetValue(plan, out var cached)) return cached;
            var n = plan.Count;
            var tb = new Bone[n];
            string nm = plan.name ?? "";
            // The index probes assume Index returns a negative value when a part name is absent.
            bool caudal = plan.Index("trunk 1") >= 0;          // a body with a trunk
            bool spined = plan.Index("body 1") >= 0 && plan.Index("tail tip") >= 0; // a segmented body ending in a tail tip
            bool anchor = plan.Index("hand L") >= 0;           // a handed body
            // relative bone mass per family (how much BONE the skull of a part carries over the body's own); 0.5 where no reference fits.
            float mass = nm.Contains("crocodile") ? 1.5f
                : nm.Contains("monitor") || nm.Contains("dragon") || nm.Contains("iguana") ? 1.0f
                : nm.Contains("wolf") || nm.Contains("dog") ? 0.85f
                : nm.Contains("bear") ? 0.65f
                : anchor ? 0.22f
                : plan.feathers ? 0.8f
                : plan.swims ? 0.7f
                : spined ? 0.5f
                : caudal ? 0.35f
                : 0.5f;
            // Each part's kind follows the order of these tests: a "trunk " name wins over its
            // Part, then Head, Neck, Tail, Body, Leg, Foot and Wing, and anything else falls back
            // to a long limb bone.
            for (int i = 0; i < n; i++)
            {
                string nm2 = plan.Names[i] ?? "";
                SW.Part pt = plan.Parts[i];
                Bone bn;
                // The 9 cover on a trunk segment goes with kind None, which Name reports as "no
                // bone".
                if (nm2.StartsWith("trunk ")) bn = new Bone(None, 0, 9f);              // trunk segments: no bone
                else if (pt == SW.Part.Head)   bn = new Bone(caudal ? Tusked : Muzzled, mass, 0.14f);  // a trunked body's head is tusked; others muzzled
                else if (pt == SW.Part.Neck)   bn = new Bone(spined ? FineRibs : Vertebrae, 0, spined ? 0.18f : 0.6f);   // a segmented body's neck carries fine ribs; others vertebrae
                else if (pt == SW.Part.Tail)   bn = new Bone(Vertebrae, 0, 0.55f);       // the tail chain: vertebrae coiling down it
                else if (pt == SW.Part.Trunk)
                {
                    // Within Body, spined is tested before swims and before the front and index-0
                    // checks, so a segmented swimmer's body parts all get fine ribs.
                    if (spined) bn = new Bone(FineRibs, 0, 0.18f);        // a segmented body's ribs running along its spine
                    else if (plan.swims) bn = new Bone(Loin, 0, 0.5f);    // a swimmer's body: its spine
                    else if (i == plan.front) bn = new Bone(Ribs, 0, 0.16f);    // the front body — its ribcage
                    else if (i == 0) bn = new Bone(plan.feathers ? Loin : Pelvis, 0, plan.feathers ? 0.45f : 0.3f);  // its pelvis (a bird's is its spine)
                    else bn = new Bone(Loin, 0, 0.5f);                    // the hind body — a spine
                }
                else if (pt == SW.Part.Leg)    // a leg's first bone: a limb bone, or the shoulder-blade/hip girdle where the leg hangs from a trunk
                {
                    // A negative parent means the leg has no parent and gets a limb bone; the
                    // parent index is read only when it is not negative.
                    int par = plan.Parent[i];
                    bn = (par >= 0 && plan.Parts[par] == SW.Part.Trunk) ? new Bone(Girdle, 0, 0.3f) : new Bone(Long, 0.2f, 0.72f);
                }
                else if (pt == SW.Part.Foot)   bn = new Bone(Paw, 0.22f, 0.55f);  // its bone IS the print (kind 8)
                else if (pt == SW.Part.Wing)   bn = new Bone(Long, 0.15f, 0.6f);  // a limb
                else bn = new Bone(Long, 0.1f, 0.7f);                 // arms/tentacles/fingers: a long-jointed limb bone
                tb[i] = bn;
            }
            // The table goes into the cache only after every part is filled, so an exception
            // partway through leaves no partial table behind.
            _of[plan] = tb;
            return tb;
        }

        /// <summary>A part's bone: its skeleton KIND (what the bone is), the weight k the pose drives it to fill, and
        /// cover — how much of the part's measured radius the bone itself carries.</summary>
        public struct Bone { public int kind; public float k, cover; public Bone(int kind, float k, float cover) { this.kind = kind; this.k = k; this.cover = cover; } }

        /// <summary>The human name of a kind (what an author sees below the prompt).</summary>
        public static string Name(int kind)
        {
            // Kind 11 and any other value without a case fall through to the generic "bone".
            switch (kind)
            {
                case None: return "no bone";
                case Long: return "limb bone";
                case Ribs: return "ribs, spine and breastbone";
                case Loin: return "spine";
                case Pelvis: return "pelvis";
                case Skull: return "skull";
                case Vertebrae: return "vertebrae";
                case Ball: return "joint";
                case Paw: return "paw bones";
                case Muzzled: return "skull and jaw";
                case Girdle: return "shoulder blade or hip";
                case FineRibs: return "spine and fine ribs";
                case Tusked: return "skull, jaw and tusks";
                default: return "bone";
            }
        }
    }
}
