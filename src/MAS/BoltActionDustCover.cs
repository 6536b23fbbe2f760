/*
 * Rotates a dust cover's geometry about its local Z between ClosedRot and OpenRot, in step with
 * the bolt handle's rotation. With the handle down, a simple interaction toggles the cover. With
 * the handle up, an interaction only closes it, and FVRUpdate opens it again on the next frame.
 */
using FistVR;
using UnityEngine;

public class BoltActionDustCover : FVRInteractiveObject
{
    public FVRFireArm BoltActionRifle;
	public BoltActionRifle_Handle BoltActionRifle_Handle;
    public Transform DustCoverGeo;
    /// <summary>
    /// Logical state. The geometry eases toward m_tarRot separately in FVRUpdate.
    /// </summary>
    private bool m_isOpen;
    public float OpenRot;
    public float ClosedRot;
    private float m_curRot;
    private float m_tarRot;
    public AudioEvent AudEvent_CoverOpen;
    public AudioEvent AudEvent_CoverClose;
    public float RotSpeed = 360f;

    public override void Awake()
	{
		base.Awake();
		this.m_curRot = this.ClosedRot;
		this.m_tarRot = this.ClosedRot;
	}

	public override void SimpleInteraction(FVRViveHand hand)
	{
		base.SimpleInteraction(hand);
		if (this.BoltActionRifle_Handle != null && this.BoltActionRifle_Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Down)
		{
			if (this.m_isOpen)
			{
				this.Close();
			}
			else
			{
				this.Open();
			}
		}

        else if (this.BoltActionRifle_Handle != null && this.BoltActionRifle_Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Up)
        {
            if (this.m_isOpen)
            {
                this.Close();
            }
        }
    }

    private void ToggleDustCoverState()
    {
        if (this.m_isOpen)
        {
            this.Close();
        }
        else
        {
            this.Open();
        }
    }

    public override void FVRUpdate()
	{
		base.FVRUpdate();
        if (!this.m_isOpen && this.BoltActionRifle_Handle != null && this.BoltActionRifle_Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Up)
        {
            this.Open();
        }
        // The 0.01° threshold stops updates once the cover has arrived.
        if (Mathf.Abs(this.m_tarRot - this.m_curRot) > 0.01f)
		{
			this.m_curRot = Mathf.MoveTowards(this.m_curRot, this.m_tarRot, Time.deltaTime * this.RotSpeed);
			if (this.DustCoverGeo != null)
			{
				// Only the Z angle is driven, and X and Y are set to zero.
				this.DustCoverGeo.localEulerAngles = new Vector3(0f, 0f, this.m_curRot);
			}
		}
	}

	private void Open()
	{
		if (!this.m_isOpen)
		{
			this.m_isOpen = true;
			this.m_tarRot = this.OpenRot;
            // Open and Close each set RotSpeed, so a 90° swing takes about 0.05 s opening
            // (1900°/s) and 0.11 s closing (800°/s).
            this.RotSpeed = 1900f;
            if (this.AudEvent_CoverOpen != null && this.BoltActionRifle != null)
			{
				this.BoltActionRifle.PlayAudioAsHandling(this.AudEvent_CoverOpen, base.transform.position);
			}
		}
	}

	private void Close()
	{
		if (this.m_isOpen)
		{
			this.m_isOpen = false;
			this.m_tarRot = this.ClosedRot;
            this.RotSpeed = 800f;
            if (this.AudEvent_CoverClose != null && this.BoltActionRifle != null)
			{
				this.BoltActionRifle.PlayAudioAsHandling(this.AudEvent_CoverClose, base.transform.position);
			}
		}
	}
}
