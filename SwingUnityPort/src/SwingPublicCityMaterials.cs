using System.Collections.Generic;

namespace Swing.UnityPort
{
    /// <summary>
    /// What the room flats of the public city are built from: for a flat's data, the boxes
    /// its items make.
    /// </summary>
    internal static class SwingPublicCityMaterials
    {
        /// <summary>
        /// The flat's items that are real boxes (a positive width, height and depth), in their
        /// order; null when the data holds none.
        /// </summary>
        internal static List<Dictionary<string, object>> GeneratedFlatBoxes(SwingApartment.FlatData data)
        {
            if (data == null) return null;
            var boxes = new List<Dictionary<string, object>>(data.items.Count);
            foreach (Dictionary<string, object> item in data.items)
                if (Size(item, "w") > 0f && Size(item, "h") > 0f && Size(item, "d") > 0f) boxes.Add(item);
            return boxes.Count > 0 ? boxes : null;
        }

        private static float Size(Dictionary<string, object> item, string key)
            => item != null && item.TryGetValue(key, out object v) && v != null ? System.Convert.ToSingle(v) : 0f;
    }
}
