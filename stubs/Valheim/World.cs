// Stand-in for the game's world and its start: the biome map (Heightmap, WorldGenerator), the
// ground (ZoneSystem), and World, which does what the game does when a world starts and stops.
//
// The biome map, one plain rule: by x in 1000 m bands: x < 0 Ocean; [0,1000) Meadows;
// [1000,2000) BlackForest; [2000,3000) Swamp; [3000,4000) Mountain; [4000,5000) Plains;
// [5000,6000) Mistlands; [6000,7000) AshLands; [7000,8000) DeepNorth; beyond that Ocean.
// The ground is flat at y = 0 everywhere.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.BiomeAt(point);
}

public class WorldGenerator
{
    /// <summary>The land biomes in band order, from x = 0 eastwards, 1000 m each.</summary>
    public static readonly Heightmap.Biome[] Bands =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    public static WorldGenerator instance { get; internal set; }

    public Heightmap.Biome GetBiome(Vector3 point) => BiomeAt(point);

    internal static Heightmap.Biome BiomeAt(Vector3 point)
    {
        if (point.x < 0f) return Heightmap.Biome.Ocean;
        int band = (int)(point.x / 1000f);
        return band < Bands.Length ? Bands[band] : Heightmap.Biome.Ocean;
    }

    /// <summary>The x where a land biome's band starts (-1 for a biome with no band).</summary>
    public static float BandStart(Heightmap.Biome biome)
    {
        int i = System.Array.IndexOf(Bands, biome);
        return i < 0 ? -1f : i * 1000f;
    }
}

public class ZoneSystem : Singleton<ZoneSystem>
{
    /// <summary>Flat ground: always found, at y = 0.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = 0f;
        return true;
    }
}

public enum WorldMode
{
    PlayerHosted,
    Dedicated,
    Client,
}

/// <summary>
/// Starts and stops a world the way the game does. Start: content into ZNetScene and ObjectDB,
/// the vanilla-prefab moment Jotunn reports, ZNet (its Start runs on the next frame), the
/// graphics device, on a client the HUD objects and the local player, and an altar per biome.
/// </summary>
public static class World
{
    /// <summary>The server's peer id (the local peer when player-hosted or dedicated).</summary>
    public const long ServerPeerID = 1;
    /// <summary>The local peer id in Client mode.</summary>
    public const long ClientPeerID = 2;
    /// <summary>Another player's peer, for tests that give an object another owner.</summary>
    public const long RemotePeerID = 3;

    public static bool Running { get; private set; }

    /// <summary>The altar of each land biome, at x = band start + 500, z = 0.</summary>
    public static readonly Dictionary<Heightmap.Biome, OfferingBowl> Altars = new Dictionary<Heightmap.Biome, OfferingBowl>();

    private static readonly List<GameObject> s_objects = new List<GameObject>();

    public static OfferingBowl GetAltar(Heightmap.Biome biome) => Altars.TryGetValue(biome, out OfferingBowl bowl) ? bowl : null;

    public static Vector3 AltarPosition(Heightmap.Biome biome) => new Vector3(WorldGenerator.BandStart(biome) + 500f, 0f, 0f);

    public static void Start(WorldMode mode = WorldMode.PlayerHosted)
    {
        if (Running) Stop();
        Running = true;
        SystemInfo.graphicsDeviceType = mode == WorldMode.Dedicated ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
        GameContent.Build();

        _ = Localization.instance;
        new ZDOMan(mode == WorldMode.Client ? ClientPeerID : ServerPeerID);
        WorldGenerator.instance = new WorldGenerator();
        Make("_ZoneSystem").AddComponent<ZoneSystem>();

        ZNetScene scene = Make("_NetScene").AddComponent<ZNetScene>();
        foreach (GameObject prefab in GameContent.Prefabs) scene.AddPrefab(prefab);

        ObjectDB db = Make("_ObjectDB").AddComponent<ObjectDB>();
        db.m_items.AddRange(GameContent.Items);
        db.m_recipes.AddRange(GameContent.Recipes);

        Jotunn.Managers.PrefabManager.Instance.InvokeOnVanillaPrefabsAvailable();

        ZNet znet = Make("_ZNet").AddComponent<ZNet>();
        znet.m_isServer = mode != WorldMode.Client;
        znet.m_isDedicated = mode == WorldMode.Dedicated;

        foreach (Heightmap.Biome biome in WorldGenerator.Bands)
            Altars[biome] = GameContent.MakeAltar(biome, AltarPosition(biome), s_objects);

        if (mode != WorldMode.Dedicated)
        {
            Make("_Hud").AddComponent<Hud>();
            Make("_MessageHud").AddComponent<MessageHud>();
            Make("_DamageText").AddComponent<DamageText>();
            Make("_InventoryGui").AddComponent<InventoryGui>();
            Player player = SpawnPlayer(AltarPosition(Heightmap.Biome.Meadows) + new Vector3(0f, 0f, -5f));
            Player.m_localPlayer = player;
            player.OnSpawned(false);
        }
    }

    /// <summary>Adds a player at the position, owned by the local peer unless another is given
    /// (e.g. RemotePeerID for another player's character).</summary>
    public static Player SpawnPlayer(Vector3 position, long owner = 0)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        if (owner != 0) player.m_nview.GetZDO().SetOwner(owner);
        return player;
    }

    /// <summary>Shuts ZNet down and clears the world (objects are unloaded, not destroyed, so no
    /// ZDO destruction is reported); prefabs stay for the next Start.</summary>
    public static void Stop()
    {
        if (!Running) return;
        ZNet.instance.Shutdown();
        ZNetView.ClearQueuedRPCs();
        // A view already destroyed with its parent is skipped by DestroyImmediate.
        foreach (ZNetView view in Object.FindObjectsOfType<ZNetView>()) Object.DestroyImmediate(view.gameObject);
        foreach (GameObject go in s_objects) Object.DestroyImmediate(go);
        s_objects.Clear();
        Altars.Clear();
        Player.m_localPlayer = null;
        WorldGenerator.instance = null;
        ZDOMan.Clear();
        Running = false;
    }

    private static GameObject Make(string name)
    {
        GameObject go = new GameObject(name);
        s_objects.Add(go);
        return go;
    }
}
