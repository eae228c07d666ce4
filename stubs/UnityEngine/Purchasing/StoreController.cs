// Stand-in for part of the Unity engine (not the engine): Unity IAP 5's store controller, a billing service that
// reaches no store and answers unpaid: connecting completes without a connection, fetches fail, every purchase fails.
// It has no test hook.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.Purchasing
{
    public enum ConnectionState { Disconnected, Connected }
    public enum ProductType { Consumable }
    public enum PurchaseFailureReason { PurchasingUnavailable, UserCancelled = 4 }

    public interface IRetryPolicy { }
    public interface ICart { IReadOnlyList<CartItem> Items(); }
    public interface IOrderInfo { string TransactionID { get; } }

    public static class UnityIAPServices
    {
        public static StoreController StoreController(string storeName) => new StoreController();
    }

    public class StoreController
    {
#pragma warning disable CS0067 // the events a store would raise; with none, most are never raised
        internal StoreController() { }

        public event Action<List<Product>> OnProductsFetched;
        public event Action<ProductFetchFailed> OnProductsFetchFailed;
        public event Action<Orders> OnPurchasesFetched;
        public event Action<PurchasesFetchFailureDescription> OnPurchasesFetchFailed;
        public event Action<PendingOrder> OnPurchasePending;
        public event Action<Order> OnPurchaseConfirmed;
        public event Action<FailedOrder> OnPurchaseFailed;
        public event Action<DeferredOrder> OnPurchaseDeferred;
        public event Action<StoreConnectionFailureDescription> OnStoreDisconnected;
#pragma warning restore CS0067

        /// <summary>
        /// Both settings are dropped, since no store is ever connected for them to govern.
        /// </summary>
        public void ProcessPendingOrdersOnPurchasesFetched(bool shouldProcess) { }
        public void SetStoreReconnectionRetryPolicyOnDisconnection(IRetryPolicy retryPolicy) { }

        /// <summary>There is no store to reach: the attempt completes and the state stays Disconnected.</summary>
        public Task Connect() => Task.CompletedTask;
        public ConnectionState GetConnectionState() => ConnectionState.Disconnected;

        /// <summary>
        /// The failure is raised before the call returns, with a description that carries no
        /// reason; a real store reports its result later, once it answers.
        /// </summary>
        public void FetchProductsWithNoRetries(List<ProductDefinition> productDefinitions) => OnProductsFetchFailed?.Invoke(new ProductFetchFailed());
        public void FetchPurchases() => OnPurchasesFetchFailed?.Invoke(new PurchasesFetchFailureDescription());

        /// <summary>Never bought: an order with an empty cart fails at once.</summary>
        public void PurchaseProduct(string productId) =>
            OnPurchaseFailed?.Invoke(new FailedOrder { CartOrdered = new Cart(), Info = new OrderInfo(), FailureReason = PurchaseFailureReason.PurchasingUnavailable });

        /// <summary>No order is ever pending, so there is nothing to confirm.</summary>
        public void ConfirmPurchase(PendingOrder order) { }

        sealed class Cart : ICart { public IReadOnlyList<CartItem> Items() => Array.Empty<CartItem>(); }
        sealed class OrderInfo : IOrderInfo { public string TransactionID => ""; }
    }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type) { this.id = id; this.type = type; }
        public string id { get; }
        public ProductType type { get; }
    }

    public class Product
    {
        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; }
        public bool availableToPurchase { get; }
    }

    public class ProductMetadata { public string localizedPriceString { get; } }

    public class CartItem
    {
        public Product Product { get; }
        public int Quantity { get; }
    }

    public abstract class Order
    {
        public ICart CartOrdered { get; internal init; }
        public IOrderInfo Info { get; internal init; }
    }

    public class PendingOrder : Order { }
    public class DeferredOrder : Order { }
    public class ConfirmedOrder : Order { }
    public class FailedOrder : Order { public PurchaseFailureReason FailureReason { get; internal init; } }

    public class Orders
    {
        public IReadOnlyList<PendingOrder> PendingOrders { get; }
        public IReadOnlyList<DeferredOrder> DeferredOrders { get; }
    }

    public class ProductFetchFailed { }
    public class PurchasesFetchFailureDescription { }
    public class StoreConnectionFailureDescription { }
}
