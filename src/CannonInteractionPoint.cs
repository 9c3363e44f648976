/*
 * Tracks which players stand in this trigger and lets at most one of them claim the cannon at a
 * time. It exposes the stand point and CannonController for whoever takes it.
 */
using System.Collections.Generic;
using UnityEngine;
using PlayerControl;

public class CannonInteractionPoint : MonoBehaviour
{
    [Tooltip("The position and rotation the player snaps to when grabbing the cannon.")]
    [SerializeField] private Transform standPoint;
    [SerializeField] private CannonController cannonController;

    public CannonController CannonController => cannonController;
    public Transform StandPoint => standPoint;
    public bool IsOccupied { get; private set; }
    public GameObject Occupant { get; private set; }
    public bool HasAnyPlayerInRange => playersInRange.Count > 0;

    private readonly HashSet<GameObject> playersInRange = new();

    /// <summary>
    /// Grants the cannon only when it is free; range is not checked here but separately through
    /// IsPlayerInRange.
    /// </summary>
    public bool TryGrab(GameObject player)
    {
        if (IsOccupied) return false;

        IsOccupied = true;
        Occupant = player;
        return true;
    }

    /// <summary>
    /// Clears the occupant unconditionally, whoever calls it.
    /// </summary>
    public void Release()
    {
        IsOccupied = false;
        Occupant = null;
    }

    public bool IsPlayerInRange(GameObject player)
    {
        return playersInRange.Contains(player);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.TryGetComponent<SimplePlayerControllerBase>(out _))
            playersInRange.Add(other.gameObject);
    }

    /// <summary>
    /// Removes without a component check; removing an object that was never added has no effect.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        playersInRange.Remove(other.gameObject);
    }
}
