// Stand-in for the Unity engine (not Unity): UnityEngine.Profiling's Profiler, sizing objects from the data they hold.
namespace UnityEngine.Profiling
{
    public sealed class Profiler
    {
        // Bytes an object's own data takes: a mesh's vertex data and indices, a texture's pixels.
        public static long GetRuntimeMemorySizeLong(Object o)
        {
            if (o == null)
            {
                return 0L;
            }
            if (o is Mesh mesh)
            {
                // Position, normal, tangent, colour and uv per vertex; a position, normal and tangent delta per vertex for each blend shape.
                long bytes = (long)mesh.vertexCount * (12 + 12 + 16 + 16 + 8);
                bytes += (long)mesh.blendShapeCount * mesh.vertexCount * 36;
                for (int i = 0; i < mesh.subMeshCount; i++)
                {
                    bytes += (long)mesh.GetIndexCount(i) * 4;
                }
                return bytes;
            }
            if (o is Texture tex)
            {
                return (long)tex.width * tex.height * 4L;
            }
            return 0L;
        }
    }
}
