/*
 * Animates a pokeable part between a start pose and an end pose. A poke plays an optional sound
 * and sets a flag and a timer, and Update pushes the part toward its end pose until the timer runs
 * out, then eases it back. One blend value from 0 to 1 drives both position and rotation.
 */
using FistVR;
using UnityEngine;

public class ForwardAssist : FVRInteractiveObject
{
    [Header("Animation Settings")]
    public Transform TargetTransform;
    public Vector3 StartPosition;
    public Vector3 EndPosition;
    public Vector3 StartRotation;
    public Vector3 EndRotation;
    public float MoveSpeed = 10f;
    public float ResetDelay = 0.2f;

    [Header("Audio Settings")]
    public AudioEvent PokeAudioEvent;
    public FVRPooledAudioType AudioType = FVRPooledAudioType.Generic;

    private float m_animFloat = 0f;
    private bool m_isPoked = false;
    private float m_resetTimer = 0f;

    protected void Awake()
    {
        base.Awake();
        if (TargetTransform == null) TargetTransform = this.transform;
        // A zero vector counts as unset, so a start pose set exactly at the origin is replaced by
        // the transform's current local pose.
        if (StartPosition == Vector3.zero) StartPosition = TargetTransform.localPosition;
        if (StartRotation == Vector3.zero) StartRotation = TargetTransform.localEulerAngles;
    }

    public override void Poke(FVRViveHand hand)
    {
        if (PokeAudioEvent != null)
        {
            SM.PlayCoreSound(AudioType, PokeAudioEvent, transform.position);
        }
        m_isPoked = true;
        m_resetTimer = ResetDelay;
    }

    private void Update()
    {
        if (m_isPoked)
        {
            // With MoveSpeed 10 the blend rises 10 units per second, so it reaches 1 in about 0.1
            // s, before the default 0.2 s reset delay ends.
            m_animFloat = Mathf.MoveTowards(m_animFloat, 1f, Time.deltaTime * MoveSpeed);
            m_resetTimer -= Time.deltaTime;
            if (m_resetTimer <= 0f)
            {
                m_isPoked = false;
            }
        }
        else
        {
            m_animFloat = Mathf.MoveTowards(m_animFloat, 0f, Time.deltaTime * MoveSpeed);
        }

        if (TargetTransform != null)
        {
            TargetTransform.localPosition = Vector3.Lerp(StartPosition, EndPosition, m_animFloat);
            TargetTransform.localEulerAngles = Vector3.Lerp(StartRotation, EndRotation, m_animFloat);
        }
    }
}
