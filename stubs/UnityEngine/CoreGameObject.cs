// Stand-in for the Unity engine (not Unity): GameObject, its components, activation, tags, find and messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        // Every GameObject made, in creation order (destroyed ones are pruned at the end of each frame).
        internal static readonly List<GameObject> StandInAll = new List<GameObject>();

        internal readonly List<Component> standInComponents = new List<Component>();
        internal bool standInActiveSelf = true;
        internal bool standInKeepOnLoad;
        internal bool standInTearingDown;
        private Transform standInTransform;
        private string standInTag = "Untagged";
        private int standInLayer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            standInName = name ?? "";
            standInTransform = new Transform();
            standInTransform.standInGameObject = this;
            standInComponents.Add(standInTransform);
            StandInAll.Add(this);
            standInTransform.OnStandInAdded();
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components != null)
            {
                foreach (Type t in components)
                {
                    AddComponent(t);
                }
            }
        }

        public Transform transform
        {
            get { return standInTransform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public int layer
        {
            get { return standInLayer; }
            // Any int is stored here, whereas Unity accepts only layers 0 to 31 and reports an
            // error for other values.
            set { standInLayer = value; }
        }

        public string tag
        {
            get { return standInTag; }
            // This stub accepts any tag string and turns null or empty into Untagged, whereas
            // Unity throws when the tag is not defined in the project's tag list.
            set { standInTag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool activeSelf
        {
            get { return standInActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (standInDestroyed)
                {
                    return false;
                }
                Transform t = standInTransform;
                while (t != null)
                {
                    if (!t.standInGameObject.standInActiveSelf)
                    {
                        return false;
                    }
                    t = t.standInParent;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (standInActiveSelf == value || standInDestroyed)
            {
                return;
            }
            standInActiveSelf = value;
            StandIn.Player.RefreshTree(this);
        }

        public bool CompareTag(string tag)
        {
            // This is a plain string comparison here, whereas Unity reports an error when the tag
            // being compared is not defined.
            return standInTag == tag;
        }

        internal override void StandInDestroyNow()
        {
            StandIn.Player.TearDownGameObject(this);
        }

        // ---- components ----

        public int GetComponentCount()
        {
            int n = 0;
            foreach (Component c in standInComponents)
            {
                if (IsAlive(c))
                {
                    n++;
                }
            }
            return n;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        private static readonly Dictionary<Type, (Type[], bool)> rulesByType = new Dictionary<Type, (Type[], bool)>();

        // [RequireComponent] types and [DisallowMultipleComponent] of a component type, read once.
        private static (Type[] required, bool single) RulesOf(Type type)
        {
            if (!rulesByType.TryGetValue(type, out (Type[], bool) rules))
            {
                List<Type> required = new List<Type>();
                foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                {
                    foreach (Type need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    {
                        if (need != null)
                        {
                            required.Add(need);
                        }
                    }
                }
                rules = (required.ToArray(), type.IsDefined(typeof(DisallowMultipleComponent), true));
                rulesByType[type] = rules;
            }
            return rules;
        }

        public Component AddComponent(Type componentType)
        {
            if (standInDestroyed)
            {
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return standInTransform;
            }
            (Type[] required, bool single) rules = RulesOf(componentType);
            foreach (Type need in rules.required)
            {
                if (GetComponent(need) == null)
                {
                    AddComponent(need);
                }
            }
            if (rules.single)
            {
                foreach (Component existing in standInComponents)
                {
                    if (existing.GetType() == componentType && IsAlive(existing))
                    {
                        Debug.LogWarning("The component " + componentType.Name + " can't be added to '" + name + "' because it already has one and the component disallows multiple.");
                        return null;
                    }
                }
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.standInGameObject = this;
            standInComponents.Add(c);
            c.OnStandInAdded();
            if (c is MonoBehaviour mb)
            {
                StandIn.Player.Track(mb);
                StandIn.Player.Refresh(mb);
            }
            return c;
        }

        private static bool Fits(Component c, Type type)
        {
            return IsAlive(c) && type.IsInstanceOfType(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in standInComponents)
            {
                if (IsAlive(c) && c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in standInComponents)
            {
                if (Fits(c, type))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in standInComponents)
            {
                if (IsAlive(c) && c is T t)
                {
                    results.Add(t);
                }
            }
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> list = new List<Component>();
            foreach (Component c in standInComponents)
            {
                if (Fits(c, type))
                {
                    list.Add(c);
                }
            }
            return list.ToArray();
        }

        // Depth-first walk of this object and its children, parents before children.
        private void Collect<T>(bool includeInactive, List<T> results, bool firstOnly)
        {
            Transform parent = standInTransform.standInParent;
            bool parentActive = ReferenceEquals(parent, null) || parent.standInGameObject.activeInHierarchy;
            Collect(includeInactive, results, firstOnly, parentActive);
        }

        private void Collect<T>(bool includeInactive, List<T> results, bool firstOnly, bool parentActive)
        {
            bool active = parentActive && standInActiveSelf;
            if (!includeInactive && !active)
            {
                return;
            }
            foreach (Component c in standInComponents)
            {
                if (IsAlive(c) && c is T t)
                {
                    results.Add(t);
                    if (firstOnly)
                    {
                        return;
                    }
                }
            }
            foreach (Transform child in standInTransform.standInChildren)
            {
                if (IsAlive(child))
                {
                    child.standInGameObject.Collect(includeInactive, results, firstOnly, active);
                    if (firstOnly && results.Count > 0)
                    {
                        return;
                    }
                }
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (Component c in GetComponentsInChildren<Component>(includeInactive))
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(includeInactive, list, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            GetComponentsInChildren(false, results);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(includeInactive, results, false);
        }

        public Component[] GetComponentsInChildren(Type type)
        {
            return GetComponentsInChildren(type, false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            foreach (Component c in GetComponentsInChildren<Component>(includeInactive))
            {
                if (type.IsInstanceOfType(c))
                {
                    list.Add(c);
                }
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = standInTransform; t != null; t = t.standInParent)
            {
                GameObject go = t.standInGameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponentInParent(Type type)
        {
            return GetComponentInParent(type, false);
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = standInTransform; t != null; t = t.standInParent)
            {
                GameObject go = t.standInGameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                Component found = go.GetComponent(type);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // ---- static find ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in StandInAll)
                {
                    if (IsAlive(go) && go.standInTransform.standInParent == null && go.standInName == rootName && go.activeInHierarchy)
                    {
                        if (slash < 0)
                        {
                            return go;
                        }
                        Transform hit = go.standInTransform.Find(path.Substring(slash + 1));
                        if (hit != null && hit.gameObject.activeInHierarchy)
                        {
                            return hit.gameObject;
                        }
                    }
                }
                return null;
            }
            foreach (GameObject go in StandInAll)
            {
                if (IsAlive(go) && go.standInName == name && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.StandInPrimitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.StandInDefault;
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                    break;
            }
            return go;
        }
    }
}
