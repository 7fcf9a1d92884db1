// Stand-in for the mod toolkit's GUI manager (Jotunn.Managers): a dedicated server has no screen, so it reports headless and builds nothing.
using UnityEngine;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront => null;

        public static bool IsHeadless() => true;
        public static void BlockInput(bool block) { }
    }
}
