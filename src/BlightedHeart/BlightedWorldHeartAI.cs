/*
 * Turns an instantiated prefab into a networked boss objective that players attack. Awake removes
 * every creature, rock and AI component except the network view and damage forwarders, then
 * restores health and biome from the object's ZDO. Hits from non-owning peers are sent to the
 * owner over an RPC. The owner subtracts weighted damage and writes health to the ZDO, and other
 * peers copy that value back in Update. Only the owner's Update spawns sub-bosses at health
 * thresholds and enemy waves on a timer. On death it drops biome loot, broadcasts a message and
 * destroys the network object. Initialize relies on the m_nview that Awake sets, so it must run
 * after Awake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace BlightedHeart
{
    public class BlightedWorldHeartAI : MonoBehaviour, IDestructible
    {
    /// <summary>
    /// Current health. The owner is authoritative and writes it to the ZDO on every accepted hit;
    /// other peers overwrite it from the ZDO each frame.
    /// </summary>
    public float m_health;
    /// <summary>
    /// Set only by the owner in Damage. Once true, Damage and Update both return early.
    /// </summary>
    private bool m_isDead;
    public Heightmap.Biome CurrentBiome;
    /// <summary>
    /// Time.time of the last wave check that fired. It is not stored in the ZDO; Initialize
    /// backdates it so the first wave comes soon after spawning.
    /// </summary>
    private float _lastWaveTime;
    /// <summary>
    /// These latches make each sub-boss spawn at most once. RestoreSavedState and Update set them
    /// from whether the Heart's ZDO already holds that sub-boss's ID.
    /// </summary>
    private bool _subBoss1Spawned;
    private bool _subBoss2Spawned;
    public Character m_subBoss1;
    public Character m_subBoss2;
    public ZNetView m_nview;
    private float _lastLogTime;

    /// <summary>
    /// Unity's overloaded null check also treats a destroyed Character as null, so a despawned
    /// sub-boss counts as inactive.
    /// </summary>
    public bool SubBoss1Active => m_subBoss1 != null && !m_subBoss1.IsDead();
    public bool SubBoss2Active => m_subBoss2 != null && !m_subBoss2.IsDead();

    public void Awake()
    {
        // Fetched first because the RPC registration, the ZDO reads and RestoreSavedState below
        // all depend on it.
        m_nview = GetComponent<ZNetView>();

        // Strip everything that made the source prefab a creature or a rock.
        foreach (var component in GetComponentsInChildren<CharacterAnimEvent>(true))
            DestroyImmediate(component);
        // DestroyImmediate removes each component at once, so later GetComponentsInChildren sweeps
        // in this method no longer return it.
        foreach (var component in GetComponentsInChildren<CharacterDrop>(true))
            DestroyImmediate(component);
        foreach (var component in GetComponentsInChildren<BaseAI>(true))
            DestroyImmediate(component);
        foreach (var component in GetComponentsInChildren<FootStep>(true))
            DestroyImmediate(component);
        foreach (var component in GetComponentsInChildren<VisEquipment>(true))
            DestroyImmediate(component);
        foreach (var component in GetComponentsInChildren<Character>(true))
        {
            Jotunn.Logger.LogInfo("[BlightedHeart] Stripping Character: " + component.gameObject.name);
            DestroyImmediate(component);
        }
        foreach (var component in GetComponentsInChildren<ZSyncAnimation>(true))
            DestroyImmediate(component);
        foreach (var component in GetComponentsInChildren<Animator>(true))
            DestroyImmediate(component);
        foreach (var component in GetComponentsInChildren<Rigidbody>(true))
            DestroyImmediate(component);
        foreach (var component in GetComponentsInChildren<Aoe>(true))
        {
            Jotunn.Logger.LogInfo("[BlightedHeart] Stripping Aoe: " + component.gameObject.name);
            DestroyImmediate(component);
        }
        foreach (var component in GetComponentsInChildren<MineRock5>(true))
            DestroyImmediate(component);
        foreach (var component in GetComponentsInChildren<HitArea>(true))
            DestroyImmediate(component);
        foreach (var component in GetComponentsInChildren<Destructible>(true))
            DestroyImmediate(component);
        // Only trigger colliders are removed. Solid colliders stay so weapons can hit them, and
        // they receive forwarders further down.
        foreach (var collider in GetComponentsInChildren<Collider>(true))
        {
            if (collider != null && collider.isTrigger)
                DestroyImmediate(collider);
        }
        // Catch-all sweep for any remaining script. Only the network view, this component and
        // damage forwarders survive it.
        foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null || behaviour is ZNetView || behaviour is BlightedWorldHeartAI || behaviour is BlightedDamageForwarder)
                continue;
            DestroyImmediate(behaviour);
        }

        if (m_nview != null)
        {
            // Damage on a non-owning peer invokes this name, so the owner receives the hit here.
            m_nview.Register<HitData>("RPC_BlightedHeartDamage", RPC_HandleDamage);
        }

        // Starts from the field default, then prefers saved values. A stored 0 is read as "not
        // saved" and leaves the default in place.
        m_health = m_maxHealth;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            float savedHealth = m_nview.GetZDO().GetFloat(ZDO_Health, 0f);
            if (savedHealth > 0f) m_health = savedHealth;
            float savedMaxHealth = m_nview.GetZDO().GetFloat(ZDO_MaxHealth, 0f);
            if (savedMaxHealth > 0f) m_maxHealth = savedMaxHealth;
        }

        // Runs after health is loaded, so a reloaded Heart gets back its biome tint and its
        // sub-boss latches.
        RestoreSavedState();

        // Forward hits on child colliders to the Heart
        foreach (var collider in GetComponentsInChildren<Collider>(true))
        {
            // The root object is skipped. Each child object with a collider gets at most one
            // forwarder, and every forwarder points back at this Heart.
            if (collider != null && collider.gameObject != gameObject)
            {
                BlightedDamageForwarder forwarder = collider.gameObject.GetComponent<BlightedDamageForwarder>();
                if (forwarder == null)
                    forwarder = collider.gameObject.AddComponent<BlightedDamageForwarder>();
                forwarder.m_heart = this;
            }
        }

        // Add an invisible but tangible BoxCollider if it doesn't have one
        if (GetComponent<Collider>() == null)
        {
            // Added only when the root itself has no collider; colliders on children do not count.
            // This gives a 10 m cube centred on the pivot.
            BoxCollider box = gameObject.AddComponent<BoxCollider>();
            box.size = new Vector3(10, 10, 10); // A sizable hitbox for the boss
            box.center = Vector3.zero;
        }

        if (BlightedUIManager.Instance != null)
        {
            // The UI manager keeps track of this Heart until OnDestroy unregisters it.
            BlightedUIManager.Instance.RegisterHeart(this);
        }

        Jotunn.Logger.LogInfo("[BlightedHeart] Runtime cleanup complete. Custom IDestructible active.");
    }

    private void RestoreSavedState()
    {
        // Returns when there is no ZDO, so the biome and both latches keep their defaults.
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;

        // A stored biome of 0 means none was saved. The biome is then looked up from the world
        // generator at the Heart's position, and only the owner writes the result back.
        int biome = zdo.GetInt(ZDO_Biome, 0);
        if (biome == 0 && WorldGenerator.instance != null)
        {
            biome = (int)WorldGenerator.instance.GetBiome(transform.position);
            if (biome != 0 && m_nview.IsOwner())
                zdo.Set(ZDO_Biome, biome);
        }

        if (biome != 0)
        {
            CurrentBiome = (Heightmap.Biome)biome;
            ApplyBiomeVisuals(CurrentBiome);
        }

        // A sub-boss counts as spawned exactly when its ZDOID is stored on the Heart, so a reload
        // does not spawn it again.
        _subBoss1Spawned = zdo.GetZDOID(ZDO_SubBoss1) != ZDOID.None;
        _subBoss2Spawned = zdo.GetZDOID(ZDO_SubBoss2) != ZDOID.None;
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Default;
    }

    public void Damage(HitData hit)
    {
        // Checks run in order: already dead, then no valid network view, then the attacker filter.
        // Only hits that pass all three reach the owner or get forwarded.
        if (m_isDead) return;
        if (m_nview == null || !m_nview.IsValid()) return;

        // Only players and their tamed creatures can hurt the Heart
        if (hit != null)
        {
            Character attacker = hit.GetAttacker();
            // A missing attacker or a wild creature is ignored, so environmental and monster
            // damage never lowers the Heart's health.
            if (attacker == null || (!attacker.IsPlayer() && !attacker.IsTamed())) return;
        }

        // A non-owner applies nothing locally. The owner repeats these checks when the hit arrives
        // through RPC_HandleDamage.
        if (!m_nview.IsOwner())
        {
            m_nview.InvokeRPC("RPC_BlightedHeartDamage", hit);
            return;
        }

        // Physical damage counts in full, while elemental and generic damage is scaled. With 100
        // slash, 40 fire and the default multiplier of 0.25, total = 100 + 40 × 0.25 = 110.
        float physical = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        float magic = hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning + hit.m_damage.m_poison + hit.m_damage.m_spirit + hit.m_damage.m_damage;
        float magicMultiplier = BlightedConfigManager.MagicDamageMultiplier != null ? BlightedConfigManager.MagicDamageMultiplier.Value : 0.25f;
        float total = physical + magic * magicMultiplier;
        // Hits that add up to nothing, such as a pure-elemental hit with a multiplier of 0, show
        // no text and change no health.
        if (total <= 0f) return;

        m_health -= total;
        // The new value is saved right away so other peers and later reloads see it.
        m_nview.GetZDO().Set(ZDO_Health, m_health);

        if (DamageText.instance != null)
        {
            DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, total, false);
        }

        if (BlightedConfigManager.DebugMode != null && BlightedConfigManager.DebugMode.Value)
        {
            Jotunn.Logger.LogInfo($"[BlightedHeart] Took {total:F1} damage. Health: {m_health:F0}/{m_maxHealth:F0}");
        }

        // Health is clamped to 0 and the dead flag is set before OnDeath runs, so later hits
        // return early instead of dropping loot again.
        if (m_health <= 0f)
        {
            m_health = 0f;
            m_isDead = true;
            OnDeath();
        }
    }

    private void RPC_HandleDamage(long sender, HitData hit)
    {
        // The sender is ignored. If ownership has moved since the RPC was sent, Damage simply
        // forwards the hit again.
        Damage(hit);
    }

    /// <summary>
    /// Runs only on the owner, because Damage reaches this point only after the ownership check.
    /// </summary>
    private void OnDeath()
    {
        Jotunn.Logger.LogInfo("[BlightedHeart] The Blighted World Heart has been destroyed!");
        // Loot is instantiated locally by the owner. The center-screen message is sent only when
        // this process has a local player.
        DropLoot();

        if (Player.m_localPlayer != null)
        {
            Player.MessageAllInRange(transform.position, 200f, MessageHud.MessageType.Center, BlightedText.Wire(BlightedText.MsgPurified), null);
        }

        if (m_nview != null && m_nview.IsOwner())
        {
            // Destroying the network object also triggers OnDestroy, which unregisters the Heart
            // from the UI.
            m_nview.Destroy();
        }
    }

    private void DropLoot()
    {
        // A biome with no config entry drops nothing.
        if (!BlightedConfigManager.BiomeConfigs.TryGetValue(CurrentBiome, out var config))
            return;

        // One extra drop per additional nearby player, at least three
        int playerCount = 1;
        List<Player> players = new List<Player>();
        Player.GetPlayersInRange(transform.position, 100f, players);
        // If nobody is within 100 m, the count stays at 1. With 4 players in range, dropCount = 3
        // + 3 = 6.
        if (players.Count > 0) playerCount = players.Count;

        int dropCount = 3 + (playerCount - 1);
        if (dropCount < 3) dropCount = 3;

        bool hasWeapons = BlightedItemsManager.BiomeWeaponDrops.TryGetValue(CurrentBiome, out var weapons) && weapons.Count > 0;
        bool hasArmor = BlightedItemsManager.BiomeArmorDrops.TryGetValue(CurrentBiome, out var armor) && armor.Count > 0;
        // Loot needs at least one non-empty weapon or armor list for the biome.
        if (!hasWeapons && !hasArmor) return;

        for (int i = 0; i < dropCount; i++)
        {
            // When both lists exist, each drop is a 50/50 pick. If armor is missing, every drop is
            // a weapon. If weapons are missing, the condition is false and armor is always chosen.
            if ((UnityEngine.Random.value > 0.5f && hasWeapons) || !hasArmor)
            {
                SpawnDrop(weapons[UnityEngine.Random.Range(0, weapons.Count)]);
            }
            else if (hasArmor)
            {
                SpawnDrop(armor[UnityEngine.Random.Range(0, armor.Count)]);
            }
        }
    }

    private void SpawnDrop(string prefabName)
    {
        // Names unknown to the scene are skipped silently, so that drop is lost instead of
        // replaced.
        GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
        if (prefab != null)
        {
            // Drops appear 1 m above the pivot, scattered within a 0.5 m sphere so they do not
            // stack.
            Vector3 pos = transform.position + Vector3.up * 1f + UnityEngine.Random.insideUnitSphere * 0.5f;
            Instantiate(prefab, pos, Quaternion.identity);
        }
    }

    private void OnDestroy()
    {
        if (BlightedUIManager.Instance != null)
        {
            BlightedUIManager.Instance.UnregisterHeart(this);
        }
    }

    /// <summary>
    /// Sets up a freshly spawned Heart: biome, wave timer, health and tint. Any health loaded in
    /// Awake is overwritten by the biome's BossHP.
    /// </summary>
    public void Initialize(Heightmap.Biome biome)
    {
        CurrentBiome = biome;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.GetZDO().Set(ZDO_Biome, (int)biome);
        }

        // First wave comes one second after spawning
        if (BlightedConfigManager.BiomeConfigs.TryGetValue(biome, out var waveConfig))
        {
            float interval = waveConfig.WaveTimerSeconds != null ? waveConfig.WaveTimerSeconds.Value : _waveInterval;
            // Backdates the timer so the check in HandleWaveSpawning first passes about one second
            // from now. With a 30 s interval at t = 100, last = 71, and the wave fires once t − 71
            // exceeds 30.
            _lastWaveTime = Time.time - interval + 1f;
        }
        else
        {
            _lastWaveTime = Time.time - _waveInterval + 1f;
        }

        if (BlightedConfigManager.BiomeConfigs.TryGetValue(biome, out var config))
        {
            // Only applied when the biome has a config. Otherwise the health from Awake stays as
            // it is.
            m_maxHealth = config.BossHP.Value;
            m_health = m_maxHealth;
            if (m_nview != null && m_nview.GetZDO() != null)
            {
                m_nview.GetZDO().Set(ZDO_Health, m_health);
                m_nview.GetZDO().Set(ZDO_MaxHealth, m_maxHealth);
            }
        }

        ApplyBiomeVisuals(biome);
    }

    private void ApplyBiomeVisuals(Heightmap.Biome biome)
    {
        // Inactive child renderers are not included, because includeInactive is not passed.
        Renderer[] renders = GetComponentsInChildren<Renderer>();
        Color biomeColor = GetBiomeColor(biome);

        foreach (var r in renders)
        {
            // Reading Renderer.material gives each renderer its own material instance, so the tint
            // does not change the shared prefab material.
            if (r.material != null)
            {
                r.material.SetColor("_Color", biomeColor);
                if (r.material.HasProperty("_EmissionColor"))
                {
                    // Emission is set to twice the base tint and the keyword is enabled, so the
                    // glow only applies to shaders that expose _EmissionColor.
                    r.material.SetColor("_EmissionColor", biomeColor * 2.0f);
                    r.material.EnableKeyword("_EMISSION");
                }
            }
        }
    }

    /// <summary>
    /// Shared palette for other code in the assembly. Any biome not listed here is drawn white.
    /// </summary>
    internal static Color GetBiomeColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new Color(0.2f, 0.8f, 0.2f);
            case Heightmap.Biome.Swamp: return new Color(0.5f, 0.1f, 0.8f);
            case Heightmap.Biome.BlackForest: return new Color(0.4f, 0.3f, 0.1f);
            case Heightmap.Biome.Mountain: return new Color(0.8f, 0.9f, 1.0f);
            case Heightmap.Biome.Plains: return new Color(0.9f, 0.7f, 0.2f);
            case Heightmap.Biome.Mistlands: return new Color(0.3f, 0.1f, 0.5f);
            case Heightmap.Biome.AshLands: return new Color(1.0f, 0.2f, 0.0f);
            case Heightmap.Biome.DeepNorth: return new Color(0.9f, 0.9f, 1.0f);
            default: return Color.white;
        }
    }

    /// <summary>
    /// Default used until a saved ZDO value or the biome's BossHP replaces it.
    /// </summary>
    public float m_maxHealth = 2000f;

    private void Update()
    {
        if (m_nview == null || m_isDead) return;

        ZDO zdo = m_nview.GetZDO();
        if (zdo == null) return;

        // Resolve sub-boss references from the ZDO
        FindSubBoss(zdo, ZDO_SubBoss1, ref m_subBoss1);
        FindSubBoss(zdo, ZDO_SubBoss2, ref m_subBoss2);

        if (!m_nview.IsOwner())
        {

            // Non-owners only mirror health and max health for display, and leave all spawning to
            // the owner.
            m_health = zdo.GetFloat(ZDO_Health, m_health);
            m_maxHealth = zdo.GetFloat(ZDO_MaxHealth, m_maxHealth);
            return;
        }

        // Picks up IDs that a previous owner wrote, so a peer that takes over ownership does not
        // spawn those sub-bosses again.
        if (!_subBoss1Spawned && zdo.GetZDOID(ZDO_SubBoss1) != ZDOID.None) _subBoss1Spawned = true;
        if (!_subBoss2Spawned && zdo.GetZDOID(ZDO_SubBoss2) != ZDOID.None) _subBoss2Spawned = true;

        CheckSubBossThresholds();
        HandleWaveSpawning();
    }

    private static void FindSubBoss(ZDO zdo, string key, ref Character slot)
    {
        // Searches only while the slot is empty, including when Unity treats a destroyed object as
        // null. If the instance is not loaded yet, the lookup is retried next frame.
        if (slot != null) return;
        ZDOID id = zdo.GetZDOID(key);
        if (id == ZDOID.None || ZNetScene.instance == null) return;
        GameObject go = ZNetScene.instance.FindInstance(id);
        if (go) slot = go.GetComponent<Character>();
    }

    private void HandleWaveSpawning()
    {
        if (!BlightedConfigManager.BiomeConfigs.TryGetValue(CurrentBiome, out var config))
            return;

        // The configured interval wins; otherwise the 30 s fallback is used. The comparison is
        // strict, so a wave fires only once the interval has fully passed.
        float interval = config.WaveTimerSeconds != null ? config.WaveTimerSeconds.Value : _waveInterval;
        if (Time.time - _lastWaveTime > interval)
        {
            _lastWaveTime = Time.time;
            SpawnWave();
        }
    }

    private void SpawnWave()
    {
        if (!BlightedConfigManager.BiomeConfigs.TryGetValue(CurrentBiome, out var config))
            return;
            
        int maxEnemies = config.MaxEnemiesPerWave.Value;
        // Forgets destroyed, non-character or dead enemies first, so a wave only refills up to the
        // cap. With a cap of 5 and 2 alive, 3 are spawned.
        m_spawnedEnemies.RemoveAll(e => e == null || e.GetComponent<Character>() == null || e.GetComponent<Character>().IsDead());

        int toSpawn = maxEnemies - m_spawnedEnemies.Count;
        if (toSpawn <= 0) return;

        string[] enemies = GetWaveEnemiesForBiome(CurrentBiome);
        if (enemies.Length == 0) return;

        if (BlightedConfigManager.DebugMode.Value)
        {
            Jotunn.Logger.LogInfo($"Attempting to spawn {toSpawn} wave enemies (Current: {m_spawnedEnemies.Count}/{maxEnemies}) of type {string.Join(",", enemies)} in {CurrentBiome}.");
        }
        int spawnedHere = 0;
        // An unknown prefab still uses up one iteration, so a wave can come out smaller than
        // toSpawn.
        for (int i = 0; i < toSpawn; i++)
        {
            string prefabName = enemies[UnityEngine.Random.Range(0, enemies.Length)];
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab != null)
            {
                // Spawn points are random within 10 m of the Heart and snapped to the ground.
                Vector3 pos = GetGroundedSpawnPosition(10f);
                GameObject spawned = Instantiate(prefab, pos, Quaternion.identity);
                m_spawnedEnemies.Add(spawned);
                spawnedHere++;
                // Joining the faction and tagging as summoned happen before the AI changes, on
                // every spawned instance.
                BlightedFaction.Join(spawned);
                MarkSummoned(spawned);

                // Wave mobs shouldn't drop loot — the Heart is the loot source.
                foreach (var drop in spawned.GetComponentsInChildren<CharacterDrop>(true))
                    Destroy(drop);

                BaseAI ai = spawned.GetComponent<BaseAI>();
                if (ai != null)
                {
                    // Alerted enemies are aimed at the closest player within 50 m of their spawn
                    // point, if there is one.
                    ai.Alert();
                    Player closest = Player.GetClosestPlayer(pos, 50f);
                    if (closest != null)
                    {
                        MonsterAI mai = spawned.GetComponent<MonsterAI>();
                        if (mai != null) mai.SetTarget(closest.GetComponent<Character>());
                    }
                }
            }
            else if (BlightedConfigManager.DebugMode.Value)
            {
                Jotunn.Logger.LogWarning($"Wave enemy prefab {prefabName} not found in ZNetScene.");
            }
        }

        if (BlightedConfigManager.DebugMode.Value)
        {
            Jotunn.Logger.LogInfo($"Successfully spawned {spawnedHere} wave enemies.");
        }
        // The announcement is skipped when every prefab lookup failed.
        if (spawnedHere > 0 && BlightedConfigManager.EnableWaveAnnouncement.Value)
        {
            Player.MessageAllInRange(transform.position, 100f, BlightedConfigManager.WaveAnnouncementLocation.Value, BlightedText.Wire(BlightedText.MsgWave), null);
        }
    }

    /// Tags a spawned creature as summoned by the Heart.
    private static void MarkSummoned(GameObject go)
    {
        // Creatures without a network view or ZDO stay untagged.
        ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
        if (nv != null && nv.GetZDO() != null)
            nv.GetZDO().Set(ZDO_Summoned, 1);
    }

    private void CheckSubBossThresholds()
    {
        if (!BlightedConfigManager.BiomeConfigs.TryGetValue(CurrentBiome, out var config))
            return;

        // Fraction of health left. At 900 of 2000 it is 0.45, so with thresholds of 0.5 and 0.25
        // only the first sub-boss spawns. One large hit can cross both thresholds in the same
        // frame.
        float healthPercentage = m_health / m_maxHealth;
        // The debug line is throttled to one every 5 s through _lastLogTime.
        if (BlightedConfigManager.DebugMode.Value && Time.time - _lastLogTime > 5f)
        {
            _lastLogTime = Time.time;
            Jotunn.Logger.LogInfo($"Checking SubBoss thresholds. Current Health: {healthPercentage:P0}. T1: {config.SubBossThreshold1.Value:P0}, T2: {config.SubBossThreshold2.Value:P0}. Spawned: {_subBoss1Spawned}, {_subBoss2Spawned}");
        }

        if (!_subBoss1Spawned && healthPercentage <= config.SubBossThreshold1.Value)
        {
            // The latch is set before spawning, so a missing prefab is not retried in this
            // session. Because no ID gets stored in that case, a reload clears the latch again.
            _subBoss1Spawned = true;
            SpawnSubBoss(1, config.SubBoss1HP.Value);
        }

        if (!_subBoss2Spawned && healthPercentage <= config.SubBossThreshold2.Value)
        {
            _subBoss2Spawned = true;
            SpawnSubBoss(2, config.SubBoss2HP.Value);
        }
    }

    /// Pick a spawn point within 'radius' metres of the Heart and snap it to
    /// solid ground, trying a short ray first and a tall one after.
    private Vector3 GetGroundedSpawnPosition(float radius)
    {
        // The offset lies in the horizontal plane only. If neither ray finds ground, the point
        // keeps the Heart's own height.
        Vector2 rnd = UnityEngine.Random.insideUnitCircle * radius;
        Vector3 pos = transform.position + new Vector3(rnd.x, 0f, rnd.y);
        if (ZoneSystem.instance.GetSolidHeight(pos, out float y, IndoorSolidHeightMargin) ||
            ZoneSystem.instance.GetSolidHeight(pos, out y, 1000))
            pos.y = y;
        return pos;
    }

    /// Height above the spawn point from which the first ground ray starts.
    private const int IndoorSolidHeightMargin = 4;

    /// <summary>
    /// Spawns one sub-boss within 5 m and strips its loot sources. It sets the configured level and
    /// health, tags its ZDO, and stores its ZDOID on the Heart under the key for this index.
    /// </summary>
    private void SpawnSubBoss(int index, float maxHealth)
    {
        string prefabName = GetSubBossForBiome(CurrentBiome);
        if (BlightedConfigManager.DebugMode.Value)
        {
            Jotunn.Logger.LogInfo($"Attempting to spawn subboss: {prefabName} for biome {CurrentBiome}");
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab != null)
        {
            Vector3 spawnPos = GetGroundedSpawnPosition(5f);
            GameObject spawned = Instantiate(prefab, spawnPos, Quaternion.identity);
            if (BlightedConfigManager.DebugMode.Value)
            {
                Jotunn.Logger.LogInfo($"Successfully spawned subboss {prefabName}");
            }

            // Visual bigness for clarity
            spawned.transform.localScale *= 1.5f;

            // Sub-bosses should not drop loot; the Heart is the loot source.
            foreach (var drop in spawned.GetComponentsInChildren<CharacterDrop>(true))
                Destroy(drop);

            // Also remove common death-drop components if present.
            foreach (var comp in spawned.GetComponentsInChildren<UnityEngine.Component>(true))
            {
                var typeName = comp.GetType().Name;
                if (typeName == "DropOnDestroy" || typeName == "SpawnOnDestroy")
                {
                    Destroy(comp);
                }
            }

            Character c = spawned.GetComponent<Character>();
            if (c != null)
            {
                // Max health and current health are both set to the configured value, so the
                // sub-boss starts at full configured HP.
                c.SetLevel(BlightedConfigManager.SubBossLevel.Value);
                c.SetMaxHealth(maxHealth);
                c.SetHealth(maxHealth);
            }

            spawned.AddComponent<BlightedSubBoss>();
            BlightedFaction.Join(spawned);

            // Mark the sub-boss as stealth-exempt and summoned, and record its biome.
            ZNetView subNview = spawned.GetComponent<ZNetView>();
            if (subNview != null && subNview.GetZDO() != null)
            {
                // Flags written on the sub-boss's ZDO so other systems can recognise it: the
                // stealth key as it is named, the summoned tag, and its biome.
                subNview.GetZDO().Set("SoMStealthExempt", 1);
                subNview.GetZDO().Set(ZDO_Summoned, 1);
                subNview.GetZDO().Set(BlightedSubBosses.ZdoBiome, (int)CurrentBiome);
            }

            // An index other than 1 or 2 keeps no reference and stores no ID.
            if (index == 1)
            {
                m_subBoss1 = c;
                // Store the ZDOID on the Heart ZDO so it can be
                // resolved from any client (including the host).
                if (m_nview != null && m_nview.GetZDO() != null && c != null)
                {
                    ZNetView nview = c.GetComponent<ZNetView>();
                    if (nview != null && nview.GetZDO() != null)
                    {
                        m_nview.GetZDO().Set(ZDO_SubBoss1, nview.GetZDO().m_uid);
                    }
                }
            }
            else if (index == 2)
            {
                m_subBoss2 = c;
                if (m_nview != null && m_nview.GetZDO() != null && c != null)
                {
                    ZNetView nview = c.GetComponent<ZNetView>();
                    if (nview != null && nview.GetZDO() != null)
                    {
                        m_nview.GetZDO().Set(ZDO_SubBoss2, nview.GetZDO().m_uid);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Wave pools per biome. Any biome not listed falls back to boars.
    /// </summary>
    private string[] GetWaveEnemiesForBiome(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new[] { "Boar", "Neck", "Greyling" };
            case Heightmap.Biome.Swamp: return new[] { "Greydwarf", "Greydwarf_Elite", "Skeleton" };
            case Heightmap.Biome.BlackForest: return new[] { "Draugr", "Blob", "Leech" };
            case Heightmap.Biome.Mountain: return new[] { "Wolf", "Hatchling" };
            case Heightmap.Biome.Plains: return new[] { "Goblin", "Deathsquito" };
            case Heightmap.Biome.Mistlands: return new[] { "Seeker", "SeekerBrood" };
            case Heightmap.Biome.AshLands: return new[] { "Charred_Melee", "Charred_Archer" };
            case Heightmap.Biome.DeepNorth: return new[] { "Greydwarf_Frozen", "Skeleton_DeepNorth", "Elaking" };
            default: return new[] { "Boar" };
        }
    }

    private string GetSubBossForBiome(Heightmap.Biome biome)
    {
        // Configured sub-boss pick first.
        string dungeonPick = BlightedSubBosses.PickFor(biome);
        if (dungeonPick != null) return dungeonPick;

        // Otherwise pick from overworld creatures specifically.
        string[] prefabs;
        switch (biome)
        {
            case Heightmap.Biome.Meadows: prefabs = new[] { "Boar", "Neck" }; break;
            case Heightmap.Biome.Swamp: prefabs = new[] { "Greydwarf_Elite", "Troll", "Skeleton_Poison" }; break;
            case Heightmap.Biome.BlackForest: prefabs = new[] { "Draugr_Elite", "Wraith", "Abomination" }; break;
            case Heightmap.Biome.Mountain: prefabs = new[] { "Fenring", "StoneGolem" }; break;
            case Heightmap.Biome.Plains: prefabs = new[] { "GoblinBrute", "GoblinShaman", "Lox" }; break;
            case Heightmap.Biome.Mistlands: prefabs = new[] { "SeekerBrute", "Seeker" }; break;
            case Heightmap.Biome.AshLands: prefabs = new[] { "Morgen", "Charred_Melee" }; break;
            case Heightmap.Biome.DeepNorth: prefabs = new[] { "JotunWarrior", "JotunWitch", "Barka", "TrollFrost" }; break;
            default: prefabs = new[] { "Boar" }; break;
        }

        return prefabs[UnityEngine.Random.Range(0, prefabs.Length)];
    }

    /// <summary>
    /// Fallback wave interval in seconds, used when a biome config has no WaveTimerSeconds.
    /// </summary>
    private float _waveInterval = 30f;
    /// <summary>
    /// Wave enemies spawned by this instance. The list exists only in memory, so after a reload or
    /// ownership change the cap starts counting from zero.
    /// </summary>
    private List<GameObject> m_spawnedEnemies = new List<GameObject>();

    private static readonly int RPC_BlightedDamage = "RPC_BlightedHeartDamage".GetStableHashCode();
    /// <summary>
    /// Health, max health and biome use hashed int keys. The sub-boss IDs use plain string keys
    /// with the string overloads of GetZDOID and Set.
    /// </summary>
    private static readonly int ZDO_Health = "blighted_health".GetStableHashCode();
    private static readonly int ZDO_MaxHealth = "blighted_max_health".GetStableHashCode();
    private static readonly string ZDO_SubBoss1 = "blighted_subboss1";
    private static readonly string ZDO_SubBoss2 = "blighted_subboss2";
    private static readonly int ZDO_Biome = "blighted_biome".GetStableHashCode();
    /// <summary>
    /// Public so other code can recognise creatures that the Heart spawned.
    /// </summary>
    public static readonly int ZDO_Summoned = "blighted_summoned".GetStableHashCode();
}
}
