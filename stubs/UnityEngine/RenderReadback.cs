// Stand-in for the Unity engine (not Unity): GPU readback of render texture pixels (done at once).
using System;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal Color32[] standInPixels;
        internal bool standInError;

        public int width { get; internal set; }
        public int height { get; internal set; }

        public bool done
        {
            get { return true; }
        }

        public bool hasError
        {
            get { return standInError; }
        }

        public void WaitForCompletion()
        {
        }

        public void Update()
        {
        }

        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (standInError)
            {
                throw new InvalidOperationException("AsyncGPUReadbackRequest.GetData: the request has an error.");
            }
            Color32[] px = standInPixels ?? new Color32[0];
            if (typeof(T) == typeof(Color32))
            {
                return new Unity.Collections.NativeArray<T>((T[])(object)(Color32[])px.Clone(), Unity.Collections.Allocator.None);
            }
            if (typeof(T) == typeof(byte))
            {
                var b = new byte[px.Length * 4];
                for (int i = 0; i < px.Length; i++)
                {
                    b[i * 4] = px[i].r;
                    b[i * 4 + 1] = px[i].g;
                    b[i * 4 + 2] = px[i].b;
                    b[i * 4 + 3] = px[i].a;
                }
                return new Unity.Collections.NativeArray<T>((T[])(object)b, Unity.Collections.Allocator.None);
            }
            // Only Color32 and byte are served here, while Unity reinterprets the read data as any
            // struct type.
            throw new NotSupportedException("AsyncGPUReadbackRequest.GetData<" + typeof(T).Name + ">");
        }
    }

    // The read happens at once; the callback runs before Request returns.
    public static class AsyncGPUReadback
    {
        /// <summary>
        /// The dstFormat argument is ignored, so pixels always come out as 8-bit RGBA whatever
        /// format is asked for, whereas Unity converts the data to the requested format.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var req = new AsyncGPUReadbackRequest();
            if (src == null || mipIndex < 0 || mipIndex >= Math.Max(1, src.mipmapCount))
            {
                req.standInError = true;
            }
            else
            {
                int w = Math.Max(1, src.width >> mipIndex);
                int h = Math.Max(1, src.height >> mipIndex);
                // Mip levels are made by averaging bw×bh blocks of base pixels, not read from
                // stored mip data as Unity does; for example, a 256-wide source at mip 2 gives w =
                // 64 and bw = 4.
                int bw = Math.Max(1, src.width / w);
                int bh = Math.Max(1, src.height / h);
                var px = new Color32[w * h];
                if (src is RenderTexture solid && solid.StandInIsSolid(out _))
                {
                    bw = 1;
                    bh = 1;
                }
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Color sum = new Color(0f, 0f, 0f, 0f);
                        for (int j = 0; j < bh; j++)
                        {
                            for (int i = 0; i < bw; i++)
                            {
                                sum += Pixel(src, x * bw + i, y * bh + j);
                            }
                        }
                        px[y * w + x] = sum * (1f / (bw * bh));
                    }
                }
                req.standInPixels = px;
                req.width = w;
                req.height = h;
            }
            callback?.Invoke(req);
            return req;
        }

        private static Color Pixel(Texture src, int x, int y)
        {
            if (src is RenderTexture rt)
            {
                return rt.StandInPixel(x, y);
            }
            if (src is Texture2D t2)
            {
                return t2.GetPixel(x, y);
            }
            return new Color(0f, 0f, 0f, 1f);
        }

        public static void WaitAllRequests()
        {
        }
    }
}
