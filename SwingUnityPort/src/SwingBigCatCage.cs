using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A big-cat cage: a steel frame, round bars down the sides and across the front end, a padlock
    /// and a barred door hinged at the floor. Bars and panels carry their own BoxColliders, so the
    /// player stops at the mesh.
    ///
    /// The trailer version stands on a raised deck with four wheels, tail lamps and a drawbar, and
    /// can be towed behind a hitch point.
    ///
    /// Built at runtime entirely out of SwingPrimitives.Create.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class SwingBigCatCage : MonoBehaviour
    {
        /// <summary>Footprint: 2.0m x 3.3m, the bars down the long side.</summary>
        public const float Length = 3.30f, Width = 2.00f, Height = 1.95f, DeckHeight = 0.72f, SkidHeight = 0.16f;

        /// <summary>Length of the trailer's drawbar.</summary>
        public const float Drawbar = 2.60f;

        const float U = 6.76f;

        internal static readonly List<SwingBigCatCage> Cages = new List<SwingBigCatCage>(8);

        /// <summary>
        /// To the camera a cage is all bars and air: the bar colliders do not block the view.
        /// The frame around them does.
        /// </summary>
        public static bool SeeThrough(Collider c)
        {
            // && binds tighter than ||, so the creature check applies to every collider, not only
            // to ones named as bars.
            return c != null && ((c.name == "Bars" || c.name == "Front bars") && c.GetComponentInParent<SwingBigCatCage>() != null
                || SwingZooCreatures.SeeThrough(c));
        }

        public bool Opened { get; private set; }
        public bool OnWheels { get; private set; }
        public bool lockShootable; // hit the padlock and it comes off

        /// <summary>Fires when the door comes open, with whether the padlock was shot off.</summary>
        public Action<SwingBigCatCage, bool> opened;
        public SwingBigCat Cat { get; private set; }

        /// <summary>Clears the list of cages left over from a previous run.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { Cages.Clear(); }
        /// <summary>
        /// The Contains check keeps a re-enabled cage from being listed twice.
        /// </summary>
        void OnEnable() { if (!Cages.Contains(this)) Cages.Add(this); }
        void OnDisable() { Cages.Remove(this); }

        /// <summary>
        /// The walkable height at a point: the cage floor inside the footprint, and the ramp the
        /// open door makes down to the road behind it.
        /// </summary>
        internal bool SurfaceAt(Vector3 p, out float y)
        {
            y = 0f;
            Vector3 l = transform.InverseTransformPoint(p);
            float halfW = Width * .5f, half = Length * .5f;
            float deck = Floor;
            if (Mathf.Abs(l.x) > halfW) return false;
            float loc;
            // Inside the footprint the surface is the top of the straw, which sits .012 above the
            // deck.
            if (l.z >= -half && l.z <= half) loc = deck + .012f;
            else if (l.z < -half && _swing > .9f)
            {
                // The open door as a ramp from the floor down to the road.
                float slope = Mathf.Sqrt(Mathf.Max(.01f, 3.8025f - deck * deck));
                // The ramp is the door laid from the floor edge down to the road. Its horizontal
                // run is sqrt(Height² − deck²); 3.8025 is Height squared (1.95²). On wheels that
                // is sqrt(3.8025 − 0.5184) ≈ 1.81 m, and on skids about 1.94 m. The .01 floor
                // keeps the square root real.
                float t = (-half - l.z) / slope;
                // Past the door's top edge there is no ramp, so the point reports no surface.
                if (t > 1f) return false;
                // The height falls linearly from the deck at the hinge (t = 0) to the road at the
                // top edge (t = 1).
                loc = deck * (1f - t);
            }
            else return false;
            // The local height is taken back through the transform, so a moved or tilted cage
            // still reports world heights.
            y = transform.TransformPoint(new Vector3(l.x, loc, l.z)).y;
            return true;
        }

        /// <summary>Where bars and straw stop, in cage-local height.</summary>
        public float Floor => OnWheels ? DeckHeight : SkidHeight;

        /// <summary>Door plane, outside the cage, for 3D sound.</summary>
        public Vector3 Door => transform.TransformPoint(0f, Floor + .85f, -Length * .5f - .05f);

        /// <summary>Where the cat comes out to, on the road at the back.</summary>
        public Vector3 RampFoot => transform.TransformPoint(0f, 0f, -Length - .30f);

        /// <summary>
        /// One cage, wherever it needs to be. `trailer` puts it on the raised deck and gives it the
        /// drawbar and the wheels.
        /// </summary>
        public static SwingBigCatCage Make(Transform parent, Vector3 pos, Quaternion rot, bool trailer = false)
        {
            var go = new GameObject((trailer ? "Cage trailer" : "Big cat cage") + "~nomerge");
            if (parent != null) go.transform.SetParent(parent, true);
            go.transform.SetPositionAndRotation(pos, rot);
            var c = go.AddComponent<SwingBigCatCage>();
            c.OnWheels = trailer;
            c.Build();
            SwingReplay.Keep(go.transform);
            return c;
        }

        static Material _steel, _rust, _floorMat, _tyre, _lamp, _brass;
        static void Materials()
        {
            Material M(string n, Color c, float gloss, float metal)
            {
                var m = new Material(Shader.Find("Standard")) { name = n, color = c };
                m.SetFloat("_Glossiness", gloss); m.SetFloat("_Metallic", metal);
                return m;
            }
            // The materials are static and made once, then shared by every cage.
            if (_steel != null) return;
            _steel      = M("Cage bars", new Color(.36f, .40f, .42f), .62f, .85f);
            _rust       = M("Cage frame", new Color(.22f, .27f, .17f), .30f, .30f);
            _floorMat   = M("Cage floor", new Color(.46f, .37f, .22f), .10f, 0f);
            _tyre       = M("Cage tyre", new Color(.04f, .04f, .045f), .20f, 0f);
            _brass      = M("Cage padlock", new Color(.85f, .66f, .25f), .80f, .9f);
            _lamp       = M("Cage tail lamp", new Color(.80f, .08f, .06f), .50f, 0f);
            // A tail lamp is a lit thing.
            _lamp.EnableKeyword("_EMISSION");
            _lamp.SetColor("_EmissionColor", new Color(1.4f, .08f, .05f));
        }

        /// <summary>One panel of the cage. Solid ones take a BoxCollider on themselves.</summary>
        Transform Box(Transform under, float x0, float x1, float y0, float y1, float z0, float z1, Material m, bool solid, string name)
        {
            var t = SwingPrimitives.Create(under, name, PrimitiveType.Cube, m);
            t.localPosition = new Vector3((x0 + x1) * .5f, (y0 + y1) * .5f, (z0 + z1) * .5f);
            t.localScale = new Vector3(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0), Mathf.Abs(z1 - z0));
            if (solid) t.gameObject.AddComponent<BoxCollider>();
            return t;
        }

        /// <summary>The bars, wheels and shackle are cylinders.</summary>
        void Round(Transform under, Vector3 at, Vector3 scale, Vector3 euler, Material m, string name)
        {
            var t = SwingPrimitives.Create(under, name, PrimitiveType.Cylinder, m);
            t.localPosition = at;
            t.localScale = scale;
            t.localRotation = Quaternion.Euler(euler);
        }

        void Build()
        {
            Materials();
            float deck = Floor, halfW = Width * .5f, half = Length * .5f, top = deck + Height;

            var me = transform;
            Box(me, -halfW, halfW, deck - .14f, deck, -half, half, _rust, true, "Floor");           // the sheet under the straw
            Box(me, -halfW + .10f, halfW - .10f, deck, deck + .012f, -half + .10f, half - .10f, _floorMat, false, "Straw");
            Box(me, -halfW, halfW, top, top + .08f, -half, half, _rust, true, "Roof");

            foreach (float s in new[] { -1f, 1f })
            {
                float x = s * (halfW - .04f);
                foreach (float z in new[] { -half + .05f, 0f, half - .05f })
                    Box(me, x - .05f, x + .05f, deck, top, z - .05f, z + .05f, _rust, true, "Post");
                // Along the side bars start at −1.45 and step .17 while below 1.55, which gives 18
                // bars per side.
                for (float z = -half + .20f; z < half - .10f; z += .17f)
                    Round(me, new Vector3(x, deck + Height * .5f, z), new Vector3(.035f, Height * .5f, .035f), Vector3.zero, _steel, "Bar");
                Box(me, x - .03f, x + .03f, deck + .90f, deck + .96f, -half, half, _steel, false, "Rail");
                // A single thin box stands in for every bar on a side. The name "Bars" is what
                // SeeThrough looks for.
                var hit = new GameObject("Bars").AddComponent<BoxCollider>();
                hit.transform.SetParent(me, false);
                hit.center = new Vector3(x, deck + Height * .5f, 0f);
                hit.size = new Vector3(.05f, Height, Length);
            }
            // Across the front the bars run from −.80 in steps of .17 while below .90, which gives
            // 10 bars.
            for (float x = -halfW + .20f; x < halfW - .10f; x += .17f)                             // the front end has no door, just bars
                Round(me, new Vector3(x, deck + Height * .5f, half - .05f), new Vector3(.035f, Height * .5f, .035f), Vector3.zero, _steel, "Bar");
            // The name "Front bars" is matched by SeeThrough, so the camera sees through this
            // collider.
            var door = new GameObject("Front bars").AddComponent<BoxCollider>();
            door.transform.SetParent(me, false);
            door.center = new Vector3(0f, deck + Height * .5f, half - .05f);
            door.size = new Vector3(halfW * 2f, Height, .05f);

            // The door: hinged at the floor on -Z.
            _door = new GameObject("Door").transform;
            _door.SetParent(me, false);
            // The door's origin is the hinge at floor height on the back edge. Everything under it
            // is built standing upright from y = 0.
            _door.localPosition = new Vector3(0f, deck, -half);
            Box(_door, -halfW + .06f, halfW - .06f, 0f, .10f, -.03f, .03f, _rust, true, "Door foot");
            Box(_door, -halfW + .06f, halfW - .06f, Height - .12f, Height - .02f, -.03f, .03f, _rust, true, "Door head");
            // The door bars span from the foot to the head, so they are shorter than Height by the
            // .12 of the foot.
            for (float x = -halfW + .22f; x < halfW - .12f; x += .17f)                             // bars from the door foot to the door head
                Round(_door, new Vector3(x, Height * .5f, 0f), new Vector3(.035f, (Height - .12f) * .5f, .035f), Vector3.zero, _steel, "Door bar");

            _lock = new GameObject("Padlock").transform;
            _lock.SetParent(me, false);
            _lock.localPosition = new Vector3(0f, deck + .85f, -half - .08f);
            Box(_lock, -.10f, .10f, -.12f, .08f, -.04f, .04f, _brass, false, "Lock");
            Round(_lock, new Vector3(0f, .13f, 0f), new Vector3(.14f, .02f, .14f), new Vector3(90f, 0f, 0f), _steel, "Shackle");

            if (OnWheels)
            {
                foreach (float s in new[] { -1f, 1f })
                {
                    foreach (float z in new[] { -.75f, .20f })
                    {
                        Round(me, new Vector3(s * (halfW + .12f), .40f, z), new Vector3(.80f, .13f, .80f), new Vector3(0f, 0f, 90f), _tyre, "Wheel");
                        Round(me, new Vector3(s * (halfW + .26f), .40f, z), new Vector3(.36f, .02f, .36f), new Vector3(0f, 0f, 90f), _steel, "Hub");
                    }
                    // The tail lamps sit just under the deck, on the back face.
                    Box(me, s * .75f - .12f, s * .75f + .12f, deck - .13f, deck - .01f, -half - .06f, -half, _lamp, false, "Tail lamp");
                    // The drawbar: two tubes angled in toward the coupling.
                    var bar = Box(me, -.05f, .05f, .5f, .6f, half, half + Drawbar - 1f, _rust, false, "Drawbar");
                    // This overrides the centre Box gave. Only the size is kept: 1.6 m long
                    // (Drawbar − 1).
                    bar.localPosition = new Vector3(s * .32f, .55f, half + .8f);
                    // Turning each tube inward by 21° makes the pair meet toward the coupling.
                    bar.localRotation = Quaternion.Euler(0f, -s * 21f, 0f);
                }
                Box(me, -.07f, .07f, .48f, .62f, half + 1.30f, half + Drawbar - .5f, _steel, false, "Coupling");
            }
            else
            {
                // A couple of thick skids from front to back.
                foreach (float s in new[] { -.70f, .70f })
                    Box(me, s - .09f, s + .09f, 0f, deck - .14f, -half, half, _rust, false, "Skid");
            }
        }

        Transform _door, _lock;
        float _swing;     // 0 shut, 1 swung wide -- eased
        bool _loading;    // held open, padlock off -- the cat is walking in

        /// <summary>The cat in, penned on the straw. `pace` walks him to and fro; otherwise he lies down.</summary>
        public void Put(SwingBigCat cat, bool pace = true)
        {
            if (cat == null) return;
            Cat = cat;
            // The cat stands on the straw top, at Floor + .012.
            cat.Ride(transform, new Vector3(0f, Floor + .012f, 0f), 0f);
            // He paces along Z between −.38 and +.38, centred on the floor.
            if (pace) cat.Pace(new Vector3(0f, Floor + .012f, -.38f), new Vector3(0f, Floor + .012f, .38f));
            else cat.Do(SwingBigCat.Doing.Lie);
        }

        /// <summary>
        /// The cat out: through the door, down to the road at the back and on along the marks.
        /// Nothing if he is not in here or is down.
        /// </summary>
        public void Release(IList<Vector3> marks, bool run)
        {
            var c = Cat;
            if (c == null || c.Down) return;
            // Cat is cleared before the cat is sent off, so the cage no longer counts him as
            // inside.
            Cat = null;
            c.Off();
            // The route leads from just inside the door, then down to the ramp foot, then along
            // the marks. The capacity covers those two lead points plus the marks.
            var route = new List<Vector3>(marks.Count + 2) { transform.TransformPoint(0f, Floor, -Length * .5f + .20f), RampFoot };
            for (int i = 0; i < marks.Count; i++) route.Add(marks[i]);
            c.Walk(route, run);
        }

        /// <summary>The padlock off: the door eases open. `shot` tells whether the padlock was shot off.</summary>
        public void Open(bool shot = false)
        {
            // Later calls are ignored, so the sound and the opened event fire once until Shut.
            if (Opened) return;
            Opened = true;
            // The cat is spared only when the padlock was shot off.
            if (shot && Cat != null) Cat.Spare(.4f);
            if (_lock != null) _lock.gameObject.SetActive(false);
            SwingSfx.Animal("cage_door", Door, 1f, 10f, 1f, .30f);
            opened?.Invoke(this, shot);
        }

        /// <summary>The door held open while the cat is walked in: padlock off, door up.</summary>
        public void Loading(bool on)
        {
            // Once the door is open, loading can no longer hold it or hide the padlock.
            if (Opened) return;
            _loading = on;
            if (_lock != null) _lock.gameObject.SetActive(!on);
        }

        /// <summary>Shut, padlock fastened, ready for the next round.</summary>
        public void Shut()
        {
            // Shut snaps the door closed at once, without swinging it back.
            Opened = false; _loading = false; _swing = 0f;
            if (_door != null) _door.localRotation = Quaternion.identity;
            if (_lock != null) _lock.gameObject.SetActive(true);
        }

        /// <summary>One pose each frame: the door swinging out on its hinge at the floor.</summary>
        void LateUpdate()
        {
            bool want = Opened || _loading;
            // Shut and at rest is the only state in which the padlock can be shot. The padlock
            // sits at _lock, and a ray passing within .28 of it opens the cage as shot.
            if (!want && _swing <= 0f)
            {
                if (!lockShootable || _loading) return;      // held open: the padlock is off
                SwingBigCat.Ray.Read();                      // shoot the padlock off
                if (SwingBigCat.Ray.Hits(_lock.position, .28f, transform, out _, out _)) Open(true);
                return;
            }
            // The door is posed only while it is moving. Once it settles at 0 or 1, nothing more
            // is written.
            if (_swing != (want ? 1f : 0f))
            {
                // A full swing either way takes 0.55 s.
                _swing = Mathf.MoveTowards(_swing, want ? 1f : 0f, Time.deltaTime / .55f);
                // Angle that lays the door's top edge down on the road.
                float open = 90f + Mathf.Asin(Mathf.Clamp01((Floor) / Height)) * Mathf.Rad2Deg;
                // The open angle is 90° plus asin(deck / Height), which lays the door's top edge
                // on the road. On wheels that is asin(.72 / 1.95) ≈ 21.7°, so 111.7° in all; on
                // skids it is about 94.7°. Squaring _swing starts the door slowly and speeds it
                // up. The angle is negative about X, so the door falls outward toward −Z.
                _door.localRotation = Quaternion.Euler(-open * _swing * _swing, 0f, 0f);
            }
        }

        /// <summary>
        /// The towing vehicle pulls the cage along behind it: the hitch is a point, the cage stays a
        /// fixed distance behind it on the line between them, on the street surface.
        /// </summary>
        public void Tow(Vector3 hitch, float dt)
        {
            const float gap = 3.75f;   // hitch to cage centre
            var back = transform.position - hitch;
            back.y = 0f;
            // If the hitch sits right above the cage centre, the flat offset is near zero and
            // cannot be normalised. The cage then keeps its current heading.
            if (back.sqrMagnitude < .0001f) back = -transform.forward;
            var dir = back.normalized;
            // The cage stays 3.75 m behind the hitch along the flat line between them, whatever
            // the hitch's height.
            var pos = hitch + dir * gap;
            // The street height is asked for in coordinates scaled by U, and the answer is divided
            // back by U.
            pos.y = SwingCityBoxes.StreetSurfaceHeightAt(pos.x * U, pos.z * U) / U;
            // Placed directly, without damping.
            transform.SetPositionAndRotation(pos, Quaternion.LookRotation(-dir, Vector3.up));
        }
    }
}
