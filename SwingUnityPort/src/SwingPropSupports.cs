using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Keeps the box colliders of furniture that other props can rest on.
    public static class SwingPropSupports
    {
        static readonly List<BoxCollider> _all = new List<BoxCollider>();

        public static void Register(BoxCollider bc)
        {
            if (bc == null) return;
            // Colliders of destroyed props drop out before the new one is added.
            _all.RemoveAll(c => c == null);
            if (!_all.Contains(bc)) _all.Add(bc);
        }
    }
}
