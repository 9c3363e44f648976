/*
 * Runs one aimable cannon. While a player holds it, look input turns the barrel within yaw and
 * elevation limits, a LineRenderer previews the shot arc, and queued fire requests launch pooled
 * cannonballs. The interaction side calls OnPlayerGrab, feeds SetAimInput and TryFire each frame,
 * and finally calls OnPlayerRelease. Reloading counts down in Update whether or not anyone holds
 * the cannon, and firing is refused until it finishes. Balls are reused once they have deactivated
 * themselves.
 */
using System.Collections.Generic;
using UnityEngine;

public class CannonController : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Transform that rotates for aiming (child of cannon base).")]
    [SerializeField] private Transform barrelPivot;
    [Tooltip("Empty at barrel tip — cannonball spawn point.")]
    [SerializeField] private Transform muzzlePoint;
    [Tooltip("LineRenderer for trajectory arc preview.")]
    [SerializeField] private LineRenderer trajectoryLine;
    [Tooltip("Cannonball prefab with Rigidbody and Cannonball component.")]
    [SerializeField] private GameObject cannonballPrefab;

    [Header("Aiming")]
    [SerializeField] private float horizontalRange = 60f;
    [SerializeField] private float elevationMin = 5f;
    [SerializeField] private float elevationMax = 45f;
    /// <summary>
    /// The rate is per unit of input, so an input of 1 on an axis turns 60 degrees in one second
    /// until it reaches a limit.
    /// </summary>
    [SerializeField] private float aimSpeed = 60f; // degrees per second

    [Header("Firing")]
    [SerializeField] private float muzzleSpeed = 30f;
    [SerializeField] private float reloadTime = 3f;

    [Header("Trajectory Preview")]
    [SerializeField] private int trajectorySegments = 30;
    [SerializeField] private float trajectoryTimeStep = 0.05f;

    // State
    private CannonState state;
    private float reloadTimer;
    private float currentYaw;
    private float currentElevation;
    private Vector2 aimInput;
    private bool isPlayerControlling;
    private bool fireRequested;

    // Object pool
    private readonly List<GameObject> cannonballPool = new();

    // Public properties
    public bool IsReady => state == CannonState.Ready;
    /// <summary>
    /// Reports 1 when ready; while reloading it rises from 0 toward 1, e.g. 1 s left of a 3 s
    /// reload gives 1 − 1/3 ≈ 0.67.
    /// </summary>
    public float ReloadProgress => state == CannonState.Reloading ? 1f - (reloadTimer / reloadTime) : 1f;

    private enum CannonState { Ready, Reloading }

    private void Awake()
    {
        // Elevation starts at the lower limit; OnPlayerGrab later replaces it with the midpoint.
        currentElevation = elevationMin;

        if (trajectoryLine != null)
            trajectoryLine.enabled = false;
    }

    private void Update()
    {
        // Reload
        if (state == CannonState.Reloading)
        {
            // Reload ticks down before the control check, so an unattended cannon still finishes
            // reloading.
            reloadTimer -= Time.deltaTime;
            if (reloadTimer <= 0f)
                state = CannonState.Ready;
        }

        if (!isPlayerControlling) return;

        // Aiming
        currentYaw += aimInput.x * aimSpeed * Time.deltaTime;
        // With the default range of 60, yaw stays within −60 to 60 degrees in the pivot's local
        // frame.
        currentYaw = Mathf.Clamp(currentYaw, -horizontalRange, horizontalRange);

        currentElevation += aimInput.y * aimSpeed * Time.deltaTime;
        currentElevation = Mathf.Clamp(currentElevation, elevationMin, elevationMax);

        if (barrelPivot != null)
            barrelPivot.localRotation = Quaternion.Euler(-currentElevation, currentYaw, 0f);

        UpdateTrajectoryLine();

        // A request is consumed on the next controlled frame; if the cannon is still reloading,
        // Fire returns early and that request is not kept for later.
        if (fireRequested)
        {
            fireRequested = false;
            Fire();
        }
    }

    // --- Public API ---

    public void SetAimInput(Vector2 lookDelta)
    {
        aimInput = lookDelta;
    }

    public void TryFire()
    {
        fireRequested = true;
    }

    public void OnPlayerGrab()
    {
        isPlayerControlling = true;
        // Reset aim to barrel-forward when grabbed
        currentYaw = 0f;
        // Midpoint of the limits: with 5 and 45 the barrel starts at 25 degrees.
        currentElevation = (elevationMin + elevationMax) * 0.5f;

        if (barrelPivot != null)
            barrelPivot.localRotation = Quaternion.Euler(-currentElevation, currentYaw, 0f);

        if (trajectoryLine != null)
            trajectoryLine.enabled = true;
    }

    public void OnPlayerRelease()
    {
        isPlayerControlling = false;
        aimInput = Vector2.zero;
        // Clearing a pending request stops a press made just before release from firing on the
        // next grab.
        fireRequested = false;

        if (trajectoryLine != null)
            trajectoryLine.enabled = false;
    }

    // --- Internal ---

    private void UpdateTrajectoryLine()
    {
        if (trajectoryLine == null || muzzlePoint == null) return;

        Vector3 startPos = muzzlePoint.position;
        // Uses the same start point, launch velocity and Physics.gravity as Fire, and follows p =
        // p0 + v·t + ½·g·t² with no drag term.
        Vector3 velocity = muzzlePoint.forward * muzzleSpeed;
        Vector3 gravity = Physics.gravity;

        // Set on every call, so a changed trajectorySegments value takes effect on the next frame.
        trajectoryLine.positionCount = trajectorySegments;

        for (int i = 0; i < trajectorySegments; i++)
        {
            float t = i * trajectoryTimeStep;
            Vector3 pos = startPos + velocity * t + 0.5f * gravity * (t * t);
            trajectoryLine.SetPosition(i, pos);
        }
    }

    private void Fire()
    {
        // The guard sits here rather than in TryFire, so repeated presses during reload do
        // nothing.
        if (state != CannonState.Ready) return;
        if (muzzlePoint == null || cannonballPrefab == null) return;

        GameObject ball = GetOrCreateCannonball();
        ball.transform.SetPositionAndRotation(muzzlePoint.position, muzzlePoint.rotation);
        ball.SetActive(true);

        Rigidbody rb = ball.GetComponent<Rigidbody>();
        // Velocities are zeroed first so a recycled ball starts from rest; VelocityChange then
        // gives it exactly muzzleSpeed along the barrel regardless of its mass.
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        rb.AddForce(muzzlePoint.forward * muzzleSpeed, ForceMode.VelocityChange);

        // Start reload
        state = CannonState.Reloading;
        reloadTimer = reloadTime;
    }

    private GameObject GetOrCreateCannonball()
    {
        // Returns the first inactive ball and moves it to the end of the list; if none is free, a
        // new one is instantiated.
        for (int i = 0; i < cannonballPool.Count; i++)
        {
            if (!cannonballPool[i].activeInHierarchy)
            {
                GameObject recycled = cannonballPool[i];
                cannonballPool.RemoveAt(i);
                cannonballPool.Add(recycled);
                return recycled;
            }
        }

        // New balls start inactive so Fire can place them at the muzzle before activating them.
        GameObject newBall = Instantiate(cannonballPrefab);
        newBall.SetActive(false);
        cannonballPool.Add(newBall);
        return newBall;
    }
}
