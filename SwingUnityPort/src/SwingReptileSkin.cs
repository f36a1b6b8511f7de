/*
 * Asset container for meshes, per-bone positions and rotations, two four-component vectors, and an
 * eye flag with pose; it has no behavior.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    internal sealed class SwingReptileSkin : ScriptableObject
    {
        public Mesh body;

        public Mesh eye;

        public Vector3[] bonePositions;

        public Quaternion[] boneRotations;

        public Vector4 proportions;

        public Vector4 shield;

        public bool eyesFound;

        public Vector3 eyePosition;

        public Quaternion eyeRotation;
    }
}
