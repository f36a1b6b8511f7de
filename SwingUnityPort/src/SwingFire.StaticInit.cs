using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingFire : MonoBehaviour
    {
        static SwingFire()
        {
            // chosen: the streams the fire's flame and smoke shaders read (the smoke is lit, so it
            // also takes the normal)
            FlameStreams = new List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV,
            };
            SmokeStreams = new List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV,
            };
            CoverId = Shader.PropertyToID("_SwingFireCover");   // chosen: named like the other _Swing globals
            _charAs = new Dictionary<int, Material>();
            // chosen: the old flipbook flames swell then die down
            OldFlameSize = new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.2f));
            // The tongue's size over life, the same curve BuildTongues gives the fire's own flames.
            TongueSize = new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.6f));
            // The world's solid layers: not Ignore Raycast (2), UI (5), 6 or 30, as the other Env masks.
            Env = ~((1 << 2) | (1 << 5) | (1 << 6) | (1 << 30));
            _cols = new Collider[64];   // chosen
            _rtmp = new List<Renderer>();
            // The charred materials' glow, the property SwingCarFire sets on them.
            GlowId = Shader.PropertyToID("_Glow");
        }
    }
}
