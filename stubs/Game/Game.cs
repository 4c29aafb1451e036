// Stand-in for the game's own classes (assembly Assembly-CSharp, global namespace) that the plugin reaches by name.
// Each one does the plain version of its job and prints a one-line [GAME] message when it acts.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class NetworkConnectionHandler : MonoBehaviour, IConnectionCallbacks, IInRoomCallbacks
{
    public static NetworkConnectionHandler instance;

    private void Awake()
    {
        instance = this;
        PhotonNetwork.AddCallbackTarget(this);
    }

    public void OnDisconnected(DisconnectCause cause)
    {
        Console.WriteLine("[GAME] NetworkConnectionHandler.OnDisconnected(" + cause + "): the game's own handling, back to the menu");
        BackToMenu();
    }

    public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        Console.WriteLine("[GAME] NetworkConnectionHandler.OnPlayerLeftRoom(" + otherPlayer.NickName + "): the match ends for everyone");
        MapManager.instance.Unload();
    }

    public void NetworkRestart()
    {
        Console.WriteLine("[GAME] NetworkConnectionHandler.NetworkRestart: back to the menu");
        PhotonNetwork.Disconnect();
        BackToMenu();
    }

    private static void BackToMenu()
    {
        MapManager.instance.Unload();
        PlayerManager.instance.players.Clear();
        PlayerAssigner.instance.hasCreatedLocalPlayer = false;
    }
}

public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public string currentMap;
    public int currentLevelID = -1;

    private void Awake() { instance = this; }

    public void LoadLevelFromID(int levelID, bool onlyMaster = false, bool immediately = false)
    {
        currentLevelID = levelID;
        currentMap = "map " + levelID;
        Console.WriteLine("[GAME] MapManager.LoadLevelFromID(" + levelID + "): map " + levelID + " loaded");
    }

    internal void Unload()
    {
        if (currentMap != null) Console.WriteLine("[GAME] MapManager: " + currentMap + " unloaded");
        currentMap = null;
        currentLevelID = -1;
    }
}

public class CharacterData
{
    public PhotonView view;
}

public class Player
{
    public CharacterData data;
}

// The networked player objects go when the library leaves the room.
public class PlayerManager : MonoBehaviour, IMatchmakingCallbacks
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake()
    {
        instance = this;
        PhotonNetwork.AddCallbackTarget(this);
    }

    public void OnLeftRoom()
    {
        Console.WriteLine("[GAME] PlayerManager: the networked players are destroyed");
        players.Clear();
    }
}

public class PlayerAssigner : MonoBehaviour
{
    public static PlayerAssigner instance;
    public bool hasCreatedLocalPlayer;
    private bool playersCanJoin = true;

    private void Awake() { instance = this; }

    public void SetPlayersCanJoin(bool canJoin) { playersCanJoin = canJoin; }

    public IEnumerator CreatePlayer(object inputDevice, bool isAI = false)
    {
        if (!playersCanJoin || hasCreatedLocalPlayer) yield break;
        hasCreatedLocalPlayer = true;
        // The player is only added to the list, with a view marked as local by setting IsMine
        // directly; in PUN, IsMine cannot be set from outside, because it is worked out from who
        // owns the view.
        PlayerManager.instance.players.Add(new Player { data = new CharacterData { view = new PhotonView { IsMine = true } } });
        Console.WriteLine("[GAME] PlayerAssigner.CreatePlayer: the local player is created");
    }
}

public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen instance;

    private void Awake() { instance = this; }

    public void StopLoading() { Console.WriteLine("[GAME] LoadingScreen.StopLoading"); }
}
