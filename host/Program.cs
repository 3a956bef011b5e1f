// The start of the game: what the Unity player does for this project, and no more.
// Registers the prefabs, builds the scene, runs the engine loop with the device (typed commands) and the screen.
using System;
using UnityEngine;
using UnityEngine.StandIn;

namespace TacticsHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Start(args);
            Device.RunLoop(Console.In, Console.Out);
            return 0;
        }

        /// <summary>Boots the engine, registers the prefabs and loads the main scene, as the player does at launch.</summary>
        public static void Start(string[] args)
        {
            Engine.Boot(args);
            Prefabs.RegisterAll();
            Engine.SceneBuilder = MainScene.Build;
            var game = typeof(TacticsGame.Network.TacticsPlayer).Assembly;
            Engine.RunInitializeMethods(RuntimeInitializeLoadType.BeforeSceneLoad, game);
            Engine.LoadScene(MainScene.Name);
            Engine.RunInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad, game);
        }
    }
}
