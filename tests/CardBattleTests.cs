/*
 * Plays whole exchanges of CardBattle through Scene and checks what the player would see. Each
 * test gets a fresh scene seeded with 7 and settled once, so the opening deal and Start have run.
 * Deal then rewrites the private hands and stock by reflection, so the outcomes do not depend on
 * the shuffle. Input goes through Scene.Drag and Scene.Click, time passes through Run or Settle,
 * and the assertions read the hint, status and cat texts, the hand and the table. Dispose destroys
 * the root, so the frame loop's pending check drops this test's leftover invokes and coroutines
 * instead of keeping them in the shared static lists.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Plays CardBattle through the console start's scene: drags and clicks as the start delivers
/// them, frames from the stand-in's loop, results read from the texts, the hand and the table.
/// </summary>
public class CardBattleTests : IDisposable
{
    const string PlayerAttacks = "Перетащи клавишу в зону атаки";
    const string WrongKey = "Не та клавиша, попробуй другую.";

    readonly Scene scene;

    public CardBattleTests()
    {
        UnityEngine.Random.InitState(7);
        scene = new Scene();
        scene.Settle();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(scene.battle.gameObject);
    }

    string Hint { get { return scene.battle.hintText.text; } }
    string Hand { get { return Scene.Keys(scene.battle.handPanel, false); } }
    string Table { get { return Scene.Keys(scene.battle.canvasRoot, false); } }

    IList Keys(string field)
    {
        // Reads a private instance field by name. Its cards stay plain objects, and Label reads
        // their public label field.
        return (IList)typeof(CardBattle).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scene.battle);
    }

    static string Label(object card)
    {
        return (string)card.GetType().GetField("label").GetValue(card);
    }

    string Labels(string field)
    {
        return string.Join(" ", Keys(field).Cast<object>().Select(Label));
    }

    /// <summary>Moves the dealt keys so the hands and the stock hold just these; the rest are set aside.</summary>
    void Deal(string player, string cat, string stock = "")
    {
        // Every card in the three lists goes into one pool, and the lists are emptied before
        // refilling.
        IList[] lists = { Keys("playerHand"), Keys("aiHand"), Keys("stock") };
        object[] pool = lists.SelectMany(l => l.Cast<object>()).ToArray();
        foreach (IList list in lists) list.Clear();
        string[] wanted = { player, cat, stock };
        for (int i = 0; i < 3; i++)
        {
            foreach (string label in wanted[i].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each request takes the first pooled card with that label that no list holds yet,
                // so a label asked for twice takes two different cards. A label missing from the
                // pool makes First throw.
                lists[i].Add(pool.First(c => Label(c) == label && !lists.Any(l => l.Contains(c))));
            }
        }
        // The hand panel is redrawn, so drag indexes match the new list.
        scene.battle.RebuildHandOnly();
    }

    void DragKey(string label, bool away = false)
    {
        // The index is the label's position in the drawn hand. A label that is not there gives -1,
        // Drag returns false and the assertion fails.
        Assert.True(scene.Drag(Hand.Split(' ').ToList().IndexOf(label), away));
    }

    static void Run(float seconds)
    {
        // The division is truncated to whole frames, so a run can fall a frame short of the time
        // given. Unlike Settle, it stops even while something is still pending.
        FrameLoop.Run((int)(seconds / Time.deltaTime));
    }

    /// <summary>The player attacks with Q, the cat beats it with W and then attacks with its lowest key.</summary>
    void CatAttacks(string player, string cat, string stock = "")
    {
        Deal("Q " + player, "W " + cat, stock);
        DragKey("Q");
        scene.Settle();
    }

    [Fact]
    public void NewGameIsDealtAndShown()
    {
        Assert.Equal("Колода: 18    Соперник: 6", scene.battle.statusText.text);
        Assert.Equal(PlayerAttacks, Hint);
        Assert.Equal("=^_^=", scene.battle.catFaceText.text);
        Assert.Equal("Начинаем! Приготовь клавиши...", scene.battle.catSpeechText.text);
        Assert.Equal(6, Hand.Split(' ').Length);
        Assert.Equal(18, Keys("stock").Count);
        Assert.Equal("", Table);
        Assert.False(scene.battle.pickupButton.interactable);
    }

    [Fact]
    public void PlayerAttackLiesOnTableAndTheCatAnswersAfterTheDelay()
    {
        Deal("Q A", "W S");
        DragKey("Q");
        Assert.Equal("Q", Table);
        Assert.Equal("A", Hand);
        Assert.Equal("Кот думает над отбивкой...", Hint);
        // At 1.4 s the cat has not answered, and one second later W lies on the table, so the
        // answer's delay falls between those two times.
        Run(1.4f);
        Assert.Equal("Q", Table);
        Run(1f);
        Assert.Equal("Q W", Table);
    }

    [Theory]
    [InlineData("T E Q A", "W E")]
    [InlineData("CTRL X Z A", "W CTRL Z")]
    [InlineData("CTRL X A", "W CTRL X")]
    [InlineData("SHIFT A F D", "W SHIFT F")]
    [InlineData("Q A", "")]
    public void CatDefendsWithTheWeakestKeyThenCtrlThenShiftElsePicksUp(string cat, string table)
    {
        // Each row gives the cat's hand and the table expected after it answers W. An empty table
        // means it picked W up, which the last line checks in its hand.
        Deal("W P", cat);
        DragKey("W");
        Run(3.5f);
        Assert.Equal(table, Table);
        if (table == "") Assert.Contains("W", Labels("aiHand").Split(' '));
    }

    [Theory]
    [InlineData("T A X", "A", "Отбей: A (перетащи клавишу или жми ЗАБРАТЬ)")]
    [InlineData("CTRL SHIFT", "", PlayerAttacks)]
    public void CatAttacksWithItsLowestLetterKeyOrPasses(string cat, string table, string hint)
    {
        CatAttacks("E", cat);
        Assert.Equal(table, Table);
        Assert.Equal(hint, Hint);
    }

    [Fact]
    public void PlayerDefendsWithAHigherKeyOfTheRowAndAttacksNext()
    {
        CatAttacks("S D E", "A T");
        DragKey("S");
        Assert.Equal("A S", Table);
        // The exchange is decided: a second key or a pickup during the delay is not taken.
        DragKey("D");
        scene.Click(scene.battle.pickupButton);
        scene.Settle();
        // After the delay both keys leave the table, and the player, having defended, attacks
        // next.
        Assert.Equal("", Table);
        Assert.Equal(PlayerAttacks, Hint);
        Assert.Equal("D E", Hand);
    }

    [Theory]
    [InlineData("CTRL", "X", "T", "CTRL+X сработал!")]
    [InlineData("CTRL", "Z", "T A", "CTRL+Z сработал!")]
    [InlineData("SHIFT", "R", "T", "SHIFT сработал!")]
    public void PlayerCombosDefendAndThePlayerAttacksNext(string modifier, string key, string catAfter, string comboHint)
    {
        CatAttacks(modifier + " " + key + " E", "A T");
        DragKey(modifier);
        DragKey(key);
        Assert.Equal(comboHint, Hint);
        // The click after a combo is expected to change nothing. catAfter is the cat's hand once
        // the exchange ends, and in the CTRL+Z row it keeps the attacking A.
        scene.Click(scene.battle.pickupButton);
        scene.Settle();
        Assert.Equal(catAfter, Labels("aiHand"));
        Assert.Equal("E", Hand);
        Assert.Equal(PlayerAttacks, Hint);
    }

    [Theory]
    [InlineData(false, "E CTRL A")]
    [InlineData(true, "E A")]
    public void PickupTakesTheAttackKeyAndDropsAHalfPlayedCombo(bool armCombo, string hand)
    {
        CatAttacks("E CTRL", "A S");
        if (armCombo) DragKey("CTRL");
        scene.Click(scene.battle.pickupButton);
        // The second click must take nothing more: the hand gains A just once.
        scene.Click(scene.battle.pickupButton);
        scene.Settle();
        Assert.Equal(hand, Hand);
        // The cat, now attacking again, lays S.
        Assert.Equal("S", Table);
    }

    [Fact]
    public void AttackerRefillsFirst()
    {
        Deal("Q E", "A", "T Y U I O");
        DragKey("Q");
        scene.Settle();
        // The cat cannot beat Q, so it takes it and holds A and Q. The player, as attacker, draws
        // first and takes all five stock keys, which leaves none for the cat.
        Assert.Equal("Колода: 0    Соперник: 2", scene.battle.statusText.text);
        Assert.Equal("E T Y U I O", Hand);
    }

    [Theory]
    [InlineData("Q", "W E", "=T_T=", "Мрр... в следующий раз обязательно выиграю.")]
    [InlineData("Q E", "W", "=^-~=", "Мяу-ха-ха! Я выиграл!")]
    [InlineData("Q", "W", "=^_^=", "Ничья? Ну надо же.")]
    public void SideWithNoKeysOnceTheStockIsEmptyWins(string player, string cat, string face, string speech)
    {
        Deal(player, cat);
        // The player attacks with Q; the rows cover the player running out of keys, the cat
        // running out, and both at once.
        DragKey("Q");
        scene.Settle();
        Assert.Equal(face, scene.battle.catFaceText.text);
        Assert.Equal(speech, scene.battle.catSpeechText.text);
        Assert.Equal("ИГРА ОКОНЧЕНА", Hint);
        Assert.False(scene.battle.pickupButton.interactable);
    }

    [Fact]
    public void RestartDealsANewGameAndDropsThePendingExchange()
    {
        Deal("Q E", "W A", "R T");
        DragKey("Q");
        scene.Click(scene.battle.restartButton);
        // Settle would have run the cat's delayed answer to Q. The fresh deal and the empty table
        // show that the answer was dropped.
        scene.Settle();
        Assert.Equal("Колода: 18    Соперник: 6", scene.battle.statusText.text);
        Assert.Equal(PlayerAttacks, Hint);
        Assert.Equal(6, Hand.Split(' ').Length);
        Assert.Equal("", Table);
    }

    [Fact]
    public void KeyOfAnotherRowOrLowerDoesNotDefend()
    {
        CatAttacks("A R E", "S T");
        // The cat attacks with S: A is a lower key of the same row and R a key of another row, and
        // both are refused and stay in hand.
        DragKey("A");
        Assert.Equal(WrongKey, Hint);
        DragKey("R");
        Assert.Equal(WrongKey, Hint);
        Assert.Equal("A R E", Hand);
        Assert.Equal("S", Table);
    }

    [Theory]
    [InlineData("CTRL Q", "", "Этой клавишей нельзя атаковать — она только для защиты!")]
    [InlineData("CTRL SHIFT", "W", "Отбей: W (перетащи клавишу или жми ЗАБРАТЬ)")]
    public void CtrlOrShiftDoesNotAttackAndWithNoLetterKeyPassesTheAttack(string player, string table, string hint)
    {
        Deal(player, "W E");
        // CTRL cannot attack. In the first row the hint says so. In the second row the player
        // holds no letter key, so the turn passes and the cat attacks with W.
        DragKey("CTRL");
        scene.Settle();
        Assert.Equal(hint, Hint);
        Assert.Equal(player, Hand);
        Assert.Equal(table, Table);
    }

    [Fact]
    public void SecondModifierIsRefusedWhileOneWaits()
    {
        CatAttacks("CTRL SHIFT", "A T");
        DragKey("CTRL");
        // Only one modifier may wait for its partner: SHIFT is refused while CTRL waits.
        DragKey("SHIFT");
        Assert.Equal(WrongKey, Hint);
        Assert.Equal("SHIFT", Hand);
    }

    [Theory]
    [InlineData("CTRL", "C", "Не та клавиша для CTRL! Обе потеряны.")]
    [InlineData("SHIFT", "E", "Слишком слабая клавиша для SHIFT! Обе потеряны.")]
    public void MisfiredComboLosesBothKeysAndThePlayerStillDefends(string modifier, string key, string misfireHint)
    {
        CatAttacks(modifier + " " + key + " R", "D T");
        DragKey(modifier);
        DragKey(key);
        Assert.Equal(misfireHint, Hint);
        // Both keys are gone after the misfire, yet D still has to be beaten, so pickup stays
        // open.
        scene.Settle();
        Assert.Equal("R", Hand);
        Assert.Equal("D", Table);
        Assert.Equal("Отбей: D (перетащи клавишу или жми ЗАБРАТЬ)", Hint);
        Assert.True(scene.battle.pickupButton.interactable);
    }

    [Fact]
    public void KeyDroppedAwayGoesBackAndNoneMovesOutOfTurn()
    {
        Deal("Q E", "W A");
        // Dropped away, Q returns to the hand and nothing is played.
        DragKey("Q", true);
        Assert.Equal("Q E", Hand);
        Assert.Equal("", Table);
        DragKey("Q");
        // While the cat thinks, E is not taken.
        DragKey("E");
        Assert.Equal("E", Hand);
        Assert.Equal("Q", Table);
        Assert.Equal("Кот думает над отбивкой...", Hint);
    }
}
