/*
 * Moves this object to the aim point of the live third-person aim camera after each Cinemachine
 * camera update, and shows or hides the reticle canvas to match. SetAimTarget listens on
 * CinemachineCore.CameraUpdatedEvent while the component is enabled. It clears m_HaveAimTarget
 * first and sets it again only when a live CinemachineCamera carries an enabled
 * CinemachineThirdPersonAim. GetAimDirection reads the same flag and position, so its answer
 * reflects the latest camera update.
 */
using Unity.Cinemachine;
using UnityEngine;

namespace PlayerControl
{
    /// <summary>
    /// On each CinemachineCore.CameraUpdatedEvent, reads .AimTarget of the active
    /// CinemachineThirdPersonAim and positions this game object at that world point.
    /// Optionally also moves a UI RectTransform by projecting the point through the
    /// output Camera.
    /// </summary>
    public class AimTargetManager : MonoBehaviour
    {
        [Tooltip("This canvas will be enabled when there is a 3rdPersoAim camera active")]
        public Canvas ReticleCanvas;

        [Tooltip("If non-null, this target will pe positioned on the screen over the actual aim target")]
        public RectTransform AimTargetIndicator;

        /// <summary>
        /// True only when the latest camera update found an enabled aim extension with
        /// NoiseCancellation on; it gates both the reticle canvas and GetAimDirection.
        /// </summary>
        bool m_HaveAimTarget;

        void OnEnable()
        {
            CinemachineCore.CameraUpdatedEvent.AddListener(SetAimTarget);
        }

        void OnDisable()
        {
            CinemachineCore.CameraUpdatedEvent.RemoveListener(SetAimTarget);
        }

        void SetAimTarget(CinemachineBrain brain)
        {
            m_HaveAimTarget = false;
            if (brain == null || brain.OutputCamera == null)
            {
                // With no brain or output camera the listener unsubscribes itself and stays off
                // until OnEnable runs again; the flag is already false, so the canvas is hidden
                // below.
                CinemachineCore.CameraUpdatedEvent.RemoveListener(SetAimTarget);
            }
            else
            {
                // Get the live camera, handling the mode manager case
                CinemachineCamera vcam;
                // When the active camera is a manager, its LiveChild is the camera producing the
                // shot, so the aim extension is looked up there.
                var manager = brain.ActiveVirtualCamera as CinemachineCameraManagerBase;
                if (manager != null)
                    vcam = manager.LiveChild as CinemachineCamera;
                else
                    vcam = brain.ActiveVirtualCamera as CinemachineCamera;

                if (vcam != null && vcam.TryGetComponent<CinemachineThirdPersonAim>(out var aimExtension)
                    && aimExtension.enabled)
                {
                    // The flag follows NoiseCancellation, so with that option off the object still
                    // moves, but the canvas is hidden and GetAimDirection returns the given
                    // direction.
                    m_HaveAimTarget = aimExtension.NoiseCancellation;
                    transform.position = aimExtension.AimTarget;
                    if (AimTargetIndicator != null)
                        AimTargetIndicator.position = brain.OutputCamera.WorldToScreenPoint(transform.position);
                }
            }

            if (ReticleCanvas != null)
                ReticleCanvas.enabled = m_HaveAimTarget;
        }

        /// <summary>
        /// Get the aiming direction that will cancel out camera noise. Actual aim target is always
        /// the center of screen, but character may be aligned to camera with an offset, so slight adjustment can
        /// be made to cancel out this misalignment and make the player shoot where they are aiming.
        /// </summary>
        public Vector3 GetAimDirection(Vector3 firingOrigin, Vector3 firingDirection)
        {
            if (m_HaveAimTarget)
            {
                // Example: origin (0,0,0) and aim point (3,4,0) give d = 5 and the direction (0.6,
                // 0.8, 0).
                var aim = transform.position - firingOrigin;
                var d = aim.magnitude;
                // A distance of 0.0001 or less would divide by nearly zero, so it falls through to
                // firingDirection.
                if (d > 0.0001f)
                    return aim / d;
            }
            return firingDirection;
        }
    }
}
