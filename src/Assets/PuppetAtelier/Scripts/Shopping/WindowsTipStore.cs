/*
 * Adapts a request/reply store API for consumable tips to ITipStore, and journals unfinished
 * fulfillments so that bought balance survives a restart. Connect must run first, because Buy and
 * Recover only see the products it loaded. Buy and Recover turn a store balance into a journaled
 * entry with a fresh tracking id and report it as an order. Confirm fulfills that entry and then
 * drops it from the journal. Steps after an await stop silently once the store is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace PuppetAtelier
{
	public enum WindowsTipOperation { Products, Balance, Purchase, Fulfill }

	public interface IWindowsTipApi : IDisposable
	{
		Task<WindowsTipReply> Request(WindowsTipOperation operation, string storeId = "", string trackingId = "", uint quantity = 0);
		void Pump();
	}

	public sealed class WindowsTipStore : ITipStore, ITipStorePump
	{
		readonly IWindowsTipApi api;
		readonly IWindowsTipJournal journal;
		/// <summary>
		/// Keyed by tip id. It holds only store products that match a definition and have a store
		/// id; on a duplicate id, the first one wins.
		/// </summary>
		readonly Dictionary<string, WindowsTipProduct> products = new Dictionary<string, WindowsTipProduct>();
		/// <summary>
		/// Holds at most one entry per tip id, mirrored to the journal by Save.
		/// </summary>
		readonly Dictionary<string, WindowsTipFulfillment> unfinished = new Dictionary<string, WindowsTipFulfillment>();
		/// <summary>
		/// Holds the ids that have a Fulfill request in flight. While this set is non-empty,
		/// Connect and Buy refuse to start.
		/// </summary>
		readonly HashSet<string> confirming = new HashSet<string>();
		bool disposed;
		/// <summary>
		/// Lets only one of Connect, Recover or Buy run at a time. It is cleared in finally, even
		/// on an early return.
		/// </summary>
		bool busy;
		TipDefinition[] definitions;
		public event Action<TipOffer[]> Products;
		public event Action<TipOrder[], TipOrder[]> Recovered;
		public event Action<TipOrder> Pending;
		public event Action<TipOrder> Confirmed;
		/// <summary>
		/// The accessors discard handlers, so this event is never raised.
		/// </summary>
		public event Action<TipOrder> Deferred { add { } remove { } }
		public event Action<TipOrder, bool, bool> Failed;
		public event Action Unavailable;
		public WindowsTipStore(IWindowsTipApi api, IWindowsTipJournal journal)
		{
			this.api = api;
			this.journal = journal;
		}
		public static bool AvailableFor(RuntimePlatform platform, bool editor, ReviewStore channel)
		{
			return !editor && platform == RuntimePlatform.WindowsPlayer && channel == ReviewStore.Microsoft;
		}
		public void Pump()
		{
			if (!disposed) api.Pump();
		}
		public async void Connect(TipDefinition[] definitions)
		{
			if (disposed) return;
			// Connect refuses during a fulfillment because it re-reads the journal into unfinished
			// below.
			if (busy || confirming.Count > 0) { Unavailable?.Invoke(); return; }
			busy = true;
			TipOffer[] offers = null;
			try
			{
				this.definitions = definitions;
				var reply = await api.Request(WindowsTipOperation.Products);
				if (disposed) return;
				RequireSuccess(reply);
				this.products.Clear();
				foreach (var product in reply.products ?? Array.Empty<WindowsTipProduct>())
					if (definitions.Any(d => d.id == product.id) && !string.IsNullOrWhiteSpace(product.storeId) && !this.products.ContainsKey(product.id))
						this.products.Add(product.id, product);
				unfinished.Clear();
				foreach (var entry in journal.Read())
				{
					// An unknown id, or a second journal entry with the same id, throws and raises
					// Unavailable.
					if (!definitions.Any(d => d.id == entry.id)) throw new InvalidDataException("Unknown Microsoft tip in journal.");
					unfinished.Add(entry.id, entry);
				}
				// An offer is available only when the store marks it available and its price is
				// non-blank.
				offers = this.products.Values.Select(p => new TipOffer { id = p.id, price = p.price, available = p.available && !string.IsNullOrWhiteSpace(p.price) }).ToArray();
			}
			catch { if (!disposed) Unavailable?.Invoke(); }
			finally { busy = false; }
			if (!disposed && offers != null) Products?.Invoke(offers);
		}
		static void RequireSuccess(WindowsTipReply reply)
		{
			if (reply == null || reply.status != 0) throw new InvalidOperationException("Microsoft Store request failed.");
		}
		void Save() { journal.Write(unfinished.Values.ToArray()); }
		TipOrder Order(WindowsTipFulfillment entry)
		{
			return new TipOrder { productId = entry.id, transactionId = entry.trackingId, handle = entry };
		}
		async Task<WindowsTipFulfillment> FindPending(WindowsTipProduct product)
		{
			// A journaled entry is reused without asking the store, so its tracking id stays the
			// same across retries.
			if (unfinished.TryGetValue(product.id, out var existing)) return existing;
			var balance = await api.Request(WindowsTipOperation.Balance, product.storeId);
			RequireSuccess(balance);
			if (disposed || balance.balance == 0) return null;
			var entry = new WindowsTipFulfillment {
				id = product.id,
				storeId = product.storeId,
				trackingId = Guid.NewGuid().ToString("D"),
				quantity = balance.balance
			};
			unfinished.Add(entry.id, entry);
			// The entry is saved before it is returned, so it is on disk before any order is
			// reported. A balance of 3 is fulfilled as quantity 3 in a single Confirm.
			Save();
			return entry;
		}
		public async void Recover()
		{
			if (disposed) return;
			if (busy) { Unavailable?.Invoke(); return; }
			busy = true;
			TipOrder[] pending = null;
			try
			{
				foreach (var product in products.Values) await FindPending(product);
				// Reports every unfinished entry, including journal entries for products the store
				// no longer lists. The second array is always empty.
				pending = unfinished.Values.Select(Order).ToArray();
			}
			catch { if (!disposed) Unavailable?.Invoke(); }
			finally { busy = false; }
			if (!disposed && pending != null) Recovered?.Invoke(pending, Array.Empty<TipOrder>());
		}
		public async void Buy(string id)
		{
			if (disposed) return;
			WindowsTipProduct product;
			if (busy || confirming.Count > 0 || !products.TryGetValue(id, out product) || !product.available) { Failed?.Invoke(new TipOrder { productId = id }, false, false); return; }
			busy = true;
			TipOrder pending = null;
			var failed = false;
			var cancelled = false;
			try
			{
				// Existing balance is reported as an order before any new purchase is attempted.
				var entry = await FindPending(product);
				if (disposed) return;
				if (entry == null)
				{
					var purchase = await api.Request(WindowsTipOperation.Purchase, product.storeId);
					if (disposed) return;
					// Status 2 counts as cancelled, and statuses 0 and 1 go on to re-read the
					// balance; any other status fails.
					if (purchase.status == 2) { failed = true; cancelled = true; }
					else if (purchase.status != 0 && purchase.status != 1) failed = true;
					else entry = await FindPending(product);
				}
				if (!failed)
				{
					if (entry == null) throw new InvalidOperationException("No purchased tip balance.");
					pending = Order(entry);
				}
			}
			catch { failed = true; }
			finally { busy = false; }
			if (disposed) return;
			if (pending != null) Pending?.Invoke(pending);
			else if (failed) Failed?.Invoke(new TipOrder { productId = id }, cancelled, false);
		}
		public async void Confirm(TipOrder order)
		{
			if (disposed) return;
			WindowsTipFulfillment entry;
			// Ignores a null order, an order whose tracking id no longer matches, and a repeat
			// Confirm for an id already in flight.
			if (order == null || !unfinished.TryGetValue(order.productId, out entry) || entry.trackingId != order.transactionId || !confirming.Add(entry.id)) return;
			var succeeded = false;
			try
			{
				Save();
				RequireSuccess(await api.Request(WindowsTipOperation.Fulfill, entry.storeId, entry.trackingId, entry.quantity));
				if (disposed) return;
				unfinished.Remove(entry.id);
				// If the journal write fails, the entry is restored so that memory still matches
				// the journal, and the failure is reported.
				try { Save(); } catch { unfinished[entry.id] = entry; throw; }
				succeeded = true;
			}
			catch { }
			finally { confirming.Remove(entry.id); }
			if (disposed) return;
			if (succeeded) Confirmed?.Invoke(order);
			else Failed?.Invoke(order, false, true);
		}
		public void Dispose()
		{
			// Repeat calls do nothing, so the api is disposed once.
			if (disposed) return;
			disposed = true;
			api.Dispose();
		}
	}
}
