using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The zoo's shared acrylic: one unit slab mesh, scaled by whoever places it, and its clear
    /// material.
    /// </summary>
    public static class SwingZooAquarium
    {
        private static Mesh _slab;
        private static Material _acrylic;

        /// A unit cube mesh (1 × 1 × 1, centred) made once and shared; panes scale it.
        public static Mesh AcrylicSlab()
        {
            if (_slab == null)
            {
                _slab = Object.Instantiate(SwingPrimitives.Cube);
                _slab.name = "Zoo acrylic slab";
            }
            return _slab;
        }

        /// The clear, faintly blue-green acrylic of the tanks and terrariums.
        public static Material Acrylic()
        {
            if (_acrylic == null)
                _acrylic = SwingLairKit.Glass("Zoo acrylic", new Color(0.78f, 0.9f, 0.9f, 0.1f), 0.96f);
            return _acrylic;
        }
    }
}
