/*
 * Applies the same occupancy scheme as the cannon's point to the ship's wheel. A trigger collects
 * players carrying SimplePlayerControllerBase, and TryGrab and Release hand exclusive use of the
 * BoatController to one player.
 */
using System.Collections.Generic;
using UnityEngine;
using PlayerControl;

public class WheelInteractionPoint : MonoBehaviour
{
    [Tooltip("The position and rotation the player snaps to when grabbing the wheel.")]
    [SerializeField] private Transform standPoint;
    [SerializeField] private BoatController boatController;

    public BoatController BoatController => boatController;
    public Transform StandPoint => standPoint;
    public bool IsOccupied { get; private set; }
    public GameObject Occupant { get; private set; }

    /// <summary>
    /// First caller wins; later calls return false until Release, which does not check who calls
    /// it.
    /// </summary>
    public bool TryGrab(GameObject player)
    {
        if (IsOccupied) return false;

        IsOccupied = true;
        Occupant = player;
        return true;
    }

    public void Release()
    {
        IsOccupied = false;
        Occupant = null;
    }

    public bool IsPlayerInRange(GameObject player)
    {
        return playersInRange.Contains(player);
    }

    public bool HasAnyPlayerInRange => playersInRange.Count > 0;

    private readonly HashSet<GameObject> playersInRange = new();

    private void OnTriggerEnter(Collider other)
    {
        // The HashSet holds each player object once, even if it enters again.
        if (other.TryGetComponent<SimplePlayerControllerBase>(out _))
            playersInRange.Add(other.gameObject);
    }

    private void OnTriggerExit(Collider other)
    {
        playersInRange.Remove(other.gameObject);
    }
}
