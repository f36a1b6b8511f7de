/*
 * Declares the private nested value types of the settings panel: a drop-list kind, a drop-list row
 * record, a marker record with an index, screen position, rank and lit flag, a layout record of
 * scale values and region rectangles, and the kind of a settings row.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The settings panel.
    /// </summary>
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// None is the first member and so the zero value, which means a default DropRow has go set
        /// to None.
        /// </summary>
        private enum Drop { None, Places, Missions, Cuts, }
        private struct DropRow
        {
            public string head;
            public string name;
            public string note;
            public string why;
            public Color tint;
            public bool big;
            public int place;
            public int chapter;
            public bool job;
            public bool done;
            public string state;
            public Drop go;
            public int cut;
            public float h;
        }

        private struct NMark
        {
            public int i;
            public Vector2 p;
            public int rank;
            public bool lit;
        }

        /// <summary>
        /// Holds scale factors, row and category sizes and one Rect per panel region; being a
        /// struct, each copy is independent.
        /// </summary>
        private struct RealLay
        {
            public float k, m, rowH, catH, catSize, titleSize;
            public bool hasDoor;
            public Rect title, door, doorRule, cats, list, about, foot;
        }

        private enum RowType { Value, Toggle, Seg, Act, }
    }
}
