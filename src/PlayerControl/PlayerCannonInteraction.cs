/*
 * Lets the player mount and leave a cannon, passing look input as aim and each new press of Fire
 * as a shot while mounted. Update reads the Interact axis owned by PlayerWheelInteraction, so
 * without that reference no grab can happen, and a grab is refused while the wheel is being
 * steered. Trigger callbacks track the cannon zone. GrabCannon parents the player to the cannon's
 * stand point, turns off movement and activates the cannon's camera, and ReleaseCannon undoes
 * these steps. The active fields are set together on grab and cleared together on release.
 */
using UnityEngine;
using Unity.Cinemachine;
using System.Collections.Generic;

namespace PlayerControl
{
    /// <summary>
    /// Player-side cannon interaction. Fire is exposed through IInputAxisOwner,
    /// so it can be mapped to the Attack action.
    /// </summary>
    public class PlayerCannonInteraction : MonoBehaviour, IInputAxisOwner
    {
        /// <summary>Fire button. Mapped via CinemachineInputAxisController to Attack action.</summary>
        [Header("Input")]
        [Tooltip("Fire button. Mapped via CinemachineInputAxisController to Attack action.")]
        public InputAxis Fire = InputAxis.DefaultMomentary;

        [Header("Player References")]
        [SerializeField] private SimplePlayerControllerBase playerController;

        /// <summary>
        /// Not disabled at a cannon; its look axes are read each frame and passed to the cannon as
        /// aim input.
        /// </summary>
        [SerializeField] private SimplePlayerAimController aimController;
        [SerializeField] private CharacterController characterController;
        /// <summary>
        /// Source of the shared Interact axis; when unassigned, Update never sees Interact pressed.
        /// </summary>
        [SerializeField] private PlayerWheelInteraction wheelInteraction;

        [Header("Debug")]
        [SerializeField] private bool debugLog = true;

        /// <summary>
        /// Last cannon trigger entered; cleared only when that same trigger is exited.
        /// </summary>
        private CannonInteractionPoint nearbyCannon;
        private CannonInteractionPoint activeCannon;
        private CannonController activeCannonController;
        private CinemachineCamera activeCannonCamera;
        /// <summary>
        /// Parent before the grab, restored on release.
        /// </summary>
        private Transform originalParent;

        /// <summary>
        /// Previous-frame button states for edge detection, so a held button acts only once.
        /// </summary>
        private bool interactWasPressed;
        private bool fireWasPressed;

        public bool IsOperatingCannon => activeCannon != null;

        void IInputAxisOwner.GetInputAxes(List<IInputAxisOwner.AxisDescriptor> axes)
        {
            axes.Add(new()
            {
                DrivenAxis = () => ref Fire,
                Name = "Fire",
            });
        }

        private void OnValidate() => Fire.Validate();

        void Update()
        {
            // --- Interact polling (shared with the wheel interaction) ---
            var interactPressed = wheelInteraction != null && wheelInteraction.Interact.Value > 0.5f;
            // True only on the first frame the value rises above 0.5; this script keeps its own
            // previous state, so it detects the press independently of the wheel script.
            var interactPressedThisFrame = interactPressed && !interactWasPressed;
            interactWasPressed = interactPressed;

            if (interactPressedThisFrame)
            {
                if (IsOperatingCannon)
                {
                    if (debugLog) Debug.Log("[CannonInteraction] Releasing cannon");
                    ReleaseCannon();
                }
                else if (nearbyCannon != null && nearbyCannon.IsPlayerInRange(this.gameObject)
                         && (wheelInteraction == null || !wheelInteraction.IsSteering))
                {
                    // Grabbing needs the zone, the cannon point's own range check and no wheel
                    // being steered.
                    if (debugLog) Debug.Log("[CannonInteraction] Grabbing cannon");
                    GrabCannon(nearbyCannon);
                }
            }

            // The code below uses activeCannonController, which is set whenever IsOperatingCannon
            // is true.
            if (!IsOperatingCannon) return;

            // --- Aim input from SimplePlayerAimController ---
            if (aimController != null)
            {
                var lookInput = new Vector2(aimController.HorizontalLook.Value, aimController.VerticalLook.Value);
                activeCannonController.SetAimInput(lookInput);
            }

            // --- Fire via input owner axis ---
            var firePressed = Fire.Value > 0.5f;
            // fireWasPressed is updated only here, while a cannon is in use.
            var firePressedThisFrame = firePressed && !fireWasPressed;
            fireWasPressed = firePressed;

            if (firePressedThisFrame)
            {
                if (debugLog) Debug.Log($"[CannonInteraction] Fire! (ready={activeCannonController.IsReady})");
                // TryFire is called on every press whatever IsReady says; the log only reports the
                // state.
                activeCannonController.TryFire();
            }
        }

        private void GrabCannon(CannonInteractionPoint cannon)
        {
            // A failed TryGrab leaves all state untouched, so the player stays free.
            if (!cannon.TryGrab(this.gameObject))
            {
                if (debugLog) Debug.Log("[CannonInteraction] Cannon is occupied");
                return;
            }

            activeCannon = cannon;
            activeCannonController = cannon.CannonController;

            // An enabled CharacterController overrides direct position changes, so it is turned
            // off before the snap and stays off while at the cannon.
            if (characterController != null)
                characterController.enabled = false;

            originalParent = transform.parent;
            // With worldPositionStays true followed by zero local position and rotation, the
            // player lands exactly on StandPoint and then moves with it.
            transform.SetParent(cannon.StandPoint, true);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;

            if (playerController != null)
                playerController.enabled = false;

            activeCannonController.OnPlayerGrab();

            // Activate the cannon's dedicated Cinemachine camera
            var cam = activeCannonController.GetComponentInChildren<CinemachineCamera>(true);
            // The true argument to GetComponentInChildren also finds inactive children, so a
            // camera kept inactive until now is found; the first one found is used.
            if (cam != null)
            {
                activeCannonCamera = cam;
                cam.gameObject.SetActive(true);
            }
        }

        private void ReleaseCannon()
        {
            // Assumes a cannon is active, which Update checks before calling.
            activeCannonController.OnPlayerRelease();
            activeCannon.Release();

            activeCannon = null;
            activeCannonController = null;

            // Deactivate the cannon's Cinemachine camera
            if (activeCannonCamera != null)
            {
                activeCannonCamera.gameObject.SetActive(false);
                activeCannonCamera = null;
            }

            // The controller is off during the reparent and on again afterwards, leaving the
            // player at its current world position under the old parent.
            if (characterController != null)
                characterController.enabled = false;

            transform.SetParent(originalParent, true);

            if (characterController != null)
                characterController.enabled = true;

            if (playerController != null)
                playerController.enabled = true;
        }

        private void OnTriggerEnter(Collider other)
        {
            // If cannon zones overlap, the one entered last wins.
            if (other.TryGetComponent<CannonInteractionPoint>(out var cannon))
            {
                nearbyCannon = cannon;
                if (debugLog) Debug.Log("[CannonInteraction] Entered cannon zone");
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.TryGetComponent<CannonInteractionPoint>(out var cannon) && nearbyCannon == cannon)
            {
                nearbyCannon = null;
                if (debugLog) Debug.Log("[CannonInteraction] Exited cannon zone");
            }
        }
    }
}
