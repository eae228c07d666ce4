/*
 * Runs a tip jar over either a native billing store or a hosted checkout link, turning store
 * callbacks into localized status phrases. With a store, Open or Refresh connects, the Products
 * callback filters offers and asks the store to recover, and Recovered marks the jar ready and
 * replays orders awaiting approval and pending orders. Buy starts a purchase, Pending passes
 * orders with a transaction ID to Confirm, and Confirmed records that ID so repeat callbacks are
 * ignored. Tick, called with elapsed seconds, pumps the store, times out loading and flags stalled
 * waits. Each status change goes through Say, which bumps Version and raises Said.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PuppetAtelier
{
    public sealed class TipJar : IDisposable
    {
        /// <summary>
        /// Seconds of waiting on a purchase or confirmation before Tick marks the jar stalled,
        /// which lets Refresh run again.
        /// </summary>
        public const float StallSeconds = 120f;

        public static string UnavailableMessage => Loc.T("tips.edition");

        readonly TipDefinition[] definitions;
        readonly Dictionary<string, TipOffer> offers = new Dictionary<string, TipOffer>();
        /// <summary>
        /// Transaction IDs handed to Confirm and not yet resolved; while any remain, CanBuy is
        /// false.
        /// </summary>
        readonly HashSet<string> confirming = new HashSet<string>();
        /// <summary>
        /// Transaction IDs already confirmed; nothing here removes entries, so a repeated Pending
        /// or Confirmed for the same transaction is dropped.
        /// </summary>
        readonly HashSet<string> completed = new HashSet<string>();
        /// <summary>
        /// Product IDs awaiting approval; any entry blocks every purchase, not just that product.
        /// </summary>
        readonly HashSet<string> deferred = new HashSet<string>();
        readonly ITipStore store;
        readonly StripeTipCheckout checkout;
        bool ready;
        bool purchasing;
        bool disposed;
        bool started;
        bool stalled;
        float loadingSeconds;
        float waitingSeconds;

        public TipJar(TipDefinition[] definitions, ITipStore store, StripeTipCheckout checkout = null)
        {
            // For example, two definitions both with id "coffee" give one distinct ID against a
            // length of two, so the constructor throws.
            if (definitions == null
                || definitions.Length == 0
                || definitions.Any(t => t == null
                    || string.IsNullOrWhiteSpace(t.id)
                    || string.IsNullOrWhiteSpace(t.title))
                || definitions.Select(t => t.id).Distinct().Count() != definitions.Length)
            {
                throw new ArgumentException("Tip products need unique IDs and titles.");
            }
            // Passing neither is allowed and leaves the jar unsupported, showing the edition
            // message.
            if (store != null && checkout != null)
                throw new ArgumentException("Select either native billing or hosted checkout.");
            this.definitions = definitions;
            this.store = store;
            this.checkout = checkout;
            // The checkout path subscribes to nothing and Supported stays false, so Refresh and
            // Buy do nothing and only OpenCheckout acts.
            if (checkout != null)
            {
                MessagePhrase = Phrase.Of("tips.stripe_ready");
                return;
            }
            if (store == null)
            {
                MessagePhrase = Phrase.Of("tips.edition");
                return;
            }
            // These subscriptions are removed again in Dispose.
            store.Products += Products;
            store.Recovered += Recovered;
            store.Pending += Pending;
            store.Confirmed += Confirmed;
            store.Deferred += Deferred;
            store.Failed += Failed;
            store.Unavailable += Unavailable;
        }

        public IReadOnlyList<TipDefinition> Tips => definitions;
        public Phrase MessagePhrase { get; private set; } = Phrase.Of("tips.welcome", "app", Phrase.Of("app.name"));
        public string Message => MessagePhrase.Text;
        public int Version { get; private set; }
        public bool Supported => store != null;
        public bool UsesStripe => checkout != null;
        public bool CanOpenCheckout => !disposed && UsesStripe;
        public bool Loading { get; private set; }
        bool Waiting => !Loading && (purchasing || confirming.Count > 0);
        /// <summary>
        /// While a purchase or confirmation is outstanding, refreshing is allowed only after the
        /// stall flag is set, giving the user a way to retry.
        /// </summary>
        public bool CanRefresh => !disposed && Supported && !Loading && (!Waiting || stalled);
        public bool Stalled => stalled && Waiting;
        public string RefreshLabel => Stalled
            ? Loc.T("tips.still_waiting")
            : Loc.T("tips.check");

        public event Action<Phrase> Said;

        void Say(string key, params object[] args)
        {
            MessagePhrase = Phrase.Of(key, args);
            // Version increments on every Say, even for a repeated phrase, so listeners can tell a
            // new message from an old one.
            Version++;
            Said?.Invoke(MessagePhrase);
        }

        /// <summary>
        /// Restarts the stall timer whenever new purchase or confirmation activity begins.
        /// </summary>
        void Wait()
        {
            waitingSeconds = 0f;
            stalled = false;
        }

        bool Known(string id)
        {
            return definitions.Any(t => t.id == id);
        }

        bool Known(TipOrder order)
        {
            return order != null && Known(order.productId);
        }

        public string Price(string id)
        {
            // Only offers that passed the filter in Products are stored, so an unknown or filtered
            // ID gets the unavailable text.
            return offers.TryGetValue(id, out var offer) && offer.available
                ? offer.price
                : Loc.T("tips.price_unavailable");
        }

        public bool CanBuy(string id)
        {
            return !disposed && ready && !Loading && !purchasing
                && confirming.Count == 0 && deferred.Count == 0
                && offers.TryGetValue(id, out var offer) && offer.available;
        }

        public void Open()
        {
            // Only the first Open connects; later reloads need Refresh.
            if (!started) Refresh();
        }

        public bool OpenCheckout()
        {
            if (!CanOpenCheckout) return false;
            bool opened = checkout.TryOpen();
            Say(opened ? "tips.stripe_opened" : "tips.stripe_failed");
            return opened;
        }

        public void Refresh()
        {
            if (disposed || !CanRefresh) return;
            // A stalled refresh forgets outstanding confirmations so recovery can deliver them
            // again; completed still stops a transaction finishing twice.
            if (Stalled) confirming.Clear();
            started = true;
            Loading = true;
            loadingSeconds = 0f;
            ready = false;
            Wait();
            Say("tips.checking");
            // A Connect that throws is handled like the store reporting it is unavailable.
            try { store.Connect(definitions); }
            catch { Unavailable(); }
        }

        public void Tick(float seconds)
        {
            if (disposed) return;
            if (store is ITipStorePump pump) pump.Pump();
            // Loading spans both the connect and recover phases because Products restarts the
            // counter; with ticks of 0.5 seconds, the 60th tick reaches 30 and ends loading as
            // unavailable.
            if (Loading && (loadingSeconds += seconds) >= 30f)
                Unavailable();
            // Once stalled, the timer stops and the stall message is not repeated.
            if (!Waiting || stalled) return;
            if ((waitingSeconds += seconds) < StallSeconds) return;
            stalled = true;
            Say("tips.stalled");
        }

        public bool Buy(string id)
        {
            if (!CanBuy(id)) return false;
            purchasing = true;
            Wait();
            Say("tips.purchasing");
            // Returns true even if store.Buy throws, because the attempt was started; the failure
            // is reported through the message instead.
            try { store.Buy(id); }
            catch
            {
                purchasing = false;
                Say("tips.start_failed");
            }
            return true;
        }

        void Products(TipOffer[] products)
        {
            // Product lists arriving outside loading, for example after the 30-second timeout, are
            // ignored.
            if (disposed || !Loading) return;
            offers.Clear();
            foreach (var offer in products)
                if (Known(offer.id) && offer.available && !string.IsNullOrWhiteSpace(offer.price))
                    offers[offer.id] = offer;
            // Stays in loading so the following Recovered callback is accepted, and restarts the
            // timeout for the recovery step.
            Loading = true;
            loadingSeconds = 0f;
            ready = false;
            Say("tips.recovering");
            try { store.Recover(); }
            catch { Unavailable(); }
        }

        void Recovered(TipOrder[] pending, TipOrder[] awaitingApproval)
        {
            if (disposed || !Loading) return;
            Loading = false;
            ready = true;
            purchasing = false;
            deferred.Clear();
            Say(offers.Count > 0 ? "tips.ready" : "tips.none");
            // Approval-waiting orders are replayed before pending ones, so an order in both lists
            // ends up removed from deferred.
            foreach (var order in awaitingApproval) Deferred(order);
            foreach (var order in pending) Pending(order);
        }

        void Pending(TipOrder order)
        {
            if (disposed || !Known(order)) return;
            if (!string.IsNullOrEmpty(order.transactionId)
                && completed.Contains(order.transactionId)) return;
            purchasing = false;
            deferred.Remove(order.productId);
            // Without a transaction ID the order cannot be confirmed; clearing ready blocks buying
            // until the next Refresh.
            if (string.IsNullOrEmpty(order.transactionId))
            {
                ready = false;
                Say("tips.unverified");
                return;
            }
            // A second Pending for a transaction already being confirmed is dropped.
            if (!confirming.Add(order.transactionId)) return;
            Wait();
            Say("tips.finishing");
            try { store.Confirm(order); }
            catch { Failed(order, false, true); }
        }

        void Confirmed(TipOrder order)
        {
            // completed.Add both checks for and records the transaction, so only the first
            // confirmation reports completion.
            if (disposed || !Known(order)
                || string.IsNullOrEmpty(order.transactionId)
                || !completed.Add(order.transactionId)) return;
            confirming.Remove(order.transactionId);
            deferred.Remove(order.productId);
            purchasing = false;
            Say("tips.complete", "app", Phrase.Of("app.name"));
        }

        void Deferred(TipOrder order)
        {
            if (disposed || !Known(order)) return;
            purchasing = false;
            deferred.Add(order.productId);
            Say("tips.deferred");
        }

        void Failed(TipOrder order, bool cancelled, bool confirmation)
        {
            if (disposed || !Known(order)) return;
            purchasing = false;
            if (confirmation)
            {
                // A failed confirmation clears ready, keeping purchases blocked until Refresh
                // recovers the order.
                confirming.Remove(order.transactionId);
                ready = false;
                Say("tips.needs_confirmation");
                return;
            }
            // An ordinary failure or cancellation leaves ready set, so the user can buy again at
            // once.
            deferred.Remove(order.productId);
            Say(cancelled ? "tips.cancelled" : "tips.failed");
        }

        void Unavailable()
        {
            if (disposed) return;
            Loading = false;
            ready = false;
            // Clears outstanding confirmations but leaves deferred and completed as they are.
            confirming.Clear();
            purchasing = false;
            Say("tips.store_unavailable");
        }

        public void Dispose()
        {
            // Repeated calls do nothing; the store is unsubscribed and disposed here, while the
            // checkout object is left untouched.
            if (disposed) return;
            disposed = true;
            if (store == null) return;
            store.Products -= Products;
            store.Recovered -= Recovered;
            store.Pending -= Pending;
            store.Confirmed -= Confirmed;
            store.Deferred -= Deferred;
            store.Failed -= Failed;
            store.Unavailable -= Unavailable;
            store.Dispose();
        }
    }
}
