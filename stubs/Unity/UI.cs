// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems): the Graphic and Image fields
// LanviLin sets, masks, the layout group base and the EventSystem. Nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public int pixelDragThreshold = 10;
        /// <summary>
        /// Set in Awake and never cleared. In Unity, current is the first enabled EventSystem and
        /// becomes null once none is enabled.
        /// </summary>
        void Awake() { current = this; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled }
        public enum FillMethod { Horizontal, Vertical }
        public enum OriginHorizontal { Left }
        public enum OriginVertical { Bottom }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public float fillAmount = 1f;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class RawImage : MaskableGraphic { }

    public class RectMask2D : UIBehaviour { }

    public abstract class LayoutGroup : UIBehaviour { }
}
