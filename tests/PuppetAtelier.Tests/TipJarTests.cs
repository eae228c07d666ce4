/*
 * Tests the tip jar against a store double that logs each call as a string and raises store events
 * only when a test calls Offer, Pay, Settle, Defer or Fail. Ready opens a jar over two tiers and
 * answers with products. The tests follow a purchase from Buy through the pending and confirmed
 * states, then cover missing transactions, deferrals, failures, repeats, unknown ids, a timeout,
 * the Stripe opener and the storeless Linux edition.
 */
using System;
using System.Collections.Generic;
using PuppetAtelier;
using Xunit;

/// <summary>A store double: the only store that may answer paid, and only when a test raises it.</summary>
sealed class StoreDouble : ITipStore
{
    /// <summary>
    /// Ordered log of the jar's calls, such as "connect" or "confirm t-1"; tests assert on
    /// positions in it, so the order of calls matters.
    /// </summary>
    public readonly List<string> Calls = new List<string>();
    public event Action<TipOffer[]> Products;
    public event Action<TipOrder[], TipOrder[]> Recovered;
    public event Action<TipOrder> Pending;
    public event Action<TipOrder> Confirmed;
    public event Action<TipOrder> Deferred;
    public event Action<TipOrder, bool, bool> Failed;
    /// <summary>
    /// Its accessors are empty, so handlers are dropped and this double never reports the store as
    /// unavailable.
    /// </summary>
    public event Action Unavailable { add { } remove { } }
    public void Connect(TipDefinition[] definitions) => Calls.Add("connect");
    public void Recover() => Calls.Add("recover");
    public void Buy(string id) => Calls.Add("buy " + id);
    public void Confirm(TipOrder order) => Calls.Add("confirm " + order.transactionId);
    public void Dispose() => Calls.Add("dispose");

    /// <summary>
    /// Raises Products and then Recovered with no orders; the events are invoked without a null
    /// check, so with no subscriber this throws NullReferenceException.
    /// </summary>
    public void Offer(params string[] ids)
    {
        Products(Array.ConvertAll(ids, id => new TipOffer { id = id, price = "1,00 €", available = true }));
        Recovered(new TipOrder[0], new TipOrder[0]);
    }
    public void Pay(TipOrder order) => Pending(order);
    public void Settle(TipOrder order) => Confirmed(order);
    public void Defer(TipOrder order) => Deferred(order);
    public void Fail(TipOrder order, bool cancelled, bool confirmation) => Failed(order, cancelled, confirmation);
}

// The Linux start reads the engine's platform and resources.
[Collection("Engine")]
public class TipJarTests
{
    static readonly TipDefinition[] Tiers =
    {
        new TipDefinition { id = "tip.small", title = "Small tip" },
        new TipDefinition { id = "tip.large", title = "Large tip" },
    };

    /// <summary>
    /// Open runs before Offer so the jar is listening when the products arrive; afterwards the log
    /// holds connect and recover.
    /// </summary>
    static (TipJar, StoreDouble) Ready()
    {
        var store = new StoreDouble();
        var jar = new TipJar(Tiers, store);
        jar.Open();
        // The third id is not in Tiers, which lets UnknownIdIsIgnored check a product that is
        // offered but not defined.
        store.Offer("tip.small", "tip.large", "tip.unknown");
        return (jar, store);
    }

    /// <summary>
    /// The transaction id defaults to "t-1", so orders in one test share it unless another is
    /// given.
    /// </summary>
    static TipOrder Order(string id, string transaction = "t-1") =>
        new TipOrder { productId = id, transactionId = transaction };

    [Fact]
    public void BuyingConfirmsThePendingOrderOnce()
    {
        var (jar, store) = Ready();
        Assert.Equal(new[] { "connect", "recover" }, store.Calls);
        Assert.True(jar.Buy("tip.small"));
        Assert.Equal("buy tip.small", store.Calls[2]);
        Assert.Equal("tips.purchasing", jar.MessagePhrase.Key);
        Assert.False(jar.CanBuy("tip.large"));
        store.Pay(Order("tip.small"));
        // The confirm at index 3 follows the buy at index 2 and carries the order's transaction
        // id; until settlement the other tier stays blocked.
        Assert.Equal("confirm t-1", store.Calls[3]);
        Assert.Equal("tips.finishing", jar.MessagePhrase.Key);
        store.Settle(Order("tip.small"));
        Assert.Equal("tips.complete", jar.MessagePhrase.Key);
        Assert.True(jar.CanBuy("tip.large"));
    }

