// The boat prototype scene, built in code (see issue: --scene boat).
public static class BoatScene
{
    public static void Build() => UnityEngine.Debug.Log("The boat scene is not built yet.");
}
