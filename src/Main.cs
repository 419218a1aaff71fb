/*
 * Registers a BepInEx plugin whose Awake binds the settings, starts the diagnostic logger, applies
 * the Harmony patches and adds the PhotonView used for its RPC. Each frame, Update and OnGUI pass
 * input and drawing to the player-count selector and then to the turn reminder. A chosen player
 * count takes effect on this machine at once. When this machine is the master client of an online
 * room, the count is also stored as a room property, which players already in the room and players
 * who join later apply.
 */
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;

namespace FTK_MultiMax_Rework
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Main : BaseUnityPlugin
    {
        public const string GUID = "FTK_MultiMax_Rework";
        public const string NAME = "FTK MultiMax Rework";
        public const string VERSION = "1.0.0";

        // The view that carries the AoE sync RPC between the players.
        private const int RpcViewID = 999;

        public static Main Instance;

        // Extra AoE results of the current attack, and those received from another player.
        public static List<DummyDamageInfo> combatAoeReworksDDI_list = new List<DummyDamageInfo>();
        /// <summary>
        /// Each received RPC replaces the whole list, so it holds only the latest batch.
        /// </summary>
        public static List<DummyDamageInfo> combatAoeReworksDDI_list_receive = new List<DummyDamageInfo>();

        private PhotonView _photonView;

        public static void Log(string message)
        {
            Debug.Log("[" + NAME + "] " + message);
        }

        private void Awake()
        {
            Instance = this;
            // Config is the ConfigFile that BaseUnityPlugin creates under this plugin's GUID.
            ConfigHandler.BindConfig(Config);
            // The logger starts before any patching, so it records every patch that follows.
            DiagnosticLogger.Initialize();

            Harmony harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(Main).Assembly);
            // Harmony.Patch takes the prefix as its second argument, so RoomHandler.CreateRoom and
            // XPModifierPatch run before the game's CreateRoom and GiveOutLootXPGold.
            harmony.Patch(AccessTools.Method(typeof(GameLogic), "CreateRoom"), new HarmonyMethod(typeof(RoomHandler), "CreateRoom"));
            harmony.Patch(AccessTools.Method(typeof(EncounterSession), "GiveOutLootXPGold"), new HarmonyMethod(typeof(EncounterSessionPatches), "XPModifierPatch"));
            SessionPlayerCountSelector.RegisterGuards(harmony);

            // The game methods whose originals the combat patches replace, and the Updates that the
            // selector guards.
            DiagnosticLogger.Register(harmony, typeof(CharacterDummy), "GetLeftDummy");
            DiagnosticLogger.Register(harmony, typeof(CharacterDummy), "GetRightDummy");
            DiagnosticLogger.Register(harmony, typeof(CharacterDummy), "PlayAttackSequence");
            DiagnosticLogger.Register(harmony, typeof(DamageCalculator), "_finishEngageAttack");
            DiagnosticLogger.Register(harmony, typeof(EncounterSession), "GetAoeTargets");
            DiagnosticLogger.RegisterExceptionMonitor(harmony, typeof(uiCharacterCreateRoot), "Update");
            DiagnosticLogger.RegisterExceptionMonitor(harmony, typeof(uiQuickPlayerCreate), "Update");
            DiagnosticLogger.RegisterExceptionMonitor(harmony, typeof(uiStartGame), "Update");

            _photonView = gameObject.AddComponent<PhotonView>();
            // Photon routes RPCs by view id, so every player's copy of the plugin must use this
            // same number for the AoE RPC to arrive.
            _photonView.viewID = RpcViewID;
            DiagnosticLogger.Mark(NAME + " " + VERSION + " loaded; all patches applied.");
        }

        private void Update()
        {
            SessionPlayerCountSelector.HandleInput();
            TurnReminder.Update();
        }

        private void OnGUI()
        {
            SessionPlayerCountSelector.Draw();
            TurnReminder.Draw();
        }

        /// <summary>
        /// For example, an online host who picks 4 writes 4 under the selector's key and applies 4
        /// here. A solo game or a client that is not the host applies the count only on its own
        /// machine.
        /// </summary>
        public void ChooseSessionPlayerCount(int count)
        {
            // Online, the host's choice goes to every player through the room's properties.
            if (GameLogic.Instance != null && !GameLogic.Instance.IsSinglePlayer() && PhotonNetwork.isMasterClient && PhotonNetwork.room != null)
            {
                Hashtable properties = new Hashtable();
                properties[SessionPlayerCountSelector.RoomPropertyKey] = count;
                PhotonNetwork.room.SetCustomProperties(properties);
            }
            SessionPlayerCountSelector.ApplyLocal(count);
        }

        public void OnPhotonCustomRoomPropertiesChanged(Hashtable propertiesThatChanged)
        {
            // A missing key reads as null and fails the int test, so property changes that do not
            // carry the count are ignored.
            object count = propertiesThatChanged[SessionPlayerCountSelector.RoomPropertyKey];
            if (count is int)
                SessionPlayerCountSelector.ApplyLocal((int)count);
        }

        // A player who joins after the host chose takes the count from the room.
        public void OnJoinedRoom()
        {
            // If the host has not chosen a count yet, the room has no such key and nothing
            // changes.
            OnPhotonCustomRoomPropertiesChanged(PhotonNetwork.room.CustomProperties);
        }

        /// <summary>
        /// Sends a copy of the outgoing list to the other players only; this machine's incoming
        /// list is left untouched.
        /// </summary>
        public void _SyncAttactAoeRPC()
        {
            _photonView.RPC("ReceiveAttactAoeRPC", PhotonTargets.Others, new object[] { combatAoeReworksDDI_list.ToArray() });
        }

        [PunRPC]
        public void ReceiveAttactAoeRPC(DummyDamageInfo[] ddis)
        {
            // Clearing first keeps entries from an earlier attack out of this batch.
            combatAoeReworksDDI_list_receive.Clear();
            combatAoeReworksDDI_list_receive.AddRange(ddis);
        }
    }
}
