// Stand-in for the mod toolkit's GUI manager (Jotunn.Managers): a dedicated server has no screen, so it reports headless unless the host
// starts a game client (Headless = false); its widgets are plain objects with their component.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront => null;

        public Font AveriaSerif { get; } = new Font();
        public Font AveriaSerifBold { get; } = new Font();
        public Color ValheimOrange => new Color(1f, 0.63f, 0.24f);

        public static bool Headless = true;
        public static bool IsHeadless() => Headless;
        public static void BlockInput(bool block) { }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable) => Widget("Woodpanel", parent, null);

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height)
            => Widget("Text", parent, typeof(Text));

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height) => Widget("Button", parent, typeof(Button));

        private static GameObject Widget(string name, Transform parent, Type component)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            if (component != null) go.AddComponent(component);
            return go;
        }
    }
}
