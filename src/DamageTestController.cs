/*
 * Draws a debug panel that finds every HullSection once at start and lets the tester damage or
 * repair all of them or one at a time. Each OnGUI pass counts the sections in the Damaged state
 * and shows that count against the total. It then builds one button per section, whose label and
 * action follow that section's current state.
 */
using UnityEngine;

/// <summary>
/// Temporary test script for hull damage. Attach to any GameObject.
/// Auto-finds all HullSection components in the scene.
/// </summary>
public class DamageTestController : MonoBehaviour
{
    private HullSection[] hullSections;

    private void Start()
    {
        // Searched once, so sections created after Start get no button; with SortMode None the
        // button order is not guaranteed.
        hullSections = FindObjectsByType<HullSection>(FindObjectsSortMode.None);
    }

    private void OnGUI()
    {
        GUILayout.BeginArea(new Rect(10, 10, 250, 600));
        GUILayout.Label("<size=16><b>Damage Test</b></size>");
        GUILayout.Space(10);

        if (GUILayout.Button("Damage All")) foreach (HullSection h in hullSections) h.TakeDamage();
        if (GUILayout.Button("Repair All")) foreach (HullSection h in hullSections) h.Repair();
        GUILayout.Space(10);

        // Recounted on every OnGUI call, so the label reflects clicks made earlier in the same
        // pass.
        int breaches = 0;
        foreach (HullSection h in hullSections)
            if (h.CurrentState == HullSection.State.Damaged) breaches++;
        GUILayout.Label($"Breaches: {breaches} / {hullSections.Length}");
        GUILayout.Space(10);

        foreach (HullSection h in hullSections)
        {
            string label = h.CurrentState == HullSection.State.Intact
                ? $"{h.name} [Intact] - Damage"
                : $"{h.name} [Damaged] - Repair";

            if (GUILayout.Button(label))
            {
                if (h.CurrentState == HullSection.State.Intact) h.TakeDamage();
                else h.Repair();
            }
        }

        GUILayout.EndArea();
    }
}
