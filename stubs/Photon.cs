// Stand-in for Photon networking (PUN) as a plain in-process server: rooms are made here, room
// properties are echoed back to every live MonoBehaviour, an RPC to All runs on this machine, and
// an RPC to Others is kept in PhotonNetwork.sentRpcs, since no other player runs here.
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Hashtable
    {
    }
}

public static class PhotonNetwork
{
    public static bool offlineMode;
    public static bool isMasterClient = true;
    public static Room room;

    // Stand-in only: the RPCs sent to the other players, by name with their arguments.
    public static readonly List<KeyValuePair<string, object[]>> sentRpcs = new List<KeyValuePair<string, object[]>>();

    public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        room = new Room(roomName, roomOptions, typedLobby);
        return true;
    }
}

public class RoomOptions
{
    public byte MaxPlayers;
    public bool IsOpen;
    public bool IsVisible;
}

public class TypedLobby
{
    public LobbyType Type;
}

public enum LobbyType
{
    Default
}

public class Room
{
    public Room(string name, RoomOptions options, TypedLobby lobby)
    {
        Name = name;
        MaxPlayers = options.MaxPlayers;
        IsOpen = options.IsOpen;
        IsVisible = options.IsVisible;
        Lobby = lobby;
        CustomProperties = new Hashtable();
    }

    public string Name { get; private set; }

    public int MaxPlayers { get; private set; }

    public bool IsOpen { get; private set; }

    public bool IsVisible { get; private set; }

    // Stand-in only: the lobby the room was made in.
    public TypedLobby Lobby { get; private set; }

    public Hashtable CustomProperties { get; private set; }

    public void SetCustomProperties(Hashtable propertiesToSet)
    {
        foreach (System.Collections.DictionaryEntry property in propertiesToSet)
            CustomProperties[property.Key] = property.Value;
        foreach (Object found in Object.FindObjectsOfType(typeof(MonoBehaviour)))
            ((MonoBehaviour)found).SendMessage("OnPhotonCustomRoomPropertiesChanged", propertiesToSet);
    }
}

public enum PhotonTargets
{
    All,
    Others
}

[System.AttributeUsage(System.AttributeTargets.Method)]
public class PunRPC : System.Attribute
{
}

public class PhotonView : MonoBehaviour
{
    public int viewID;

    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        if (target == PhotonTargets.Others)
        {
            PhotonNetwork.sentRpcs.Add(new KeyValuePair<string, object[]>(methodName, parameters));
            return;
        }
        foreach (Component component in gameObject.components)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null && method.IsDefined(typeof(PunRPC), true))
                method.Invoke(component, parameters);
        }
    }
}
