// Stand-in for UnityEngine.UI / UnityEngine.EventSystems (Unity's uGUI): canvases, graphics, images
// and texts keep their values. Nothing is laid out or drawn.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }
    public abstract class MaskableGraphic : Graphic
    {
    }
    public class Image : MaskableGraphic
    {
    }
}
