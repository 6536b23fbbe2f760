/*
 * Ejects the firearm's magazine when a hinged latch is pushed past an angle threshold while a held
 * object touches it. A forwarder component on the joint's object relays collisions to
 * ReportCollision, which resets a timer only for held physics objects other than the firearm's own
 * body. FixedUpdate advances that timer and ejects when a recent touch coincides with a joint
 * angle below Threshold. Assigning FireArm connects the joint to the firearm's root rigidbody
 * using an anchor that Awake measures.
 */
using FistVR;
using ModularWorkshop;
using UnityEngine;

public class MagLatchCollisionForwarder : MonoBehaviour
{
    public ModulPhysicalMagReleaseLatch Target;

    private void OnCollisionStay(Collision col)
    {
        if (Target != null) Target.ReportCollision(col);
    }
}

public class ModulPhysicalMagReleaseLatch : MonoBehaviour, IPartFireArmRequirement
{
    private FVRFireArm _fireArm;
    public HingeJoint Joint;
    private Vector3 _connectedAnchor;
    private bool _hasStoredAnchor;

    public float Threshold = -35f;
    /// <summary>
    /// The timer starts above the 0.03 s window so nothing ejects before the first held touch.
    /// </summary>
    private float timeSinceLastCollision = 6f;
    
    public FVRFireArm FireArm
    {
        get { return _fireArm; }
        set
        {
            _fireArm = value;
            if (Joint == null) Joint = GetComponentInChildren<HingeJoint>();
            // Auto-configuration is turned off so the joint keeps the pivot measured in Awake,
            // expressed in the root body's local space, rather than having Unity compute it when
            // the body is connected.
            if (_fireArm != null && _fireArm.RootRigidbody != null && _hasStoredAnchor)
            {
                Joint.autoConfigureConnectedAnchor = false;
                Joint.connectedAnchor = _connectedAnchor;
                Joint.connectedBody = _fireArm.RootRigidbody;
            }
            else if (Joint != null)
            {
                Joint.connectedBody = null;
            }
        }
    }

    private void Awake()
    {
        if (Joint == null) Joint = GetComponentInChildren<HingeJoint>();
        if (Joint != null)
        {
            MagLatchCollisionForwarder fwd = Joint.gameObject.GetComponent<MagLatchCollisionForwarder>();
            if (fwd == null) fwd = Joint.gameObject.AddComponent<MagLatchCollisionForwarder>();
            fwd.Target = this;
        }

        FVRFireArm fa = GetComponentInParent<FVRFireArm>();
        if (fa != null && fa.RootRigidbody != null && Joint != null)
        {
            Vector3 worldAnchor = Joint.transform.TransformPoint(Joint.anchor);
            _connectedAnchor = fa.RootRigidbody.transform.InverseTransformPoint(worldAnchor);
            _hasStoredAnchor = true;
        }
    }

    private void FixedUpdate()
    {
        if (_fireArm == null || Joint == null) return;

        // The timer stops growing once it passes 5 s. Only touches within the last 0.03 s count:
        // after a reset to 0, two 0.02 s steps bring it to 0.04, which is outside the window.
        if (timeSinceLastCollision < 5f)
            timeSinceLastCollision += Time.deltaTime;

        if (_fireArm.Magazine != null && timeSinceLastCollision < 0.03f && Joint.angle < Threshold)
        {
            _fireArm.EjectMag(true);
        }
    }

    public void ReportCollision(Collision col)
    {
        if (_fireArm == null) return;
        if (col.collider.attachedRigidbody == null) return;
        if (col.collider.attachedRigidbody == _fireArm.RootRigidbody) return;

        FVRPhysicalObject phys = col.collider.attachedRigidbody.gameObject.GetComponent<FVRPhysicalObject>();
        if (phys != null && phys.IsHeld)
            timeSinceLastCollision = 0f;
    }
}
