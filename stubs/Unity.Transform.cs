// Stand-in for Unity's Transform (UnityEngine): parents and children, local and world position, rotation and scale,
// and the conversions between them. It computes for real.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentOf;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => parentOf;
            set => SetParent(value, true);
        }

        public Transform Find(string name)
        {
            // Only a direct child whose name matches exactly is found; Unity's Find also takes
            // slash-separated paths such as arm/hand to look further down the hierarchy.
            foreach (Transform c in children) if (c.gameObject.name == name) return c;
            return null;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 at = position;
            Quaternion turn = rotation;
            Vector3 scale = lossyScale;
            parentOf?.children.Remove(this);
            parentOf = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = at;
            rotation = turn;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = parentOf != null ? parentOf.lossyScale : Vector3.one;
                return Vector3.Scale(s, localScale);
            }
        }

        public Vector3 position
        {
            get => parentOf != null ? parentOf.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentOf != null ? parentOf.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentOf != null ? parentOf.rotation * localRotation : localRotation;
            set => localRotation = parentOf != null ? Quaternion.Inverse(parentOf.rotation) * value : value;
        }

        public void SetPositionAndRotation(Vector3 at, Quaternion turn)
        {
            position = at;
            rotation = turn;
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, q = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }
}
