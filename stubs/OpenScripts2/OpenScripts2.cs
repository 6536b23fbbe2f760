// Stand-in for the OpenScripts2 mod: the axis enum and transform proxies (a recorded parent and local pose that a
// transform can be moved to, keeping its own parent), working as the workshop's callers expect.
using System;
using UnityEngine;

namespace OpenScripts2
{
    public class OpenScripts2_BasePlugin
    {
        public enum Axis { X, Y, Z }
    }

    [Serializable]
    public class TransformProxy
    {
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public TransformProxy() { }
        public TransformProxy(Transform t)
        {
            parent = t.parent;
            localPosition = t.localPosition;
            localRotation = t.localRotation;
        }
    }

    public static class TransformProxyExtensions
    {
        public static void GoToTransformProxy(this Transform t, TransformProxy proxy)
        {
            t.position = proxy.parent != null ? proxy.parent.TransformPoint(proxy.localPosition) : proxy.localPosition;
            t.rotation = proxy.parent != null ? proxy.parent.rotation * proxy.localRotation : proxy.localRotation;
        }
    }
}
