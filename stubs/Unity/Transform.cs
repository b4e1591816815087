// Stand-in for Unity's Transform and RectTransform (UnityEngine): hierarchy, sibling order, and the
// UI rect maths (rect, offsets and localPosition from anchors, pivot, anchoredPosition and
// sizeDelta) as Unity defines them. position and eulerAngles are plain stored values.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        Vector3 m_localPosition;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }
        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }

        public Transform parent => m_parent;
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        internal Transform[] Children() => m_children.ToArray();
        public IEnumerator GetEnumerator() => Children().GetEnumerator();

        // The flag does not matter here: local values are kept either way.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            gameObject.Wake();
        }

        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            var list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == p) return true;
            return false;
        }

        // The number of transforms in this transform's whole hierarchy, from its root down.
        public int hierarchyCount => root.Count();
        int Count()
        {
            int n = 1;
            foreach (var c in m_children) n += c.Count();
            return n;
        }

        internal virtual void CopyValuesTo(Transform t)
        {
            t.localScale = localScale; t.position = position; t.eulerAngles = eulerAngles; t.m_localPosition = m_localPosition;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        // The parent's rect, or an empty one at the origin when the parent is not a RectTransform.
        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentRect.size;
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // The pivot's place in the parent's space: the anchor reference point (between the
        // anchors, weighted by the pivot) plus anchoredPosition.
        public override Vector3 localPosition
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 anchor = pr.min + Vector2.Scale(anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot), pr.size);
                Vector2 p = anchor + anchoredPosition;
                return new Vector3(p.x, p.y, base.localPosition.z);
            }
        }

        internal override void CopyValuesTo(Transform t)
        {
            base.CopyValuesTo(t);
            var r = (RectTransform)t;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot;
            r.anchoredPosition = anchoredPosition; r.sizeDelta = sizeDelta;
        }
    }
}
