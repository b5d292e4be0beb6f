// Stand-in for Unity In-App Purchasing: a store that answers unpaid; nothing is owned, and a purchase completes only when a test calls StandInCompletePurchase.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable, Subscription }

    public class ProductDefinition
    {
        public string id { get; }
        public ProductType type { get; }
        public ProductDefinition(string id, ProductType type) { this.id = id; this.type = type; }
    }

    public class ProductMetadata
    {
        public string localizedPriceString { get; internal set; } = "";
    }

    public class Product
    {
        public ProductDefinition definition { get; internal set; }
        public ProductMetadata metadata { get; } = new ProductMetadata();
        public bool availableToPurchase { get; internal set; }
    }

    public class CartItem
    {
        public Product Product { get; }
        public CartItem(Product product) { Product = product; }
    }

    public interface ICart { IReadOnlyList<CartItem> Items(); }

    public class Cart : ICart
    {
        readonly List<CartItem> _items = new List<CartItem>();
        public Cart(Product product) { _items.Add(new CartItem(product)); }
        public IReadOnlyList<CartItem> Items() => _items;
    }

    public interface IGoogleOrderInfo { string PurchaseToken { get; } }
    public interface IAppleOrderInfo { }

    public interface IOrderInfo
    {
        string TransactionID { get; }
        IGoogleOrderInfo Google { get; }
        IAppleOrderInfo Apple { get; }
    }

    internal sealed class OrderInfo : IOrderInfo, IGoogleOrderInfo, IAppleOrderInfo
    {
        internal bool apple;
        public string TransactionID { get; internal set; }
        public string PurchaseToken { get; internal set; }
        public IGoogleOrderInfo Google => apple ? null : this;
        public IAppleOrderInfo Apple => apple ? this : null;
    }

    public abstract class Order
    {
        public ICart CartOrdered { get; }
        public IOrderInfo Info { get; }
        protected Order(ICart cart, IOrderInfo info) { CartOrdered = cart; Info = info; }
    }

    public class PendingOrder : Order { public PendingOrder(ICart cart, IOrderInfo info) : base(cart, info) { } }
    public class ConfirmedOrder : Order { public ConfirmedOrder(ICart cart, IOrderInfo info) : base(cart, info) { } }
    public class DeferredOrder : Order { public DeferredOrder(ICart cart, IOrderInfo info) : base(cart, info) { } }
    public class FailedOrder : Order
    {
        public string Details { get; }
        public FailedOrder(ICart cart, IOrderInfo info, string details) : base(cart, info) { Details = details; }
    }

    public class Orders
    {
        public IReadOnlyList<ConfirmedOrder> ConfirmedOrders { get; }
        public IReadOnlyList<PendingOrder> PendingOrders { get; }
        public Orders(IReadOnlyList<ConfirmedOrder> confirmed, IReadOnlyList<PendingOrder> pending) { ConfirmedOrders = confirmed; PendingOrders = pending; }
    }

    public class StoreConnectionFailureDescription { public string message { get; } public StoreConnectionFailureDescription(string m) { message = m; } }
    public class ProductFetchFailed { public string FailureReason { get; } public ProductFetchFailed(string r) { FailureReason = r; } }
    public class PurchasesFetchFailureDescription { public string message { get; } public PurchasesFetchFailureDescription(string m) { message = m; } }

    public interface IAppleStoreExtendedService { void SetAppAccountToken(Guid token); }
    public interface IGooglePlayStoreExtendedService { void SetObfuscatedAccountId(string accountId); }

    public static class UnityIAPServices
    {
        public static StoreController StoreController() => new StoreController();
    }

    public class StoreController
    {
        static readonly List<StoreController> s_live = new List<StoreController>();
        readonly Dictionary<string, Product> _products = new Dictionary<string, Product>();
        readonly List<PendingOrder> _pending = new List<PendingOrder>();
        readonly List<ConfirmedOrder> _confirmed = new List<ConfirmedOrder>();
        readonly List<string> _requested = new List<string>();
        bool _connected;

        static StoreController() { StandInPlayer.OnReset += () => s_live.Clear(); }
        internal StoreController() { s_live.Add(this); }

        /// <summary>
        /// OnStoreDisconnected, OnProductsFetchFailed, OnPurchaseDeferred and
        /// OnPurchasesFetchFailed are never raised in this stub, though the real store can raise
        /// them.
        /// </summary>
        public event Action<StoreConnectionFailureDescription> OnStoreDisconnected;
        public event Action<List<Product>> OnProductsFetched;
        public event Action<ProductFetchFailed> OnProductsFetchFailed;
        public event Action<PendingOrder> OnPurchasePending;
        public event Action<ConfirmedOrder> OnPurchaseConfirmed;
        public event Action<FailedOrder> OnPurchaseFailed;
        public event Action<DeferredOrder> OnPurchaseDeferred;
        public event Action<Orders> OnPurchasesFetched;
        public event Action<PurchasesFetchFailureDescription> OnPurchasesFetchFailed;

        public IAppleStoreExtendedService AppleStoreExtendedService => null;
        public IGooglePlayStoreExtendedService GooglePlayStoreExtendedService => null;

        /// <summary>
        /// Always succeeds at once without contacting any store, unlike Unity IAP, where connecting
        /// can fail.
        /// </summary>
        public Task Connect() { _connected = true; return Task.CompletedTask; }

        // Every product is listed as buyable; the store has no prices to give.
        public void FetchProducts(List<ProductDefinition> definitions)
        {
            foreach (var d in definitions)
                _products[d.id] = new Product { definition = d, availableToPurchase = _connected };
            OnProductsFetched?.Invoke(definitions.Select(d => _products[d.id]).ToList());
        }

        public void FetchPurchases() => OnPurchasesFetched?.Invoke(new Orders(_confirmed.ToList(), _pending.ToList()));

        // The purchase is only recorded as requested: no payment is taken here.
        public void PurchaseProduct(string productId) => _requested.Add(productId);
        public IReadOnlyList<string> StandInRequestedPurchases => _requested;

        public void ConfirmPurchase(PendingOrder order)
        {
            if (!_pending.Remove(order)) return;
            var confirmed = new ConfirmedOrder(order.CartOrdered, order.Info);
            _confirmed.Add(confirmed);
            OnPurchaseConfirmed?.Invoke(confirmed);
        }

        /// <summary>
        /// Always reports success at once and restores nothing, whereas Unity IAP asks the store
        /// for past transactions.
        /// </summary>
        public void RestoreTransactions(Action<bool, string> callback) => callback?.Invoke(true, null);

        // Test hook (not a Unity API): completes a payment for the product on every live store, raising OnPurchasePending.
        public static void StandInCompletePurchase(string productId, string transactionId, string purchaseToken, bool apple = false)
        {
            foreach (var store in s_live.ToArray())
            {
                if (!store._products.TryGetValue(productId, out var product))
                    product = new Product { definition = new ProductDefinition(productId, ProductType.Consumable), availableToPurchase = true };
                var info = new OrderInfo { apple = apple, TransactionID = transactionId, PurchaseToken = purchaseToken };
                var order = new PendingOrder(new Cart(product), info);
                store._pending.Add(order);
                store._requested.Remove(productId);
                store.OnPurchasePending?.Invoke(order);
            }
        }

        // Test hook (not a Unity API): the player cancels the payment.
        public static void StandInFailPurchase(string productId)
        {
            foreach (var store in s_live.ToArray())
            {
                if (!store._requested.Remove(productId)) continue;
                store._products.TryGetValue(productId, out var product);
                store.OnPurchaseFailed?.Invoke(new FailedOrder(new Cart(product), new OrderInfo(), "UserCancelled"));
            }
        }
    }
}

namespace UnityEngine.Purchasing.Security
{
    public class IAPSecurityException : Exception
    {
        public IAPSecurityException() { }
        public IAPSecurityException(string message) : base(message) { }
    }
}
