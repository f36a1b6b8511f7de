// Stand-in for the Unity engine (not Unity): Resources (missing art comes back as a blank placeholder), TextAsset, ScriptableObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T so = (T)Activator.CreateInstance(typeof(T), true);
            StandIn.Messages.CallPlain(so, "Awake");
            StandIn.Messages.CallPlain(so, "OnEnable");
            return so;
        }
    }

    // A text or bytes asset: the bytes of a file under Resources/ beside the game, or empty.
    public class TextAsset : Object
    {
        internal byte[] data = new byte[0];

        public string text
        {
            get { return System.Text.Encoding.UTF8.GetString(data); }
        }

        public byte[] bytes
        {
            get { return data; }
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        // Loaded placeholders, one per path and type, so repeated loads give the same object as the engine does.
        private static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        /// <summary>
        /// Unity gives null for a path with no asset. This stub instead makes a blank object named
        /// after the last path part, and only TextAsset gets file bytes, in Load. Requests for
        /// Object, abstract, GameObject and component types still give null.
        /// </summary>
        private static Object Placeholder(string path, Type type)
        {
            if (type == typeof(Object) || type.IsAbstract)
            {
                return null;
            }
            if (loaded.TryGetValue((path, type), out Object o) && Object.IsAlive(o))
            {
                return o;
            }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject))
            {
                return null;
            }
            o = (Object)Activator.CreateInstance(type, true);
            int slash = path.LastIndexOf('/');
            o.name = slash >= 0 ? path.Substring(slash + 1) : path;
            loaded[(path, type)] = o;
            return o;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static T Load<T>(string path) where T : Object
        {
            Object o = Placeholder(path, typeof(T));
            if (o is TextAsset text && text.data.Length == 0)
            {
                text.data = ReadFile(System.Reflection.Assembly.GetCallingAssembly(), path);
            }
            return (T)o;
        }

        // Resources/<path>.json, .txt or .bytes (the first that exists) beside the calling game assembly, else beside the host.
        private static byte[] ReadFile(System.Reflection.Assembly game, string path)
        {
            foreach (string dir in new[] { System.IO.Path.GetDirectoryName(game.Location), AppContext.BaseDirectory })
            {
                foreach (string ext in new[] { ".json", ".txt", ".bytes" })
                {
                    string file = System.IO.Path.Combine(dir ?? "", "Resources", path + ext);
                    if (System.IO.File.Exists(file))
                    {
                        return System.IO.File.ReadAllBytes(file);
                    }
                }
            }
            return new byte[0];
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            // This stub always returns an empty array. Unity returns every asset of the type under
            // the folder.
            return new T[0];
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            // The request is done at once here. In Unity, isDone turns true on a later frame.
            return new ResourceRequest { asset = Load<T>(path), isDone = true };
        }

        // Built-in meshes ("Cube.fbx" ...) are the real primitive shapes; other built-ins are placeholders.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Mesh) && path.EndsWith(".fbx", StringComparison.Ordinal)
                && Enum.TryParse(path.Substring(0, path.Length - 4), out PrimitiveType shape))
            {
                if (!loaded.TryGetValue((path, typeof(T)), out Object mesh) || !Object.IsAlive(mesh))
                {
                    mesh = Mesh.StandInPrimitive(shape);
                    loaded[(path, typeof(T))] = mesh;
                }
                return (T)mesh;
            }
            return (T)Placeholder(path, typeof(T));
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (KeyValuePair<(string, Type), Object> kv in new List<KeyValuePair<(string, Type), Object>>(loaded))
            {
                if (ReferenceEquals(kv.Value, assetToUnload))
                {
                    loaded.Remove(kv.Key);
                }
            }
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<Object> all = Object.StandInFindAll(typeof(T), true);
            T[] result = new T[all.Count];
            for (int i = 0; i < all.Count; i++)
            {
                result[i] = (T)all[i];
            }
            return result;
        }
    }
}
