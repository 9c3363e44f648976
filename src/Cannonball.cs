/*
 * Deactivates the cannonball a fixed number of seconds after each activation, which makes it
 * available again to CannonController's pool.
 */
using System.Collections;
using UnityEngine;

public class Cannonball : MonoBehaviour
{
    [SerializeField] private float lifespan = 5f;

    private void OnEnable()
    {
        StartCoroutine(DeactivateAfterLifespan());
    }

    private void OnDisable()
    {
        // Stopping here means a ball reactivated from the pool always gets a fresh full lifespan.
        StopAllCoroutines();
    }

    private IEnumerator DeactivateAfterLifespan()
    {
        yield return new WaitForSeconds(lifespan);
        gameObject.SetActive(false);
    }
}
