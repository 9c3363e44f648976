/*
 * Device helpers for the self-check coroutines: a pad button pressed for one frame, and a finger
 * placed in the game's layout units (1280 × 720 scaled to the safe area, y down) on a touchscreen.
 * Both queue input-system state events, so the game reads them on the next frame.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Regatta
{
    static class CheckDevices
    {
        public static IEnumerator Press(this Gamepad pad, GamepadButton button)
        {
            InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(button));
            yield return null;
            InputSystem.QueueStateEvent(pad, new GamepadState());
            yield return null;
        }

        public static void Set(this Touchscreen screen, int finger, TouchPhase phase, float x, float y)
        {
            Rect safe = Screen.safeArea;
            float scale = Mathf.Min(safe.width / 1280f, safe.height / 720f);
            InputSystem.QueueStateEvent(screen, new TouchState { touchId = finger, phase = phase,
                position = new Vector2(safe.xMin + x * scale, safe.yMax - y * scale) });
        }
    }
}
