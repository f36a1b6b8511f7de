// Stand-in for the Unity engine (not Unity): Transform, the parent/child tree with local and world space.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        private static long changeCounter;

        internal Transform standInParent;
        internal readonly List<Transform> standInChildren = new List<Transform>();
        private Vector3 lp = Vector3.zero;
        private Quaternion lr = Quaternion.identity;
        private Vector3 ls = Vector3.one;
        private long changeStamp = 1;
        private long clearStamp;

        internal Transform()
        {
        }

        private void Touch()
        {
            changeStamp = ++changeCounter;
        }

        /// <summary>The change counter now: a stamp to ask StandInMovedSince about later.</summary>
        internal static long StandInNow
        {
            get { return changeCounter; }
        }

        /// <summary>Whether this transform or a parent was changed after the stamp.</summary>
        internal bool StandInMovedSince(long stamp)
        {
            for (Transform t = this; t != null; t = t.standInParent)
            {
                if (t.changeStamp > stamp)
                {
                    return true;
                }
            }
            return false;
        }

        // ---- local space ----

        public Vector3 localPosition
        {
            get { return lp; }
            set { lp = value; Touch(); }
        }

        public Quaternion localRotation
        {
            get { return lr; }
            set { lr = value; Touch(); }
        }

        public Vector3 localScale
        {
            get { return ls; }
            set { ls = value; Touch(); }
        }

        public Vector3 localEulerAngles
        {
            get { return lr.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        // ---- world space ----

        public Vector3 position
        {
            get { return standInParent == null ? lp : standInParent.TransformPoint(lp); }
            set { localPosition = standInParent == null ? value : standInParent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return standInParent == null ? lr : standInParent.rotation * lr; }
            set { localRotation = standInParent == null ? value : Quaternion.Inverse(standInParent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            get { return standInParent == null ? ls : Vector3.Scale(standInParent.lossyScale, ls); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(lp, lr, ls);
                return standInParent == null ? local : standInParent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get { return localToWorldMatrix.inverse; }
        }

        public bool hasChanged
        {
            get
            {
                for (Transform t = this; t != null; t = t.standInParent)
                {
                    if (t.changeStamp > clearStamp)
                    {
                        return true;
                    }
                }
                return false;
            }
            set
            {
                if (value)
                {
                    Touch();
                }
                else
                {
                    clearStamp = ++changeCounter;
                }
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            lp = localPosition;
            lr = localRotation;
            Touch();
        }

        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = this.position;
            rotation = this.rotation;
        }

        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation)
        {
            localPosition = lp;
            localRotation = lr;
        }

        // ---- space conversions ----

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = lp + lr * Vector3.Scale(ls, position);
            return standInParent == null ? p : standInParent.TransformPoint(p);
        }

        public Vector3 TransformPoint(float x, float y, float z)
        {
            return TransformPoint(new Vector3(x, y, z));
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = standInParent == null ? position : standInParent.InverseTransformPoint(position);
            return DivideScale(Quaternion.Inverse(lr) * (p - lp), ls);
        }

        public Vector3 InverseTransformPoint(float x, float y, float z)
        {
            return InverseTransformPoint(new Vector3(x, y, z));
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        public Vector3 TransformDirection(float x, float y, float z)
        {
            return TransformDirection(new Vector3(x, y, z));
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public Vector3 InverseTransformDirection(float x, float y, float z)
        {
            return InverseTransformDirection(new Vector3(x, y, z));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = lr * Vector3.Scale(ls, vector);
            return standInParent == null ? v : standInParent.TransformVector(v);
        }

        public Vector3 TransformVector(float x, float y, float z)
        {
            return TransformVector(new Vector3(x, y, z));
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = standInParent == null ? vector : standInParent.InverseTransformVector(vector);
            return DivideScale(Quaternion.Inverse(lr) * v, ls);
        }

        public Vector3 InverseTransformVector(float x, float y, float z)
        {
            return InverseTransformVector(new Vector3(x, y, z));
        }

        private static Vector3 DivideScale(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        // ---- moving ----

        public void Translate(Vector3 translation)
        {
            Translate(translation, Space.Self);
        }

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }

        public void Translate(float x, float y, float z)
        {
            Translate(new Vector3(x, y, z), Space.Self);
        }

        public void Translate(float x, float y, float z, Space relativeTo)
        {
            Translate(new Vector3(x, y, z), relativeTo);
        }

        public void Translate(Vector3 translation, Transform relativeTo)
        {
            position += relativeTo == null ? translation : relativeTo.TransformDirection(translation);
        }

        public void Rotate(Vector3 eulers)
        {
            Rotate(eulers, Space.Self);
        }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = lr * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        }

        public void Rotate(Vector3 axis, float angle)
        {
            Rotate(axis, angle, Space.Self);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self)
            {
                localRotation = lr * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target)
        {
            LookAt(target.position, Vector3.up);
        }

        public void LookAt(Transform target, Vector3 worldUp)
        {
            LookAt(target.position, worldUp);
        }

        public void LookAt(Vector3 worldPosition)
        {
            LookAt(worldPosition, Vector3.up);
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f)
            {
                rotation = Quaternion.LookRotation(dir, worldUp);
            }
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return standInParent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.standInParent != null)
                {
                    t = t.standInParent;
                }
                return t;
            }
        }

        public int childCount
        {
            get { return standInChildren.Count; }
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == standInParent || standInDestroyed)
            {
                return;
            }
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent of '" + name + "' to one of its own children.");
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = standInGameObject.activeInHierarchy;
            if (standInParent != null)
            {
                standInParent.standInChildren.Remove(this);
            }
            standInParent = p;
            if (p != null)
            {
                p.standInChildren.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                localScale = p == null ? worldScale : DivideScale(worldScale, p.lossyScale);
            }
            Touch();
            if (wasActive != standInGameObject.activeInHierarchy)
            {
                StandIn.Player.RefreshTree(standInGameObject);
            }
        }

        public Transform GetChild(int index)
        {
            // A bad index throws ArgumentOutOfRangeException from the list here. Unity throws a
            // UnityException saying the child is out of bounds.
            return standInChildren[index];
        }

        public Transform Find(string n)
        {
            if (n == null)
            {
                return null;
            }
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.standInChildren)
                {
                    if (IsAlive(c) && c.standInGameObject.standInName == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null))
            {
                return false;
            }
            for (Transform t = this; t != null; t = t.standInParent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        public int GetSiblingIndex()
        {
            return standInParent == null ? SceneManagement.SceneManager.StandInRootIndex(this) : standInParent.standInChildren.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (standInParent == null)
            {
                // A root transform keeps its place here. Unity reorders root objects in the scene.
                return;
            }
            List<Transform> list = standInParent.standInChildren;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public IEnumerator GetEnumerator()
        {
            return standInChildren.ToArray().GetEnumerator();
        }

        internal void StandInCopyLocal(Transform from)
        {
            lp = from.lp;
            lr = from.lr;
            ls = from.ls;
            Touch();
        }
    }
}
