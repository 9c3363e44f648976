/*
 * Lets the player take and leave the ship's wheel with the Interact button, and while steering
 * passes movement and sprint input to the boat. It owns the Interact axis that
 * PlayerCannonInteraction also reads. A new press of Interact either releases the active wheel or
 * grabs the one whose zone the player is in. GrabWheel parents the player to the wheel's stand
 * point, disables movement, aim and the CharacterController, and activates the steering camera;
 * ReleaseWheel clears the boat's input first and then reverses those steps.
 */
using UnityEngine;
using Unity.Cinemachine;
using System.Collections.Generic;

namespace PlayerControl
{
    /// <summary>
    /// Player-side wheel interaction. Interact button is exposed through
    /// IInputAxisOwner, so it can be mapped to an input action.
    /// </summary>
    public class PlayerWheelInteraction : MonoBehaviour, IInputAxisOwner
    {
        /// <summary>Interact button. Mapped via CinemachineInputAxisController.</summary>
        [Header("Input")]
        [Tooltip("Interact button. Mapped via CinemachineInputAxisController.")]
        public InputAxis Interact = InputAxis.DefaultMomentary;

        [Header("Player References")]
        [SerializeField] private SimplePlayerControllerBase playerController;

        [SerializeField] private SimplePlayerAimController aimController;
        [SerializeField] private CharacterController characterController;

        /// <summary>
        /// The camera is switched by activating and deactivating its game object in GrabWheel and
        /// ReleaseWheel.
        /// </summary>
        [Header("Camera")]
        [Tooltip("Dedicated Cinemachine camera for the steering view. Set its Follow/LookAt to the BoatCameraTarget. Leave at low priority — this script boosts it when steering.")]
        [SerializeField] private CinemachineCamera steeringCamera;

        [Header("Debug")]
        [SerializeField] private bool debugLog = true;

        /// <summary>
        /// Last wheel trigger entered; cleared only when that same trigger is exited.
        /// </summary>
        private WheelInteractionPoint nearbyWheel;
        private WheelInteractionPoint activeWheel;
        private BoatController activeBoat;
        private Transform originalParent;

        /// <summary>
        /// Previous-frame Interact state, so a held button toggles only once.
        /// </summary>
        private bool interactWasPressed;

        public bool IsSteering => activeWheel != null;

        void IInputAxisOwner.GetInputAxes(List<IInputAxisOwner.AxisDescriptor> axes)
        {
            // Registering the axis by reference lets an input axis controller write the button
            // value straight into Interact.
            axes.Add(new()
            {
                DrivenAxis = () => ref Interact,
                Name = "Interact",
            });
        }

        private void OnValidate() => Interact.Validate();

        void Update()
        {
            // --- Interact polling ---
            var interactValue = Interact.Value;
            // Example: a value of 1.0 this frame after 0.0 last frame counts as one press; holding
            // 1.0 the next frame counts as none.
            var interactPressed = interactValue > 0.5f;
            var interactPressedThisFrame = interactPressed && !interactWasPressed;
            interactWasPressed = interactPressed;

            if (interactPressedThisFrame && debugLog)
                Debug.Log($"[WheelInteraction] Interact PRESSED (value={interactValue:F2})");

            if (interactPressedThisFrame)
            {
                // Releasing comes first, so pressing Interact while steering always leaves the
                // wheel.
                if (IsSteering)
                {
                    if (debugLog) Debug.Log("[WheelInteraction] Releasing wheel");
                    ReleaseWheel();
                }
                else if (nearbyWheel != null && nearbyWheel.IsPlayerInRange(this.gameObject)
                         && (playerController == null || playerController.enabled))
                {
                    if (debugLog) Debug.Log("[WheelInteraction] Grabbing wheel");
                    GrabWheel(nearbyWheel);
                }
                else if (debugLog)
                {
                    // When nearbyWheel is null, the null-conditional leaves inRange empty in the
                    // log.
                    Debug.Log($"[WheelInteraction] Interact pressed but no wheel nearby (nearbyWheel={nearbyWheel != null}, inRange={nearbyWheel?.IsPlayerInRange(this.gameObject)})");
                }
            }

            // --- Wheel input from SimplePlayerControllerBase ---
            if (IsSteering && playerController != null)
            {
                // The player controller is disabled while steering, so its move axes stop moving
                // the player and are used here as steering input.
                var moveInput = new Vector2(playerController.MoveX.Value, playerController.MoveZ.Value);
                // Sprint counts as held above 0.5 and is passed to the boat as a boolean.
                var isSprinting = playerController.Sprint.Value > 0.5f;
                activeBoat.SetInput(moveInput, isSprinting);
            }
        }

        private void GrabWheel(WheelInteractionPoint wheel)
        {
            // If the wheel is taken, nothing changes and the player keeps walking.
            if (!wheel.TryGrab(this.gameObject))
            {
                if (debugLog) Debug.Log("[WheelInteraction] Wheel is occupied");
                return;
            }

            activeWheel = wheel;
            activeBoat = wheel.BoatController;

            // An enabled CharacterController overrides direct position changes, so it is turned
            // off before the snap and stays off while steering.
            if (characterController != null)
                characterController.enabled = false;

            originalParent = transform.parent;
            transform.SetParent(wheel.StandPoint, true);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;

            if (playerController != null)
                playerController.enabled = false;
            // Steering also turns off the aim controller, which the cannon leaves running.
            if (aimController != null)
                aimController.enabled = false;

            // Activate the steering Cinemachine camera
            if (steeringCamera != null)
                steeringCamera.gameObject.SetActive(true);
        }

        private void ReleaseWheel()
        {
            // ClearInput runs while activeBoat is still set, before the wheel is released and the
            // references are dropped.
            activeBoat.ClearInput();
            activeWheel.Release();

            activeWheel = null;
            activeBoat = null;

            // The controller is off during SetParent, and worldPositionStays leaves the player at
            // the stand point's last world position.
            if (characterController != null)
                characterController.enabled = false;

            transform.SetParent(originalParent, true);

            if (characterController != null)
                characterController.enabled = true;

            if (playerController != null)
                playerController.enabled = true;
            if (aimController != null)
                aimController.enabled = true;

            // Deactivate the steering Cinemachine camera
            if (steeringCamera != null)
                steeringCamera.gameObject.SetActive(false);
        }

        private void OnTriggerEnter(Collider other)
        {
            // A wheel zone entered later replaces an earlier one.
            if (other.TryGetComponent<WheelInteractionPoint>(out var wheel))
            {
                nearbyWheel = wheel;
                if (debugLog) Debug.Log("[WheelInteraction] Entered wheel zone");
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.TryGetComponent<WheelInteractionPoint>(out var wheel) && nearbyWheel == wheel)
            {
                nearbyWheel = null;
                if (debugLog) Debug.Log("[WheelInteraction] Exited wheel zone");
            }
        }
    }
}
