// The host example: does the mod loader's, the engine's and the player's part around the plugin. It creates the
// game's objects, loads the plugin as BepInEx does, then runs the commands read from standard input in simulated
// time. See README.md for the commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoundsHost
{
    public static class Program
    {
        public static void Main()
        {
            var game = new GameObject("Game");
            game.AddComponent<NetworkConnectionHandler>();
            game.AddComponent<MapManager>();
            game.AddComponent<PlayerManager>();
            game.AddComponent<PlayerAssigner>();
            game.AddComponent<LoadingScreen>();

            var plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RoundsLanRejoin.dll"));
            foreach (var type in plugins.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                // Each plugin gets its own GameObject, named by its GUID, while BepInEx 5 adds
                // every plugin as a component of one shared manager object.
                new GameObject(info.GUID).AddComponent(type);
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                int comment = line.IndexOf('#');
                string command = (comment < 0 ? line : line.Substring(0, comment)).Trim();
                if (command.Length == 0) continue;
                Console.WriteLine("> " + command);
                try { Run(command); }
                catch (Exception e) { Console.WriteLine("[HOST] " + command + ": " + e.Message); }
            }
        }

        private static void Run(string command)
        {
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = command.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "server":
                    if (words[1] == "up") LanServer.Up(words[2], int.Parse(words[3]));
                    else LanServer.Down();
                    break;
                case "room":
                    foreach (string player in words.Skip(2)) LanServer.Enter(words[1], player);
                    break;
                case "connect":
                    PhotonNetwork.ConnectToMaster(words[1], int.Parse(words[2]), "rounds-cloud-app");
                    for (int frame = 0; frame < 20 && !PhotonNetwork.IsConnectedAndReady; frame++) Engine.Frame();
                    if (!PhotonNetwork.IsConnectedAndReady) Console.WriteLine("[HOST] no answer from " + words[1] + ":" + words[2]);
                    break;
                case "join":
                    if (!PhotonNetwork.JoinOrCreateRoom(words[1])) Console.WriteLine("[HOST] join refused: not connected");
                    break;
                case "map":
                    var assigner = PlayerAssigner.instance;
                    MapManager.instance.LoadLevelFromID(int.Parse(words[1]));
                    assigner.StartCoroutine(assigner.CreatePlayer(null, false));
                    assigner.SetPlayersCanJoin(false);
                    break;
                case "drop":
                    LanServer.Cut((DisconnectCause)Enum.Parse(typeof(DisconnectCause), words[1], true));
                    break;
                case "leave":
                    LanServer.Leave(words[1]);
                    break;
                case "wait":
                    for (double t = 0; t < double.Parse(words[1]) - 1e-6; t += Engine.Step) Engine.Frame();
                    break;
                case "key":
                    Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                    Engine.Frame();
                    break;
                case "type":
                    Engine.TypeText(rest);
                    Engine.Frame();
                    break;
                case "click":
                    Engine.Click(rest);
                    Engine.Frame();
                    break;
                case "panel":
                    Console.WriteLine(Engine.Drawn.Count == 0 ? "(the panel is not drawn)" : "| " + string.Join("\n| ", Engine.Drawn));
                    break;
                case "state":
                    PrintState();
                    break;
                default:
                    Console.WriteLine("[HOST] unknown command");
                    break;
            }
        }

        private static void PrintState()
        {
            Room room = PhotonNetwork.CurrentRoom;
            Console.WriteLine("connection: " + (PhotonNetwork.ServerAddress ?? "none") + " | room: " + (room == null ? "none" : room.Name)
                + " | master: " + (PhotonNetwork.MasterClient == null ? "none" : PhotonNetwork.MasterClient.NickName));
            Console.WriteLine("players: " + string.Join(", ", PhotonNetwork.PlayerList.Select(p => p.NickName + (p.IsLocal ? " (local)" : ""))));
            Console.WriteLine("room properties: " + (room == null ? "" : string.Join(" ",
                room.CustomProperties.Select(p => p.Key + "=" + (p.Value is bool ? p.Value.ToString().ToLowerInvariant() : p.Value)))));
            Console.WriteLine("map: " + MapManager.instance.currentLevelID + " | local players: "
                + PlayerManager.instance.players.Count(p => p.data.view.IsMine));
            AppSettings app = PhotonNetwork.PhotonServerSettings.AppSettings;
            Console.WriteLine("AppSettings: Server=" + app.Server + " Port=" + app.Port + " UseNameServer=" + app.UseNameServer
                + " FixedRegion=" + app.FixedRegion + " AppIdRealtime=" + app.AppIdRealtime);
        }
    }
}
