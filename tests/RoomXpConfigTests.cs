/*
 * Checks three patched behaviours. CreateRoom sizes and opens rooms by game mode and gMaxPlayers,
 * loot pays half again the XP and gold when more than three players are set, and the .cfg file
 * holds the defaults while values written by the user take effect.
 */
using System.IO;
using BepInEx;
using FTK_MultiMax_Rework;
using Xunit;

namespace Tests
{
    public class RoomXpConfigTests : PluginTest
    {
        [Fact]
        public void CreateRoomSizesTheRoomToTheModeAndRoster()
        {
            GameLogic game = new GameLogic();
            // Offline mode is switched on first to show that CreateRoom turns it off, even in the
            // default non-online mode, which gets a one-player room.
            PhotonNetwork.offlineMode = true;

            game.CreateRoom("solo", true);
            Assert.False(PhotonNetwork.offlineMode);
            Assert.Equal(1, PhotonNetwork.room.MaxPlayers);

            game.m_GameMode = GameLogic.GameMode.ONLINE;
            GameFlowMC.gMaxPlayers = 4;
            // In online mode the room's size comes from GameFlowMC.gMaxPlayers.
            game.CreateRoom("open", true);
            Room room = PhotonNetwork.room;
            Assert.Equal("open", room.Name);
            Assert.Equal(4, room.MaxPlayers);
            Assert.True(room.IsOpen && room.IsVisible);
            Assert.Equal(LobbyType.Default, room.Lobby.Type);

            // Passing false makes the room both closed and hidden.
            game.CreateRoom("closed", false);
            Assert.False(PhotonNetwork.room.IsOpen || PhotonNetwork.room.IsVisible);
        }

        [Fact]
        public void PartiesAboveThreeGetHalfAgainTheXpAndGold()
        {
            CharacterOverworld hero = Add<CharacterOverworld>("Hero");
            hero.m_CharacterStats.XpModifier = 2f;
            FTKHub.Instance = new FTKHub();
            // The hero is registered under player 1 so that GiveOutLootXPGold can find it by that
            // id.
            FTKHub.Instance.m_Characters[new FTKPlayerID(1)] = hero;
            EncounterSession session = new EncounterSession();

            GameFlowMC.gMaxPlayers = 4;
            // With four players: 10 XP times the modifier 2 is 20, and half again makes 30; 6 gold
            // plus half is 9.
            session.GiveOutLootXPGold(new FTKPlayerID(1), 10, 6);
            Assert.Equal(30, hero.m_CharacterStats.m_XP);
            Assert.Equal(9, hero.m_CharacterStats.m_Gold);

            GameFlowMC.gMaxPlayers = 3;
            // With three players there is no bonus: 20 more XP brings the total to 40, and 6 more
            // gold to 15, since the stats add up across calls.
            session.GiveOutLootXPGold(new FTKPlayerID(1), 10, 6);
            Assert.Equal(40, hero.m_CharacterStats.m_XP);
            Assert.Equal(15, hero.m_CharacterStats.m_Gold);
        }

        [Fact]
        public void NewConfigFileHoldsTheDefaultsAndUserValuesAreUsed()
        {
            // The file was written with its defaults when PluginTest loaded the plug-in.
            string[] lines = File.ReadAllLines(Path.Combine(Paths.ConfigPath, Main.GUID + ".cfg"));
            Assert.Contains("MaxPlayers = 5", lines);
            Assert.Contains("Enabled = True", lines);
            Assert.Contains("IdleSeconds = 30", lines);

            // The lowercase "false" still binds as a bool.
            UseConfig("[General]\nMaxPlayers = 4\n[TurnReminder]\nEnabled = false\nIdleSeconds = 45\n");

            Assert.Equal(4, ConfigHandler.MaxPlayersConfig.Value);
            Assert.False(ConfigHandler.TurnReminderEnabledConfig.Value);
            Assert.Equal(45, ConfigHandler.TurnReminderIdleSecondsConfig.Value);
        }
    }
}
