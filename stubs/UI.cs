// A plain stand-in of Unity's UI, event system and TextMeshPro types (UnityEngine.UI,
// UnityEngine.EventSystems, TMPro) for running CardBattle here, where Unity can't be had. It holds
// only the members that CardBattle, DraggableCard and the console start call.
using System;

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position;
        public Vector2 delta;
    }

    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Button : Behaviour, IPointerClickHandler
    {
        public class ButtonClickedEvent
        {
            internal Action listeners;

            public void AddListener(Action call) { listeners += call; }
        }

        public bool interactable = true;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>A click reaches the listeners only while the button is active and interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable && onClick.listeners != null) onClick.listeners();
        }
    }

    public class HorizontalLayoutGroup : Behaviour
    {
    }

    public class LayoutElement : Behaviour
    {
        public float preferredWidth;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text;
    }
}
