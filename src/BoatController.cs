/*
 * Drives a boat rigidbody across the stylized water. Each physics step it samples four wave
 * heights around the hull, then applies thrust, steering, sideways drag, heading correction and
 * the sprint boost to the velocity. Gravity is off: height, pitch and roll come only from the wave
 * samples in OnHeightRequestComplete, which also applies the steering yaw, so the hull turns only
 * when a height result arrives. Input comes in through the OnMove and OnSprint messages or through
 * SetInput and ClearInput, and is read only in FixedUpdate. In Simple mode an async request issued
 * in OnEnable delivers the samples; in Compute mode they are evaluated inside UpdateWaterSampling.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using StylizedWater3;
using static StylizedWater3.HeightQuerySystem;
using Unity.Mathematics;

[RequireComponent(typeof(Rigidbody))]
public class BoatController : MonoBehaviour
{
    [Header("Speed")]
    [SerializeField] private float maxSpeed = 25f;
    [SerializeField] private float boostMaxSpeed = 38f;
    /// <summary>
    /// These are applied with ForceMode.Acceleration, so acceleration, brakeForce and
    /// naturalDeceleration act in m/s² regardless of rigidbody mass.
    /// </summary>
    [SerializeField] private float acceleration = 40f;
    [SerializeField] private float brakeForce = 30f;
    [SerializeField] private float reverseMaxSpeed = 8f;
    [SerializeField] private float naturalDeceleration = 10f;

    [Header("Steering")]
    [SerializeField] private float turnSpeed = 120f;
    [SerializeField] private float turnSpeedAtMaxVelocity = 70f;
    /// <summary>
    /// Fraction of sideways speed removed per 1/60 s; HandleLateralDrag scales it by the fixed
    /// step.
    /// </summary>
    [SerializeField] private float lateralDragNormal = 0.95f;
    /// <summary>
    /// Largest change of velocity, in m/s per second, that HandleAutoCorrection applies while
    /// turning the velocity onto the heading.
    /// </summary>
    [SerializeField] private float autoCorrectStrength = 3f;

    [Header("Sprint Boost")]
    [SerializeField] private float boostAccelMultiplier = 1.8f;
    [SerializeField] private float boostDuration = 2.5f;
    /// <summary>
    /// The cooldown counts from the moment a boost starts, so with a 2.5 s boost and a 5 s cooldown
    /// the next boost can begin 2.5 s after the first ends.
    /// </summary>
    [SerializeField] private float boostCooldown = 5f;

    [Header("Water")]
    [SerializeField] private Vector2 surfaceSize = new Vector2(3f, 8f);
    [SerializeField] private float heightOffset;
    [SerializeField] private float rollAmount = 0.3f;
    /// <summary>
    /// Time constant in seconds for easing height and tilt toward the waves; 0 or less snaps
    /// straight to the samples.
    /// </summary>
    [SerializeField] private float waterSmoothing = 0.15f;

    private Interface heightInterface = new Interface();
    private Sampler heightSampler;
    private AsyncRequest heightRequest;
    /// <summary>
    /// The last smoothed normal and height are the starting points of the next Lerp.
    /// </summary>
    private Vector3 prevNormal = Vector3.up;
    private Rigidbody rb;

    private Vector2 moveInput;
    private bool sprintHeld;
    /// <summary>
    /// Heading in degrees accumulated by HandleSteering; the rigidbody rotation is rebuilt from it
    /// together with the wave tilt rather than read back.
    /// </summary>
    private float yaw;
    private float prevHeight;

    private float sprintBoostTimer;
    private float sprintCooldownTimer;

    public float CurrentSpeed { get; private set; }
    /// <summary>
    /// Clamped to 0..1 against the non-boost maxSpeed, so reversing gives 0 and boosting past 25
    /// still reads 1.
    /// </summary>
    public float NormalizedSpeed => Mathf.Clamp01(CurrentSpeed / maxSpeed);
    public float SteerInput => moveInput.x;
    public float ThrottleInput => moveInput.y;
    public bool IsBoosting => sprintBoostTimer > 0f;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        // These physics settings override whatever the Rigidbody has in the inspector; gravity is
        // off because the water sampling sets height directly.
        rb.mass = 50f;
        rb.linearDamping = 0.5f;
        rb.angularDamping = 5f;
        rb.useGravity = false;
        rb.interpolation = RigidbodyInterpolation.Interpolate;

        // yaw and prevHeight start from the placed transform, so the first steps neither swing nor
        // drop the hull.
        yaw = transform.eulerAngles.y;
        prevHeight = transform.position.y;

        // Disable PlayerInput when manual input is used
        if (TryGetComponent<PlayerInput>(out var playerInput))
            playerInput.enabled = false;
    }

    private void OnEnable()
    {
        // Initialize sampler with 4 sample points in forward/right axes
        heightSampler = new Sampler();
        // Four samples, filled by index in UpdateWaterSampling and read back by the same indices
        // in OnHeightRequestComplete.
        heightSampler.SetSampleCount(4, false);

        // Only the Simple method uses the async request, whose completion runs
        // OnHeightRequestComplete; with Compute, UpdateWaterSampling calls that method itself.
        if (heightInterface.method == Interface.Method.Simple)
        {
            heightRequest = new AsyncRequest(GetHashCode(), heightSampler, name);
            heightRequest.invalidateMisses = true;
            heightRequest.onCompleted += OnHeightRequestComplete;
            heightRequest.Issue();
        }
    }

    private void OnDisable()
    {
        if (heightRequest != null)
        {
            heightRequest.onCompleted -= OnHeightRequestComplete;
            // Unsubscribing and disposing here pairs with OnEnable, which builds a fresh sampler
            // and request on every enable.
            heightRequest.Dispose();
            heightRequest = null;
        }

        heightSampler?.Dispose();
        heightSampler = null;
    }

    // ---------------------------------------------------------------
    // Input (unified — both InputSystem_Actions and PlayerInput route here)
    // ---------------------------------------------------------------

    public void OnMove(InputValue value)
    {
        moveInput = value.Get<Vector2>();
    }

    public void OnSprint(InputValue value)
    {
        sprintHeld = value.isPressed;
    }

    /// <summary>
    /// Sets input directly while the player is steering.
    /// Bypasses PlayerInput for direct control.
    /// </summary>
    public void SetInput(Vector2 move, bool sprint)
    {
        moveInput = move;
        sprintHeld = sprint;
    }

    /// <summary>
    /// With zero throttle and steer, HandleThrust falls back to natural deceleration and
    /// HandleAutoCorrection is free to act.
    /// </summary>
    public void ClearInput()
    {
        moveInput = Vector2.zero;
        sprintHeld = false;
    }

    // ---------------------------------------------------------------
    // Physics
    // ---------------------------------------------------------------

    private void FixedUpdate()
    {
        // Order matters: thrust and steering read the velocity before drag and auto-correction
        // rewrite it, and a boost started in HandleSprintBoost only affects thrust from the next
        // step.
        UpdateWaterSampling();
        HandleThrust();
        HandleSteering();
        HandleLateralDrag();
        HandleAutoCorrection();
        HandleSprintBoost();
        UpdateBoostTimers();

        // Signed speed along the bow, read by the visuals and NormalizedSpeed; it is negative when
        // reversing.
        CurrentSpeed = Vector3.Dot(rb.linearVelocity, transform.forward);
    }

    // --- Water height sampling via StylizedWater3.HeightQuerySystem ---

    private void UpdateWaterSampling()
    {
        var boatPos = (Vector3)rb.position;

        // 4 sample corners aligned to boat forward/right axes
        heightSampler.SetSamplePosition(0,
            boatPos + transform.right * (-surfaceSize.x * 0.5f));
        heightSampler.SetSamplePosition(1,
            boatPos + transform.right * (surfaceSize.x * 0.5f));
        heightSampler.SetSamplePosition(2,
            boatPos + transform.forward * (-surfaceSize.y * 0.5f));
        heightSampler.SetSamplePosition(3,
            boatPos + transform.forward * (surfaceSize.y * 0.5f));

        if (heightInterface.method == Interface.Method.Compute)
        {
            // Re-resolve water object (handles scene changes)
            heightInterface.GetWaterObject(boatPos);
            // Returns without updating height or rotation when no water object resolves, so the
            // boat keeps its last pose.
            if (heightInterface.HasMissingReferences()) return;

            Gerstner.ComputeHeight(heightSampler, heightInterface);
            OnHeightRequestComplete();
        }
    }

    private void OnHeightRequestComplete()
    {
        // Derive corner heights — order must match sample positions set in UpdateWaterSampling
        float left  = heightSampler.heightValues[0];
        float right = heightSampler.heightValues[1];
        float back  = heightSampler.heightValues[2];
        float fwd   = heightSampler.heightValues[3];

        // Average height for vertical bobbing
        float targetHeight = (left + right + back + fwd) / 4f + heightOffset;

        // Skipped entirely when the averaged result equals the library's void value, so neither
        // height, tilt nor yaw is applied that step.
        if (HeightQuerySystem.EqualsVoid(targetHeight))
            return;

        // Smooth height transition
        float smoothedHeight;
        if (waterSmoothing > 0f)
            smoothedHeight = Mathf.Lerp(prevHeight, targetHeight, Time.fixedDeltaTime / waterSmoothing);
        else
            smoothedHeight = targetHeight;

        prevHeight = smoothedHeight;

        // Apply Y via MovePosition to preserve X/Z physics
        rb.MovePosition(new Vector3(rb.position.x, smoothedHeight, rb.position.z));

        // Zero vertical velocity so buoyancy doesn't fight the wave tracking
        var vel = rb.linearVelocity;
        vel.y = 0f;
        rb.linearVelocity = vel;

        // --- Tilt from wave slopes via HeightQuerySystem normal derivation ---
        Vector3 targetNormal = HeightQuerySystem.DeriveNormal(left, right, back, fwd, rollAmount);

        // Smooth tilt
        Vector3 smoothedNormal;
        if (waterSmoothing > 0f)
            smoothedNormal = Vector3.Lerp(prevNormal, targetNormal, Time.fixedDeltaTime / waterSmoothing);
        else
            smoothedNormal = targetNormal;

        prevNormal = smoothedNormal;

        // Slope alignment — tilts boat to match water, yaw preserved
        Quaternion slopeRot = Quaternion.FromToRotation(Vector3.up, smoothedNormal);
        Quaternion steerRot = Quaternion.Euler(0f, yaw, 0f);
        // slopeRot * steerRot applies the yaw first and then tilts that heading onto the wave
        // normal, so pitch and roll follow the water while the steering yaw is kept.
        rb.MoveRotation(slopeRot * steerRot);
    }

    // --- Thrust: throttle based on which key is held on the move axis ---

    private void HandleThrust()
    {
        float throttle = moveInput.y;
        float effectiveMax = GetEffectiveMaxSpeed();
        // Signed, so a boat moving backward gives a negative value.
        float forwardSpeed = Vector3.Dot(rb.linearVelocity, transform.forward);

        if (throttle > 0.01f)
        {
            // W held → proportional forward movement
            float speedRatio = Mathf.Clamp01(forwardSpeed / effectiveMax);
            // Quadratic falloff toward the cap: at 12.5 of 25 m/s the ratio is 0.5, the multiplier
            // 0.75, and full throttle gives 30 m/s²; at or above the cap it gives 0. While
            // boosting, the cap becomes 38 and the force is multiplied by 1.8.
            float speedMult = 1f - (speedRatio * speedRatio);
            float force = acceleration * throttle * speedMult;

            if (sprintBoostTimer > 0f)
                force *= boostAccelMultiplier;

            rb.AddForce(transform.forward * force, ForceMode.Acceleration);
        }
        else if (throttle < -0.01f)
        {
            // S held → brake/reverse
            if (forwardSpeed > 1f)
            {
                rb.AddForce(-transform.forward * brakeForce, ForceMode.Acceleration);
            }
            else
            {
                // Reverse force fades linearly to zero at reverseMaxSpeed: moving back at 4 m/s
                // with full S gives 40 × 0.5 × 1 × 0.5 = 10 m/s².
                float speedRatio = Mathf.Clamp01(Mathf.Abs(forwardSpeed) / reverseMaxSpeed);
                float force = acceleration * 0.5f * (-throttle) * (1f - speedRatio);
                rb.AddForce(-transform.forward * force, ForceMode.Acceleration);
            }
        }
        else
        {
            // No throttle key → natural deceleration
            if (Mathf.Abs(forwardSpeed) > 0.5f)
            {
                Vector3 decelDir = forwardSpeed > 0f ? -transform.forward : transform.forward;
                rb.AddForce(decelDir * naturalDeceleration, ForceMode.Acceleration);
            }
        }
    }

    // --- Steering (curved drift) ---

    private void HandleSteering()
    {
        float steer = moveInput.x;
        // Steering changes only yaw; the velocity is brought round to the new heading by
        // HandleLateralDrag and HandleAutoCorrection.
        if (Mathf.Abs(steer) < 0.01f) return;

        float forwardSpeed = Vector3.Dot(rb.linearVelocity, transform.forward);
        float absSpeed = Mathf.Abs(forwardSpeed);

        // Dead zone: no turning at very low speed
        if (absSpeed < 0.1f) return;

        // Invert steering in reverse
        if (forwardSpeed < 0f)
            steer = -steer;

        // Speed ratio for turn penalty
        float speedRatio = Mathf.Clamp01(absSpeed / maxSpeed);

        // Smooth ramp-up: dead zone at very low speed, smooth step for gradual engagement
        float speedMult = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(absSpeed / (maxSpeed * 0.3f)));

        // Interpolate turn speed: turnSpeed (base) → turnSpeedAtMaxVelocity (at max speed)
        float baseTurnSpeed = Mathf.Lerp(1f, turnSpeedAtMaxVelocity / turnSpeed, speedRatio);
        float actualTurnSpeed = turnSpeed * speedMult * baseTurnSpeed;

        // One-directional curved drift rotation
        yaw += steer * actualTurnSpeed * Time.fixedDeltaTime;
    }

    private void HandleLateralDrag()
    {
        // Normalization + decay on every frame, always active.
        // No speed scaling — consistent feel regardless of RPM.
        Vector3 vel = rb.linearVelocity;
        Vector3 forward = transform.forward;
        Vector3 right = transform.right;

        float forwardSpeed = Vector3.Dot(vel, forward);
        float lateralSpeed = Vector3.Dot(vel, right);

        // Decay is scaled by the fixed step against 60 Hz: at a 1/60 s step with 0.95, sideways
        // speed keeps 5% per step. The velocity is rebuilt from the forward and right parts only,
        // so the part along the boat's up axis is dropped here.
        lateralSpeed *= Mathf.Pow(1f - lateralDragNormal, Time.fixedDeltaTime * 60f);
        if (Mathf.Abs(lateralSpeed) < 0.01f) lateralSpeed = 0f;

        rb.linearVelocity = forward * forwardSpeed + right * lateralSpeed;
    }

    // --- Auto-correct: bring forward velocity in line with heading when no steer input ---

    private void HandleAutoCorrection()
    {
        // Runs only without steer input and above 1 m/s overall speed.
        if (Mathf.Abs(moveInput.x) > 0.1f) return;
        if (rb.linearVelocity.sqrMagnitude < 1f) return;

        Vector3 currentVelocity = rb.linearVelocity;
        // Projecting onto forward keeps the sign, so a reversing boat is pulled onto its backward
        // heading.
        Vector3 desiredVelocity = transform.forward * Vector3.Dot(currentVelocity, transform.forward);

        // A velocity that is almost entirely sideways has no forward part to align with and is
        // left alone.
        if (desiredVelocity.sqrMagnitude < 0.1f) return;

        // Keeps the speed and turns its direction toward the heading, moving the vector at most
        // autoCorrectStrength × step, e.g. 3 × 0.02 = 0.06 m/s per step.
        rb.linearVelocity = Vector3.MoveTowards(
            currentVelocity,
            desiredVelocity.normalized * currentVelocity.magnitude,
            autoCorrectStrength * Time.fixedDeltaTime
        );
    }

    // --- Sprint boost ---

    private void HandleSprintBoost()
    {
        // The cooldown keeps falling during a boost, and a boost starts only once both timers are
        // at or below zero, so holding sprint starts a new boost as soon as the cooldown runs out.
        sprintCooldownTimer -= Time.fixedDeltaTime;

        if (sprintHeld && sprintBoostTimer <= 0f && sprintCooldownTimer <= 0f)
        {
            sprintBoostTimer = boostDuration;
            sprintCooldownTimer = boostCooldown;
        }
    }

    private void UpdateBoostTimers()
    {
        // Decremented after HandleSprintBoost, so a boost started this step has already lost one
        // fixed step by the time the next thrust reads it.
        if (sprintBoostTimer > 0f)
            sprintBoostTimer -= Time.fixedDeltaTime;
    }

    /// <summary>
    /// Picks the thrust cap: boostMaxSpeed while a boost runs, otherwise maxSpeed.
    /// </summary>
    private float GetEffectiveMaxSpeed()
    {
        float baseSpeed = maxSpeed;

        if (sprintBoostTimer > 0f)
            baseSpeed = boostMaxSpeed;

        return baseSpeed;
    }
}
