/*
 * Carries players along with the boat by making them children of boatRoot while they are inside
 * this trigger, then puts them back under their earlier parent when they leave. Entry records each
 * player's previous parent in a dictionary keyed by their transform. Exit reads and removes that
 * entry, except while the player is steering or manning a cannon, in which case the entry stays
 * until a later exit.
 */
using System.Collections.Generic;
using UnityEngine;
using PlayerControl;

public class BoatBoardingZone : MonoBehaviour
{
    [SerializeField] private Transform boatRoot;

    private readonly Dictionary<Transform, Transform> originalParents = new();

    private void OnTriggerEnter(Collider other)
    {
        if (!other.TryGetComponent<SimplePlayerControllerBase>(out _)) return;

        Transform playerRoot = other.transform;
        // A player already parented to the boat is skipped, so the stored parent is never
        // overwritten with boatRoot itself.
        if (playerRoot.parent == boatRoot) return;

        // Store original parent for exit
        originalParents[playerRoot] = playerRoot.parent;

        ReparentPlayer(playerRoot, boatRoot);
    }

    private void OnTriggerExit(Collider other)
    {
        if (!other.TryGetComponent<SimplePlayerControllerBase>(out _)) return;

        Transform playerRoot = other.transform;

        // Don't detach if the player is actively steering or operating the cannon
        if (playerRoot.TryGetComponent<PlayerWheelInteraction>(out var wheelInteraction)
            && wheelInteraction.IsSteering)
            return;
        if (playerRoot.TryGetComponent<PlayerCannonInteraction>(out var cannonInteraction)
            && cannonInteraction.IsOperatingCannon)
            return;

        // The stored parent can be null when the player came from the scene root; the lookup still
        // succeeds and SetParent(null) returns them to the root.
        if (originalParents.TryGetValue(playerRoot, out Transform originalParent))
        {
            ReparentPlayer(playerRoot, originalParent);
            originalParents.Remove(playerRoot);
        }
    }

    private static void ReparentPlayer(Transform player, Transform newParent)
    {
        // Temporarily disable CharacterController to prevent physics snapping
        CharacterController cc = player.GetComponent<CharacterController>();
        if (cc != null) cc.enabled = false;

        // worldPositionStays keeps the player's world pose, so only the local coordinates change.
        player.SetParent(newParent, worldPositionStays: true);

        if (cc != null) cc.enabled = true;
    }
}
