/*
 * Runs a two-side card game between the player and a computer cat, where the cards are keyboard
 * keys: regular keys from three rows, ranked by position, plus CTRL and SHIFT keys that pair with
 * a second key. The phase field gates who may act. Player drags arrive through TryPlayCardFromDrag
 * and the pickup button, while the cat's turns run later through Invoke by method name and through
 * coroutines. Each exchange ends in EndExchange, FinishCtrlCombo or PickupRoutine. These set the
 * next attacker, call Refill to top hands up and test for a winner, then schedule the cat's attack
 * when it is the cat's turn.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CardBattle : MonoBehaviour
{
    /// <summary>
    /// statusText shows the stock size and the cat's hand size. hintText guides the player and
    /// reports combo outcomes. catFaceText and catSpeechText show the cat's face and its typed-out
    /// lines.
    /// </summary>
    [Header("UI")]
    public TMP_Text statusText;
    public TMP_Text hintText;
    public TMP_Text catFaceText;
    public TMP_Text catSpeechText;
    public Transform handPanel;
    /// <summary>
    /// Cloned both for hand cards and for table copies. It needs a TMP_Text child, and a
    /// DraggableCard component for hand use, since RebuildHandOnly reads that component without a
    /// null check.
    /// </summary>
    public GameObject cardButtonTemplate;
    public Button pickupButton;
    public Button restartButton;
    /// <summary>
    /// Parent of every table copy and flying copy, so they are drawn outside the hand's layout
    /// group.
    /// </summary>
    public Transform canvasRoot;

    [Header("Анимация карт")]
    public RectTransform dropZone;
    public Canvas canvas;
    /// <summary>
    /// Table positions. The attack copy sits on attackSlot, and a regular defence or a CTRL/SHIFT
    /// key sits on defendSlot.
    /// </summary>
    public RectTransform attackSlot;
    public RectTransform defendSlot;
    /// <summary>
    /// Optional. When it is null, the second key of a combo is placed on defendSlot instead.
    /// </summary>
    public RectTransform comboSecondSlot;
    /// <summary>
    /// Start point for every card the cat plays and end point of the cat's pickup flight.
    /// </summary>
    public RectTransform aiSpawnPoint;
    /// <summary>
    /// Start point of the draw animation. When it is null, that animation is skipped.
    /// </summary>
    public RectTransform stockPoint;

    /// <summary>
    /// Each row is a suit, and a key's rank is its index in the row, so in the top row "Q" is 0 and
    /// "P" is 9. With 10, 9 and 7 keys this gives 26 regular cards.
    /// </summary>
    private static readonly Dictionary<Suit, string[]> ROWS = new Dictionary<Suit, string[]> {
        { Suit.Top, new string[] { "Q","W","E","R","T","Y","U","I","O","P" } },
        { Suit.Home, new string[] { "A","S","D","F","G","H","J","K","L" } },
        { Suit.Bottom, new string[] { "Z","X","C","V","B","N","M" } }
    };

    /// <summary>
    /// Cards are drawn from index 0. Refill only tops hands up to six, so pickups and CTRL+Z
    /// returns can push a hand above six.
    /// </summary>
    private List<Card> stock = new List<Card>();
    private List<Card> playerHand = new List<Card>();
    private List<Card> aiHand = new List<Card>();
    /// <summary>
    /// The regular card under attack. It is null between exchanges, and RenderUI then removes every
    /// table copy.
    /// </summary>
    private Card tableAttack;
    private Card tableDefend;
    /// <summary>
    /// A CTRL or SHIFT key the defender has played and that is waiting for its second key. It has
    /// already left the hand.
    /// </summary>
    private Card pendingModifier;
    private string pendingModifierBy;
    /// <summary>
    /// Either "player" or "ai". Refill lets this side draw first.
    /// </summary>
    private string attacker = "player";
    private Phase phase;

    private GameObject attackVisualObj;
    private GameObject defendVisualObj;
    private GameObject modifierVisualObj;
    private GameObject comboSecondVisualObj;
    /// <summary>
    /// Temporary copies used only for animation, tracked so RestartGame can destroy any that are
    /// still moving.
    /// </summary>
    private List<GameObject> flyingCards = new List<GameObject>();

    private HorizontalLayoutGroup handLayout;
    /// <summary>
    /// The speech coroutine currently running. It is stopped before a new line starts so two lines
    /// never interleave.
    /// </summary>
    private Coroutine typewriterRoutine;

    /// <summary>
    /// All delays are in seconds. The cat's defence waits longer before it resolves, so its card
    /// stays readable on the table.
    /// </summary>
    const float RESOLVE_DELAY_PLAYER = 1.0f;
    const float RESOLVE_DELAY_AI = 2.5f;
    const float COMBO_STEP_DELAY = 1.3f;
    const float TURN_START_DELAY = 1.5f;
    /// <summary>
    /// Seconds per character, so a 30-character line takes about 0.84 s to type out.
    /// </summary>
    const float TYPE_SPEED = 0.028f;
    /// <summary>
    /// Special keys are drawn at twice the width of regular ones.
    /// </summary>
    const float CARD_WIDTH_MULT = 2.0f;

    enum CardKind { Regular, Special }
    enum Suit { Top, Home, Bottom }
    /// <summary>
    /// Resolving blocks player input while a delay or animation runs. Over ends the game, so no
    /// further cat attack is scheduled.
    /// </summary>
    enum Phase { PlayerAttack, PlayerDefend, AiAttack, AiDefend, Resolving, Over }
    enum CatEmotion { Normal, Surprised, Sad, Attacking, Thinking, Sly }

    /// <summary>
    /// Every emotion needs an entry here, because SetCatEmotion indexes the dictionary directly.
    /// </summary>
    static readonly Dictionary<CatEmotion, string> FACES = new Dictionary<CatEmotion, string> {
        { CatEmotion.Normal, "=^_^=" },
        { CatEmotion.Surprised, "=O_O=" },
        { CatEmotion.Sad, "=T_T=" },
        { CatEmotion.Attacking, "=>_<=" },
        { CatEmotion.Thinking, "=-_-=" },
        { CatEmotion.Sly, "=^-~=" },
    };

    static readonly string[] THINKING_LINES = {
        "Хм, ЧЕм БЫ ТУТ ОТБИТЬСЯ...",
        "ТАК-ТАК, У мЕНЯ ЕСТЬ ПЛАН...",
        "ПОГОдИ, дАЙ ПОдУМАТЬ СЕКУНдУ...",
    };

    static readonly string[] TAUNT_LINES = {
        "ТВОЙ ХОД, НЕ ТЯНИ.",
        "ПОСмОТРИМ, ЧТО ТЫ ПРИдУмАЕШЬ",
        "ЖдУ С НЕТЕРПЕНИЕм ТВОЕЙ ОШИБКИ",
        "НУ дАВАЙ, УдИВИ мЕНЯ.",
    };

    /// <summary>
    /// suit and rank matter only for Regular cards. Special cards keep the default suit Top and
    /// rank 0 and are told apart by type ("ctrl" or "shift"). CTRL combos match the second key by
    /// label.
    /// </summary>
    class Card
    {
        public CardKind kind;
        public Suit suit;
        public int rank;
        public string type;
        public string label;
        public override string ToString() { return label; }
    }

    /// <summary>
    /// Reads the hand's layout group, sets the pickup label and wires both buttons, then deals the
    /// first game.
    /// </summary>
    void Start()
    {
        handLayout = handPanel.GetComponent<HorizontalLayoutGroup>();
        if (pickupButton != null)
        {
            var pickupText = pickupButton.GetComponentInChildren<TMP_Text>();
            if (pickupText != null) pickupText.text = "ЗАБРАТЬ КЛАВИШИ";
        }
        if (restartButton != null) restartButton.onClick.AddListener(RestartGame);
        if (pickupButton != null) pickupButton.onClick.AddListener(OnPickupClicked);
        RestartGame();
    }

    public void RestartGame()
    {
        // Pending Invoke calls and coroutines are stopped first, so that no scheduled AiAttack,
        // AiDefend or resolve can act on the new deal.
        CancelInvoke();
        StopAllCoroutines();
        typewriterRoutine = null;

        if (attackVisualObj != null) Destroy(attackVisualObj);
        if (defendVisualObj != null) Destroy(defendVisualObj);
        if (modifierVisualObj != null) Destroy(modifierVisualObj);
        if (comboSecondVisualObj != null) Destroy(comboSecondVisualObj);
        // The fields are cleared so later null checks never reach destroyed objects.
        attackVisualObj = defendVisualObj = modifierVisualObj = comboSecondVisualObj = null;
        // Copies still in flight are destroyed here, since their stopped coroutines no longer do it.
        foreach (GameObject flying in flyingCards) Destroy(flying);
        flyingCards.Clear();

        tableAttack = null;
        tableDefend = null;
        pendingModifier = null;
        pendingModifierBy = null;
        playerHand.Clear();
        aiHand.Clear();
        stock.Clear();
        attacker = "player";

        // Replaces all three lists with a fresh deal.
        BuildAndDeal();

        Log("=== ИГРА НАЧАЛАСЬ ===");
        SetCatEmotion(CatEmotion.Normal);
        CatSay("Начинаем! Приготовь клавиши...");
        // The player always opens a new game.
        phase = Phase.PlayerAttack;
        RenderUI();
    }

    /// <summary>
    /// Builds 26 regular cards plus 2 CTRL and 2 SHIFT, 30 in all. Dealing six to each side leaves
    /// 18 in the stock.
    /// </summary>
    void BuildAndDeal()
    {
        List<Card> deck = new List<Card>();
        foreach (Suit suit in ROWS.Keys)
        {
            string[] letters = ROWS[suit];
            for (int r = 0; r < letters.Length; r++)
            {
                deck.Add(new Card { kind = CardKind.Regular, suit = suit, rank = r, label = letters[r] });
            }
        }

        for (int i = 0; i < 2; i++) deck.Add(new Card { kind = CardKind.Special, type = "ctrl", label = "CTRL" });
        for (int i = 0; i < 2; i++) deck.Add(new Card { kind = CardKind.Special, type = "shift", label = "SHIFT" });

        Shuffle(deck);

        // GetRange copies the first six cards, and RemoveRange then drops them from the deck so no
        // card is dealt twice.
        playerHand = deck.GetRange(0, 6);
        deck.RemoveRange(0, 6);
        aiHand = deck.GetRange(0, 6);
        deck.RemoveRange(0, 6);
        stock = deck;
    }

    /// <summary>
    /// Fisher–Yates shuffle. The int overload of Random.Range excludes its upper bound, so j lies
    /// in 0..i and each slot swaps with itself or with an earlier slot.
    /// </summary>
    void Shuffle(List<Card> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            Card tmp = list[i];
            list[i] = list[j];
            list[j] = tmp;
        }
    }

    /// <summary>
    /// The defender must be in the same row and further right. For example "P" (rank 9) beats "E"
    /// (rank 2), but "A" from the home row never beats "E". Only regular cards are passed as def,
    /// and attacks are always regular.
    /// </summary>
    bool Beats(Card def, Card atk)
    {
        return def.suit == atk.suit && def.rank > atk.rank;
    }

    /// <summary>
    /// Input is allowed only while the player attacks or defends. The cat's phases, Resolving and
    /// Over all refuse drags.
    /// </summary>
    public bool CanPlayerInteract()
    {
        return phase == Phase.PlayerAttack || phase == Phase.PlayerDefend;
    }

    /// <summary>
    /// Disabling the layout group stops it repositioning hand children. RebuildHandOnly turns it
    /// back on.
    /// </summary>
    public void SetHandLayoutFrozen(bool frozen)
    {
        if (handLayout != null) handLayout.enabled = !frozen;
    }

    void SetCatEmotion(CatEmotion e)
    {
        if (catFaceText != null) catFaceText.text = FACES[e];
    }

    void CatSay(string text)
    {
        if (catSpeechText == null) return;
        // Stops the previous line so its coroutine does not keep appending characters to the new
        // one.
        if (typewriterRoutine != null) StopCoroutine(typewriterRoutine);
        typewriterRoutine = StartCoroutine(TypewriterRoutine(text));
    }

    IEnumerator TypewriterRoutine(string text)
    {
        catSpeechText.text = "";
        foreach (char c in text)
        {
            // Adds one character, then waits TYPE_SPEED before the next.
            catSpeechText.text += c;
            yield return new WaitForSeconds(TYPE_SPEED);
        }
    }

    string RandomLine(string[] pool)
    {
        // The pool must not be empty. The int Random.Range excludes pool.Length, so every index is
        // valid.
        return pool[Random.Range(0, pool.Length)];
    }

    public void OnPickupClicked()
    {
        // Picking up is allowed only while the player defends.
        if (phase != Phase.PlayerDefend) return;
        if (pendingModifier != null)
        {
            // A pending CTRL or SHIFT has already left the hand, so discarding it here loses that
            // card.
            ClearComboVisuals();
            pendingModifier = null;
        }
        // Resolving blocks further drags while the picked-up card flies.
        phase = Phase.Resolving;
        StartCoroutine(PickupRoutine("player"));
    }

    /// <summary>
    /// index is the position in playerHand set by RebuildHandOnly. Any refusal rebuilds the hand so
    /// the dragged card is redrawn in its slot. It returns true only when the card was played.
    /// </summary>
    public bool TryPlayCardFromDrag(int index)
    {
        if (!CanPlayerInteract()) { RebuildHandOnly(); return false; }
        if (index < 0 || index >= playerHand.Count) { RebuildHandOnly(); return false; }

        Card card = playerHand[index];

        if (phase == Phase.PlayerAttack)
        {
            if (card.kind == CardKind.Special)
            {
                // With only special keys in hand the player passes the attack to the cat, as the
                // cat does in AiAttack.
                if (!playerHand.Exists(c => c.kind == CardKind.Regular))
                {
                    Log("У тебя на руках только спецклавиши — ход переходит к коту.");
                    attacker = "ai";
                    phase = Phase.AiAttack;
                    Refill();
                    // The cat's attack runs TURN_START_DELAY seconds later.
                    Invoke("AiAttack", TURN_START_DELAY);
                    return false;
                }
                hintText.text = "Этой клавишей нельзя атаковать — она только для защиты!";
                RebuildHandOnly();
                return false;
            }
            // The card moves to the table, and the cat is asked to defend after TURN_START_DELAY.
            playerHand.RemoveAt(index);
            tableAttack = card;
            attacker = "player";
            Log("Ты атаковал: " + card);
            ShowAttackVisual(card, false);
            phase = Phase.AiDefend;
            SetCatEmotion(CatEmotion.Thinking);
            CatSay(RandomLine(THINKING_LINES));
            RenderUI();
            Invoke("AiDefend", TURN_START_DELAY);
            return true;
        }

        // Reached only in PlayerDefend. A false result means the card was refused and is still in
        // the hand.
        if (!HandleDefendCardPlayed(card, "player", playerHand))
        {
            hintText.text = "Не та клавиша, попробуй другую.";
            RebuildHandOnly();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shared by the player and the cat. With no pending modifier, a CTRL or SHIFT key becomes the
    /// pending modifier, and a beating regular card defends. With a modifier pending, a regular key
    /// completes the combo. It returns false only when the card is refused and left in the hand, so
    /// misfires still return true.
    /// </summary>
    bool HandleDefendCardPlayed(Card card, string who, List<Card> hand)
    {
        float resolveDelay = (who == "ai") ? RESOLVE_DELAY_AI : RESOLVE_DELAY_PLAYER;

        if (pendingModifier == null)
        {
            // Every special card dealt is CTRL or SHIFT, so every special key takes this branch.
            bool isCtrlOrShift = card.kind == CardKind.Special && (card.type == "ctrl" || card.type == "shift");
            if (isCtrlOrShift)
            {
                hand.Remove(card);
                pendingModifier = card;
                pendingModifierBy = who;
                ShowModifierVisual(card, who == "ai");
                Log(who + " бросил(а) " + card.label + " — жду вторую клавишу...");
                if (who == "ai") CatSay("Погоди-ка... " + card.label + "...");
                RenderUI();
                // The phase is unchanged, so the same defender plays the second key next.
                return true;
            }

            if (card.kind == CardKind.Regular && Beats(card, tableAttack))
            {
                hand.Remove(card);
                tableDefend = card;
                ShowDefendVisual(card, who == "ai");
                Log(who + " отбился: " + card);
                if (who == "ai")
                {
                    SetCatEmotion(CatEmotion.Normal);
                    CatSay("Вот так! Держи!");
                }
                // After resolveDelay, EndExchange makes the defender the next attacker.
                phase = Phase.Resolving;
                RenderUI();
                StartCoroutine(ResolveAfterDelay(who, resolveDelay));
                return true;
            }
            return false;
        }

        // A second special key is refused, and the first one stays pending.
        if (card.kind == CardKind.Special) return false;

        string mod = pendingModifier.type;
        // The second key leaves the hand before the outcome is known, which is why a misfire loses
        // both keys.
        hand.Remove(card);
        ShowComboSecondVisual(card, who == "ai");

        if (mod == "ctrl")
        {
            // CTRL+X: discardAttack is true, so the attack card is dropped and the defender
            // attacks next.
            if (card.label == "X")
            {
                Log(who + " сделал(а) контру CTRL+X!");
                if (who == "ai")
                {
                    SetCatEmotion(CatEmotion.Sly);
                    CatSay("Хитрая комбинация, да?");
                }
                pendingModifier = null;
                phase = Phase.Resolving;
                hintText.text = (who == "player") ? "CTRL+X сработал!" : "Кот сделал CTRL+X!";
                StartCoroutine(FinishCtrlCombo(who, true, null, null, resolveDelay));
            }
            else if (card.label == "Z")
            {
                Log(who + " отменил(а) атаку через CTRL+Z и перехватил(а) ход!");
                if (who == "ai")
                {
                    SetCatEmotion(CatEmotion.Sly);
                    CatSay("Отменяем! Теперь я атакую!");
                }
                // CTRL+Z: the attack card goes back to the attacker's hand (otherWho), and the
                // defender attacks next.
                string otherWho = (who == "player") ? "ai" : "player";
                Card attackCard = tableAttack;
                pendingModifier = null;
                phase = Phase.Resolving;
                hintText.text = (who == "player") ? "CTRL+Z сработал!" : "Кот отменил атаку!";
                StartCoroutine(FinishCtrlCombo(who, false, attackCard, otherWho, resolveDelay));
            }
            else
            {
                Log(who + " промазал(а) с комбо CTRL+" + card.label + " — обе клавиши потеряны!");
                if (who == "ai")
                {
                    SetCatEmotion(CatEmotion.Surprised);
                    CatSay("Ой! Не то нажал!");
                }
                hintText.text = (who == "player") ? "Не та клавиша для CTRL! Обе потеряны." : "Кот промазал с CTRL!";
                pendingModifier = null;
                
                // The phase stays unchanged. The player is still in PlayerDefend with the same
                // attack on the table, so they can try another key or pick up. The cat instead
                // picks up after COMBO_STEP_DELAY.
                if (who == "ai")
                {
                    Invoke("AiGiveUpAfterMisfire", COMBO_STEP_DELAY);
                }
                else
                {
                    Invoke("ClearComboVisualsDelayed", COMBO_STEP_DELAY);
                }
            }
        }
        else
        {
            // SHIFT ignores the row and compares rank only. Against "E" (rank 2), SHIFT+"K" (home
            // row, rank 7) succeeds, while SHIFT+"A" (rank 0) fails.
            if (card.rank > tableAttack.rank)
            {
                Log(who + " отбился(-лась) комбо SHIFT+" + card.label + "!");
                if (who == "ai")
                {
                    SetCatEmotion(CatEmotion.Sly);
                    CatSay("SHIFT решает всё!");
                }
                hintText.text = (who == "player") ? "SHIFT сработал!" : "Кот отбился через SHIFT!";
                pendingModifier = null;
                phase = Phase.Resolving;
                StartCoroutine(ResolveAfterDelay(who, resolveDelay));
            }
            else
            {
                Log(who + " попробовал(а) SHIFT+" + card.label + " — клавиша слишком слабая, обе потеряны!");
                if (who == "ai")
                {
                    SetCatEmotion(CatEmotion.Surprised);
                    CatSay("Ой... не рассчитал!");
                }
                hintText.text = (who == "player") ? "Слишком слабая клавиша для SHIFT! Обе потеряны." : "Кот промазал с SHIFT!";
                pendingModifier = null;
                
                if (who == "ai")
                {
                    Invoke("AiGiveUpAfterMisfire", COMBO_STEP_DELAY);
                }
                else
                {
                    Invoke("ClearComboVisualsDelayed", COMBO_STEP_DELAY);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Called by name through Invoke, so the misfired copies stay visible for COMBO_STEP_DELAY
    /// before they are removed.
    /// </summary>
    void ClearComboVisualsDelayed()
    {
        ClearComboVisuals();
        RenderUI();
    }

    /// <summary>
    /// Called by name through Invoke after a cat misfire, so the cat takes the attack card.
    /// </summary>
    void AiGiveUpAfterMisfire()
    {
        StartCoroutine(PickupRoutine("ai"));
    }

    /// <summary>
    /// Waits, then ends a CTRL exchange with who as the next attacker. returnCard goes to
    /// returnToWho's hand only when discardAttack is false. The rest matches EndExchange.
    /// </summary>
    IEnumerator FinishCtrlCombo(string who, bool discardAttack, Card returnCard, string returnToWho, float delay)
    {
        yield return new WaitForSeconds(delay);

        ClearComboVisuals();
        if (!discardAttack && returnCard != null)
        {
            List<Card> targetHand = (returnToWho == "player") ? playerHand : aiHand;
            targetHand.Add(returnCard);
        }

        tableAttack = null;
        tableDefend = null;
        attacker = who;
        phase = (attacker == "ai") ? Phase.AiAttack : Phase.PlayerAttack;

        if (phase == Phase.PlayerAttack)
        {
            SetCatEmotion(CatEmotion.Sly);
            CatSay(RandomLine(TAUNT_LINES));
        }

        // Refill may end the game, and in that case no attack is scheduled.
        Refill();
        if (phase == Phase.Over) yield break;
        if (attacker == "ai") Invoke("AiAttack", TURN_START_DELAY);
    }

    /// <summary>
    /// who takes the attack card, which flies from the attack slot towards the taker. Note that
    /// FlyTo takes the start point first, so the variable named from is the flight's end point. The
    /// other side attacks next.
    /// </summary>
    IEnumerator PickupRoutine(string who)
    {
        // Captured before the first yield, because tableAttack is cleared after the flight.
        Card picked = tableAttack;
        if (attackVisualObj != null)
        {
            Destroy(attackVisualObj);
            attackVisualObj = null;
        }
        if (defendVisualObj != null)
        {
            Destroy(defendVisualObj);
            defendVisualObj = null;
        }

        // Tracked so RestartGame can destroy it if the flight is interrupted.
        GameObject ghost = SpawnCardVisual(picked);
        flyingCards.Add(ghost);
        RectTransform rt = ghost.GetComponent<RectTransform>();

        Vector3 from = (who == "player") ? handPanel.position : aiSpawnPoint.position;
        yield return StartCoroutine(FlyTo(rt, attackSlot.position, from));
        Destroy(ghost);
        flyingCards.Remove(ghost);

        ClearComboVisuals();
        tableAttack = null;
        tableDefend = null;

        List<Card> targetHand = (who == "player") ? playerHand : aiHand;
        // Only the attack card is taken, so the hand may go above six here.
        targetHand.Add(picked);

        Log((who == "player" ? "Ты забрал" : "Кот забрал") + " клавиши.");
        if (who == "ai")
        {
            SetCatEmotion(CatEmotion.Surprised);
            CatSay("Ай! Не ожидал такого удара!");
        }

        // The taker loses the initiative, and the other side attacks next.
        attacker = (who == "player") ? "ai" : "player";
        phase = (attacker == "ai") ? Phase.AiAttack : Phase.PlayerAttack;

        if (phase == Phase.PlayerAttack)
        {
            SetCatEmotion(CatEmotion.Sly);
            CatSay(RandomLine(TAUNT_LINES));
        }

        Refill();
        if (phase == Phase.Over) yield break;
        if (attacker == "ai") Invoke("AiAttack", TURN_START_DELAY);
    }

    IEnumerator ResolveAfterDelay(string defenderWho, float delay)
    {
        // Keeps the defending card on the table for the delay, and only then ends the exchange.
        yield return new WaitForSeconds(delay);
        EndExchange(defenderWho);
    }

    /// <summary>
    /// Runs after a successful defence. The defender becomes the attacker before Refill, so the new
    /// attacker draws first.
    /// </summary>
    void EndExchange(string defenderWho)
    {
        tableAttack = null;
        tableDefend = null;
        attacker = defenderWho;
        phase = (attacker == "ai") ? Phase.AiAttack : Phase.PlayerAttack;

        if (phase == Phase.PlayerAttack)
        {
            SetCatEmotion(CatEmotion.Sly);
            CatSay(RandomLine(TAUNT_LINES));
        }

        Refill();
        if (phase == Phase.Over) return;
        if (attacker == "ai") Invoke("AiAttack", TURN_START_DELAY);
    }

    void AiAttack()
    {
        // With an empty hand the cat cannot attack, so CheckWin decides whether the game ends.
        if (aiHand.Count == 0) { CheckWin(); return; }

        List<Card> regularKeys = aiHand.FindAll(c => c.kind == CardKind.Regular);

        if (regularKeys.Count == 0)
        {
            Log("У кота на руках только спецклавиши — он пропускает атаку.");
            SetCatEmotion(CatEmotion.Surprised);
            CatSay("У меня только спецклавиши... пропускаю ход!");
            // The turn passes to the player. No Invoke is needed, because the player acts through
            // drags.
            attacker = "player";
            phase = Phase.PlayerAttack;
            Refill();
            return;
        }

        Card worst = regularKeys[0];
        // Attacks with the lowest rank in any row. On a tie, the first such card in hand order
        // wins.
        foreach (Card c in regularKeys) { if (c.rank < worst.rank) worst = c; }
        aiHand.Remove(worst);
        tableAttack = worst;
        attacker = "ai";
        Log("Кот атакует: " + worst);
        SetCatEmotion(CatEmotion.Attacking);
        CatSay("Атакую клавишей " + worst + "!");
        ShowAttackVisual(worst, true);

        // Waits for the player's drag or pickup.
        phase = Phase.PlayerDefend;
        RenderUI();
    }

    void AiDefend()
    {
        StartCoroutine(AiDefendRoutine());
    }

    /// <summary>
    /// The cat tries, in order: the lowest beating regular card, then CTRL with Z or X, then SHIFT
    /// with a higher-ranked key, and otherwise it picks up.
    /// </summary>
    IEnumerator AiDefendRoutine()
    {
        SetCatEmotion(CatEmotion.Thinking);
        CatSay(RandomLine(THINKING_LINES));
        yield return new WaitForSeconds(0.6f);

        Card softest = null;
        foreach (Card c in aiHand)
        {
            if (c.kind == CardKind.Regular && Beats(c, tableAttack))
            {
                // For example, against "E" (rank 2) with "T" (4) and "O" (8) in hand, it plays
                // "T".
                if (softest == null || c.rank < softest.rank) softest = c;
            }
        }

        if (softest != null) { HandleDefendCardPlayed(softest, "ai", aiHand); yield break; }

        Card ctrl = aiHand.Find(c => c.kind == CardKind.Special && c.type == "ctrl");
        Card zCard = aiHand.Find(c => c.kind == CardKind.Regular && c.label == "Z");
        Card xCard = aiHand.Find(c => c.kind == CardKind.Regular && c.label == "X");
        if (ctrl != null && (zCard != null || xCard != null))
        {
            HandleDefendCardPlayed(ctrl, "ai", aiHand);
            yield return new WaitForSeconds(COMBO_STEP_DELAY);
            // The first call makes CTRL pending, and this call completes the combo after
            // COMBO_STEP_DELAY. Z is preferred, so the attack card returns to the player rather
            // than being discarded.
            HandleDefendCardPlayed(zCard != null ? zCard : xCard, "ai", aiHand);
            yield break;
        }

        Card shift = aiHand.Find(c => c.kind == CardKind.Special && c.type == "shift");
        if (shift != null)
        {
            // The rank must be strictly higher, so the SHIFT combo that follows always succeeds.
            Card helper = aiHand.Find(c => c.kind == CardKind.Regular && c.rank > tableAttack.rank);
            if (helper != null)
            {
                HandleDefendCardPlayed(shift, "ai", aiHand);
                yield return new WaitForSeconds(COMBO_STEP_DELAY);
                HandleDefendCardPlayed(helper, "ai", aiHand);
                yield break;
            }
        }

        StartCoroutine(PickupRoutine("ai"));
    }

    /// <summary>
    /// The attacker draws up to six first, then the other side, both from the front of the stock.
    /// For example, with the player attacking on 4 cards, the cat on 3 and 5 in stock, the player
    /// draws 2 and the cat 3, so the cat ends with 6.
    /// </summary>
    void Refill()
    {
        List<Card> first = (attacker == "player") ? playerHand : aiHand;
        List<Card> second = (attacker == "player") ? aiHand : playerHand;
        // Only the player's draws are animated, so only the player's count is measured.
        int countBefore = playerHand.Count;

        while (first.Count < 6 && stock.Count > 0) { first.Add(stock[0]); stock.RemoveAt(0); }
        while (second.Count < 6 && stock.Count > 0) { second.Add(stock[0]); stock.RemoveAt(0); }

        int drawn = playerHand.Count - countBefore;
        for (int i = 0; i < drawn; i++) StartCoroutine(DrawFlourish());

        // CheckWin also calls RenderUI, so every refill redraws the screen.
        CheckWin();
    }

    /// <summary>
    /// A "?" copy flies from the stock to the hand. It is not tied to a real card, and several run
    /// at once and overlap.
    /// </summary>
    IEnumerator DrawFlourish()
    {
        if (stockPoint == null) yield break;
        Card placeholder = new Card { label = "?" };
        GameObject ghost = SpawnCardVisual(placeholder);
        flyingCards.Add(ghost);
        RectTransform rt = ghost.GetComponent<RectTransform>();
        yield return StartCoroutine(FlyTo(rt, stockPoint.position, handPanel.position));
        Destroy(ghost);
        flyingCards.Remove(ghost);
    }

    void CheckWin()
    {
        // A side is done only when its hand is empty and the stock is also empty. An empty hand
        // with cards still in the stock is simply refilled.
        bool playerDone = playerHand.Count == 0 && stock.Count == 0;
        bool aiDone = aiHand.Count == 0 && stock.Count == 0;
        if (playerDone || aiDone)
        {
            phase = Phase.Over;
            // Both sides done gives a draw.
            if (playerDone && aiDone) { Log("=== НИЧЬЯ ==="); SetCatEmotion(CatEmotion.Normal); CatSay("Ничья? Ну надо же."); }
            else if (playerDone) { Log("=== ТЫ ПОБЕДИЛ ==="); SetCatEmotion(CatEmotion.Sad); CatSay("Мрр... в следующий раз обязательно выиграю."); }
            else { Log("=== КОТ ПОБЕДИЛ ==="); SetCatEmotion(CatEmotion.Sly); CatSay("Мяу-ха-ха! Я выиграл!"); }
        }
        RenderUI();
    }

    // ---------- ВИЗУАЛЬНЫЕ КАРТЫ ----------
    GameObject SpawnCardVisual(Card card)
    {
        // Table and flying copies hang under canvasRoot. The DraggableCard is removed so a copy
        // cannot be dragged back into play.
        GameObject obj = Instantiate(cardButtonTemplate, canvasRoot);
        obj.SetActive(true);
        var txt = obj.GetComponentInChildren<TMP_Text>();
        txt.text = card.ToString();
        
        var drag = obj.GetComponent<DraggableCard>();
        if (drag != null) Destroy(drag);

        ApplyCardWidth(obj, card);
        return obj;
    }

    /// <summary>
    /// Only special keys are widened, for example a base width of 80 becomes 160. sizeDelta sets
    /// the size of loose copies, and the LayoutElement makes the hand's layout group keep that
    /// width.
    /// </summary>
    void ApplyCardWidth(GameObject obj, Card card)
    {
        if (card.kind != CardKind.Special) return;
        RectTransform rt = obj.GetComponent<RectTransform>();
        float baseW = rt.sizeDelta.x;
        rt.sizeDelta = new Vector2(baseW * CARD_WIDTH_MULT, rt.sizeDelta.y);
        var le = obj.GetComponent<LayoutElement>();
        if (le == null) le = obj.AddComponent<LayoutElement>();
        le.preferredWidth = baseW * CARD_WIDTH_MULT;
    }

    /// <summary>
    /// Replaces any earlier attack copy. The cat's card flies in from aiSpawnPoint, while the
    /// player's card, already dragged, appears in the slot at once.
    /// </summary>
    void ShowAttackVisual(Card card, bool flyIn)
    {
        if (attackVisualObj != null) Destroy(attackVisualObj);
        attackVisualObj = SpawnCardVisual(card);
        RectTransform rt = attackVisualObj.GetComponent<RectTransform>();
        if (flyIn) StartCoroutine(FlyTo(rt, aiSpawnPoint.position, attackSlot.position));
        else rt.position = attackSlot.position;
    }

    void ShowDefendVisual(Card card, bool flyIn)
    {
        if (defendVisualObj != null) Destroy(defendVisualObj);
        defendVisualObj = SpawnCardVisual(card);
        RectTransform rt = defendVisualObj.GetComponent<RectTransform>();
        if (flyIn) StartCoroutine(FlyTo(rt, aiSpawnPoint.position, defendSlot.position));
        else rt.position = defendSlot.position;
    }

    /// <summary>
    /// The CTRL or SHIFT copy uses the defend slot, since a modifier is a defence step.
    /// </summary>
    void ShowModifierVisual(Card card, bool flyIn)
    {
        if (modifierVisualObj != null) Destroy(modifierVisualObj);
        modifierVisualObj = SpawnCardVisual(card);
        RectTransform rt = modifierVisualObj.GetComponent<RectTransform>();
        if (flyIn) StartCoroutine(FlyTo(rt, aiSpawnPoint.position, defendSlot.position));
        else rt.position = defendSlot.position;
    }

    void ShowComboSecondVisual(Card card, bool flyIn)
    {
        if (comboSecondVisualObj != null) Destroy(comboSecondVisualObj);
        comboSecondVisualObj = SpawnCardVisual(card);
        RectTransform rt = comboSecondVisualObj.GetComponent<RectTransform>();
        Vector3 slotPos = (comboSecondSlot != null) ? comboSecondSlot.position : defendSlot.position;
        if (flyIn) StartCoroutine(FlyTo(rt, aiSpawnPoint.position, slotPos));
        else rt.position = slotPos;
    }

    /// <summary>
    /// Removes only the combo copies. The attack and defence copies stay.
    /// </summary>
    void ClearComboVisuals()
    {
        if (modifierVisualObj != null) { Destroy(modifierVisualObj); modifierVisualObj = null; }
        if (comboSecondVisualObj != null) { Destroy(comboSecondVisualObj); comboSecondVisualObj = null; }
    }

    /// <summary>
    /// Moves linearly over 0.45 s using frame time. The last assignment sets the copy exactly on
    /// the target.
    /// </summary>
    IEnumerator FlyTo(RectTransform rt, Vector3 from, Vector3 to)
    {
        float duration = 0.45f, t = 0f;
        rt.position = from;
        while (t < duration)
        {
            t += Time.deltaTime;
            rt.position = Vector3.Lerp(from, to, t / duration);
            yield return null;
        }
        rt.position = to;
    }

    /// <summary>
    /// Unfreezes the layout, clears the panel and creates one card per hand entry. Each entry gets
    /// cardIndex equal to its list position, so indices match playerHand after any change.
    /// </summary>
    public void RebuildHandOnly()
    {
        SetHandLayoutFrozen(false);
        foreach (Transform child in handPanel) Destroy(child.gameObject);
        
        for (int i = 0; i < playerHand.Count; i++)
        {
            GameObject obj = Instantiate(cardButtonTemplate, handPanel);
            obj.SetActive(true);
            var txt = obj.GetComponentInChildren<TMP_Text>();
            txt.text = playerHand[i].ToString();
            ApplyCardWidth(obj, playerHand[i]);
            var drag = obj.GetComponent<DraggableCard>();
            drag.cardIndex = i;
            drag.battle = this;
        }
    }

    /// <summary>
    /// Redraws the hand, drops all table copies when no attack is on the table, and updates the
    /// status text. It picks a hint per phase. Resolving, and PlayerDefend with a pending modifier,
    /// keep the hint set by the combo code. Pickup is enabled only during PlayerDefend.
    /// </summary>
    void RenderUI()
    {
        RebuildHandOnly();

        if (tableAttack == null)
        {
            if (attackVisualObj != null) { Destroy(attackVisualObj); attackVisualObj = null; }
            if (defendVisualObj != null) { Destroy(defendVisualObj); defendVisualObj = null; }
            if (modifierVisualObj != null) { Destroy(modifierVisualObj); modifierVisualObj = null; }
            if (comboSecondVisualObj != null) { Destroy(comboSecondVisualObj); comboSecondVisualObj = null; }
        }

        statusText.text = "Колода: " + stock.Count + "    Соперник: " + aiHand.Count;

        switch (phase)
        {
            case Phase.PlayerAttack:
                hintText.text = "Перетащи клавишу в зону атаки";
                break;
            case Phase.PlayerDefend:
                if (pendingModifier == null)
                    hintText.text = "Отбей: " + tableAttack + " (перетащи клавишу или жми ЗАБРАТЬ)";
                break;
            case Phase.AiAttack:
                hintText.text = "Кот атакует...";
                break;
            case Phase.AiDefend:
                hintText.text = "Кот думает над отбивкой...";
                break;
            case Phase.Over:
                hintText.text = "ИГРА ОКОНЧЕНА";
                break;
        }

        pickupButton.interactable = (phase == Phase.PlayerDefend);
    }

    /// <summary>
    /// Writes game events to the Unity console only, not to the screen.
    /// </summary>
    void Log(string s) { Debug.Log(s); }
}
