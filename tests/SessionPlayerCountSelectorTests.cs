/*
 * Drives the screen that asks how many players a new campaign has. A number key or a click chooses
 * 1 to 5 under the configured maximum, and the chosen count hides and respaces the creation slots,
 * camera targets and diorama targets. Online, the host's choice is written to a room property that
 * clients wait for, and loading a save never asks. The screen objects are static and reused by
 * every test; Dispose hides the root again before the base cleanup so that each test reopens it.
 * UpdatesRun adds up the Update calls of the three UI types, which shows they are held while the
 * panel is open and run once a count is chosen.
 */
using FTK_MultiMax_Rework;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Tests
{
    public class SessionPlayerCountSelectorTests : PluginTest
    {
        /// <summary>
        /// Must match exactly the title the panel draws.
        /// </summary>
        private const string Title = "CANTIDAD DE JUGADORES EN LA SESIÓN";

        // The character-creation screen, built once and kept between campaigns, as the game keeps its UI.
        private static readonly Transform[] CreateTargets = new Transform[5];
        /// <summary>
        /// Static fields initialise in text order, so these arrays exist before BuildScreen fills
        /// them through Root's initializer.
        /// </summary>
        private static readonly Transform[] CameraTargets = new Transform[5];
        private static readonly uiQuickPlayerCreate[] Slots = new uiQuickPlayerCreate[5];
        private static readonly uiCharacterCreateRoot Root = BuildScreen();
        private static readonly uiStartGame StartGame = new GameObject("StartGame").AddComponent<uiStartGame>();

        private static uiCharacterCreateRoot BuildScreen()
        {
            GameObject screen = new GameObject("CharacterCreate");
            // The screen starts inactive, so its components wait until a test opens it.
            screen.SetActive(false);
            uiCharacterCreateRoot root = screen.AddComponent<uiCharacterCreateRoot>();
            for (int i = 0; i < 5; i++)
            {
                // A RectTransform, so that anchoredPosition can be checked after respacing.
                CreateTargets[i] = new GameObject("CreateTarget" + i, typeof(RectTransform)).transform;
                CameraTargets[i] = new GameObject("CameraTarget" + i).transform;
                // Camera targets sit at x 0, 2, 4, 6 and 8, and these outer ends bound the
                // respaced layout.
                CameraTargets[i].position = new Vector3(i * 2f, 0f, 0f);
                Slots[i] = new GameObject("QuickCreate" + i).AddComponent<uiQuickPlayerCreate>();
            }
            // The components get copies of the arrays, so the test's own arrays always point at
            // all five objects, whatever happens to the components' arrays.
            root.m_CreateUITargets = (Transform[])CreateTargets.Clone();
            new GameObject("Camera").AddComponent<SelectScreenCamera>().m_PlayerTargets = (Transform[])CameraTargets.Clone();
            return root;
        }

        public override void Dispose()
        {
            Root.gameObject.SetActive(false);
            base.Dispose();
        }

        private MainScreen OpenNewCampaign()
        {
            MainScreen menu = Add<MainScreen>("Menu");
            menu.NewGame();
            // Activating the root and running a frame lets the panel draw its labels.
            Root.gameObject.SetActive(true);
            Frame(0.1f);
            return menu;
        }

        private static void Press(KeyCode key)
        {
            // The key counts as pressed during the next frame only, which is when the selector
            // reads it.
            Input.pressed.Add(key);
            Frame(0.1f);
        }

        private static void Online(bool master)
        {
            GameLogic.Instance = new GameLogic();
            GameLogic.Instance.m_GameMode = GameLogic.GameMode.ONLINE;
            PhotonNetwork.CreateRoom("room", new RoomOptions(), new TypedLobby());
            // false makes this side a client, which waits for the host's count.
            PhotonNetwork.isMasterClient = master;
        }

        private static void SetRoomCount(int count)
        {
            Hashtable properties = new Hashtable();
            // Written through SetCustomProperties so the change reaches the plug-in as a room
            // update.
            properties[SessionPlayerCountSelector.RoomPropertyKey] = count;
            PhotonNetwork.room.SetCustomProperties(properties);
        }

        private static int ActiveCount(Component[] components)
        {
            int active = 0;
            foreach (Component component in components)
            {
                // activeSelf reads the object's own flag and ignores its parents.
                if (component.gameObject.activeSelf)
                    active++;
            }
            return active;
        }

        private static int UpdatesRun()
        {
            return Root.m_UpdateCount + Slots[0].m_UpdateCount + StartGame.m_UpdateCount;
        }

        [Fact]
        public void NewCampaignAsksForTheCountAndANumberKeySetsTheRoster()
        {
            SceneDiorama diorama = Add<SceneDiorama>("Diorama");
            diorama.m_PlayerTargets = Targets(0f, 2f, 4f, 6f, 8f);
            OpenNewCampaign();
            Assert.Contains(Title, GUI.labels);
            Assert.Contains("Haz clic o usa una tecla del 1 al 5.", GUI.labels);
            for (int count = 1; count <= 5; count++)
                Assert.Contains(count.ToString(), GUI.labels);
            // One "PLAYERS" label per button, five in all at the default maximum.
            Assert.Equal(5, GUI.labels.FindAll(label => label == "PLAYERS").Count);
            // While the panel is open, a frame runs none of the three Updates, so the count stays
            // the same.
            int updates = UpdatesRun();
            Frame(0.1f);
            Assert.Equal(updates, UpdatesRun());

            Press(KeyCode.Keypad3);

            // The frame that takes the choice also runs each of the three Updates once.
            Assert.Equal(updates + 3, UpdatesRun());
            Assert.Equal(3, GameFlowMC.gMaxPlayers);
            Assert.Equal(3, GameFlowMC.gMaxEnemies);
            // Three slots are centred 550 apart: -550, 0 and 550.
            float[] createX = { -550f, 0f, 550f };
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(i < 3, CreateTargets[i].gameObject.activeSelf);
                Assert.Equal(i < 3, Slots[i].gameObject.activeSelf);
                Assert.Equal(i < 3, diorama.m_PlayerTargets[i].gameObject.activeSelf);
                // Visible camera targets spread between the ends 0 and 8 at 0, 4 and 8, and hidden
                // ones are parked at 8.
                Assert.Equal(i < 3 ? i * 4f : 8f, CameraTargets[i].position.x);
                if (i < 3)
                {
                    Assert.Equal(new Vector2(createX[i], 129f), ((RectTransform)CreateTargets[i]).anchoredPosition);
                    Assert.Equal(i * 4f, diorama.m_PlayerTargets[i].position.x);
                }
            }
            // The list of default classes keeps all five entries whatever the count.
            Assert.Equal(5, uiQuickPlayerCreate.Default_Classes.Length);
            Assert.DoesNotContain(Title, GUI.labels);
        }

        [Fact]
        public void DioramaLoadedLaterIsLaidOutFromItsOriginalEnds()
        {
            GameFlowMC.gMaxPlayers = 1;
            // Inactive at first, so the diorama's patch runs only when the object is activated,
            // after its targets are set.
            SceneDiorama diorama = Add<SceneDiorama>("Diorama", false);
            diorama.m_PlayerTargets = Targets(0f, 2f, 4f, 6f, 8f);

            diorama.gameObject.SetActive(true);
            Assert.Equal(1, ActiveCount(diorama.m_PlayerTargets));
            // A single target is placed midway between the ends 0 and 8, at x 4.
            Assert.Equal(4f, diorama.m_PlayerTargets[0].position.x);

            GameFlowMC.gMaxPlayers = 3;
            // Reapplying with three spreads from the original ends, not from the one target left
            // at 4, which gives 0, 4 and 8.
            SceneDioramaPatches.ApplyCurrentPlayerCount();
            Assert.Equal(3, ActiveCount(diorama.m_PlayerTargets));
            Assert.Equal(0f, diorama.m_PlayerTargets[0].position.x);
            Assert.Equal(8f, diorama.m_PlayerTargets[2].position.x);
        }

        [Fact]
        public void ClickingAButtonSetsTheRoster()
        {
            OpenNewCampaign();
            // Inside the second button, which spans x 806.8 to 903.6 and y 102.8 to 165.8 from the top.
            Input.mousePosition = new Vector3(850f, Screen.height - 130f, 0f);

            Press(KeyCode.Mouse0);

            Assert.Equal(2, GameFlowMC.gMaxPlayers);
            Assert.Equal(2, ActiveCount(CreateTargets));
        }

        [Fact]
        public void AnotherNewGameStartsAgainFromTheFullSlotSet()
        {
            MainScreen menu = OpenNewCampaign();
            // The slot's position under the full five-slot layout, before any choice moves it.
            Vector2 firstPosition = ((RectTransform)CreateTargets[0]).anchoredPosition;
            Press(KeyCode.Alpha2);

            // A second new game must undo the earlier choice of two and ask again.
            menu.NewGame();
            Frame(0.1f);

            Assert.Contains(Title, GUI.labels);
            Assert.False(SessionPlayerCountSelector.IsSelectionConfirmed);
            Assert.Equal(5, ActiveCount(CreateTargets));
            Assert.Equal(5, ActiveCount(Slots));
            Assert.Equal(firstPosition, ((RectTransform)CreateTargets[0]).anchoredPosition);
            Assert.Equal(8f, CameraTargets[4].position.x);
        }

        [Fact]
        public void ConfiguredMaximumLimitsTheButtonsAndKeysAndIsClamped()
        {
            UseConfig("[General]\nMaxPlayers = 3\n");
            OpenNewCampaign();
            Assert.Contains("3", GUI.labels);
            // With a maximum of 3 there are buttons only for 1 to 3, and the keys 4 and 5 change
            // nothing.
            Assert.DoesNotContain("4", GUI.labels);
            Press(KeyCode.Alpha4);
            Press(KeyCode.Alpha5);
            Assert.False(SessionPlayerCountSelector.IsSelectionConfirmed);

            // The panel rereads the setting each frame: 9 is clamped to 5, and 0 to 1.
            UseConfig("[General]\nMaxPlayers = 9\n");
            Frame(0.1f);
            Assert.Contains("5", GUI.labels);

            UseConfig("[General]\nMaxPlayers = 0\n");
            Frame(0.1f);
            Assert.Contains("1", GUI.labels);
            Assert.DoesNotContain("2", GUI.labels);
        }

        [Fact]
        public void OnlineClientWaitsForTheHostsChoiceFromTheRoom()
        {
            Online(false);
            OpenNewCampaign();
            Assert.Contains("Esperando a que el anfitrión elija la cantidad…", GUI.labels);
            // A client gets no buttons, and its keys don't choose.
            Assert.DoesNotContain("PLAYERS", GUI.labels);
            Press(KeyCode.Alpha2);
            Assert.False(SessionPlayerCountSelector.IsSelectionConfirmed);

            // No frame runs before the asserts, so the count takes effect as the property is set.
            SetRoomCount(4);

            Assert.Equal(4, GameFlowMC.gMaxPlayers);
            Assert.Equal(4, ActiveCount(CreateTargets));
        }

        [Fact]
        public void OnlineHostsChoiceBecomesTheRoomProperty()
        {
            Online(true);
            OpenNewCampaign();

            Press(KeyCode.Alpha4);

            Assert.Equal(4, PhotonNetwork.room.CustomProperties[SessionPlayerCountSelector.RoomPropertyKey]);
            Assert.Equal(4, GameFlowMC.gMaxPlayers);
        }

        [Fact]
        public void ClientJoiningAfterTheChoiceTakesItFromTheRoom()
        {
            Online(false);
            // Put straight into the table without SetCustomProperties, so only the join callback's
            // read of the room can apply it.
            PhotonNetwork.room.CustomProperties[SessionPlayerCountSelector.RoomPropertyKey] = 2;
            OpenNewCampaign();

            Plugin.OnJoinedRoom();

            Assert.Equal(2, GameFlowMC.gMaxPlayers);
            Assert.Equal(2, ActiveCount(Slots));
        }

        [Fact]
        public void CountArrivingBeforeTheScreenIsAppliedWhenItOpensWithoutThePanel()
        {
            Online(false);
            // The new game starts while the screen is still closed, and the count arrives before
            // it opens.
            Add<MainScreen>("Menu").NewGame();
            SetRoomCount(3);
            int updates = UpdatesRun();

            Root.gameObject.SetActive(true);
            Frame(0.1f);

            Assert.DoesNotContain(Title, GUI.labels);
            Assert.Equal(3, GameFlowMC.gMaxPlayers);
            Assert.Equal(3, ActiveCount(CreateTargets));
            // The panel never shows, so the first frame already runs each of the three Updates.
            Assert.Equal(updates + 3, UpdatesRun());

            Root.gameObject.SetActive(false);
            // A change made while the screen is closed is applied when it next opens.
            SetRoomCount(2);
            Root.gameObject.SetActive(true);
            Frame(0.1f);
            Assert.Equal(2, GameFlowMC.gMaxPlayers);
            Assert.Equal(2, ActiveCount(CreateTargets));
        }

        [Fact]
        public void LoadingASaveNeverAsksAndKeepsTheSavesRoster()
        {
            OpenNewCampaign();
            Press(KeyCode.Alpha2);
            Root.gameObject.SetActive(false);
            // Continuing a saved game after choosing two players.
            Add<MainScreen>("Menu").ContinueGame();
            int updates = UpdatesRun();

            Root.gameObject.SetActive(true);
            Frame(0.1f);
            // A direct choice after loading is ignored, and the roster stays at two.
            Plugin.ChooseSessionPlayerCount(4);
            Frame(0.1f);

            Assert.DoesNotContain(Title, GUI.labels);
            // Two frames of three Updates each make six, so nothing was held back.
            Assert.Equal(updates + 6, UpdatesRun());
            Assert.Equal(2, GameFlowMC.gMaxPlayers);
            Assert.Equal(2, ActiveCount(CreateTargets));
        }

        [Fact]
        public void ClaimsOutsideTheChosenRosterAreDroppedWhileTheScreenIsActive()
        {
            MainScreen menu = OpenNewCampaign();
            StartGame.m_ClaimedSlots.Clear();
            // Taken before any count is chosen, so it is kept.
            StartGame.ClaimSlotRPC(4);
            Press(KeyCode.Alpha2);

            // With two players only slots 0 and 1 exist, so -1 and 2 are dropped and 1 is kept.
            // Slot 3 is kept because it is claimed after the screen closes.
            StartGame.ClaimSlotRPC(-1);
            StartGame.ClaimSlotRPC(1);
            StartGame.ClaimSlotRPC(2);
            Root.gameObject.SetActive(false);
            StartGame.ClaimSlotRPC(3);

            Assert.Equal(new[] { 4, 1, 3 }, StartGame.m_ClaimedSlots);
        }
    }
}
