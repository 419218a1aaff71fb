/*
 * With the plug-in loaded, an online room is sized to gMaxPlayers, five here, and the log holds
 * the boot line with the build id.
 */
using FTK_MultiMax_Rework;
using Xunit;

namespace Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void LoadedPluginSizesOnlineRoomsAndWritesItsBootLine()
        {
            GameFlowMC.gMaxPlayers = 5;
            GameLogic.Instance = new GameLogic();
            GameLogic.Instance.m_GameMode = GameLogic.GameMode.ONLINE;

            GameLogic.Instance.CreateRoom("start", true);

            Assert.Equal(GameFlowMC.gMaxPlayers, PhotonNetwork.room.MaxPlayers);
            Assert.Contains(LogLines(), line => line.Contains("[BOOT] BUILD=" + DiagnosticLogger.BuildId));
        }
    }
}
