// Stand-in for the game's own assembly (Assembly-CSharp): its main menu, character-creation
// screen, overworld HUD, dioramas and room creation. Each method does the plain thing its name
// says on its own fields; the host builds the screens as the game's scenes would.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameFlowMC
{
    public static int gMaxPlayers = 3;
    public static int gMaxEnemies = 3;
}

public class GameLogic
{
    public enum GameMode
    {
        SOLO,
        ONLINE
    }

    public static GameLogic Instance;

    public GameMode m_GameMode;

    public bool IsSinglePlayer()
    {
        return m_GameMode == GameMode.SOLO;
    }

    // The game's own room, sized for its three players.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateRoom(string _roomName, bool _isOpen)
    {
        RoomOptions options = new RoomOptions();
        options.MaxPlayers = 3;
        options.IsOpen = _isOpen;
        options.IsVisible = true;
        PhotonNetwork.CreateRoom(_roomName, options, new TypedLobby());
    }
}

public struct FTKPlayerID
{
    public int m_ID;

    public FTKPlayerID(int id)
    {
        m_ID = id;
    }
}

public class FTKHub
{
    public static FTKHub Instance;

    // Stand-in only: the characters in play, by player id.
    public readonly Dictionary<FTKPlayerID, CharacterOverworld> m_Characters = new Dictionary<FTKPlayerID, CharacterOverworld>();

    public CharacterOverworld GetCharacterOverworldByFID(FTKPlayerID _fid)
    {
        CharacterOverworld character;
        m_Characters.TryGetValue(_fid, out character);
        return character;
    }

    // No string tables are loaded here, so a text's key stands for the text.
    public static string Localized<T>(string _id)
    {
        return _id;
    }
}

public class CharacterStats
{
    public float XpModifier = 1f;
    public float GoldModifier = 1f;
    public bool m_IsInCombat;
    public int m_HealthCurrent;
    public int m_XP;
    public int m_Gold;
}

public class CharacterOverworld : MonoBehaviour
{
    public CharacterStats m_CharacterStats = new CharacterStats();
    public CharacterDummy m_CurrentDummy;
    public string m_WeaponID;
}

public class uiCharacterCreateRoot : MonoBehaviour
{
    public Transform[] m_CreateUITargets;
    public int m_UpdateCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_UpdateCount++;
    }
}

public class uiQuickPlayerCreate : MonoBehaviour
{
    private static uiQuickPlayerCreate[] guiQuickPlayerCreates;
    public static int[] Default_Classes = new int[3];
    public int m_UpdateCount;

    // Each quick-create panel takes the next slot of the screen's array.
    private void Awake()
    {
        uiQuickPlayerCreate[] slots = guiQuickPlayerCreates ?? new uiQuickPlayerCreate[0];
        Array.Resize(ref slots, slots.Length + 1);
        slots[slots.Length - 1] = this;
        guiQuickPlayerCreates = slots;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_UpdateCount++;
    }
}

public class uiStartGame : MonoBehaviour
{
    public int m_UpdateCount;
    public readonly List<int> m_ClaimedSlots = new List<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_UpdateCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClaimSlotRPC(int _slot)
    {
        m_ClaimedSlots.Add(_slot);
    }
}

public class SelectScreenCamera : MonoBehaviour
{
    public static SelectScreenCamera Instance;
    public Transform[] m_PlayerTargets;

    private void Awake()
    {
        Instance = this;
    }
}

public class uiPlayerMainHud : MonoBehaviour
{
    public CharacterOverworld m_Cow;
}

// The main menu. Loading the scenes behind its entries is the host's part here.
public class MainScreen : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NewGame()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueGame()
    {
    }
}

public class SceneDiorama : MonoBehaviour
{
    public Transform[] m_PlayerTargets;

    // The diorama's scene setup is the host's part here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}
