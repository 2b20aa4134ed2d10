// Stand-in for Unity's Transform and RectTransform: parent, children, local and world pose
// and their matrices; a RectTransform keeps its anchors, pivot, positions and sizes.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public Transform Find(string n)
        {
            // Only direct children are searched, with the whole string taken as one name, unlike
            // Unity, which also follows '/'-separated paths down the hierarchy.
            foreach (Transform child in m_children)
                if (child.name == n) return child;
            return null;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            // Nothing stops making a transform its own parent or a child of one of its
            // descendants, which Unity refuses.
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            gameObject.Wake();
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Matrix4x4 localToWorldMatrix
            => (m_parent == null ? Matrix4x4.identity : m_parent.localToWorldMatrix) * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        internal virtual Transform CopyPoseTo(Transform to)
        {
            to.m_localPosition = m_localPosition;
            to.m_localRotation = m_localRotation;
            to.m_localScale = m_localScale;
            return to;
        }

        // AddComponent<RectTransform> replaces the plain Transform in place.
        internal RectTransform BecomeRect()
        {
            GameObject go = gameObject;
            var rect = new RectTransform { m_gameObject = go, m_awoken = true };
            CopyPoseTo(rect);
            rect.m_parent = m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = rect;
            rect.m_children.AddRange(m_children);
            foreach (Transform child in m_children) child.m_parent = rect;
            go.m_components[go.m_components.IndexOf(this)] = rect;
            go.transform = rect;
            m_destroyed = true;
            s_live.Remove(this);
            return rect;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        internal override Transform CopyPoseTo(Transform to)
        {
            if (to is RectTransform r)
            {
                r.anchorMin = anchorMin;
                r.anchorMax = anchorMax;
                r.pivot = pivot;
                r.anchoredPosition = anchoredPosition;
                r.sizeDelta = sizeDelta;
            }
            return base.CopyPoseTo(to);
        }
    }
}
