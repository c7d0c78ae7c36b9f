using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Lets the player drag a key from the hand onto the drop zone. CardBattle sets cardIndex and
/// battle on each hand copy of the card template.
/// </summary>
public class DraggableCard : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public int cardIndex;
    public CardBattle battle;

    private bool dragging;

    public void OnBeginDrag(PointerEventData eventData)
    {
        dragging = battle.CanPlayerInteract();
        // The hand's layout is frozen so the card can leave its slot.
        if (dragging) battle.SetHandLayoutFrozen(true);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!dragging) return;
        RectTransform rt = GetComponent<RectTransform>();
        rt.anchoredPosition += eventData.delta / battle.canvas.scaleFactor;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!dragging) return;
        dragging = false;
        if (RectTransformUtility.RectangleContainsScreenPoint(battle.dropZone, eventData.position))
        {
            battle.TryPlayCardFromDrag(cardIndex);
        }
        else
        {
            // Dropped elsewhere, the hand is rebuilt so the card snaps back to its slot.
            battle.RebuildHandOnly();
        }
    }
}
