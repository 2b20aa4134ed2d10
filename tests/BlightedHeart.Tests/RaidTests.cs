/*
 * Drives whole raids through the game's own entry points and checks the outcomes: altar summoning
 * and its delay, how the Heart takes, replicates and rewards damage, timed waves, sub-bosses at
 * health thresholds, faction relations, the boss HUD layout and the sub-boss tint. All tests share
 * one running world, so every config value a test changes is set back in a finally block, and
 * Dispose removes the objects spawned during the test. Most tests build on the Summon, Hit, Kill,
 * Spawn and Reload helpers. Waits go through Frame.Step or Frame.Run, because spawns and HUD
 * changes appear on a later frame rather than inside the call that caused them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BlightedHeart.Tests
{
    /// <summary>
    /// The raid as the game drives them: a player offers at an altar, time passes
    /// in frames, hits come through IDestructible.Damage and Character.Damage, creatures die
    /// through OnDeath. Each test removes every networked object it brought into the world.
    /// </summary>
    [Collection("game")]
    public sealed class RaidTests : IDisposable
    {
        /// <summary>
        /// Short names for the two biomes these tests use.
        /// </summary>
        private const Heightmap.Biome Meadows = Heightmap.Biome.Meadows;
        private const Heightmap.Biome Mistlands = Heightmap.Biome.Mistlands;

        /// <summary>
        /// xUnit builds a new instance for each test, so this set holds the network views that
        /// existed before that test began; Dispose leaves exactly these in place.
        /// </summary>
        private readonly HashSet<ZNetView> _before = new HashSet<ZNetView>(Object.FindObjectsOfType<ZNetView>());

        /// <summary>
        /// Takes the shared fixture only so that xUnit ties this class to the running game; the
        /// tests reach the world through static instances.
        /// </summary>
        public RaidTests(GameFixture game) { }

        public void Dispose()
        {
            // A summon still waiting on its altar (a test that stopped early) would land in the next test.
            foreach (OfferingBowl altar in Object.FindObjectsOfType<OfferingBowl>())
                altar.StopAllCoroutines();
            // Every networked object this test added is removed, whatever it is: Hearts, summons,
            // sub-bosses, drops and spawned players.
            foreach (ZNetView view in Object.FindObjectsOfType<ZNetView>())
            {
                Player player = view.GetComponent<Player>();
                // The local player is kept even when it is missing from the snapshot, as every
                // other test acts through it.
                if (_before.Contains(view) || (player != null && player == Player.m_localPlayer)) continue;
                ZDO zdo = view.GetZDO();
                // Some tests hand objects to another peer, so this session takes ownership back
                // before destroying.
                if (zdo != null) zdo.SetOwner(ZDOMan.GetSessionID());
                ZNetScene.instance.Destroy(view.gameObject);
                // Unity's Destroy waits for the end of the frame; destroying immediately keeps
                // these objects out of the next test's FindObjectsOfType.
                Object.DestroyImmediate(view.gameObject);
            }
        }

        // ---- summon -----------------------------------------------------------------------------

        [Fact]
        public void Summon_EnoughOfferings_AwakenTheHeartAtTheSpawnPointAfterTheDelay()
        {
            // Lowers the Meadows summon amount to 2 so the altar needs two offerings; the old
            // value comes back in finally.
            var amount = BlightedConfigManager.BiomeConfigs[Meadows].AltarSummonAmount;
            int oldAmount = amount.Value;
            OfferingBowl altar = World.GetAltar(Meadows);
            Inventory inventory = Me.GetInventory();
            amount.Value = 2;
            try
            {
                // With one antler of two, the altar accepts the use, reports the shortfall and
                // leaves the antler in the inventory.
                Assert.True(altar.UseItem(Me, inventory.AddItem("HardAntler", 1)));
                Assert.Equal("Need 2 Hard Antler", MessageHud.instance.GetLastMessage());
                Assert.Equal(1, inventory.CountItems("HardAntler"));

                // The second antler completes the amount, and both antlers are taken.
                Assert.True(altar.UseItem(Me, inventory.AddItem("HardAntler", 1)));
                Assert.Equal(0, inventory.CountItems("HardAntler"));
                Assert.Equal("The Blighted World Heart awakens!", MessageHud.instance.GetLastMessage());
                // The spawn point is 10 m ahead and 2 m up; the Heart stands on the ground below it.
                Vector3 ground = altar.transform.position + new Vector3(0f, 0f, 10f);
                // The offering effect appears at the ground point as soon as the offering is
                // accepted.
                Assert.Contains(Object.FindObjectsOfType<ZNetView>(), v => v.name == "vfx_offering_start(Clone)" && v.transform.position == ground);

                // The Heart arrives between 7.9 and 8.1 seconds after the offering, not before.
                Frame.Run(7.9f);
                Assert.Empty(Object.FindObjectsOfType<BlightedWorldHeartAI>());
                Frame.Run(0.2f);
                BlightedWorldHeartAI heart = Assert.Single(Object.FindObjectsOfType<BlightedWorldHeartAI>());
                Assert.Equal("BlightedWorldHeart", ZNetView.GetPrefabName(heart.gameObject));
                // Exact position equality, so the Heart stands at the ground point computed above
                // with no offset.
                Assert.True(heart.transform.position == ground);
                // A fresh Meadows Heart starts at full health, 3450, the config's Boss HP.
                Assert.Equal((Meadows, 3450f, 3450f), (heart.CurrentBiome, heart.m_health, heart.m_maxHealth));
            }
            finally
            {
                amount.Value = oldAmount;
            }
        }

        [Fact]
        public void Summon_AnItemThatIsNotTheSummonItem_GoesToTheVanillaAltar()
        {
            // Trophies that are not the Blighted summon item get the game's own altar behaviour:
            // both are taken and Eikthyr spawns.
            OfferingBowl altar = World.GetAltar(Meadows);
            Assert.True(altar.UseItem(Me, Me.GetInventory().AddItem("TrophyDeer", 2)));
            Assert.Equal(0, Me.GetInventory().CountItems("TrophyDeer"));
            Assert.Single(Object.FindObjectsOfType<Character>(), c => c.name == "Eikthyr(Clone)");
            // Waiting past the summon delay shows that no Heart came as well.
            Frame.Run(8.1f);
            Assert.Empty(Object.FindObjectsOfType<BlightedWorldHeartAI>());
        }

        // ---- Heart combat -----------------------------------------------------------------------

        [Fact]
        public void HeartCombat_PlayerHitsTakeHealth_AReloadKeepsIt_AtZeroItDropsGearAndIsPurified()
        {
            // Slash 50 counts in full and fire 40 counts at the magic multiplier of 0.25, so 50 +
            // 10 = 60 is taken from 3450.
            BlightedWorldHeartAI heart = Summon();
            ItemDrop.ItemData weapon = new ItemDrop.ItemData();
            weapon.m_shared.m_damages.m_slash = 50f;
            weapon.m_shared.m_damages.m_fire = 40f;
            Attack attack = new Attack();
            attack.Start(Me, weapon);
            attack.DoMeleeAttack(heart.gameObject);
            Assert.Equal(3390f, heart.m_health);
            // The floating damage number shows the reduced 60, not the raw 90.
            Assert.Equal(60f, DamageText.instance.m_shown.Last().m_damage);

            // The ZDO is kept before Reload destroys the object, so the test can later check that
            // purification removed it.
            ZDO zdo = heart.m_nview.GetZDO();
            heart = Reload(heart).GetComponent<BlightedWorldHeartAI>();
            // Health, maximum and biome come back from the ZDO after the object is rebuilt.
            Assert.Equal((3390f, 3450f, Meadows), (heart.m_health, heart.m_maxHealth, heart.CurrentBiome));

            // 3390 is exactly what remains, so this hit brings the Heart to zero.
            heart.Damage(Hit(Me, 3390f));
            // With only the local player nearby, three pieces of Meadows gear drop.
            Assert.Equal(3, GearOnGround(Meadows));
            Assert.Equal("The Blighted World Heart has been purified!", MessageHud.instance.GetLastMessage());
            // The Heart is gone one frame later; == null uses Unity's check for destroyed objects.
            Frame.Step();
            Assert.True(heart == null);
            // Its ZDO is removed as well, so the Heart cannot return on a reload.
            Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
        }

        [Fact]
        public void HeartDamage_PhysicalCountsWhole_MagicAndPureAtTheMagicMultiplier()
        {
            // The multiplier is changed only after Summon and is restored in finally.
            var multiplier = BlightedConfigManager.MagicDamageMultiplier;
            float old = multiplier.Value;
            BlightedWorldHeartAI heart = Summon();
            multiplier.Value = 0.5f;
            try
            {
                // The physical types sum to 1+2+3+4+5 = 15 and count in full; fire, frost,
                // lightning, poison, spirit and the pure m_damage sum to 42 and count at 0.5,
                // which gives 3450 − 15 − 21 = 3414.
                HitData hit = new HitData
                {
                    m_damage = new HitData.DamageTypes
                    {
                        m_blunt = 1f, m_slash = 2f, m_pierce = 3f, m_chop = 4f, m_pickaxe = 5f,
                        m_fire = 2f, m_frost = 4f, m_lightning = 6f, m_poison = 8f, m_spirit = 10f, m_damage = 12f,
                    },
                };
                // An attacker is set so the hit passes the player-or-tamed rule tested below.
                hit.SetAttacker(Me);
                // A hit on a child collider goes through its forwarder to the one health pool.
                heart.transform.Find("hitarea").GetComponent<IDestructible>().Damage(hit);
                Assert.Equal(3450f - 15f - 42f * 0.5f, heart.m_health);
            }
            finally
            {
                multiplier.Value = old;
            }
        }

        [Fact]
        public void HeartDamage_CountsFromPlayersAndTamedCreaturesOnly()
        {
            BlightedWorldHeartAI heart = Summon();
            Humanoid boar = Spawn<Humanoid>("Boar", heart.transform.position + new Vector3(3f, 0f, 0f));
            // An untamed creature and a hit with no attacker both leave the Heart untouched.
            heart.Damage(Hit(boar, 100f));
            heart.Damage(Hit(null, 100f));
            Assert.Equal(3450f, heart.m_health);
            // Taming the same boar is enough for its next hit to count in full.
            boar.m_tamed = true;
            heart.Damage(Hit(boar, 100f));
            Assert.Equal(3350f, heart.m_health);
        }

        [Fact]
        public void HeartDamage_WhereAnotherPeerOwnsTheHeart_IsSentByRpcAndTakesEffectAtTheOwner()
        {
            BlightedWorldHeartAI heart = Summon();
            ZDO zdo = heart.m_nview.GetZDO();
            // Hands the Heart to a remote peer so this session no longer owns it; ownership goes
            // back to the server peer in finally.
            zdo.SetOwner(World.RemotePeerID);
            try
            {
                heart.Damage(Hit(Me, 100f));
                // The hit is queued as one RPC, and the local health does not change yet.
                Assert.Equal(1, ZNetView.QueuedRPCCount);
                Assert.Equal(3450f, heart.m_health);
                // Delivering the RPC applies the hit at the owner, which writes 3350 to
                // blighted_health in the ZDO; the local component then shows the same value.
                Assert.Equal(1, ZNetView.DeliverQueuedRPCs());
                Assert.Equal(3350f, zdo.GetFloat("blighted_health"));
                Assert.Equal(3350f, heart.m_health);
            }
            finally
            {
                zdo.SetOwner(World.ServerPeerID);
            }
        }

        [Fact]
        public void HeartLoot_IsThreePlusOneForEachFurtherPlayerWithin100m()
        {
            BlightedWorldHeartAI heart = Summon();
            Vector3 at = heart.transform.position;
            // The players at 60 m and 90 m count and the one at 150 m does not, so 3 + 2 pieces
            // drop.
            World.SpawnPlayer(at + new Vector3(60f, 0f, 0f), World.RemotePeerID);
            World.SpawnPlayer(at + new Vector3(0f, 0f, 90f), World.RemotePeerID);
            World.SpawnPlayer(at + new Vector3(150f, 0f, 0f), World.RemotePeerID);
            // A hit far above the maximum kills the Heart at once.
            heart.Damage(Hit(Me, 1e6f));
            Assert.Equal(3 + 2, GearOnGround(Meadows));
        }

        // ---- waves ------------------------------------------------------------------------------

        [Fact]
        public void Waves_ASecondAfterTheSpawn_TheBiomesCapOfCreaturesComesForTheClosestPlayer()
        {
            var location = BlightedConfigManager.WaveAnnouncementLocation;
            MessageHud.MessageType old = location.Value;
            // Announcements move to TopLeft so the test can check the setting is used; the old
            // location comes back in finally.
            location.Value = MessageHud.MessageType.TopLeft;
            try
            {
                BlightedWorldHeartAI heart = Summon();
                // There is no wave at the moment of the spawn; the first one comes within the next
                // 1.1 seconds.
                Assert.Empty(Summons());
                Frame.Run(1.1f);
                List<Character> wave = Summons();
                // Six creatures, the Meadows wave size, all drawn from the three listed prefabs.
                Assert.Equal(6, wave.Count);
                foreach (Character c in wave)
                {
                    Assert.Contains(ZNetView.GetPrefabName(c.gameObject), new[] { "Boar", "Neck", "Greyling" });
                    // Each is placed within 10 m of the Heart horizontally and on the ground at
                    // height 0.
                    Assert.True(Flat(c, heart) <= 10f && c.transform.position.y == 0f);
                    Assert.Equal(BlightedFaction.Value, c.m_faction);
                    // Summons carry no CharacterDrop component.
                    Assert.Null(c.GetComponent<CharacterDrop>());
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    // Each starts alerted and already targets the local player, who is the only
                    // player and so the closest.
                    Assert.True(ai.IsAlerted());
                    Assert.Same(Me, ai.GetTargetCreature());
                }
                // The last message shown must be the wave cry, at the chosen location.
                MessageHud.Shown shown = MessageHud.instance.m_shown.Last();
                Assert.Equal((MessageHud.MessageType.TopLeft, "The Blighted World Heart cries out for the fallen..."), (shown.m_type, shown.m_text));
            }
            finally
            {
                location.Value = old;
            }
        }

        [Fact]
        public void Waves_TheNextTimerReplacesAKilledMember_LivingOnesAreNotDoubled()
        {
            Summon();
            Frame.Run(1.1f);
            List<Character> first = Summons();
            // One member of the first wave is killed.
            Kill(first[0]);
            // Seven seconds later the gap is still open.
            Frame.Run(7f);
            Assert.Equal(5, Summons().Count);
            // 1.2 seconds more brings the wave back to six, and five of them are the same
            // creatures as before: only the dead slot is filled, and nothing is added for the
            // living.
            Frame.Run(1.2f);
            List<Character> now = Summons();
            Assert.Equal(6, now.Count);
            Assert.Equal(5, now.Intersect(first).Count());
        }

        // ---- sub-bosses -------------------------------------------------------------------------

        [Fact]
        public void SubBoss_AtHalfHealth_OneRegisteredSubBossComes_AndNotAgainAfterAReload()
        {
            BlightedWorldHeartAI heart = Summon();
            // 1725 is half of 3450, the first threshold.
            heart.Damage(Hit(Me, 1725f));
            // The sub-boss appears on the next frame, not inside the Damage call.
            Frame.Step();
            BlightedSubBoss sub = Assert.Single(Object.FindObjectsOfType<BlightedSubBoss>());
            Character c = sub.m_character;
            ZDO zdo = c.m_nview.GetZDO();
            Assert.Equal("BlightedSB_Rootstalker", ZNetView.GetPrefabName(sub.gameObject));
            // It stands within 5 m of the Heart horizontally, on the ground.
            Assert.True(Flat(c, heart) <= 5f && c.transform.position.y == 0f);
            // Its level comes from the Sub-Boss Level setting, and it starts at full health of
            // 862.5.
            Assert.Equal((BlightedConfigManager.SubBossLevel.Value, 862.5f, 862.5f), (c.GetLevel(), c.GetMaxHealth(), c.GetHealth()));
            // Its ZDO carries the summoned mark, a stealth exemption flag and the biome as an int.
            Assert.Equal((1, 1, (int)Meadows), (zdo.GetInt(BlightedWorldHeartAI.ZDO_Summoned), zdo.GetInt("SoMStealthExempt"), zdo.GetInt(BlightedSubBosses.ZdoBiome)));
            // The Heart stores the sub-boss's ZDO id under blighted_subboss1, which is how it
            // finds the sub-boss again.
            Assert.Equal(zdo.m_uid, heart.m_nview.GetZDO().GetZDOID("blighted_subboss1"));

            // After a reload and one frame, the Heart links back to the same character instead of
            // spawning a second sub-boss.
            heart = Reload(heart).GetComponent<BlightedWorldHeartAI>();
            Frame.Step();
            Assert.Single(Object.FindObjectsOfType<BlightedSubBoss>());
            Assert.Same(c, heart.m_subBoss1);
        }

        [Fact]
        public void SubBoss_OneHitPastBothThresholds_BringsBoth()
        {
            BlightedWorldHeartAI heart = Summon();
            // 3000 leaves 450 of 3450, which passes both the half threshold and the lower one in a
            // single hit.
            heart.Damage(Hit(Me, 3000f));
            Frame.Step();
            // Both sub-bosses come on the next frame; the second has 1437.5 HP, and its id is
            // stored under blighted_subboss2.
            Assert.Equal(2, Object.FindObjectsOfType<BlightedSubBoss>().Length);
            Assert.Equal((862.5f, 1437.5f), (heart.m_subBoss1.GetMaxHealth(), heart.m_subBoss2.GetMaxHealth()));
            Assert.Equal(heart.m_subBoss2.GetZDOID(), heart.m_nview.GetZDO().GetZDOID("blighted_subboss2"));
        }

        // ---- sub-boss rules ---------------------------------------------------------------------

        [Fact]
        public void SubBossDamage_FireIsScaledByTheMagicMultiplier_SlashIsNot()
        {
            Character sub = SpawnSubBoss(Summon());
            // An ordinary Greydwarf_Elite stands beside the sub-boss for comparison.
            Character elite = Spawn<Character>("Greydwarf_Elite", sub.transform.position + new Vector3(3f, 0f, 0f));
            sub.Damage(Hit(Me, 50f, 40f));
            elite.Damage(Hit(Me, 50f, 40f));
            // The sub-boss loses 50 slash plus 40 fire × 0.25 = 60 and is left at 802.5; the elite
            // loses all 90, going from 300 to 210.
            Assert.Equal(862.5f - 50f - 40f * 0.25f, sub.GetHealth());
            Assert.Equal(300f - 90f, elite.GetHealth());
        }

        [Fact]
        public void SubBossAttack_PastTheBiomeCapHitsAtMultiplierTimesCap_AnUnstampedCreatureAtTheGameFactor()
        {
            var multiplier = BlightedConfigManager.SubBossDamageMultiplier;
            float old = multiplier.Value;
            // Set to 1.5 so both the cap and the multiplier show in the numbers; the old value
            // comes back in finally.
            multiplier.Value = 1.5f;
            try
            {
                Humanoid sub = (Humanoid)SpawnSubBoss(Summon());
                Vector3 at = sub.transform.position + new Vector3(3f, 0f, 0f);
                Humanoid wolf = Spawn<Humanoid>("Wolf", at);
                // The wolf has no sub-boss stamp, so it uses the game's own level factor.
                wolf.SetLevel(3);
                // A training dummy takes the swings, so the damage is read off its health.
                Character dummy = Spawn<Character>("TrainingDummy", at);
                ItemDrop.ItemData sword = BaseItem("SwordBronze"), club = BaseItem("Club");
                // Pins the base sword and club damages that the expected values below are built
                // from.
                Assert.Equal((32f, 12f), (sword.m_shared.m_damages.m_slash, club.m_shared.m_damages.m_blunt));
                Assert.Equal(1.5f * 20f, Swing(sub, sword, dummy));  // Meadows cap 20
                Assert.Equal(1.5f * 12f, Swing(sub, club, dummy));   // under the cap
                Assert.Equal(2f * 32f, Swing(wolf, sword, dummy));   // level 3: 1 + 2 * 0.5
            }
            finally
            {
                multiplier.Value = old;
            }
        }

        [Fact]
        public void Deaths_ASubBossDropsGearByTheChance_ASummonDropsNothing_AnOrdinaryCreatureKeepsItsDrops()
        {
            // The gear drop chance is set to 1 and then to 0, so each sub-boss death has a fixed
            // result.
            var chance = BlightedConfigManager.SubBossGearDropChance;
            float old = chance.Value;
            BlightedWorldHeartAI heart = Summon();
            heart.Damage(Hit(Me, 3000f));
            Frame.Step();
            try
            {
                chance.Value = 1f;
                // At chance 1, the first sub-boss drops one piece of Meadows gear.
                Kill(heart.m_subBoss1);
                Assert.Equal(1, GearOnGround(Meadows));
                chance.Value = 0f;
                // At chance 0, the second drops nothing, so the count stays at one.
                Kill(heart.m_subBoss2);
                Assert.Equal(1, GearOnGround(Meadows));
            }
            finally
            {
                chance.Value = old;
            }

            Vector3 at = heart.transform.position + new Vector3(5f, 0f, 0f);
            // Two boars at the same spot; only one gets the summoned mark.
            Humanoid summon = Spawn<Humanoid>("Boar", at), plain = Spawn<Humanoid>("Boar", at);
            summon.m_nview.GetZDO().Set(BlightedWorldHeartAI.ZDO_Summoned, 1);  // as the Heart marks its summons
            // The marked boar's death leaves no trophy, while the plain boar's leaves exactly one.
            Kill(summon);
            Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.name == "TrophyBoar(Clone)");
            Kill(plain);
            Assert.Single(Object.FindObjectsOfType<ItemDrop>(), d => d.name == "TrophyBoar(Clone)");
        }

        // ---- faction ----------------------------------------------------------------------------

        [Fact]
        public void Faction_SummonsAreBlightedMonstersUnlessTamed_AndKeepItAfterAReload()
        {
            Summon();
            Frame.Run(1.1f);
            Character summon = Summons()[0];
            // A wave summon has the Blighted faction and counts as a monster faction.
            Assert.True(BlightedFaction.Is(summon));
            Assert.True(summon.IsMonsterFaction(0f));
            // Taming alone turns the monster check off; the summon is untamed again first, so the
            // reload tests the stored faction and not taming.
            summon.m_tamed = true;
            Assert.False(summon.IsMonsterFaction(0f));
            summon.m_tamed = false;
            // Reload rebuilds the summon from its ZDO, and it keeps the Blighted faction.
            Assert.Equal(BlightedFaction.Value, Reload(summon).GetComponent<Character>().m_faction);
        }

        [Fact]
        public void Faction_ABlightedSummonIsTheEnemyOfEveryOtherFactionButTrainingDummies()
        {
            Summon();
            Frame.Run(1.1f);
            List<Character> wave = Summons();
            Vector3 at = wave[0].transform.position + new Vector3(3f, 0f, 0f);
            // A boar, a greyling and a training dummy are placed next to the wave, none of them in
            // the Blighted faction.
            Character boar = Spawn<Character>("Boar", at), greyling = Spawn<Character>("Greyling", at);
            Character dummy = Spawn<Character>("TrainingDummy", at);
            // Hostility must hold in both directions against the boar, the greyling and the
            // player.
            foreach (Character other in new[] { boar, greyling, Me })
                Assert.True(BaseAI.IsEnemy(wave[0], other) && BaseAI.IsEnemy(other, wave[0]), other.name);
            // Training dummies are left out of this, in both directions.
            Assert.False(BaseAI.IsEnemy(wave[0], dummy) || BaseAI.IsEnemy(dummy, wave[0]));
            // Two summons from the same wave are not enemies, and the game's own relation between
            // boar and greyling is unchanged.
            Assert.False(BaseAI.IsEnemy(wave[0], wave[1]));
            Assert.False(BaseAI.IsEnemy(boar, greyling));
        }

        [Fact]
        public void Faction_WithUseBlightedFactionOff_NobodyJoins()
        {
            var use = BlightedConfigManager.UseBlightedFaction;
            // The faction is switched off, and finally sets it back to true.
            use.Value = false;
            try
            {
                BlightedWorldHeartAI heart = Summon();
                Frame.Run(1.1f);
                heart.Damage(Hit(Me, 3000f));
                Frame.Step();
                // Waves and sub-bosses still spawn in full, but no character in the world has the
                // Blighted faction.
                Assert.Equal(6, Summons().Count);
                Assert.Equal(2, Object.FindObjectsOfType<BlightedSubBoss>().Length);
                Assert.DoesNotContain(Object.FindObjectsOfType<Character>(), BlightedFaction.Is);
            }
            finally
            {
                use.Value = true;
            }
        }

        // ---- HUD --------------------------------------------------------------------------------

        [Fact]
        public void Hud_NearTheHeart_ShowsItsBarAndOneForEachLivingSubBoss_HidesBeyond100m()
        {
            BlightedWorldHeartAI heart = Summon();
            heart.Damage(Hit(Me, 1725f));
            Frame.Step();
            // The boss HUD sits under the game's Hud root under a fixed name.
            Transform ui = Hud.instance.m_rootObject.transform.Find("BlightedCustomBossUI");
            Assert.True(ui.gameObject.activeSelf);
            Image fill = Bar("MainBossBar").Find("Fill").GetComponent<Image>();
            // The main bar's fill is green, and its x scale is the health fraction: 1725 of 3450 =
            // 0.5.
            Assert.Equal(new Color(0.2f, 0.8f, 0.2f), fill.color);
            Assert.Equal(0.5f, fill.transform.localScale.x);
            Assert.Equal("Blighted World Heart", Name("MainBossBar"));
            // Only the first sub-boss is alive, so only its bar shows.
            Assert.True(Bar("SubBoss1Bar").gameObject.activeSelf);
            Assert.Equal("Blighted Rootstalker", Name("SubBoss1Bar"));
            Assert.False(Bar("SubBoss2Bar").gameObject.activeSelf);

            Vector3 home = Me.transform.position;
            // The player moves 101 m along z, just past the 100 m range.
            Me.transform.position = heart.transform.position + new Vector3(0f, 0f, 101f);
            try
            {
                // The HUD hides on the next frame; the player is put back in finally.
                Frame.Step();
                Assert.False(ui.gameObject.activeSelf);
            }
            finally
            {
                Me.transform.position = home;
            }
        }

        [Fact]
        public void Hud_BarsAreLaidOutByWhoIsAlive_AndHideWhenAllAreDead()
        {
            BlightedWorldHeartAI heart = Summon();
            heart.Damage(Hit(Me, 1725f));
            Frame.Step();
            Character first = heart.m_subBoss1;
            // With one living sub-boss, its bar is centred at (0, −50), 250 wide, with font size
            // 20.
            AssertBar("SubBoss1Bar", 0f, -50f, 250f, 20);

            heart.Damage(Hit(Me, 1100f));  // 625 of 3450: under 20 %
            Frame.Step();
            Character second = heart.m_subBoss2;
            // With two sub-bosses, the bars move to x −200 and 200 and keep their size.
            AssertBar("SubBoss1Bar", -200f, -50f, 250f, 20);
            AssertBar("SubBoss2Bar", 200f, -50f, 250f, 20);

            // The Heart dies: its bar hides, and both sub-boss bars move up to y 0.
            heart.Damage(Hit(Me, 1e6f));
            Frame.Step();
            Assert.False(Bar("MainBossBar").gameObject.activeSelf);
            AssertBar("SubBoss1Bar", -200f, 0f, 250f, 20);
            AssertBar("SubBoss2Bar", 200f, 0f, 250f, 20);

            // With one sub-boss left, its bar takes the centre at (0, 0) and grows to width 600
            // and font size 24.
            Kill(first);
            Frame.Step();
            Assert.False(Bar("SubBoss1Bar").gameObject.activeSelf);
            AssertBar("SubBoss2Bar", 0f, 0f, 600f, 24);

            Kill(second);
            Frame.Step();
            // Once all are dead, the whole container is hidden, not just the bars.
            Assert.False(Bar("SubBoss1Bar").parent.gameObject.activeSelf);
        }

        // ---- look -------------------------------------------------------------------------------

        [Fact]
        public void Look_AStampedSubBossTakesItsBiomeTintOnce_ParticlesExcepted()
        {
            // A Mistlands Heart brings the Broodhusk sub-boss.
            Character sub = SpawnSubBoss(Summon(Mistlands));
            Assert.Equal("BlightedSB_Broodhusk", ZNetView.GetPrefabName(sub.gameObject));
            Frame.Step();
            Color own = new Color(0.8f, 0.7f, 0.6f), tint = new Color(0.3f, 0.1f, 0.5f).linear;  // the Heart's Mistlands colour
            // The expected tint multiplies each channel of the body's own colour by the linear
            // form of the Heart's colour; for red, that is 0.8 × the linear value of 0.3.
            Color tinted = new Color(own.r * tint.r, own.g * tint.g, own.b * tint.b);
            AssertColor(tinted, Body(sub).sharedMaterial.color);
            // Half a second later the colour is the same, so the tint is not applied again each
            // frame.
            Frame.Run(0.5f);
            AssertColor(tinted, Body(sub).sharedMaterial.color);
            // Particle renderers keep their white material.
            AssertColor(Color.white, sub.GetComponentInChildren<ParticleSystemRenderer>(true).sharedMaterial.color);
        }

        [Fact]
        public void Look_OnADedicatedServer_NothingIsTinted()
        {
            // Restarts the world in dedicated mode; finally goes back to player-hosted and lets a
            // frame pass, so the other tests get their usual world.
            World.Start(WorldMode.Dedicated);
            try
            {
                Frame.Step();
                // A player is spawned 5 m before the Mistlands altar to make the offering and hit
                // the Heart.
                Player visitor = World.SpawnPlayer(World.AltarPosition(Mistlands) + new Vector3(0f, 0f, -5f));
                Character sub = SpawnSubBoss(Summon(Mistlands, visitor), visitor);
                // The biome stamp is still written to the sub-boss's ZDO.
                Assert.Equal((int)Mistlands, sub.m_nview.GetZDO().GetInt(BlightedSubBosses.ZdoBiome));
                Frame.Run(0.5f);
                // Yet the body keeps its own colour, untouched.
                AssertColor(new Color(0.8f, 0.7f, 0.6f), Body(sub).sharedMaterial.color);
            }
            finally
            {
                World.Start(WorldMode.PlayerHosted);
                Frame.Step();
            }
        }

        // ---- helpers ----------------------------------------------------------------------------

        private static Player Me => Player.m_localPlayer;

        /// <summary>Offers the biome's summon item at its altar and waits the altar's delay.</summary>
        private static BlightedWorldHeartAI Summon(Heightmap.Biome biome = Meadows, Humanoid user = null)
        {
            // Defaults to the local player.
            user = user ?? Me;
            // Adds one of the biome's configured summon items and offers it at that biome's altar.
            ItemDrop.ItemData item = user.GetInventory().AddItem(BlightedConfigManager.BiomeConfigs[biome].AltarSummonItem.Value, 1);
            Assert.True(World.GetAltar(biome).UseItem(user, item));
            // 8.1 s covers the delay seen in the summon test, where the Heart is still absent at
            // 7.9 s.
            Frame.Run(8.1f);
            return Assert.Single(Object.FindObjectsOfType<BlightedWorldHeartAI>());
        }

        /// <summary>Hits the Heart down to its first threshold; returns the sub-boss that comes.</summary>
        private static Character SpawnSubBoss(BlightedWorldHeartAI heart, Character attacker = null)
        {
            // Half the maximum reaches the first threshold; the attacker defaults to the local
            // player so the hit counts.
            heart.Damage(Hit(attacker ?? Me, heart.m_maxHealth * 0.5f));
            // Sub-bosses come one frame after the hit.
            Frame.Step();
            Assert.NotNull(heart.m_subBoss1);
            return heart.m_subBoss1;
        }

        /// <summary>
        /// Only slash and fire are set; on the Heart, slash counts in full and fire at the magic
        /// multiplier.
        /// </summary>
        private static HitData Hit(Character attacker, float slash, float fire = 0f)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// 1e7 is beyond any health used in these tests; the local player is the attacker, so the
        /// Heart's player rule is met.
        /// </summary>
        private static void Kill(Character c) => c.Damage(Hit(Me, 1e7f));

        /// <summary>
        /// Instantiates the prefab directly at the given point, with no rotation.
        /// </summary>
        private static T Spawn<T>(string prefab, Vector3 at) where T : Component
            => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

        /// <summary>Unloads the object and re-creates it from its ZDO, as after a reload.</summary>
        private static GameObject Reload(Component c)
        {
            // The ZDO is read first; DestroyImmediate removes the object but not its ZDO, and
            // CreateObject then builds a new object from that ZDO.
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
            Object.DestroyImmediate(c.gameObject);
            return ZNetScene.instance.CreateObject(zdo);
        }

        /// <summary>The living creatures marked as the Heart's summons, sub-bosses aside.</summary>
        private static List<Character> Summons() => Object.FindObjectsOfType<Character>()
            .Where(c => c.GetComponent<BlightedSubBoss>() == null && c.m_nview.GetZDO() != null
                && c.m_nview.GetZDO().GetInt(BlightedWorldHeartAI.ZDO_Summoned) == 1 && !c.IsDead())
            .ToList();

        private static int GearOnGround(Heightmap.Biome biome)
        {
            // Names of every weapon and armor variant that drops in the biome; ItemDrops are
            // matched by prefab name, so "(Clone)" suffixes do not matter.
            var gear = new HashSet<string>(BlightedItemsManager.BiomeWeaponDrops[biome].Concat(BlightedItemsManager.BiomeArmorDrops[biome]));
            return Object.FindObjectsOfType<ItemDrop>().Count(d => gear.Contains(ZNetView.GetPrefabName(d.gameObject)));
        }

        /// <summary>
        /// Base item data taken straight from the ObjectDB prefab.
        /// </summary>
        private static ItemDrop.ItemData BaseItem(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

        /// <summary>One melee swing; returns the health the target lost.</summary>
        private static float Swing(Humanoid attacker, ItemDrop.ItemData weapon, Character target)
        {
            // Health is read right after StartAttack, so the swing must land within that call to
            // give a non-zero result.
            float before = target.GetHealth();
            attacker.EquipItem(weapon);
            Assert.True(attacker.StartAttack(target));
            return before - target.GetHealth();
        }

        private static float Flat(Component a, Component b)
        {
            // Horizontal distance only, since the tests check height separately.
            Vector3 d = a.transform.position - b.transform.position;
            return Mathf.Sqrt(d.x * d.x + d.z * d.z);
        }

        /// <summary>
        /// Bars are found by name under the HUD container.
        /// </summary>
        private static Transform Bar(string name) => Hud.instance.m_rootObject.transform.Find("BlightedCustomBossUI").Find(name);

        private static string Name(string bar) => Bar(bar).Find("NameText").GetComponent<Text>().text;

        private static void AssertBar(string name, float x, float y, float width, int fontSize)
        {
            RectTransform bar = (RectTransform)Bar(name);
            // Both the container and the bar must be active.
            Assert.True(bar.parent.gameObject.activeSelf && bar.gameObject.activeSelf, name);
            Assert.Equal((x, y, width, fontSize), (bar.anchoredPosition.x, bar.anchoredPosition.y, bar.sizeDelta.x, bar.Find("NameText").GetComponent<Text>().fontSize));
        }

        /// <summary>
        /// The first skinned mesh renderer, inactive ones included.
        /// </summary>
        private static Renderer Body(Component c) => c.GetComponentInChildren<SkinnedMeshRenderer>(true);

        private static void AssertColor(Color expected, Color actual)
        {
            // Allows 1e-5 per channel, since the tint is a product of floats and a linear
            // conversion.
            Assert.True(Mathf.Abs(expected.r - actual.r) < 1e-5f && Mathf.Abs(expected.g - actual.g) < 1e-5f
                && Mathf.Abs(expected.b - actual.b) < 1e-5f && Mathf.Abs(expected.a - actual.a) < 1e-5f, expected + " != " + actual);
        }
    }
}
