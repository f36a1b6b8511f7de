using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The power station on one free block: a turbine hall and, along its side, the intake, a
    /// walled concrete floodway channel full of water that a swimmer can drop into.
    /// </summary>
    public sealed class SwingJobPowerSet : MonoBehaviour
    {
        private const float U = 6.76f;
        // In metres from the block's centre, in the block's frame (x across, z along); all chosen
        // to sit inside a block (35.5 by 112.4 m).
        private const float HallX0 = -15f, HallX1 = 3f, HallZ = 32f, HallH = 18f;
        private const float IntakeX = 10f, IntakeHalfW = 3f, IntakeHalfL = 45f;
        private const float WallH = 2.2f, WaterDepth = 1.9f, WallT = 0.4f;

        private static SwingJobPowerSet _it;
        private static Vector3 _o;

        public static bool Ready => _it != null;

        /// <summary>The plant: its block's centre on the ground, in the world; the grid goes out from here.</summary>
        public static Vector3 Plant => _o;

        /// <summary>
        /// The turbine hall's door, 3 m out from the middle of its end wall, facing the block's near
        /// end: the job's ring, and where Y works the plant.
        /// </summary>
        public static Vector3 Door => _o + new Vector3((HallX0 + HallX1) * 0.5f, 0f, -HallZ - 3f);

        /// <summary>The intake's water face, in the world.</summary>
        private static float Face => _o.y + WaterDepth;

        private static bool OverIntake(Vector3 p)
        {
            return Mathf.Abs(p.x - (_o.x + IntakeX)) < IntakeHalfW && Mathf.Abs(p.z - _o.z) < IntakeHalfL;
        }

        /// <summary>True with its water face when a point is in the intake channel, from its floor to a little over its water.</summary>
        public static bool IntakeFace(Vector3 p, out float y)
        {
            y = 0f;
            if (_it == null || !OverIntake(p) || p.y < _o.y - 0.5f || p.y > Face + 2f) return false;
            y = Face;
            return true;
        }

        /// <summary>True when a point stands over the intake's water, at any height.</summary>
        public static bool IntakeWet(Vector3 p) => _it != null && OverIntake(p);

        /// <summary>Lower is better: lots that would be built as plazas, farthest from the middle of the grid; infinite for the rest.</summary>
        public static float Score(int gx, int gz)
        {
            if (!SwingPocketPlaza.WouldBeBuilt(gx, gz)) return Mathf.Infinity;
            return -(gx * gx + gz * gz);
        }

        public static void Forget()
        {
            if (_it != null) Destroy(_it.gameObject);
            _it = null;
        }

        public static void Build(Transform parent, int gx, int gz, float cxSu, float czSu)
        {
            Forget();
            var sw = Stopwatch.StartNew();
            _o = new Vector3(cxSu / U, SwingCityBoxes.SidewalkTop / U + 0.02f, czSu / U);
            var go = new GameObject("~JobPowerStation~nomerge");
            go.transform.SetParent(parent, false);
            go.transform.position = _o;
            var root = go.transform;

            var conc = SwingLairKit.Std("Power station concrete", new Color(0.55f, 0.54f, 0.51f), 0.12f);
            var brick = SwingLairKit.Std("Power station brick", new Color(0.42f, 0.25f, 0.19f), 0.1f);
            var water = SwingLairKit.Glass("Power station intake water", new Color(0.10f, 0.22f, 0.24f, 0.75f), 0.9f);

            SwingLairKit.Span(root, HallX0, HallX1, 0f, HallH, -HallZ, HallZ, brick, true, "Turbine hall");
            for (int i = -1; i <= 1; i++)
                SwingLairKit.Shape(root, PrimitiveType.Cylinder, new Vector3(-6f, HallH + 10f, i * 18f), new Vector3(3f, 10f, 3f), conc, default, "Stack");
            float x0 = IntakeX - IntakeHalfW, x1 = IntakeX + IntakeHalfW;
            SwingLairKit.Span(root, x0 - WallT, x1 + WallT, -0.1f, 0f, -IntakeHalfL, IntakeHalfL, conc, true, "Intake floor");
            SwingLairKit.Span(root, x0 - WallT, x0, 0f, WallH, -IntakeHalfL, IntakeHalfL, conc, true, "Intake wall");
            SwingLairKit.Span(root, x1, x1 + WallT, 0f, WallH, -IntakeHalfL, IntakeHalfL, conc, true, "Intake wall");
            SwingLairKit.Span(root, x0, x1, 0f, WallH, -IntakeHalfL - WallT, -IntakeHalfL, conc, true, "Intake end");
            SwingLairKit.Span(root, x0, x1, 0f, WallH, IntakeHalfL, IntakeHalfL + WallT, conc, true, "Intake end");
            SwingLairKit.Span(root, x0, x1, 0f, WaterDepth, -IntakeHalfL, IntakeHalfL, water, false, "Intake water");

            _it = go.AddComponent<SwingJobPowerSet>();
            SwingCityBoxes.InvalidateObstacleCache();
            UnityEngine.Debug.Log($"[SWING] power station · built on lot ({gx}, {gz}) at ({_o.x:0.0}, {_o.z:0.0}), {sw.ElapsedMilliseconds} ms");
        }
    }
}
