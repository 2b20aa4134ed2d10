/*
 * Turns a spawned object into a stationary, damageable boss that fights through summoned waves and
 * sub-bosses. Awake strips the object's character, AI, animation, physics and trigger parts,
 * restores health and biome from the ZDO, and hooks its colliders to this component; Initialize
 * then applies per-biome config. Hits reach Damage, which hands non-owner hits to the owner by
 * RPC; the owner lowers health, writes it to the ZDO and, at zero, drops loot and destroys the
 * network object. Each frame the owner checks sub-boss thresholds and wave timing, while other
 * peers poll the ZDO. Health, max health, biome and sub-boss ids in the ZDO are the state peers
 * share.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BlightedHeart
{
    /// <summary>
    /// Implements IDestructible so hits on the heart's own colliders land in Damage.
    /// </summary>
    public class BlightedWorldHeartAI : MonoBehaviour, IDestructible
    {
        // RPCs
        private static readonly int RPC_BlightedDamage = "RPC_BlightedHeartDamage".GetStableHashCode();
        
        // ZDO Values
        private static readonly int ZDO_Health = "blighted_health".GetStableHashCode();
        /// <summary>
        /// Keys are hashed with GetStableHashCode so every peer computes the same ZDO key.
        /// </summary>
        private static readonly int ZDO_MaxHealth = "blighted_max_health".GetStableHashCode();
        private static readonly int ZDO_Biome = "blighted_biome".GetStableHashCode();
        /// <summary>
        /// The sub-boss keys stay strings and are passed by name to the ZDO's ZDOID getter and
        /// setter.
        /// </summary>
        private static readonly string ZDO_SubBoss1 = "blighted_subboss1";
        private static readonly string ZDO_SubBoss2 = "blighted_subboss2";

        public float m_health;
        /// <summary>
        /// Default of 2000 applies until a positive ZDO value in Awake or BossHP in Initialize
        /// replaces it.
        /// </summary>
        public float m_maxHealth = 2000f;
        /// <summary>
        /// Once set, Damage and Update return at once, so the death path runs a single time per
        /// instance.
        /// </summary>
        private bool m_isDead = false;
        
        public Heightmap.Biome CurrentBiome = Heightmap.Biome.None;
        
        /// <summary>
        /// Time.time of the last wave; Initialize backdates it so the first wave comes soon after
        /// setup.
        /// </summary>
        private float _lastWaveTime = 0f;
        /// <summary>
        /// Wave interval in seconds used when the biome config has no WaveTimerSeconds entry.
        /// </summary>
        private float _waveInterval = 30f;
        /// <summary>
        /// Sub-boss flags live in memory on this peer and are set only by the owner in
        /// CheckSubBossThresholds.
        /// </summary>
        private bool _subBoss1Spawned = false;
        private bool _subBoss2Spawned = false;
        /// <summary>
        /// Throttles the threshold debug log to one line every 5 seconds.
        /// </summary>
        private float _lastLogTime = 0f;
        
        /// <summary>
        /// Wave mobs spawned by this peer; SpawnWave prunes dead or missing ones before counting
        /// against the limit.
        /// </summary>
        private List<GameObject> m_spawnedEnemies = new List<GameObject>();
        /// <summary>
        /// The owner sets these when it spawns a sub-boss; other peers resolve them from ZDO ids in
        /// Update.
        /// </summary>
        public Character m_subBoss1;
        public Character m_subBoss2;
        
        
        public ZNetView m_nview;

        /// <summary>
        /// The order matters: components are stripped first, saved state is read next, and only
        /// then are forwarders attached, so forwarders land only on colliders that survived the
        /// trigger sweep.
        /// </summary>
        public void Awake()
        {
            // Fetched before stripping; the catch-all sweep below excludes ZNetView, so this
            // reference stays valid.
            m_nview = GetComponent<ZNetView>();

            // Destroy combat, movement and character components, keeping the ZNetView that lives on this GameObject
            foreach (var item in GetComponentsInChildren<CharacterAnimEvent>(true)) { DestroyImmediate(item); }
            // DestroyImmediate is used so later GetComponentsInChildren calls in this same Awake
            // no longer return the removed components.
            foreach (var item in GetComponentsInChildren<CharacterDrop>(true)) { DestroyImmediate(item); }
            foreach (var item in GetComponentsInChildren<BaseAI>(true)) { DestroyImmediate(item); }
            foreach (var item in GetComponentsInChildren<FootStep>(true)) { DestroyImmediate(item); }
            foreach (var item in GetComponentsInChildren<VisEquipment>(true)) { DestroyImmediate(item); }
            foreach (var item in GetComponentsInChildren<Character>(true)) 
            {
                Jotunn.Logger.LogInfo($"[BlightedHeart] Stripping Character: {item.gameObject.name}");
                DestroyImmediate(item); 
            }

            foreach (var item in GetComponentsInChildren<ZSyncAnimation>(true)) { DestroyImmediate(item); }
            foreach (var item in GetComponentsInChildren<Animator>(true)) { DestroyImmediate(item); }
            foreach (var item in GetComponentsInChildren<Rigidbody>(true)) { DestroyImmediate(item); }
            
            // Strip out PrefabAoe safely
            foreach (var item in GetComponentsInChildren<Aoe>(true)) 
            {
                Jotunn.Logger.LogInfo($"[BlightedHeart] Stripping Aoe: {item.gameObject.name}");
                DestroyImmediate(item); 
            }

            // Strip out any old explosive/rock components
            foreach (var item in GetComponentsInChildren<MineRock5>(true)) { DestroyImmediate(item); }
            foreach (var item in GetComponentsInChildren<HitArea>(true)) { DestroyImmediate(item); }
            foreach (var item in GetComponentsInChildren<Destructible>(true)) { DestroyImmediate(item); }

            // Strip invisible trigger orbs and hitboxes
            foreach (var item in GetComponentsInChildren<Collider>(true)) 
            {
                // Only trigger colliders go; solid colliders stay so weapons and projectiles still
                // have something to hit.
                if (item != null && item.isTrigger) 
                {
                    DestroyImmediate(item);
                }
            }

            // Destroy all remaining MonoBehaviours except the ZNetView, this AI and damage forwarders
            foreach (var item in GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Catch-all for any behaviour not named in the loops above, which also removes
                // Character subclasses and other scripts the prefab carried.
                if (item != null && !(item is ZNetView) && !(item is BlightedWorldHeartAI) && !(item is BlightedDamageForwarder))
                {
                    DestroyImmediate(item);
                }
            }

            // Register RPC for multiplayer damage
            if (m_nview != null)
            {
                // Incoming calls are handled by RPC_HandleDamage, which feeds the HitData back
                // into Damage on the receiving peer.
                m_nview.Register<HitData>("RPC_BlightedHeartDamage", RPC_HandleDamage);
            }

            // Starts at full health; the ZDO block below can override it for an object that was
            // already in the world.
            m_health = m_maxHealth;
            
            // Sync initial health from ZDO if present
            if (m_nview != null && m_nview.GetZDO() != null)
            {
                float savedHealth = m_nview.GetZDO().GetFloat(ZDO_Health, 0f);
                // A missing key reads as 0, so only positive stored values replace the defaults.
                if (savedHealth > 0) m_health = savedHealth;
                
                float savedMaxHealth = m_nview.GetZDO().GetFloat(ZDO_MaxHealth, 0f);
                if (savedMaxHealth > 0) m_maxHealth = savedMaxHealth;
                // A missing key yields 0 cast to the enum; Initialize later writes the real biome.
                CurrentBiome = (Heightmap.Biome)m_nview.GetZDO().GetInt(ZDO_Biome, 0);
            }
            
            // Give all child colliders a damage forwarder so projectile and melee hits route to the AI
            foreach (var col in GetComponentsInChildren<Collider>(true))
            {
                // The root is skipped because this component already takes hits there directly
                // through IDestructible.
                if (col != null && col.gameObject != this.gameObject)
                {
                    var forwarder = col.gameObject.GetComponent<BlightedDamageForwarder>();
                    // An existing forwarder is reused, so each collider ends up with a single one
                    // pointing at this heart.
                    if (forwarder == null) forwarder = col.gameObject.AddComponent<BlightedDamageForwarder>();
                    forwarder.m_heart = this;
                }
            }

            // Add an invisible hitbox BoxCollider if none exists
            if (gameObject.GetComponent<Collider>() == null)
            {
                var hitbox = gameObject.AddComponent<BoxCollider>();
                // A 10 by 10 by 10 cube centred on the object's pivot, giving the heart something
                // to hit when it has no collider of its own.
                hitbox.size = new Vector3(10f, 10f, 10f);
                hitbox.center = Vector3.zero;
            }

            // Register with UI Manager for master billboard
            if (BlightedUIManager.Instance != null)
            {
                // Paired with UnregisterHeart in OnDestroy, so the UI manager never keeps a
                // destroyed heart.
                BlightedUIManager.Instance.RegisterHeart(this);
            }

            Jotunn.Logger.LogInfo($"[BlightedHeart] Runtime cleanup complete. Custom IDestructible active.");
        }

        // --- IDestructible Interface ---
        public DestructibleType GetDestructibleType()
        {
            return DestructibleType.Default;
        }

        /// <summary>
        /// Flow: filter by attacker, send to the owner if needed, then combine physical and scaled
        /// elemental damage. Example: 40 slash, 20 fire and 10 frost with a multiplier of 0.25 give
        /// 40 + 30 × 0.25 = 47.5 damage.
        /// </summary>
        public void Damage(HitData hit)
        {
            if (m_isDead) return;
            // Without a valid view there is no ZDO to store health or owner to forward to.
            if (m_nview == null || !m_nview.IsValid()) return;
            
            // Only players or tamed monsters can damage the boss
            if (hit != null)
            {
                Character attacker = hit.GetAttacker();
                // Hits with no attacker, such as environmental damage, and hits from wild
                // creatures are dropped before any forwarding, so only player or tamed hits cross
                // the network.
                if (attacker == null || (!attacker.IsPlayer() && !attacker.IsTamed()))
                {
                    return;
                }
            }

            // Only the owner processes damage calculation
            if (!m_nview.IsOwner())
            {
                // Forward to owner if we are a client
                m_nview.InvokeRPC("RPC_BlightedHeartDamage", hit);
                // The client changes nothing locally; it picks up the owner's new health by
                // polling the ZDO in Update.
                return;
            }

            float actualPhysicalDamage = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
            // The generic m_damage field is counted with the elemental types, so it is also scaled
            // by the multiplier.
            float elementalDamage = hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning + hit.m_damage.m_poison + hit.m_damage.m_spirit + hit.m_damage.m_damage;
            
            // Magic Damage Multiplier for elementals
            float mult = BlightedConfigManager.MagicDamageMultiplier != null ? BlightedConfigManager.MagicDamageMultiplier.Value : 0.25f;
            // Falls back to 0.25 when the config entry is not bound; physical damage is never
            // scaled.
            float finalDamage = actualPhysicalDamage + (elementalDamage * mult);

            // Zero or negative totals, for example a purely elemental hit with a multiplier of 0,
            // change nothing and show no text.
            if (finalDamage <= 0) return;

            m_health -= finalDamage;
            if (m_nview != null && m_nview.GetZDO() != null)
            {
                // Writing health to the ZDO lets other peers read it in Update and lets Awake
                // restore it when the object reloads.
                m_nview.GetZDO().Set(ZDO_Health, m_health);
            }

            if (DamageText.instance != null)
            {
                // The number is shown at the impact point on the peer that applied the damage.
                DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, finalDamage, false);
            }

            if (BlightedConfigManager.DebugMode != null && BlightedConfigManager.DebugMode.Value)
            {
                Jotunn.Logger.LogInfo($"[BlightedHeart] Took {finalDamage:F1} damage. Health: {m_health:F0}/{m_maxHealth:F0}");
            }
            
            if (m_health <= 0f)
            {
                // Health is clamped to 0 and the dead flag set before OnDeath, so any hit arriving
                // during death handling returns early.
                m_health = 0f;
                m_isDead = true;
                OnDeath();
            }
        }

        /// <summary>
        /// The sender id is ignored; Damage repeats the attacker filter and owner check on the
        /// receiving peer.
        /// </summary>
        private void RPC_HandleDamage(long sender, HitData hit)
        {
            Damage(hit);
        }

        private void OnDeath()
        {
            Jotunn.Logger.LogInfo("[BlightedHeart] The Blighted World Heart has been destroyed!");
            
            // Loot spawns before the network object is destroyed, so the drop position is still
            // valid.
            DropLoot();
            
            // Broadcast death
            if (Player.m_localPlayer != null)
            {
                Player.MessageAllInRange(transform.position, 200f, MessageHud.MessageType.Center, "The Blighted World Heart has been purified!");
            }
            
            if (m_nview != null && m_nview.IsOwner())
            {
                // Only the owner may destroy the network object; the removal then reaches the
                // other peers.
                m_nview.Destroy();
            }
        }

        /// <summary>
        /// Rolls one drop per slot, with 3 slots plus one per extra player within 100 m. Example: 4
        /// players give 3 + 3 = 6 rolls; with nobody in range the count stays 1, giving 3 rolls.
        /// The biome must have a config entry even though its value is not read here.
        /// </summary>
        private void DropLoot()
        {
            if (!BlightedConfigManager.BiomeConfigs.TryGetValue(CurrentBiome, out var cfg)) return;
            
            int playerCount = 1;
            List<Player> playersInRange = new List<Player>();
            Player.GetPlayersInRange(transform.position, 100f, playersInRange);
            if (playersInRange.Count > 0) playerCount = playersInRange.Count;

            int baseDrops = 3;
            int extraDrops = playerCount - 1;
            int dropsMaxPlayer = baseDrops + extraDrops;
            // Keeps at least 3 drops if the player count ever yields a negative extra.
            if (dropsMaxPlayer < baseDrops) dropsMaxPlayer = baseDrops;
            
            bool hasWeapons = BlightedItemsManager.BiomeWeaponDrops.TryGetValue(CurrentBiome, out var weapons) && weapons.Count > 0;
            bool hasArmors = BlightedItemsManager.BiomeArmorDrops.TryGetValue(CurrentBiome, out var armors) && armors.Count > 0;

            if (!hasWeapons && !hasArmors)
            {
                return;
            }

            for (int i = 0; i < dropsMaxPlayer; i++)
            {
                // Reads as (roll above 0.5 and weapons exist) or no armor exists: with both pools
                // each roll is about even, and with only one pool every roll uses that pool.
                if (UnityEngine.Random.value > 0.5f && hasWeapons || !hasArmors)
                {
                    var pool = weapons;
                    // The integer Random.Range excludes its upper bound, so the index stays within
                    // the pool.
                    var item = pool[UnityEngine.Random.Range(0, pool.Count)];
                    SpawnDrop(item);
                }
                else if (hasArmors)
                {
                    var pool = armors;
                    var item = pool[UnityEngine.Random.Range(0, pool.Count)];
                    SpawnDrop(item);
                }
            }
        }

        /// <summary>
        /// Unknown prefab names are skipped silently; items appear 1 m above the heart, jittered
        /// within a 0.5 m sphere.
        /// </summary>
        private void SpawnDrop(string prefabName)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab != null)
            {
                Vector3 dropPos = transform.position + Vector3.up * 1.0f + UnityEngine.Random.insideUnitSphere * 0.5f;
                UnityEngine.Object.Instantiate(prefab, dropPos, Quaternion.identity);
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
        /// Needs m_nview from Awake to persist values. The wave timer is backdated by interval
        /// minus one second, so with 30 s the first wave comes about 1 second later.
        /// </summary>
        public void Initialize(Heightmap.Biome biome)
        {
            CurrentBiome = biome;
            if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDO_Biome, (int)biome);
            if (BlightedConfigManager.BiomeConfigs.TryGetValue(biome, out var cfg))
            {
                // A null WaveTimerSeconds entry falls back to the 30 second default.
                float waveVal = cfg.WaveTimerSeconds != null ? cfg.WaveTimerSeconds.Value : _waveInterval;
                _lastWaveTime = Time.time - (waveVal - 1f);
            }
            else
            {
                _lastWaveTime = Time.time - (_waveInterval - 1f);
            }
            if (BlightedConfigManager.BiomeConfigs.TryGetValue(biome, out var cfg2))
            {
                // Config HP replaces any saved maximum and refills health to full.
                m_maxHealth = cfg2.BossHP.Value;
                m_health = m_maxHealth;
                
                if (m_nview != null && m_nview.GetZDO() != null)
                {
                    // Both values are stored so Awake on reload and polling peers see the
                    // configured HP.
                    m_nview.GetZDO().Set(ZDO_Health, m_health);
                    m_nview.GetZDO().Set(ZDO_MaxHealth, m_maxHealth);
                }
            }
            
            // Apply custom visual distinctions based on the biome
            ApplyBiomeVisuals(biome);
        }

        private void ApplyBiomeVisuals(Heightmap.Biome biome)
        {
            // Without the include-inactive flag, renderers on inactive objects keep their old
            // colours.
            var renderers = GetComponentsInChildren<Renderer>();
            Color tint = GetBiomeColor(biome);
            
            foreach (var r in renderers)
            {
                if (r.material != null)
                {
                    // Reading r.material gives each renderer its own material instance, so the
                    // tint does not spread to other objects sharing the asset.
                    r.material.SetColor("_Color", tint);
                    if (r.material.HasProperty("_EmissionColor"))
                    {
                        // Emission is twice the tint and the keyword is enabled so shaders that
                        // support it glow.
                        r.material.SetColor("_EmissionColor", tint * 2.0f);
                        r.material.EnableKeyword("_EMISSION");
                    }
                }
            }
        }

        /// <summary>
        /// Biomes not listed come back white, leaving the tint neutral.
        /// </summary>
        private Color GetBiomeColor(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return new Color(0.2f, 0.8f, 0.2f); // Vibrant Nature Green
                case Heightmap.Biome.BlackForest: return new Color(0.5f, 0.1f, 0.8f); // Vile Purple
                case Heightmap.Biome.Swamp: return new Color(0.4f, 0.3f, 0.1f); // Decayed Brown
                case Heightmap.Biome.Mountain: return new Color(0.8f, 0.9f, 1.0f); // Cold White
                case Heightmap.Biome.Plains: return new Color(0.9f, 0.7f, 0.2f); // Sandy Yellow Gold
                case Heightmap.Biome.Mistlands: return new Color(0.3f, 0.1f, 0.5f); // Toxic Myst Purple
                case Heightmap.Biome.AshLands: return new Color(1f, 0.2f, 0f); // Burning orange-red
                case Heightmap.Biome.DeepNorth: return new Color(0.9f, 0.9f, 1f); // Stunning pale pure crystal white
                default: return Color.white;
            }
        }

        /// <summary>
        /// Splits work by ownership: non-owners only mirror shared state, while the owner runs
        /// thresholds and waves.
        /// </summary>
        private void Update()
        {
            if (m_nview == null || m_isDead) return;

            if (!m_nview.IsOwner())
            {
                // Poll ZDO for health and custom subboss cross-client syncing
                if (m_nview.GetZDO() != null)
                {
                    // Passing the current value as the default keeps local health if the key is
                    // absent.
                    m_health = m_nview.GetZDO().GetFloat(ZDO_Health, m_health);
                    m_maxHealth = m_nview.GetZDO().GetFloat(ZDO_MaxHealth, m_maxHealth);
                    
                    if (m_subBoss1 == null)
                    {
                        // FindInstance returns nothing until the sub-boss exists on this peer, so
                        // lookup repeats each frame while the reference is null.
                        ZDOID uid = m_nview.GetZDO().GetZDOID(ZDO_SubBoss1);
                        if (uid != ZDOID.None)
                        {
                            GameObject go = ZNetScene.instance.FindInstance(uid);
                            if (go) m_subBoss1 = go.GetComponent<Character>();
                        }
                    }
                    
                    if (m_subBoss2 == null)
                    {
                        ZDOID uid = m_nview.GetZDO().GetZDOID(ZDO_SubBoss2);
                        if (uid != ZDOID.None)
                        {
                            GameObject go = ZNetScene.instance.FindInstance(uid);
                            if (go) m_subBoss2 = go.GetComponent<Character>();
                        }
                    }
                }
                return;
            }

            // Thresholds are checked before waves, so a sub-boss can appear in the same frame as a
            // wave.
            CheckSubBossThresholds();
            HandleWaveSpawning();
        }

        /// <summary>
        /// Fires once the elapsed time exceeds the interval; with 30 s, a wave at t = 100 means the
        /// next one after t = 130.
        /// </summary>
        private void HandleWaveSpawning()
        {
            if (!BlightedConfigManager.BiomeConfigs.TryGetValue(CurrentBiome, out var biomeConfig)) return;

            float currentWaveInterval = biomeConfig.WaveTimerSeconds != null ? biomeConfig.WaveTimerSeconds.Value : _waveInterval;
            
            if (Time.time - _lastWaveTime > currentWaveInterval)
            {
                // The timer resets before spawning, so a wave that spawns nothing still waits a
                // full interval.
                _lastWaveTime = Time.time;
                SpawnWave();
            }
        }

        /// <summary>
        /// Tops the count of living mobs up to MaxEnemiesPerWave. Example: a limit of 5 with 2
        /// still alive spawns 3 more.
        /// </summary>
        private void SpawnWave()
        {
            if (!BlightedConfigManager.BiomeConfigs.TryGetValue(CurrentBiome, out var biomeConfig)) return;

            int maxEnemyLimit = biomeConfig.MaxEnemiesPerWave.Value;
            
            // Entries that were destroyed, lost their Character or died are removed so they stop
            // counting toward the limit.
            m_spawnedEnemies.RemoveAll(e => e == null || e.GetComponent<Character>() == null || e.GetComponent<Character>().IsDead());
            
            int allowedSpawns = maxEnemyLimit - m_spawnedEnemies.Count;
            if (allowedSpawns <= 0) return;

            string[] waveEnemies = GetWaveEnemiesForBiome(CurrentBiome); 
            if (waveEnemies.Length == 0) return;

            if (BlightedConfigManager.DebugMode.Value) Jotunn.Logger.LogInfo($"Attempting to spawn {allowedSpawns} wave enemies (Current: {m_spawnedEnemies.Count}/{maxEnemyLimit}) of type {string.Join(",", waveEnemies)} in {CurrentBiome}.");

            int successfulSpawns = 0;
            for (int i = 0; i < allowedSpawns; i++)
            {
                // Each slot picks a type at random with replacement, so one type may fill the
                // whole wave.
                string enemyToSpawn = waveEnemies[UnityEngine.Random.Range(0, waveEnemies.Length)];
                GameObject prefab = ZNetScene.instance.GetPrefab(enemyToSpawn);
                
                if (prefab != null)
                {
                    // A point within a 10 m sphere, dropped to the ground height when one is
                    // found, otherwise kept at the heart's height.
                    Vector3 spawnPos = transform.position + UnityEngine.Random.insideUnitSphere * 10f;
                    if (ZoneSystem.instance.GetSolidHeight(spawnPos, out float h, 1000))
                    {
                        spawnPos.y = h;
                    }
                    else
                    {
                        spawnPos.y = transform.position.y;
                    }

                    GameObject ghostMob = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                    // Tracked in memory on this peer only; the limit counts mobs this peer
                    // spawned.
                    m_spawnedEnemies.Add(ghostMob);
                    successfulSpawns++;
                    
                    foreach (var dropComp in ghostMob.GetComponentsInChildren<CharacterDrop>(true))
                    {
                        // Removing CharacterDrop means wave kills yield no loot.
                        UnityEngine.Object.Destroy(dropComp);
                    }

                    BaseAI ai = ghostMob.GetComponent<BaseAI>();
                    if (ai != null)
                    {
                        // Alerted mobs get the closest player within 50 m of their spawn point as
                        // a target when one exists.
                        ai.Alert();
                        
                        // Give it a target if near a player
                        Player target = Player.GetClosestPlayer(spawnPos, 50f);
                        if (target != null)
                        {
                            MonsterAI mai = ghostMob.GetComponent<MonsterAI>();
                            if(mai != null) mai.SetTarget(target.GetComponent<Character>());
                        }
                    }
                }
                else
                {
                    if (BlightedConfigManager.DebugMode.Value) Jotunn.Logger.LogWarning($"Wave enemy prefab {enemyToSpawn} not found in ZNetScene.");
                }
            }
            
            if (BlightedConfigManager.DebugMode.Value) Jotunn.Logger.LogInfo($"Successfully spawned {successfulSpawns} wave enemies.");

            // The announcement runs only when at least one mob appeared and the config enables it.
            if (successfulSpawns > 0 && BlightedConfigManager.EnableWaveAnnouncement.Value)
            {
                Player.MessageAllInRange(transform.position, 100f, BlightedConfigManager.WaveAnnouncementLocation.Value, "The Blighted World Heart cries out for the fallen...");
            }
        }

        private void CheckSubBossThresholds()
        {
            if (!BlightedConfigManager.BiomeConfigs.TryGetValue(CurrentBiome, out var biomeConfig)) return;

            // Ratio of current to max health. Example: 1000 of 2000 gives 0.5; with thresholds
            // 0.75 and 0.5, one large hit can trigger both sub-bosses in the same frame.
            float healthPercent = m_health / m_maxHealth;
            
            if (BlightedConfigManager.DebugMode.Value && Time.time - _lastLogTime > 5f)
            {
                _lastLogTime = Time.time;
                Jotunn.Logger.LogInfo($"Checking SubBoss thresholds. Current Health: {healthPercent:P0}. T1: {biomeConfig.SubBossThreshold1.Value:P0}, T2: {biomeConfig.SubBossThreshold2.Value:P0}. Spawned: {_subBoss1Spawned}, {_subBoss2Spawned}");
            }
            
            if (!_subBoss1Spawned && healthPercent <= biomeConfig.SubBossThreshold1.Value)
            {
                // The flag is set before spawning, so each threshold fires at most once per
                // instance even if the spawn fails.
                _subBoss1Spawned = true;
                SpawnSubBoss(1, biomeConfig.SubBoss1HP.Value);
            }
            
            if (!_subBoss2Spawned && healthPercent <= biomeConfig.SubBossThreshold2.Value)
            {
                _subBoss2Spawned = true;
                SpawnSubBoss(2, biomeConfig.SubBoss2HP.Value);
            }
        }

        /// <summary>
        /// The index picks which slot and ZDO key receive the new sub-boss; other values spawn it
        /// without tracking.
        /// </summary>
        private void SpawnSubBoss(int index, float maxHealth)
        {
            string subBossPrefabName = GetSubBossForBiome(CurrentBiome);
            if (BlightedConfigManager.DebugMode.Value) Jotunn.Logger.LogInfo($"Attempting to spawn subboss: {subBossPrefabName} for biome {CurrentBiome}");
            
            GameObject prefab = ZNetScene.instance.GetPrefab(subBossPrefabName);

            if (prefab != null)
            {
                // Spawns within 5 m, closer than wave mobs, using the same ground snap and
                // fallback.
                Vector3 spawnPos = transform.position + UnityEngine.Random.insideUnitSphere * 5f;
                if (ZoneSystem.instance.GetSolidHeight(spawnPos, out float h, 1000))
                {
                    spawnPos.y = h;
                }
                else
                {
                    spawnPos.y = transform.position.y;
                }

                GameObject ghostSubBoss = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                if (BlightedConfigManager.DebugMode.Value) Jotunn.Logger.LogInfo($"Successfully spawned subboss {subBossPrefabName}");
                // Scale is multiplied, so a prefab with a non-unit scale keeps its proportions.
                ghostSubBoss.transform.localScale *= 1.5f; // Make them stand out
                
                // Strip vanilla loot components
                foreach (var drop in ghostSubBoss.GetComponentsInChildren<CharacterDrop>(true))
                {
                    UnityEngine.Object.Destroy(drop);
                }
                // Also strip DropOnDestroy and SpawnOnDestroy components
                foreach (var comp in ghostSubBoss.GetComponentsInChildren<Component>(true))
                {
                    // Matching by type name removes these components without a compile-time
                    // reference to their types.
                    string typeName = comp.GetType().Name;
                    if (typeName == "DropOnDestroy" || typeName == "SpawnOnDestroy")
                    {
                        UnityEngine.Object.Destroy(comp);
                    }
                }

                var character = ghostSubBoss.GetComponent<Character>();
                if (character != null)
                {
                    character.SetLevel(3);
                    // Max health is set before current health so the sub-boss starts at full
                    // configured HP.
                    character.SetMaxHealth(maxHealth);
                    character.SetHealth(maxHealth);
                }

                // Add a marker component for sub-boss handling
                ghostSubBoss.AddComponent<BlightedSubBoss>();

                if (index == 1) 
                {
                    m_subBoss1 = character;
                    if (m_nview != null && m_nview.GetZDO() != null && character != null)
                    {
                        var subNview = character.GetComponent<ZNetView>();
                        if (subNview != null && subNview.GetZDO() != null)
                        {
                            // Storing the sub-boss ZDOID lets other peers find the same creature
                            // through Update's lookup.
                            m_nview.GetZDO().Set(ZDO_SubBoss1, subNview.GetZDO().m_uid);
                        }
                    }
                }
                else if (index == 2) 
                {
                    m_subBoss2 = character;
                    if (m_nview != null && m_nview.GetZDO() != null && character != null)
                    {
                        var subNview = character.GetComponent<ZNetView>();
                        if (subNview != null && subNview.GetZDO() != null)
                        {
                            m_nview.GetZDO().Set(ZDO_SubBoss2, subNview.GetZDO().m_uid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new array each call; names must match ZNetScene prefabs, and missing ones are
        /// logged in SpawnWave when debug mode is on.
        /// </summary>
        private string[] GetWaveEnemiesForBiome(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return new[] { "Boar", "Neck", "Greyling" }; 
                case Heightmap.Biome.BlackForest: return new[] { "Greydwarf", "Greydwarf_Elite", "Skeleton" }; 
                case Heightmap.Biome.Swamp: return new[] { "Draugr", "Blob", "Leech" }; 
                case Heightmap.Biome.Mountain: return new[] { "Wolf", "Hatchling" }; 
                case Heightmap.Biome.Plains: return new[] { "Goblin", "Deathsquito" }; 
                case Heightmap.Biome.Mistlands: return new[] { "Seeker", "SeekerBrood" }; 
                case Heightmap.Biome.AshLands: return new[] { "Charred_Melee", "Charred_Archer" };
                case Heightmap.Biome.DeepNorth: 
                    return new[] { "Wolf", "Hatchling" }; 
                default: return new[] { "Boar" };
            }
        }

        /// <summary>
        /// Picks one prefab name uniformly from the biome's list; biomes not listed fall back to a
        /// single-entry list.
        /// </summary>
        private string GetSubBossForBiome(Heightmap.Biome biome)
        {
            string[] subBosses;
            switch (biome)
            {
                case Heightmap.Biome.Meadows: subBosses = new[] { "Boar", "Neck" }; break;
                case Heightmap.Biome.BlackForest: subBosses = new[] { "Greydwarf_Elite", "Troll", "Skeleton_Poison" }; break;
                case Heightmap.Biome.Swamp: subBosses = new[] { "Draugr_Elite", "Wraith", "Abomination" }; break;
                case Heightmap.Biome.Mountain: subBosses = new[] { "Fenring", "StoneGolem" }; break; 
                case Heightmap.Biome.Plains: subBosses = new[] { "GoblinBrute", "GoblinShaman", "Lox" }; break;
                case Heightmap.Biome.Mistlands: subBosses = new[] { "SeekerBrute", "Seeker" }; break; 
                case Heightmap.Biome.AshLands: subBosses = new[] { "Morgen", "Charred_Melee" }; break;
                case Heightmap.Biome.DeepNorth: 
                    subBosses = new[] { "Fenring", "StoneGolem" }; break;
                default: subBosses = new[] { "Boar" }; break;
            }
            
            return subBosses[UnityEngine.Random.Range(0, subBosses.Length)];
        }
    }
}
