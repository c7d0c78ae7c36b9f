using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Stands in for the scene, the screen and the player's mouse: builds the objects a scene would
/// hold, wires CardBattle's fields, runs the frames and delivers drags and clicks.
/// </summary>
public class Scene
{
    public readonly CardBattle battle;

    public Scene()
    {
        // The root lists RectTransform so its transform is a RectTransform, and the Canvas
        // supplies the scale factor that drag deltas are divided by.
        GameObject root = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        battle = root.AddComponent<CardBattle>();
        battle.canvas = root.GetComponent<Canvas>();
        battle.statusText = Text(Place(root, "Status", 400, 580, 300, 30));
        battle.hintText = Text(Place(root, "Hint", 400, 20, 600, 30));
        battle.catFaceText = Text(Place(root, "CatFace", 400, 520, 100, 40));
        battle.catSpeechText = Text(Place(root, "CatSpeech", 600, 520, 300, 40));
        battle.handPanel = Place(root, "Hand", 400, 80, 800, 100, typeof(HorizontalLayoutGroup)).transform;

        // The card template sits inactive at the hand's place. Keys reads each key's text from its
        // Label child, because the card root carries no TMP_Text of its own.
        GameObject card = Place(root, "Card", 400, 80, 60, 80, typeof(DraggableCard));
        Text(Place(card, "Label", 400, 80, 60, 80));
        card.SetActive(false);
        battle.cardButtonTemplate = card;

        battle.pickupButton = Place(root, "Pickup", 700, 200, 200, 40, typeof(Button)).GetComponent<Button>();
        Text(Place(battle.pickupButton.gameObject, "Label", 700, 200, 200, 40));
        battle.restartButton = Place(root, "Restart", 700, 140, 200, 40, typeof(Button)).GetComponent<Button>();
        Text(Place(battle.restartButton.gameObject, "Label", 700, 140, 200, 40));

        battle.dropZone = Rect(Place(root, "DropZone", 400, 300, 400, 200));
        battle.attackSlot = Rect(Place(root, "AttackSlot", 330, 300, 60, 80));
        battle.defendSlot = Rect(Place(root, "DefendSlot", 400, 300, 60, 80));
        battle.comboSecondSlot = Rect(Place(root, "ComboSecondSlot", 470, 300, 60, 80));
        battle.aiSpawnPoint = Rect(Place(root, "AiSpawnPoint", 400, 560, 60, 80));
        battle.stockPoint = Rect(Place(root, "StockPoint", 60, 300, 60, 80));
        battle.canvasRoot = Place(root, "Table", 400, 300, 800, 600).transform;
    }

    static GameObject Place(GameObject parent, string name, float x, float y, float width, float height, params Type[] components)
    {
        // RectTransform goes first in the type list, so the constructor makes it the transform and
        // then creates the other listed components.
        GameObject obj = new GameObject(name, [typeof(RectTransform), .. components]);
        RectTransform rt = Rect(obj);
        rt.SetParent(parent.transform);
        rt.position = new Vector3(x, y, 0f);
        rt.sizeDelta = new Vector2(width, height);
        return obj;
    }

    static TMP_Text Text(GameObject obj) { return obj.AddComponent<TMP_Text>(); }

    static RectTransform Rect(GameObject obj) { return obj.GetComponent<RectTransform>(); }

    /// <summary>Runs frames until no invoke or coroutine is pending.</summary>
    public void Settle()
    {
        // The do-while runs at least one frame, so behaviours created by the last command get
        // their Start even when nothing was pending.
        do FrameLoop.Run(1); while (FrameLoop.Pending);
    }

    /// <summary>
    /// Drags hand key index onto the drop zone, or away from it, through the card's drag handlers
    /// as the event system calls them. False when the hand has no such key.
    /// </summary>
    public bool Drag(int index, bool away)
    {
        // The index counts the hand panel's children in order, matching the numbers Screen prints.
        if (index < 0 || index >= battle.handPanel.childCount) return false;
        DraggableCard card = battle.handPanel.GetChild(index).GetComponent<DraggableCard>();
        Vector2 start = card.transform.position;
        // A drop lands on the drop zone's centre. An away drop ends 100 units above where the card
        // started.
        Vector2 end = away ? start + new Vector2(0f, 100f) : (Vector2)battle.dropZone.position;
        PointerEventData pointer = new PointerEventData { position = start };
        card.OnBeginDrag(pointer);
        // The whole move goes out as one delta, so a single OnDrag carries the card to the end
        // point before OnEndDrag tests that point against the drop zone.
        pointer.delta = end - start;
        pointer.position = end;
        card.OnDrag(pointer);
        card.OnEndDrag(pointer);
        return true;
    }

    public void Click(Button button)
    {
        // The click goes through OnPointerClick rather than straight to the listeners, so a click
        // on a button that is inactive or not interactable does nothing.
        button.OnPointerClick(new PointerEventData());
    }

    /// <summary>The labels of the keys under parent, numbered as the hand is.</summary>
    public static string Keys(Transform parent, bool numbered)
    {
        StringBuilder line = new StringBuilder();
        int i = 0;
        foreach (Transform key in parent)
        {
            if (line.Length > 0) line.Append(' ');
            if (numbered) line.Append(i++).Append(':');
            // Each child must carry a TMP_Text on itself or below it. Numbered output reads like
            // 0:Q 1:A.
            line.Append(key.GetComponentInChildren<TMP_Text>().text);
        }
        return line.ToString();
    }

    public string Screen()
    {
        // The state comes straight from the widgets, so the screen shows only what CardBattle has
        // written to them. The table line lists each child of canvasRoot without numbers.
        return battle.statusText.text + "\n"
            + "Кот: " + battle.catFaceText.text + "  " + battle.catSpeechText.text + "\n"
            + "Стол: " + Keys(battle.canvasRoot, false) + "\n"
            + "Подсказка: " + battle.hintText.text + "\n"
            + "Рука: " + Keys(battle.handPanel, true) + "\n"
            + "ЗАБРАТЬ КЛАВИШИ: " + (battle.pickupButton.interactable ? "можно" : "нельзя") + "\n";
    }
}
