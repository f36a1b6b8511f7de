// Stand-in for the Unity engine (not Unity): Component and Behaviour, the parts a GameObject is made of.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject standInGameObject;

        public GameObject gameObject
        {
            get { return standInGameObject; }
        }

        public Transform transform
        {
            get { return standInGameObject != null ? standInGameObject.transform : null; }
        }

        public string tag
        {
            get { return standInGameObject.tag; }
            set { standInGameObject.tag = value; }
        }

        internal override string StandInGetName()
        {
            return standInGameObject != null ? standInGameObject.name : standInName;
        }

        internal override void StandInSetName(string value)
        {
            if (standInGameObject != null)
            {
                standInGameObject.name = value;
            }
            else
            {
                standInName = value ?? "";
            }
        }

        // Called right after the component joins its GameObject (areas override, e.g. colliders register).
        internal virtual void OnStandInAdded()
        {
        }

        // Called when the component or its GameObject is destroyed.
        internal virtual void OnStandInRemoved()
        {
        }

        internal override void StandInDestroyNow()
        {
            if (standInDestroyed)
            {
                return;
            }
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                return;
            }
            StandIn.Player.TearDownComponent(this);
            if (standInGameObject != null)
            {
                standInGameObject.standInComponents.Remove(this);
            }
        }

        // A field-by-field copy for Instantiate, with the engine's own bookkeeping reset.
        internal Component StandInCopyComponent()
        {
            Component c = (Component)MemberwiseClone();
            c.standInId = StandInNextId();
            c.standInDestroyed = false;
            // A copied collider is not yet in the physics world: its place there is its own.
            if (c is Collider col) { col.sIndex = -1; col.sLive = false; col.sInGrid = false; col.sBody = null; }
            return c;
        }

        public bool CompareTag(string tag)
        {
            return standInGameObject.CompareTag(tag);
        }

        public T GetComponent<T>()
        {
            return standInGameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return standInGameObject.GetComponent(type);
        }

        public bool TryGetComponent<T>(out T component)
        {
            return standInGameObject.TryGetComponent(out component);
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            return standInGameObject.TryGetComponent(type, out component);
        }

        public T[] GetComponents<T>()
        {
            return standInGameObject.GetComponents<T>();
        }

        public void GetComponents<T>(List<T> results)
        {
            standInGameObject.GetComponents(results);
        }

        public Component[] GetComponents(Type type)
        {
            return standInGameObject.GetComponents(type);
        }

        public T GetComponentInChildren<T>()
        {
            return standInGameObject.GetComponentInChildren<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return standInGameObject.GetComponentInChildren<T>(includeInactive);
        }

        public Component GetComponentInChildren(Type type)
        {
            return standInGameObject.GetComponentInChildren(type);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return standInGameObject.GetComponentInChildren(type, includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return standInGameObject.GetComponentsInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return standInGameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            standInGameObject.GetComponentsInChildren(results);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            standInGameObject.GetComponentsInChildren(includeInactive, results);
        }

        public Component[] GetComponentsInChildren(Type type)
        {
            return standInGameObject.GetComponentsInChildren(type);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return standInGameObject.GetComponentsInChildren(type, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return standInGameObject.GetComponentInParent<T>();
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return standInGameObject.GetComponentInParent<T>(includeInactive);
        }

        public Component GetComponentInParent(Type type)
        {
            return standInGameObject.GetComponentInParent(type);
        }
    }

    public class Behaviour : Component
    {
        internal bool standInEnabled = true;

        public bool enabled
        {
            get { return standInEnabled; }
            set
            {
                if (standInEnabled == value)
                {
                    return;
                }
                standInEnabled = value;
                if (this is MonoBehaviour mb && standInGameObject != null)
                {
                    StandIn.Player.Refresh(mb);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return standInEnabled && !standInDestroyed && standInGameObject != null && standInGameObject.activeInHierarchy; }
        }
    }
}
