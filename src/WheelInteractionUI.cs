/*
 * Shows the wheel's interaction prompt each frame, but only while the wheel is free and at least
 * one player stands in its trigger.
 */
using UnityEngine;

public class WheelInteractionUI : MonoBehaviour
{
    [SerializeField] private WheelInteractionPoint wheel;
    [SerializeField] private GameObject promptUI;

    private void LateUpdate()
    {
        if (promptUI == null || wheel == null)
            return;

        bool show = !wheel.IsOccupied && wheel.HasAnyPlayerInRange;
        promptUI.SetActive(show);
    }
}
