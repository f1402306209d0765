/*
 * Drives a started match through key presses, clicks and aim, and checks building: the shop, the
 * placement ghost, hints, upgrades, demolition, doors, station rings, repair, the Tab list, skill
 * input and the server's rules on limits and prices. Each test calls StartMatch first and then
 * works through the Driver, which steps frames and records what the screen drew, the effects
 * spawned and the chat lines. UI helpers go through the same path a player uses: open the shop
 * with B, click a card, aim, then click. ServerBuild skips the UI and calls BuildingServerManager
 * directly. Most money checks start from the 200$ balance the shop shows at the start.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2BaseDefense;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BuildingTests : HostTest
    {
        /// <summary>
        /// The placement point used by most tests; StructureAt looks for a structure within 0.05 of
        /// it.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(10f, 0f, 0f);
        /// <summary>
        /// Aiming here puts the energy core under the crosshair, so the core's hint and the U and X
        /// keys act on it.
        /// </summary>
        private static readonly Vector3 CorePoint = new Vector3(0f, 1.6f, 0f);

        private static string Shown() => Driver.ScreenText();
        /// <summary>
        /// Returns the last drawn box whose text holds the level marker, with its colour tags
        /// removed; it is null when no structure is aimed at.
        /// </summary>
        private static string Hint() => Driver.StripTags(Driver.ScreenRecord.LastOrDefault(r => r.Kind == "Box" && r.Text.Contains("[Уровень"))?.Text);
        /// <summary>
        /// A renderer counts as green only when its material's green channel is above 0.9 and its
        /// red channel is below 0.3. The ghost and the door light are checked this way.
        /// </summary>
        private static bool Green(Renderer r) => r.sharedMaterial.color.g > 0.9f && r.sharedMaterial.color.r < 0.3f;

        /// <summary>B, an optional tab, then the card (which closes the shop).</summary>
        private static void Choose(string card, string tab = null)
        {
            // B opens the shop, and one frame must pass before its buttons can be clicked.
            Driver.Press(KeyCode.B);
            Driver.Step();
            if (tab != null) { Assert.True(Driver.Click(tab)); Driver.Step(); }
            Assert.True(Driver.Click(card));
            Driver.Step();
        }

        /// <summary>Chooses the card, aims at the point and clicks the screen centre; the selection stays.</summary>
        private static BuildableStructure BuildAt(string card, Vector3 at, string tab = null)
        {
            Choose(card, tab);
            // The structure is placed where the aim ray meets the world, so the click itself can
            // stay at the screen centre.
            Driver.Aim(at);
            Driver.Step();
            Driver.Click(960f, 540f);
            // Two frames pass so the placement request is handled before the lookup runs.
            Driver.Step(2);
            return StructureAt(at);
        }

        /// <summary>
        /// The energy core is excluded, and SingleOrDefault fails if two structures stand within
        /// 0.05 of the point.
        /// </summary>
        private static BuildableStructure StructureAt(Vector3 at) =>
            World.FindAll<BuildableStructure>().SingleOrDefault(s => !s.IsEnergyCore && (s.transform.position - at).magnitude < 0.05f);

        /// <summary>
        /// Places the structure through the server call with no rotation and charges the builder as
        /// a normal build does. It returns null when the server refuses, for example over a limit
        /// or too little money.
        /// </summary>
        private static BuildableStructure ServerBuild(CharacterMaster builder, BuildableId id, Vector3 at)
        {
            BuildingServerManager.ServerPlaceStructure(builder, id, at, Quaternion.identity);
            return StructureAt(at);
        }

        /// <summary>
        /// Presses the key and then steps the given number of frames, so the effect of the key can
        /// be checked right after.
        /// </summary>
        private static void Press(KeyCode key, int frames = 1)
        {
            Driver.Press(key);
            Driver.Step(frames);
        }

        // ---------------- One test a job ----------------

        [Fact]
        public void TheShopOpensWithBShowsBalanceTabsAndCardsAndClosesOnEscapeOrACardClick()
        {
            StartMatch();
            Press(KeyCode.B);

            // While the shop is open, the cursor is shown and unlocked.
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            string shown = Shown();
            Assert.Contains("Баланс: 200$", shown);
            Assert.Contains("БЛОКИ И ЛОВУШКИ", shown);
            Assert.Contains("ТУРЕЛИ (0/10)", shown);
            Assert.Contains("ОБЩЕЕ ВОССТАНОВЛЕНИЕ", shown);
            Assert.Contains("Стандартная стена для перекрытия коридоров / HP: 1400 | Броня: 15", shown);
            GuiRecord title = Driver.ScreenRecord.Last(r => r.Text.Contains("Крепкая Стена"));
            // A price is green when the 200$ balance covers it. [∞] marks a card with no build
            // limit.
            Assert.Contains("<color=#55FF55>30$</color>", title.Text);
            Assert.Contains("[∞]", title.Text);
            // The icon art is not found, so the card shows the theme-coloured square left of the title.
            BuildableDef wall = BuildableCatalog.GetDef(BuildableId.WallBlock);
            // The fallback icon is a 60-wide texture drawn 68 units left of the title and 8 units
            // below its top.
            Assert.Contains(Driver.ScreenRecord, r => r.Kind == "Texture" && Mathf.Abs(r.Rect.x - (title.Rect.x - 68f)) < 0.01f && Mathf.Abs(r.Rect.y - (title.Rect.y + 8f)) < 0.01f && r.Rect.width == 60f);
            // The cached icon is filled with the theme colour, so any pixel, here (5, 5), matches
            // it.
            Assert.Equal(wall.ThemeColor, wall.CachedIcon.GetPixel(5, 5));

            Press(KeyCode.Escape);
            Assert.DoesNotContain("КАТАЛОГ", Shown());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // A balance of 100$ is below the generator's 110$ price, so its price turns red. [0/1]
            // shows that one generator is allowed per player.
            Local.money = 100;
            Press(KeyCode.B);
            Assert.True(Driver.Click("СТАНЦИИ"));
            Driver.Step();
            GuiRecord generator = Driver.ScreenRecord.Last(r => r.Text.Contains("Денежный Генератор"));
            Assert.Contains("<color=#FF5555>110$</color>", generator.Text);
            Assert.Contains("[0/1]", Driver.StripTags(generator.Text));

            // Clicking a card closes the shop and enters build mode even though 100$ does not
            // cover the 90$ station. Two frames pass before the mode line is read.
            Assert.True(Driver.Click("Хил-Станция"));
            Driver.Step(2);
            shown = Shown();
            Assert.DoesNotContain("КАТАЛОГ", shown);
            Assert.Contains("Режим постройки: Хил-Станция (Игроки) (90$) (Построено: 0/2)", shown);
        }

        [Fact]
        public void ASelectedCardShowsAGhostAtTheAimThatWheelAndRTurnAndTheLeftButtonPlacesIt()
        {
            StartMatch();
            Choose("Крепкая Стена");
            Driver.Aim(Spot);
            Driver.Step();

            // A single ghost object is shared, and it is moved to the aim point while a card is
            // selected.
            GameObject ghost = World.AllObjects.Single(o => o.name == "BaseDefense_GhostPreview");
            Assert.True(ghost.activeSelf);
            Assert.True((ghost.transform.position - Spot).magnitude < 0.05f);
            // Every renderer of the ghost is green while the balance covers the price.
            Assert.All(ghost.GetComponentsInChildren<Renderer>(true), r => Assert.True(Green(r)));

            Driver.Scroll(1f);
            Driver.Step();
            Press(KeyCode.R);
            // Facing along the flattened aim (+x, yaw 90), then 22.5 for the notch and 45 for R.
            Assert.Equal(157.5f, ghost.transform.rotation.eulerAngles.y, 2);

            // The 30$ wall leaves 170$ of 200$. The wall keeps the ghost's 157.5 yaw and starts at
            // level 1 with full health.
            Driver.Click(960f, 540f);
            Driver.Step(2);
            BuildableStructure wall = StructureAt(Spot);
            Assert.NotNull(wall);
            Assert.Equal(170u, Local.money);
            Assert.Equal(157.5f, wall.transform.rotation.eulerAngles.y, 2);
            Assert.Equal(TeamIndex.Player, wall.Body.teamComponent.teamIndex);
            Assert.Equal(1400f, wall.Body.healthComponent.fullHealth);
            Assert.Equal(1400f, wall.Body.healthComponent.health);
            Assert.Equal(15f, wall.Body.armor);
            Assert.Equal(1, wall.UpgradeLevel);
            Assert.Same(Local, wall.OwnerMaster);
            Assert.Contains(wall, Manager.ActiveStructures);
            // The wall has an enabled box collider on the world layer.
            Assert.Contains(wall.GetComponentsInChildren<BoxCollider>(), c => c.gameObject.layer == LayerIndex.world.intVal && c.enabled);

            // Unaffordable: the ghost turns red; the right button drops the selection and the ghost.
            Local.money = 10;
            // After the balance drops, one frame is enough for the ghost to recolour.
            Driver.Step();
            Assert.All(ghost.GetComponentsInChildren<Renderer>(true), r => Assert.False(Green(r)));
            Driver.RightClick();
            Driver.Step(2);
            Assert.False(ghost.activeSelf);
            Assert.DoesNotContain("Режим постройки", Shown());
        }

        [Fact]
        public void AimingAtAStructureShowsItsHintAndAtTheCoreOnlyItsUpgrade()
        {
            StartMatch();
            BuildAt("Крепкая Стена", Spot);

            // A level 1 wall offers an upgrade for 20$ (30 × 0.65 = 19.5, shown as 20) and a
            // demolition refund of 15$ (half of 30).
            string hint = Hint();
            Assert.Contains("Крепкая Стена [Уровень 1] (HP: 1400/1400)", hint);
            Assert.Contains("ПРОКАЧАТЬ до Ур. 2 за 20$", hint);
            Assert.Contains("Улучшение: HP: 1400 +550  |  Броня: 15 +5", hint);
            Assert.Contains("чтобы снести и вернуть +15$", hint);

            Driver.Aim(CorePoint);
            Driver.Step();
            hint = Hint();
            // The core hint shows its upgrade at 120$ but has no demolish line.
            Assert.Contains("ЭНЕРГЕТИЧЕСКОЕ ЯДРО [Уровень 1] (HP: 3500/3500)", hint);
            Assert.Contains("ПРОКАЧАТЬ до Ур. 2 за 120$", hint);
            Assert.Contains("Макс. HP: 3500 +500  |  Щит: 1500 +250  |  Броня: 15 +3", hint);
            Assert.DoesNotContain("снести", hint);
        }

        [Fact]
        public void UUpgradesTheAimedStructureAndTheCore()
        {
            StartMatch();
            BuildableStructure wall = BuildAt("Крепкая Стена", Spot);
            HealthComponent hc = wall.Body.healthComponent;
            // Lowering health to 1000 of 1400 shows that an upgrade adds the health bonus to
            // current health as well: 1000 + 550 = 1550, while full health becomes 1950.
            hc.health = 1000f;

            Press(KeyCode.U);
            Assert.Equal(2, wall.UpgradeLevel);
            Assert.Equal(150u, Local.money);
            // OriginalCost now holds the total invested, 30 for the build plus 20 for the upgrade,
            // which is the base for the refund.
            Assert.Equal(50, wall.OriginalCost);
            Assert.Equal(1950f, hc.fullHealth);
            Assert.Equal(1550f, hc.health);
            Assert.Equal(20f, wall.Body.armor);
            Assert.Contains(Driver.Effects, e => e.name == "LevelUpEffect" && (e.at - wall.Body.corePosition).magnitude < 0.01f);

            CharacterBody core = Manager.EnergyCoreBodyObject.GetComponent<CharacterBody>();
            // The armor is read before the upgrade because the check is relative: the upgrade adds
            // 3.
            float armor = core.armor;
            Driver.Aim(CorePoint);
            Driver.Step();
            // The core upgrade costs 120$, taking the 150$ left after the wall upgrade down to
            // 30$. Health rises 3500 → 4000 and the shield 1500 → 1750.
            Press(KeyCode.U);
            Assert.Equal(30u, Local.money);
            Assert.Equal(4000f, core.healthComponent.fullHealth);
            Assert.Equal(4000f, core.healthComponent.health);
            Assert.Equal(armor + 3f, core.armor);
            Assert.Equal(1750f, Manager.CoreShield.MaxCustomShield);
            Assert.Equal(2, core.GetComponent<BuildableStructure>().UpgradeLevel);
        }

        [Fact]
        public void XDemolishesTheAimedStructureForItsRefundButNotTheCore()
        {
            StartMatch();
            BuildableStructure wall = BuildAt("Крепкая Стена", Spot);
            // The wall upgrade makes the invested total 50$, so the refund below is 25$ and lifts
            // 150$ to 175$.
            Press(KeyCode.U);
            Assert.Equal(150u, Local.money);

            Press(KeyCode.X);
            Assert.Equal(175u, Local.money);
            // The structure leaves ActiveStructures at once, but its object is destroyed only
            // later. The test waits 0.2 s before checking that the Unity object compares equal to
            // null.
            Assert.DoesNotContain(wall, Manager.ActiveStructures);
            Assert.Contains(Driver.Effects, e => e.name == "OmniRecycleEffect");
            Driver.Wait(0.2f);
            Assert.True(wall == null);
            Assert.Null(StructureAt(Spot));

            Driver.Aim(CorePoint);
            Driver.Step();
            // X on the core does nothing: the money stays at 175 and the core stays alive.
            Press(KeyCode.X);
            Assert.Equal(175u, Local.money);
            Assert.True(Manager.EnergyCoreBodyObject.GetComponent<HealthComponent>().alive);

            // The counts show in the match's final statistics.
            Manager.EnergyCoreBodyObject.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { damage = 1e7f });
            Driver.Step();
            string[] lines = Shown().Split('\n');
            int built = System.Array.FindIndex(lines, l => l.Contains("Построено укреплений, турелей и станций:"));
            int demolished = System.Array.FindIndex(lines, l => l.Contains("Снесено построек:"));
            // Each statistic's count is on the line after its label, and the one wall built and
            // demolished makes both counts 1.
            Assert.EndsWith("1 шт.", lines[built + 1]);
            Assert.EndsWith("1 шт.", lines[demolished + 1]);
        }

        [Fact]
        public void FOpensAndClosesADoorAndShowsOrHidesAStationRing()
        {
            StartMatch();
            BuildableStructure door = BuildAt("Функциональная Дверь", Spot);
            // The right click drops the door selection, so the F key and the hint act on the aimed
            // door instead of the build mode.
            Driver.RightClick();
            Driver.Step();
            Transform visual = door.transform.Find("CustomStructureVisual");
            BoxCollider blocker = door.transform.Find("DoorWorldBlocker").GetComponent<BoxCollider>();
            Renderer light = visual.Find("DoorStatusLight").GetComponent<Renderer>();
            Transform leftLeaf = visual.Find("DoorLeftLeaf");
            Assert.NotNull(visual.Find("DoorRightLeaf"));
            Assert.NotNull(visual.Find("DoorCenterLock"));
            Assert.Contains("чтобы ОТКРЫТЬ дверь", Hint());

            // Twenty-five frames pass after F before the leaf position is read. Open means the
            // world blocker is disabled, the light is green and the left leaf sits at x -1.28.
            Press(KeyCode.F, 25);
            Assert.True(door.IsDoorOpen);
            Assert.False(blocker.enabled);
            Assert.True(Green(light));
            Assert.Equal(-1.28f, leftLeaf.localPosition.x, 2);
            Assert.Contains("чтобы ЗАКРЫТЬ дверь", Hint());

            Press(KeyCode.F, 25);
            Assert.False(door.IsDoorOpen);
            Assert.True(blocker.enabled);
            // When closed, the light turns bluish rather than green, the blocker is enabled again
            // and the leaf is back at -0.6.
            Assert.True(light.sharedMaterial.color.b > 0.8f && !Green(light));
            Assert.Equal(-0.6f, leftLeaf.localPosition.x, 2);

            Vector3 at = new Vector3(0f, 0f, 12f);
            BuildableStructure generator = BuildAt("Денежный Генератор", at, "СТАНЦИИ");
            // A station's radius ring starts visible, and each F press toggles it.
            GameObject ring = generator.transform.Find("CustomStructureVisual/StationRadiusRingRoot").gameObject;
            Assert.True(ring.activeSelf);
            Assert.Contains("чтобы СКРЫТЬ контур зоны действия", Hint());
            Press(KeyCode.F);
            Assert.False(ring.activeSelf);
            Assert.Contains("чтобы ПОКАЗАТЬ контур зоны действия", Hint());
            Press(KeyCode.F);
            Assert.True(ring.activeSelf);
        }

        [Fact]
        public void TheRepairTabRepairsDamagedStructuresBetweenWavesForTheShownPrice()
        {
            StartMatch();
            BuildableStructure wall = ServerBuild(Local, BuildableId.WallBlock, Spot);
            HealthComponent hc = wall.Body.healthComponent;
            // Health 900 of 1400 leaves 500 missing, which the repair tab reports as one damaged
            // structure.
            hc.health = 900f;

            Press(KeyCode.B);
            Assert.True(Driver.Click("ОБЩЕЕ ВОССТАНОВЛЕНИЕ"));
            Driver.Step(2);
            string shown = Shown();
            Assert.Contains("Поврежденных построек на карте: 1 шт.   |   Общее потерянное здоровье построек: 500 HP", shown);
            Assert.Contains("+500 HP (100% от потерь)", shown);

            Assert.True(Driver.Click("50%"));
            Driver.Step(2);
            // Half of 500 is 250 HP, and 250 × 0.04 makes the 10$ price, taken from the 170$ left
            // after the wall.
            Assert.Contains("+250 HP (50% от потерь) / Итоговая стоимость ремонта: 10$ (Ваш баланс: 170$)", Shown());
            Assert.True(Driver.Click("ПОЧИНИТЬ ВСЕ ПОСТРОЙКИ НА 50% ЗА 10$"));
            Driver.Step(2);
            Assert.Equal(160u, Local.money);
            Assert.Equal(1150f, hc.health);
            Assert.True(ChatHas("[ОБЩЕЕ ВОССТАНОВЛЕНИЕ] Все постройки на базе (1 шт.) отремонтированы на 50% от потерянного здоровья (оплачено 10$)!"));

            // The slider: a click a quarter along it sets 25 %.
            GuiRecord slider = Driver.ScreenRecord.Single(r => r.Kind == "Slider");
            // After that repair 250 HP are still missing, so 25 % is 62.5 HP, shown as 63. 62.5 ×
            // 0.04 = 2.5 rounds up to 3$.
            Driver.Click(slider.Rect.x + slider.Rect.width * 0.25f, slider.Rect.center.y);
            Driver.Step(2);
            Assert.Contains("+63 HP (25% от потерь) / Итоговая стоимость ремонта: 3$", Shown());

            Local.money = 2;
            Driver.Step();
            Assert.Contains("НЕДОСТАТОЧНО ЗОЛОТА (3$)", Shown());
            // The button still responds to a click but charges nothing when the balance is short.
            Assert.True(Driver.Click("НЕДОСТАТОЧНО ЗОЛОТА"));
            Driver.Step();
            Assert.Equal(2u, Local.money);

            // During a wave the tab is gone and the server refuses.
            Local.money = 100;
            Press(KeyCode.Escape);
            // The shop is closed, G is pressed and ten frames pass before the shop opens again
            // without the repair tab.
            Press(KeyCode.G, 10);
            Press(KeyCode.B);
            Assert.DoesNotContain("ОБЩЕЕ ВОССТАНОВЛЕНИЕ", Shown());
            // The direct server call during the wave changes neither health nor money.
            BuildingServerManager.ServerGlobalRepairAllStructures(Local, 1f);
            Assert.Equal(1150f, hc.health);
            Assert.Equal(100u, Local.money);
        }

        [Fact]
        public void HoldingTabListsOnlyThePlayersOwnStructuresAndTheTurretCount()
        {
            // StartMatch(2) adds a second player, whose flame turret must not show in the first
            // player's list.
            StartMatch(2);
            ServerBuild(Local, BuildableId.WallBlock, Spot);
            ServerBuild(Local, BuildableId.DoorBlock, new Vector3(0f, 0f, 10f));
            ServerBuild(Local, BuildableId.SpringTrap, new Vector3(0f, 0f, -10f));
            ServerBuild(Local, BuildableId.MachineGunTurret, new Vector3(-10f, 0f, 0f));
            ServerBuild(PlayerCharacterMasterController.instances[1].master, BuildableId.FlameTurret, new Vector3(20f, 0f, 0f));

            Driver.Hold(KeyCode.Tab);
            Driver.Step();
            string shown = Shown();
            // Four structures are listed, but only the machine gun counts toward the turret limit
            // of 10.
            Assert.Contains("ВАШИ ПОСТРОЙКИ (4) / Боевые турели: 1 / 10", shown);
            // The newline after the level shows that a wall line has no state tag, unlike the
            // door's closed tag.
            Assert.Contains("Крепкая Стена [Ур. 1]\n", shown);
            Assert.Contains("Функциональная Дверь [Ур. 1] [ЗАКР]", shown);
            Assert.Contains("Пружинная Установка (5x) [Ур. 1] [Зарядов: 5]", shown);
            Assert.Contains("Пулеметная Турель [Ур. 1]", shown);
            Assert.Contains("1400/1400 HP", shown);
            Assert.DoesNotContain("Турель-Огнемет", shown);
            // While Tab is held the cursor is unlocked, and it is released with the key.
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            Driver.Release(KeyCode.Tab);
            Driver.Step();
            Assert.DoesNotContain("ВАШИ ПОСТРОЙКИ", Shown());
        }

        [Fact]
        public void SkillsAreHeldReleasedWhileBuildingAndStructuresRefuseOrdinaryHeals()
        {
            StartMatch();
            // Mouse0 held feeds skill1. Opening the shop releases it and closing the shop restores
            // it while the button is still held.
            InputBankTest inputs = Local.GetBody().inputBank;
            Driver.Hold(KeyCode.Mouse0);
            Driver.Step();
            Assert.True(inputs.skill1.down);
            // The poll runs before the controller's Update, so the change shows a frame later.
            Press(KeyCode.B, 2);
            Assert.False(inputs.skill1.down);
            Press(KeyCode.Escape, 2);
            Assert.True(inputs.skill1.down);
            Driver.Release(KeyCode.Mouse0);
            Driver.Step();

            BuildableStructure wall = ServerBuild(Local, BuildableId.WallBlock, Spot);
            HealthComponent hc = wall.Body.healthComponent;
            hc.health = 1000f;
            // A damaged structure takes nothing from Heal, which returns 0, or from HealFraction.
            // A player body still heals the full 20.
            Assert.Equal(0f, hc.Heal(200f, default));
            hc.HealFraction(0.5f, default);
            Assert.Equal(1000f, hc.health);

            HealthComponent player = Local.GetBody().healthComponent;
            player.health -= 50f;
            Assert.Equal(20f, player.Heal(20f, default));
        }

        [Fact]
        public void APureClientPlacesUpgradesTogglesRepairsAndDemolishesThroughItsRequests()
        {
            StartMatch();
            // In pure-client mode, every action below goes through the client's requests, and each
            // check shows the server's result.
            Driver.SetPureClient(true);

            BuildableStructure door = BuildAt("Функциональная Дверь", Spot);
            Assert.NotNull(door);
            // The door costs 45$. The upgrade costs 29$ (45 × 0.65 = 29.25) and the repair of 100
            // HP costs 4$.
            Assert.Equal(155u, Local.money);
            Driver.RightClick();
            Driver.Step();

            Press(KeyCode.U);
            Assert.Equal(2, door.UpgradeLevel);
            Assert.Equal(126u, Local.money);
            Press(KeyCode.F);
            Assert.True(door.IsDoorOpen);

            door.Body.healthComponent.health -= 100f;
            Press(KeyCode.B);
            Assert.True(Driver.Click("ОБЩЕЕ ВОССТАНОВЛЕНИЕ"));
            Driver.Step(2);
            Assert.True(Driver.Click("ПОЧИНИТЬ"));
            Driver.Step();
            Assert.Equal(122u, Local.money);
            Assert.Equal(door.Body.healthComponent.fullHealth, door.Body.healthComponent.health);
            Press(KeyCode.Escape);

            Press(KeyCode.X);
            // The refund is half of the 74$ invested (45 + 29), which is 37, so 122 becomes 159.
            Assert.Equal(159u, Local.money);
            Assert.DoesNotContain(door, Manager.ActiveStructures);
        }

        // ---------------- Rules ----------------

        [Fact]
        public void LimitsCapTurretsPerTypeAndInTotalAndStationsPerPlayerButNotBlocksAndARefusalChargesNothing()
        {
            StartMatch(2);
            CharacterMaster other = PlayerCharacterMasterController.instances[1].master;
            // The total turret cap is lowered to 5 so that the per-type cap of 4 machine guns and
            // the total cap can both be reached.
            BaseDefensePlugin.LimitTotalTurretsPerPlayer.Value = 5;
            Local.money = 10000;

            for (int i = 0; i < 4; i++) Assert.NotNull(ServerBuild(Local, BuildableId.MachineGunTurret, new Vector3(4f * i, 0f, 20f)));
            Assert.Null(ServerBuild(Local, BuildableId.MachineGunTurret, new Vector3(16f, 0f, 20f)));
            Assert.True(ChatHas("[ЛИМИТ СТРОЙКИ] Достигнут лимит «Пулеметная Турель» (4/4)!"));
            // Only the four accepted 60$ machine guns are charged; the refused fifth costs
            // nothing.
            Assert.Equal(10000u - 4 * 60, Local.money);

            BuildableStructure flame = ServerBuild(Local, BuildableId.FlameTurret, new Vector3(0f, 0f, 24f));
            Assert.NotNull(flame);
            Assert.Null(ServerBuild(Local, BuildableId.LaserTurret, new Vector3(4f, 0f, 24f)));
            Assert.True(ChatHas("[ЛИМИТ СТРОЙКИ] Достигнут общий лимит боевых турелей (5/5)!"));
            // The flame turret at 85$ makes the fifth turret. The laser turret is then refused by
            // the total cap, not by a per-type one.
            Assert.Equal(10000u - 4 * 60 - 85, Local.money);

            // The vanilla gun is stripped from every turret but the machine gun.
            Assert.True(StructureAt(new Vector3(0f, 0f, 20f)).Body.master.GetComponent<BaseAI>().enabled);
            Assert.False(flame.Body.master.GetComponent<BaseAI>().enabled);

            Assert.NotNull(ServerBuild(Local, BuildableId.MoneyGenerator, new Vector3(0f, 0f, -20f)));
            uint before = Local.money;
            // A second generator for the same player is refused and leaves the balance unchanged,
            // but the other player can still build one.
            Assert.Null(ServerBuild(Local, BuildableId.MoneyGenerator, new Vector3(4f, 0f, -20f)));
            Assert.True(ChatHas("[ЛИМИТ СТРОЙКИ] Достигнут лимит «Денежный Генератор» (1/1)!"));
            Assert.Equal(before, Local.money);
            Assert.NotNull(ServerBuild(other, BuildableId.MoneyGenerator, new Vector3(8f, 0f, -20f)));

            // Twelve walls all go up, so blocks have no count cap, even past the default turret
            // cap of 10.
            for (int i = 0; i < 12; i++) Assert.NotNull(ServerBuild(Local, BuildableId.WallBlock, new Vector3(-30f, 0f, 4f * i)));

            int lines = Driver.ChatLog.Count;
            other.money = 29;
            // With 29$ against the 30$ wall, the build is refused and no chat line is added.
            Assert.Null(ServerBuild(other, BuildableId.WallBlock, new Vector3(-40f, 0f, 0f)));
            Assert.Equal(29u, other.money);
            Assert.Equal(lines, Driver.ChatLog.Count);
        }

        [Theory]
        [InlineData(BuildableId.WallBlock, 1, 20)]
        [InlineData(BuildableId.TeslaTurret, 3, 155)]
        [InlineData(BuildableId.LightBarricade, 1, 15)]
        public void TheUpgradeCostIs65PercentOfThePricePlus45PercentALevelAndAtLeast15(BuildableId id, int level, int cost)
        {
            StartMatch();
            BuildableStructure s = ServerBuild(Local, id, Spot);
            // Setting the level directly selects the cost row. For the wall at level 1, 30 × 0.65
            // = 19.5 gives 20. For Tesla at level 3, the cost is the price × (0.65 + 2 × 0.45) =
            // 1.55 × the price, expected as 155. The light barricade falls to the 15$ floor.
            s.UpgradeLevel = level;
            Local.money = 1000;
            BuildingServerManager.ServerUpgradeStructure(Local, s);
            Assert.Equal(1000u - (uint)cost, Local.money);
            Assert.Equal(level + 1, s.UpgradeLevel);
        }

        [Fact]
        public void TheCoreUpgradeCosts120Plus75ALevel()
        {
            StartMatch();
            BuildableStructure core = Manager.EnergyCoreBodyObject.GetComponent<BuildableStructure>();
            // At level 3 the cost is 120 + 75 × 2 = 270, consistent with 120$ at level 1.
            core.UpgradeLevel = 3;
            Local.money = 1000;
            BuildingServerManager.ServerUpgradeStructure(Local, core);
            Assert.Equal(1000u - 270, Local.money);
        }

        [Fact]
        public void TheRefundIsTheInvestedTotalTimesTheRefundPercentageRounded()
        {
            StartMatch();
            // The 35$ window leaves 165$ of the starting 200$.
            BuildableStructure window = ServerBuild(Local, BuildableId.WindowBlock, Spot);
            Assert.Equal(165u, Local.money);
            BuildingServerManager.ServerDemolishStructure(Local, window);
            // 35 x 0.5 = 17.5 rounds to 18.
            Assert.Equal(183u, Local.money);
        }

        [Theory]
        [InlineData(1000f, 0.5f, 20)]
        [InlineData(30f, 0.5f, 1)]
        public void TheRepairCosts4PercentOfTheRestoredHealthRoundedUp(float missing, float fraction, int cost)
        {
            StartMatch();
            HealthComponent hc = ServerBuild(Local, BuildableId.WallBlock, Spot).Body.healthComponent;
            // The missing health is set from full health so that each case restores missing ×
            // fraction. 1000 × 0.5 = 500 HP costs 20$, and 30 × 0.5 = 15 HP costs 0.6, rounded up
            // to 1$.
            hc.health = hc.fullHealth - missing;
            BuildingServerManager.ServerGlobalRepairAllStructures(Local, fraction);
            Assert.Equal(170u - (uint)cost, Local.money);
            Assert.Equal(hc.fullHealth - missing * (1f - fraction), hc.health, 3);
        }

        [Fact]
        public void TheRepairCountsAndHealsOnlyStructuresMissingMoreThanHalfAPoint()
        {
            StartMatch();
            HealthComponent a = ServerBuild(Local, BuildableId.WallBlock, Spot).Body.healthComponent;
            HealthComponent b = ServerBuild(Local, BuildableId.WallBlock, new Vector3(0f, 0f, 10f)).Body.healthComponent;
            // A structure missing exactly 0.5 is neither counted nor healed. The other, missing
            // 0.6, is fully healed for 0.6 × 0.04 rounded up to 1$. After two 30$ walls, 140
            // becomes 139.
            a.health = a.fullHealth - 0.5f;
            b.health = b.fullHealth - 0.6f;
            BuildingServerManager.ServerGlobalRepairAllStructures(Local, 1f);
            Assert.Equal(139u, Local.money);
            Assert.Equal(a.fullHealth - 0.5f, a.health);
            Assert.Equal(b.fullHealth, b.health);
            Assert.True(ChatHas("(1 шт.) отремонтированы на 100%"));
        }
    }
}
