/*
 * Runs the local player's side of a base-defense mode. Each frame it reads hotkeys and aim, shows
 * a preview of the selected buildable, and sends place, upgrade, demolish, door and repair
 * requests. It also draws the whole IMGUI HUD from ClientHudState. Update finds the hovered
 * structure first, then updates the ghost preview, then handles actions, so every action in a
 * frame sees that frame's hover and selection. Each request that changes the world calls the
 * server-side manager directly when NetworkServer.active is true, and otherwise sends a network
 * message to the server. The fields selectedBuildable, showBuildMenu and currentCategory carry
 * state between input handling in Update and drawing in OnGUI.
 */
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Expects a PlayerCharacterMasterController on the same GameObject, fetched in Awake. Update
    /// and OnGUI return at once unless that controller's network user is the local player and the
    /// EnableMode setting is on, so copies belonging to other players stay idle.
    /// </summary>
    public class PlayerBuildController : MonoBehaviour
    {
        /// <summary>
        /// The master, body, money and network user behind every check in this class are all
        /// reached through this reference.
        /// </summary>
        private PlayerCharacterMasterController pcmc;

        /// <summary>
        /// True while the shop window is open. It hides the ghost, blocks placement clicks and
        /// scroll rotation, and is assigned only inside SetMenuState, so the cursor lock always
        /// changes with it.
        /// </summary>
        private bool showBuildMenu = false;
        private BuildCategory currentCategory = BuildCategory.BlocksAndTraps;
        private Vector2 shopScrollPos = Vector2.zero;

        /// <summary>
        /// Catalog entry picked in the shop. It stays set after each placement, so several copies
        /// can be placed in a row, and a right click clears it.
        /// </summary>
        private BuildableDef selectedBuildable = null;
        /// <summary>
        /// Root of the preview model built by RebuildGhostMesh. While the selected Id stays the
        /// same it is reused and only switched active or inactive, not rebuilt.
        /// </summary>
        private GameObject ghostPreviewRoot = null;
        /// <summary>
        /// Two tinted copies of one base material. UpdateGhostPreviewModel assigns one of them to
        /// every renderer of the ghost each frame, depending on the money and build checks.
        /// </summary>
        private Material ghostMatValidGreen = null;
        private Material ghostMatInvalidRed = null;

        /// <summary>
        /// Extra yaw in degrees applied after the aim direction. Each wheel notch changes it by
        /// 22.5 and R adds 45. It is never reset or wrapped, which Quaternion.Euler tolerates:
        /// after 16 notches up it reads 360 and looks the same as 0.
        /// </summary>
        private float customRotationYaw = 0f;

        /// <summary>
        /// Cleared and recomputed at the start of each UpdateHoveredStructure pass. It is null when
        /// the aim ray finds no living structure within 25 units.
        /// </summary>
        private BuildableStructure hoveredStructure = null;
        /// <summary>
        /// Scroll offset of the structure list shown while Tab is held. It is kept between frames
        /// and is separate from the shop's offset.
        /// </summary>
        private Vector2 tabStructuresScrollPos = Vector2.zero;

        // =========================================================
        // ПРОЦЕДУРНЫЕ UI-ТЕКСТУРЫ
        // =========================================================
        private Texture2D darkPanelTex;
        /// <summary>
        /// Each of these is a 2x2 solid-color texture from MakeSolidTex. GUI.DrawTexture stretches
        /// it to whatever rect it is given, so one texture serves panels, bars and thin outline
        /// strips of any size.
        /// </summary>
        private Texture2D hpBarTex;
        private Texture2D shieldBarTex;
        private Texture2D brokenShieldBarTex;
        private Texture2D cardBgTex;
        private Texture2D cardHoverTex;
        private Texture2D activeTabTex;
        private Texture2D pulseReadyTex;
        private Texture2D wallhackBoxTex;
        private Texture2D bossBannerBgTex;

        // Состояние UI частичного ремонта между волнами
        private float globalRepairSliderPercent = 100f;

        /// <summary>
        /// Id the current ghost was built for. Casting -1 to the enum gives a starting value that a
        /// selected Id does not match, and any later change of selection also fails the comparison
        /// and forces a rebuild.
        /// </summary>
        private BuildableId lastGhostId = (BuildableId)(-1);

        /// <summary>
        /// Caches the controller and creates the materials and textures once, before any Update or
        /// OnGUI pass uses them.
        /// </summary>
        private void Awake()
        {
            pcmc = GetComponent<PlayerCharacterMasterController>();
            InitGhostMaterialsAndUiTextures();
        }

        /// <summary>
        /// Destroys the ghost root and every generated asset. Objects made with new Texture2D or
        /// new Material otherwise stay in memory after this component is gone.
        /// </summary>
        private void OnDestroy()
        {
            if (ghostPreviewRoot != null) Destroy(ghostPreviewRoot);
            // The generated textures and material copies belong to this controller alone.
            foreach (UnityEngine.Object generated in new UnityEngine.Object[] { ghostMatValidGreen, ghostMatInvalidRed, darkPanelTex, hpBarTex, shieldBarTex, brokenShieldBarTex, cardBgTex, cardHoverTex, activeTabTex, pulseReadyTex, wallhackBoxTex, bossBannerBgTex })
            {
                if (generated != null) Destroy(generated);
            }
        }

        /// <summary>
        /// Reports whether build mode or a modal window currently owns the mouse. It is true while
        /// the shop is open, a buildable is selected, or the stats window is showing.
        /// </summary>
        public bool ShouldBlockCombatSkills()
        {
            return showBuildMenu || selectedBuildable != null || GameOverStatsUI.ShowStatsWindow;
        }

        /// <summary>
        /// Loads the stock blueprint material from Addressables first. Any exception is swallowed
        /// and leaves baseMat null, which routes to the glow-material fallback instead of aborting
        /// Awake.
        /// </summary>
        private void InitGhostMaterialsAndUiTextures()
        {
            Material baseMat = null;
            try
            {
                // WaitForCompletion blocks the main thread until the load finishes. This runs
                // once, from Awake.
                baseMat = Addressables.LoadAssetAsync<Material>("RoR2/Base/Engi/matBlueprintsOk.mat").WaitForCompletion();
            }
            catch { }

            if (baseMat != null)
            {
                // new Material(baseMat) makes a copy, so setting the tint below does not change
                // the shared source asset. The 0.55 alpha keeps both ghost colors translucent.
                ghostMatValidGreen = new Material(baseMat);
                ghostMatValidGreen.color = new Color(0.10f, 0.95f, 0.30f, 0.55f);

                ghostMatInvalidRed = new Material(baseMat);
                ghostMatInvalidRed.color = new Color(1.0f, 0.15f, 0.15f, 0.55f);
            }
            else
            {
                ghostMatValidGreen = VanillaVisualBuilder.CreateGlowingMaterial(new Color(0.10f, 0.95f, 0.30f, 0.55f), 2.0f);
                ghostMatInvalidRed = VanillaVisualBuilder.CreateGlowingMaterial(new Color(1.0f, 0.15f, 0.15f, 0.55f), 2.0f);
            }

            darkPanelTex = MakeSolidTex(new Color(0.07f, 0.09f, 0.13f, 0.94f));
            hpBarTex = MakeSolidTex(new Color(0.20f, 0.85f, 0.30f, 0.95f));
            shieldBarTex = MakeSolidTex(new Color(0.15f, 0.70f, 1.00f, 0.95f));
            brokenShieldBarTex = MakeSolidTex(new Color(0.95f, 0.35f, 0.15f, 0.95f));
            cardBgTex = MakeSolidTex(new Color(0.13f, 0.17f, 0.23f, 0.95f));
            cardHoverTex = MakeSolidTex(new Color(0.24f, 0.35f, 0.48f, 0.98f));
            activeTabTex = MakeSolidTex(new Color(0.18f, 0.52f, 0.36f, 0.98f));
            pulseReadyTex = MakeSolidTex(new Color(0.12f, 0.62f, 0.85f, 0.98f));
            wallhackBoxTex = MakeSolidTex(new Color(0.95f, 0.15f, 0.15f, 0.88f));
            bossBannerBgTex = MakeSolidTex(new Color(0.55f, 0.08f, 0.08f, 0.95f));
        }

        /// <summary>
        /// Fills all four pixels of a 2x2 texture with one color. Apply uploads the pixels to the
        /// GPU; until it is called, the SetPixels change is not shown when drawn.
        /// </summary>
        private static Texture2D MakeSolidTex(Color col)
        {
            Texture2D tex = new Texture2D(2, 2);
            tex.SetPixels(new Color[] { col, col, col, col });
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Each link in the chain is checked in turn, so a controller with no master link or
        /// network user yet counts as not local instead of throwing.
        /// </summary>
        private bool IsLocalPlayer()
        {
            return pcmc != null && pcmc.networkUser != null && pcmc.networkUser.isLocalPlayer;
        }

        /// <summary>
        /// Key handling runs before the three per-frame passes at the end. UpdateHoveredStructure
        /// must run before HandleBuildDemolishUpgradeAndDoorActions, because the latter reads
        /// hoveredStructure.
        /// </summary>
        private void Update()
        {
            if (!IsLocalPlayer() || !BaseDefensePlugin.EnableMode.Value) return;

            // Uses the same three conditions OnGUI uses to draw the custom cursor, so the system
            // cursor is released on every frame that cursor is visible.
            if (showBuildMenu || GameOverStatsUI.ShowStatsWindow || Input.GetKey(KeyCode.Tab))
            {
                CustomCursorOverlay.ForceUnlockSystemCursor();
            }

            // The repair tab is offered only between waves. If a wave starts while it is selected,
            // the shop falls back to the first tab.
            if (ClientHudState.IsWaveActive && currentCategory == BuildCategory.GlobalRepair)
            {
                currentCategory = BuildCategory.BlocksAndTraps;
            }

            // The toggle key is ignored while the stats window is up, so the shop cannot open over
            // it. The Escape check below can only close the shop.
            if (Input.GetKeyDown(BaseDefensePlugin.ToggleBuildMenuKey.Value) && !GameOverStatsUI.ShowStatsWindow)
            {
                SetMenuState(!showBuildMenu);
            }

            if (Input.GetKeyDown(KeyCode.Escape) && showBuildMenu)
            {
                SetMenuState(false);
            }

            // Manual start needs the HUD to report that it is waiting and that no wave is active.
            // The same key pressed mid-wave does nothing.
            if (Input.GetKeyDown(BaseDefensePlugin.StartNextWaveKey.Value) && ClientHudState.WaitingForManualStart && !ClientHudState.IsWaveActive)
            {
                RequestStartWave();
            }

            // Checked against the HUD's copy of the cooldown here and again inside
            // RequestTriggerCorePulse, which the HUD button also calls.
            if (Input.GetKeyDown(BaseDefensePlugin.CorePulseSkillKey.Value) && ClientHudState.CorePulseCooldownTimer <= 0f)
            {
                RequestTriggerCorePulse();
            }

            // Rotation input is read only while a buildable is selected and the shop is closed,
            // because the shop uses the wheel for its scroll view.
            if (selectedBuildable != null && !showBuildMenu)
            {
                float scroll = Input.GetAxis("Mouse ScrollWheel");
                // The 0.01 dead zone ignores tiny axis noise. Mathf.Sign turns any larger reading
                // into one 22.5-degree step for that frame, whatever its size.
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    customRotationYaw += Mathf.Sign(scroll) * 22.5f;
                }
                if (Input.GetKeyDown(KeyCode.R))
                {
                    customRotationYaw += 45f;
                }
            }

            UpdateHoveredStructure();
            UpdateGhostPreviewModel();
            HandleBuildDemolishUpgradeAndDoorActions();
        }

        /// <summary>
        /// On the host the manager is called directly, and the ?. skips the call if no manager
        /// Instance exists. On a client a NetRequestStartNextWave message goes to the server
        /// instead.
        /// </summary>
        private void RequestStartWave()
        {
            if (NetworkServer.active)
            {
                BaseDefenseManager.Instance?.TriggerStartNextWave();
            }
            else
            {
                new NetRequestStartNextWave().Send(NetworkDestination.Server);
            }
        }

        /// <summary>
        /// The early return means a key press or click during cooldown sends nothing and calls
        /// nothing.
        /// </summary>
        private void RequestTriggerCorePulse()
        {
            if (ClientHudState.CorePulseCooldownTimer > 0f) return;

            if (NetworkServer.active)
            {
                BaseDefenseManager.Instance?.ServerTriggerCorePulse();
            }
            else
            {
                new NetRequestCorePulse().Send(NetworkDestination.Server);
            }
        }

        /// <summary>
        /// Opening the shop shows and frees the cursor for clicking. Closing it hides the cursor
        /// and locks it back to the screen center for aiming.
        /// </summary>
        private void SetMenuState(bool open)
        {
            showBuildMenu = open;
            if (showBuildMenu)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            else
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
        }

        /// <summary>
        /// Hides the ghost instead of destroying it when nothing is selected, the shop is open or
        /// the player has no body, so reselecting the same Id reuses the existing model.
        /// </summary>
        private void UpdateGhostPreviewModel()
        {
            if (selectedBuildable == null || showBuildMenu || pcmc.master == null || !pcmc.master.hasBody)
            {
                if (ghostPreviewRoot != null) ghostPreviewRoot.SetActive(false);
                return;
            }

            // Rebuilds when no ghost exists yet or the selection's Id differs from the one the
            // ghost was built for. lastGhostId is stored only after the rebuild.
            if (ghostPreviewRoot == null || lastGhostId != selectedBuildable.Id)
            {
                RebuildGhostMesh(selectedBuildable);
                lastGhostId = selectedBuildable.Id;
            }

            Vector3 targetPoint;
            Quaternion targetRot;
            // If the aim ray hits no world geometry within 36 units, the ghost is hidden for this
            // frame but kept.
            if (TryGetPlacementPoint(out targetPoint, out targetRot))
            {
                ghostPreviewRoot.SetActive(true);
                ghostPreviewRoot.transform.position = targetPoint;
                ghostPreviewRoot.transform.rotation = targetRot;

                NetworkInstanceId netId = pcmc.master.GetComponent<NetworkIdentity>().netId;
                // Cost is cast to uint to compare with master.money. For example, 150 money
                // against a cost of 200 gives false, and the ghost turns red.
                bool hasMoney = pcmc.master.money >= (uint)selectedBuildable.Cost;
                string reason;
                // The reason text is discarded here; only the returned bool affects the ghost's
                // color.
                bool canPlace = BuildingServerManager.CanPlayerBuild(netId, selectedBuildable, out reason);

                // Green only when both the money check and CanPlayerBuild pass; otherwise red.
                Material currentMat = (hasMoney && canPlace) ? ghostMatValidGreen : ghostMatInvalidRed;
                // Passing true includes renderers on inactive children, so parts that are switched
                // off still get the current tint when shown.
                Renderer[] renderers = ghostPreviewRoot.GetComponentsInChildren<Renderer>(true);
                foreach (var r in renderers)
                {
                    r.sharedMaterial = currentMat;
                }
            }
            else
            {
                ghostPreviewRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys any previous ghost and builds a fresh root. Blocks and traps, and stations, use
        /// their own builders. Every other category, turrets included, goes to BuildTurretGeometry.
        /// All three builders receive true as their last argument.
        /// </summary>
        private void RebuildGhostMesh(BuildableDef def)
        {
            if (ghostPreviewRoot != null) Destroy(ghostPreviewRoot);

            ghostPreviewRoot = new GameObject("BaseDefense_GhostPreview");
            if (def.Category == BuildCategory.BlocksAndTraps)
            {
                VanillaVisualBuilder.BuildBlockOrTrapGeometry(ghostPreviewRoot, ghostPreviewRoot.transform, def, true);
            }
            else if (def.Category == BuildCategory.Stations)
            {
                VanillaVisualBuilder.BuildStationGeometry(ghostPreviewRoot.transform, def, true);
            }
            else
            {
                VanillaVisualBuilder.BuildTurretGeometry(ghostPreviewRoot.transform, def, true);
            }
        }

        /// <summary>
        /// Returns early while any window is open or the player has no body, so clicks on the shop
        /// or stats UI never place, upgrade or demolish anything.
        /// </summary>
        private void HandleBuildDemolishUpgradeAndDoorActions()
        {
            if (showBuildMenu || GameOverStatsUI.ShowStatsWindow || pcmc.master == null || !pcmc.master.hasBody) return;

            NetworkInstanceId myNetId = pcmc.master.GetComponent<NetworkIdentity>().netId;

            // A left click repeats the ghost's checks (money, CanPlayerBuild, a placement hit)
            // before asking for placement. If any check fails, the click does nothing and no
            // message is sent. Point and rotation are computed fresh, so they match the ghost
            // shown this frame.
            if (selectedBuildable != null && Input.GetMouseButtonDown(0))
            {
                if (pcmc.master.money >= (uint)selectedBuildable.Cost)
                {
                    string reason;
                    if (BuildingServerManager.CanPlayerBuild(myNetId, selectedBuildable, out reason))
                    {
                        Vector3 buildPoint;
                        Quaternion buildRot;
                        if (TryGetPlacementPoint(out buildPoint, out buildRot))
                        {
                            // The host places the structure itself. A client sends its master net
                            // id, the buildable Id, the point and the rotation, so the server can
                            // rebuild the same request.
                            if (NetworkServer.active)
                            {
                                BuildingServerManager.ServerPlaceStructure(pcmc.master, selectedBuildable.Id, buildPoint, buildRot);
                            }
                            else
                            {
                                new NetRequestPlaceStructure(myNetId, selectedBuildable.Id, buildPoint, buildRot).Send(NetworkDestination.Server);
                            }
                        }
                    }
                }
            }

            // Checked after the placement block, so a frame with both buttons pressed still sends
            // the placement before clearing the selection.
            if (selectedBuildable != null && Input.GetMouseButtonDown(1))
            {
                selectedBuildable = null;
            }

            // Прицельные действия со структурами (Демонтаж, Апгрейд, Двери)
            if (hoveredStructure != null && hoveredStructure.Body != null)
            {
                // Client requests name the structure by its body's net id. The host paths pass the
                // component directly.
                NetworkInstanceId structNetId = hoveredStructure.Body.GetComponent<NetworkIdentity>().netId;

                // Нажатие клавиши [E] для переключения дверей или радиуса станций
                if (!hoveredStructure.IsEnergyCore && Input.GetKeyDown(BaseDefensePlugin.InteractDoorKey.Value))
                {
                    // Doors are toggled through the host or a NetRequestToggleDoor message. The
                    // station radius ring is toggled by a direct local call, and no network
                    // request is sent for it from here.
                    if (hoveredStructure.Id == BuildableId.DoorBlock)
                    {
                        if (NetworkServer.active)
                        {
                            hoveredStructure.ServerToggleDoor();
                        }
                        else
                        {
                            new NetRequestToggleDoor(structNetId).Send(NetworkDestination.Server);
                        }
                    }
                    else if (hoveredStructure.IsStationWithRadius())
                    {
                        hoveredStructure.ToggleStationRadiusRingVisibility();
                    }
                }

                // Нажатие клавиши Прокачать/Улучшить структуру ([G])
                if (Input.GetKeyDown(BaseDefensePlugin.UpgradeStructureKey.Value))
                {
                    // Unlike the E and X keys, upgrading is not blocked for the energy core. The
                    // money check uses the cost the structure reports at this moment.
                    int cost = hoveredStructure.GetUpgradeCost();
                    if (pcmc.master.money >= (uint)cost)
                    {
                        if (NetworkServer.active)
                        {
                            BuildingServerManager.ServerUpgradeStructure(pcmc.master, hoveredStructure);
                        }
                        else
                        {
                            new NetRequestUpgradeStructure(myNetId, structNetId).Send(NetworkDestination.Server);
                        }
                    }
                }

                // Нажатие клавиши Снести/Демонтажа ([X])
                if (!hoveredStructure.IsEnergyCore && Input.GetKeyDown(BaseDefensePlugin.DemolishKey.Value))
                {
                    if (NetworkServer.active)
                    {
                        BuildingServerManager.ServerDemolishStructure(pcmc.master, hoveredStructure);
                    }
                    else
                    {
                        new NetRequestDemolishStructure(myNetId, structNetId).Send(NetworkDestination.Server);
                    }
                }
            }
        }

        /// <summary>
        /// The out values are set to zero and identity first, so callers get defined values even
        /// when the method returns false.
        /// </summary>
        private bool TryGetPlacementPoint(out Vector3 point, out Quaternion rot)
        {
            point = Vector3.zero;
            rot = Quaternion.identity;

            CharacterBody body = pcmc.master?.GetBody();
            if (body == null || body.inputBank == null) return false;

            Ray ray = new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection);
            RaycastHit hit;
            // Only colliders in the world layer mask within 36 units count, and triggers are
            // ignored. This reach is longer than the 25 units used for hover detection.
            if (Physics.Raycast(ray, out hit, 36f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                // Flattens the aim onto the horizontal plane so structures stand upright at any
                // camera pitch. Looking straight down leaves a near-zero vector, so
                // Vector3.forward is used instead of an undefined direction.
                Vector3 forward = Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up);
                if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
                // Both rotations turn about the up axis, so their yaws add. For example, aiming
                // toward yaw 90 with customRotationYaw 45 gives a structure facing yaw 135.
                rot = Quaternion.LookRotation(forward.normalized, Vector3.up) * Quaternion.Euler(0f, customRotationYaw, 0f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the nearest living structure along the aim ray. The ray can pass through the
        /// player's own colliders and through colliders that are not structures, but it stops at
        /// world geometry.
        /// </summary>
        private void UpdateHoveredStructure()
        {
            hoveredStructure = null;
            CharacterBody body = pcmc.master?.GetBody();
            if (body == null || body.inputBank == null) return;

            Ray ray = new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection);
            // Unlike placement, this ray takes every layer (-1) and includes triggers, so a
            // structure is still found when the collider that was hit is a trigger.
            RaycastHit[] hits = Physics.RaycastAll(ray, 25f, -1, QueryTriggerInteraction.Collide);
            if (hits == null || hits.Length == 0) return;

            // RaycastAll does not return hits in distance order, so they are sorted nearest first
            // before the loop relies on that order.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (var h in hits)
            {
                if (h.collider == null) continue;
                // Skips colliders under the player's own body, which start at the aim origin and
                // would otherwise be hit first.
                if (h.collider.transform.IsChildOf(body.transform)) continue;

                BuildableStructure found = h.collider.GetComponentInParent<BuildableStructure>();
                if (found == null)
                {
                    // If no BuildableStructure sits above the collider, the HurtBox's health
                    // component is tried as a second route to the structure.
                    HurtBox hb = h.collider.GetComponent<HurtBox>();
                    if (hb != null && hb.healthComponent != null)
                    {
                        found = hb.healthComponent.GetComponent<BuildableStructure>();
                    }
                }
                // Terrain and world walls stop the ray, so nothing behind them is picked.
                if (found == null && h.collider.gameObject.layer == LayerIndex.world.intVal) break;

                // A dead structure does not end the search. The loop moves on to hits behind it
                // until it finds a living one or reaches world geometry.
                if (found != null && found.Body != null && found.Body.healthComponent != null && found.Body.healthComponent.alive)
                {
                    hoveredStructure = found;
                    break;
                }
            }
        }

        /// <summary>
        /// Unity calls OnGUI for every IMGUI event, so the drawing and GUI.Button checks below run
        /// several times per frame. Draw order sets stacking, and later calls appear on top.
        /// </summary>
        private void OnGUI()
        {
            if (!IsLocalPlayer() || !BaseDefensePlugin.EnableMode.Value) return;
            // With no active Stage there is nothing to show, so no HUD is drawn.
            if (Stage.instance == null) return;

            // 1. ОТРИСОВКА МАРКЕРОВ ПОСЛЕДНИХ 5 ВРАГОВ (УЛЬТРА-КОМПАКТНЫЕ ИКОНКИ)
            DrawLastFiveEnemiesWallhackMarkers();

            // 2. ВЕРХНИЙ ЦЕНТРАЛЬНЫЙ HUD (Ядро, Щит, Номер Волны)
            DrawTopCoreAndWaveHud();

            // 3. ЦЕНТРАЛЬНЫЙ БАННЕР КУЛДАУНА СМЕРТИ
            DrawRespawnCountdownBanner();

            // 4. HUD ТЕКУЩЕГО ПОСТРОЕННОГО ОБЪЕКТА В ПРИЦЕЛЕ (Интерактив E, G, X)
            DrawHoverDemolishUpgradeDoorAndBuildHints();

            // 5. СПИСОК СОБСТВЕННЫХ ПОСТРОЕК ЛЕВЫЙ ВЕРХНИЙ УГОЛ (TAB)
            if (Input.GetKey(KeyCode.Tab))
            {
                DrawTabScrollableStructuresListLeft();
            }

            // 6. КАТАЛОГ МАГАЗИНА (B) И КАСТОМНЫЙ КУРСОР СВЕРХУ ВСЕХ ЭЛЕМЕНТОВ
            if (showBuildMenu)
            {
                DrawCategorizedBuildShopWindow();
            }

            if (GameOverStatsUI.ShowStatsWindow)
            {
                GameOverStatsUI.DrawStatsModalWindow(darkPanelTex, cardBgTex, cardHoverTex);
            }

            // Drawn last so the custom cursor sits above every window drawn before it.
            if (showBuildMenu || GameOverStatsUI.ShowStatsWindow || Input.GetKey(KeyCode.Tab))
            {
                CustomCursorOverlay.DrawCursorOnTop();
            }
        }

        /// <summary>
        /// Draws a box and a distance label over each enemy whose net id the HUD lists in
        /// HighlightedEnemyBodyNetIds. It draws nothing outside an active wave or when the list is
        /// empty.
        /// </summary>
        private void DrawLastFiveEnemiesWallhackMarkers()
        {
            if (!ClientHudState.IsWaveActive || ClientHudState.HighlightedEnemyBodyNetIds == null || ClientHudState.HighlightedEnemyBodyNetIds.Count == 0) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            CharacterBody playerBody = pcmc.master?.GetBody();
            Vector3 playerPos = playerBody != null ? playerBody.corePosition : cam.transform.position;

            GUIStyle markerStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                richText = true
            };

            foreach (var netId in ClientHudState.HighlightedEnemyBodyNetIds)
            {
                // Resolves the server's net id to the local object. Ids that are not spawned on
                // this machine, or whose body is dead, are skipped.
                GameObject netObj = RoR2.Util.FindNetworkObject(netId);
                if (netObj == null) continue;

                CharacterBody enemyBody = netObj.GetComponent<CharacterBody>();
                if (enemyBody == null || enemyBody.healthComponent == null || !enemyBody.healthComponent.alive) continue;

                // Anchors the marker 1.2 units above the core position. A screen z of 0.1 or less
                // means the point is at or behind the camera, where the projected x and y would
                // come out mirrored.
                Vector3 worldChestPos = enemyBody.corePosition + Vector3.up * 1.2f;
                Vector3 screenPos = cam.WorldToScreenPoint(worldChestPos);
                if (screenPos.z <= 0.1f) continue;

                float x = screenPos.x;
                // Screen coordinates start at the bottom of the screen and GUI coordinates at the
                // top, so y is flipped.
                float y = Screen.height - screenPos.y;

                // Measured from the player's core position, or from the camera when the player has
                // no body, for example while dead.
                float dist = Vector3.Distance(playerPos, enemyBody.corePosition);

                // A hollow 28x28 square centered on the point, drawn as four 2-pixel strips. The
                // 180-wide distance label is centered 36 pixels above.
                Rect iconRect = new Rect(x - 14f, y - 14f, 28f, 28f);
                GUI.DrawTexture(new Rect(iconRect.x, iconRect.y, iconRect.width, 2), wallhackBoxTex);
                GUI.DrawTexture(new Rect(iconRect.x, iconRect.yMax - 2, iconRect.width, 2), wallhackBoxTex);
                GUI.DrawTexture(new Rect(iconRect.x, iconRect.y, 2, iconRect.height), wallhackBoxTex);
                GUI.DrawTexture(new Rect(iconRect.xMax - 2, iconRect.y, 2, iconRect.height), wallhackBoxTex);

                Rect distRect = new Rect(x - 90, y - 36, 180, 20);
                GUI.DrawTexture(distRect, darkPanelTex);
                GUI.Label(distRect, $"<color=#FF4444>🎯 ЦЕЛЬ [{dist:0}м]</color>", markerStyle);
            }
        }

        /// <summary>
        /// Builds a top-center panel whose height grows with each optional row. curY steps down
        /// through the rows in the same order the height was added up.
        /// </summary>
        private void DrawTopCoreAndWaveHud()
        {
            bool hasMut = ClientHudState.ActiveMutator != WaveMutatorType.None;
            bool waitingStart = ClientHudState.WaitingForManualStart && !ClientHudState.IsWaveActive;
            // Every tenth wave is a boss wave. With wave 10 active this is true; wave 0 is
            // excluded even though 0 % 10 is 0.
            bool isBossWave = ClientHudState.IsWaveActive && ClientHudState.CurrentWave > 0 && (ClientHudState.CurrentWave % 10 == 0);
            // Looks one wave ahead during preparation. With CurrentWave 9 and no active wave, (9 +
            // 1) % 10 is 0, so the warning shows before wave 10 starts.
            bool nextIsBoss = !ClientHudState.IsWaveActive && (ClientHudState.CurrentWave + 1) % 10 == 0;
            bool hasBossBanner = isBossWave || nextIsBoss;

            float panelW = 560f;
            // The base height of 126 covers the title, both bars and the pulse button. With a boss
            // banner, a mutator and a waiting start all present, it becomes 126 + 26 + 24 + 34 =
            // 210.
            float panelH = 126f + (hasBossBanner ? 26f : 0f) + (hasMut ? 24f : 0f) + (waitingStart ? 34f : 0f);
            float startX = (Screen.width - panelW) * 0.5f;
            float startY = 10f;

            GUI.DrawTexture(new Rect(startX, startY, panelW, panelH), darkPanelTex);

            GUIStyle titleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                richText = true
            };

            string bossBadge = isBossWave ? " <color=#FF2222>| 💀 БОСС-ВОЛНА</color>" : "";
            string nextBossInline = nextIsBoss ? " <color=#FF4444>(БОСС-ВОЛНА!)</color>" : "";

            string waveStr = ClientHudState.IsWaveActive
                ? $"<color=#FF6633>ВОЛНА {ClientHudState.CurrentWave} / {ClientHudState.MaxWaves}</color>{bossBadge}  |  Живых врагов: <b>{ClientHudState.AliveEnemiesCount}</b>"
                : $"<color=#FFEE44>ФАЗА ПОДГОТОВКИ К ВОЛНЕ {ClientHudState.CurrentWave + 1} / {ClientHudState.MaxWaves}</color>{nextBossInline}";

            float curY = startY + 4f;
            GUI.Label(new Rect(startX, curY, panelW, 22f), waveStr, titleStyle);
            curY += 22f;

            if (hasBossBanner)
            {
                Rect bossAlertRect = new Rect(startX + 20f, curY, panelW - 40f, 22f);
                GUI.DrawTexture(bossAlertRect, bossBannerBgTex);
                string bText = isBossWave ? "<color=#FFEE55>💀 ВНИМАНИЕ: БОСС-ВОЛНА [УНИЧТОЖИТЕЛЬ НА ПОЛЕ БОЯ] 💀</color>" : "<color=#FFAAAA>⚠ ПРИГОТОВЬТЕСЬ: СЛЕДУЮЩАЯ ВОЛНА — БОСС «УНИЧТОЖИТЕЛЬ»! ⚠</color>";
                GUI.Label(bossAlertRect, bText, titleStyle);
                curY += 26f;
            }

            if (hasMut)
            {
                GUI.Label(new Rect(startX, curY, panelW, 22f), "<color=#FF55FF>⚡ МУТАТОР: " + BaseDefenseManager.GetMutatorDisplayName(ClientHudState.ActiveMutator) + "</color>", titleStyle);
                curY += 24f;
            }
            else if (!hasBossBanner)
            {
                curY += 4f;
            }

            float barW = panelW - 40f;
            // Mathf.Max(1, max) keeps a zero maximum from dividing by zero. For example, 750 of
            // 1000 health fills 0.75 of the 520-pixel bar, which is 390 pixels.
            float baseHpFrac = Mathf.Clamp01(ClientHudState.CoreHealth / Mathf.Max(1f, ClientHudState.CoreMaxHealth));
            GUI.DrawTexture(new Rect(startX + 20f, curY, barW, 20f), cardBgTex);
            GUI.DrawTexture(new Rect(startX + 20f, curY, barW * baseHpFrac, 20f), hpBarTex);
            GUI.Label(new Rect(startX + 20f, curY - 2f, barW, 22f), $"<b>ЯДРО HP: {Mathf.CeilToInt(ClientHudState.CoreHealth)} / {Mathf.CeilToInt(ClientHudState.CoreMaxHealth)}</b>", titleStyle);
            curY += 25f;

            float shieldFrac = Mathf.Clamp01(ClientHudState.CoreShield / Mathf.Max(1f, ClientHudState.CoreMaxShield));
            GUI.DrawTexture(new Rect(startX + 20f, curY, barW, 20f), cardBgTex);
            if (ClientHudState.IsShieldBroken)
            {
                // The bar fills as the timer counts down. With a 10-second delay and 4 seconds
                // left it fills 1 - 0.4 = 0.6. A timer longer than the delay clamps to an empty
                // bar.
                float recharge = 1f - Mathf.Clamp01(ClientHudState.ShieldRechargeTimer / Mathf.Max(1f, BaseDefensePlugin.CoreShieldRechargeDelay.Value));
                GUI.DrawTexture(new Rect(startX + 20f, curY, barW * recharge, 20f), brokenShieldBarTex);
                GUI.Label(new Rect(startX + 20f, curY - 2f, barW, 22f), $"<b>ЩИТ ПРОБИТ! ПЕРЕЗАРЯДКА: {ClientHudState.ShieldRechargeTimer:0.0} СЕК</b>", titleStyle);
            }
            else
            {
                GUI.DrawTexture(new Rect(startX + 20f, curY, barW * shieldFrac, 20f), shieldBarTex);
                GUI.Label(new Rect(startX + 20f, curY - 2f, barW, 22f), $"<b>ЭНЕРГО-ЩИТ: {Mathf.CeilToInt(ClientHudState.CoreShield)} / {Mathf.CeilToInt(ClientHudState.CoreMaxShield)}</b>", titleStyle);
            }
            curY += 26f;

            Rect pulseRect = new Rect(startX + 40f, curY, panelW - 80f, 28f);
            // Ready only at zero, the same test the request makes, so a ready button always fires.
            bool pulseReady = ClientHudState.CorePulseCooldownTimer <= 0f;
            // Hover is read from the current event's mouse position, which is already in GUI
            // coordinates.
            bool isPulseHover = pulseRect.Contains(Event.current.mousePosition);
            GUI.DrawTexture(pulseRect, pulseReady ? (isPulseHover ? cardHoverTex : pulseReadyTex) : cardBgTex);
            string pulseText = pulseReady
                ? $"<color=#FFFFFF>⚡ ИМПУЛЬС ЯДРА (40м | 30 урона | Отпор) — Нажмите или [{BaseDefensePlugin.CorePulseSkillKey.Value}]</color>"
                : $"<color=#AAAAAA>⏳ ИМПУЛЬС ЯДРА: ПЕРЕЗАРЯДКА {ClientHudState.CorePulseCooldownTimer:0.0} СЕК</color>";
            GUI.Label(pulseRect, pulseText, titleStyle);
            // An invisible button laid over the label makes the whole bar clickable, but only
            // while the pulse is ready. A cooling-down bar is drawn without one.
            if (pulseReady && GUI.Button(pulseRect, GUIContent.none, GUIStyle.none))
            {
                RequestTriggerCorePulse();
            }
            curY += 32f;

            // This button repeats the start key's action. It only appears while the HUD is waiting
            // for a manual start and no wave is active.
            if (waitingStart)
            {
                Rect actionRect = new Rect(startX + 40f, curY, panelW - 80f, 28f);
                bool isActionHover = actionRect.Contains(Event.current.mousePosition);
                GUI.DrawTexture(actionRect, isActionHover ? cardHoverTex : activeTabTex);
                GUI.Label(actionRect, $"<color=#FFFFFF>▶ НАЧАТЬ ВОЛНУ {ClientHudState.CurrentWave + 1} (Клавиша [{BaseDefensePlugin.StartNextWaveKey.Value}])</color>", titleStyle);
                if (GUI.Button(actionRect, GUIContent.none, GUIStyle.none))
                {
                    RequestStartWave();
                }
            }
        }

        /// <summary>
        /// Shows the banner only when the HUD's respawn target is this player's master and more
        /// than 0.05 seconds remain, so a last sliver of time never shows as 0.0.
        /// </summary>
        private void DrawRespawnCountdownBanner()
        {
            if (pcmc.master == null) return;
            NetworkInstanceId myMasterNetId = pcmc.master.GetComponent<NetworkIdentity>().netId;
            if (ClientHudState.LocalRespawnMasterNetId == myMasterNetId && ClientHudState.LocalRespawnTimer > 0.05f)
            {
                float panelW = 440f;
                float panelH = 68f;
                // Centered horizontally and placed 32% down the screen, above the crosshair hints.
                Rect r = new Rect((Screen.width - panelW) * 0.5f, Screen.height * 0.32f, panelW, panelH);
                GUI.DrawTexture(r, darkPanelTex);

                GUIStyle s = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    richText = true
                };

                string msg = $"<color=#FF6655>ВЫ ПАЛИ В БОЮ!</color>\n" +
                             $"<color=#55FFAA>Возрождение у Энергетического Ядра через: {ClientHudState.LocalRespawnTimer:0.0} сек</color>";
                GUI.Label(r, msg, s);
            }
        }

        /// <summary>
        /// Lists this player's living structures, excluding the energy core, in a scrollable panel
        /// on the left. The panel is rebuilt from ActiveStructures on every OnGUI call.
        /// </summary>
        private void DrawTabScrollableStructuresListLeft()
        {
            if (BaseDefenseManager.Instance == null || pcmc.master == null) return;
            NetworkInstanceId myMasterNetId = pcmc.master.GetComponent<NetworkIdentity>().netId;

            List<BuildableStructure> playerOwnedStructs = new List<BuildableStructure>();
            foreach (var struc in BaseDefenseManager.Instance.ActiveStructures)
            {
                if (struc == null || struc.IsEnergyCore || struc.Body == null || struc.Body.healthComponent == null || !struc.Body.healthComponent.alive) continue;
                // Ownership matches either the stored owner net id or the owner master reference,
                // so a structure matching either one appears in the list.
                if (struc.OwnerMasterNetId == myMasterNetId || struc.OwnerMaster == pcmc.master)
                {
                    playerOwnedStructs.Add(struc);
                }
            }

            float panelX = 16f;
            float panelY = 120f;
            float panelW = 320f;
            float panelH = 440f;
            GUI.DrawTexture(new Rect(panelX, panelY, panelW, panelH), darkPanelTex);

            GUIStyle titleS = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                richText = true
            };

            // Выводим текущее количество боевых турелей (оборонительных)
            int currentBattleTurrets = BuildingServerManager.GetPlayerTotalTurretsCount(myMasterNetId);
            int maxGlobalTurretLimit = BaseDefensePlugin.LimitTotalTurretsPerPlayer.Value;

            GUI.Label(new Rect(panelX, panelY + 8f, panelW, 40f), $"<color=#FFEE55>ВАШИ ПОСТРОЙКИ ({playerOwnedStructs.Count})</color>\n" +
                      $"<size=12><color=#88DDFF>Боевые турели: {currentBattleTurrets} / {maxGlobalTurretLimit}</color></size>", titleS);

            Rect scrollRect = new Rect(panelX + 8f, panelY + 52f, panelW - 16f, panelH - 60f);
            // Each entry takes 48 pixels. Twelve entries need 12 * 48 + 10 = 586, taller than the
            // 380-pixel view, so the list scrolls; with fewer entries the view height is used.
            float contentH = Mathf.Max(scrollRect.height, playerOwnedStructs.Count * 48f + 10f);
            Rect contentRect = new Rect(0f, 0f, scrollRect.width - 20f, contentH);

            // BeginScrollView returns the new offset, which has to be stored back every call or
            // the list snaps to the top.
            tabStructuresScrollPos = GUI.BeginScrollView(scrollRect, tabStructuresScrollPos, contentRect);

            GUIStyle entryNameStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                richText = true
            };

            for (int i = 0; i < playerOwnedStructs.Count; i++)
            {
                BuildableStructure struc = playerOwnedStructs[i];
                // Rows are 48 apart but cards are 42 tall, leaving a 6-pixel gap between entries.
                float entryY = i * 48f;

                Rect entryRect = new Rect(2f, entryY, contentRect.width - 4f, 42f);
                GUI.DrawTexture(entryRect, cardBgTex);

                // Both values are rounded up to whole numbers. The maximum is at least 1, so the
                // fraction stays defined for a zero-health maximum.
                float strucHp = Mathf.CeilToInt(struc.Body.healthComponent.health);
                float strucMaxHp = Mathf.Max(1f, Mathf.CeilToInt(struc.Body.healthComponent.fullHealth));
                float hpFrac = Mathf.Clamp01(strucHp / strucMaxHp);

                string upgradeTag = $" [Ур. {struc.UpgradeLevel}]";
                // Spring traps add their remaining charges to the tag, and doors add their open or
                // closed state.
                if (struc.Id == BuildableId.SpringTrap)
                {
                    upgradeTag += $" [Зарядов: {struc.SpringUsesRemaining}]";
                }
                else if (struc.Id == BuildableId.DoorBlock)
                {
                    upgradeTag += struc.IsDoorOpen ? " [ОТКР]" : " [ЗАКР]";
                }

                GUI.Label(new Rect(10f, entryY + 3f, contentRect.width - 20f, 20f), "<color=#FFFFFF>" + struc.Body.GetDisplayName() + "</color><color=#FFCC55>" + upgradeTag + "</color>", entryNameStyle);

                Rect barRect = new Rect(10f, entryY + 25f, contentRect.width - 24f, 12f);
                GUI.DrawTexture(barRect, darkPanelTex);
                GUI.DrawTexture(new Rect(barRect.x, barRect.y, barRect.width * hpFrac, barRect.height), hpBarTex);
                GUI.Label(new Rect(barRect.x, barRect.y - 3f, barRect.width, 16f), $"<size=10>{strucHp}/{strucMaxHp} HP</size>", titleS);
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws two independent boxes: one for the hovered structure, below the crosshair, and one
        /// for the active build mode, near the bottom of the screen. Both can show at once.
        /// </summary>
        private void DrawHoverDemolishUpgradeDoorAndBuildHints()
        {
            GUIStyle hintStyle = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 13,
                richText = true
            };

            if (hoveredStructure != null && hoveredStructure.Body != null)
            {
                float currentHp = Mathf.CeilToInt(hoveredStructure.Body.healthComponent.health);
                float maxHp = Mathf.CeilToInt(hoveredStructure.Body.healthComponent.fullHealth);

                int upgradeCost = hoveredStructure.GetUpgradeCost();
                // Money counts as 0 when there is no master, so the upgrade cost shows red instead
                // of throwing.
                bool canAffordUpgrade = (pcmc.master != null ? pcmc.master.money : 0u) >= (uint)upgradeCost;
                string upgradeColor = canAffordUpgrade ? "#55FF55" : "#FF5555";

                string nextEffect = hoveredStructure.GetUpgradePreviewDescription();

                string springChargesLine = "";
                if (!hoveredStructure.IsEnergyCore && hoveredStructure.Id == BuildableId.SpringTrap)
                {
                    springChargesLine = $" | Зарядов: <b>{hoveredStructure.SpringUsesRemaining}</b>";
                }

                string upgradeHint = $"Нажмите <color=#55FFAA>[{BaseDefensePlugin.UpgradeStructureKey.Value}]</color> ПРОКАЧАТЬ до <b>Ур. {hoveredStructure.UpgradeLevel + 1}</b> за <color={upgradeColor}><b>{upgradeCost}$</b></color>\n" +
                                     $"<color=#B8E6FF>Улучшение: {nextEffect}</color>";

                string demolishHint = "";
                if (!hoveredStructure.IsEnergyCore)
                {
                    // The refund is the structure's original cost times the configured percentage,
                    // rounded. For example, 100 at 0.5 shows +50.
                    int refundVal = Mathf.RoundToInt(hoveredStructure.OriginalCost * BaseDefensePlugin.RefundPercentage.Value);
                    demolishHint = $"\nНажмите <color=#FFCC00>[{BaseDefensePlugin.DemolishKey.Value}]</color> чтобы снести и вернуть <color=#55FF55>+{refundVal}$</color>";
                }

                string doorOrStationHint = "";
                if (!hoveredStructure.IsEnergyCore)
                {
                    if (hoveredStructure.Id == BuildableId.DoorBlock)
                    {
                        doorOrStationHint = $"\nНажмите <color=#00EEFF>[{BaseDefensePlugin.InteractDoorKey.Value}]</color> чтобы {(hoveredStructure.IsDoorOpen ? "ЗАКРЫТЬ" : "ОТКРЫТЬ")} дверь";
                    }
                    else if (hoveredStructure.IsStationWithRadius())
                    {
                        doorOrStationHint = $"\nНажмите <color=#00EEFF>[{BaseDefensePlugin.InteractDoorKey.Value}]</color> чтобы {(hoveredStructure.IsRadiusRingVisible ? "СКРЫТЬ" : "ПОКАЗАТЬ")} контур зоны действия";
                    }
                }

                bool hasExtra = !string.IsNullOrEmpty(doorOrStationHint);
                // The core shows no demolish or door line, so its box is shortest at 76. An extra
                // door or station line needs 114; other structures use 96.
                float boxH = hoveredStructure.IsEnergyCore ? 76f : (hasExtra ? 114f : 96f);
                GUI.Box(new Rect(Screen.width * 0.5f - 285f, Screen.height * 0.5f + 32f, 570f, boxH),
                        $"<b>{hoveredStructure.Body.GetDisplayName()} [Уровень {hoveredStructure.UpgradeLevel}]</b> (HP: {currentHp}/{maxHp}{springChargesLine})\n{upgradeHint}{demolishHint}{doorOrStationHint}", hintStyle);
            }

            if (selectedBuildable != null && !showBuildMenu)
            {
                // Uses NetworkInstanceId.Invalid when there is no master, so the count lookup
                // still receives a value.
                int currentCount = BuildingServerManager.GetPlayerStructureCount((pcmc.master != null ? pcmc.master.GetComponent<NetworkIdentity>().netId : NetworkInstanceId.Invalid), selectedBuildable.Id);
                // A MaxLimitPerPlayer of 0 or less is shown as no limit; a positive value shows
                // built/limit.
                string limitInfo = selectedBuildable.MaxLimitPerPlayer > 0 ? $" (Построено: {currentCount}/{selectedBuildable.MaxLimitPerPlayer})" : " (Без лимита)";

                GUI.Box(new Rect(Screen.width * 0.5f - 250f, Screen.height - 96f, 500f, 56f),
                        $"Режим постройки: <color=#44FF66><b>{selectedBuildable.Name}</b> ({selectedBuildable.Cost}$){limitInfo}</color>\n" +
                        $"[ЛКМ] Поставить  |  [Колесо / R] Повернуть  |  [ПКМ] Отмена  |  [TAB] Список построек", hintStyle);
            }
        }

        /// <summary>
        /// Draws the centered shop with category tabs and a two-column grid of cards. On the repair
        /// tab between waves, the grid is replaced by the repair panel.
        /// </summary>
        private void DrawCategorizedBuildShopWindow()
        {
            float w = 860f;
            float h = 560f;
            float startX = (Screen.width - w) * 0.5f;
            float startY = (Screen.height - h) * 0.5f;

            GUI.DrawTexture(new Rect(startX, startY, w, h), darkPanelTex);

            GUIStyle headerStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                richText = true
            };

            uint playerMoney = (pcmc.master != null ? pcmc.master.money : 0u);
            NetworkInstanceId myNetId = pcmc.master != null ? pcmc.master.GetComponent<NetworkIdentity>().netId : NetworkInstanceId.Invalid;

            GUI.Label(new Rect(startX, startY + 10f, w, 28f),
                      $"<color=#FFEE55>КАТАЛОГ СТРОИТЕЛЬСТВА БАЗЫ</color>   |   Баланс: <color=#55FF55>{playerMoney}$</color>   |   Закрыть: [{BaseDefensePlugin.ToggleBuildMenuKey.Value}]", headerStyle);

            // The fourth tab is shown only between waves while the HUD is waiting for a manual
            // start, matching the reset in Update.
            bool isPrepPhase = !ClientHudState.IsWaveActive && ClientHudState.WaitingForManualStart;
            int tabsCount = isPrepPhase ? 4 : 3;
            float tabSpacing = 10f;
            // Tabs share the width left after the margins and gaps. With 4 tabs: (860 - 40 - 30) /
            // 4 = 197.5 each. With 3 tabs: (860 - 40 - 20) / 3 is about 266.7.
            float tabW = (w - 40f - (tabSpacing * (tabsCount - 1))) / tabsCount;
            float tabStartY = startY + 46f;

            DrawCategoryTabButton(new Rect(startX + 20f, tabStartY, tabW, 36f), BuildCategory.BlocksAndTraps, "🧱 БЛОКИ И ЛОВУШКИ");
            DrawCategoryTabButton(new Rect(startX + 20f + (tabW + tabSpacing) * 1f, tabStartY, tabW, 36f), BuildCategory.Turrets, $"🔫 ТУРЕЛИ ({BuildingServerManager.GetPlayerTotalTurretsCount(myNetId)}/{BaseDefensePlugin.LimitTotalTurretsPerPlayer.Value})");
            DrawCategoryTabButton(new Rect(startX + 20f + (tabW + tabSpacing) * 2f, tabStartY, tabW, 36f), BuildCategory.Stations, "⚡ СТАНЦИИ");

            if (isPrepPhase)
            {
                DrawCategoryTabButton(new Rect(startX + 20f + (tabW + tabSpacing) * 3f, tabStartY, tabW, 36f), BuildCategory.GlobalRepair, "🔧 ОБЩЕЕ ВОССТАНОВЛЕНИЕ");
            }

            // Both conditions are needed. If the repair category is still selected outside the
            // prep phase, the code falls through to the card grid filtered by that category.
            if (currentCategory == BuildCategory.GlobalRepair && isPrepPhase)
            {
                Rect repairArea = new Rect(startX + 24f, startY + 96f, w - 48f, h - 116f);
                DrawGlobalRepairCatalogPanel(repairArea, playerMoney, myNetId);
                return;
            }

            // FindAll builds a new filtered list from the catalog on every draw, so catalog order
            // sets card order.
            List<BuildableDef> visibleItems = BuildableCatalog.Definitions.FindAll(d => d.Category == currentCategory);

            Rect viewRect = new Rect(startX + 18f, startY + 92f, w - 36f, h - 108f);
            int columns = 2;
            // Rows are rounded up. For example, 5 items in 2 columns make ceil(2.5) = 3 rows.
            int rows = Mathf.CeilToInt((float)visibleItems.Count / columns);

            float cardW = 390f;
            float cardH = 88f;
            // Three rows need 3 * 100 + 10 = 310, less than the 442-pixel view, so the view height
            // is used and nothing scrolls.
            float scrollContentH = Mathf.Max(viewRect.height - 10f, rows * (cardH + 12f) + 10f);
            Rect scrollChildRect = new Rect(0, 0, w - 60f, scrollContentH);

            shopScrollPos = GUI.BeginScrollView(viewRect, shopScrollPos, scrollChildRect);

            GUIStyle titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                richText = true
            };

            GUIStyle descStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                wordWrap = true,
                richText = true
            };

            for (int i = 0; i < visibleItems.Count; i++)
            {
                BuildableDef def = visibleItems[i];
                int row = i / columns;
                int col = i % columns;

                // Cards sit 404 pixels apart horizontally (390 + 14) and 100 apart vertically (88
                // + 12).
                Rect cardRect = new Rect(col * (cardW + 14f), row * (cardH + 12f), cardW, cardH);

                int currentCount = BuildingServerManager.GetPlayerStructureCount(myNetId, def.Id);
                string lockReason;
                // The lock reason is not shown. Only the bool turns the price red, together with
                // the money check.
                bool canPlace = BuildingServerManager.CanPlayerBuild(myNetId, def, out lockReason);
                bool canAfford = playerMoney >= (uint)def.Cost;

                bool isHover = cardRect.Contains(Event.current.mousePosition);
                GUI.DrawTexture(cardRect, isHover ? cardHoverTex : cardBgTex);

                // When no icon is returned, the card is drawn with text only; the text position
                // does not shift.
                Texture2D icon = BuildableCatalog.GetOrLoadIcon(def);
                if (icon != null)
                {
                    GUI.DrawTexture(new Rect(cardRect.x + 8f, cardRect.y + 14f, 60f, 60f), icon);
                }

                string costColor = (canAfford && canPlace) ? "#55FF55" : "#FF5555";
                // The count turns red once it reaches the per-player limit, and unlimited items
                // show an infinity tag.
                string limitTag = def.MaxLimitPerPlayer > 0 ? $"  <color={(currentCount >= def.MaxLimitPerPlayer ? "#FF6666" : "#88DDFF")}>[{currentCount}/{def.MaxLimitPerPlayer}]</color>" : "  <color=#88FFAA>[∞]</color>";

                GUI.Label(new Rect(cardRect.x + 76f, cardRect.y + 6f, cardW - 82f, 22f), $"<color=#FFFFFF>{def.Name}</color> — <color={costColor}>{def.Cost}$</color>{limitTag}", titleStyle);
                string dmgBadge = def.BaseDamage > 0 ? $" | Урон: {def.BaseDamage:0.#}" : "";
                GUI.Label(new Rect(cardRect.x + 76f, cardRect.y + 28f, cardW - 82f, 54f), $"<color=#CCCCCC>{def.ShortDesc}</color>\n<color=#88CCFF>HP: {def.MaxHealth} | Броня: {def.BaseArmor}{dmgBadge}</color>", descStyle);

                // Clicking selects the card even when it is unaffordable or locked. The ghost then
                // shows red, and left clicks fail the local checks and send nothing.
                if (GUI.Button(cardRect, GUIContent.none, GUIStyle.none))
                {
                    selectedBuildable = def;
                    SetMenuState(false);
                }
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Shows the total missing health across damaged structures, lets the player choose a
        /// repair percentage, and sends a repair request with that fraction. Cost and totals are
        /// recomputed on every draw.
        /// </summary>
        private void DrawGlobalRepairCatalogPanel(Rect area, uint playerMoney, NetworkInstanceId myNetId)
        {
            GUI.DrawTexture(area, cardBgTex);

            float totalMissingHp = BuildingServerManager.CalculateTotalMissingStructuresHealth(out int numDamaged);
            // The slider's 0–100 percent becomes a 0–1 fraction. For example, 800 missing HP at
            // 50% gives 400 HP of healing, with the cost calculated by the manager from both
            // values.
            float repairFracMultiplier = Mathf.Clamp01(globalRepairSliderPercent / 100f);
            float targetHealAmount = totalMissingHp * repairFracMultiplier;
            int repairCost = BuildingServerManager.CalculateGlobalRepairCost(totalMissingHp, repairFracMultiplier);

            GUIStyle headerStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                richText = true
            };

            GUIStyle subStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 15,
                richText = true
            };

            float currentY = area.y + 24f;

            // Заголовок
            GUI.Label(new Rect(area.x, currentY, area.width, 30f), "<color=#44FFAA>🔧 ЦЕНТР ОБЩЕГО ВОССТАНОВЛЕНИЯ БАЗЫ (ДОСТУПЕН МЕЖДУ ВОЛНАМИ)</color>", headerStyle);
            currentY += 42f;

            GUI.Label(new Rect(area.x, currentY, area.width, 28f),
                      $"Поврежденных построек на карте: <b><color=#FFEE55>{numDamaged} шт.</color></b>   |   " +
                      $"Общее потерянное здоровье построек: <b><color=#FF6666>{Mathf.CeilToInt(totalMissingHp)} HP</color></b>", subStyle);
            currentY += 48f;

            // Anything at or below 0.5 missing HP counts as fully repaired, and the method returns
            // before drawing the slider and buttons.
            if (totalMissingHp <= 0.5f)
            {
                GUI.Label(new Rect(area.x, currentY + 40f, area.width, 40f), "<color=#55FF55>✔ Все постройки на базе полностью исправны (потерянного здоровья нет)!</color>", headerStyle);
                return;
            }

            GUI.Label(new Rect(area.x, currentY, area.width, 26f), $"Выберите процент восстановления от потерянного здоровья: <b><color=#55EEFF>{Mathf.RoundToInt(globalRepairSliderPercent)}%</color></b>", headerStyle);
            currentY += 34f;

            Rect sliderRect = new Rect(area.x + 120f, currentY, area.width - 240f, 28f);
            // HorizontalSlider returns the new value, so it has to be assigned back to persist
            // between frames.
            globalRepairSliderPercent = GUI.HorizontalSlider(sliderRect, globalRepairSliderPercent, 0f, 100f);
            currentY += 32f;

            // Кнопки быстрого выбора процентов
            float presetBtnW = 110f;
            // Four 110-wide buttons with three 10-pixel gaps take 470 pixels, centered in the area
            // by half of the leftover width.
            float presetStartX = area.x + (area.width - (presetBtnW * 4 + 30f)) * 0.5f;
            float[] presetValues = { 25f, 50f, 75f, 100f };

            for (int i = 0; i < presetValues.Length; i++)
            {
                Rect pRect = new Rect(presetStartX + i * (presetBtnW + 10f), currentY, presetBtnW, 30f);
                bool isPresetHover = pRect.Contains(Event.current.mousePosition);
                GUI.DrawTexture(pRect, isPresetHover ? cardHoverTex : darkPanelTex);
                GUI.Label(pRect, $"<b>{presetValues[i]:0}%</b>", subStyle);

                if (GUI.Button(pRect, GUIContent.none, GUIStyle.none))
                {
                    globalRepairSliderPercent = presetValues[i];
                }
            }
            currentY += 50f;

            // A cost of 0, for example at 0%, counts as unaffordable, so the button shows a prompt
            // to pick more than 0% instead of sending a repair.
            bool canAffordRepair = playerMoney >= (uint)repairCost && repairCost > 0;
            string repairColor = canAffordRepair ? "#55FF55" : "#FF5555";
            GUI.Label(new Rect(area.x, currentY, area.width, 56f),
                      $"Будет восстановлено здоровья всем постройкам: <b><color=#44FF66>+{Mathf.CeilToInt(targetHealAmount)} HP</color></b> ({Mathf.RoundToInt(globalRepairSliderPercent)}% от потерь)\n" +
                      $"Итоговая стоимость ремонта: <b><color={repairColor}>{repairCost}$</color></b> (Ваш баланс: {playerMoney}$)", headerStyle);
            currentY += 72f;

            Rect actionBtnRect = new Rect(area.x + (area.width - 420f) * 0.5f, currentY, 420f, 48f);
            bool isBtnHover = actionBtnRect.Contains(Event.current.mousePosition);
            GUI.DrawTexture(actionBtnRect, canAffordRepair ? (isBtnHover ? cardHoverTex : activeTabTex) : darkPanelTex);
            string btnText = canAffordRepair ? $"<color=#FFFFFF>🛠 ПОЧИНИТЬ ВСЕ ПОСТРОЙКИ НА {Mathf.RoundToInt(globalRepairSliderPercent)}% ЗА {repairCost}$</color>" : (repairCost <= 0 ? "<color=#AAAAAA>Выберите процент больше 0%</color>" : $"<color=#FF6666>НЕДОСТАТОЧНО ЗОЛОТА ({repairCost}$)</color>");
            GUI.Label(actionBtnRect, btnText, headerStyle);

            // The request carries the repair fraction, not the displayed cost. Clients send it in
            // a NetRequestGlobalRepairAll message, and the host calls the repair directly.
            if (canAffordRepair && GUI.Button(actionBtnRect, GUIContent.none, GUIStyle.none))
            {
                if (NetworkServer.active)
                {
                    BuildingServerManager.ServerGlobalRepairAllStructures(pcmc.master, repairFracMultiplier);
                }
                else
                {
                    new NetRequestGlobalRepairAll(myNetId, repairFracMultiplier).Send(NetworkDestination.Server);
                }
            }
        }

        /// <summary>
        /// Draws one tab. The active tab keeps its color regardless of hover, and a click selects
        /// the category and resets the shop's scroll so the new list starts at the top.
        /// </summary>
        private void DrawCategoryTabButton(Rect rect, BuildCategory cat, string title)
        {
            bool isActive = currentCategory == cat;
            bool isHover = rect.Contains(Event.current.mousePosition);

            GUI.DrawTexture(rect, isActive ? activeTabTex : (isHover ? cardHoverTex : cardBgTex));

            GUIStyle s = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                richText = true
            };

            GUI.Label(rect, title, s);
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
            {
                currentCategory = cat;
                shopScrollPos = Vector2.zero;
            }
        }
    }
}
