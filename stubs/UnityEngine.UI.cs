// Stand-in for the engine's UI parts (UnityEngine.UI): graphics keep what is set on them so a host
// can read it back; nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Filled }

        public enum FillMethod { Horizontal }

        public enum OriginHorizontal { Left }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public float fillAmount = 1f;
    }
}
