/*
 * Shows an end-of-match statistics modal on the client. ReceiveStatsPacket keeps a packet only
 * when its target master belongs to a local player, and then sets ShowStatsWindow.
 * DrawStatsModalWindow is called on each GUI pass with textures supplied by the caller; it returns
 * at once until that flag is set, then lays out a centred panel, six stat rows and a restart
 * button. The button restarts the match directly on a host, or asks the server to do it from a
 * client.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Отрисовка IMGUI окна итоговой статистики при получении сетевого пакета NetSyncGameOverStats
    /// </summary>
    public static class GameOverStatsUI
    {
        public static bool ShowStatsWindow = false;
        /// <summary>
        /// LocalStats holds the default struct until a matching packet arrives, and it is only read
        /// while ShowStatsWindow is true.
        /// </summary>
        public static NetSyncGameOverStats LocalStats;

        public static void ResetState()
        {
            // Only the flag is cleared here. LocalStats keeps the last packet until the next match
            // overwrites it.
            ShowStatsWindow = false;
        }

        public static void ReceiveStatsPacket(NetSyncGameOverStats packet)
        {
            // The first local player whose master id matches wins. If no local master matches, the
            // packet is dropped and the window state is left unchanged.
            foreach (PlayerCharacterMasterController pcm in PlayerCharacterMasterController.instances)
            {
                if (pcm != null && pcm.networkUser != null && pcm.networkUser.isLocalPlayer && pcm.master != null)
                {
                    if (pcm.master.GetComponent<NetworkIdentity>().netId == packet.TargetMasterNetId)
                    {
                        LocalStats = packet;
                        ShowStatsWindow = true;
                        return;
                    }
                }
            }
        }

        public static void DrawStatsModalWindow(Texture2D bgTex, Texture2D cardTex, Texture2D btnHoverTex)
        {
            if (!ShowStatsWindow) return;

            // The cursor is unlocked on every drawn frame while the window is open, so the restart
            // button stays clickable.
            CustomCursorOverlay.ForceUnlockSystemCursor();

            float w = 580f;
            float h = 440f;
            // On a 1920x1080 screen this gives wx = (1920-580)/2 = 670 and wy = (1080-440)/2 =
            // 320.
            float wx = (Screen.width - w) * 0.5f;
            float wy = (Screen.height - h) * 0.5f;

            GUI.DrawTexture(new Rect(wx, wy, w, h), bgTex);

            GUIStyle titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 20, fontStyle = FontStyle.Bold, richText = true };
            string headerText = LocalStats.IsVictory ? "<color=#44FF66>ПОБЕДА! ЭНЕРГЕТИЧЕСКОЕ ЯДРО СОХРАНЕНО!</color>" : "<color=#FF4444>ПОРАЖЕНИЕ! ЭНЕРГЕТИЧЕСКОЕ ЯДРО УНИЧТОЖЕНО!</color>";
            GUI.Label(new Rect(wx, wy + 16f, w, 32f), headerText, titleStyle);

            GUIStyle descStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14, richText = true };
            GUI.Label(new Rect(wx, wy + 48f, w, 24f), $"<color=#CCCCCC>Ваша персональная статистика за матч (Достигнута волна: <b>{LocalStats.ReachedWave}</b>)</color>", descStyle);

            // Each DrawStatRow advances rowY by 40, so the six rows cover wy+86 to wy+320. That
            // stays above the button, which starts at wy+376.
            float rowY = wy + 86f;
            DrawStatRow(wx + 40f, ref rowY, w - 80f, "Убито монстров (лично и вашими турелями):", $"{LocalStats.Kills}", cardTex);
            // DamageDealt is a float, so it is rounded to the nearest whole number before display.
            DrawStatRow(wx + 40f, ref rowY, w - 80f, "Нанесено урона по врагам:", $"{Mathf.RoundToInt(LocalStats.DamageDealt)} ед.", cardTex);
            DrawStatRow(wx + 40f, ref rowY, w - 80f, "Построено укреплений, турелей и станций:", $"{LocalStats.StructuresBuilt} шт.", cardTex);
            DrawStatRow(wx + 40f, ref rowY, w - 80f, "Снесено построек:", $"{LocalStats.StructuresDemolished} шт.", cardTex);
            DrawStatRow(wx + 40f, ref rowY, w - 80f, "Всего заработано золота за матч:", $"{LocalStats.TotalMoneyEarned}$", cardTex);
            DrawStatRow(wx + 40f, ref rowY, w - 80f, "Количество смертей и возрождений:", $"{LocalStats.DeathsCount}", cardTex);

            // The 320-wide button sits at wx+130 to centre it in the 580-wide panel. Its bottom
            // edge is 20px above the panel's bottom (64-44).
            Rect restartRect = new Rect(wx + (w - 320f) * 0.5f, wy + h - 64f, 320f, 44f);
            // Hover is tested by hand because the click button below uses GUIStyle.none and draws
            // no hover state of its own.
            bool isHover = restartRect.Contains(Event.current.mousePosition);
            GUI.DrawTexture(restartRect, isHover ? btnHoverTex : cardTex);
            GUIStyle rbStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold, richText = true };
            GUI.Label(restartRect, "<color=#55FF55>🔄 ПЕРЕЗАПУСТИТЬ МАТЧ (НОВАЯ ИГРА)</color>", rbStyle);

            // An invisible button over the drawn texture and label catches the click. In this file
            // only ResetState clears ShowStatsWindow, so clicking does not close the window.
            if (GUI.Button(restartRect, GUIContent.none, GUIStyle.none))
            {
                if (NetworkServer.active)
                {
                    // If no manager instance exists, the null-conditional call does nothing.
                    BaseDefenseManager.Instance?.ServerRestartMatch();
                }
                else
                {
                    new NetRequestRestartMatch().Send(NetworkDestination.Server);
                }
            }
        }

        /// <summary>
        /// Each row is a 34px band. The label is left-aligned from x+14 with width w-140, and the
        /// value is right-aligned in a 116px box ending 14px before the right edge. Advancing y by
        /// 40 leaves a 6px gap. With w = 500, the label is 360 wide and the value box starts at
        /// x+370.
        /// </summary>
        private static void DrawStatRow(float x, ref float y, float w, string label, string val, Texture2D rowBg)
        {
            GUI.DrawTexture(new Rect(x, y, w, 34f), rowBg);
            GUIStyle lStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontSize = 14, richText = true };
            GUIStyle vStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontSize = 15, fontStyle = FontStyle.Bold, richText = true };
            GUI.Label(new Rect(x + 14f, y + 4f, w - 140f, 26f), "<color=#E0E8F0>" + label + "</color>", lStyle);
            GUI.Label(new Rect(x + w - 130f, y + 4f, 116f, 26f), "<color=#FFEE55>" + val + "</color>", vStyle);
            y += 40f;
        }
    }
}
