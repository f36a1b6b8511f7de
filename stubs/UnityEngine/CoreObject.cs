// Stand-in for the Unity engine (not Unity): UnityEngine.Object, the base of every engine object, with find, destroy and instantiate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public class Object
    {
        private static int nextInstanceId = 1;
        internal static readonly List<WeakReference<Object>> StandInAssets = new List<WeakReference<Object>>();

        internal int standInId;
        internal bool standInDestroyed;
        internal string standInName = "";

        public Object()
        {
            standInId = nextInstanceId++;
            if (!(this is GameObject) && !(this is Component))
            {
                StandInAssets.Add(new WeakReference<Object>(this));
            }
        }

        internal static int StandInNextId()
        {
            return nextInstanceId++;
        }

        public string name
        {
            get { return StandInGetName(); }
            set { StandInSetName(value); }
        }

        internal virtual string StandInGetName()
        {
            return standInName;
        }

        internal virtual void StandInSetName(string value)
        {
            standInName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return standInId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            // Unlike Unity, where Equals treats a destroyed object as equal to null, this stub
            // compares references only, so a destroyed object's Equals(null) is false here even
            // though == null is true.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return standInId;
        }

        internal static bool IsAlive(Object o)
        {
            return !ReferenceEquals(o, null) && !o.standInDestroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a);
            bool aliveB = IsAlive(b);
            if (!aliveA || !aliveB)
            {
                return aliveA == aliveB;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return IsAlive(o);
        }

        // Copy of a plain engine object (mesh, material ...); areas may give a deeper copy.
        internal virtual Object StandInClone()
        {
            Object copy = (Object)MemberwiseClone();
            copy.standInId = StandInNextId();
            copy.standInDestroyed = false;
            StandInAssets.Add(new WeakReference<Object>(copy));
            return copy;
        }

        // Marks this object gone; GameObject and Component do their own teardown.
        internal virtual void StandInDestroyNow()
        {
            standInDestroyed = true;
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            StandIn.Player.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            // allowDestroyingAssets is ignored, so assets are destroyed even when it is false;
            // Unity refuses that case with an error about data loss.
            obj.StandInDestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component c && IsAlive(c))
            {
                go = c.gameObject;
            }
            if (go != null)
            {
                go.transform.root.gameObject.standInKeepOnLoad = true;
            }
        }

        // ---- Instantiate ----

        public static Object Instantiate(Object original)
        {
            return StandIn.Cloner.Clone(original, null, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return StandIn.Cloner.Clone(original, parent, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return StandIn.Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return StandIn.Cloner.Clone(original, null, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return StandIn.Cloner.Clone(original, parent, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)StandIn.Cloner.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)StandIn.Cloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)StandIn.Cloner.Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)StandIn.Cloner.Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)StandIn.Cloner.Clone(original, parent, true, position, rotation);
        }

        // ---- Find ----

        // Live objects of a type in creation order; components on inactive objects only when includeInactive.
        internal static List<Object> StandInFindAll(Type type, bool includeInactive, bool firstOnly = false)
        {
            List<Object> found = new List<Object>();
            if (typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                foreach (MonoBehaviour mb in StandIn.Player.AllBehaviours())
                {
                    if (IsAlive(mb) && type.IsInstanceOfType(mb) && (includeInactive || mb.standInGameObject.activeInHierarchy))
                    {
                        found.Add(mb);
                        if (firstOnly)
                        {
                            return found;
                        }
                    }
                }
                return found;
            }
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object))
            {
                foreach (GameObject go in GameObject.StandInAll.ToArray())
                {
                    if (!IsAlive(go) || (!includeInactive && !go.activeInHierarchy))
                    {
                        continue;
                    }
                    if (type.IsInstanceOfType(go))
                    {
                        found.Add(go);
                    }
                    foreach (Component c in go.standInComponents)
                    {
                        if (IsAlive(c) && type.IsInstanceOfType(c))
                        {
                            found.Add(c);
                        }
                    }
                    if (firstOnly && found.Count > 0)
                    {
                        return found;
                    }
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                foreach (WeakReference<Object> w in StandInAssets.ToArray())
                {
                    if (w.TryGetTarget(out Object o) && IsAlive(o) && type.IsInstanceOfType(o))
                    {
                        found.Add(o);
                    }
                }
            }
            return found;
        }

        internal static void StandInPruneAssets()
        {
            StandInAssets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.standInDestroyed);
        }

        private static T[] Typed<T>(List<Object> all) where T : Object
        {
            T[] result = new T[all.Count];
            for (int i = 0; i < all.Count; i++)
            {
                result[i] = (T)all[i];
            }
            return result;
        }

        private static T First<T>(bool includeInactive) where T : Object
        {
            List<Object> all = StandInFindAll(typeof(T), includeInactive, true);
            return all.Count > 0 ? (T)all[0] : null;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return First<T>(false);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return First<T>(findObjectsInactive == FindObjectsInactive.Include);
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return First<T>(false);
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return First<T>(findObjectsInactive == FindObjectsInactive.Include);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Typed<T>(StandInFindAll(typeof(T), false));
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Typed<T>(StandInFindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include));
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            return StandInFindAll(type, false).ToArray();
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            return StandInFindAll(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();
        }
    }
}
