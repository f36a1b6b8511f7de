using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// <para>The shark that takes a man in the water: it rises under him, holds him and drags
    /// him down, then lets the caller put him back (<see cref="Attack"/>). A fin stalks a
    /// swimmer without the suit first (<see cref="Stalk"/>), the story's pools are sharks'
    /// water (<see cref="Pool"/>), and at the lair's end they take the last man in a ring of
    /// fins (<see cref="TakeEndingActor"/>).</para>
    /// <para>It also owns the shark's shape: the loft table (z, half width, half height, centre
    /// height per row, tail to nose, model units), the colours and the body and jaw meshes the
    /// other sharks are built from.</para>
    /// </summary>
    public sealed class SwingShark : MonoBehaviour
    {
        public enum Species { GreatWhite, SandTiger }

        public static readonly float[,] Loft =
        {
            { -3.30f, 0.05f, 0.08f, 0.15f },
            { -2.75f, 0.14f, 0.20f, 0.10f },
            { -1.75f, 0.32f, 0.42f, 0.05f },
            { -0.60f, 0.55f, 0.70f, 0.03f },
            { 0.65f, 0.62f, 0.78f, 0.02f },
            { 1.85f, 0.48f, 0.60f, -0.02f },
            { 2.45f, 0.30f, 0.40f, -0.05f },
            { 2.80f, 0.06f, 0.12f, -0.05f },
        };
        public static readonly Vector3 JawHinge = new Vector3(0f, -0.28f, 2.15f);
        public static readonly Color SlateColour = new Color(0.33f, 0.38f, 0.43f);
        public static readonly Color BellyColour = new Color(0.9f, 0.9f, 0.88f);
        public static readonly Color InkColour = new Color(0.04f, 0.04f, 0.05f);

        const float AttackFor = 3f;          // rise, hold and drag, seconds
        const float EndingFor = 4f;

        static SwingShark _it;
        static readonly Mesh[] _body = new Mesh[2], _jaw = new Mesh[2];
        static Material _skin;

        // The attack on him.
        public static bool Holding { get; private set; }
        static Action _done;
        static float _attackT, _waterY;
        static Transform _shark, _player;
        // The stalking fin, the ending's ring, the seized civs and the pool.
        static float _stalkUntil;
        static Transform _fin;
        static SwingActor _ending;
        static Action _endingDone;
        static float _endingT;
        static readonly List<Transform> _ring = new List<Transform>();
        static readonly List<(Transform who, float at)> _seized = new List<(Transform, float)>();
        static Func<Vector3, bool> _poolIn;
        static float _poolY;
        static Action<SwingOpponent> _poolTook;

        /// <summary>No attack, no ending and no seizure under way.</summary>
        public static bool Free => !Holding && _ending == null && _seized.Count == 0;

        static SwingShark It()
        {
            if (_it != null) return _it;
            var go = new GameObject("~SwingShark") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            return _it = go.AddComponent<SwingShark>();
        }

        public static Material SkinMaterial => _skin ??= new Material(Shader.Find("Standard")) { name = "Shark skin (vertex colours)" };

        static Transform Body(string name, Vector3 at, float yaw)
        {
            Meshes(out Mesh body, out Mesh jaw);
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(It().transform, false);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            go.GetComponent<MeshFilter>().sharedMesh = body;
            go.GetComponent<MeshRenderer>().sharedMaterial = SkinMaterial;
            var j = new GameObject("Jaw", typeof(MeshFilter), typeof(MeshRenderer));
            j.transform.SetParent(go.transform, false);
            j.transform.localPosition = JawHinge;
            j.GetComponent<MeshFilter>().sharedMesh = jaw;
            j.GetComponent<MeshRenderer>().sharedMaterial = SkinMaterial;
            return go.transform;
        }

        /// <summary>
        /// A shark takes him at me, in water whose surface is at waterY: false when one cannot
        /// (one already has him, or there is no him); else done runs when it lets go.
        /// </summary>
        public static bool Attack(Vector3 me, float waterY, Action done)
        {
            if (Holding) return false;
            var motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor == null) return false;
            It();
            _player = motor.transform;
            _done = done; _waterY = waterY; _attackT = 0f;
            Holding = true;
            Stop(ref _fin);
            _shark = Body("Shark", me + Vector3.down * 4f, UnityEngine.Random.Range(0f, 360f));
            Debug.Log("[SWING] shark · it has him");
            return true;
        }

        /// <summary>Calls off the attack and the stalking fin; nobody's callback runs.</summary>
        public static void Cancel()
        {
            Holding = false;
            _done = null;
            Stop(ref _shark);
            Stop(ref _fin);
            _stalkUntil = 0f;
        }

        /// <summary>A fin circles him for this many seconds while he paddles without the suit.</summary>
        public static void Stalk(float seconds)
        {
            var motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor == null || Holding) return;
            It();
            _player = motor.transform;
            _stalkUntil = Time.time + seconds;
            if (_fin == null) _fin = Body("Shark (stalking)", motor.transform.position + Vector3.forward * 14f + Vector3.down * 1.2f, 0f);
        }

        /// <summary>The last man is the sharks': fins ring him, then he is gone and done runs. False when they are busy.</summary>
        public static bool TakeEndingActor(SwingActor actor, Action done)
        {
            if (actor == null || !Free) return false;
            It();
            _ending = actor; _endingDone = done; _endingT = 0f;
            Vector3 c = actor.Feet;
            for (int i = 0; i < 3; i++) _ring.Add(Body("Shark (ring " + i + ")", c + Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 9f + Vector3.down * 1.2f, i * 120f + 90f));
            Debug.Log("[SWING] shark · they ring the last man");
            return true;
        }

        /// <summary>The ring of fins goes.</summary>
        public static void Unring()
        {
            foreach (Transform t in _ring) if (t != null) Destroy(t.gameObject);
            _ring.Clear();
        }

        /// <summary>The room's host saw a shark take this civ: she goes under.</summary>
        public static void NetSeize(SwingBystanders.Civ civ)
        {
            if (civ == null || civ.root == null) return;
            It();
            _seized.Add((civ.root, Time.time + 1.5f));
        }

        /// <summary>Water where the sharks take whoever is in it (inPool tells), its surface at waterY; took hears of each man taken.</summary>
        public static void Pool(Func<Vector3, bool> inPool, float waterY, Action<SwingOpponent> took = null)
        {
            _poolIn = inPool; _poolY = waterY; _poolTook = took;
        }

        public static void NoPool()
        {
            _poolIn = null; _poolTook = null;
        }

        static void Stop(ref Transform t)
        {
            if (t != null) Destroy(t.gameObject);
            t = null;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (Holding)
            {
                _attackT += dt;
                if (_shark != null && _player != null)
                {
                    Vector3 mouth = _shark.TransformPoint(JawHinge + Vector3.forward * 0.4f);
                    if (_attackT < 0.6f) _shark.position = Vector3.Lerp(_shark.position, _player.position - (mouth - _shark.position), _attackT / 0.6f);
                    else
                    {
                        _shark.position += (_shark.forward * 3f + Vector3.down * 1.5f) * dt;
                        _player.position = mouth;
                    }
                }
                if (_attackT >= AttackFor)
                {
                    Action done = _done;
                    Cancel();
                    Debug.Log("[SWING] shark · it lets him go " + (_waterY - (_player != null ? _player.position.y : _waterY)).ToString("0.0") + " m down");
                    try { done?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
                }
            }
            if (_fin != null)
            {
                if (Time.time > _stalkUntil || _player == null) Stop(ref _fin);
                else
                {
                    float left = Mathf.Clamp01((_stalkUntil - Time.time) / 10f), a = Time.time * 0.6f;
                    Vector3 c = _player.position, off = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * Mathf.Lerp(5f, 14f, left);
                    _fin.SetPositionAndRotation(new Vector3(c.x + off.x, c.y - 1.2f, c.z + off.z), Quaternion.LookRotation(Vector3.Cross(Vector3.up, off)));
                }
            }
            if (_ending != null)
            {
                _endingT += dt;
                for (int i = 0; i < _ring.Count; i++)
                {
                    if (_ring[i] == null) continue;
                    float a = _endingT * 0.8f + i * 2.094f, r = Mathf.Lerp(9f, 1.5f, _endingT / EndingFor);
                    Vector3 c = _ending.Feet, off = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * r;
                    _ring[i].SetPositionAndRotation(new Vector3(c.x + off.x, c.y - 1.2f, c.z + off.z), Quaternion.LookRotation(Vector3.Cross(Vector3.up, off)));
                }
                if (_endingT >= EndingFor)
                {
                    _ending.Show(false);
                    Action done = _endingDone;
                    _ending = null; _endingDone = null;
                    try { done?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
                }
            }
            for (int i = _seized.Count - 1; i >= 0; i--)
            {
                if (_seized[i].who != null && Time.time < _seized[i].at) continue;
                if (_seized[i].who != null) _seized[i].who.gameObject.SetActive(false);
                _seized.RemoveAt(i);
            }
        }

        // ------------------------------------------------------------ the shape ----
        /// <summary>The body's top at z (model units) for the species: the loft's centre plus its half height.</summary>
        public static float TopAt(Species sp, float z)
        {
            Row(z, out float w, out float h, out float y);
            return y + h * (sp == Species.SandTiger ? 0.9f : 1f);
        }

        // The loft read at z, linearly between rows.
        static void Row(float z, out float w, out float h, out float y)
        {
            int rows = Loft.GetLength(0), k = 0;
            while (k < rows - 2 && z > Loft[k + 1, 0]) k++;
            float t = Mathf.Clamp01(Mathf.InverseLerp(Loft[k, 0], Loft[k + 1, 0], z));
            w = Mathf.Lerp(Loft[k, 1], Loft[k + 1, 1], t);
            h = Mathf.Lerp(Loft[k, 2], Loft[k + 1, 2], t);
            y = Mathf.Lerp(Loft[k, 3], Loft[k + 1, 3], t);
        }

        /// <summary>
        /// The body (rings through the loft, slate over belly, with dorsal, pectorals, tail and
        /// eyes) and the jaw (hinge at its origin), model units, vertex coloured; made once per species.
        /// </summary>
        public static void Meshes(out Mesh body, out Mesh jaw, Species sp = Species.GreatWhite)
        {
            int s = (int)sp;
            if (_body[s] == null)
            {
                float slim = sp == Species.SandTiger ? 0.9f : 1f;
                var v = new List<Vector3>(512); var c = new List<Color>(512); var t = new List<int>(2048);
                const int R = 12, Rows = 16;
                float z0 = Loft[0, 0], z1 = Loft[Loft.GetLength(0) - 1, 0];
                for (int k = 0; k < Rows; k++)
                {
                    float z = Mathf.Lerp(z0, z1, k / (Rows - 1f));
                    Row(z, out float w, out float h, out float y);
                    for (int q = 0; q < R; q++)
                    {
                        float a = q * Mathf.PI * 2f / R;
                        v.Add(new Vector3(Mathf.Sin(a) * w * slim, y + Mathf.Cos(a) * h * slim, z));
                        c.Add(Color.Lerp(BellyColour, SlateColour, Mathf.Clamp01((Mathf.Cos(a) + 0.2f) * 3f)));
                    }
                    if (k == 0) continue;
                    for (int q = 0; q < R; q++)
                    {
                        int a0 = (k - 1) * R + q, a1 = (k - 1) * R + (q + 1) % R, b0 = a0 + R, b1 = a1 + R;
                        t.AddRange(new[] { a0, b0, a1, a1, b0, b1 });
                    }
                }
                void Tri(Vector3 a, Vector3 b, Vector3 d, Color col)
                {
                    int i = v.Count;
                    v.Add(a); v.Add(b); v.Add(d); c.Add(col); c.Add(col); c.Add(col);
                    t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 1 });
                }
                float top = TopAt(sp, 0.1f);
                Tri(new Vector3(0f, top - 0.05f, 0.7f), new Vector3(0f, top + 0.75f * slim, -0.1f), new Vector3(0f, top - 0.05f, -0.5f), SlateColour);
                if (sp == Species.SandTiger) Tri(new Vector3(0f, TopAt(sp, -1.2f), -0.9f), new Vector3(0f, TopAt(sp, -1.2f) + 0.5f, -1.4f), new Vector3(0f, TopAt(sp, -1.6f), -1.6f), SlateColour);
                for (int side = -1; side <= 1; side += 2)
                    Tri(new Vector3(side * 0.45f, -0.3f, 1.0f), new Vector3(side * 1.25f, -0.62f, 0.3f), new Vector3(side * 0.45f, -0.3f, 0.45f), SlateColour);
                Tri(new Vector3(0f, 0.12f, -2.9f), new Vector3(0f, 1.2f * slim, -3.55f), new Vector3(0f, 0.1f, -3.3f), SlateColour);
                Tri(new Vector3(0f, 0.1f, -2.9f), new Vector3(0f, -0.7f * slim, -3.4f), new Vector3(0f, 0.08f, -3.3f), SlateColour);
                for (int side = -1; side <= 1; side += 2)
                    Tri(new Vector3(side * 0.29f, 0.05f, 2.3f), new Vector3(side * 0.27f, 0.11f, 2.22f), new Vector3(side * 0.29f, 0.05f, 2.16f), InkColour);
                _body[s] = Build("Shark " + sp, v, c, t);

                var jv = new List<Vector3> { new Vector3(-0.22f, 0f, 0f), new Vector3(0.22f, 0f, 0f), new Vector3(0f, -0.08f, 0.55f), new Vector3(0f, -0.18f, 0.1f) };
                var jc = new List<Color> { BellyColour, BellyColour, BellyColour, BellyColour };
                var jt = new List<int> { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 };
                _jaw[s] = Build("Shark jaw " + sp, jv, jc, jt);
            }
            body = _body[s];
            jaw = _jaw[s];
        }

        static Mesh Build(string name, List<Vector3> v, List<Color> c, List<int> t)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
