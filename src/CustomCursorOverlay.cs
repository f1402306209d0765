/*
 * Draws a small green corner-shaped cursor with a dark outline using IMGUI at the mouse position,
 * and can release the system cursor. Two cached solid-colour textures are created on first use.
 * DrawCursorOnTop reads Event.current, so it must be called from an OnGUI pass.
 */
using UnityEngine;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Отрисовка кастомного курсора-мишени поверх интерфейса (IMGUI)
    /// </summary>
    public static class CustomCursorOverlay
    {
        /// <summary>
        /// These fields are checked with Unity's null comparison, so a destroyed texture is rebuilt
        /// on the next draw.
        /// </summary>
        private static Texture2D cursorMainTex;
        private static Texture2D cursorBorderTex;

        private static void EnsureTextures()
        {
            if (cursorMainTex == null)
            {
                // The 2x2 texture is filled with a single colour and stretched by DrawTexture.
                // Apply is needed so that the SetPixels data is what actually gets drawn.
                cursorMainTex = new Texture2D(2, 2);
                Color c = new Color(0.2f, 1f, 0.55f, 1f);
                cursorMainTex.SetPixels(new Color[] { c, c, c, c });
                cursorMainTex.Apply();
            }
            if (cursorBorderTex == null)
            {
                cursorBorderTex = new Texture2D(2, 2);
                Color c = new Color(0.02f, 0.05f, 0.08f, 0.95f);
                cursorBorderTex.SetPixels(new Color[] { c, c, c, c });
                cursorBorderTex.Apply();
            }
        }

        public static void ForceUnlockSystemCursor()
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Финальная отрисовка кастомного курсора поверх всех элементов интерфейса с самым высоким приоритетом GUI.depth
        /// </summary>
        public static void DrawCursorOnTop()
        {
            EnsureTextures();
            // A lower GUI.depth draws above GUI from other OnGUI scripts, so -1000 is set before
            // any drawing.
            GUI.depth = -1000;
            Vector2 mousePos = Event.current.mousePosition;

            // The dark rectangles are drawn first, and the green bars are painted over them. For
            // example, the horizontal outline spans x-2..x+14 and y-2..y+4 around a bar spanning
            // x..x+12 and y..y+3.
            GUI.DrawTexture(new Rect(mousePos.x - 2f, mousePos.y - 2f, 16f, 6f), cursorBorderTex);
            GUI.DrawTexture(new Rect(mousePos.x - 2f, mousePos.y - 2f, 6f, 16f), cursorBorderTex);
            GUI.DrawTexture(new Rect(mousePos.x, mousePos.y, 12f, 3f), cursorMainTex);
            GUI.DrawTexture(new Rect(mousePos.x, mousePos.y, 3f, 12f), cursorMainTex);
            // This 6x6 square fills x+4..x+10 and y+4..y+10, inside the corner formed by the two
            // bars.
            GUI.DrawTexture(new Rect(mousePos.x + 4f, mousePos.y + 4f, 6f, 6f), cursorMainTex);
        }
    }
}
