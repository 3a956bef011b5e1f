// Stand-in for UnityEngine.SceneManagement (Unity engine): the active scene and scene loads, written for this project's callers.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        public string name { get; }
        public int buildIndex { get; }
        internal Scene(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
    }

    /// <summary>Scenes are built by the host's Engine.SceneBuilder; build indexes are given in the order scenes are first loaded.</summary>
    public static class SceneManager
    {
        static readonly List<string> s_buildScenes = new List<string>();
        static string s_active;

        public static Scene GetActiveScene() => new Scene(s_active ?? "", s_active == null ? -1 : s_buildScenes.IndexOf(s_active));

        /// <summary>Loads at the end of the current frame: every scene object not kept by DontDestroyOnLoad is destroyed, then the scene is built.</summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_buildScenes.Count)
            {
                Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded (no such scene).");
                return;
            }
            Engine.RequestSceneLoad(s_buildScenes[sceneBuildIndex]);
        }

        internal static void SetActive(string name)
        {
            if (!s_buildScenes.Contains(name)) s_buildScenes.Add(name);
            s_active = name;
        }
    }
}
