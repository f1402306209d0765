/*
 * Draws, with Unity's immediate-mode GUI, a button at the top centre of the screen that opens a
 * centred window of stepper rows. Those rows edit BepInEx config entries held as static fields on
 * BaseDefensePlugin. Awake builds flat-colour textures that every draw reuses, and each OnGUI pass
 * redraws the button and, while the window is open, the window and its scrolling rows. Step
 * buttons change entries in place and refresh catalog prices, but the values reach clients only
 * when SyncIfHost runs from the close, save, reset or mode buttons, and only the server sends.
 * Editing is allowed on the server or when no client is active; other peers see the values
 * read-only.
 */
using System;
using BepInEx.Configuration;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Полноэкранный конфигуратор режима «Защита базы» v2.5 в лобби.
    /// Хост меняет параметры кнопками шага и рассылает их клиентам.
    /// </summary>
    public class LobbyConfiguratorUI : MonoBehaviour
    {
        /// <summary>
        /// Toggled by the top button and cleared by the close and save buttons. While it is false,
        /// OnGUI draws only the top button and leaves the cursor alone.
        /// </summary>
        private bool isWindowOpen = false;

        // Визуальные текстуры (сгенерированы процедурно в рантайме)
        private Texture2D windowBgTex;
        private Texture2D headerBgTex;
        private Texture2D sectionBgTex;
        private Texture2D btnNormalTex;
        private Texture2D btnHoverTex;
        private Texture2D toggleOnTex;
        private Texture2D toggleOffTex;

        /// <summary>
        /// Kept across OnGUI passes so the scroll offset survives between frames.
        /// GUI.BeginScrollView returns the updated offset each pass and it is stored back here. It
        /// is not reset on close, so reopening shows the last position.
        /// </summary>
        private Vector2 scrollPos = Vector2.zero;

        /// <summary>
        /// Textures are built once here rather than in OnGUI, which can run several times per
        /// frame. Alpha values just below 1 let the scene show faintly through the window.
        /// </summary>
        private void Awake()
        {
            windowBgTex = MakeTex(new Color(0.07f, 0.09f, 0.13f, 0.96f));
            headerBgTex = MakeTex(new Color(0.12f, 0.18f, 0.28f, 0.98f));
            sectionBgTex = MakeTex(new Color(0.11f, 0.14f, 0.2f, 0.92f));
            btnNormalTex = MakeTex(new Color(0.18f, 0.26f, 0.38f, 0.95f));
            btnHoverTex = MakeTex(new Color(0.28f, 0.42f, 0.6f, 0.98f));
            toggleOnTex = MakeTex(new Color(0.15f, 0.65f, 0.3f, 0.95f));
            toggleOffTex = MakeTex(new Color(0.65f, 0.18f, 0.18f, 0.95f));
        }

        private void OnDestroy()
        {
            // The generated textures belong to this window alone and go with it.
            foreach (Texture2D generated in new Texture2D[] { windowBgTex, headerBgTex, sectionBgTex, btnNormalTex, btnHoverTex, toggleOnTex, toggleOffTex })
            {
                if (generated != null) Destroy(generated);
            }
        }

        /// <summary>
        /// Returns a 2×2 texture filled with one colour, which GUI.DrawTexture stretches over any
        /// rectangle. SetPixels needs exactly width × height entries, hence four colours. Apply
        /// uploads the pixels so they appear when drawn.
        /// </summary>
        private static Texture2D MakeTex(Color col)
        {
            Texture2D t = new Texture2D(2, 2);
            t.SetPixels(new Color[] { col, col, col, col });
            t.Apply();
            return t;
        }

        /// <summary>
        /// Order matters in IMGUI, because controls drawn later paint over earlier ones. The window
        /// goes over the top button, and the cursor is drawn last, over the window. The cursor
        /// calls run only while the window is open.
        /// </summary>
        private void OnGUI()
        {
            DrawLobbyTopButton();
            if (isWindowOpen)
            {
                CustomCursorOverlay.ForceUnlockSystemCursor();
                DrawConfiguratorModalWindow();
                CustomCursorOverlay.DrawCursorOnTop();
            }
        }

        /// <summary>
        /// Every button in this class follows one pattern: a texture, a rich-text label, then an
        /// invisible GUI.Button with GUIStyle.none over the same rectangle that only catches the
        /// click. This one is 360 px wide and centred; on a 1920 px screen, x = 960 − 180 = 780.
        /// </summary>
        private void DrawLobbyTopButton()
        {
            float btnW = 360f;
            float btnH = 44f;
            float x = (Screen.width * 0.5f) - (btnW * 0.5f);
            float y = 18f;
            Rect btnRect = new Rect(x, y, btnW, btnH);

            // Hover is read from the current event's mouse position, so the highlight follows the
            // pointer on every repaint without stored state.
            bool hover = btnRect.Contains(Event.current.mousePosition);
            GUI.DrawTexture(btnRect, hover ? btnHoverTex : headerBgTex);
            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                richText = true
            };
            string status = BaseDefensePlugin.EnableMode.Value ? "<color=#44FF66>[ВКЛ]</color>" : "<color=#FF5555>[ВЫКЛ]</color>";
            GUI.Label(btnRect, "⚙ НАСТРОЙКИ ЗАЩИТЫ БАЗЫ v2.5 " + status, style);
            if (GUI.Button(btnRect, GUIContent.none, GUIStyle.none))
            {
                // Only flips local visibility; nothing is sent to clients here.
                isWindowOpen = !isWindowOpen;
            }
        }

        /// <summary>
        /// Draws an 820×640 window centred on screen, a scroll view of rows and the bottom buttons.
        /// Rows are laid out top to bottom by one running y value. Each row helper takes that y by
        /// reference, draws at it and advances it, so rows stack without fixed coordinates, and
        /// inserting a row only needs a call in the right place.
        /// </summary>
        private void DrawConfiguratorModalWindow()
        {
            // True on the server and also when no client is active, as in a local session. A
            // connected non-server client gets false and sees every row read-only; only the close
            // and save buttons work for it.
            bool isHost = NetworkServer.active || !NetworkClient.active;

            float wW = 820f;
            float wH = 640f;
            // On a 1920×1080 screen the window's top-left corner lands at (550, 220).
            float wX = (Screen.width - wW) * 0.5f;
            float wY = (Screen.height - wH) * 0.5f;

            // Основная подложка и шапка конфигуратора
            GUI.DrawTexture(new Rect(wX, wY, wW, wH), windowBgTex);
            GUI.DrawTexture(new Rect(wX, wY, wW, 48f), headerBgTex);
            GUIStyle titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold, richText = true };
            GUI.Label(new Rect(wX, wY + 10f, wW, 28f), "<color=#FFEE55>КОНФИГУРАТОР РЕЖИМА «ЗАЩИТА БАЗЫ v2.5»</color>", titleStyle);

            // Кнопка закрытия (X)
            Rect closeBtn = new Rect(wX + wW - 42f, wY + 8f, 32f, 32f);
            GUI.DrawTexture(closeBtn, toggleOffTex);
            GUI.Label(closeBtn, "<b>X</b>", titleStyle);
            if (GUI.Button(closeBtn, GUIContent.none, GUIStyle.none))
            {
                isWindowOpen = false;
                // Closing syncs as well, so stepper changes made before pressing X still reach the
                // clients.
                SyncIfHost();
            }

            // Область прокрутки
            Rect scrollRect = new Rect(wX + 16f, wY + 58f, wW - 32f, wH - 122f);
            // The content is 764 px wide, 24 px narrower than the 788 px visible area, so no
            // horizontal scrolling appears. Its height is fixed rather than measured. The rows end
            // near y = 1582: 8 px start, four 34 px headers, a 48 px mode row, forty 34 px rows
            // and three 10 px gaps. New rows fit until that total passes 2060.
            Rect scrollContentRect = new Rect(0, 0, wW - 56f, 2060f);
            // Must stay paired with the EndScrollView below. Everything between uses coordinates
            // inside the content rectangle, not screen coordinates.
            scrollPos = GUI.BeginScrollView(scrollRect, scrollPos, scrollContentRect);

            float curY = 8f;

            // 1. ОСНОВНЫЕ ПАРАМЕТРЫ МАТЧА И БАЛАНС ВОЛН
            DrawSectionHeader(ref curY, scrollContentRect.width, "1. ОСНОВНЫЕ ПАРАМЕТРЫ МАТЧА И БАЛАНС ВОЛН");

            // Режим «Защита базы»
            Rect rectMode = new Rect(10f, curY, scrollContentRect.width - 20f, 38f);
            // Green when enabled, red when disabled. The row is a full-width click target rather
            // than a stepper; it is 38 px tall but advances curY by 48, leaving a 10 px gap.
            GUI.DrawTexture(rectMode, BaseDefensePlugin.EnableMode.Value ? toggleOnTex : toggleOffTex);
            GUI.Label(rectMode, BaseDefensePlugin.EnableMode.Value ? "<b>РЕЖИМ «ЗАЩИТА БАЗЫ» АКТИВЕН (Нажмите для отключения)</b>" : "<b>РЕЖИМ «ЗАЩИТА БАЗЫ» ОТКЛЮЧЕН — Стандартная игра (Нажмите для включения)</b>", titleStyle);
            // Only the host's click is handled. Flipping the mode syncs at once, unlike stepper
            // changes.
            if (isHost && GUI.Button(rectMode, GUIContent.none, GUIStyle.none))
            {
                BaseDefensePlugin.EnableMode.Value = !BaseDefensePlugin.EnableMode.Value;
                SyncIfHost();
            }
            curY += 48f;

            // The arguments after the entry are minimum, maximum, small step and big step. At 98
            // waves, +5 gives 103, which is clamped to 100.
            DrawIntStepper(ref curY, scrollContentRect.width, "Количество волн для Победы:", BaseDefensePlugin.MaxWavesToWin, 5, 100, 1, 5, isHost, "волн");
            DrawIntStepper(ref curY, scrollContentRect.width, "Стартовое золото каждого игрока:", BaseDefensePlugin.StartingMoney, 0, 2000, 20, 100, isHost, "$");
            DrawIntStepper(ref curY, scrollContentRect.width, "Базовая награда золотом за волну:", BaseDefensePlugin.BaseWaveMoneyReward, 10, 1000, 15, 50, isHost, "$");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Время возрождения игрока у Ядра после смерти:", BaseDefensePlugin.PlayerRespawnDelay, 3f, 60f, 1f, 5f, isHost, "сек");
            // With steps of 0.1 and 0.25, 0.9 + 0.25 = 1.15 is clamped to 1. Each result is also
            // rounded to two decimals.
            DrawFloatStepper(ref curY, scrollContentRect.width, "Возврат денег при сносе постройки (0.5 = 50%):", BaseDefensePlugin.RefundPercentage, 0.1f, 1f, 0.1f, 0.25f, isHost, "доля");
            curY += 10f;

            // 2. ЭНЕРГЕТИЧЕСКОЕ ЯДРО (Включая ПРОКАЧКУ)
            DrawSectionHeader(ref curY, scrollContentRect.width, "2. ЭНЕРГЕТИЧЕСКОЕ ЯДРО (БАЗОВЫЕ ПАРАМЕТРЫ И ПРОКАЧКА)");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Базовое здоровье Энергетического Ядра:", BaseDefensePlugin.CoreBaseHealth, 500f, 50000f, 250f, 1000f, isHost, "HP");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Прирост здоровья Ядра за каждую прокачку:", BaseDefensePlugin.CoreHealthPerUpgrade, 50f, 5000f, 50f, 250f, isHost, "HP");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Базовый дополнительный Щит Ядра:", BaseDefensePlugin.CoreBaseShield, 250f, 30000f, 150f, 500f, isHost, "Щит");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Прирост Щита Ядра за каждую прокачку:", BaseDefensePlugin.CoreShieldPerUpgrade, 50f, 3000f, 50f, 150f, isHost, "Щит");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Время перезарядки пробитого Щита:", BaseDefensePlugin.CoreShieldRechargeDelay, 5f, 120f, 5f, 10f, isHost, "сек");
            curY += 10f;

            // 3. ЛИМИТЫ СТАНЦИЙ И ТУРЕЛЕЙ
            DrawSectionHeader(ref curY, scrollContentRect.width, "3. ЛИМИТЫ СТАНЦИЙ И ТУРЕЛЕЙ НА ИГРОКА (БЛОКИ БЕЗ ЛИМИТА)");
            DrawIntStepper(ref curY, scrollContentRect.width, "Максимум Хил-станций на игрока:", BaseDefensePlugin.LimitHealStation, 1, 10, 1, 2, isHost, "шт");
            DrawIntStepper(ref curY, scrollContentRect.width, "Максимум Денежных генераторов на игрока:", BaseDefensePlugin.LimitMoneyGenerator, 1, 10, 1, 2, isHost, "шт");
            DrawIntStepper(ref curY, scrollContentRect.width, "Максимум Ремонтных станций на игрока:", BaseDefensePlugin.LimitRepairStation, 1, 10, 1, 2, isHost, "шт");
            DrawIntStepper(ref curY, scrollContentRect.width, "Максимум Дрон-станций на игрока:", BaseDefensePlugin.LimitDroneStation, 1, 10, 1, 2, isHost, "шт");
            // The per-type limit is capped at 20 and the total at 40; neither stepper checks one
            // value against the other.
            DrawIntStepper(ref curY, scrollContentRect.width, "Максимум турелей одного типа на игрока:", BaseDefensePlugin.LimitPerTurretType, 1, 20, 1, 2, isHost, "шт");
            DrawIntStepper(ref curY, scrollContentRect.width, "Общий лимит боевых турелей на игрока:", BaseDefensePlugin.LimitTotalTurretsPerPlayer, 1, 40, 1, 5, isHost, "шт");
            curY += 10f;

            // 4. ХАРАКТЕРИСТИКИ ТУРЕЛЕЙ
            DrawSectionHeader(ref curY, scrollContentRect.width, "4. ХАРАКТЕРИСТИКИ, ЦЕНЫ И УРОН БОЕВЫХ ТУРЕЛЕЙ");

            // Each turret block has four rows in the same order: cost as an int, then damage,
            // health and armor as floats. Mortar and laser allow higher damage caps (500 and 400)
            // with steps of 2 and 10.
            DrawIntStepper(ref curY, scrollContentRect.width, "Пулеметная Турель — Цена постройки:", BaseDefensePlugin.CostMachineGunTurret, 10, 1000, 5, 25, isHost, "$");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Пулеметная Турель — Базовый Урон:", BaseDefensePlugin.TurretMGDamage, 2f, 300f, 1f, 5f, isHost, "ед");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Пулеметная Турель — Базовое Здоровье:", BaseDefensePlugin.TurretMGHealth, 100f, 10000f, 50f, 200f, isHost, "HP");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Пулеметная Турель — Базовая Броня:", BaseDefensePlugin.TurretMGArmor, 0f, 200f, 2f, 10f, isHost, "Броня");

            DrawIntStepper(ref curY, scrollContentRect.width, "Турель-Огнемет — Цена постройки:", BaseDefensePlugin.CostFlameTurret, 10, 1000, 5, 25, isHost, "$");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Турель-Огнемет — Базовый Урон:", BaseDefensePlugin.TurretFlameDamage, 2f, 300f, 1f, 5f, isHost, "ед");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Турель-Огнемет — Базовое Здоровье:", BaseDefensePlugin.TurretFlameHealth, 100f, 10000f, 50f, 200f, isHost, "HP");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Турель-Огнемет — Базовая Броня:", BaseDefensePlugin.TurretFlameArmor, 0f, 200f, 2f, 10f, isHost, "Броня");

            DrawIntStepper(ref curY, scrollContentRect.width, "Электро-Турель — Цена постройки:", BaseDefensePlugin.CostTeslaTurret, 10, 1000, 5, 25, isHost, "$");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Электро-Турель — Базовый Урон:", BaseDefensePlugin.TurretTeslaDamage, 2f, 300f, 1f, 5f, isHost, "ед");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Электро-Турель — Базовое Здоровье:", BaseDefensePlugin.TurretTeslaHealth, 100f, 10000f, 50f, 200f, isHost, "HP");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Электро-Турель — Базовая Броня:", BaseDefensePlugin.TurretTeslaArmor, 0f, 200f, 2f, 10f, isHost, "Броня");

            DrawIntStepper(ref curY, scrollContentRect.width, "Ракетная Турель — Цена постройки:", BaseDefensePlugin.CostRocketTurret, 10, 1000, 5, 25, isHost, "$");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Ракетная Турель — Базовый Урон:", BaseDefensePlugin.TurretRocketDamage, 2f, 300f, 1f, 5f, isHost, "ед");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Ракетная Турель — Базовое Здоровье:", BaseDefensePlugin.TurretRocketHealth, 100f, 10000f, 50f, 200f, isHost, "HP");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Ракетная Турель — Базовая Броня:", BaseDefensePlugin.TurretRocketArmor, 0f, 200f, 2f, 10f, isHost, "Броня");

            DrawIntStepper(ref curY, scrollContentRect.width, "Артиллерийская Мортира — Цена постройки:", BaseDefensePlugin.CostMortarTurret, 10, 1000, 5, 25, isHost, "$");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Артиллерийская Мортира — Базовый Урон:", BaseDefensePlugin.TurretMortarDamage, 2f, 500f, 2f, 10f, isHost, "ед");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Артиллерийская Мортира — Базовое Здоровье:", BaseDefensePlugin.TurretMortarHealth, 100f, 10000f, 50f, 200f, isHost, "HP");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Артиллерийская Мортира — Базовая Броня:", BaseDefensePlugin.TurretMortarArmor, 0f, 200f, 2f, 10f, isHost, "Броня");

            DrawIntStepper(ref curY, scrollContentRect.width, "Лазерная Турель — Цена постройки:", BaseDefensePlugin.CostLaserTurret, 10, 1000, 5, 25, isHost, "$");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Лазерная Турель — Базовый Урон:", BaseDefensePlugin.TurretLaserDamage, 2f, 400f, 2f, 10f, isHost, "ед");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Лазерная Турель — Базовое Здоровье:", BaseDefensePlugin.TurretLaserHealth, 100f, 10000f, 50f, 200f, isHost, "HP");
            DrawFloatStepper(ref curY, scrollContentRect.width, "Лазерная Турель — Базовая Броня:", BaseDefensePlugin.TurretLaserArmor, 0f, 200f, 2f, 10f, isHost, "Броня");

            // Closes the scroll view opened above. The bottom buttons after it use window
            // coordinates again and stay fixed while the rows scroll.
            GUI.EndScrollView();

            // Нижние кнопки управления
            float btnY = wY + wH - 52f;
            // Both buttons sit 52 px above the window's bottom edge. That places them in the 64 px
            // band left below the scroll area (640 − 58 − 518) and ends them 14 px above the edge.
            Rect resetBtn = new Rect(wX + 20f, btnY, 260f, 38f);
            GUI.DrawTexture(resetBtn, btnNormalTex);
            GUI.Label(resetBtn, "<b>СБРОСИТЬ НА СТАНДАРТНЫЕ</b>", titleStyle);
            // Reset is host-only and syncs right away.
            if (isHost && GUI.Button(resetBtn, GUIContent.none, GUIStyle.none))
            {
                ResetToBalancedDefaults();
                SyncIfHost();
            }

            Rect saveBtn = new Rect(wX + wW - 280f, btnY, 260f, 38f);
            GUI.DrawTexture(saveBtn, toggleOnTex);
            GUI.Label(saveBtn, "<b>СОХРАНИТЬ И ЗАКРЫТЬ</b>", titleStyle);
            // Save is clickable on any peer. It refreshes local catalog prices and closes, while
            // SyncIfHost sends only when this peer is the server.
            if (GUI.Button(saveBtn, GUIContent.none, GUIStyle.none))
            {
                BaseDefensePlugin.RefreshPricesInCatalog();
                SyncIfHost();
                isWindowOpen = false;
            }
        }

        /// <summary>
        /// Draws a full-width 28 px band with the title in light blue and advances y by 34, leaving
        /// a 6 px gap before the first row.
        /// </summary>
        private void DrawSectionHeader(ref float y, float width, string title)
        {
            GUI.DrawTexture(new Rect(0f, y, width, 28f), headerBgTex);
            GUIStyle s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontSize = 14, fontStyle = FontStyle.Bold, richText = true };
            GUI.Label(new Rect(12f, y + 3f, width - 20f, 22f), "<color=#88DDFF>" + title + "</color>", s);
            y += 34f;
        }

        /// <summary>
        /// Draws one row: the label at the left and, 310 px from the right edge, the controls −big,
        /// −small, value, +small and +big. With the 764 px content width, rightX = 454 and the last
        /// button ends at 754, inside the background that spans 6 to 758. Every change is clamped
        /// to [min, max] and refreshes catalog prices at once but is not sent to clients. A 30 px
        /// row advances y by 34. When editable is false, only the label and value are drawn.
        /// </summary>
        private void DrawIntStepper(ref float y, float width, string label, ConfigEntry<int> entry, int min, int max, int stepSmall, int stepBig, bool editable, string unit)
        {
            GUI.DrawTexture(new Rect(6f, y, width - 12f, 30f), sectionBgTex);
            GUIStyle ls = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, alignment = TextAnchor.MiddleLeft };
            GUIStyle vs = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, richText = true, alignment = TextAnchor.MiddleCenter };

            GUI.Label(new Rect(16f, y + 3f, 400f, 24f), label, ls);

            float rightX = width - 310f;
            if (editable && DrawMiniBtn(new Rect(rightX, y + 3f, 48f, 24f), $"-{stepBig}"))
            {
                // The clamp also pulls a value stored outside the range back inside on the first
                // click; at 3 waves, −1 gives 2, which becomes 5.
                entry.Value = Mathf.Clamp(entry.Value - stepBig, min, max);
                BaseDefensePlugin.RefreshPricesInCatalog();
            }
            if (editable && DrawMiniBtn(new Rect(rightX + 52f, y + 3f, 42f, 24f), $"-{stepSmall}"))
            {
                entry.Value = Mathf.Clamp(entry.Value - stepSmall, min, max);
                BaseDefensePlugin.RefreshPricesInCatalog();
            }
            // Shows the current value and unit, coloured through rich text.
            GUI.Label(new Rect(rightX + 98f, y + 3f, 105f, 24f), $"<color=#55FF55>{entry.Value} {unit}</color>", vs);
            if (editable && DrawMiniBtn(new Rect(rightX + 206f, y + 3f, 42f, 24f), $"+{stepSmall}"))
            {
                entry.Value = Mathf.Clamp(entry.Value + stepSmall, min, max);
                BaseDefensePlugin.RefreshPricesInCatalog();
            }
            if (editable && DrawMiniBtn(new Rect(rightX + 252f, y + 3f, 48f, 24f), $"+{stepBig}"))
            {
                entry.Value = Mathf.Clamp(entry.Value + stepBig, min, max);
                BaseDefensePlugin.RefreshPricesInCatalog();
            }
            y += 34f;
        }

        /// <summary>
        /// Follows the same layout and flow as DrawIntStepper, for float entries. Each result is
        /// rounded to two decimals before clamping. The float sum converts to double for Math.Round
        /// and is cast back, so repeated 0.1 steps don't collect float error: 0.3 + 0.1 stays 0.4.
        /// Values print with format 0.##, so 0.5 shows as 0.5 and 3500 as 3500.
        /// </summary>
        private void DrawFloatStepper(ref float y, float width, string label, ConfigEntry<float> entry, float min, float max, float stepSmall, float stepBig, bool editable, string unit)
        {
            GUI.DrawTexture(new Rect(6f, y, width - 12f, 30f), sectionBgTex);
            GUIStyle ls = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, alignment = TextAnchor.MiddleLeft };
            GUIStyle vs = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, richText = true, alignment = TextAnchor.MiddleCenter };

            GUI.Label(new Rect(16f, y + 3f, 400f, 24f), label, ls);

            float rightX = width - 310f;
            if (editable && DrawMiniBtn(new Rect(rightX, y + 3f, 48f, 24f), $"-{stepBig:0.##}"))
            {
                entry.Value = Mathf.Clamp((float)Math.Round(entry.Value - stepBig, 2), min, max);
                BaseDefensePlugin.RefreshPricesInCatalog();
            }
            if (editable && DrawMiniBtn(new Rect(rightX + 52f, y + 3f, 42f, 24f), $"-{stepSmall:0.##}"))
            {
                entry.Value = Mathf.Clamp((float)Math.Round(entry.Value - stepSmall, 2), min, max);
                BaseDefensePlugin.RefreshPricesInCatalog();
            }
            GUI.Label(new Rect(rightX + 98f, y + 3f, 105f, 24f), $"<color=#55FF55>{entry.Value:0.##} {unit}</color>", vs);
            if (editable && DrawMiniBtn(new Rect(rightX + 206f, y + 3f, 42f, 24f), $"+{stepSmall:0.##}"))
            {
                entry.Value = Mathf.Clamp((float)Math.Round(entry.Value + stepSmall, 2), min, max);
                BaseDefensePlugin.RefreshPricesInCatalog();
            }
            if (editable && DrawMiniBtn(new Rect(rightX + 252f, y + 3f, 48f, 24f), $"+{stepBig:0.##}"))
            {
                entry.Value = Mathf.Clamp((float)Math.Round(entry.Value + stepBig, 2), min, max);
                BaseDefensePlugin.RefreshPricesInCatalog();
            }
            y += 34f;
        }

        /// <summary>
        /// Draws a small step button with hover highlight and returns true in the pass where it is
        /// clicked. Callers test editable first with &amp;&amp;, so on read-only peers it is not
        /// drawn at all.
        /// </summary>
        private bool DrawMiniBtn(Rect r, string text)
        {
            bool hover = r.Contains(Event.current.mousePosition);
            GUI.DrawTexture(r, hover ? btnHoverTex : btnNormalTex);
            GUIStyle s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12, fontStyle = FontStyle.Bold };
            GUI.Label(r, text, s);
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Writes fixed values to every entry the window edits, plus EnemyStructureDamagePerWave,
        /// which has no row here, then refreshes prices. Each value that has a row lies inside that
        /// row's range; the money generator limit of 1 is its minimum. It sends nothing itself, and
        /// the reset button calls SyncIfHost after it.
        /// </summary>
        private void ResetToBalancedDefaults()
        {
            BaseDefensePlugin.EnableMode.Value = true;
            BaseDefensePlugin.MaxWavesToWin.Value = 15;
            BaseDefensePlugin.StartingMoney.Value = 200;
            BaseDefensePlugin.BaseWaveMoneyReward.Value = 85;
            BaseDefensePlugin.RefundPercentage.Value = 0.5f;
            BaseDefensePlugin.EnemyStructureDamagePerWave.Value = 0f;
            BaseDefensePlugin.PlayerRespawnDelay.Value = 10f;

            BaseDefensePlugin.CoreBaseHealth.Value = 3500f;
            BaseDefensePlugin.CoreHealthPerUpgrade.Value = 500f;
            BaseDefensePlugin.CoreBaseShield.Value = 1500f;
            BaseDefensePlugin.CoreShieldPerUpgrade.Value = 250f;
            BaseDefensePlugin.CoreShieldRechargeDelay.Value = 30f;

            BaseDefensePlugin.LimitHealStation.Value = 2;
            BaseDefensePlugin.LimitMoneyGenerator.Value = 1;
            BaseDefensePlugin.LimitRepairStation.Value = 2;
            BaseDefensePlugin.LimitDroneStation.Value = 2;
            BaseDefensePlugin.LimitPerTurretType.Value = 4;
            BaseDefensePlugin.LimitTotalTurretsPerPlayer.Value = 10;

            BaseDefensePlugin.CostMachineGunTurret.Value = 60; BaseDefensePlugin.TurretMGDamage.Value = 14f; BaseDefensePlugin.TurretMGHealth.Value = 480f; BaseDefensePlugin.TurretMGArmor.Value = 10f;
            BaseDefensePlugin.CostFlameTurret.Value = 85; BaseDefensePlugin.TurretFlameDamage.Value = 14f; BaseDefensePlugin.TurretFlameHealth.Value = 700f; BaseDefensePlugin.TurretFlameArmor.Value = 20f;
            BaseDefensePlugin.CostTeslaTurret.Value = 100; BaseDefensePlugin.TurretTeslaDamage.Value = 17f; BaseDefensePlugin.TurretTeslaHealth.Value = 500f; BaseDefensePlugin.TurretTeslaArmor.Value = 10f;
            BaseDefensePlugin.CostRocketTurret.Value = 120; BaseDefensePlugin.TurretRocketDamage.Value = 22f; BaseDefensePlugin.TurretRocketHealth.Value = 540f; BaseDefensePlugin.TurretRocketArmor.Value = 15f;
            BaseDefensePlugin.CostMortarTurret.Value = 135; BaseDefensePlugin.TurretMortarDamage.Value = 34f; BaseDefensePlugin.TurretMortarHealth.Value = 580f; BaseDefensePlugin.TurretMortarArmor.Value = 18f;
            BaseDefensePlugin.CostLaserTurret.Value = 150; BaseDefensePlugin.TurretLaserDamage.Value = 26f; BaseDefensePlugin.TurretLaserHealth.Value = 500f; BaseDefensePlugin.TurretLaserArmor.Value = 10f;

            BaseDefensePlugin.RefreshPricesInCatalog();
        }

        /// <summary>
        /// Refreshes catalog prices on any peer. Only on the server does it then build a lobby
        /// message from the current config and send it to clients. Offline sessions, where isHost
        /// is true without a server, only refresh locally.
        /// </summary>
        private void SyncIfHost()
        {
            BaseDefensePlugin.RefreshPricesInCatalog();
            if (NetworkServer.active)
            {
                NetSyncLobbyConfig.CreateFromCurrentConfig().Send(NetworkDestination.Clients);
            }
        }
    }
}
