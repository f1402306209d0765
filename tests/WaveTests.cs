/*
 * Tests that drive a hosted match through key presses, clicks and frame steps from the HostTest
 * base, then check the wave mode: how a wave starts, what spawns and where, whom each enemy
 * targets, kill and clear payouts, the last-enemies scanner, and how a match ends and restarts.
 * Most tests start a match, set Manager.CurrentWave one below the wave under test, and start it
 * with PressG, whose seed fixes the mutator roll and the rolls after it. Track runs after every
 * frame that PressG and RunUntil advance, so the seen list holds wave enemies in spawn order, and
 * later assertions index it by position. Counts are read back from chat lines with ChatNumbers
 * rather than recomputed from the rolls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.CharacterAI;
using RoR2BaseDefense;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    public class WaveTests : HostTest
    {
        // Seeds whose first roll after InitState gives that mutator; the mutator roll comes first when G starts a wave.
        private const int NoMutator = 1, Siege = 14, Elite = 16, Aerial = 18;

        /// <summary>
        /// Wave enemies in the order Track first found them. xUnit builds a new test class instance
        /// for each test, so the list starts empty in every test.
        /// </summary>
        private readonly List<WaveEnemyMarker> seen = new List<WaveEnemyMarker>();

        /// <summary>
        /// Creates the config directory if needed and replaces the whole file. The tests that use
        /// it call it before StartMatch.
        /// </summary>
        private void WriteConfig(string text)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigFile, text);
        }

        /// <summary>Starts the next wave with G; the seed fixes the mutator roll and the rolls after it.</summary>
        private void PressG(int seed = NoMutator)
        {
            // Reseeding just before the press makes the mutator roll, which comes first when the
            // wave starts, the first number the generator yields after InitState.
            UnityEngine.Random.InitState(seed);
            Driver.Press(KeyCode.G);
            Driver.Step();
            Track();
        }

        private static GameObject Core => Manager.EnergyCoreBodyObject;
        /// <summary>
        /// Index 1 is the second player controller, so this works only in matches started with at
        /// least two players.
        /// </summary>
        private static CharacterMaster Remote => PlayerCharacterMasterController.instances[1].master;
        /// <summary>
        /// Evaluated anew on each access. ToList snapshots it, so killing bodies while looping over
        /// the result does not change the sequence being walked.
        /// </summary>
        private static IEnumerable<CharacterBody> LivingEnemies => World.FindAll<CharacterBody>()
            .Where(b => b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive).ToList();
        private static CharacterBody BodyOf(WaveEnemyMarker m) => m.GetComponent<CharacterMaster>().GetBody();
        private static GameObject TargetOf(WaveEnemyMarker m) => m.GetComponent<BaseAI>().currentEnemy.gameObject;
        /// <summary>
        /// Matches on raw chat lines, tags included, unlike ChatNumbers, which strips tags first.
        /// </summary>
        private static int ChatCount(string text) => Driver.ChatLog.Count(l => l.Contains(text));

        /// <summary>The numbers in the last chat line holding the text, tags removed.</summary>
        private static int[] ChatNumbers(string text)
        {
            // Tags are stripped before matching and before extracting numbers, so digits inside
            // markup do not count. Last throws when no line matches, which fails the test. For the
            // wave-start line of wave 5 the numbers are 5, 15 and the enemy total, which is why
            // the total is read at index 2.
            string line = Driver.StripTags(Driver.ChatLog.Last(l => Driver.StripTags(l).Contains(text)));
            // Only runs of digits are taken, so a minus sign or a decimal point splits or drops a
            // number.
            return Regex.Matches(line, @"\d+").Select(m => int.Parse(m.Value)).ToArray();
        }

        /// <summary>Every wave enemy seen so far, in spawn order, and the hit that kills one.</summary>
        private void Track() => seen.AddRange(World.FindAll<WaveEnemyMarker>().Except(seen).ToList());
        /// <summary>
        /// The attacker is set as both attacker and inflictor, so kill credit goes to that object.
        /// Passing null gives a hit with no attacker. The tests rely on the default 1e6 to kill in
        /// one hit.
        /// </summary>
        private static void Hit(CharacterBody victim, GameObject attacker, float damage = 1e6f)
            => victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker, inflictor = attacker, damage = damage, position = victim.transform.position });

        /// <summary>Runs the game frame by frame until the condition holds, the local player shooting every monster first if asked.</summary>
        private void RunUntil(Func<bool> done, bool shoot = false)
        {
            // The condition is checked before each frame, so one that already holds runs no
            // frames. When shooting, the shot comes before the step. The cap is 6000 frames, after
            // which the assertion below fails with "timed out".
            for (int i = 0; i < 6000 && !done(); i++)
            {
                if (shoot) Driver.PlayerShoot(1000f);
                Driver.Step();
                Track();
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// Shooting every frame until the manager reports no active wave.
        /// </summary>
        private void ClearWave() => RunUntil(() => !Manager.IsWaveActive, shoot: true);

        /// <summary>Builds as a player does: the shop, the item, aim, click, then a right click leaves build mode.</summary>
        private static BuildableStructure Build(string name, Vector3 at, float scroll = 0f)
        {
            // Each input is followed by Step so it is processed before the next input arrives.
            Driver.Press(KeyCode.B);
            Driver.Step();
            // Scrolling happens before the item click, so entries further down the shop list can
            // be reached; the spike platform uses a scroll of 10.
            Driver.Scroll(scroll);
            Driver.Step();
            Assert.True(Driver.Click(name));
            Driver.Step();
            Driver.Aim(at);
            Driver.Step();
            // Clicking at the screen centre places the structure at the point Aim pointed at.
            Driver.Click(Screen.width * 0.5f, Screen.height * 0.5f);
            Driver.Step();
            Driver.RightClick();
            Driver.Step();
            // Single throws unless exactly one active structure carries that name token, so
            // building the same structure twice in one test would fail here.
            return Manager.ActiveStructures.Single(s => s.Body.baseNameToken == name);
        }

        // ---------------- 1. Start ----------------

        [Theory]
        [InlineData("key")]
        [InlineData("button")]
        [InlineData("client")]
        public void TheNextWaveStartsByKeyHudButtonOrAClientsRequestOnlyInThePreparationPhase(string way)
        {
            StartMatch();
            // In the "client" case the G press is sent as a client's request rather than handled
            // by the host.
            Driver.SetPureClient(way == "client");
            if (way == "button") Assert.True(Driver.Click("▶ НАЧАТЬ ВОЛНУ 1"));
            else Driver.Press(KeyCode.G);
            Driver.Step(2);
            // Client mode is turned off again before the host-side manager state is asserted.
            Driver.SetPureClient(false);

            Assert.True(Manager.IsWaveActive);
            Assert.Equal(1, Manager.CurrentWave);
            Assert.True(ChatHas("=== ВОЛНА 1/15 НАЧАЛАСЬ!"));

            // A second G press and a direct TriggerStartNextWave call during the active wave must
            // leave the wave number at 1, and the start button must be gone.
            Driver.Press(KeyCode.G);
            Driver.Step();
            Manager.TriggerStartNextWave();
            Driver.Wait(1f);
            Assert.Equal(1, Manager.CurrentWave);
            Assert.DoesNotContain("НАЧАТЬ ВОЛНУ", Driver.ScreenText());
        }

        // ---------------- 2. Spawn ----------------

        [Fact]
        public void AWaveSummonsItsRolledEnemiesOnThePerimeterWithTheirItemsAndTags()
        {
            StartMatch();
            // Setting the counter to 4 makes the G press start wave 5.
            Manager.CurrentWave = 4;
            PressG();

            Assert.Equal(WaveMutatorType.None, Manager.ActiveWaveMutator);
            int total = ChatNumbers("=== ВОЛНА 5/15 НАЧАЛАСЬ! Всего врагов:")[2];
            int[] comp = ChatNumbers("[СОСТАВ ВОЛНЫ]");
            Assert.Equal(total, comp.Sum());
            // Exactly one enemy appears on the start frame; the rest follow at the spawn gap.
            Assert.Single(seen);
            // The gap at wave 5 is 0.75 - 5 x 0.025 = 0.625 s (frames round each gap up to 0.64 s).
            float first = Time.time;
            // Eleven enemies means ten gaps after the first: 10 x 0.64 = 6.4 s, inside 6.25 to
            // 6.45.
            RunUntil(() => seen.Count == 11);
            Assert.InRange(Time.time - first, 6.25f, 6.45f);
            RunUntil(() => seen.Count == total);

            // Per archetype: display-name prefix, allowed prefabs, extra item and its count, and
            // the BoostHp count expected at wave 5.
            var rules = new Dictionary<EnemyArchetype, (string tag, string[] prefabs, ItemDef item, int count, int hp)>
            {
                [EnemyArchetype.Swarm] = ("[РОЙ] ", new[] { "Beetle", "Lemurian" }, RoR2Content.Items.Hoof, 2, 10),
                [EnemyArchetype.Basic] = ("", new[] { "Wisp", "Imp" }, null, 0, 10),
                [EnemyArchetype.Demolition] = ("[ДЕМОНТАЖ] ", new[] { "ClayBruiser", "BeetleGuard", "Bison" }, RoR2Content.Items.Syringe, 3, 10),
                [EnemyArchetype.Titan] = ("[ТИТАН] ", new[] { "Golem" }, RoR2Content.Items.ArmorPlate, 3, 36),
            };
            foreach (var m in seen)
            {
                var rule = rules[m.Archetype];
                CharacterMaster master = m.GetComponent<CharacterMaster>();
                CharacterBody body = master.GetBody();
                Assert.Equal(TeamIndex.Monster, body.teamComponent.teamIndex);
                // Spawned masters are named after their prefab with "Master(Clone)" appended, so
                // this checks which prefab was used.
                Assert.Contains(rule.prefabs, p => master.name == p + "Master(Clone)");
                // The prefix is prepended to the body name; Basic has none, so its display name is
                // the plain body name.
                Assert.Equal(rule.tag + body.name, body.GetDisplayName());
                // Summoned 1 m above a ground node (the stage's nodes lie on a 10 m grid) 42 to 72 m out.
                Vector3 p = body.transform.position;
                Assert.Equal(new Vector3(MathF.Round(p.x / 10f) * 10f, 1f, MathF.Round(p.z / 10f) * 10f), p);
                // The 7.1 m margin is just over 5√2 ≈ 7.07, the farthest a point can lie from its
                // nearest node on a 10 m grid.
                Assert.InRange(new Vector2(p.x, p.z).magnitude, 42f - 7.1f, 72f + 7.1f);
                Assert.Equal(rule.hp, master.inventory.GetItemCount(RoR2Content.Items.BoostHp));
                Assert.Equal(6, master.inventory.GetItemCount(RoR2Content.Items.BoostDamage));
                if (rule.item != null) Assert.Equal(rule.count, master.inventory.GetItemCount(rule.item));
                Assert.Equal(EquipmentIndex.None, master.inventory.currentEquipmentIndex);
            }
            // The composition line lists counts in the order Swarm, Basic, Demolition, Titan, and
            // the spawned enemies must match it.
            Assert.Equal(comp, new[] { EnemyArchetype.Swarm, EnemyArchetype.Basic, EnemyArchetype.Demolition, EnemyArchetype.Titan }
                .Select(a => seen.Count(m => m.Archetype == a)));
        }

        [Theory]
        [InlineData(NoMutator, 1, 3)] // 10 + 15 = 25 rolls; a Swarm roll brings 2 or 3
        [InlineData(Elite, 3, 1)]     // 15 x 1.7 = 25.5, rounded to 26, halved to 13; one per Swarm roll, all elite
        public void TheEnemyCountIs10Plus5PerWavePlus35PercentPerExtraPlayerAndEliteVanguardHalvesIt(int seed, int players, int wave)
        {
            StartMatch(players);
            Manager.CurrentWave = wave - 1;
            PressG(seed);

            // Mathf.RoundToInt rounds halves to even, so in the elite case 25.5 becomes 26. With
            // one player at wave 3 this is 25.
            int rolls = Mathf.RoundToInt((10 + wave * 5) * (1f + (players - 1) * 0.35f));
            int total = ChatNumbers("НАЧАЛАСЬ! Всего врагов:").Last();
            int[] comp = ChatNumbers("[СОСТАВ ВОЛНЫ]");
            int swarm = comp[0], others = comp.Sum() - swarm;
            if (seed == NoMutator)
            {
                // Subtracting the non-Swarm counts leaves the number of Swarm rolls, assuming
                // every other roll brings exactly one enemy. With 2 or 3 enemies per roll, that
                // number lies between ceil(swarm/3), written (swarm + 2) / 3, and floor(swarm/2).
                // For swarm = 7 both bounds are 3.
                Assert.InRange(rolls - others, (swarm + 2) / 3, swarm / 2);
                return;
            }
            Assert.True(ChatHas("[МУТАТОР ВОЛНЫ АКТИВИРОВАН]: <b>ЭЛИТНЫЙ АВАНГАРД"));
            // Halving never goes below 3 enemies.
            Assert.Equal(Mathf.Max(3, Mathf.RoundToInt(rolls * 0.5f)), total);
            RunUntil(() => seen.Count == total);
            foreach (var m in seen)
            {
                Inventory inv = m.GetComponent<CharacterMaster>().inventory;
                Assert.NotEqual(EquipmentIndex.None, inv.currentEquipmentIndex);
                // At wave 1 each elite carries 12 BoostHp.
                Assert.Equal(2 * wave + 10, inv.GetItemCount(RoR2Content.Items.BoostHp));
                Assert.Equal(1 + 3, inv.GetItemCount(RoR2Content.Items.BoostDamage));
            }
        }

        [Theory]
        [InlineData(1)] // no Titans before wave 3: one extra
        [InlineData(5)] // rolled Titans T get ceil(1.5 T) - T more
        public void SiegeAddsHalfAgainAsManyTitansAtTheEndAndAtLeastOne(int wave)
        {
            StartMatch();
            Manager.CurrentWave = wave - 1;
            PressG(Siege);
            Assert.True(ChatHas("ОСАДА (Количество Титанов x1.5)"));
            int total = ChatNumbers("НАЧАЛАСЬ! Всего врагов:").Last();
            int titans = ChatNumbers("[СОСТАВ ВОЛНЫ]")[3];
            RunUntil(() => seen.Count == total, shoot: true);

            Assert.Equal(titans, seen.Count(m => m.Archetype == EnemyArchetype.Titan));
            var order = seen.Select(m => m.Archetype).ToList();
            // Finds the one rolled count t for which t plus its extras equals the reported Titans,
            // the last extras to spawn are all Titans, and the earlier spawns hold exactly t.
            // Single fails if no t fits, or more than one does. For t = 4, extra = ceil(6) - 4 =
            // 2, giving 6 Titans. For t = 0, the Max makes extra 1.
            int rolled = Enumerable.Range(0, titans).Single(t =>
            {
                int extra = Math.Max(1, (int)Math.Ceiling(t * 1.5) - t);
                return t + extra == titans && order.Skip(total - extra).All(a => a == EnemyArchetype.Titan)
                    && order.Take(total - extra).Count(a => a == EnemyArchetype.Titan) == t;
            });
            if (wave < 3) Assert.Equal(0, rolled);
            else Assert.True(rolled > 1);
        }

        [Theory]
        [InlineData(23, true)]  // the Destroyer's roll 0.74: under 0.8, the core
        [InlineData(27, false)] // 0.83: the nearest player
        public void EveryTenthWaveEndsWithAGroundDestroyerThatDropsABossItemPerPlayer(int roleSeed, bool targetsCore)
        {
            StartMatch(2);
            Manager.CurrentWave = 9;
            // The Aerial seed is used so the regular enemies' heights show up against the
            // Destroyer's ground spawn.
            PressG(Aerial);
            Assert.True(ChatHas("⚠ [ВНИМАНИЕ! БОСС-ВОЛНА 10]"));
            Assert.True(ChatHas("=== ВОЛНА 10/15 [БОСС-ВОЛНА: УНИЧТОЖИТЕЛЬ!] НАЧАЛАСЬ!"));
            // On a boss wave the composition line carries a fifth number, the Destroyer count,
            // which must be 1.
            Assert.Equal(1, ChatNumbers("[СОСТАВ ВОЛНЫ]")[4]);
            int total = ChatNumbers("НАЧАЛАСЬ! Всего врагов:").Last();

            // Aerial Assault: the regular enemies fly 6.5 m up, the last one spawned is the Destroyer, on the ground.
            var heights = new List<float>();
            RunUntil(() =>
            {
                // Heights are recorded when each enemy first appears, before it can move. The loop
                // stops one enemy short of the total, so the Destroyer has not spawned yet.
                heights.AddRange(seen.Skip(heights.Count).Select(m => BodyOf(m).transform.position.y));
                return seen.Count == total - 1;
            }, shoot: true);
            Driver.PlayerShoot(1000f);
            // 7.5 is the 1 m spawn height plus the 6.5 m lift.
            Assert.All(heights, y => Assert.Equal(7.5f, y));
            Assert.All(seen, m => Assert.NotEqual(EnemyArchetype.Destroyer, m.Archetype));
            RunUntil(() => seen.Count == total);
            // Reseeding after the Destroyer spawns, but before the next frame, gives that frame
            // the target roll the inline data expects.
            UnityEngine.Random.InitState(roleSeed);
            Driver.Step();

            WaveEnemyMarker boss = seen.Last();
            CharacterBody body = BodyOf(boss);
            Inventory inv = boss.GetComponent<CharacterMaster>().inventory;
            Assert.Equal(EnemyArchetype.Destroyer, boss.Archetype);
            Assert.Equal(1f, body.transform.position.y);
            Assert.StartsWith("[УНИЧТОЖИТЕЛЬ] ", body.GetDisplayName());
            Assert.Equal(new[] { 1, 5, 20 + 25 + 30, 12 + 4 + 5 }, new[] { RoR2Content.Items.AdaptiveArmor, RoR2Content.Items.ArmorPlate,
                RoR2Content.Items.BoostHp, RoR2Content.Items.BoostDamage }.Select(inv.GetItemCount));
            GameObject nearest = Manager.FindNearestPlayer(body.corePosition);
            Assert.Same(targetsCore ? Core : nearest, TargetOf(boss));

            // The shot kills the Destroyer, which drops one boss item per player: two in this
            // two-player match.
            Driver.PlayerShoot(1000f);
            var drops = World.FindAll<PickupDropletController>().ToList();
            Assert.Equal(2, drops.Count);
            // Boss drops appear 4 m above the core, while wave-clear drops appear 3.6 m above it.
            Assert.All(drops, d => Assert.Equal(Core.transform.position + Vector3.up * 4f, d.transform.position));
            Assert.All(drops, d => Assert.Contains(d.pickupIndex, Run.instance.availableBossDropList));
            Assert.True(ChatHas("[НАГРАДА ЗА УНИЧТОЖИТЕЛЯ!] У Энергетического Ядра выброшено 2 шт."));
        }

        // ---------------- 3. Targets ----------------

        [Fact]
        public void EachArchetypeChoosesItsTargetAndABasicKeepsItsCoinFlip()
        {
            StartMatch();
            // The wall at (10, 0, 0) is the structure Demolition enemies are expected to target.
            GameObject wall = Build("Крепкая Стена", new Vector3(10f, 0f, 0f)).Body.gameObject;
            Manager.CurrentWave = 4;
            PressG(7); // no mutator, and all four archetypes among the first 11
            RunUntil(() => seen.Count == 11);
            Driver.Wait(1f);
            GameObject player = Local.GetBodyObject();
            // Each Basic's target is stored after a one-second settle, so later checks compare
            // against that enemy's own earlier choice.
            var basics = seen.Where(m => m.Archetype == EnemyArchetype.Basic).ToDictionary(m => m, TargetOf);

            Assert.All(seen, m => Assert.Same(m.Archetype switch
            {
                EnemyArchetype.Titan => Core,
                EnemyArchetype.Demolition => wall,
                EnemyArchetype.Swarm => player,
                _ => basics[m],
            }, TargetOf(m)));
            Assert.All(seen.Where(m => m.Archetype == EnemyArchetype.Titan), m => Assert.True(m.GetComponent<BaseAI>().neverRetaliateFriendlies));
            // Both the core and the player must appear among the Basics' targets, so with this
            // seed the coin flip lands both ways.
            Assert.Contains(Core, basics.Values);
            Assert.Contains(player, basics.Values);
            Assert.Equal(4, seen.Select(m => m.Archetype).Distinct().Count());

            Driver.Wait(3f);
            // Three seconds later each Basic still holds the target it first chose.
            Assert.All(basics, b => Assert.Same(b.Value, TargetOf(b.Key)));

            // With no structure and no living player, all of them go for the core.
            Driver.Press(KeyCode.X);
            Driver.Step();
            // The X press is followed by a check that only the core remains among active
            // structures. This hit kills the local player, credited to the first enemy, leaving
            // the core as the only possible target.
            Hit(Local.GetBody(), BodyOf(seen[0]).gameObject);
            Driver.Wait(1f);
            Assert.DoesNotContain(Manager.ActiveStructures, s => !s.IsEnergyCore);
            Assert.All(seen.Take(11), m => Assert.Same(Core, TargetOf(m)));
        }

        // ---------------- 4. Kills ----------------

        [Fact]
        public void EveryMonsterDeathPaysEveryPlayerAndAKillCountsForThePlayerOrTheStructuresOwner()
        {
            StartMatch(2);
            // The spike platform is reached by scrolling 10 and costs 45 of the starting 200.
            GameObject spikes = Build("Шипастая Платформа", new Vector3(10f, 0f, 0f), scroll: 10f).Body.gameObject;
            Assert.Equal(200u - 45u, Local.money);
            Manager.CurrentWave = 2;
            PressG();

            // Three kills with three kinds of credit, each one waiting for the next enemy to
            // appear. Single assumes that only one enemy is alive at a time at this wave with the
            // default seed.
            Driver.PlayerShoot(1000f);                                        // the local player's kill
            RunUntil(() => LivingEnemies.Any());
            Hit(LivingEnemies.Single(), spikes);                              // the local player's spikes
            RunUntil(() => LivingEnemies.Any());
            Hit(LivingEnemies.Single(), Remote.GetBodyObject());              // the other player's kill
            Driver.Step();

            // 3 deaths at wave 3 pay each player 3 x (5 + 3).
            Assert.Equal(155u + 24u, Local.money);
            Assert.Equal(200u + 24u, Remote.money);
            // The match ends as the next enemy breaks the core; the stats window counts the kills and the money.
            RunUntil(() => LivingEnemies.Any());
            // A 1e7 hit from the living enemy destroys the core and ends the match.
            Hit(Core.GetComponent<CharacterBody>(), LivingEnemies.Single().gameObject, 1e7f);
            Driver.Step();
            // Only the shot and the spike kill count for the local player; the other player's kill
            // does not.
            Assert.Equal(2, GameOverStatsUI.LocalStats.Kills);
            // Money earned counts the starting 200 plus 24 in bounties, with the 45 spent not
            // subtracted.
            Assert.Equal(200 + 24, GameOverStatsUI.LocalStats.TotalMoneyEarned);
        }

        // ---------------- 5. The last five ----------------

        [Fact]
        public void TheLastFiveAreAnnouncedOnceHighlightedIndicatedAndMarkedOnTheHud()
        {
            StartMatch();
            PressG();
            int total = ChatNumbers("НАЧАЛАСЬ! Всего врагов:").Last();

            // While the wave still spawns, its first few enemies are not the last five.
            RunUntil(() => seen.Count == 3);
            Driver.Wait(0.5f);
            Assert.Equal(0, ChatCount("[СКАНЕР ЯДРА]"));
            Assert.Empty(ClientHudState.HighlightedEnemyBodyNetIds);

            // All spawned, then shot down to two: announced once, highlighted, indicated, marked.
            RunUntil(() => seen.Count == total);
            // Two enemies are kept and the rest killed with local-player credit. The list order
            // matches the highlighted net IDs checked below.
            var last = LivingEnemies.Take(2).ToList();
            foreach (var b in LivingEnemies.Skip(2)) Hit(b, Local.GetBodyObject());
            // Aiming at one of the two survivors comes before the wait, after which the target
            // marker is expected in the screen text.
            Driver.Aim(last[0].corePosition);
            Driver.Wait(1f);
            // After a full second the announcement appears exactly once, not once per frame.
            Assert.Equal(1, ChatCount("[СКАНЕР ЯДРА]"));
            Assert.True(ChatHas("[СКАНЕР ЯДРА] Осталось всего 2 врагов!"));
            Assert.Equal(last.Select(b => b.GetComponent<NetworkIdentity>().netId), ClientHudState.HighlightedEnemyBodyNetIds);
            Assert.True(last[0].GetComponent<Highlight>().isOn);
            Assert.Equal(last.Select(b => b.gameObject), Driver.Indicators.Select(i => i.body));
            Assert.Contains("🎯 ЦЕЛЬ [", Driver.ScreenText());

            // Clearing the wave must remove both the highlight list and the target marker.
            ClearWave();
            Assert.Empty(ClientHudState.HighlightedEnemyBodyNetIds);
            Assert.DoesNotContain("ЦЕЛЬ", Driver.ScreenText());
        }

        // ---------------- 6. Clear ----------------

        [Fact]
        public void ClearingAWavePaysTheRewardDropsItemsAndTheNextWaveHealsTheCore()
        {
            // The config sets a clear reward of 40 and a between-wave core heal of 10%.
            WriteConfig("[1. General]\nBaseWaveMoneyReward = 40\nCoreHealBetweenWaves = 0.1\n");
            StartMatch(2);
            PressG();
            Hit(Core.GetComponent<CharacterBody>(), BodyOf(seen[0]).gameObject, 2500f);
            HealthComponent coreHealth = Core.GetComponent<HealthComponent>();
            // The core is expected to lose only 1000 health to this 2500 hit.
            Assert.Equal(3500f - 1000f, coreHealth.health);
            ClearWave();
            int kills = seen.Count;

            // 40 + 30 x 1 to each player, after a bounty of 5 + 1 per kill.
            Assert.True(ChatHas("[ВОЛНА 1 ЗАЧИЩЕНА!] Каждый игрок получил +70$"));
            // Each kill pays every player 6 (5 + wave 1), and the clear adds 70.
            Assert.Equal((uint)(200 + 6 * kills + 70), Local.money);
            Assert.Equal(Local.money, Remote.money);
            var drops = World.FindAll<PickupDropletController>().ToList();
            Assert.Equal(2, drops.Count);
            Assert.All(drops, d => Assert.Equal(Core.transform.position + Vector3.up * 3.6f, d.transform.position));
            var runItems = Run.instance.availableTier1DropList.Concat(Run.instance.availableTier2DropList).Concat(Run.instance.availableTier3DropList);
            Assert.All(drops, d => Assert.Contains(d.pickupIndex, runItems));
            Assert.True(ChatHas("[ЯДРО] Выброшено предметов: 2 шт. (по 1 на каждого игрока)!"));

            // The preparation phase is checked after a short wait, not in the same frame as the
            // clear.
            Driver.Wait(0.2f);
            Assert.True(Manager.WaitingForManualStart);
            Assert.True(ChatHas("Нажмите [G] для старта Волны 2/15."));
            Assert.Contains("ФАЗА ПОДГОТОВКИ К ВОЛНЕ 2 / 15", Driver.ScreenText());
            PressG();
            // The 10% heal adds 350, so the core's maximum health is 3500: 2500 + 350.
            Assert.Equal(2500f + 350f, coreHealth.health);
        }

        [Theory]
        [InlineData(6, 2)]
        [InlineData(21, 3)]
        public void EachPlayerGetsMoreItemsAfterWave5AndAfterWave20(int wave, int perPlayer)
        {
            StartMatch(2);
            Manager.CurrentWave = wave - 1;
            PressG();
            ClearWave();
            // With two players: 4 drops after wave 6 and 6 after wave 21.
            Assert.Equal(2 * perPlayer, World.FindAll<PickupDropletController>().Count());
            Assert.True(ChatHas($"Выброшено предметов: {2 * perPlayer} шт. (по {perPlayer} на каждого игрока)"));
        }

        // ---------------- 7-10. Victory, defeat, restart, the run's game over ----------------

        [Fact]
        public void ClearingTheLastWaveWinsAndShowsTheStatsWindow()
        {
            // One wave to win makes the first clear a victory.
            WriteConfig("[1. General]\nWavesToWin = 1\n");
            StartMatch();
            // The build, the X press and the unattributed killing hit on the player are what make
            // the expected stats show 1 structure built, 1 demolished and 1 death.
            Build("Крепкая Стена", new Vector3(10f, 0f, 0f));
            Driver.Press(KeyCode.X);
            Driver.Step();
            Hit(Local.GetBody(), null);
            Driver.Wait(10.5f);
            PressG();
            ClearWave();
            int kills = seen.Count;

            Assert.True(Manager.IsMatchEnded);
            Assert.True(ChatHas("[ПОБЕДА!] Все 1 волн успешно отражены!"));
            NetSyncGameOverStats stats = GameOverStatsUI.LocalStats;
            Assert.True(GameOverStatsUI.ShowStatsWindow);
            Assert.True(stats.IsVictory);
            // Damage dealt is expected at 1000 per kill. Money earned is the starting 200, plus 6
            // per kill, plus 115.
            Assert.Equal((1, kills, 1000f * kills, 1, 1, 200 + 6 * kills + 115, 1),
                (stats.ReachedWave, stats.Kills, stats.DamageDealt, stats.StructuresBuilt, stats.StructuresDemolished, stats.TotalMoneyEarned, stats.DeathsCount));
            Driver.Step();
            string screen = Driver.ScreenText();
            Assert.Contains("ПОБЕДА! ЭНЕРГЕТИЧЕСКОЕ ЯДРО СОХРАНЕНО!", screen);
            Assert.Contains("Достигнута волна: 1", screen);
        }

        [Fact]
        public void TheCoresDeathEndsTheMatchKillsTheWaveAndShowsTheDefeatWindow()
        {
            StartMatch();
            PressG();
            // The frames run until some enemy targets the core, so the forced attacks below can
            // reach it.
            RunUntil(() => seen.Any(m => TargetOf(m) == Core));
            Driver.MonstersAttack(1e6f);
            Driver.Step();

            Assert.True(Manager.IsMatchEnded);
            Assert.False(Manager.IsWaveActive);
            Assert.True(ChatHas("[ПОРАЖЕНИЕ] Энергетическое Ядро уничтожено"));
            Assert.Empty(LivingEnemies);
            Assert.False(GameOverStatsUI.LocalStats.IsVictory);
            Assert.Equal(1, GameOverStatsUI.LocalStats.ReachedWave);
            string screen = Driver.ScreenText();
            Assert.Contains("ПОРАЖЕНИЕ! ЭНЕРГЕТИЧЕСКОЕ ЯДРО УНИЧТОЖЕНО!", screen);
            Assert.Contains("ПЕРЕЗАПУСТИТЬ МАТЧ", screen);

            // Nothing more spawns, and G starts nothing.
            Driver.Press(KeyCode.G);
            Driver.Wait(3f);
            Assert.Empty(LivingEnemies);
            Assert.Equal(1, ChatCount("НАЧАЛАСЬ!"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheRestartButtonLoadsTheStageAgainAndAFreshManagerStartsANewMatch(bool pureClient)
        {
            StartMatch();
            // An unattributed 1e7 hit destroys the core, which ends the match and brings up the
            // restart button.
            Hit(Core.GetComponent<CharacterBody>(), null, 1e7f);
            Driver.Step();
            // The old manager and stage are kept only to check, by reference, that both were
            // replaced.
            BaseDefenseManager old = Manager;
            Stage oldStage = Stage.instance;

            // In the pure-client case the restart request comes from a client click.
            Driver.SetPureClient(pureClient);
            Assert.True(Driver.Click("ПЕРЕЗАПУСТИТЬ"));
            Driver.Step();
            Driver.SetPureClient(false);
            // The stage is replaced within one step of the click; the new manager is checked after
            // three seconds.
            Assert.NotSame(oldStage, Stage.instance);
            Driver.Wait(3f);

            Assert.NotSame(old, Manager);
            Assert.False(Manager.IsMatchEnded);
            Assert.NotNull(Core);
            Assert.False(GameOverStatsUI.ShowStatsWindow);
            // The chat log keeps the first match's wave 1 prompt, so a count of 2 means the new
            // match announced its preparation phase once.
            Assert.Equal(2, ChatCount("для старта Волны 1/15."));
            Assert.DoesNotContain("ПЕРЕЗАПУСТИТЬ", Driver.ScreenText());
        }

        [Fact]
        public void TheRunsGameOverIsSwallowedWhileTheMatchRunsAndGoesThroughAfterItEnds()
        {
            StartMatch();
            // While the match runs, the run's game over is held back, so isGameOverServer stays
            // false.
            Run.instance.BeginGameOver(new GameEndingDef());
            Assert.False(Run.instance.isGameOverServer);

            // Once the core's death has ended the match, the same call goes through.
            Hit(Core.GetComponent<CharacterBody>(), null, 1e7f);
            Run.instance.BeginGameOver(new GameEndingDef());
            Assert.True(Run.instance.isGameOverServer);
        }
    }
}
