/*
 * Keeps one persistent GameManager: the first instance claims Instance and survives scene loads,
 * and any later duplicate destroys its own GameObject.
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    public GameObject playerShipPrefab;

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Start() { }
    private void Update() { }
    private void FixedUpdate() { }
}
