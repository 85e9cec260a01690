// Stand-in for Valheim's game classes, with this machine as the host of the world and
// no other peer, and the game's own start: its vanilla prefabs, network and local player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data); stream.Position = 0; }
    public byte[] GetArray() => stream.ToArray();
    public void Write(int v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(double v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public string ReadString() => reader.ReadString();
}

public class ZDO
{
    readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    public int GetInt(string name, int defaultValue = 0) => ints.TryGetValue(name, out var v) ? v : defaultValue;
    public void Set(string name, int value) => ints[name] = value;
}

// A placed object's network view: it gets a ZDO that this machine owns; a prefab's gets none.
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    ZDO m_zdo;
    Dictionary<string, Delegate> m_functions;
    void Awake()
    {
        m_functions = new Dictionary<string, Delegate>();
        if (!m_forceDisableInit) m_zdo = new ZDO();
    }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid();
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    /// <summary>
    /// Runs this view's own handler at once, with this machine as sender; Valheim sends the call
    /// through ZRoutedRpc to the object's owner.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) => ZRoutedRpc.Call(m_functions, method, parameters, ZNet.GetUID());
}

public class ZNet
{
    public static ZNet instance;
    public bool m_isServer = true, m_adminOrHost;
    static readonly long uid = Random.Shared.NextInt64(1, long.MaxValue);
    public static long GetUID() => uid;
    public bool IsServer() => m_isServer;
    public bool LocalPlayerIsAdminOrHost() => m_adminOrHost;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

public interface ISocket { string GetHostName(); }
public class ZNetPeer { public ISocket m_socket; public long m_uid; }

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    long m_id = ZNet.GetUID();
    // Calls sent after this come from that peer, as a peer on this machine.
    public void SetUID(long uid) => m_id = uid;
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.GetUID(), methodName, parameters);
    // The server and everybody are this machine: its handler runs, with a copy of each package as a peer would read it.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => Call(m_functions, methodName, parameters, m_id);
    internal static void Call(Dictionary<string, Delegate> functions, string method, object[] parameters, long sender)
    {
        if (functions.TryGetValue(method, out var f))
            f.DynamicInvoke(parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p).Prepend(sender).ToArray());
    }
}

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public class Sign : MonoBehaviour { public TMP_Text m_textWidget; }
public class Piece : MonoBehaviour { public string m_name, m_description; }
public class WearNTear : MonoBehaviour { public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken; }
public class ItemDrop : MonoBehaviour { public class ItemData { } }

public class HitData
{
    /// <summary>
    /// A single float here; Valheim's HitData holds damage per type, which GetTotalDamage adds up,
    /// and finds the attacker from a stored id rather than keeping it in a field.
    /// </summary>
    public float m_damage;
    public Character m_attacker;
    public float GetTotalDamage() => m_damage;
    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public float m_health = 1000f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
}

public class MessageHud
{
    public static MessageHud instance = new MessageHud();
    public enum MessageType { Center = 2 }
    /// <summary>
    /// Prints the message to the console, where the tests read it back; Valheim shows it on the
    /// HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyInHud = false, bool showTimer = false) =>
        Console.WriteLine($"[{type}] {text}");
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string> { ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift" };
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public enum PlayerStatType { Deaths, EnemyKills, BossKills }

public class PlayerStats
{
    readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    public float this[PlayerStatType type] { get => m_stats.GetValueOrDefault(type); set => m_stats[type] = value; }
}

public class PlayerProfile { public PlayerStats m_playerStats = new PlayerStats(); }

public class Game
{
    public static Game instance;
    readonly PlayerProfile profile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => profile;
    public void IncrementPlayerStat(PlayerStatType type, float amount = 1f) => profile.m_playerStats[type] += amount;

    // The game starts: its prefabs load, then a world is hosted on this machine and the
    // local player, an admin or not, joins it in front of the main camera.
    public static Player Start(string playerName, bool admin)
    {
        LoadPrefabs();
        ZNet.instance = new ZNet { m_adminOrHost = admin };
        ZRoutedRpc.instance = new ZRoutedRpc();
        instance = new Game();
        new GameObject("Main Camera").AddComponent<Camera>();
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = Random.Shared.NextInt64(1, long.MaxValue);
        player.m_playerName = playerName;
        return Player.m_localPlayer = player;
    }

    // The vanilla prefabs that the mod looks for, all but the missing ones, then their event.
    public static void LoadPrefabs(params string[] missing)
    {
        ZNetView.m_forceDisableInit = true;
        var prefabs = new[]
        {
            Sign(),
            Part("wood_floor", new Vector3(2f, 0.1f, 2f), new Vector3(0f, -0.05f, 0f)),
            Part("woodwall", new Vector3(2f, 2f, 0.2f), new Vector3(0f, 1f, 0f)),
            Part("wood_beam", new Vector3(2f, 0.2f, 0.2f), Vector3.zero),
            Part("darkwood_beam", new Vector3(0.2f, 0.2f, 2f), new Vector3(0f, 0f, 1f)),
        };
        ZNetView.m_forceDisableInit = false;
        PrefabManager.Instance.Vanilla(prefabs.Where(p => !missing.Contains(p.name)));
    }

    // A prefab whose mesh, of the given size, lies offset from its transform.
    static GameObject Part(string name, Vector3 size, Vector3 offset)
    {
        var go = new GameObject(name) { layer = 10 };
        var model = new GameObject("model") { layer = 10 };
        model.transform.SetParent(go.transform, false);
        model.transform.localPosition = offset;
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material { name = name } };
        return go;
    }

    // The sign: a plank with a text canvas in front of it, a collider and the piece's parts.
    static GameObject Sign()
    {
        var go = Part("sign", new Vector3(1.6f, 0.8f, 0.1f), new Vector3(0f, 0.8f, 0f));
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$piece_sign";
        go.AddComponent<WearNTear>();
        var collider = new GameObject("collider") { layer = 15 };
        collider.transform.SetParent(go.transform, false);
        collider.AddComponent<BoxCollider>().size = new Vector3(1.6f, 0.8f, 0.1f);
        var canvas = new GameObject("Canvas", typeof(RectTransform)) { layer = 10 };
        canvas.transform.SetParent(go.transform, false);
        canvas.transform.localPosition = new Vector3(0f, 0.8f, -0.06f);
        canvas.AddComponent<Canvas>();
        var text = new GameObject("Text", typeof(RectTransform)) { layer = 10 }.AddComponent<TMP_Text>();
        text.transform.SetParent(canvas.transform, false);
        text.color = new Color(0.2f, 0.13f, 0.07f);
        text.fontSharedMaterial = new Material { name = "Norse SDF", shader = new Shader { name = "TextMeshPro/Distance Field" }, renderQueue = 3000 };
        go.AddComponent<Sign>().m_textWidget = text;
        return go;
    }
}
