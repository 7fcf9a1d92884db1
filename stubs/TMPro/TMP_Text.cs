// Stand-in for the engine's text-mesh UI text (TMPro): a plain holder of its text.
namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
