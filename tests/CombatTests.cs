/*
 * Drives a running host match through combat and support structures and checks the outcomes in
 * numbers. Each test starts the match, using StartRecordedMatch when it needs per-hit data, and
 * places structures with Build through the server's placement call. It then spawns Golem monsters
 * at set offsets, advances time with Driver.Step or Driver.Wait, and reads health lost via Lost,
 * the hits list, the core's shield, chat and screen text. The hits list fills only after
 * StartRecordedMatch adds its TakeDamage hook. FinalStats kills the core, so tests call it only as
 * their last check.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2BaseDefense;
using StandIn;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so hits starts empty each time; the HostTest
    /// constructor also resets the Driver and seeds Unity's random generator with 1234.
    /// </summary>
    public class CombatTests : HostTest
    {
        /// <summary>
        /// Where the turrets stand: 40 m off the origin on both axes, away from the core, which
        /// LoadingAndStartTests finds at the origin. Targets are placed as offsets from here.
        /// </summary>
        private static readonly Vector3 T = new Vector3(-40f, 0f, -40f);
        /// <summary>
        /// One entry per TakeDamage call: the body hit, and the damage and type as the attacker
        /// sent them.
        /// </summary>
        private readonly List<(HealthComponent victim, float damage, DamageType type)> hits = new List<(HealthComponent, float, DamageType)>();

        /// <summary>The match, then every hit recorded as it arrives (before the plug-in's rules).</summary>
        private void StartRecordedMatch(int players = 1)
        {
            StartMatch(players);
            // The hook goes on after StartMatch, so hits taken while the match sets up are not
            // recorded. Self is added before orig runs, so a hit that orig then reduces or refuses
            // is still listed with its full damage.
            On.RoR2.HealthComponent.TakeDamage += (orig, self, info) => { hits.Add((self, info.damage, info.damageType)); orig(self, info); };
        }

        private static CharacterBody Golem(Vector3 at, float hp = 1000f)
        {
            // Spawns the Golem master from its addressable prefab on the Monster team and takes
            // the body it created.
            CharacterBody body = new MasterSummon
            {
                masterPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Golem/GolemMaster.prefab").WaitForCompletion(),
                position = at,
                teamIndexOverride = TeamIndex.Monster
            }.Perform().GetBody();
            body.baseMaxHealth = hp;
            // Changing baseMaxHealth alone leaves maxHealth as it was until RecalculateStats.
            // Health is set afterwards so the golem starts full at the new value and Lost reads 0.
            body.RecalculateStats();
            body.healthComponent.health = hp;
            return body;
        }

        /// <summary>Placed as the player's click does on a host, paid from money given for it.</summary>
        private static BuildableStructure Build(BuildableId id, Vector3 at, float yaw = 0f)
        {
            // Enough money for the placement, so no test depends on the starting 200 or on prices.
            Local.GiveMoney(1000);
            BuildingServerManager.ServerPlaceStructure(Local, id, at, Quaternion.Euler(0f, yaw, 0f));
            // Last, so the newest of that kind is returned when a test builds several, as the
            // repair test does with two walls; the filter keeps the core out.
            return Manager.ActiveStructures.Last(s => s.Id == id && !s.IsEnergyCore);
        }

        /// <summary>
        /// Health lost from full: a body with maxHealth 1000 and health 970 gives 30.
        /// </summary>
        private static float Lost(CharacterBody body) => body.maxHealth - body.healthComponent.health;
        /// <summary>
        /// The core body's health; its separate shield is read from Manager.CoreShield.
        /// </summary>
        private static HealthComponent CoreHealth => Manager.EnergyCoreBodyObject.GetComponent<HealthComponent>();

        /// <summary>
        /// A direct hit with no projectile, aim or damage type set, credited to the attacker's
        /// object as both attacker and inflictor, so checks on the attacker see that body.
        /// </summary>
        private static void Hit(CharacterBody attacker, HealthComponent victim, float damage)
            => victim.TakeDamage(new DamageInfo { attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = damage });

        /// <summary>The match's stats as the defeat sends them: the core is killed.</summary>
        private static NetSyncGameOverStats FinalStats()
        {
            // Killing the core's master outright ends the match in defeat. The one Step lets the
            // stats message be handled so GameOverStatsUI.LocalStats holds it.
            CoreHealth.body.master.TrueKill();
            Driver.Step();
            return GameOverStatsUI.LocalStats;
        }

        /// <summary>
        /// Per turret: its damage multiplier over the turret body's damage, how many of the six
        /// golems it should hurt in 1 s, and one damage type that at least one of its hits must
        /// carry.
        /// </summary>
        [Theory]
        [InlineData(BuildableId.RocketTurret, 3.5f, 1, DamageType.Generic)]
        [InlineData(BuildableId.MortarTurret, 4.2f, 3, DamageType.IgniteOnHit)]
        [InlineData(BuildableId.LaserTurret, 4.8f, 1, DamageType.SlowOnHit)]
        [InlineData(BuildableId.TeslaTurret, 1.9f, 5, DamageType.Generic)]
        [InlineData(BuildableId.FlameTurret, 0.42f, 1, DamageType.IgniteOnHit)]
        public void TurretsFireTheirOwnWeaponAtTheNearestEnemy(BuildableId id, float multiplier, int victims, DamageType type)
        {
            StartRecordedMatch();
            BuildableStructure turret = Build(id, T);
            // A line of six, 4 m apart: the tesla bounces along five, the mortar's 8.5 m blast takes three.
            CharacterBody[] line = Enumerable.Range(0, 6).Select(k => Golem(T + new Vector3(-10f, 0f, 4f * k))).ToArray();

            // The first golem is 10 m off on x and golem k is sqrt(100 + 16k²) m away, so line[0]
            // is always the nearest; k = 1 is at about 10.8 m.
            Driver.Wait(1f);

            // Rocket, laser and flame hurt one golem each; the other counts are the ones given in
            // the comment above.
            Assert.Equal(victims, line.Count(b => Lost(b) > 0f));
            Assert.True(Lost(line[0]) > 0f);
            // Every recorded hit must equal the turret's damage times the multiplier to 3
            // decimals. For the flame turret that is 0.42 of its body damage per hit.
            Assert.All(hits, h => Assert.Equal(turret.Body.damage * multiplier, h.damage, 3));
            // Contains rather than All, so other hits may carry other types.
            Assert.Contains(hits, h => h.type == type);
        }

        /// <summary>
        /// Range in metres per turret, checked 0.5 m outside and then 0.5 m inside.
        /// </summary>
        [Theory]
        [InlineData(BuildableId.RocketTurret, 65f)]
        [InlineData(BuildableId.MortarTurret, 95f)]
        [InlineData(BuildableId.LaserTurret, 80f)]
        [InlineData(BuildableId.TeslaTurret, 32f)]
        [InlineData(BuildableId.FlameTurret, 21f)]
        public void ATurretReachesAsFarAsItsRange(BuildableId id, float range)
        {
            StartRecordedMatch();
            Build(id, T);
            // At the search's height, so the range is the plain distance.
            CharacterBody golem = Golem(T + new Vector3(range + 0.5f, 1.4f, 0f));
            // First placed 0.5 m past the range on +x, for example 65.5 m for the rocket turret;
            // it must take nothing in 2 s.
            Driver.Wait(2f);
            Assert.Equal(0f, Lost(golem));

            // Then moved to the opposite side, 0.5 m inside the range (64.5 m for the rocket
            // turret), and given 5 s, which leaves time for slower shots such as the mortar's to
            // land.
            TeleportHelper.TeleportBody(golem, T + new Vector3(-(range - 0.5f), 1.4f, 0f));
            Driver.Wait(5f);
            Assert.True(Lost(golem) > 0f);
        }

        /// <summary>
        /// Two golems: near at 10 m with 500 health, far at 20 m with 1000. nearIsHit says which
        /// one the turret should pick.
        /// </summary>
        [Theory]
        [InlineData(BuildableId.RocketTurret, true)]
        [InlineData(BuildableId.LaserTurret, false)]
        public void TheLaserPicksTheHealthiestEnemyAndOthersTheNearest(BuildableId id, bool nearIsHit)
        {
            StartRecordedMatch();
            Build(id, T);
            CharacterBody near = Golem(T + new Vector3(-10f, 0f, 0f), 500f);
            CharacterBody far = Golem(T + new Vector3(0f, 0f, -20f), 1000f);

            // Only 0.1 s, so just the first pick has taken damage and the other must still be at
            // full health.
            Driver.Wait(0.1f);

            Assert.Equal(nearIsHit, Lost(near) > 0f);
            Assert.Equal(!nearIsHit, Lost(far) > 0f);
        }

        /// <summary>
        /// Whether the golem, 10 m away behind a tall wall, is hurt within 2 s.
        /// </summary>
        [Theory]
        [InlineData(BuildableId.RocketTurret, false)]
        [InlineData(BuildableId.TeslaTurret, false)]
        [InlineData(BuildableId.MortarTurret, true)]
        public void AWallBlocksTheTurretsSightButNotTheMortarsArc(BuildableId id, bool hitsBehindTheWall)
        {
            StartRecordedMatch();
            Build(id, T);
            // The wall stands halfway between turret and golem, turned 90° about the vertical
            // axis.
            Build(BuildableId.HighWallBlock, T + new Vector3(-5f, 0f, 0f), 90f);
            CharacterBody golem = Golem(T + new Vector3(-10f, 0f, 0f));

            Driver.Wait(2f);

            Assert.Equal(hitsBehindTheWall, Lost(golem) > 0f);
        }

        [Fact]
        public void TurretHeadsTurnToTheirTargetTheFlameBurnsWhileItHasOneAndTheMachineGunKeepsItsGun()
        {
            StartRecordedMatch();
            BuildableStructure gun = Build(BuildableId.MachineGunTurret, T + new Vector3(0f, 0f, 10f));
            BuildableStructure flame = Build(BuildableId.FlameTurret, T);
            // The machine gun stands 10 m up z from the flame turret. The golem is 10 m off on x
            // with 100000 health, so it lives through the second.
            CharacterBody golem = Golem(T + new Vector3(-10f, 0f, 0f), 100000f);

            Driver.Wait(1f);

            foreach (BuildableStructure turret in new[] { gun, flame })
            {
                Transform head = turret.transform.Find("CustomStructureVisual").Find("TurretRotatingHead");
                Vector3 toTarget = golem.transform.position - head.position;
                // Each head's forward, flattened onto the ground, must point at the golem within
                // about 18°, since the cosine of 18.2° is 0.95.
                Assert.True(Vector3.Dot(new Vector3(head.forward.x, 0f, head.forward.z).normalized, new Vector3(toTarget.x, 0f, toTarget.z).normalized) > 0.95f);
            }
            Transform muzzle = flame.transform.Find("CustomStructureVisual").Find("TurretRotatingHead").Find("TurretMuzzlePoint");
            // While the flame turret has a target, its muzzle point holds one child.
            Assert.Equal(1, muzzle.childCount);
            // The machine gun's master keeps its BaseAI on; the flame turret's is off while its
            // head still turns to the golem.
            Assert.True(gun.Body.master.GetComponent<BaseAI>().enabled);
            Assert.False(flame.Body.master.GetComponent<BaseAI>().enabled);

            // Once the golem is dead, the muzzle's child is gone within 0.5 s.
            golem.master.TrueKill();
            Driver.Wait(0.5f);
            Assert.Equal(0, muzzle.childCount);
        }

        /// <summary>
        /// Generator level, the player's distance from it and gold per payment. 7.9 m is inside the
        /// 8 m reach; 8.1 m is outside it, where nothing is paid.
        /// </summary>
        [Theory]
        [InlineData(1, 7.9f, 6)]
        [InlineData(2, 7.9f, 9)]
        [InlineData(1, 8.1f, 0)]
        public void TheGeneratorPaysLivingPlayersWithin8mByItsLevel(int level, float distance, int gold)
        {
            StartMatch();
            Vector3 at = new Vector3(20f, 0f, 20f);
            BuildableStructure generator = Build(BuildableId.MoneyGenerator, at);
            // Level 2 is reached through the same server call that a player's upgrade uses.
            if (level == 2) BuildingServerManager.ServerUpgradeStructure(Local, generator);
            TeleportHelper.TeleportBody(Local.GetBody(), at + new Vector3(distance, 0f, 0f));
            // Read after the build, so Build's own money doesn't enter the difference.
            uint before = Local.money;

            Driver.Step();
            // The expected change is two payments: at level 2 and 7.9 m, that is before + 18.
            Driver.Wait(2.1f);

            Assert.Equal(before + 2 * (uint)gold, Local.money);
            // Total earned is the 200 each player starts with plus the two payments, so the test
            // expects the 1000 given by Build not to count as earned.
            Assert.Equal(200 + 2 * gold, FinalStats().TotalMoneyEarned);
        }

        /// <summary>
        /// Per level, the fraction of a player's maxHealth that one heal adds.
        /// </summary>
        [Theory]
        [InlineData(1, 0.03f)]
        [InlineData(2, 0.0375f)]
        public void TheHealStationHealsPlayersWithin12mByItsLevel(int level, float fractionPerPulse)
        {
            StartMatch(2);
            Vector3 at = new Vector3(20f, 0f, -20f);
            BuildableStructure station = Build(BuildableId.HealStation, at);
            if (level == 2) BuildingServerManager.ServerUpgradeStructure(Local, station);
            CharacterBody[] players = PlayerCharacterMasterController.instances.Select(p => p.master.GetBody()).ToArray();
            // The first player is placed 11 m away, inside the 12 m reach; the second is 13 m
            // away, outside it.
            TeleportHelper.TeleportBody(players[0], at + new Vector3(11f, 0f, 0f));
            TeleportHelper.TeleportBody(players[1], at + new Vector3(-13f, 0f, 0f));
            // Both start at 10 health so the heal shows below full.
            foreach (CharacterBody p in players) p.healthComponent.health = 10f;

            Driver.Step();

            // One Step gives one heal: at level 1, a body with 200 maxHealth would go from 10 to
            // 16.
            Assert.Equal(10f + players[0].maxHealth * fractionPerPulse, players[0].healthComponent.health, 3);
            Assert.Equal(10f, players[1].healthComponent.health);
        }

        [Fact]
        public void TheRepairStationRepairsOtherStructuresWithin14mButNeitherItselfNorTheCore()
        {
            StartMatch();
            Vector3 at = new Vector3(10f, 0f, -10f);
            BuildableStructure station = Build(BuildableId.RepairStation, at);
            // Two walls: one 13 m away, inside the 14 m reach, and one 15 m away, outside it.
            BuildableStructure near = Build(BuildableId.WallBlock, at + new Vector3(0f, 0f, -13f));
            BuildableStructure far = Build(BuildableId.WallBlock, at + new Vector3(15f, 0f, 0f));
            HealthComponent[] all = { station.Body.healthComponent, near.Body.healthComponent, far.Body.healthComponent, CoreHealth };
            // Everything, the core included, drops to 100 so any repair would show.
            foreach (HealthComponent hc in all) hc.health = 100f;

            Driver.Step();

            // After one Step only the near wall gains 2.5% of its maxHealth; a 1600-max wall would
            // go from 100 to 140.
            Assert.Equal(100f + near.Body.maxHealth * 0.025f, near.Body.healthComponent.health, 3);
            // The station, the far wall and the core stay at 100. all[1], the near wall, is left
            // out of this comparison.
            Assert.Equal(new[] { 100f, 100f, 100f }, new[] { all[0].health, all[2].health, all[3].health });
        }

        [Fact]
        public void TheSpikePlatformBleedsEnemiesStandingOnItEveryHalfSecond()
        {
            StartRecordedMatch();
            Vector3 at = new Vector3(-20f, 0f, -20f);
            BuildableStructure spikes = Build(BuildableId.SpikePlatform, at);
            // One golem on the platform's spot, one 4 m to the side.
            CharacterBody on = Golem(at);
            CharacterBody beside = Golem(at + new Vector3(4f, 0f, 0f));

            Driver.Step();
            // The first Step deals one tick of 0.85 times the platform body's damage to the golem
            // on it.
            Assert.Equal(spikes.Body.damage * 0.85f, Lost(on), 3);
            // Single also proves the golem beside it took no hit.
            Assert.Equal(DamageType.BleedOnHit, hits.Single().type);

            Driver.Wait(0.5f);
            // Half a second later a second tick lands, doubling the total.
            Assert.Equal(spikes.Body.damage * 0.85f * 2f, Lost(on), 3);
            Assert.Equal(0f, Lost(beside));
        }

        [Fact]
        public void TheSpringTrapThrowsEnemiesUpEvery14sAndBreaksAfterFiveThrows()
        {
            StartMatch();
            Vector3 at = new Vector3(-20f, 0f, 20f);
            BuildableStructure trap = Build(BuildableId.SpringTrap, at);
            CharacterBody on = Golem(at);
            CharacterBody beside = Golem(at + new Vector3(4f, 0f, 0f));

            Driver.Step();
            // One Step throws the golem on the trap up at 42, and its motor's ungroundedUntil lies
            // in the future.
            Assert.Equal(42f, on.characterMotor.velocity.y);
            Assert.True(on.characterMotor.Motor.ungroundedUntil > Time.time);
            Assert.Equal(Vector3.zero, beside.characterMotor.velocity);
            // Five uses to start with, so the first throw leaves 4.
            Assert.Equal(4, trap.SpringUsesRemaining);

            // No second throw after 1.2 s, but one by 1.7 s, so the gap between throws lies
            // between 1.2 and 1.7 s.
            Driver.Wait(1.2f);
            Assert.Equal(4, trap.SpringUsesRemaining);
            Driver.Wait(0.5f);
            Assert.Equal(3, trap.SpringUsesRemaining);

            // 5 s more covers the remaining throws at that pace.
            Driver.Wait(5f);
            Assert.Equal(0, trap.SpringUsesRemaining);
            // With no uses left, the trap is either destroyed (Unity's null) or dead.
            Assert.True(trap == null || !trap.Body.healthComponent.alive);
        }

        [Fact]
        public void TheDroneStationLaunchesADroneEvery10sUpToItsCapWithStatsByItsLevel()
        {
            StartMatch();
            BuildableStructure station = Build(BuildableId.DroneStation, new Vector3(20f, 0f, -20f));
            // Living drones only: the master on a station marker must exist and have a body whose
            // health component is alive.
            List<CharacterMaster> Drones() => World.FindAll<SpawnedByDroneStationMarker>().Select(m => m.GetComponent<CharacterMaster>())
                .Where(m => m != null && m.hasBody && m.GetBody().healthComponent.alive).ToList();

            Driver.Step();
            CharacterBody first = Drones().Single().GetBody();
            // The first drone, launched on the first Step, carries level-1 stats and fights on the
            // player team.
            Assert.Equal((45f, 12f, TeamIndex.Player), (first.maxHealth, first.damage, first.teamComponent.teamIndex));

            // Upgraded before the next launch, so the second drone comes out with level-2 stats.
            BuildingServerManager.ServerUpgradeStructure(Local, station);
            Driver.Wait(10.1f);
            CharacterBody second = Drones().Select(m => m.GetBody()).Single(b => b != first);
            Assert.Equal((70f, 16f), (second.maxHealth, second.damage));

            // Two more 10 s periods bring the count to 3, and it stays there as the cap.
            Driver.Wait(20.2f);
            Assert.Equal(3, Drones().Count);

            // Killing one frees a place, and the next launch 10 s later fills it back to 3.
            first.master.TrueKill();
            Driver.Wait(10.1f);
            Assert.Equal(3, Drones().Count);
        }

        [Fact]
        public void ADeadStationDroneExplodesAndIsRemovedWithoutTheVanillaDeath()
        {
            // Subscribed before the plug-in, so this is the vanilla death the plug-in's hook wraps.
            var vanillaDeaths = new List<GameObject>();
            On.RoR2.CharacterDeathBehavior.OnDeath += (orig, self) => { vanillaDeaths.Add(self.gameObject); orig(self); };
            StartRecordedMatch();
            Build(BuildableId.DroneStation, new Vector3(20f, 0f, -20f));
            Driver.Step();
            CharacterMaster drone = World.FindAll<SpawnedByDroneStationMarker>().Select(m => m.GetComponent<CharacterMaster>()).Single(m => m != null);
            CharacterBody body = drone.GetBody();
            // A weak golem, credited as the drone's killer.
            CharacterBody golem = Golem(new Vector3(30f, 0f, -30f), 10f);
            // Read before the kill: destroying a station drone must pay the player nothing.
            uint money = Local.money;

            Hit(golem, body.healthComponent, 1000f);
            Driver.Wait(0.1f);

            // An explosion effect plays where the drone stood, and both its body and master are
            // destroyed, which Unity's overloaded == reports as null.
            Assert.Contains(Driver.Effects, e => e.name == "OmniExplosionVFX" && e.at == body.transform.position);
            Assert.True(body == null && drone == null);
            // The vanilla OnDeath never ran for the drone.
            Assert.Empty(vanillaDeaths);
            Assert.Equal(money, Local.money);

            // Killing the 10-health golem shows that the vanilla death still runs for other bodies
            // and the hook is live.
            Driver.PlayerShoot(100f);
            Assert.Single(vanillaDeaths);
        }

        [Fact]
        public void ThePulseHitsStunsAndThrowsOutEnemiesNearTheCoreAndTheHudCountsDown()
        {
            StartRecordedMatch();
            // A walker 10 m away on x, a flyer 15 m away on -z, and an outsider at 45 m.
            CharacterBody walker = Golem(new Vector3(10f, 0f, 0f));
            CharacterBody flyer = Golem(new Vector3(0f, 0f, -15f));
            // Destroy only acts at the end of the frame, so the Step removes the motor before a
            // Rigidbody is added. The flyer is then pushed through its Rigidbody instead of a
            // character motor.
            Object.Destroy(flyer.characterMotor);
            Driver.Step();
            flyer.gameObject.AddComponent<Rigidbody>();
            CharacterBody outside = Golem(new Vector3(45f, 0f, 0f));

            Driver.Press(KeyCode.H);
            Driver.Step();

            // Each body within reach loses 30; the one at 45 m loses nothing.
            Assert.Equal((30f, 30f, 0f), (Lost(walker), Lost(flyer), Lost(outside)));
            Assert.All(hits, h => Assert.Equal(DamageType.Stun1s, h.type));
            // The walker is thrown outward along +x at 16 and upward at 7.5 through its motor. The
            // flyer is pushed outward along -z at 14 and upward at 6 on its Rigidbody.
            Assert.Equal(new Vector3(16f, 7.5f, 0f), walker.characterMotor.velocity);
            Assert.True(walker.characterMotor.Motor.ungroundedUntil > Time.time);
            Assert.Equal(new Vector3(0f, 6f, -14f), flyer.rigidbody.velocity);
            // The chat counts 2 enemies, and exactly one ring effect exists.
            Assert.True(ChatHas("Отброшено и поражено врагов: <b>2</b>"));
            Assert.Single(World.FindAll<CorePulseVisualEffect>());
            // The HUD shows a 90 s cooldown, and 80.0 after 10 s.
            Assert.Contains("ИМПУЛЬС ЯДРА: ПЕРЕЗАРЯДКА 90.0 СЕК", Driver.ScreenText());

            Driver.Wait(10f);
            Assert.Contains("ИМПУЛЬС ЯДРА: ПЕРЕЗАРЯДКА 80.0 СЕК", Driver.ScreenText());
        }

        [Fact]
        public void ThePulseHitsEachBodyOnceAndIsRefusedWhileItCoolsDown()
        {
            StartRecordedMatch();
            // One golem is given a second hurt box on the same health component; the pulse must
            // hit each body once, not once per hurt box.
            CharacterBody golem = Golem(new Vector3(10f, 0f, 0f));
            var second = new GameObject("HurtBox2");
            second.transform.SetParent(golem.transform, false);
            second.AddComponent<HurtBox>().healthComponent = golem.healthComponent;
            second.AddComponent<BoxCollider>();

            // A pure client asks the server, which sends the ring back to it.
            Driver.SetPureClient(true);
            Driver.Press(KeyCode.H);
            Driver.Step();
            Driver.SetPureClient(false);
            // 30, not 60, so the body was hit once.
            Assert.Equal(30f, Lost(golem));
            Assert.True(ChatHas("поражено врагов: <b>1</b>"));
            // Two ring effects exist, where the host alone made one in the previous test.
            Assert.Equal(2, World.FindAll<CorePulseVisualEffect>().Count());

            Driver.Wait(1f);
            // A direct server trigger 1 s in is refused while the pulse cools down, so there is no
            // further damage.
            Manager.ServerTriggerCorePulse();
            Assert.Equal(30f, Lost(golem));

            // At 90.5 s after the first pulse the button is clickable, and a second pulse adds 30
            // for 60 in all.
            Driver.Wait(89.5f);
            Assert.True(Driver.Click("ИМПУЛЬС ЯДРА (40м"));
            Driver.Step();
            Assert.Equal(60f, Lost(golem));
        }

        [Fact]
        public void AMonsterHitBreaksTheShieldWithTheAlarmAndTheShieldRechargesAfterItsTime()
        {
            StartMatch();
            CharacterBody golem = Golem(new Vector3(20f, 0f, 0f));
            // The golem's AI is pointed at the core so that MonstersAttack sends its damage there.
            golem.master.GetComponent<BaseAI>().currentEnemy.gameObject = Manager.EnergyCoreBodyObject;

            Driver.MonstersAttack(2000f);
            Driver.Wait(0.5f);

            // 2000 damage: the 1500 shield takes 1500, and the other 500 comes off the core's 3500
            // health, leaving 3000.
            Assert.Equal(3000f, CoreHealth.health);
            Assert.True(ChatHas("[ТРЕВОГА] Щит Энергетического Ядра пробит! Перезарядка щита: 30 сек!"));
            // After 0.5 s the 30 s countdown reads 29 and a fraction.
            Assert.Contains("ЩИТ ПРОБИТ! ПЕРЕЗАРЯДКА: 29.", Driver.ScreenText());

            // After 30 s more, the shield is full again.
            Driver.Wait(30f);
            Assert.True(ChatHas("[ЯДРО] Энергетический щит полностью перезаряжен!"));
            Assert.Contains("ЭНЕРГО-ЩИТ: 1500 / 1500", Driver.ScreenText());
        }

        [Fact]
        public void TheShieldAbsorbsAHitOfExactlyWhatIsLeftAndOnlyTheNextBreaksIt()
        {
            StartMatch();
            CharacterBody golem = Golem(new Vector3(20f, 0f, 0f));
            CoreShieldController shield = Manager.CoreShield;

            Hit(golem, CoreHealth, 1500f);
            // A hit equal to the shield's 1500 empties it but doesn't break it; health is
            // untouched.
            Assert.Equal((0f, false, 3500f), (shield.CurrentCustomShield, shield.IsBroken, CoreHealth.health));

            Hit(golem, CoreHealth, 40f);
            // The next hit, 40, breaks the shield and goes wholly to health: 3500 - 40 = 3460.
            Assert.Equal((true, 3460f), (shield.IsBroken, CoreHealth.health));

            // Hits while broken go to health whole and do not restart the countdown.
            Driver.Wait(10f);
            // 10 s after breaking, another 100 goes to health: 3460 - 100 = 3360.
            Hit(golem, CoreHealth, 100f);
            Assert.Equal(3360f, CoreHealth.health);
            // The timer still shows 30 - 10 = 20 to 0 decimals, so the later hit didn't restart
            // it.
            Assert.Equal(20f, shield.RechargeTimer, 0);

            Driver.Wait(20.1f);
            // 20.1 s more passes the 30 s, and the shield is back to 1500.
            Assert.Equal((false, 1500f), (shield.IsBroken, shield.CurrentCustomShield));
        }

        [Fact]
        public void PlayerDamageCountsOnMonstersAndIsRejectedOnStructuresAndTheCore()
        {
            StartMatch();
            CharacterBody golem = Golem(new Vector3(20f, 0f, 0f));
            BuildableStructure wall = Build(BuildableId.WallBlock, new Vector3(-10f, 0f, 0f));

            // The player's shot at the golem counts; the same player's direct hits on the wall and
            // the core are turned away.
            Driver.PlayerShoot(50f);
            Hit(Local.GetBody(), wall.Body.healthComponent, 500f);
            Hit(Local.GetBody(), CoreHealth, 500f);

            Assert.Equal(50f, Lost(golem));
            Assert.Equal(0f, Lost(wall.Body));
            // Core health and shield are both untouched.
            Assert.Equal((3500f, 1500f), (CoreHealth.health, Manager.CoreShield.CurrentCustomShield));
            // Only the 50 dealt to the golem enters the stats.
            Assert.Equal(50f, FinalStats().DamageDealt);
        }

        [Fact]
        public void ADemolitionEnemyHitsStructuresHarderButNotTheCore()
        {
            StartMatch();
            CharacterBody plain = Golem(new Vector3(20f, 0f, 0f));
            CharacterBody demolisher = Golem(new Vector3(25f, 0f, 0f));
            // The marker on the master makes this golem a demolition enemy.
            demolisher.master.gameObject.AddComponent<WaveEnemyMarker>().Archetype = EnemyArchetype.Demolition;
            BuildableStructure wall = Build(BuildableId.WallBlock, new Vector3(-10f, 0f, 0f));

            Hit(plain, wall.Body.healthComponent, 100f);
            Assert.Equal(100f, Lost(wall.Body));
            Hit(demolisher, wall.Body.healthComponent, 100f);
            // The demolisher's 100 is scaled by the config multiplier: with a multiplier of 2.5,
            // the wall would have lost 100 + 250 = 350.
            Assert.Equal(100f + 100f * BaseDefensePlugin.DemolitionDamageMultiplier.Value, Lost(wall.Body));

            Hit(demolisher, CoreHealth, 100f);
            // On the core the same 100 is not scaled and comes off the 1500 shield, leaving 1400.
            Assert.Equal(1400f, Manager.CoreShield.CurrentCustomShield);
        }

        [Fact]
        public void ADeadPlayerIsCountedSeesTheBannerAndRespawnsNearTheCoreOnceAfterTheCountdown()
        {
            StartMatch();
            CharacterBody golem = Golem(new Vector3(20f, 0f, 0f));
            // Aimed at the player's body, so MonstersAttack kills the player.
            golem.master.GetComponent<BaseAI>().currentEnemy.gameObject = Local.GetBodyObject();

            Driver.MonstersAttack(1000f);
            Driver.Step();
            Assert.False(Local.hasBody && Local.GetBody().healthComponent.alive);
            // The banner counts down from 10.0 s.
            Assert.Contains("ВЫ ПАЛИ В БОЮ! / Возрождение у Энергетического Ядра через: 10.0 сек", Driver.ScreenText());

            // Back early by other means and killed again: the first countdown still runs, alone.
            Driver.Wait(5f);
            // Respawned 5 s in at a spot away from the core, then killed again.
            Local.Respawn(new Vector3(20f, 0f, 20f), Quaternion.identity);
            Hit(golem, Local.GetBody().healthComponent, 1000f);
            // 9.5 s after the first death the banner reads under a second, and no respawn has
            // happened yet.
            Driver.Wait(4.5f);
            Assert.Contains("через: 0.", Driver.ScreenText());
            Assert.False(ChatHas("[ВОЗРОЖДЕНИЕ]"));

            // At 10.5 s the player is alive within 5 m of the core on x and z, with one respawn
            // message and no banner.
            Driver.Wait(1f);
            Vector3 at = Local.GetBody().transform.position;
            Assert.True(Local.GetBody().healthComponent.alive);
            Assert.True(Mathf.Abs(at.x) <= 5f && Mathf.Abs(at.z) <= 5f);
            Assert.Single(Driver.ChatLog, l => l.Contains("[ВОЗРОЖДЕНИЕ] Защитник возрожден у Энергетического Ядра!"));
            Assert.DoesNotContain("ВЫ ПАЛИ В БОЮ", Driver.ScreenText());
            // Both deaths are counted.
            Assert.Equal(2, FinalStats().DeathsCount);
        }
    }
}
