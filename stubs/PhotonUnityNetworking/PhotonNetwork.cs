// Stand-in for the network library (PUN 2 with Photon Realtime, assembly PhotonUnityNetworking) and for the LAN
// Photon server, which here runs in-process. Only the members that the plugin, the game stand-in and the host call.
// LanServer is the host's side: it brings the server up or down, fills rooms with other players, and cuts this
// client's connection.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public enum DisconnectCause
    {
        None, ExceptionOnConnect, Exception, ServerTimeout, ClientTimeout, DisconnectByServerLogic,
        DisconnectByServerReasonUnknown, InvalidAuthentication, CustomAuthenticationFailed,
        AuthenticationTicketExpired, MaxCcuReached, InvalidRegion, OperationNotAllowedInCurrentState,
        DisconnectByClientLogic
    }

    public interface IConnectionCallbacks { void OnDisconnected(DisconnectCause cause); }
    public interface IInRoomCallbacks { void OnPlayerLeftRoom(Player otherPlayer); }
    public interface IMatchmakingCallbacks { void OnLeftRoom(); }

    public class AppSettings
    {
        public string AppIdRealtime;
        public string FixedRegion;
        public string Server;
        public int Port;
        public bool UseNameServer;
    }

    public class Player
    {
        public string NickName { get; private set; }
        public bool IsLocal { get; private set; }
        public bool IsInactive { get; internal set; }

        internal Player(string nickName, bool isLocal) { NickName = nickName; IsLocal = isLocal; }
    }

    // A room as the server holds it: its players, active or dropped, and its master.
    public class Room
    {
        public string Name { get; private set; }
        public Hashtable CustomProperties { get; private set; }
        internal Player MasterClient;
        internal readonly List<Player> Players = new List<Player>();

        internal Room(string name) { Name = name; CustomProperties = new Hashtable(); }

        /// <summary>
        /// Applied locally at once and always returns true here, while PUN sends the change through
        /// the server.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, object webFlags = null)
        {
            foreach (var p in propertiesToSet) CustomProperties[p.Key] = p.Value;
            return true;
        }

        internal void Add(Player player)
        {
            if (!Players.Contains(player)) Players.Add(player);
            player.IsInactive = false;
            if (MasterClient == null) MasterClient = player;
        }

        internal void Remove(Player player, bool forGood)
        {
            if (forGood) Players.Remove(player);
            else player.IsInactive = true;
            if (MasterClient == player) MasterClient = Players.FirstOrDefault(p => !p.IsInactive);
            if (Players.Count == 0) Photon.Pun.LanServer.Rooms.Remove(this);
        }
    }
}

namespace Photon.Pun
{
    public class ServerSettings
    {
        // The game's own cloud values.
        public AppSettings AppSettings = new AppSettings
        {
            AppIdRealtime = "rounds-cloud-app", FixedRegion = "eu", Server = "", Port = 0, UseNameServer = true
        };
    }

    public class PhotonView
    {
        public bool IsMine;
    }

    // Runs the library's network work once a frame.
    public class PhotonHandler : MonoBehaviour
    {
        private void Update() { PhotonNetwork.Service(); }
    }

    public static class PhotonNetwork
    {
        private const int AnswerFrames = 5;
        public static ServerSettings PhotonServerSettings = new ServerSettings();
        public static bool OfflineMode { get; set; }
        internal static readonly Player Local = new Player("me", true);
        private static readonly List<object> Targets = new List<object>();
        private static string _server, _dialing, _joining;
        private static int _dialFrames;
        private static Room _room;

        static PhotonNetwork() { new GameObject("PhotonMono").AddComponent<PhotonHandler>(); }

        public static bool IsConnectedAndReady { get { return _server != null; } }
        public static bool InRoom { get { return _room != null; } }
        public static bool IsMasterClient { get { return _room != null && _room.MasterClient == Local; } }
        public static Player MasterClient { get { return _room == null ? null : _room.MasterClient; } }
        public static Player[] PlayerList { get { return _room == null ? new Player[0] : _room.Players.ToArray(); } }
        public static Room CurrentRoom { get { return _room; } }
        public static string ServerAddress { get { return _server; } }

