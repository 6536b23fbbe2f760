// Stand-in for the Unity engine (UnityEngine): colliders, rigidbodies and joints as plain data. There is no physics:
// what it would do, the host does (it sets HingeJoint.angle and sends OnCollisionStay).
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 1f;
        public int direction = 1;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public class Rigidbody : Component { }

    public class HingeJoint : Component
    {
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
        public Rigidbody connectedBody;
        public float angle;
    }

    public class Collision
    {
        public Collider collider;
    }
}
