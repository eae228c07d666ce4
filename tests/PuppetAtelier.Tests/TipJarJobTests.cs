using System.Linq;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class TipJarJobTests
{
    [Fact]
    public void TheJarOpensOnlyPastTheGateAndTheStoreStandInSellsNothing()
    {
        var game = new Game().Start();
        // The App Store edition's jar, made by the game's own factory: the one that reaches the billing stand-in.
        PlayerLoop.SetPlatform(RuntimePlatform.IPhonePlayer);
        game.App.UseTips(UnityTipStore.Create(false));
        PlayerLoop.SetPlatform(RuntimePlatform.LinuxPlayer);
        Assert.True(game.App.Tips.Supported);

        game.Press("tip-jar-entry");
        Assert.True(game.App.UI.GateOpen);
        // No tier can be bought until the gate is passed.
        Assert.Null(game.Root.Q("buy-" + game.App.Tips.Tips[0].id));

        // A wrong answer makes the pad wait (ParentalGateTests: nothing is typed meanwhile).
        game.Answer(false);
        Assert.False(game.App.UI.TipJarOpen);
        // While the pad waits, its keys are disabled and the status explains why.
        Assert.False(game.Root.Q<Button>("gate-key-1").enabledSelf);
        Assert.NotEqual("", game.Root.Q<Label>("gate-status").text);

        // At 30 frames a second, plus two frames of margin: a 5 s wait is 152 frames.
        game.Frames((int)(ParentalGate.Cooldowns[0] * 30f) + 2);
        Assert.True(game.Root.Q<Button>("gate-key-1").enabledSelf);
        game.Answer();
        Assert.True(game.App.UI.TipJarOpen);
        Assert.False(game.App.UI.GateOpen);

        // The store answers unpaid: every tier is shown, none can be bought, and a press buys nothing.
        var tiers = game.App.Tips.Tips.Select(t => game.Root.Q<Button>("buy-" + t.id)).ToList();
        Assert.Equal(3, tiers.Count);
        Assert.All(tiers, tier => Assert.False(tier.enabledInHierarchy));
        Phrase said = game.App.Tips.MessagePhrase;
        Assert.Equal("tips.store_unavailable", said.Key);
        game.Press("buy-" + game.App.Tips.Tips[0].id);
        // The press changes nothing: the same phrase is kept and shown.
        Assert.Same(said, game.App.Tips.MessagePhrase);
        Assert.Equal(said.Text, game.Root.Q<Label>("tip-jar-status").text);
    }
}
