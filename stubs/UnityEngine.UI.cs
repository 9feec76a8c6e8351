// Stand-in for Unity's UnityEngine.UI: only what the game calls; nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = new Color(1, 1, 1, 1);
        public readonly RectTransform rectTransform = new RectTransform();
    }
}
