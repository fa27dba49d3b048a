using UnityEngine;

/// <summary>
/// The start: the scene with the behaviours of src/, then the engine stand-in's frame loop.
/// </summary>
public static class Program
{
    public static void BuildScene()
    {
        new GameObject("RehabConnexGameClient").AddComponent<InitRehabConnex>();
        new GameObject("GameLogic").AddComponent<GameLogic>();
        new GameObject("RehabConnexConfig").AddComponent<RehabConnexConfig>();
    }

    public static void Main()
    {
        BuildScene();
        Engine.Run();
    }
}
