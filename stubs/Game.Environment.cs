// Stand-in for the game's world and interface (global namespace): an ocean world with its weather, night
// and global keys, the console, the music manager, the enemy HUD and the event system, and small utilities.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; internal set; }

    /// <summary>The one biome of this world, and how deep its floor lies below the water (negative: land above it).</summary>
    internal Heightmap.Biome m_biome = Heightmap.Biome.Ocean;
    internal float m_seaDepth = 200f;

    /// <summary>
    /// In this stub, every point gets the one stored biome. Valheim's world generator works out the
    /// biome from the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;

    public Heightmap.Biome GetBiomeSector(Vector3 point) => m_biome;

    /// <summary>
    /// In this stub the sea floor lies at one depth everywhere, set by m_seaDepth below the water
    /// level. In Valheim the height varies with the coordinates.
    /// </summary>
    public float GetHeight(float wx, float wy) => ZoneSystem.m_waterLevel - m_seaDepth;

    public static bool IsAshlands(float x, float y) => false;

    public static bool IsDeepnorth(float x, float y) => false;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    public static float m_waterLevel = 30f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    public Heightmap.Biome GetBiome(Vector3 point) => WorldGenerator.instance.GetBiome(point);

    /// <summary>No terrain is loaded at sea, so the ground height comes from the world generator.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class EnvSetup
{
    public string m_name = "";
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

/// <summary>The weather: each period of m_environmentDuration game seconds draws one weighted ocean environment; nights come with the day cycle.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public long m_environmentDuration = 666L;
    public float m_dayLengthSec = 1200f;
    public List<EnvEntry> m_oceanEnvironments = new List<EnvEntry>();

    private void Awake()
    {
        instance = this;
        foreach ((string name, float weight) in new[] { ("Clear", 4f), ("Misty", 1f), ("Rain", 1f), ("ThunderStorm", 0.5f) })
        {
            m_oceanEnvironments.Add(new EnvEntry { m_environment = name, m_env = new EnvSetup { m_name = name }, m_weight = weight });
        }
    }

    public List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome) => biome == Heightmap.Biome.Ocean ? m_oceanEnvironments : new List<EnvEntry>();

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = environments.Sum(e => e.m_weight);
        float pick = Random.Range(0f, total);
        foreach (EnvEntry entry in environments)
        {
            pick -= entry.m_weight;
            if (pick <= 0f)
            {
                return entry.m_env;
            }
        }
        return environments.LastOrDefault()?.m_env;
    }

    /// <summary>The environment of the current period: the weighted pick seeded by the period number.</summary>
    public EnvSetup GetCurrentEnvironment()
    {
        int period = (int)(ZNet.instance.GetTimeSeconds() / Math.Max(1L, m_environmentDuration));
        Random.State state = Random.state;
        Random.InitState(period);
        EnvSetup env = SelectWeightedEnvironment(m_oceanEnvironments);
        Random.state = state;
        return env;
    }

    /// <summary>The fraction of the day: night is from 0.75 to 0.25 of each day.</summary>
    public float GetDayFraction() => (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);

    public bool IsNight()
    {
        float day = GetDayFraction();
        return day < 0.25f || day > 0.75f;
    }

    /// <summary>
    /// In this stub the wind always blows from the same direction. In Valheim the wind direction
    /// changes over time.
    /// </summary>
    public Vector3 GetWindDir() => new Vector3(0.6f, 0f, 0.8f);
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where the console prints: the host writes it to standard output, tests read it.</summary>
    public static event Action<string> Printed;

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    /// <summary>Registers the game's console commands; the plug-in's postfix adds its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Lists the commands.", args =>
        {
            foreach (ConsoleCommand command in commands.Values.OrderBy(c => c.Command))
            {
                args.Context.AddString(command.Command + " - " + command.Description);
            }
        });
    }

    public void AddString(string text) => Printed?.Invoke(text);

    /// <summary>Runs a typed line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        string line = text.Trim();
        if (line.Length == 0)
        {
            return;
        }
        string name = line.Split(' ')[0];
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            AddString("Unknown command: " + name);
            return;
        }
        try
        {
            command.RunAction(new ConsoleEventArgs(line, this));
        }
        catch (Exception ex)
        {
            AddString("Command failed: " + ex.Message);
        }
    }
}

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public float m_fadeInTime = 3f;
        public bool m_alwaysFadeout;
        public bool m_loop = true;
        public bool m_resume;
        public bool m_enabled = true;
        public bool m_ambientMusic;
    }

    public static MusicMan instance { get; private set; }

    public float m_musicFadeTime = 3f;

    private NamedMusic m_currentMusic;
    private AudioSource m_musicSource;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
    }

    private void Update()
    {
        if (!HandleEventMusic(RandEventSystem.instance?.GetMusicOverride() ?? ""))
        {
            StartMusic(null);
        }
    }

    internal NamedMusic CurrentMusic => m_currentMusic;

    /// <summary>Plays the music of a running event; false when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HandleEventMusic(string currentEventMusic)
    {
        // This stub only reports whether an event music name is set and plays nothing. Valheim's
        // version starts that event's music before it returns true.
        return !string.IsNullOrEmpty(currentEventMusic);
    }

    private void StartMusic(NamedMusic entry)
    {
        if (entry == m_currentMusic)
        {
            return;
        }
        m_currentMusic = entry;
        m_musicSource.Stop();
        if (entry != null && entry.m_clips.Length > 0)
        {
            m_musicSource.clip = entry.m_clips[0];
            m_musicSource.loop = entry.m_loop;
            m_musicSource.volume = entry.m_volume;
            m_musicSource.Play();
        }
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance { get; private set; }

    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public float m_hoverShowDuration = 60f;

    private void Awake() => instance = this;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance { get; private set; }

    internal string m_musicOverride = "";

    private void Awake() => instance = this;

    public string GetMusicOverride() => m_musicOverride;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the string that is the same in every process, as the game keys its prefabs and data by.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}
