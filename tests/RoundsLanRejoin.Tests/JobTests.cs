/*
 * Runs the plugin inside the host example from start to finish. Each test gives a script of host
 * commands, sometimes with config files passed as name and content pairs, and then checks the
 * printed log, the output of particular commands and the config file the plugin wrote. Time in the
 * scripts is simulated: wait 1 is twenty frames of 0.05 s. Joined and MasterOfMatch set up the two
 * roles the plugin treats differently: a plain member under alice as master, and this client as
 * the master that publishes the match. The assertions match exact log and panel text, so changing
 * that wording breaks them.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace RoundsLanRejoin.Tests
{
    // One test a job, each running the host example with a script, as a user does.
    public class JobTests
    {
        /// <summary>
        /// The plugin's own config file, named after its GUID as BaseUnityPlugin builds it. Tests
        /// write it first to change a setting, or read it back afterwards.
        /// </summary>
        private const string Cfg = "galrelor.rounds.rejoin.cfg";
        // This client joins room lan, whose master is alice.
        private const string Joined = "server up 127.0.0.1 5055\nroom lan alice bob\nconnect 127.0.0.1 5055\njoin lan\nwait 1\n";
        // This client opens room lan, alice and bob join, and it publishes map 7 as the master.
        private const string MasterOfMatch =
            "server up 127.0.0.1 5055\nconnect 127.0.0.1 5055\njoin lan\nwait 1\nroom lan alice bob\nmap 7\nwait 2\n";

        /// <summary>
        /// With an empty script nothing reaches the network, so this test fixes the defaults: every
        /// bound entry must appear in the written file with its default value, and both game
        /// callbacks must be patched at load.
        /// </summary>
        [Fact]
        public void Start_WritesEveryEntryAndHooksBothCallbacks()
        {
            var host = Host.Run("");
            Assert.Contains("patched 2 game callback(s)", host.Output);
            Assert.Contains("ROUNDS LAN Rejoin 0.1.0 | enabled=True server=127.0.0.1:5055 | autoRejoin=True attempts=3 | patches=2", host.Output);
            string cfg = host.Config(Cfg);
            foreach (var entry in new[] { "[General]", "Enabled = true", "[Server]", "Address = 127.0.0.1", "Port = 5055",
                "ReadLanModConfig = true", "[Rejoin]", "AutoRejoin = true", "MaxAttempts = 3", "RetryDelaySeconds = 3",
                "ConnectWaitSeconds = 12", "JoinWaitSeconds = 15", "[Match]", "PublishMatchState = true", "LoadMatchLevel = true",
                "AutoSpawn = true", "KeepMatchWhenPlayerLeaves = true", "[Panel]", "ToggleKey = F9" })
                Assert.Contains(entry, cfg);
        }

        [Fact]
        public void LanModServer_BecomesThePluginsServerUnlessTurnedOff()
        {
            const string lan = "galrelor.rounds.lanphoton.cfg", lanCfg = "[Server]\nAddress = 127.0.0.2\nPort = 5056\n";
            var host = Host.Run("wait 1\npanel\n", lan, lanCfg);
            Assert.Contains("server taken from the LAN mod's config: 127.0.0.2:5056", host.Output);
            Assert.Contains("server: 127.0.0.2:5056", host.Of("panel")[0]);
            Assert.Contains("Address = 127.0.0.2", host.Config(Cfg));
            Assert.Contains("Port = 5056", host.Config(Cfg));

            var off = Host.Run("wait 1\npanel\n", lan, lanCfg, Cfg, "[Server]\nReadLanModConfig = false\n");
            Assert.Contains("server: 127.0.0.1:5055", off.Of("panel")[0]);
            Assert.Contains("Address = 127.0.0.1", off.Config(Cfg));
        }

        /// <summary>
        /// This client is alone in room lan, and wait 1 gives the join the Service frame it needs
        /// before the panel is read.
        /// </summary>
        [Fact]
        public void RoomTracking_PanelShowsTheRoom()
        {
            string panel = Host.Run("server up 127.0.0.1 5055\nconnect 127.0.0.1 5055\njoin lan\nwait 1\npanel\n").Of("panel")[0];
            Assert.Contains("| state: in room 'lan'", panel);
            Assert.Contains("| room: lan ", panel);
        }

        /// <summary>
        /// This client creates lan alone and so is its master. The first state is read before any
        /// map is loaded, while the level is still MapManager's unloaded -1. The second is read
        /// after map 7 and two seconds, which give the plugin time to publish.
        /// </summary>
        [Fact]
        public void Publish_RoomPropertiesFollowTheMap()
        {
            var states = Host.Run("server up 127.0.0.1 5055\nconnect 127.0.0.1 5055\njoin lan\nwait 1\nstate\nmap 7\nwait 2\nstate\n").Of("state");
            Assert.Contains("rejoin.inmatch=false", states[0]);
            Assert.Contains("rejoin.level=-1", states[0]);
            Assert.Contains("rejoin.inmatch=true", states[1]);
            Assert.Contains("rejoin.level=7", states[1]);
        }

        /// <summary>
        /// ClientTimeout is the fifth DisconnectCause value, so the log reads cause 4, and it is
        /// retried. The AppSettings line checks that the game's cloud settings are unchanged after
        /// the rejoin. DisconnectByClientLogic, and drop 0, which Enum.Parse turns into None, must
        /// both reach the game's own handler instead.
        /// </summary>
        [Fact]
        public void AutoRejoin_BringsADroppedPlayerBackAndLeavesOtherCausesToTheGame()
        {
            var host = Host.Run(Joined + "drop ClientTimeout\nwait 30\nstate\ndrop DisconnectByClientLogic\nwait 20\n"
                + "connect 127.0.0.1 5055\njoin lan\nwait 1\ndrop 0\nwait 20\n");
            string rejoin = host.Of("drop ClientTimeout")[0] + host.Of("wait 30")[0];
            Assert.Contains("disconnect (cause 4) -> Rejoin", rejoin);
            Assert.Contains("connecting to 127.0.0.1:5055", rejoin);
            Assert.Contains("RejoinRoom sent", rejoin);
            Assert.Contains("back in 'lan'", rejoin);
            Assert.DoesNotContain("OnDisconnected", rejoin);
            string state = host.Of("state")[0];
            Assert.Contains("room: lan", state);
            Assert.Contains("AppSettings: Server= Port=0 UseNameServer=True FixedRegion=eu AppIdRealtime=rounds-cloud-app", state);

            string left = host.After("> drop DisconnectByClientLogic");
            Assert.Contains("OnDisconnected(DisconnectByClientLogic): the game's own handling", left);
            Assert.Contains("OnDisconnected(None): the game's own handling", left);
            Assert.DoesNotContain("going back", left);
        }

        /// <summary>
        /// In MasterOfMatch this client is the master. On the drop, Room.Remove marks it inactive
        /// and makes alice, the first active player, the new master, so room lan and its published
        /// map 7 are still there for the rejoin. The local player must be created exactly once.
        /// </summary>
        [Fact]
        public void RestoreMatch_LoadsThePublishedMapAndCreatesThePlayerOnce()
        {
            const string script = MasterOfMatch + "drop ClientTimeout\nwait 30\nstate\n";
            string back = Host.Run(script).After("> drop");
            Assert.Contains("room says: a match is running, map 7", back);
            Assert.Contains("[GAME] MapManager.LoadLevelFromID(7)", back);
            Assert.Single(Regex.Matches(back, "the local player is created"));
            Assert.Contains("map: 7 | local players: 1", back);

            string noMap = Host.Run(script, Cfg, "[Match]\nLoadMatchLevel = false\n").After("> drop");
            Assert.DoesNotContain("LoadLevelFromID", noMap);
            Assert.DoesNotContain("player is created", noMap);

            string noSpawn = Host.Run(script, Cfg, "[Match]\nAutoSpawn = false\n").After("> drop");
            Assert.Contains("LoadLevelFromID(7)", noSpawn);
            Assert.DoesNotContain("player is created", noSpawn);

            // As master, this client leaves alice's departure to the game, which unloads the map,
            // so after the drop there is no map to load.
            string lobby = Host.Run(MasterOfMatch + "leave alice\nwait 2\ndrop ClientTimeout\nwait 30\n").After("> drop");
            Assert.Contains("no map to load", lobby);
            Assert.DoesNotContain("LoadLevelFromID", lobby);
        }

        /// <summary>
        /// Under Joined, alice is master and publishes nothing, so the room has no match state and
        /// the plugin must fall back on map 3, the level this client saw loaded.
        /// </summary>
        [Fact]
        public void RestoreMatch_FallsBackToTheMapSeenHereWhenTheRoomHasNone()
        {
            string back = Host.Run(Joined + "map 3\nwait 1\ndrop ClientTimeout\nwait 30\nstate\n").After("> drop");
            Assert.Contains("room says: no match published", back);
            Assert.Contains("[GAME] MapManager.LoadLevelFromID(3)", back);
            Assert.Contains("map: 3 | local players: 1", back);
        }

        /// <summary>
        /// With the server down every attempt fails, and wait 90 leaves room for all three default
        /// attempts before the plugin calls the game's NetworkRestart. The later drop shows that
        /// giving up does not stop the next drop from being retried.
        /// </summary>
        [Fact]
        public void Retries_GiveUpAfterMaxAttemptsOrSucceedOnceTheServerIsBack()
        {
            var gaveUp = Host.Run(Joined + "server down\ndrop ClientTimeout\nwait 90\npanel\n"
                + "server up 127.0.0.1 5055\nconnect 127.0.0.1 5055\njoin lan\nwait 1\ndrop ClientTimeout\nwait 30\n");
            Assert.Equal(3, Regex.Matches(gaveUp.Output, @"attempt \d failed: no answer from 127\.0\.0\.1:5055").Count);
            Assert.Contains("[GAME] NetworkConnectionHandler.NetworkRestart", gaveUp.After("giving up"));
            Assert.Contains("| state: gave up after 3 attempt(s)", gaveUp.Of("panel")[0]);
            Assert.Contains("-> Rejoin", gaveUp.Of("drop ClientTimeout")[1]);

            // The server comes back at 16 s, during the retry cycle, so only one failed attempt
            // may be logged before the player is back.
            string back = Host.Run(Joined + "server down\ndrop ClientTimeout\nwait 16\nserver up 127.0.0.1 5055\nwait 30\n").After("> drop");
            Assert.Contains("attempt 1 failed", back);
            Assert.DoesNotContain("attempt 2 failed", back);
            Assert.Contains("back in 'lan'", back);
        }

        /// <summary>
        /// Under Joined the room holds alice as master, bob and this client, so bob leaving is kept
        /// from the game and map 3 stays. With only alice and this client, alice leaving reaches
        /// the game, which unloads the map to -1. Turning KeepMatchWhenPlayerLeaves off, or being
        /// the master, also hands bob's leaving to the game.
        /// </summary>
        [Fact]
        public void KeepMatch_OnlyForAPlayerWhoIsNotTheMasterInARoomOfThree()
        {
            const string leave = "map 3\nwait 2\nleave bob\nstate\n";
            var kept = Host.Run(Joined + leave);
            Assert.Contains("keeping the match alive", kept.Output);
            Assert.DoesNotContain("[GAME] NetworkConnectionHandler.OnPlayerLeftRoom", kept.Output);
            Assert.Contains("map: 3", kept.Of("state")[0]);

            var two = Host.Run("server up 127.0.0.1 5055\nroom lan alice\nconnect 127.0.0.1 5055\njoin lan\nwait 1\nmap 3\nwait 2\nleave alice\nstate\n");
            Assert.Contains("[GAME] NetworkConnectionHandler.OnPlayerLeftRoom(alice)", two.Output);
            Assert.Contains("map: -1", two.Of("state")[0]);

            Assert.Contains("OnPlayerLeftRoom(bob)", Host.Run(Joined + leave, Cfg, "[Match]\nKeepMatchWhenPlayerLeaves = false\n").Output);
            Assert.Contains("OnPlayerLeftRoom(bob)", Host.Run("server up 127.0.0.1 5055\nconnect 127.0.0.1 5055\njoin lan\nwait 1\nroom lan alice bob\n" + leave).Output);
        }

        /// <summary>
        /// Each key command holds the key for one frame. The first F9 hides the panel and the
        /// second shows it again. With ToggleKey set to F10, F9 does nothing and F10 hides it. With
        /// Enabled set to false the panel is never drawn.
        /// </summary>
        [Fact]
        public void Panel_ShowsItsLinesAndTheToggleKeyHidesIt()
        {
            var panels = Host.Run("wait 1\npanel\nkey F9\npanel\nkey F9\npanel\n").Of("panel");
            foreach (var line in new[] { "| REJOIN  0.1.0   (F9 hides this)", "| state: idle", "| room: none    server: 127.0.0.1:5055",
                "| [rounds-lan]", "| <Rejoin now>", "| <Join match>", "| <Leave>", "| a dropped connection is retried 3 times by itself" })
                Assert.Contains(line, panels[0]);
            Assert.Contains("not drawn", panels[1]);
            Assert.Contains("| <Leave>", panels[2]);

            var f10 = Host.Run("wait 1\nkey F9\npanel\nkey F10\npanel\n", Cfg, "[Panel]\nToggleKey = F10\n").Of("panel");
            Assert.Contains("| <Leave>", f10[0]);
            Assert.Contains("not drawn", f10[1]);

            Assert.Contains("not drawn", Host.Run("wait 1\npanel\n", Cfg, "[Panel]\nEnabled = false\n").Of("panel")[0]);
        }

        /// <summary>
        /// After the plugin gives up, two clicks on successive frames must start only one rejoin.
        /// With AutoRejoin off, the drop goes to the game's handler and nothing starts until Rejoin
        /// now is clicked, and that click still restores map 7.
        /// </summary>
        [Fact]
        public void RejoinNow_BringsThePlayerBackAfterGivingUpOrWithAutoRejoinOff()
        {
            string afterGivingUp = Host.Run(MasterOfMatch + "server down\ndrop ClientTimeout\nwait 90\nserver up 127.0.0.1 5055\n"
                + "click Rejoin now\nclick Rejoin now\nwait 30\nstate\n").After("> click Rejoin now");
            Assert.Single(Regex.Matches(afterGivingUp, "asked from the panel"));
            Assert.Contains("back in 'lan'", afterGivingUp);
            Assert.Contains("map: 7 | local players: 1", afterGivingUp);

            var manual = Host.Run(MasterOfMatch + "drop ClientTimeout\nwait 5\nclick Rejoin now\nwait 30\nstate\n", Cfg, "[Rejoin]\nAutoRejoin = false\n");
            Assert.Contains("[GAME] NetworkConnectionHandler.OnDisconnected(ClientTimeout)", manual.Output);
            Assert.DoesNotContain("going back", manual.Of("wait 5")[0]);
            Assert.Contains("back in 'lan'", manual.After("> click Rejoin now"));
            Assert.Contains("map: 7 | local players: 1", manual.Of("state")[0]);
        }

        /// <summary>
        /// Leave disconnects for good, so Room.Remove takes this client out and RejoinRoom refuses
        /// it. The plugin must then join lan as a new player, and the room, kept alive by alice and
        /// bob, still holds map 4. An empty type command sets the field to an empty name, JoinRoom
        /// refuses it, and that refusal must not be retried.
        /// </summary>
        [Fact]
        public void JoinMatch_JoinsTheTypedRoomAsANewPlayer()
        {
            const string left = "server up 127.0.0.1 5055\nconnect 127.0.0.1 5055\njoin lan\nwait 1\nroom lan alice bob\nmap 4\nwait 2\nclick Leave\n";
            string joined = Host.Run(left + "type lan\nclick Join match\nwait 30\nstate\n").After("> click Join match");
            Assert.Contains("RejoinRoom refused; joining the room as a new player", joined);
            Assert.Contains("back in 'lan'", joined);
            Assert.Contains("[GAME] MapManager.LoadLevelFromID(4)", joined);
            Assert.Contains("map: 4 | local players: 1", joined);

            string empty = Host.Run(left + "type\nclick Join match\nwait 30\n").After("> click Join match");
            Assert.Contains("attempt 1 failed: the room call was refused", empty);
            Assert.DoesNotContain("retrying after", empty);
        }

        /// <summary>
        /// Leave goes through NetworkRestart and PhotonNetwork.Disconnect, so OnDisconnected gets
        /// DisconnectByClientLogic, yet no rejoin may start. The later drop shows that automatic
        /// rejoining still works after a deliberate leave.
        /// </summary>
        [Fact]
        public void Leave_GoesToTheMenuWithoutStartingARejoin()
        {
            var host = Host.Run(Joined + "click Leave\npanel\nwait 6\nconnect 127.0.0.1 5055\njoin lan\nwait 1\ndrop ClientTimeout\nwait 30\n");
            string left = host.Of("click Leave")[0];
            Assert.Contains("[GAME] NetworkConnectionHandler.NetworkRestart", left);
            Assert.DoesNotContain("disconnect (cause", left);
            Assert.Contains("| state: left the room", host.Of("panel")[0]);
            Assert.Contains("| room: none", host.Of("panel")[0]);
            Assert.Contains("back in 'lan'", host.After("> drop ClientTimeout"));
        }

        /// <summary>
        /// With Enabled set to false the plugin must leave both patched callbacks to the game and
        /// draw no panel.
        /// </summary>
        [Fact]
        public void MasterSwitchOff_LeavesEveryCallbackToTheGame()
        {
            var host = Host.Run(Joined + "map 3\nleave bob\npanel\ndrop ClientTimeout\nwait 20\n", Cfg, "[General]\nEnabled = false\n");
            Assert.Contains("[GAME] NetworkConnectionHandler.OnPlayerLeftRoom(bob)", host.Output);
            Assert.Contains("[GAME] NetworkConnectionHandler.OnDisconnected(ClientTimeout)", host.Output);
            Assert.DoesNotContain("going back", host.Output);
            Assert.Contains("not drawn", host.Of("panel")[0]);
        }
    }
}
