/*
 * Defines a disposable tip store whose void methods report their outcomes through the events;
 * ITipStorePump adds a separate Pump call.
 */
using System;

namespace PuppetAtelier
{
	public interface ITipStore : IDisposable
	{
		event Action<TipOffer[]> Products;
		event Action<TipOrder[], TipOrder[]> Recovered;
		event Action<TipOrder> Pending;
		event Action<TipOrder> Confirmed;
		event Action<TipOrder> Deferred;
		event Action<TipOrder, bool, bool> Failed;
		event Action Unavailable;
		void Connect(TipDefinition[] definitions);
		void Recover();
		void Buy(string id);
		void Confirm(TipOrder order);
	}

	public interface ITipStorePump
	{
		void Pump();
	}
}
