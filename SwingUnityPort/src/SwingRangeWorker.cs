using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The man behind the gun range's counter: one person standing at his post, made again
    /// each time the range is built.
    /// </summary>
    public static class SwingRangeWorker
    {
        static SwingActor _man;

        /// <summary>Stands him at 'feet' (metres) facing 'yawDegrees'; a man from an earlier build goes.</summary>
        public static SwingActor Create(Vector3 feet, float yawDegrees)
        {
            if (_man != null) Object.Destroy(_man.gameObject);
            SwingCharacterSkinData look = SwingCharacterSkin.Default();
            // chosen: a plain work shirt, the range's own staff colour.
            look.outfitPreset = 46;
            look.clothingColor = "#3A4A2E";
            look.headgear = 0;
            _man = SwingActor.Create("The range worker", look, feet, yawDegrees, null);
            return _man;
        }
    }
}
