// Stand-in for the Cinemachine package (Unity.Cinemachine) and for the two sample controllers from
// its samples that src/PlayerControl builds on (namespace PlayerControl). Only what the prototype
// calls: input axes that CinemachineInputAxisController fills from the devices by axis name,
// cameras that are plain holders (the brain copies the live camera's pose to its Camera and tells
// CameraUpdatedEvent), and a third-person aim whose target lies straight ahead of its camera.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Unity.Cinemachine
{
    public struct InputAxis
    {
        public float Value;
        public Vector2 Range;
        public static InputAxis DefaultMomentary => new InputAxis { Range = new Vector2(-1, 1) };
        public void Validate() { Range.y = Mathf.Max(Range.x, Range.y); Value = Mathf.Clamp(Value, Range.x, Range.y); }
    }

    public interface IInputAxisOwner
    {
        delegate ref InputAxis AxisGetter();
        struct AxisDescriptor { public AxisGetter DrivenAxis; public string Name; }
        void GetInputAxes(List<AxisDescriptor> axes);
    }

    /// <summary>Each frame sets every axis of the input owners on this object and its children from the
    /// devices, bound as in the project's default actions (Move, Sprint, Look, Interact, Attack).</summary>
    public class CinemachineInputAxisController : MonoBehaviour
    {
        void Update()
        {
            var axes = new List<IInputAxisOwner.AxisDescriptor>();
            foreach (var owner in GetComponentsInChildren<MonoBehaviour>().OfType<IInputAxisOwner>())
                owner.GetInputAxes(axes);
            foreach (var axis in axes)
            {
                ref InputAxis driven = ref axis.DrivenAxis();
                driven.Value = Mathf.Clamp(Read(axis.Name), driven.Range.x, driven.Range.y);
            }
        }

        static float Read(string name)
        {
            Keyboard k = Keyboard.current; Gamepad g = Gamepad.current; Mouse m = Mouse.current;
            float Keys(Key plus, Key minus) => k == null ? 0 : (k[plus].isPressed ? 1 : 0) - (k[minus].isPressed ? 1 : 0);
            float Button(Key key, ButtonControlPick pad) => (k != null && k[key].isPressed) || (g != null && pad(g).isPressed) ? 1 : 0;
            switch (name)
            {
                case "Move X": return Keys(Key.D, Key.A) + (g?.leftStick.ReadValue().x ?? 0);
                case "Move Z": return Keys(Key.W, Key.S) + (g?.leftStick.ReadValue().y ?? 0);
                case "Sprint": return Button(Key.LeftShift, p => p.leftStickButton);
                case "Interact": return Button(Key.E, p => p.buttonNorth);
                case "Fire": return Button(Key.Enter, p => p.buttonWest) + (m != null && m.leftButton.isPressed ? 1 : 0);
                case "Look X (Pan)": return (g?.rightStick.ReadValue().x ?? 0) + (m?.delta.ReadValue().x ?? 0);
                case "Look Y (Tilt)": return (g?.rightStick.ReadValue().y ?? 0) + (m?.delta.ReadValue().y ?? 0);
                default: return 0;
            }
        }
        delegate UnityEngine.InputSystem.Controls.ButtonControl ButtonControlPick(Gamepad pad);
    }

    public interface ICinemachineCamera { }

    public class CinemachineCamera : MonoBehaviour, ICinemachineCamera
    {
        public int Priority;
        public Transform Follow, LookAt;
    }

    public abstract class CinemachineCameraManagerBase : MonoBehaviour, ICinemachineCamera
    {
        public ICinemachineCamera LiveChild { get; protected set; }
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public Camera OutputCamera => GetComponent<Camera>();
        /// <summary>The enabled camera of highest priority; the latest enabled wins a tie.</summary>
        public ICinemachineCamera ActiveVirtualCamera =>
            FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.None).OrderBy(c => c.Priority).LastOrDefault();

        void LateUpdate()
        {
            if (ActiveVirtualCamera is CinemachineCamera live)
                transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
            CinemachineCore.CameraUpdatedEvent.Invoke(this);
        }
    }

    public static class CinemachineCore
    {
        public static readonly UnityEvent<CinemachineBrain> CameraUpdatedEvent = new UnityEvent<CinemachineBrain>();
    }

    public class CinemachineThirdPersonAim : MonoBehaviour
    {
        public bool NoiseCancellation = true;
        public float AimDistance = 200;
        public Vector3 AimTarget => transform.position + transform.forward * AimDistance;
    }
}

namespace PlayerControl
{
    using Unity.Cinemachine;

    /// <summary>Walks the player with Move X/Z (faster while Sprint is held) through its CharacterController.</summary>
    public class SimplePlayerControllerBase : MonoBehaviour, IInputAxisOwner
    {
        public float Speed = 2, SprintSpeed = 4;
        public InputAxis MoveX = InputAxis.DefaultMomentary, MoveZ = InputAxis.DefaultMomentary, Sprint = InputAxis.DefaultMomentary;

        void IInputAxisOwner.GetInputAxes(List<IInputAxisOwner.AxisDescriptor> axes)
        {
            axes.Add(new() { DrivenAxis = () => ref MoveX, Name = "Move X" });
            axes.Add(new() { DrivenAxis = () => ref MoveZ, Name = "Move Z" });
            axes.Add(new() { DrivenAxis = () => ref Sprint, Name = "Sprint" });
        }

        void Update()
        {
            Vector3 motion = Vector3.ClampMagnitude(new Vector3(MoveX.Value, 0, MoveZ.Value), 1) * (Sprint.Value > 0.5f ? SprintSpeed : Speed) * Time.deltaTime;
            if (TryGetComponent<CharacterController>(out var body) && body.enabled) body.Move(motion + Physics.gravity * Time.deltaTime);
            else transform.position += motion;
        }
    }

    public class SimplePlayerAimController : MonoBehaviour, IInputAxisOwner
    {
        public InputAxis HorizontalLook = InputAxis.DefaultMomentary, VerticalLook = InputAxis.DefaultMomentary;

        void IInputAxisOwner.GetInputAxes(List<IInputAxisOwner.AxisDescriptor> axes)
        {
            axes.Add(new() { DrivenAxis = () => ref HorizontalLook, Name = "Look X (Pan)" });
            axes.Add(new() { DrivenAxis = () => ref VerticalLook, Name = "Look Y (Tilt)" });
        }
    }
}
