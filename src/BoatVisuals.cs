/*
 * Rolls and pitches a child boat model for show, without touching the physics body. It leans into
 * turns from the steer input, and fore or aft from how fast CurrentSpeed changes.
 */
using UnityEngine;

public class BoatVisuals : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Transform boatModel;
    [SerializeField] private BoatController controller;

    [Header("Turn Tilt")]
    [SerializeField] private float maxTurnTilt = 15f;
    [SerializeField] private float tiltSpeed = 5f;

    [Header("Acceleration Lean")]
    [SerializeField] private float maxAccelPitch = 5f;
    [SerializeField] private float maxBrakePitch = -8f;
    [SerializeField] private float pitchSpeed = 3f;

    private float currentTilt;
    private float currentPitch;
    private float previousSpeed;

    private void Start()
    {
        if (controller == null)
            controller = GetComponent<BoatController>();
    }

    private void LateUpdate()
    {
        if (boatModel == null || controller == null)
            return;

        float dt = Time.deltaTime;

        // === Turn tilt (roll into turns) ===
        float targetTilt = controller.SteerInput * -maxTurnTilt;
        currentTilt = Mathf.LerpAngle(currentTilt, targetTilt, tiltSpeed * dt);

        // === Acceleration / brake lean (pitch fore/aft) ===
        float speedDelta = (controller.CurrentSpeed - previousSpeed) / Mathf.Max(dt, 0.001f);
        previousSpeed = controller.CurrentSpeed;

        float targetPitch = 0f;
        // Changes within ±1 m/s² leave the target at 0; beyond that the lean scales up to full at
        // 20 m/s², e.g. +10 gives 2.5 degrees and −10 gives −4.
        if (speedDelta > 1f)
            targetPitch = Mathf.Lerp(0f, maxAccelPitch, Mathf.Clamp01(speedDelta / 20f));
        else if (speedDelta < -1f)
            targetPitch = Mathf.Lerp(0f, maxBrakePitch, Mathf.Clamp01(-speedDelta / 20f));

        currentPitch = Mathf.LerpAngle(currentPitch, targetPitch, pitchSpeed * dt);

        // === Apply to BoatModel only ===
        boatModel.localPosition = Vector3.zero;
        boatModel.localRotation = Quaternion.Euler(currentPitch, 0f, currentTilt);
    }
}
