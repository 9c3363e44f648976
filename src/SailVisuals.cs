/*
 * Drives the sail visuals from the controller's NormalizedSpeed each LateUpdate, swinging the
 * booms first and then swapping the sail meshes. The unfurled meshes show as soon as speed exceeds
 * unfurlSpeedThreshold. The furled meshes come back only once the boom swing has returned to zero,
 * so furling waits for the booms to close. The swing target grows linearly from zero at
 * unfurlSpeedThreshold to boomSwingAngle at fullyUnfurledThreshold, with a small sine sway added
 * on top, and is eased toward each frame relative to each boom's rotation captured in Start.
 */
using UnityEngine;

/// <summary>
/// Manages distinct sail mesh states (up/down) and boom swing animation.
/// Sails SWAP between two meshes - the unfurled mesh (down) is visible when the boat
/// is moving, and the furled mesh (up) takes over when it is not.
/// Booms swing outward (Y-axis rotation) at full sail speed, independent of mesh state.
///
/// Assign Mast_01, Mast_02 and Front_SailRigging_01 as the boom transforms in the inspector.
/// </summary>
public class SailVisuals : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private BoatController controller;

    [Header("Sail Meshes (unfurled/down)")]
    [SerializeField] private GameObject[] sailsDown;

    [Header("Sail Meshes (furled/up)")]
    [SerializeField] private GameObject[] sailsUp;

    [Header("Booms / Mast Arms (parents of the sails)")]
    [Tooltip("The mast/rigging transforms that swing outward. Assign: Mast_01, Mast_02, Front_SailRigging_01")]
    [SerializeField] private Transform[] booms;

    [Header("Unfurl")]
    [SerializeField] private float unfurlSpeedThreshold = 0.15f;
    [SerializeField] private float fullyUnfurledThreshold = 0.4f;

    [Header("Boom Swing")]
    [Tooltip("Y-axis angle the booms swing to when at full speed")]
    [SerializeField] private float boomSwingAngle = 45f;

    [SerializeField] private float boomSwingSpeed = 2f;

    [Tooltip("Subtle sway oscillation on the booms")]
    [SerializeField] private float boomOscillation = 3f;

    [SerializeField] private float boomOscillationSpeed = 0.8f;

    private bool sailsAreDown = false;
    private bool wantSailsDown = true;
    private Quaternion[] boomBaseRotations;
    private float currentBoomSwing = 0f;

    private void Start()
    {
        if (controller == null)
            controller = GetComponentInParent<BoatController>();

        // Null boom slots keep an identity rotation here, and the swing loop skips them.
        boomBaseRotations = new Quaternion[booms.Length];
        for (int i = 0; i < booms.Length; i++)
        {
            if (booms[i] != null)
                boomBaseRotations[i] = booms[i].localRotation;
        }

        // SetSailState is not called, so the meshes keep their scene-authored active flags until
        // the first transition.
        sailsAreDown = true;
        wantSailsDown = true;
    }

    private void LateUpdate()
    {
        if (controller == null) return;

        float normalizedSpeed = controller.NormalizedSpeed;

        // Booms update first so the furl check below sees this frame's swing value.
        UpdateBoomSwing(normalizedSpeed);
        UpdateSailState(normalizedSpeed);
    }

    private void UpdateSailState(float normalizedSpeed)
    {
        wantSailsDown = normalizedSpeed > unfurlSpeedThreshold;

        if (wantSailsDown && !sailsAreDown)
        {
            SetSailState(true);
        }
        else if (!wantSailsDown && sailsAreDown)
        {
            // Furling is deferred until the booms have fully closed; until then the unfurled
            // meshes stay visible.
            if (currentBoomSwing <= 0f)
            {
                currentBoomSwing = 0f;
                SetSailState(false);
            }
        }
    }

    private void SetSailState(bool down)
    {
        sailsAreDown = down;

        // "Down" sail = full unfurled mesh = sails deployed at speed (down = they fall into
        // place from their up/furled position). See SailVisuals comment for the swap logic.
        for (int i = 0; i < sailsDown.Length; i++)
        {
            if (sailsDown[i] != null)
                sailsDown[i].SetActive(down);
        }

        for (int i = 0; i < sailsUp.Length; i++)
        {
            if (sailsUp[i] != null)
                sailsUp[i].SetActive(!down);
        }
    }

    private void UpdateBoomSwing(float normalizedSpeed)
    {
        float dt = Time.deltaTime;

        float unfurlRange = fullyUnfurledThreshold - unfurlSpeedThreshold;
        // fullyUnfurledThreshold must exceed unfurlSpeedThreshold. With the defaults the range is
        // 0.25, so a speed of 0.275 gives 0.5 and a target of 22.5°.
        float unfurlAmount = Mathf.Clamp01((normalizedSpeed - unfurlSpeedThreshold) / unfurlRange);
        float targetSwing = unfurlAmount * boomSwingAngle;

        if (unfurlAmount > 0.01f)
        {
            float oscillation = Mathf.Sin(Time.time * boomOscillationSpeed) * boomOscillation * unfurlAmount;
            targetSwing += oscillation;
        }

        // When closing, this aims 5° below zero, so the lerp can cross zero instead of only
        // approaching it. While the booms are out, they settle on targetSwing.
        float targetSwingProactive = targetSwing <= 0f ? targetSwing - 5f : targetSwing;

        // With the defaults at 60 fps, the swing closes about 3% of the gap per frame (2 × 0.016).
        currentBoomSwing = Mathf.Lerp(currentBoomSwing,
            targetSwingProactive,
            boomSwingSpeed * dt);

        // With the defaults, this holds only at or below unfurlSpeedThreshold, because the sway is
        // scaled by unfurlAmount. The clamp stops the overshoot at exactly zero, which lets the
        // furl check fire.
        if (targetSwing <= 0f)
        {
            currentBoomSwing = Mathf.Max(currentBoomSwing, 0f);
        }

        Quaternion swingRotation = Quaternion.Euler(0f, currentBoomSwing, 0f);

        for (int i = 0; i < booms.Length; i++)
        {
            if (booms[i] != null)
            {
                // Swing is applied after the base rotation, so it turns about each boom's own
                // local Y axis as it stood at start.
                booms[i].localRotation = boomBaseRotations[i] * swingRotation;
            }
        }
    }
}
