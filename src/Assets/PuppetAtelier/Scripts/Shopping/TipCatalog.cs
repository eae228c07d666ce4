using System;

namespace PuppetAtelier
{
	/// <summary>One tip product: the store's product id and the title a player reads.</summary>
	[Serializable]
	public sealed class TipDefinition
	{
		public string id;
		public string title;
	}

	/// <summary>The tiers of the TipCatalog resource.</summary>
	[Serializable]
	public sealed class TipCatalog
	{
		public TipDefinition[] tips;
	}

	/// <summary>A store's price for one tip, as the store words it.</summary>
	public sealed class TipOffer
	{
		public string id;
		public string price;
		public bool available;
	}

	/// <summary>
	/// A store-neutral order. The handle is the store's own order, so that the
	/// store can confirm it later.
	/// </summary>
	public sealed class TipOrder
	{
		public string productId;
		public string transactionId;
		public object handle;
	}
}
