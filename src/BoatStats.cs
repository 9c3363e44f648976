/*
 * Creates a Boat Stats asset from the Create menu. It holds speed, steering and mass tuning values
 * as public fields, with the same default numbers that BoatController uses.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BoatStats", menuName = "Pirate Battle Race/Boat Stats")]
public class BoatStats : ScriptableObject
{
    [Header("Speed")]
    public float maxSpeed = 25f;
    public float boostMaxSpeed = 38f;
    public float acceleration = 40f;
    public float brakeForce = 30f;
    public float reverseMaxSpeed = 8f;

    [Header("Steering")]
    public float turnSpeed = 120f;
    public float turnSpeedAtMaxVelocity = 70f;
    public float mass = 50f;
}
