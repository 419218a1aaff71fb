/*
 * Builds Photon room options and opens an online room from the given name and open flag, capping
 * players at one in solo mode and at the configured maximum otherwise, then always returns false.
 */
namespace FTK_MultiMax_Rework
{
    public static class RoomHandler
    {

        public static bool CreateRoom(ref GameLogic __instance, string _roomName, bool _isOpen)
        {


            PhotonNetwork.offlineMode = false;
            RoomOptions roomOptions = new RoomOptions();
            TypedLobby typedLobby = new TypedLobby();


            roomOptions.IsOpen = _isOpen;
            // Visibility follows openness, so a closed room is also left out of lobby listings.
            roomOptions.IsVisible = _isOpen;


            if (__instance.m_GameMode == GameLogic.GameMode.SOLO)
            {
                roomOptions.MaxPlayers = 1;
            }
            else
            {
                // The unchecked byte cast keeps only the low eight bits, so a cap of 256 would
                // become 0.
                roomOptions.MaxPlayers = (byte)GameFlowMC.gMaxPlayers;

            }

            typedLobby.Type = LobbyType.Default;

            PhotonNetwork.CreateRoom(_roomName, roomOptions, typedLobby);
            return false;
        }

    }
}
