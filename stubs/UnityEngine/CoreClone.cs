// Stand-in for the Unity engine (not Unity): Instantiate's copying of objects and GameObject hierarchies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldsByType = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject;
            if (source == null && original is Component comp)
            {
                source = comp.gameObject;
            }
            if (source == null)
            {
                Object copy = original.StandInClone();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<Component> added = new List<Component>();
            GameObject root = CopyTree(source, map, added);
            root.standInActiveSelf = false;
            root.name = source.name + "(Clone)";

            foreach (Component c in added)
            {
                Remap(c, map);
            }

            Transform rt = root.transform;
            Transform st = source.transform;
            if (position.HasValue)
            {
                rt.SetParent(parent, false);
                rt.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent != null)
            {
                rt.SetParent(parent, false);
                if (worldPositionStays)
                {
                    rt.SetPositionAndRotation(st.position, st.rotation);
                }
            }
            else
            {
                rt.SetPositionAndRotation(st.position, st.rotation);
            }

            foreach (Component c in added)
            {
                try
                {
                    c.OnStandInAdded();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                if (c is MonoBehaviour mb)
                {
                    Player.Track(mb);
                }
            }
            root.standInActiveSelf = source.standInActiveSelf;
            Player.RefreshTree(root);
            return map[original];
        }

        // New GameObjects for source and its children, components copied field by field (not yet awake).
        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<Component> added)
        {
            GameObject go = new GameObject(source.name);
            go.standInActiveSelf = source.standInActiveSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            go.transform.StandInCopyLocal(source.transform);
            map[source.transform] = go.transform;
            foreach (Component c in source.standInComponents)
            {
                if (c is Transform || !Object.IsAlive(c))
                {
                    continue;
                }
                Component copy = c is MonoBehaviour ? FreshWithSerializedFields(c) : c.StandInCopyComponent();
                copy.standInGameObject = go;
                go.standInComponents.Add(copy);
                map[c] = copy;
                added.Add(copy);
            }
            foreach (Transform child in source.transform.standInChildren)
            {
                if (!Object.IsAlive(child))
                {
                    continue;
                }
                GameObject cgo = CopyTree(child.gameObject, map, added);
                cgo.transform.standInParent = go.transform;
                go.transform.standInChildren.Add(cgo.transform);
            }
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> serializedByType = new Dictionary<Type, FieldInfo[]>();

        // A game script is copied as the engine does it: a new instance (its field initialisers run),
        // then the serialised fields copied over; other private state starts fresh.
        private static Component FreshWithSerializedFields(Component source)
        {
            Type type = source.GetType();
            Component copy = (Component)Activator.CreateInstance(type, true);
            foreach (FieldInfo f in SerializedFieldsOf(type))
            {
                // Values are copied by reference, so an instance of a [Serializable] class stays
                // shared with the original, and Remap later gives arrays and Lists only a shallow
                // copy; Unity copies such values deeply.
                f.SetValue(copy, f.GetValue(source));
            }
            return copy;
        }

        private static FieldInfo[] SerializedFieldsOf(Type type)
        {
            if (!serializedByType.TryGetValue(type, out FieldInfo[] fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || (!f.IsPublic && !f.IsDefined(typeof(SerializeField))))
                        {
                            continue;
                        }
                        if (Serializable(f.FieldType, true))
                        {
                            list.Add(f);
                        }
                    }
                }
                fields = list.ToArray();
                serializedByType[type] = fields;
            }
            return fields;
        }

        // Whether the engine would keep a field of this type: plain values, engine objects, engine structs,
        // [Serializable] types, and one level of array or List of those.
        private static bool Serializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (allowCollection && t.IsArray && t.GetArrayRank() == 1)
            {
                return Serializable(t.GetElementType(), false);
            }
            if (t.IsGenericType)
            {
                return allowCollection && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0], false);
            }
            if (t.IsValueType && t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal))
            {
                return true;
            }
            return !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (!fieldsByType.TryGetValue(type, out FieldInfo[] fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        Type ft = f.FieldType;
                        if (typeof(Object).IsAssignableFrom(ft) || ft.IsArray || (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) || ft == typeof(object))
                        {
                            list.Add(f);
                        }
                    }
                }
                fields = list.ToArray();
                fieldsByType[type] = fields;
            }
            return fields;
        }

        // Points references into the source hierarchy at their copies; arrays and lists get their own copy.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Only references held directly or as elements of a one-level array or List are
            // redirected to the copies; references inside a [Serializable] class instance keep
            // pointing into the original hierarchy, whereas Unity redirects those too.
            foreach (FieldInfo f in c is MonoBehaviour ? SerializedFieldsOf(c.GetType()) : FieldsOf(c.GetType()))
            {
                object value = f.GetValue(c);
                if (value == null)
                {
                    continue;
                }
                if (value is Object o)
                {
                    if (map.TryGetValue(o, out Object to))
                    {
                        f.SetValue(c, to);
                    }
                }
                else if (value is Array array)
                {
                    Array copy = (Array)array.Clone();
                    if (array.Rank == 1 && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        for (int i = 0; i < copy.Length; i++)
                        {
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object to2))
                            {
                                copy.SetValue(to2, i);
                            }
                        }
                    }
                    f.SetValue(c, copy);
                }
                else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    IList copy = (IList)Activator.CreateInstance(value.GetType(), list);
                    for (int i = 0; i < copy.Count; i++)
                    {
                        if (copy[i] is Object e && map.TryGetValue(e, out Object to3))
                        {
                            copy[i] = to3;
                        }
                    }
                    f.SetValue(c, copy);
                }
            }
        }
    }
}
