/*
 * Stand-in for the Unity engine's Transform, written for this plugin: a parent/child hierarchy with
 * local and world position, rotation and scale, Find, GetChild, SetParent, IsChildOf and LookAt.
 */
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount { get { lock (m_children) return m_children.Count; } }
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list in this stub,
        /// where Unity throws its own "Transform child out of bounds" exception.
        /// </summary>
        public Transform GetChild(int index) { lock (m_children) return m_children[index]; }

        internal List<Transform> ChildrenSnapshot() { lock (m_children) return new List<Transform>(m_children); }

        public IEnumerator GetEnumerator() => ChildrenSnapshot().GetEnumerator();

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                for (var p = m_parent; p != null; p = p.m_parent) s = Vector3.Scale(s, p.localScale);
                return s;
            }
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var s = lossyScale;
            var v = Quaternion.Inverse(rotation) * (world - position);
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == m_parent) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (m_parent != null) lock (m_parent.m_children) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (newParent != null) lock (newParent.m_children) newParent.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                if (newParent != null)
                {
                    var ps = newParent.lossyScale;
                    localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                }
                else
                {
                    localScale = scale;
                }
            }
            if (newParent != null && gameObject.activeInHierarchy) EngineLoop.AwakeHierarchy(gameObject);
        }

        /// <summary>Finds a direct child by name; a path such as "a/b" walks down level by level.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in current.ChildrenSnapshot())
                {
                    if (c.name == part) { next = c; break; }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.m_parent)
                if (t == p) return true;
            return false;
        }

        public void LookAt(Vector3 worldPosition)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir);
        }

        public void LookAt(Transform target) => LookAt(target.position);
    }
}
