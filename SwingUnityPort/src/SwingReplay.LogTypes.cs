/*
 * Declares the nested data holders that SwingReplay keeps, and no behaviour of its own. The Log
 * classes pair a capture-time value with a list of timestamps and a matching list of recorded
 * values. The W classes, gathered under WWorld, describe a saved world: textures, meshes,
 * materials, tracks, lights, sky and logs. They refer to each other by int index, with -1 as the
 * usual "none". The structs are small keyframe records; several pack rotation, scale or velocity
 * into 16-bit integers rather than floats.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
public sealed partial class SwingReplay : MonoBehaviour
{
  sealed partial class MatLog
  {
    /// <summary>
    /// ts and ms are separate lists, so code that fills them must keep one timestamp for each
    /// material array. shown starts at -2, which no index into ts can equal.
    /// </summary>
    public readonly List<float> ts = new List<float>(); public readonly List<Material[]> ms = new List<Material[]>();
    public int shown = -2;
  }

  sealed class BlockLog
  {
    public int id; public Renderer r; public MaterialPropertyBlock start, live0; // start = capture-time state (fade floor)
    /// <summary>
    /// bs runs alongside ts, one recorded property block per timestamp, while start and live0 stay
    /// single blocks outside the lists.
    /// </summary>
    public readonly List<float> ts = new List<float>(); public readonly List<MaterialPropertyBlock> bs = new List<MaterialPropertyBlock>();
  }

  sealed class FloatLog
  {
    /// <summary>
    /// id is a long here, while the other logs in this file use an int id. The property is held
    /// both as an int and as a string name.
    /// </summary>
    public long id; public Material m; public int prop; public string name; public float start, live0;
    /// <summary>
    /// vs holds one float per entry of ts; shown starts at -2, as in MatLog.
    /// </summary>
    public readonly List<float> ts = new List<float>(), vs = new List<float>(); public int shown = -2;
  }

  sealed class FadeLog
  {
    public int id; public Transform root;
    public bool live0; public float alpha0; public float shownA = -1; // -1: nothing applied yet
    public readonly List<float> ts = new List<float>(), vs = new List<float>();
  }

  sealed class DrawnLog
  {
    public readonly List<float> ts = new List<float>();
    /// <summary>
    /// Each recorded field has its own list (matrices, two float arrays, a count and vectors)
    /// instead of a list of records.
    /// </summary>
    public readonly List<Matrix4x4[]> ms = new List<Matrix4x4[]>();
    public readonly List<float[]> a = new List<float[]>(), b = new List<float[]>();
    public readonly List<int> n = new List<int>();
    public readonly List<Vector4[]> v = new List<Vector4[]>();
    /// <summary>
    /// outM, outA and outB are single arrays held beside the lists, not entries in them.
    /// </summary>
    public Matrix4x4[] outM; public float[] outA, outB;
  }

  sealed class WTex
  {
    public int w, h; public bool linear; public Color32[] px;
    public int sw; public int sh; // the set size; absent before V49 keeps w/h
    public TextureWrapMode wrap;
    public FilterMode filter;
    public Texture live; // RT stand-in, or a bound .mp4 clip for this slot (created by WriteTextures)
  }

  sealed class WMesh
  {
    public string name; public Vector3[] v, n; public Vector2[] uv; public Color32[] c;
    public int[][] idx; public int[] topo;
    public Mesh live;
  }

  sealed class WMat
  {
    public string shader, name; public int queue; public string[] kw;
    public List<WProp> props = new List<WProp>();
    public Material live;
  }

  sealed class WTrack
  {
    /// <summary>
    /// parent and mesh start at -1, the same "none" value that WProp.tex documents.
    /// </summary>
    public int parent = -1, mesh = -1;
    public int[] mats; public List<WProp> block; public byte shadows; public bool recv; public bool hasR;
    public Key[] k;
  }

  sealed class WSkinMesh
  {
    public int mesh;
    public Matrix4x4[] bind; public BoneWeight[] w; public Vector4[] tan;
    public List<Vector4> uv0; public List<Vector4>[] uv = new List<Vector4>[4];
  }

  sealed class WLook
  {
    /// <summary>
    /// All three indices start at -1, so a look that sets only one of them leaves the others at
    /// "none".
    /// </summary>
    public int mat = -1, trail = -1, mesh = -1;
    public PsLook l; // PS-static looks ride along; everything else is null
    public bool curve; public float mul; public Keyframe[] keys;
  }

  sealed class WLine
  {
    public int[] mats;
    public byte shadows;
    public bool recv;
    public Keyframe[] width;
    public GradientColorKey[] ck;
    public GradientAlphaKey[] ak;
    public LineAlignment align;
    public LineTextureMode texMode;
    public int caps, corners;
    public bool loop;
    public List<LnFrame> f;
    public string colorProp;
  }

  sealed class WFrame
  {
    public float t; public int ps; // -1 = body-only frame, no particle save
    public int count; public CP[] cp;
  }

  sealed class WHoles
  {
    public int track, part, cap;
    public SwingAnatomyFrame frame;
    public Vector4[] start; public float[] bstart;
    public float[] ts; public Vector4[][] vs; public float[][] bs;
  }

  sealed class WLogs
  {
    // Each is a capture-time snapshot plus a live log (absent in v<=26 replays).
    public readonly List<(int ti, int mesh, float[] ts, int[] shown)> meshes = new();
    public readonly List<(int ti, int[] mats, float[] ts, int[][] shown)> mats = new();
    public readonly List<(int ti, List<WProp> start, float[] ts, List<WProp>[] props)> blocks = new();
    public readonly List<(int ti, string block, float prop, float[] ts, float[] vs)> floats = new();
    public readonly List<(int[] tis, float[] ts, float[] vs)> fades = new();
    public readonly List<WHoles> holes = new();
    /// <summary>
    /// The fourth tuple element has no name, so code can only reach it as Item4.
    /// </summary>
    public readonly List<(int mesh, int cap, Vector3[] def, float[], Vector3[][] vs)> shapes = new();
    public readonly List<(string path, Mesh m, Vector3[] v0, Color32[] c0, float[] ts, Vector3[][] vs, Color32[][] cs)> verts = new();
    public readonly List<(int tr, float t, float s)> grows = new(); // CFX xyz growth windows (one per Begin)
  }

  sealed class WWorld
  {
    public float from, to;
    public float[] wT, wG; // world anchor samples across [from,to] (absent in v<=19)
    public bool live;
    public List<WLight> lights;
    public List<WSound> sounds;
    public WSky sky;
    public WEngine engine;
    public readonly List<WTex> tex = new List<WTex>();
    public readonly List<WMesh> meshes = new List<WMesh>();
    public readonly List<WMat> mats = new List<WMat>();
    public readonly List<WTrack> tracks = new List<WTrack>();
    public readonly List<Shot> shots = new List<Shot>();
    public readonly List<WLook> looks = new List<WLook>();
    public readonly List<int> psLook = new List<int>();
    public readonly List<WFrame> frames = new List<WFrame>();
    public readonly List<WLine> lines = new List<WLine>();
    /// <summary>
    /// Unlike the lists around it, logs is not readonly, so the whole WLogs object can be replaced.
    /// </summary>
    public WLogs logs = new WLogs();
    public readonly List<(string idMat, DrawnLog log)> drawn = new();
    public readonly List<(int mesh, int root, int[] bones)> skins = new(); // world skinned mesh instances
    public readonly List<WSkinMesh> skinMeshes = new();
    public readonly List<(int light, int mask)> cookies = new(); // GBufferLit instance cookie slots
    /// <summary>
    /// Each entry pairs a source Texture with the WTex that holds its saved pixels.
    /// </summary>
    public readonly List<(Texture src, WTex raw)> readBack = new(); // synthesized render-target stand-ins (v40+)
  }

  sealed class Lt
  {
    public Light l;
    public int id;
    public LightType type; public float spot, inner, shadowStrength; public int cull;
    public LightShadows shadows; public LightRenderMode mode;
    public Texture cookie;
    /// <summary>
    /// Existing comment applies; the arrays built from f depend on this flag staying set.
    /// </summary>
    public bool logging; // the game may stop writing this light; sticky once so its arrays keep one length
    public LtFrame last; // for dedup while still live
    /// <summary>
    /// f starts with a capacity of 8 frames and grows as frames are added.
    /// </summary>
    public readonly List<LtFrame> f = new List<LtFrame>(8);
    public float seenAt;
    public float sameAt;
    public float next;
    public Light pool;
  }

  sealed class WLight
  {
    public LightType type; public float spot, inner, shadowStrength;
    public int cull; public LightShadows shadows; public LightRenderMode mode;
    public LtFrame[] f;
    public Texture cookie;
  }

  sealed class GLog
  {
    public int id;
    public bool isFloat;
    public readonly List<float> ts = new List<float>(); public readonly List<Vector4> vs = new List<Vector4>();
    public Vector4 live0;
  }

  sealed class WSky
  {
    public SkyKey[] sky;
    public FlashKey[] flashes;
    public List<(string name, bool isFloat, float[] t, Vector4[] v)> globals;
    public FireKey[][] fires;
  }

  /// <summary>
  /// One sample of a track at time t: position is a full Vector3, but rotation (qx..qw) and scale
  /// (sx..sz) are 16-bit integers rather than floats.
  /// </summary>
  struct Key
  {
    public float t;
    public Vector3 p;
    public short qx, qy, qz, qw;
    public ushort sx, sy, sz;
    /// <summary>
    /// Flags combine by bit; for example, a visible key with inverse shear and no fire has f = 1 |
    /// 4 = 5.
    /// </summary>
    public byte f; // bit0 visible, bit1 fire, bit2 invShear
  }

  /// <summary>
  /// Per-particle record: position stays float, while velocity, size, rotation and age are each
  /// stored as ushort, alongside a colour and a uint seed.
  /// </summary>
  struct CP
  {
    public Vector3 p;
    public ushort vx, vy, vz;
    public ushort sx, sy, sz;
    public ushort rx, ry, rz;
    public ushort age;
    public Color32 c;
    public uint seed;
  }

  /// <summary>
  /// One line frame at time t: its points, width, two end colours, a visibility flag and a Color in
  /// mc.
  /// </summary>
  struct LnFrame { public float t; public Vector3[] pts; public float w; public Color32 c0, c1; public bool vis; public Color mc; }

  struct PsFrame { public float t; public Ps ps; public int start, count; }

  /// <summary>
  /// One camera sample: time, position, scale, rotation and field of view.
  /// </summary>
  struct Shot
  {
    public float t;
    public Vector3 p, s;
    public Quaternion q;
    public float fov;
  }

  struct LtFrame
  {
    public float t;
    public Vector3 p;
    public Quaternion q;
    public Color c;
    public float i, r; // intensity and range
    public bool on;    // enabled at capture - reaching their end is what turns a dying light off
  }

  struct WProp
  {
    public string name;
    public byte type;
    public Vector4 v;
    public int tex; // -1 none
    /// <summary>
    /// With no tiling or offset, st is (1, 1, 0, 0): scale 1 on both axes and zero offset.
    /// </summary>
    public Vector4 st; // scale.xy, offset.zw
  }

  struct SkyKey
  {
    /// <summary>
    /// All eight values share the single time t, so one key sets the whole sky state at once.
    /// </summary>
    public float t, hour, cloud, rain, storm, fog, wet, traffic;
  }

  struct FlashKey
  {
    public float t;    // the game's own clock - what the lightning shader was in when it struck
    public float level; public float ts; // where the flickering fixture was in its steps
  }

  struct FireKey
  {
    public float t;
    public Vector3 min;
    public int count;
    /// <summary>
    /// count sits beside the two Vector4 arrays src and srcK, with min as a Vector3 corner value.
    /// </summary>
    public Vector4[] src, srcK;
  }
}
}
