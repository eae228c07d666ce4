/*
 * Connects Unity IAP to ITipStore for consumable tip products. Create reads the tip catalog and
 * picks a Unity IAP store, a Windows store or none, plus an optional Stripe checkout, then hands
 * them to TipJar. Connect attaches controller handlers once, connects with a timeout and fetches
 * products. Store callbacks become TipOrder values raised through this class's events.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Threading.Tasks;using UnityEngine;using UnityEngine.Purchasing;
namespace PuppetAtelier{public sealed class UnityTipStore:ITipStore,IDisposable{StoreController controller;readonly string storeName;string activeProduct;bool disposed,connecting,productsReturned;
UnityTipStore(string storeName){this.storeName=storeName;}
/// <summary>
/// Returns null in the editor and for any platform or channel not matched, meaning no Unity IAP
/// store; Android outside the Google Play channel, for example, gets null.
/// </summary>
public static string StoreFor(RuntimePlatform platform,bool editor,bool appStoreBuild,ReviewStore channel){
if(editor)return null;switch(platform){case RuntimePlatform.IPhonePlayer:return"AppleAppStore";
case RuntimePlatform.Android:if(channel==ReviewStore.GooglePlay)return"GooglePlay";break;
case RuntimePlatform.OSXPlayer:if(appStoreBuild)return"MacAppStore";break;}return null;}
public static TipJar Create(bool verification){
var definitions=JsonUtility.FromJson<TipCatalog>(Resources.Load<TextAsset>("TipCatalog").text).tips;
// appStoreBuild is passed as false here, so macOS gets no store name from this call.
var storeName=StoreFor(Application.platform,Application.isEditor||verification,false,StoreReview.CompiledStore);
var direct=StripeTipCheckout.AvailableFor(Application.platform,Application.isEditor||verification,StoreReview.CompiledStore)?new StripeTipCheckout(Application.OpenURL):null;
ITipStore store=storeName==null?null:new UnityTipStore(storeName);
// When the Windows store is available it replaces any store chosen above; its fulfillment journal
// sits under the persistent data path.
if(WindowsTipStore.AvailableFor(Application.platform,Application.isEditor||verification,StoreReview.CompiledStore))
store=new WindowsTipStore(new WindowsTipApi(),new WindowsTipJournal(System.IO.Path.Combine(Application.persistentDataPath,"microsoft-tips.json")));
return new TipJar(definitions,store,direct);}
public async void Connect(TipDefinition[] definitions){
// A second Connect while one is still running reports Unavailable instead of starting another.
if(disposed)return;if(connecting){Unavailable?.Invoke();return;}connecting=true;
// Handlers are attached only when the controller is first created, so later Connect calls reuse
// the same subscriptions.
try{if(controller==null){controller=UnityIAPServices.StoreController(storeName);controller.ProcessPendingOrdersOnPurchasesFetched(false);
controller.SetStoreReconnectionRetryPolicyOnDisconnection(null);
controller.OnProductsFetched+=ProductsFetched;controller.OnProductsFetchFailed+=ProductsFailed;
controller.OnPurchasesFetched+=PurchasesFetched;controller.OnPurchasesFetchFailed+=PurchasesFailed;controller.OnPurchasePending+=PurchasePending;
controller.OnPurchaseConfirmed+=PurchaseConfirmed;controller.OnPurchaseFailed+=PurchaseFailed;controller.OnPurchaseDeferred+=PurchaseDeferred;
controller.OnStoreDisconnected+=Disconnected;}
if(controller.GetConnectionState()!=ConnectionState.Connected){var connection=controller.Connect();
// Waits at most 30 seconds for the connection; on timeout it reports Unavailable and stops
// waiting.
if(await Task.WhenAny(connection,Task.Delay(30000))!=connection){if(!disposed)Unavailable?.Invoke();return;}await connection;}
if(disposed)return;if(controller.GetConnectionState()!=ConnectionState.Connected){Unavailable?.Invoke();return;}
// Reset per fetch so ProductsFailed reports Unavailable only if no product list arrived for this
// fetch.
productsReturned=false;
controller.FetchProductsWithNoRetries(definitions.Select(t=>new ProductDefinition(t.id,ProductType.Consumable)).ToList());
}catch{if(!disposed)Unavailable?.Invoke();}finally{connecting=false;}}
/// <summary>
/// productId is set only for an order of exactly one item, quantity 1, of a consumable; otherwise
/// it is null. The order itself is kept as the handle that Confirm needs.
/// </summary>
static TipOrder Order(Order order){var items=order.CartOrdered.Items();var item=items.Count==1?items[0]:null;
return new TipOrder{productId=item!=null&&item.Quantity==1&&item.Product.definition?.type==ProductType.Consumable?item.Product.definition.id:null,
transactionId=order.Info.TransactionID,handle=order};
}
void ProductsFetched(System.Collections.Generic.List<Product> products){productsReturned=true;Products?.Invoke(products.Select(p=>new TipOffer{id=p.definition.id,price=p.metadata.localizedPriceString,available=p.availableToPurchase&&p.definition.type==ProductType.Consumable}).ToArray());}
void ProductsFailed(ProductFetchFailed _){if(!productsReturned)Unavailable?.Invoke();}
void PurchasesFailed(PurchasesFetchFailureDescription _)=>Unavailable?.Invoke();
void Disconnected(StoreConnectionFailureDescription _)=>Unavailable?.Invoke();
void PurchasesFetched(Orders orders){Recovered?.Invoke(orders.PendingOrders.Select(Order).ToArray(),orders.DeferredOrders.Select(Order).ToArray());}
void PurchasePending(PendingOrder order){var o=Order(order);if(o.productId==activeProduct)activeProduct=null;Pending?.Invoke(o);}
void PurchaseDeferred(DeferredOrder order){var o=Order(order);if(o.productId==activeProduct)activeProduct=null;Deferred?.Invoke(o);}
/// <summary>
/// An order whose id can't be read is attributed to the product passed to Buy; the second Failed
/// argument marks user cancellation, and the third is false here.
/// </summary>
void PurchaseFailed(FailedOrder order){var o=Order(order);if(o.productId==null)o.productId=activeProduct;
if(o.productId==activeProduct)activeProduct=null;Failed?.Invoke(o,order.FailureReason==PurchaseFailureReason.UserCancelled,false);}
void PurchaseConfirmed(Order order)
{
switch(order)
{
// A confirmation that arrives as a FailedOrder is reported through Failed with the third argument
// true.
case FailedOrder failedOrder: Failed?.Invoke(Order(failedOrder), false, true); break;
case ConfirmedOrder confirmedOrder: Confirmed?.Invoke(Order(confirmedOrder)); break;
}
}
public void Recover(){controller.FetchPurchases();}
public void Buy(string id){activeProduct=id;try{controller.PurchaseProduct(id);}catch{activeProduct=null;throw;}}
/// <summary>
/// The handle must hold a PendingOrder, as set by Pending or by the first Recovered array; any
/// other order type throws on the cast.
/// </summary>
public void Confirm(TipOrder order){controller.ConfirmPurchase((PendingOrder)order.handle);}
/// <summary>
/// Detaches every handler but keeps the controller; the disposed flag also keeps a running Connect
/// from reporting.
/// </summary>
public void Dispose(){disposed=true;if(controller==null)return;controller.OnProductsFetched-=ProductsFetched;controller.OnProductsFetchFailed-=ProductsFailed;
controller.OnPurchasesFetched-=PurchasesFetched;controller.OnPurchasesFetchFailed-=PurchasesFailed;controller.OnPurchasePending-=PurchasePending;
controller.OnPurchaseConfirmed-=PurchaseConfirmed;controller.OnPurchaseFailed-=PurchaseFailed;controller.OnPurchaseDeferred-=PurchaseDeferred;
controller.OnStoreDisconnected-=Disconnected;
}
public event Action<TipOffer[]>Products;public event Action<TipOrder[],TipOrder[]>Recovered;public event Action<TipOrder>Pending;
public event Action<TipOrder>Confirmed;public event Action<TipOrder>Deferred;public event Action<TipOrder,bool,bool>Failed;public event Action Unavailable;}}
