// Stands in for Unity's uGUI (UnityEngine.UI) and event system (UnityEngine.EventSystems): components that hold
// their values and draw nothing.
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { }
    public interface IPointerExitHandler : IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { }
    public interface IPointerUpHandler : IEventSystemHandler { }

    public class UIBehaviour : MonoBehaviour { }

    public class AbstractEventData
    {
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it marks the event as used.
        /// </summary>
        public void Use() { }
    }

    public class BaseEventData : AbstractEventData { }

    public class PointerEventData : BaseEventData
    {
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem currentSystem;

        // The scene's event system; one with a standalone input module is made when none is there.
        public static EventSystem current
        {
            get
            {
                if (!currentSystem) currentSystem = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)).GetComponent<EventSystem>();
                return currentSystem;
            }
        }

        void OnEnable() { currentSystem = this; }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
    }

    public class StandaloneInputModule : BaseInputModule { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color pressedColor { get; set; }
        public float fadeDuration { get; set; }
        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, pressedColor = new Color(0.78f, 0.78f, 0.78f), fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        protected enum SelectionState { Normal, Disabled }

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        /// <summary>
        /// Stays Normal in this stub and DoStateTransition is never called, whereas Unity's
        /// Selectable updates the state and calls it as its state changes.
        /// </summary>
        protected SelectionState currentSelectionState { get; private set; }

        protected virtual void DoStateTransition(SelectionState state, bool instant) { }
    }

    public class Button : Selectable { }

    public class Scrollbar : Selectable
    {
        public float value { get; set; }
    }

    public class ScrollRect : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
    }

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;

        // Nothing is drawn, so the fade ends at once.
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }
}
