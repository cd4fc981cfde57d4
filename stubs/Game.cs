// Stand-in for the game's own types (global namespace), written from what the plug-in and the
// example call: a character's look, the player, its shared network object, the console, and the
// character screen of the start screen. The methods the plug-in patches are kept from being inlined,
// so that the patches always run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>A hash of a string that is the same in every run and on every machine (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        var hash = 2166136261u;
        foreach (var character in text) hash = (hash ^ character) * 16777619u;
        return (int)hash;
    }
}

/// <summary>How a character looks: the body models to choose from and the renderer that draws the body.</summary>
public class VisEquipment : MonoBehaviour
{
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public PlayerModel[] m_models;
    public SkinnedMeshRenderer m_bodyModel;
    public Player m_playerComponent;
    public int m_modelIndex;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_playerComponent = GetComponent<Player>();
    }

    /// <summary>Draws the body with the current model's mesh, and with that model's paint when the mesh changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBaseModel()
    {
        var model = m_models[m_modelIndex];
        if (m_bodyModel.sharedMesh == model.m_mesh) return;
        m_bodyModel.sharedMesh = model.m_mesh;
        m_bodyModel.sharedMaterial = model.m_baseMaterial;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    /// <summary>Saved with the character.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public string m_playerName = "";

    public string GetPlayerName() => m_playerName;
    public int GetPlayerModel() => GetComponent<VisEquipment>().m_modelIndex;
}

/// <summary>A character's object as every peer shares it: its owner and its named values.</summary>
public class ZDO
{
    public long m_owner;
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public bool GetString(int hash, out string value) => m_strings.TryGetValue(hash, out value);
    public void Set(int hash, string value) => m_strings[hash] = value;
}

/// <summary>A character's view of its shared object, on the peer it is drawn on.</summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public long m_peer;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == m_peer;
}

/// <summary>The game console: commands register themselves, and a typed line runs the command it names.</summary>
public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        private readonly Action<ConsoleEventArgs> m_action;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action, Func<List<string>> optionsFetcher = null)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void Run(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_lines = new List<string>();

    private void Awake() => InitTerminal();

    /// <summary>Sets up the game's own commands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (commands.ContainsKey("help")) return;
        new ConsoleCommand("help", "lists the commands",
            args => args.Context?.AddString(string.Join("\n", commands.Values.Select(command => command.Command + " - " + command.Description))));
    }

    public void AddString(string text)
    {
        m_lines.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>Runs a line as typed into the console.</summary>
    public void RunLine(string line)
    {
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) command.Run(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command: " + args[0]);
    }
}

/// <summary>The start screen, with the character being made shown as its preview player.</summary>
public class FejdStartup : MonoBehaviour
{
    public Player m_previewPlayer;

    public Player GetPreviewPlayer() => m_previewPlayer;
}

/// <summary>The character screen: rows with arrows that step through the hair and beard styles.</summary>
public class PlayerCustomizaton : MonoBehaviour
{
    public Toggle m_femaleToggle;
    public RectTransform m_beardPanel;
    public TMP_Text m_selectedBeard;
    public TMP_Text m_selectedHair;
    public string[] m_beards = { "No beard", "Short", "Long", "Braided" };
    private int m_beard;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() => m_beard = 0;

    /// <summary>Shows the chosen beard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => m_selectedBeard.text = m_beards[m_beard];

    public void OnBeardLeft() => m_beard = (m_beard + m_beards.Length - 1) % m_beards.Length;
    public void OnBeardRight() => m_beard = (m_beard + 1) % m_beards.Length;
}
