/*
 * State for the gore effects: blood colours, rate and burst limits for marks and drips, caps on
 * drippers, gobs, kept stain vertices and stains, the particle systems those effects drive, and
 * scratch objects reused between calls. It declares fields and constants only; the code that reads
 * them lives in other parts of the class.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Profiling;

namespace Swing.UnityPort
{
    public sealed partial class SwingFx
    {
        private static readonly Color Fresh, Dark, Meat, Froth;
        private const int KeepEvery = 5;
        private const float MarksPerSec = 40f;
        private const float MarkBurst = 50f;
        private const float DripMarksPerSec = 5f;
        private const float DripMarkBurst = 6f;
        private const int MostDrippers = 28;
        private const int MostGobs = 600;
        private const float GobLife = 40f;
        private ParticleSystem _goop, _gobs, _drip, _mist, _spray, _goopSplat;
        /// <summary>
        /// Treated as a 0–1 slider value that can change while running.
        /// </summary>
        public static float MistK = 1f;        // live slider — 0..1
        private static int _routed;
        private static bool _goreFaulted;
        public static float DripFast;
        private int _markN;
        /// <summary>
        /// Unlike the fire, vehicle and world masks, this excludes only layer 2, Unity's default
        /// Ignore Raycast layer.
        /// </summary>
        private const int GoreMask = ~(1 << 2);

        // reusable scratch — never allocates after warm-up
        private readonly ParticleSystem.EmitParams _gobEp = new ParticleSystem.EmitParams();
        /// <summary>
        /// Allocated once with 33 slots, so any query filling it sees at most 33 hits.
        /// </summary>
        private static readonly RaycastHit[] _exitHits = new RaycastHit[33];
        private static Spat _hint;
        private static int _hintFrame;
        private int _stainsFrame;
        private static Vector3 _slash = Vector3.right;

        private const float KeepCell = 40f;
        private Transform _keepRoot;
        private float _settleAt;
        /// <summary>
        /// Kept marks are batched 16000 vertices at a time, under an overall ceiling of 400000 kept
        /// vertices counted by _keptVerts.
        /// </summary>
        private const int KeepBatchVerts = 16000;
        private const int MostKeptVerts = 400000;
        private int _keptVerts;
        private const float SpeckD = 0.0011f;
        private const float DragSpeck = 5f;
        private const float DragDrop = 0.8f;
        private const float SpeckLife = 1.5f;
        private const float DropLife = 2.2f;
        private const float MinPx = 1.3f;
        private const int StainsBatch = 1024;
        /// <summary>
        /// Stains are capped at 48000 in all and at 600 per frame, in batches of 1024.
        /// </summary>
        private const int MostStains = 48000;
        private const int StainsAFrame = 600;
        public static float StainK;
        public static int PixelRows;
        private ParticleSystem _fine, _specks;
        private Material _spatMat;
        private static readonly int IdNow;
        private bool _shuttered;
        private Vector3 _roundAt;
        private Vector3 _roundDir;
        private Vector3 _beamLast;
        private ParticleSystem.EmitParams _jep = new ParticleSystem.EmitParams();
        private static int[] _quadTris;
        private int _lift;
    }
}
