// Stand-in for the Unity engine (not Unity): ParticleSystemRenderer, LineRenderer, TrailRenderer, TextMesh and their enums. State only, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Renderer settings live in plain fields and lists, and nothing is drawn. The start and end
    /// width and colour setters rebuild a two-key linear curve or gradient. The trail builds its
    /// point list from its transform only when it is queried.
    /// </summary>
    public class ParticleSystemRenderer : Renderer
    {
        private readonly List<ParticleSystemVertexStream> m_streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderer()
        {
        }

        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode { get; set; } = ParticleSystemSortMode.None;
        public float minParticleSize { get; set; } = 0f;
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; } = 0f;
        public float cameraVelocityScale { get; set; } = 0f;
        public float sortingFudge { get; set; } = 0f;
        public float normalDirection { get; set; } = 1f;
        public Vector3 pivot { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        internal Mesh[] m_meshes = System.Array.Empty<Mesh>();

        public void SetMeshes(Mesh[] meshes) => m_meshes = (Mesh[])meshes.Clone();

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams)
        {
            m_streams.Clear();
            m_streams.AddRange(streams);
        }

        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams)
        {
            streams.Clear();
            streams.AddRange(m_streams);
        }
    }

    public class LineRenderer : Renderer
    {
        private readonly List<Vector3> m_positions = new List<Vector3>();
        private AnimationCurve m_widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        private Gradient m_colorGradient = StandInTwoColorGradient(Color.white, Color.white);

        public LineRenderer()
        {
        }

        public int positionCount
        {
            get => m_positions.Count;
            set
            {
                while (m_positions.Count > value)
                {
                    m_positions.RemoveAt(m_positions.Count - 1);
                }
                while (m_positions.Count < value)
                {
                    m_positions.Add(Vector3.zero);
                }
            }
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;

        public Vector3 GetPosition(int index) => m_positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_positions.Count; i++)
            {
                m_positions[i] = positions[i];
            }
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = System.Math.Min(positions.Length, m_positions.Count);
            m_positions.CopyTo(0, positions, 0, n);
            return n;
        }

        public float startWidth
        {
            get => m_widthCurve.Evaluate(0f);
            set => m_widthCurve = AnimationCurve.Linear(0f, value, 1f, endWidth);
        }

        public float endWidth
        {
            get => m_widthCurve.Evaluate(1f);
            set => m_widthCurve = AnimationCurve.Linear(0f, startWidth, 1f, value);
        }

        public AnimationCurve widthCurve
        {
            get => m_widthCurve;
            set => m_widthCurve = value;
        }

        public float widthMultiplier { get; set; } = 1f;

        public Color startColor
        {
            get => m_colorGradient.Evaluate(0f);
            set => m_colorGradient = StandInTwoColorGradient(value, endColor);
        }

        public Color endColor
        {
            get => m_colorGradient.Evaluate(1f);
            set => m_colorGradient = StandInTwoColorGradient(startColor, value);
        }

        public Gradient colorGradient
        {
            get => m_colorGradient;
            set => m_colorGradient = value;
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public Vector2 textureScale { get; set; } = Vector2.one;
        public bool generateLightingData { get; set; }

        internal static Gradient StandInTwoColorGradient(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            return g;
        }
    }

    public class TrailRenderer : Renderer
    {
        private readonly List<Vector3> m_points = new List<Vector3>();
        private readonly List<float> m_stamps = new List<float>();
        private AnimationCurve m_widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        private Gradient m_colorGradient = LineRenderer.StandInTwoColorGradient(Color.white, Color.white);

        public TrailRenderer()
        {
        }

        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        public AnimationCurve widthCurve
        {
            get => m_widthCurve;
            set => m_widthCurve = value;
        }

        public Gradient colorGradient
        {
            get => m_colorGradient;
            set => m_colorGradient = value;
        }

        public Color startColor => m_colorGradient.Evaluate(0f);
        public Color endColor => m_colorGradient.Evaluate(1f);

        public int positionCount
        {
            // Trail points are sampled only when positionCount or GetPositions runs, so a trail
            // gains at most one point per query and none between queries, unlike Unity, which
            // samples the transform every frame while emitting.
            get { Advance(); return m_points.Count; }
        }

        public int GetPositions(Vector3[] positions)
        {
            Advance();
            int n = System.Math.Min(positions.Length, m_points.Count);
            m_points.CopyTo(0, positions, 0, n);
            return n;
        }

        public void Clear()
        {
            m_points.Clear();
            m_stamps.Clear();
        }

        // Records the transform's path since the last call and drops points older than time.
        private void Advance()
        {
            float now = Time.time;
            if (emitting && enabled && gameObject.activeInHierarchy)
            {
                Vector3 p = transform.position;
                if (m_points.Count == 0 || (p - m_points[m_points.Count - 1]).magnitude >= minVertexDistance)
                {
                    m_points.Add(p);
                    m_stamps.Add(now);
                }
            }
            while (m_stamps.Count > 0 && now - m_stamps[0] > time)
            {
                m_points.RemoveAt(0);
                m_stamps.RemoveAt(0);
            }
        }
    }

    public class TextMesh : Component
    {
        public TextMesh()
        {
        }

        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        internal override void OnStandInAdded()
        {
            if (gameObject.GetComponent<MeshRenderer>() == null)
            {
                gameObject.AddComponent<MeshRenderer>();
            }
        }
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
}
