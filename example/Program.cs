// The host example: does the loader's and the game's part with the stand-ins, loads the plug-in,
// picks a roster on the character-creation screen and prints what the plug-in did.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        // The number key to press on the roster picker.
        int count = args.Length > 0 ? int.Parse(args[0]) : 3;

        string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        if (Directory.Exists(root))
            Directory.Delete(root, true);
        Paths.PluginPath = Path.Combine(root, "plugins");
        Paths.ConfigPath = Path.Combine(root, "config");
        new GameObject("MultiMax").AddComponent<FTK_MultiMax_Rework.Main>();

        // The character-creation screen: five create targets, five camera targets, five quick-create slots.
        Transform[] createTargets = new Transform[5];
        Transform[] cameraTargets = new Transform[5];
        for (int i = 0; i < 5; i++)
        {
            createTargets[i] = new GameObject("CreateTarget" + i, typeof(RectTransform)).transform;
            cameraTargets[i] = new GameObject("CameraTarget" + i).transform;
            cameraTargets[i].position = new Vector3(i * 2f, 0f, 0f);
            new GameObject("QuickCreate" + i).AddComponent<uiQuickPlayerCreate>();
        }
        new GameObject("SelectScreenCamera").AddComponent<SelectScreenCamera>().m_PlayerTargets = cameraTargets;
        new GameObject("CharacterCreate").AddComponent<uiCharacterCreateRoot>().m_CreateUITargets = createTargets;

        PlayerLoop.RunFrame(0.1f);
        List<string> drawn = new List<string>(GUI.labels);
        Input.pressed.Add(KeyCode.Alpha1 + (count - 1));
        PlayerLoop.RunFrame(0.1f);
        PlayerLoop.RunFrame(0.1f);

        GameLogic.Instance = new GameLogic();
        GameLogic.Instance.m_GameMode = GameLogic.GameMode.ONLINE;
        GameLogic.Instance.CreateRoom("example", true);

        Console.WriteLine("Selector drew: " + string.Join(" | ", drawn.ToArray()));
        Console.WriteLine("Roster count: " + GameFlowMC.gMaxPlayers);
        int active = 0;
        foreach (Transform target in createTargets)
        {
            if (target.gameObject.activeSelf)
                active++;
        }
        Console.WriteLine("Active create slots: " + active);
        Console.WriteLine("Room MaxPlayers: " + PhotonNetwork.room.MaxPlayers);
        Console.WriteLine("Diagnostic log: " + FTK_MultiMax_Rework.DiagnosticLogger.LogPath);
        foreach (string line in File.ReadAllLines(FTK_MultiMax_Rework.DiagnosticLogger.LogPath))
            Console.WriteLine("  " + line);
    }
}
