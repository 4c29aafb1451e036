/*
 * Hooks the game's disconnect and player-left handlers through Harmony prefixes and, after a
 * network drop, runs a chain of coroutines that reconnects to a configured LAN Photon server,
 * rejoins the last room and reloads the match map on this client. While in an online room,
 * TrackRoom records the room name and the current map into static state each frame, and the master
 * client writes a match or lobby signature into the room's custom properties at most once a
 * second. CoRejoin runs CoDial and then CoRestoreMatch, and any failed step goes through Fail,
 * which counts the attempt and either schedules CoRetry or hands control back to the game's
 * network restart. The game's Photon AppSettings point at the LAN address only during a dial and
 * are put back in CoRejoin's finally block. Game and Photon members are reached by name through
 * Ref calls, and most steps turn exceptions into log warnings so that the game's own code runs
 * instead.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RoundsLanRejoin
{
    // Brings a LAN match back together when the connection drops: reconnects to
    // the LAN server, rejoins the room and loads the match's map again.
    [BepInPlugin(Guid, "ROUNDS LAN Rejoin", PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "galrelor.rounds.rejoin";
        public const string PluginVersion = "0.1.0";

        /// <summary>
        /// Set in AwakeCore; the prefixes' catch blocks test it for null before logging.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Static code such as the prefixes and Fail uses this to start coroutines on the plugin's
        /// MonoBehaviour.
        /// </summary>
        internal static Plugin Instance;

        // --- config ---------------------------------------------------------
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// At startup this is overwritten by the LAN mod's Server/Address when ReadLanModConfig is
        /// on and that value is non-empty, and it is read again at every dial.
        /// </summary>
        internal static ConfigEntry<string> Address;
        /// <summary>
        /// Like Address, this is taken from the LAN mod only when that mod's port is above zero.
        /// </summary>
        internal static ConfigEntry<int> Port;
        internal static ConfigEntry<bool> ReadLanModConfig;
        internal static ConfigEntry<bool> AutoRejoin;
        /// <summary>
        /// Fail compares Attempts with this, and it is passed to RejoinPlan.Next. With 3, failures
        /// one and two schedule a retry and the third gives up.
        /// </summary>
        internal static ConfigEntry<int> MaxAttempts;
        /// <summary>
        /// This delay is waited twice between attempts: at least 1 second in CoRetry, then again at
        /// the start of CoRejoin. A value of 3 gives about 6 real seconds between dials.
        /// </summary>
        internal static ConfigEntry<float> RetryDelay;
        /// <summary>
        /// CoDial counts this frame by frame in unscaled time, so a paused or slowed game does not
        /// stretch it.
        /// </summary>
        internal static ConfigEntry<float> ConnectWait;
        /// <summary>
        /// CoDial counts this after a room request has been sent, in the same unscaled way as
        /// ConnectWait.
        /// </summary>
        internal static ConfigEntry<float> JoinWait;
        /// <summary>
        /// Writing depends only on the master's copy of this setting, but every client reads the
        /// properties in CoRestoreMatch whatever its own value is.
        /// </summary>
        internal static ConfigEntry<bool> PublishMatchState;
        internal static ConfigEntry<bool> LoadMatchLevel;
        /// <summary>
        /// This is checked only after a successful map load in CoRestoreMatch.
        /// </summary>
        internal static ConfigEntry<bool> AutoSpawn;
        /// <summary>
        /// Read by OnPlayerLeftRoomPrefix; when off, the game's handler always runs.
        /// </summary>
        internal static ConfigEntry<bool> KeepMatchWhenPlayerLeaves;
        internal static ConfigEntry<bool> PanelEnabled;
        /// <summary>
        /// Parsed once in AwakeCore into _panelKey, but the panel's title line shows this raw text.
        /// </summary>
        internal static ConfigEntry<string> PanelKey;

        // --- state ----------------------------------------------------------
        internal static string SavedRoom;
        /// <summary>
        /// Only Fail raises this, and OnDisconnectedPrefix hands it to RejoinPlan.Next to decide
        /// whether another automatic rejoin is allowed.
        /// </summary>
        internal static int Attempts;
        /// <summary>
        /// True from the start of CoRejoin until its finally block. While it is set, a second
        /// CoRejoin exits at once, the panel's two rejoin buttons do nothing, CoRetry starts
        /// nothing, and TrackRoom leaves Status and Attempts alone.
        /// </summary>
        private static bool _rejoining;
        /// <summary>
        /// Only the panel's Leave button sets this, and ClearLeaveFlag clears it 5 seconds later.
        /// While it is set, OnDisconnectedPrefix lets the game handle any disconnect.
        /// </summary>
        private static bool _leaveExpected;
        /// <summary>
        /// Cleared at the start of each CoRejoin and set by CoDial just before each of its Fail
        /// calls, so CoRejoin can tell a dial that was already counted as failed from one that
        /// reached the room.
        /// </summary>
        private bool _dialFailed;

        // Photon settings the game itself had, captured before they are overwritten
        // for the dial, so they can be put back once the rejoin is over.
        private static bool _captured;
        private static string _savedServer;
        private static string _savedRegion;
        private static string _savedAppId;
        private static int _savedPort;
        /// <summary>
        /// Saved as false when the game's value is not a bool.
        /// </summary>
        private static bool _savedUseNameServer;

        // --- status panel ---------------------------------------------------
        private bool _panelVisible = true;
        /// <summary>
        /// Kept when ToggleKey cannot be parsed as a KeyCode.
        /// </summary>
        private KeyCode _panelKey = KeyCode.F9;
        /// <summary>
        /// Text of the panel's room field. TrackRoom overwrites it on each new room, and
        /// RejoinPlan.RoomToJoin receives it together with SavedRoom.
        /// </summary>
        private string _typedRoom = "rounds-lan";
        /// <summary>
        /// Written by the rejoin steps and by TrackRoom, and shown on the panel's state line.
        /// </summary>
        internal static string Status = "idle";

        /// <summary>
        /// Real-time mark before which Publish does nothing; it moves 1 second ahead each time the
        /// gate is passed.
        /// </summary>
        private float _nextPublish;
        /// <summary>
        /// The signature last written to the room, such as "match:3" or "lobby:-1". TrackRoom
        /// clears it on a room change so that the new room gets written.
        /// </summary>
        private string _published;
        /// <summary>
        /// Shared by TrackRoom and OnGUI, so only the first failure of either is logged and a
        /// failure that repeats every frame does not flood the log.
        /// </summary>
        private bool _warned;
        /// <summary>
        /// Built on first use by Small.
        /// </summary>
        private static GUIStyle _small;

        // The last map id seen on this client. -1 until one has been seen.
        internal static int SavedLevel = -1;

        // -----------------------------------------------------------------
        private void Awake()
        {
            // This is set before AwakeCore runs, so it holds even when startup throws.
            Instance = this;
            try { AwakeCore(); }
            catch (Exception e) { Logger.LogError("[REJOIN] startup failed, the mod is inert until this is fixed: " + e); }
        }

        /// <summary>
        /// PatchAll comes last, so if binding or reading throws earlier, no patch is applied and
        /// Log may stay unset.
        /// </summary>
        private void AwakeCore()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. Off means the mod loads, logs and changes nothing.");
            Address = Config.Bind("Server", "Address", "127.0.0.1",
                "The LAN server to reconnect to. Left at 127.0.0.1 it means this PC is the host, which is only right for the hosting player: everyone else needs the host's address here.");
            Port = Config.Bind("Server", "Port", 5055, "The LAN server's port.");
            ReadLanModConfig = Config.Bind("Server", "ReadLanModConfig", true,
                "When ROUNDS LAN Photon is installed, take its Server/Address and Server/Port from its config file, which also carries the host address it discovered. Set false to use the two values above instead.");
            AutoRejoin = Config.Bind("Rejoin", "AutoRejoin", true,
                "Reconnect and rejoin by itself after the connection drops. Off means the panel button is the only way back.");
            MaxAttempts = Config.Bind("Rejoin", "MaxAttempts", 3,
                "How many times to try before handing the game back to its own error handling.");
            RetryDelay = Config.Bind("Rejoin", "RetryDelaySeconds", 3.0f,
                "Wait before dialling again, so a server that is still tearing the old session down has a moment to finish.");
            ConnectWait = Config.Bind("Rejoin", "ConnectWaitSeconds", 12f,
                "How long to wait for the server to answer before the attempt counts as failed.");
            JoinWait = Config.Bind("Rejoin", "JoinWaitSeconds", 15f,
                "How long to wait for the room to open before the attempt counts as failed.");
            PublishMatchState = Config.Bind("Match", "PublishMatchState", true,
                "While this player is the room's master, publish the current map id and whether a match is running into the room's custom properties, so anyone who comes back can find the match.");
            LoadMatchLevel = Config.Bind("Match", "LoadMatchLevel", true,
                "On coming back into a running match, load its map on this client. This is a local load: it does not restart the round for the other players.");
            AutoSpawn = Config.Bind("Match", "AutoSpawn", true,
                "After the map is loaded, ask the game to create this player instead of waiting for the player to press jump.");
            KeepMatchWhenPlayerLeaves = Config.Bind("Match", "KeepMatchWhenPlayerLeaves", true,
                "ROUNDS ends the match for everyone when any player leaves the room. With three or more players this stops that, so a player who dropped has something to come back to. A two player room keeps the game's own behaviour: there is no match left without the opponent.");
            PanelEnabled = Config.Bind("Panel", "Enabled", true, "The small status panel.");
            PanelKey = Config.Bind("Panel", "ToggleKey", "F9", "Key that shows and hides the panel.");

            // This runs after Address and Port are bound, so it overrides their values. It runs
            // only at startup, so later edits to the LAN mod's file are not seen in this session.
            ApplyLanModSettings();
            // Case and surrounding spaces are ignored, so " f9 " gives F9; on failure _panelKey
            // keeps its initial F9.
            try { _panelKey = (KeyCode)Enum.Parse(typeof(KeyCode), PanelKey.Value.Trim(), true); }
            catch { Logger.LogWarning("[REJOIN] could not parse ToggleKey '" + PanelKey.Value + "', using F9"); }

            // The count returned here appears in the startup log as patches=.
            int n = Patcher.PatchAll();
            Logger.LogInfo(string.Format("[REJOIN] ROUNDS LAN Rejoin {0} | enabled={1} server={2}:{3} | autoRejoin={4} attempts={5} | patches={6}",
                PluginVersion, Enabled.Value, Address.Value, Port.Value, AutoRejoin.Value, MaxAttempts.Value, n));
        }

        private void ApplyLanModSettings()
        {
            if (!ReadLanModConfig.Value) return;
            try
            {
                string path = Path.Combine(Paths.ConfigPath, "galrelor.rounds.lanphoton.cfg");
                if (!File.Exists(path)) return;
                // The false argument keeps ConfigFile from writing the file when it is opened.
                var other = new ConfigFile(path, false);
                // Nor does Bind save it: that file belongs to the LAN mod and stays as it wrote it.
                other.SaveOnConfigSet = false;
                // The defaults "" and 0 come back for keys that are absent, and the two checks
                // below ignore them, so only values actually present replace ours.
                var a = other.Bind("Server", "Address", "", "(read from ROUNDS LAN Photon)");
                var p = other.Bind("Server", "Port", 0, "(read from ROUNDS LAN Photon)");
                if (!string.IsNullOrEmpty(a.Value)) Address.Value = a.Value;
                if (p.Value > 0) Port.Value = p.Value;
                Logger.LogInfo("[REJOIN] server taken from the LAN mod's config: " + Address.Value + ":" + Port.Value);
            }
            catch (Exception e) { Logger.LogWarning("[REJOIN] could not read the LAN mod's config: " + e.Message); }
        }

        // =================================================================
        // Disconnection handling.
        // =================================================================

        // Runs before NetworkConnectionHandler.OnDisconnected.
        internal static bool OnDisconnectedPrefix(object[] __args)
        {
            // Returning true lets NetworkConnectionHandler.OnDisconnected run, and false skips it.
            // False is returned only when RejoinPlan.Next answers Rejoin. The master switch, an
            // expected leave, any other answer and any exception all hand the disconnect to the
            // game.
            try
            {
                if (!Enabled.Value) return true;
                if (_leaveExpected) return true;          // The player asked to leave.

                // The first argument is read as the cause. No argument keeps CauseNone, and a
                // value that Convert rejects becomes -1; either one still goes through
                // RejoinPlan.IsNetworkDrop.
                int code = RejoinPlan.CauseNone;
                try
                {
                    if (__args != null && __args.Length != 0 && __args[0] != null)
                        code = Convert.ToInt32(__args[0]);
                }
                catch { code = -1; }

                // The decision uses the auto switch, whether the cause counts as a network drop,
                // whether a room was recorded, and the attempt count against its limit.
                RejoinAction act = RejoinPlan.Next(
                    AutoRejoin.Value, RejoinPlan.IsNetworkDrop(code),
                    !string.IsNullOrEmpty(SavedRoom), Attempts, MaxAttempts.Value);

                Log.LogInfo("[REJOIN] disconnect (cause " + code + ") -> " + act
                    + " | room '" + (SavedRoom ?? "none") + "' attempts " + Attempts + "/" + MaxAttempts.Value);

                if (act != RejoinAction.Rejoin) return true;

                if (Instance != null)
                    Instance.StartCoroutine(Instance.CoRejoin("the connection dropped"));
                // The game's handler is skipped from here on, so the coroutine owns the way back,
                // including RestartToMenu after the last failure.
                return false;
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogWarning("[REJOIN] disconnect handling failed: " + e.Message);
                return true;
            }
        }

        // Runs before NetworkConnectionHandler.OnPlayerLeftRoom.
        internal static bool OnPlayerLeftRoomPrefix(object[] __args)
        {
            // The game's handler is skipped only on a client that is not the master, online, with
            // at least two entries in PlayerList and a map loaded. Every other case, and any
            // exception, returns true.
            try
            {
                if (!Enabled.Value || !KeepMatchWhenPlayerLeaves.Value) return true;

                Type pn = Ref.PhotonNetwork;
                if (pn == null) return true;
                if (Ref.GetStaticBool(pn, "OfflineMode")) return true;
                if (Ref.GetStaticBool(pn, "IsMasterClient")) return true;

                Array players = Ref.GetStatic(pn, "PlayerList") as Array;
                // PlayerList is read at the moment of the call. A value that is not an array
                // counts as 0 and lets the game's handler run.
                int n = players == null ? 0 : players.Length;

                // A two player room has no match to keep: the opponent is the match.
                if (n < 2) return true;

                bool inMatch;
                int level = CurrentLevel(out inMatch);
                if (!inMatch) return true;

                Log.LogInfo("[REJOIN] a player left with " + n + " still here on map " + level
                    + ": keeping the match alive instead of restarting everyone");
                return false;                       // Harmony: do not call the original.
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogWarning("[REJOIN] player-left handling failed: " + e.Message);
                return true;
            }
        }

        // =================================================================
        // Tracking and publishing.
        // =================================================================
        private void Update()
        {
            // Enabled stays null when startup threw before binding it, so all per-frame work stops
            // here in that case.
            if (Enabled == null || !Enabled.Value) return;
            // Input errors are swallowed so that the tracking below still runs.
            try { if (Input.GetKeyDown(_panelKey)) _panelVisible = !_panelVisible; } catch { }
            TrackRoom();
            Publish();
        }

        /// <summary>
        /// While in an online room, each frame records the room name into SavedRoom and, through
        /// CurrentLevel, the map into SavedLevel. CoRejoin and CoRestoreMatch fall back on these
        /// after a drop.
        /// </summary>
        private void TrackRoom()
        {
            try
            {
                Type pn = Ref.PhotonNetwork;
                if (pn == null) return;
                if (!Ref.GetStaticBool(pn, "InRoom")) return;
                if (Ref.GetStaticBool(pn, "OfflineMode")) return;

                object room = Ref.GetStatic(pn, "CurrentRoom");
                string name = Ref.Get(room, "Name") as string;
                if (string.IsNullOrEmpty(name)) return;

                // A new name resets the attempt count, copies the name into the panel's field and
                // clears the publish signature.
                if (name != SavedRoom)
                {
                    SavedRoom = name;
                    Attempts = 0;
                    _typedRoom = name;
                    _published = null;      // A new room is a new master to publish for.
                    Log.LogInfo("[REJOIN] in room '" + name + "' on " + (Ref.GetStatic(pn, "ServerAddress") ?? "?"));
                }
                // Back in the same room after a rejoin gave up: the count starts again, so the next
                // drop is rejoined.
                else if (!_rejoining && Attempts >= MaxAttempts.Value) Attempts = 0;
                bool inMatch;
                CurrentLevel(out inMatch);          // Keeps SavedLevel on the map seen here.
                string s = "in room '" + name + "'";
                // During a rejoin, Status belongs to the rejoin steps and is not overwritten here.
                if (!_rejoining && Status != s) Status = s;
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Log.LogWarning("[REJOIN] room tracking failed: " + e.Message); }
            }
        }

        // Publishes the match state into the room's custom properties, from the
        // one client that is allowed to change them: the room's master.
        private void Publish()
        {
            // Update calls this every frame, but the real-time gate below lets the body run at
            // most once a second. The gate moves forward even when a check after it returns early.
            if (PublishMatchState == null || !PublishMatchState.Value) return;
            if (Time.realtimeSinceStartup < _nextPublish) return;
            _nextPublish = Time.realtimeSinceStartup + 1f;

            try
            {
                Type pn = Ref.PhotonNetwork;
                if (pn == null || !Ref.GetStaticBool(pn, "InRoom")) return;
                // Only the master client writes; other clients just read these properties in
                // CoRestoreMatch.
                if (!Ref.GetStaticBool(pn, "IsMasterClient")) return;
                if (Ref.GetStaticBool(pn, "OfflineMode")) return;

                bool inMatch;
                int level = CurrentLevel(out inMatch);
                // While the signature equals _published nothing is sent, so the room is written
                // once per change, for example once on going from "lobby:-1" to "match:3".
                string sig = (inMatch ? "match" : "lobby") + ":" + level;
                if (sig == _published) return;

                object room = Ref.GetStatic(pn, "CurrentRoom");
                if (room == null) return;

                var props = MatchSnapshot.ToProperties(inMatch, level);
                var m = room.GetType().GetMethod("SetCustomProperties");
                if (m == null) return;
                // The library takes its own Hashtable type, so the properties are copied into one.
                var table = (IDictionary)Activator.CreateInstance(m.GetParameters()[0].ParameterType);
                foreach (DictionaryEntry e in props) table[e.Key] = e.Value;
                // The two nulls fill the other two parameters of the SetCustomProperties found by
                // name.
                m.Invoke(room, new object[] { table, null, null });
                // Recorded only after the call returns, so a call that throws is tried again on
                // the next one-second tick.
                _published = sig;
                Log.LogInfo("[REJOIN] published room state: " + sig);
            }
            catch (Exception e)
            {
                Log.LogWarning("[REJOIN] could not publish the match state: " + e.Message);
            }
        }

        // =================================================================
        // The whole thing: reconnect, rejoin, and put the player back in.
        // =================================================================
        internal IEnumerator CoRejoin(string why)
        {
            // A second request ends here without touching any state, so CoRetry or a second drop
            // cannot start a parallel dial.
            if (_rejoining)
            {
                Log.LogInfo("[REJOIN] already rejoining, ignoring a second request");
                yield break;
            }
            _rejoining = true;
            _dialFailed = false;
            Status = "rejoining ...";

            try
            {
                // The room is fixed before the delay, so a name typed during the wait is used only
                // on the next attempt.
                string room = RejoinPlan.RoomToJoin(SavedRoom, _typedRoom);
                Log.LogInfo("[REJOIN] " + why + ": going back to '" + room + "' on " + Address.Value + ":" + Port.Value);

                yield return new WaitForSecondsRealtime(Mathf.Max(0f, RetryDelay.Value));

                // Yielding the nested coroutine makes this one resume only after CoDial has
                // finished.
                yield return CoDial(room);
                // CoDial's Fail has already counted the attempt and started CoRetry. CoRetry's
                // first wait lasts at least 1 second, and by then the finally below has cleared
                // _rejoining, so the retry is not refused.
                if (_dialFailed) yield break;           // Failed and counted.

                // Did the room actually open?
                if (Ref.PhotonNetwork == null || !Ref.GetStaticBool(Ref.PhotonNetwork, "InRoom"))
                {
                    Fail("the room did not open");
                    yield break;
                }
                // A success makes the joined room the saved one and clears the count.
                SavedRoom = room;
                Attempts = 0;
                Log.LogInfo("[REJOIN] back in '" + room + "'; "
                    + (Ref.GetStaticBool(Ref.PhotonNetwork, "IsMasterClient") ? "this PC is the master" : "the host is the other player"));

                yield return CoRestoreMatch(room);

                HideLoading();
                Status = "back in '" + room + "'";
            }
            finally
            {
                // The yield breaks above and the normal end both pass through here, clearing the
                // flag and putting the game's Photon settings back.
                _rejoining = false;
                RestoreGameSettings();
            }
        }

        // Connects to the LAN server if needed, then asks for the room: first as
        // the same player coming back, then as a new player.
        private IEnumerator CoDial(string room)
        {
            // Ends in one of two states: _dialFailed false with the client in the room, or
            // _dialFailed true after exactly one Fail call.
            Type pn = Ref.PhotonNetwork;
            if (pn == null)
            {
                _dialFailed = true;
                Fail("PhotonNetwork not found");
                yield break;
            }

            // A connection that is already ready is reused, with no settings changed and no new
            // connect.
            if (!Ref.GetStaticBool(pn, "IsConnectedAndReady"))
            {
                Ref.SetStatic(pn, "OfflineMode", false);
                ApplyLanSettings();
                Log.LogInfo("[REJOIN] connecting to " + Address.Value + ":" + Port.Value);
                Ref.CallStatic(pn, "ConnectUsingSettings", Type.EmptyTypes, null);

                float connectWaited = 0f;
                // Polls once a frame, adding unscaled frame time, so with ConnectWait at 12 it
                // stops after about 12 real seconds.
                while (!Ref.GetStaticBool(pn, "IsConnectedAndReady") && connectWaited < ConnectWait.Value)
                {
                    connectWaited += Time.unscaledDeltaTime;
                    yield return null;
                }
            }

            if (!Ref.GetStaticBool(pn, "IsConnectedAndReady"))
            {
                _dialFailed = true;
                Fail("no answer from " + Address.Value + ":" + Port.Value);
                yield break;
            }

            Log.LogInfo("[REJOIN] connected; asking for the room");
            // Both room calls return a value. Only a true bool is taken to mean the request went
            // out, and the room itself is awaited below.
            object rejoined = Ref.CallStatic(pn, "RejoinRoom", new Type[] { typeof(string) }, new object[] { room });
            bool sent = rejoined is bool && (bool)rejoined;
            if (sent)
            {
                Log.LogInfo("[REJOIN] RejoinRoom sent");
            }
            else
            {
                Log.LogInfo("[REJOIN] RejoinRoom refused; joining the room as a new player");
                // The fallback passes null as the player-list argument.
                object joined = Ref.CallStatic(pn, "JoinRoom", new Type[] { typeof(string), typeof(string[]) }, new object[] { room, null });
                sent = joined is bool && (bool)joined;
            }
            if (!sent)
            {
                _dialFailed = true;
                Fail("the room call was refused (see the log above)");
                yield break;
            }

            float joinWaited = 0f;
            while (!Ref.GetStaticBool(pn, "InRoom") && joinWaited < JoinWait.Value)
            {
                joinWaited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!Ref.GetStaticBool(pn, "InRoom"))
            {
                _dialFailed = true;
                Fail("no room after " + JoinWait.Value.ToString("0") + "s");
            }
        }

        // The match's own map comes out of the room properties, with the last map
        // seen on this client as the fallback.
        private IEnumerator CoRestoreMatch(string room)
        {
            // With LoadMatchLevel off, the player is left wherever the rejoin put them.
            if (LoadMatchLevel == null || !LoadMatchLevel.Value) yield break;

            // Worked cases: properties giving level 4 lead to 4; an in-match flag present and
            // false leads to -1 whatever the level; no level with SavedLevel 2 leads to 2; nothing
            // known leaves -1 and no map is loaded.
            int level = -1;
            try
            {
                object roomObj = Ref.GetStatic(Ref.PhotonNetwork, "CurrentRoom");
                var props = Ref.Get(roomObj, "CustomProperties") as System.Collections.IDictionary;
                // props is null here when the room's CustomProperties cannot be read as an
                // IDictionary.
                var snap = MatchSnapshot.FromProperties(room, props);
                level = snap.LevelId;
                Log.LogInfo("[REJOIN] room says: " + (snap.InMatch ? "a match is running" : "no match published")
                    + ", map " + (snap.HasLevel ? level.ToString() : "unknown"));

                // A room that says no match is running is left in its lobby, whatever map is known.
                // When the room properties carry no level, the level that was in
                // force before the disconnect stands in for it.
                if (props != null && props.Contains(MatchKeys.InMatch) && !snap.InMatch) level = -1;
                else if (!snap.HasLevel && SavedLevel >= 0) level = SavedLevel;
            }
            catch (Exception e) { Log.LogWarning("[REJOIN] could not read the match state: " + e.Message); }

            // Whether a map is known is passed in as level >= 0.
            if (!RejoinPlan.ShouldLoadLevel(level >= 0))
            {
                Log.LogInfo("[REJOIN] no map to load: back in the lobby, which is where the game leaves you");
                yield break;
            }

            // LoadLevel returns false when MapManager, its instance or the loader method is
            // absent, or when the call throws.
            if (!LoadLevel(level))
            {
                Log.LogWarning("[REJOIN] the game would not load map " + level + "; the player is in the room but not in the match");
                yield break;
            }

            float waited = 0f;
            // Polls CurrentLevelId, which has no side effects, each frame for up to 10 real
            // seconds; after that the steps go on whether or not the id matched.
            while (CurrentLevelId() != level && waited < 10f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            Log.LogInfo("[REJOIN] map " + level + " is loaded on this client");

            if (AutoSpawn == null || !AutoSpawn.Value) yield break;
            // A player that survived the drop is kept, so no second local player is created.
            if (AlreadyHasPlayer())
            {
                Log.LogInfo("[REJOIN] this client still has its player: nothing to create");
                yield break;
            }
            if (!CreatePlayer())
            {
                Log.LogWarning("[REJOIN] could not create the player automatically: press jump in the match to join");
                Status = "in the match map: press jump to join";
            }
            else Status = "back in the match";
        }

        /// <summary>
        /// Counts one failed attempt and decides what follows: below MaxAttempts it schedules
        /// CoRetry, and at or above it gives up and restarts the game's networking. With
        /// MaxAttempts at 0 or less, the first failure gives up.
        /// </summary>
        private void Fail(string why)
        {
            // This counter is also reset to zero by TrackRoom on entering a new room or coming back
            // into one after giving up, by a successful rejoin, and by every panel button.
            Attempts++;
            Log.LogWarning("[REJOIN] attempt " + Attempts + " failed: " + why);

            if (Attempts >= MaxAttempts.Value)
            {
                Status = "gave up after " + Attempts + " attempt(s): left in the menu";
                Log.LogWarning("[REJOIN] giving up; handing the game back to its own error handling");
                // Attempts is now at the limit, so any disconnect that follows reaches
                // RejoinPlan.Next with the count used up, until TrackRoom or a panel button resets
                // it.
                RestartToMenu();
                return;
            }

            Status = "attempt " + Attempts + " failed (" + why + "), retrying";
            // Started as a separate coroutine so that it outlives the CoRejoin that called Fail,
            // which ends right after.
            if (Instance != null) Instance.StartCoroutine(Instance.CoRetry());
        }

        /// <summary>
        /// Waits at least 1 second, then rejoins only if no rejoin is running, automatic rejoin is
        /// on and a room is still saved. A panel Leave in the meantime clears SavedRoom and so
        /// cancels it, and with AutoRejoin off a failed panel rejoin is not retried.
        /// </summary>
        internal IEnumerator CoRetry()
        {
            yield return new WaitForSecondsRealtime(Mathf.Max(1f, RetryDelay.Value));
            if (!_rejoining && AutoRejoin.Value && !string.IsNullOrEmpty(SavedRoom))
                yield return CoRejoin("retrying after a failed attempt");
        }

        // The game's own road back to the menu: NetworkConnectionHandler.NetworkRestart,
        // or a plain disconnect when that is not available.
        private static void RestartToMenu()
        {
            // Prefers the game's public, parameterless NetworkRestart on its static instance, and
            // falls back to PhotonNetwork.Disconnect only when that instance or method cannot be
            // found.
            try
            {
                Type nch = Ref.Find("NetworkConnectionHandler");
                object inst = (nch == null) ? null : Ref.GetStatic(nch, "instance");
                var m = (nch == null) ? null
                    : nch.GetMethod("NetworkRestart", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (inst != null && m != null) { m.Invoke(inst, null); return; }

                if (Ref.PhotonNetwork != null) Ref.CallStatic(Ref.PhotonNetwork, "Disconnect", Type.EmptyTypes, null);
            }
            catch (Exception e)
            {
                Log.LogWarning("[REJOIN] could not restart the game's networking: " + e.Message);
            }
        }

        // -----------------------------------------------------------------
        // The game's own map scene.
        // -----------------------------------------------------------------
        private static int CurrentLevel(out bool inMatch)
        {
            // Returns the map id and sets inMatch from whether MapManager has a currentMap.
            // Without a MapManager instance, or on any exception, it gives -1 and false.
            inMatch = false;
            try
            {
                Type mm = Ref.Find("MapManager");
                object inst = (mm == null) ? null : Ref.GetStatic(mm, "instance");
                if (inst == null) return -1;
                // inMatch depends on currentMap alone; the id below can still be a number while
                // currentMap is null.
                inMatch = Ref.Get(inst, "currentMap") != null;
                int id = CurrentLevelId();
                // This is the only place SavedLevel is written. TrackRoom calls it every frame in a
                // room, so SavedLevel follows the map seen on this client.
                if (id >= 0) SavedLevel = id;
                return id;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Gives the same id as CurrentLevel without touching SavedLevel or inMatch, which is why
        /// the load wait polls this one.
        /// </summary>
        private static int CurrentLevelId()
        {
            try
            {
                Type mm = Ref.Find("MapManager");
                object inst = (mm == null) ? null : Ref.GetStatic(mm, "instance");
                if (inst == null) return -1;
                object id = Ref.Get(inst, "currentLevelID");
                // A null value gives -1, and a value Convert cannot turn into an int throws and is
                // caught as -1.
                return id == null ? -1 : Convert.ToInt32(id);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Calls MapManager.LoadLevelFromID on this client only. True means the call returned
        /// without throwing, not that the map is loaded; CoRestoreMatch waits for that separately.
        /// </summary>
        private static bool LoadLevel(int level)
        {
            try
            {
                Type mm = Ref.Find("MapManager");
                object inst = (mm == null) ? null : Ref.GetStatic(mm, "instance");
                var m = (mm == null) ? null
                    : mm.GetMethod("LoadLevelFromID", new Type[] { typeof(int), typeof(bool), typeof(bool) });
                if (inst == null || m == null) return false;
                m.Invoke(inst, new object[] { level, false, true });
                return true;
            }
            catch (Exception e)
            {
                Log.LogWarning("[REJOIN] LoadLevelFromID threw: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True when any entry of PlayerManager's players list has a data.view whose IsMine is
        /// true. A null list or any exception gives false, which leads CoRestoreMatch to try
        /// CreatePlayer.
        /// </summary>
        private static bool AlreadyHasPlayer()
        {
            try
            {
                Type pm = Ref.Find("PlayerManager");
                object inst = (pm == null) ? null : Ref.GetStatic(pm, "instance");
                var list = Ref.Get(inst, "players") as System.Collections.IList;
                if (list == null) return false;
                foreach (object p in list)
                {
                    object view = Ref.Get(Ref.Get(p, "data"), "view");
                    object mine = Ref.Get(view, "IsMine");
                    if (mine is bool && (bool)mine) return true;
                }
            }
            catch { }
            return false;
        }

        // PlayerAssigner's CreatePlayer coroutine is the game's own road for this.
        private static bool CreatePlayer()
        {
            // Returns true as soon as the game's CreatePlayer coroutine is started here, not when
            // the player exists.
            try
            {
                Type pa = Ref.Find("PlayerAssigner");
                object inst = (pa == null) ? null : Ref.GetStatic(pa, "instance");
                if (inst == null) return false;

                Ref.Set(inst, "hasCreatedLocalPlayer", false);

                try
                {
                    var m = pa.GetMethod("SetPlayersCanJoin", new Type[] { typeof(bool) });
                    // This step may fail on its own: a missing or throwing SetPlayersCanJoin does
                    // not stop the creation.
                    if (m != null) m.Invoke(inst, new object[] { true });
                }
                catch { }

                MethodInfo cp = null;
                // The first method named CreatePlayer wins, public or not, whatever its
                // parameters.
                foreach (var x in pa.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (x.Name == "CreatePlayer") { cp = x; break; }
                if (cp == null) return false;

                // A two-parameter method gets null and false, and any other gets a single null. A
                // method whose parameters do not fit makes Invoke throw, which ends in the catch
                // below.
                object[] args = cp.GetParameters().Length == 2
                    ? new object[] { null, false }
                    : new object[] { null };
                var en = cp.Invoke(inst, args) as IEnumerator;
                // The enumerator runs on this plugin's MonoBehaviour rather than on
                // PlayerAssigner's object.
                if (en != null && Instance != null) { Instance.StartCoroutine(en); return true; }
                return false;
            }
            catch (Exception e)
            {
                Log.LogWarning("[REJOIN] CreatePlayer threw: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Calls LoadingScreen.StopLoading when both its instance and the method exist; anything
        /// absent and any error are ignored.
        /// </summary>
        private static void HideLoading()
        {
            try
            {
                Type ls = Ref.Find("LoadingScreen");
                object inst = (ls == null) ? null : Ref.GetStatic(ls, "instance");
                var m = (ls == null) ? null : ls.GetMethod("StopLoading", Type.EmptyTypes);
                if (inst != null && m != null) m.Invoke(inst, null);
            }
            catch { }
        }

        // =================================================================
        // Photon's own settings, for the dial.
        // =================================================================

        // Points PhotonServerSettings.AppSettings at the LAN server, after saving
        // the game's own values the first time.
        private static void ApplyLanSettings()
        {
            // Values are captured only while _captured is false. RestoreGameSettings clears it
            // after writing them back, so each rejoin captures afresh, and a second call before a
            // restore keeps the first capture, which still holds the game's values.
            try
            {
                Type pn = Ref.PhotonNetwork;
                if (pn == null) return;
                object settings = Ref.GetStatic(pn, "PhotonServerSettings");
                object app = (settings == null) ? null : Ref.Get(settings, "AppSettings");
                if (app == null)
                {
                    Log.LogWarning("[REJOIN] AppSettings not found; the connect may go to the cloud");
                    return;
                }

                if (!_captured)
                {
                    _savedServer = Ref.Get(app, "Server") as string;
                    _savedRegion = Ref.Get(app, "FixedRegion") as string;
                    _savedAppId = Ref.Get(app, "AppIdRealtime") as string;
                    object pp = Ref.Get(app, "Port");
                    _savedPort = (pp == null) ? 0 : Convert.ToInt32(pp);
                    object uns = Ref.Get(app, "UseNameServer");
                    _savedUseNameServer = (uns is bool) ? (bool)uns : false;
                    _captured = true;
                    Log.LogInfo("[REJOIN] saved the game's own Photon settings: Server=" + _savedServer + " Port=" + _savedPort + " UseNameServer=" + _savedUseNameServer);
                }

                // Server and Port point at the LAN host, while UseNameServer off and an empty
                // FixedRegion make ConnectUsingSettings go straight to that address. AppIdRealtime
                // is read above but not changed here.
                Ref.Set(app, "Server", Address.Value);
                Ref.Set(app, "Port", Port.Value);
                Ref.Set(app, "UseNameServer", false);
                Ref.Set(app, "FixedRegion", "");
            }
            catch (Exception e)
            {
                Log.LogWarning("[REJOIN] could not set the server: " + e.Message);
            }
        }

        // Puts the game's own AppSettings back, once, after a rejoin is over.
        private static void RestoreGameSettings()
        {
            // Does nothing when no capture is waiting, so finally blocks that run without a dial
            // write nothing.
            if (!_captured) return;
            try
            {
                Type pn = Ref.PhotonNetwork;
                object settings = (pn == null) ? null : Ref.GetStatic(pn, "PhotonServerSettings");
                object app = (settings == null) ? null : Ref.Get(settings, "AppSettings");
                if (app == null) return;

                Ref.Set(app, "Server", _savedServer);
                Ref.Set(app, "Port", _savedPort);
                Ref.Set(app, "UseNameServer", _savedUseNameServer);
                Ref.Set(app, "FixedRegion", _savedRegion ?? "");
                // An empty saved app id is not written back.
                if (!string.IsNullOrEmpty(_savedAppId)) Ref.Set(app, "AppIdRealtime", _savedAppId);
                Log.LogInfo("[REJOIN] the game's own Photon settings are back (Server=" + _savedServer + " Port=" + _savedPort + ")");
                // Cleared only after every write has succeeded. If a write throws, the capture
                // stays pending, and the next restore tries again with the same saved values.
                _captured = false;
            }
            catch (Exception e)
            {
                Log.LogWarning("[REJOIN] could not restore the game's settings: " + e.Message);
            }
        }

        // =================================================================
        // The panel.
        // =================================================================
        private void OnGUI()
        {
            // Drawn only when the panel switch, the toggle key's state and the master switch all
            // allow it.
            if (PanelEnabled == null || !PanelEnabled.Value || !_panelVisible) return;
            if (Enabled == null || !Enabled.Value) return;
            try
            {
                // Anchored to the bottom-left corner: x is 12, and a y of Screen.height - 172 with
                // height 160 leaves the same 12 pixel margin below. On a 1080 pixel screen it
                // spans y 908 to 1068.
                Rect r = new Rect(12f, Screen.height - 172f, 430f, 160f);
                GUI.Box(r, "");
                GUILayout.BeginArea(new Rect(r.x + 8f, r.y + 6f, r.width - 16f, r.height - 12f));
                GUILayout.Label("REJOIN  " + PluginVersion + "   (" + PanelKey.Value + " hides this)", Small());
                GUILayout.Label("state: " + Status, Small());
                GUILayout.Label("room: " + (SavedRoom ?? "none") + "    server: " + Address.Value + ":" + Port.Value, Small());
                GUILayout.BeginHorizontal();
                _typedRoom = GUILayout.TextField(_typedRoom ?? "", GUILayout.Width(150f));
                // The click is evaluated first, so during a rejoin the button still draws but does
                // nothing.
                if (GUILayout.Button("Rejoin now", GUILayout.Width(110f)) && !_rejoining)
                {
                    // The chosen room is stored before starting, so CoRetry's check for a saved
                    // room holds if this attempt fails.
                    SavedRoom = RejoinPlan.RoomToJoin(SavedRoom, _typedRoom);
                    Attempts = 0;
                    StartCoroutine(CoRejoin("asked from the panel"));
                }
                if (GUILayout.Button("Join match", GUILayout.Width(110f)) && !_rejoining)
                {
                    SavedRoom = RejoinPlan.RoomToJoin(null, _typedRoom);   // The configured room.
                    Attempts = 0;
                    StartCoroutine(CoRejoin("joining a running match from the panel"));
                }
                if (GUILayout.Button("Leave", GUILayout.Width(60f)))
                {
                    // Set before RestartToMenu so that a disconnect that follows is left to the
                    // game instead of being rejoined.
                    _leaveExpected = true;
                    SavedRoom = null;
                    Attempts = 0;
                    RestartToMenu();
                    Status = "left the room";
                    StartCoroutine(ClearLeaveFlag());
                }
                GUILayout.EndHorizontal();
                GUILayout.Label(AutoRejoin.Value
                    ? "a dropped connection is retried " + MaxAttempts.Value + " times by itself"
                    : "automatic rejoin is off: the button above is the only way back", Small());
                GUILayout.EndArea();
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Log.LogWarning("[REJOIN] panel draw failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Static, but run as a coroutine on the plugin. After 5 real seconds, disconnects go
        /// through OnDisconnectedPrefix's rejoin decision again.
        /// </summary>
        private static IEnumerator ClearLeaveFlag()
        {
            yield return new WaitForSecondsRealtime(5f);
            _leaveExpected = false;
        }

        /// <summary>
        /// Built lazily because GUI.skin is only readable inside OnGUI; every panel label shares
        /// this one 11-point style.
        /// </summary>
        private static GUIStyle Small()
        {
            if (_small == null) _small = new GUIStyle(GUI.skin.label) { fontSize = 11 };
            return _small;
        }
    }
}
