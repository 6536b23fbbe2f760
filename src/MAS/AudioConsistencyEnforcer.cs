using FistVR;
using UnityEngine;

/// <summary>
/// Keeps a firearm's handling sounds consistent when its FVRFireArm.AudioClipSet is swapped at runtime.
/// 
/// 1. Clones the default audio set on Awake() as a baseline.
/// 2. Monitors FVRFireArm.AudioClipSet.
/// 3. If swapped, builds a new set from the baseline and carries over the new set's
///    shot reports, magazine sounds and loudness/tail settings.
/// </summary>
[DefaultExecutionOrder(100)]
public class AudioConsistencyEnforcer : MonoBehaviour
{
    [Header("Audio Profiles")]
    [Tooltip("A complete clone of the weapon's factory audio set, used as the bulletproof fallback.")]
    public FVRFirearmAudioSet BaseHandlingAudioProfile;

    private FVRFireArm m_firearm;
    private FVRFirearmAudioSet m_lastAudioClipSet;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    public void Awake()
    {
        m_firearm = GetComponent<FVRFireArm>();
        if (m_firearm != null && m_firearm.AudioClipSet != null)
        {
            m_lastAudioClipSet = m_firearm.AudioClipSet;
            // Instantiate copies the asset, so the baseline is independent of later edits to the
            // original set.
            BaseHandlingAudioProfile = Instantiate(m_lastAudioClipSet);
            BaseHandlingAudioProfile.name = m_firearm.gameObject.name + "_BaseAudioVault";

            if (EnableDebugLogging)
            {
                Debug.Log("[AudioConsistencyEnforcer] Factory audio set successfully cloned into baseline vault.");
            }
        }
        else
        {
            Debug.LogError("[AudioConsistencyEnforcer] Fatal: No FVRFireArm or AudioClipSet found on the object!");
        }
    }
    
    public void LateUpdate()
    {
        if (m_firearm == null) return;

        FVRFirearmAudioSet currentSet = m_firearm.AudioClipSet;
        if (currentSet == null) return;

        // This is a reference comparison. Storing the enforced clone rather than currentSet means
        // this class's own assignment does not trigger again next frame.
        if (currentSet != m_lastAudioClipSet)
        {
            FVRFirearmAudioSet enforced = CreateEnforcedClone(currentSet);
            m_firearm.AudioClipSet = enforced;
            m_lastAudioClipSet = enforced;

            if (EnableDebugLogging)
            {
                Debug.Log("[AudioConsistencyEnforcer] Detected new audio set. Cloned and enforced mechanical handling sounds on: " + currentSet.name);
            }
        }
    }

    private FVRFirearmAudioSet CreateEnforcedClone(FVRFirearmAudioSet source)
    {
        // Handling sounds come from the baseline. The clips below are copied only when non-null,
        // so a source lacking them keeps the baseline clip. Flags, pitch and loudness are copied
        // unconditionally.
        FVRFirearmAudioSet enforced = Instantiate(BaseHandlingAudioProfile);
        enforced.name = source.name + "_Enforced";

        // Preserve shot report clips from the newly applied set
        if (source.Shots_Main != null) enforced.Shots_Main = source.Shots_Main;
        if (source.Shots_Suppressed != null) enforced.Shots_Suppressed = source.Shots_Suppressed;
        if (source.Shots_LowPressure != null) enforced.Shots_LowPressure = source.Shots_LowPressure;

        // Carry over magazine sounds from the newly applied set
        if (source.MagazineIn != null) enforced.MagazineIn = source.MagazineIn;
        if (source.MagazineOut != null) enforced.MagazineOut = source.MagazineOut;
        if (source.MagazineInsertRound != null) enforced.MagazineInsertRound = source.MagazineInsertRound;
        if (source.MagazineEjectRound != null) enforced.MagazineEjectRound = source.MagazineEjectRound;

        // Keep tail and loudness properties of the newly applied set
        enforced.UsesTail_Main = source.UsesTail_Main;
        enforced.UsesTail_Suppressed = source.UsesTail_Suppressed;
        enforced.UsesLowPressureSet = source.UsesLowPressureSet;

        enforced.TailPitchMod_Main = source.TailPitchMod_Main;
        enforced.TailPitchMod_Suppressed = source.TailPitchMod_Suppressed;
        enforced.TailPitchMod_LowPressure = source.TailPitchMod_LowPressure;
        enforced.Loudness_Primary = source.Loudness_Primary;
        enforced.Loudness_OperationMult = source.Loudness_OperationMult;

        return enforced;
    }
}
