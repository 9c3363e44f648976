/*
 * Tracks whether one hull section is intact or damaged and shows that by toggling its
 * MeshRenderer: damaged hides the mesh and intact shows it. State starts at Intact, the enum's
 * default value. Both transitions return early when the section is already in the target state, so
 * repeated calls do nothing.
 */
using UnityEngine;

/// <summary>
/// Represents one section of the ship hull.
/// Call TakeDamage() to show the damage state and Repair() to restore the section.
/// </summary>
public class HullSection : MonoBehaviour
{
    public enum State
    {
        Intact,      // Default - normal appearance.
        Damaged      // Shows damage effect.
    }

    /// <summary>
    /// The current state of this section.
    /// Use TakeDamage() and Repair() to change it - do not set this directly.
    /// </summary>
    public State CurrentState { get; private set; }

    private MeshRenderer meshRenderer;

    private void Awake()
    {
        // If there is no MeshRenderer, the state still changes but nothing visible happens.
        meshRenderer = GetComponent<MeshRenderer>();
    }

    /// <summary>
    /// Marks this section as damaged and hides its mesh.
    /// </summary>
    public void TakeDamage()
    {
        if (CurrentState == State.Damaged) return;

        CurrentState = State.Damaged;

        if (meshRenderer != null)
            meshRenderer.enabled = false;
    }

    /// <summary>
    /// Restores this section to its normal intact appearance.
    /// </summary>
    public void Repair()
    {
        if (CurrentState == State.Intact) return;

        CurrentState = State.Intact;

        if (meshRenderer != null)
            meshRenderer.enabled = true;
    }
}