        public static void AddCallbackTarget(object target) { Targets.Add(target); }

        // There is no cloud here: only settings that point straight at a LAN server can connect.
        public static bool ConnectUsingSettings()
        {
            var app = PhotonServerSettings.AppSettings;
            return Dial(app.UseNameServer ? null : app.Server + ":" + app.Port);
        }

        public static bool ConnectToMaster(string masterServerAddress, int port, string appID)
        {
            return Dial(masterServerAddress + ":" + port);
        }

        /// <summary>
        /// A connection succeeds only if the address equals LanServer.Address on the fifth Service
        /// call after this one. A wrong or absent address never connects and no callback follows,
        /// unlike PUN, which reports a failed connection through OnDisconnected.
        /// </summary>
        private static bool Dial(string address)
        {
            if (_server != null) return false;
            _dialing = address;
            _dialFrames = AnswerFrames;
            return true;
        }

        public static bool JoinOrCreateRoom(string roomName)
        {
            if (!JoinRoom(roomName)) return false;
            LanServer.Open(roomName);
            return true;
        }

        /// <summary>
        /// A room that does not exist when the next Service runs is dropped without any callback
        /// here, where PUN calls OnJoinRoomFailed. JoinOrCreateRoom avoids this by creating the
        /// room on the server at once.
        /// </summary>
        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            if (string.IsNullOrEmpty(roomName) || _server == null) return false;
            _joining = roomName;
            return true;
        }

        // Only a player who dropped out of the room can come back into it as itself.
        public static bool RejoinRoom(string roomName)
        {
            Room room = LanServer.Find(roomName);
            if (_server == null || room == null || !room.Players.Contains(Local) || !Local.IsInactive) return false;
            _joining = roomName;
            return true;
        }

        public static void Disconnect() { Lost(DisconnectCause.DisconnectByClientLogic, true); }

        internal static void Service()
        {
            if (_dialFrames > 0 && --_dialFrames == 0 && _dialing != null && _dialing == LanServer.Address)
                _server = _dialing;
            Room room = _joining == null ? null : LanServer.Find(_joining);
            _joining = null;
            if (room != null && _server != null) { room.Add(Local); _room = room; }
        }

        // The connection ends: a drop leaves this player inactive in its room, a disconnect takes it out.
        internal static void Lost(DisconnectCause cause, bool forGood)
        {
            _dialFrames = 0;
            _joining = null;
            if (_server == null) return;
            _server = null;
            if (_room != null)
            {
                _room.Remove(Local, forGood);
                _room = null;
                // OnLeftRoom and OnDisconnected run inside this call, not from a later network
                // event as in PUN.
                foreach (var t in Targets.OfType<IMatchmakingCallbacks>().ToList()) t.OnLeftRoom();
            }
            foreach (var t in Targets.OfType<IConnectionCallbacks>().ToList()) t.OnDisconnected(cause);
        }

        internal static void PlayerLeft(Player player)
        {
            foreach (var t in Targets.OfType<IInRoomCallbacks>().ToList()) t.OnPlayerLeftRoom(player);
        }
    }

    public static class LanServer
    {
        internal static string Address;
        internal static readonly List<Room> Rooms = new List<Room>();

        public static void Up(string address, int port) { Address = address + ":" + port; }
        public static void Down() { Address = null; }

        internal static Room Find(string name) { return Rooms.FirstOrDefault(r => r.Name == name); }

        internal static Room Open(string name)
        {
            Room room = Find(name);
            if (room == null) Rooms.Add(room = new Room(name));
            return room;
        }

        public static void Enter(string roomName, string nickName) { Open(roomName).Add(new Player(nickName, false)); }

        public static void Leave(string nickName)
        {
            foreach (Room room in Rooms.ToList())
            {
                Player player = room.Players.FirstOrDefault(p => p.NickName == nickName && !p.IsLocal);
                if (player == null) continue;
                room.Remove(player, true);
                if (room == PhotonNetwork.CurrentRoom) PhotonNetwork.PlayerLeft(player);
            }
        }

        public static void Cut(DisconnectCause cause) { PhotonNetwork.Lost(cause, false); }
    }
}
