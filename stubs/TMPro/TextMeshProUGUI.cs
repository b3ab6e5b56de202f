// Stand-in for TextMeshPro's UI text component: it holds the text that the game would draw.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
