/*
 * Declares an empty MonoBehaviour with no fields or behaviour of its own.
 */
using UnityEngine;
using PlayerControl;

public class BoatCameraTarget : MonoBehaviour
{
}
