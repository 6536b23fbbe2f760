using UnityEngine;
using FistVR;

/// <summary>
/// Standalone component to preserve and enforce handling/cycling audio consistency across suppressed and unsuppressed rounds.
/// </summary>
[DefaultExecutionOrder(100)]
public class AudioConsistencyAttachable : MonoBehaviour
{
    [Header("Audio Profiles")]
    [Tooltip("A complete clone of the weapon's factory audio set, used as the bulletproof fallback.")]
    public FVRFirearmAudioSet BaseHandlingAudioProfile;

    private AttachableFirearm m_firearm;
    /// <summary>
    /// These hold the enforced clone now on the firearm and the source set it was built from.
    /// </summary>
    private FVRFirearmAudioSet m_lastAudioClipSet;
    private FVRFirearmAudioSet m_lastSourceAudioClipSet;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    public void Awake()
    {
        m_firearm = GetComponent<AttachableFirearm>();
        if (m_firearm != null && m_firearm.AudioClipSet != null)
        {
            m_lastSourceAudioClipSet = m_firearm.AudioClipSet;
            // Instantiate copies the asset, so edits to clones never touch the shared factory set.
            // Any inspector value here is replaced.
            BaseHandlingAudioProfile = Instantiate(m_lastSourceAudioClipSet);
            BaseHandlingAudioProfile.name = m_firearm.gameObject.name + "_BaseAudioVault";

            // Instantiate an enforced clone of the factory gunshots + base handling sounds
            FVRFirearmAudioSet enforcedClip = CreateEnforcedClone(m_lastSourceAudioClipSet);
            m_firearm.AudioClipSet = enforcedClip;
            m_lastAudioClipSet = enforcedClip;

            if (EnableDebugLogging)
            {
                Debug.Log("[AudioConsistencyAttachable] Factory audio set successfully cloned into baseline vault and enforced on Awake.");
            }
        }
        else
        {
            Debug.LogError("[AudioConsistencyAttachable] Fatal: No AttachableFirearm or AudioClipSet found on the object!");
        }
    }

    /// <summary>
    /// Execution order 100 runs this after default-order scripts, so a set they swap in this frame
    /// is replaced in the same frame.
    /// </summary>
    public void LateUpdate()
    {
        if (m_firearm == null) return;

        // Detect swaps of the assigned audio set
        FVRFirearmAudioSet currentAudioClipSet = m_firearm.AudioClipSet;
        if (currentAudioClipSet == null) return;

        // Only the most recent source is remembered. Switching from A to B and back to A builds a
        // fresh clone of A.
        if (currentAudioClipSet != m_lastAudioClipSet)
        {
            // If the previous source set was put back, re-assign our enforced clone
            if (currentAudioClipSet == m_lastSourceAudioClipSet)
            {
                m_firearm.AudioClipSet = m_lastAudioClipSet;
            }
            else
            {
                // A completely NEW audio set has been assigned: clone and enforce!
                m_lastSourceAudioClipSet = currentAudioClipSet;
                FVRFirearmAudioSet enforcedClip = CreateEnforcedClone(currentAudioClipSet);
                m_firearm.AudioClipSet = enforcedClip;
                m_lastAudioClipSet = enforcedClip;

                if (EnableDebugLogging)
                {
                    Debug.Log("[AudioConsistencyAttachable] TRULY new audio set detected. Cloned and enforced mechanical handling sounds on: " + currentAudioClipSet.name);
                }
            }
        }
    }

    /// <summary>
    /// Clones the factory base set and copies the source set's gunshots, magazine clips and routing flags into it.
    /// </summary>
    private FVRFirearmAudioSet CreateEnforcedClone(FVRFirearmAudioSet source)
    {
        // Needs BaseHandlingAudioProfile, which Awake fills. Any clip left null in the source
        // keeps the factory clip.
        FVRFirearmAudioSet clone = Instantiate(BaseHandlingAudioProfile);
        clone.name = source.name + "_Enforced";

        // Inject custom gunshot variations if they exist in the source custom profile
        if (source.Shots_Main != null) clone.Shots_Main = source.Shots_Main;
        if (source.Shots_Suppressed != null) clone.Shots_Suppressed = source.Shots_Suppressed;
        if (source.Shots_LowPressure != null) clone.Shots_LowPressure = source.Shots_LowPressure;

        // Inject custom magazine variations if they exist in the source custom profile
        if (source.MagazineIn != null) clone.MagazineIn = source.MagazineIn;
        if (source.MagazineOut != null) clone.MagazineOut = source.MagazineOut;
        if (source.MagazineInsertRound != null) clone.MagazineInsertRound = source.MagazineInsertRound;
        if (source.MagazineEjectRound != null) clone.MagazineEjectRound = source.MagazineEjectRound;

        // Preserve routing flags and modifiers
        clone.UsesTail_Main = source.UsesTail_Main;
        clone.UsesTail_Suppressed = source.UsesTail_Suppressed;
        clone.UsesLowPressureSet = source.UsesLowPressureSet;
        clone.TailPitchMod_Main = source.TailPitchMod_Main;
        clone.TailPitchMod_Suppressed = source.TailPitchMod_Suppressed;
        clone.TailPitchMod_LowPressure = source.TailPitchMod_LowPressure;
        clone.Loudness_Primary = source.Loudness_Primary;
        clone.Loudness_OperationMult = source.Loudness_OperationMult;

        return clone;
    }
}