    [Fact]
    public void PendingWithoutTransactionIsNeverConfirmed()
    {
        var (jar, store) = Ready();
        // An empty transaction id leaves the order unverified: nothing is confirmed and the tier
        // stays blocked.
        store.Pay(Order("tip.small", ""));
        Assert.Equal("tips.unverified", jar.MessagePhrase.Key);
        Assert.DoesNotContain(store.Calls, c => c.StartsWith("confirm"));
        Assert.False(jar.CanBuy("tip.small"));
    }

    [Fact]
    public void DeferredOrderHoldsEveryTierUntilItEnds()
    {
        var (jar, store) = Ready();
        store.Defer(Order("tip.small"));
        Assert.Equal("tips.deferred", jar.MessagePhrase.Key);
        // A deferred order blocks the other tier as well; a cancelled failure releases both.
        Assert.False(jar.CanBuy("tip.large"));
        store.Fail(Order("tip.small"), true, false);
        Assert.Equal("tips.cancelled", jar.MessagePhrase.Key);
        Assert.True(jar.CanBuy("tip.large"));
    }

    [Fact]
    public void FailuresNameTheirCause()
    {
        var (jar, store) = Ready();
        jar.Buy("tip.small");
        store.Fail(Order("tip.small"), false, false);
        Assert.Equal("tips.failed", jar.MessagePhrase.Key);
        store.Pay(Order("tip.small"));
        // Setting the confirmation flag gives a different message from the plain failure above,
        // and the tier stays unbuyable.
        store.Fail(Order("tip.small"), false, true);
        Assert.Equal("tips.needs_confirmation", jar.MessagePhrase.Key);
        Assert.False(jar.CanBuy("tip.small"));
    }

    [Fact]
    public void RepeatedTransactionCountsOnce()
    {
        var (jar, store) = Ready();
        store.Pay(Order("tip.small"));
        store.Settle(Order("tip.small"));
        var version = jar.Version;
        // Settling and paying again with the same transaction id leave Version unchanged, and only
        // one confirm is logged.
        store.Settle(Order("tip.small"));
        store.Pay(Order("tip.small"));
        Assert.Equal(version, jar.Version);
        Assert.Single(store.Calls, c => c.StartsWith("confirm"));
    }

    [Fact]
    public void UnknownIdIsIgnored()
    {
        var (jar, store) = Ready();
        var version = jar.Version;
        // Orders for an id outside Tiers change nothing, and its price reads as the localised
        // unavailable text.
        store.Pay(Order("tip.unknown"));
        store.Settle(Order("tip.unknown"));
        Assert.Equal(version, jar.Version);
        Assert.False(jar.CanBuy("tip.unknown"));
        Assert.False(jar.Buy("tip.unknown"));
        Assert.Equal(Loc.T("tips.price_unavailable"), jar.Price("tip.unknown"));
    }

    [Fact]
    public void SilentStoreTimesOut()
    {
        var store = new StoreDouble();
        var jar = new TipJar(Tiers, store);
        jar.Open();
        // After 29 s the jar is still loading; one more second, 30 s in all, ends loading, marks
        // the store unavailable and allows a refresh.
        jar.Tick(29f);
        Assert.True(jar.Loading);
        jar.Tick(1f);
        Assert.False(jar.Loading);
        Assert.Equal("tips.store_unavailable", jar.MessagePhrase.Key);
        Assert.False(jar.CanBuy("tip.small"));
        Assert.True(jar.CanRefresh);
    }

    [Fact]
    public void StripeCheckoutOpensItsLinkThroughTheOpener()
    {
        var opened = new List<string>();
        // With no store, the checkout hands its URL to the opener delegate, here the list's Add.
        var jar = new TipJar(Tiers, null, new StripeTipCheckout(opened.Add));
        Assert.True(jar.OpenCheckout());
        Assert.Equal(new[] { StripeTipCheckout.Url }, opened);
        Assert.Equal("tips.stripe_opened", jar.MessagePhrase.Key);
        // An opener that throws makes OpenCheckout return false and show the failure message.
        var broken = new TipJar(Tiers, null, new StripeTipCheckout(url => throw new InvalidOperationException()));
        Assert.False(broken.OpenCheckout());
        Assert.Equal("tips.stripe_failed", broken.MessagePhrase.Key);
    }

    [Fact]
    public void LinuxStartHasTheEditionWithoutAStore()
    {
        // Built on Linux with false, the jar lists three tips but supports neither a store nor
        // Stripe, and Open does not start loading; using disposes it at the end.
        using var jar = UnityTipStore.Create(false);
        Assert.Equal(3, jar.Tips.Count);
        Assert.False(jar.Supported);
        Assert.False(jar.UsesStripe);
        Assert.Equal("tips.edition", jar.MessagePhrase.Key);
        jar.Open();
        Assert.False(jar.Loading);
        Assert.False(jar.CanBuy(jar.Tips[0].id));
    }
}
