// The scene the Unity editor would hold for this project: network manager, services, UI documents and the camera.
using System.IO;
using Mirror;
using TacticsGame.Audio;
using TacticsGame.CameraControl;
using TacticsGame.Deployment.UI;
using TacticsGame.Lobby;
using TacticsGame.Match;
using TacticsGame.Network;
using TacticsGame.Network.Identity;
using TacticsGame.Roster;
using TacticsGame.Roster.UI;
using TacticsGame.UI;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace TacticsHost
{
    /// <summary>
    /// Build creates every scene object from code, so Prefabs must be registered first: Player is
    /// read from Prefabs and stays null until Prefabs.RegisterAll has run.
    /// </summary>
    public static class MainScene
    {
        public const string Name = "Main";

        /// <summary>Builds the scene's objects. Each is wired while inactive, then activated, as a loaded scene is.</summary>
        public static void Build(string sceneName)
        {
            // The NetworkManager keeps itself across scene loads (DontDestroyOnLoad), as Mirror's does.
            if (NetworkManager.singleton == null)
            {
                // Created only when no NetworkManager singleton exists yet, so building the scene
                // again reuses the manager that survived the earlier load instead of adding a
                // second one; the authenticator and the interest management go on that same
                // object.
                var network = Inactive("NetworkManager");
                var manager = network.AddComponent<TacticsNetworkManager>();
                manager.authenticator = network.AddComponent<TacticsAuthenticator>();
                network.AddComponent<TacticsMatchInterestManagement>();
                manager.playerPrefab = Prefabs.Player;
                network.SetActive(true);
            }

            var services = Inactive("Services");
            services.AddComponent<RosterService>();
            services.AddComponent<LobbyService>();
            // Each Set call names the component field that receives the value.
            services.AddComponent<MatchService>().Set("_matchPrefab", Prefabs.Match);
            services.AddComponent<TacticsAudio>().Set("_library", Resources.Load<SoundLibrary>("Audio/SoundLibrary"));
            services.SetActive(true);

            var camera = Inactive("Main Camera");
            camera.tag = "MainCamera";
            var cam = camera.AddComponent<Camera>();
            cam.orthographic = true;
            // Centres the orthographic camera on the map: with 12 by 8 cells it stands at (6, 4),
            // and z of -10 keeps it in front of the tiles painted at z 0.
            camera.transform.position = new Vector3(Prefabs.MapWidth / 2f, Prefabs.MapHeight / 2f, -10f);
            camera.AddComponent<BattleCamera>();
            camera.SetActive(true);

            var ui = Inactive("UI");
            // The three controllers below share this one UIDocument loaded from Main.uxml.
            var main = Document(ui, "Main.uxml");
            ui.AddComponent<TacticsController>().Set("_damagePopupPrefab", Prefabs.DamagePopup);
            ui.AddComponent<LobbyController>().Set("_uiDocument", main);
            // GetComponent finds this component only because LobbyController was added on the line
            // before; moving this line above it would return null.
            ui.GetComponent<RosterManagementController>().Set("_uiDocument", main); // added by LobbyController's [RequireComponent]
            ui.AddComponent<DeploymentController>().Set("_uiDocument", main);
            ui.SetActive(true);

            var offline = Inactive("OfflineFallback");
            Document(offline, "OfflineFallback.uxml");
            offline.AddComponent<OfflineFallbackController>();
            offline.SetActive(true);

            var hud = Inactive("ConnectHUD");
            Document(hud, "ConnectHud.uxml");
            hud.AddComponent<TacticsNetworkHUD>();
            hud.SetActive(true);
        }

        /// <summary>
        /// Unity holds back Awake and OnEnable of components added to an inactive object until it
        /// is activated, so each Set call lands before those callbacks run.
        /// </summary>
        static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        static UIDocument Document(GameObject go, string uxml)
        {
            var doc = go.AddComponent<UIDocument>();
            // Resolves the layout file against Engine.UiRoot, so Document(ui, "Main.uxml") reads
            // Main.uxml from that folder.
            doc.visualTreeAsset = VisualTreeAsset.LoadFromFile(Path.Combine(Engine.UiRoot, uxml));
            return doc;
        }
    }
}
