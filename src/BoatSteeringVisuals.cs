/*
 * Turns the ship's wheel and rudder models to follow the steer input read from a BoatController
 * each frame. Both angles ease toward a target proportional to the input. The rudder keeps the
 * rest rotation it had at start, while the wheel's local rotation is replaced outright.
 */
using UnityEngine;

public class BoatSteeringVisuals : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private BoatController controller;
    [SerializeField] private Transform wheel;
    [SerializeField] private Transform rudder;

    [Header("Wheel")]
    [SerializeField] private float wheelMaxAngle = 90f;
    [SerializeField] private float wheelSpeed = 8f;
    [Tooltip("Local axis the wheel rotates around")]
    [SerializeField] private Vector3 wheelAxis = Vector3.forward;

    [Header("Rudder")]
    [SerializeField] private float rudderMaxAngle = 35f;
    [SerializeField] private float rudderSpeed = 6f;
    [Tooltip("Local axis the rudder rotates around (adjust to match the tilt)")]
    [SerializeField] private Vector3 rudderAxis = Vector3.up;

    private float currentWheelAngle;
    private float currentRudderAngle;
    private Quaternion rudderBaseRotation;

    private void Start()
    {
        // Falls back to a BoatController on a parent object when none is assigned.
        if (controller == null)
            controller = GetComponentInParent<BoatController>();

        if (rudder != null)
            rudderBaseRotation = rudder.localRotation;
    }

    private void LateUpdate()
    {
        if (controller == null) return;

        UpdateWheel();
        UpdateRudder();
    }

    private void UpdateWheel()
    {
        if (wheel == null) return;

        // Boat steers right (SteerInput > 0) → wheel top turns right (negative angle = clockwise)
        float steer = -controller.SteerInput;
        float targetAngle = steer * wheelMaxAngle;
        // Frame-rate dependent ease: at 60 fps, t = 8/60 ≈ 0.13, so each frame closes about 13% of
        // the gap; full right input aims at −90 degrees.
        currentWheelAngle = Mathf.Lerp(currentWheelAngle, targetAngle, wheelSpeed * Time.deltaTime);

        wheel.localRotation = Quaternion.AngleAxis(currentWheelAngle, wheelAxis);
    }

    private void UpdateRudder()
    {
        if (rudder == null) return;

        // Boat steers right (SteerInput > 0) → rudder turns left (negative angle = counter-clockwise from above)
        float steer = -controller.SteerInput;
        float targetAngle = steer * rudderMaxAngle;
        // Same ease using rudderSpeed; full right input aims at −35 degrees around rudderAxis.
        currentRudderAngle = Mathf.Lerp(currentRudderAngle, targetAngle, rudderSpeed * Time.deltaTime);

        rudder.localRotation = rudderBaseRotation * Quaternion.AngleAxis(currentRudderAngle, rudderAxis);
    }
}
