/*
 * Quotes a product price by creating the server's internal cart-state type through reflection and
 * driving it as a cart holding one unit of one product for one user. Abi checks the type's shape
 * (sealed, exact method signatures and return types, private field types, writable properties) and
 * throws NotSupportedException on any mismatch; NativeAbiAvailable only reports whether that check
 * passes. CalculateAsync builds a fresh instance through DI and fills in the scope. It adds the
 * user and the product, and may add a payment and recalculate. For point-purchase products it
 * switches the line to points to read the points price. Every intermediate state is checked
 * against the expected shape, and the instance's payments, refresh source and semaphore are torn
 * down afterwards.
 */
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace GizmoV3.Plugin.FenmeNo.Services;

public static class IsolatedNativeCatalogCart
{
 const string NativeTypeName="Gizmo.Server.Services.Repositories.CartState";
 const BindingFlags Instance=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
 public static bool NativeAbiAvailable(){try{_=new Abi(typeof(ICartService).Assembly.GetType(NativeTypeName,true)!);return true;}catch{return false;}}
 sealed class Abi
 {
  public readonly Type Type;
  public readonly MethodInfo UserAdd,Add,State,PayType,Recalculate;
  public readonly FieldInfo Payments,Refresh,Semaphore;
  public Abi(Type type)
  {Type=type;
   if(!type.IsSealed||type.FullName!=NativeTypeName)throw new NotSupportedException("Unsupported native price ABI.");
   // GetMethod with explicit parameter types returns null on any signature mismatch, which Method
   // turns into NotSupportedException.
   UserAdd=Method("UserAddAsync",typeof(int),typeof(int?),typeof(System.Threading.CancellationToken),typeof(bool));Add=Method("AddAsync",typeof(int),typeof(CartEntryProductAddModel),typeof(System.Threading.CancellationToken));State=Method("StateAsync",typeof(System.Threading.CancellationToken));PayType=Method("PayTypeAsync",typeof(Guid),typeof(OrderLinePayType),typeof(System.Threading.CancellationToken));Recalculate=Method("RecalculateAsync",typeof(System.Threading.CancellationToken));
   if(State.ReturnType!=typeof(ValueTask<CartStateModel>)||PayType.ReturnType!=typeof(ValueTask)||Recalculate.ReturnType!=typeof(ValueTask)||!UserAdd.ReturnType.IsGenericType||UserAdd.ReturnType.GetGenericTypeDefinition()!=typeof(ValueTask<>)||UserAdd.ReturnType.GenericTypeArguments[0].FullName!="Gizmo.Server.Services.Repositories.UserCartState")throw new NotSupportedException("Unsupported native price ABI.");
   Payments=Field("_payments",typeof(System.Collections.Concurrent.ConcurrentDictionary<int,PaymentCreateModel>));Refresh=Field("_refreshCancellation",typeof(System.Threading.CancellationTokenSource));Semaphore=Field("_semaphore",typeof(SemaphoreSlim));
   // Each property must exist with exactly this type and be writable, because
   // CalculatePrivateAsync assigns all six before use.
   foreach(var property in new[]{("Id",typeof(Guid)),("BranchId",typeof(int)),("HostId",typeof(int?)),("RegisterId",typeof(int?)),("ShiftId",typeof(int?)),("Source",typeof(OrderSource))})
   {var info=type.GetProperty(property.Item1,Instance);if(info?.PropertyType!=property.Item2||!info.CanWrite)throw new NotSupportedException("Unsupported native price ABI.");}
  }
  MethodInfo Method(string name,params Type[] arguments)=>Type.GetMethod(name,Instance,null,arguments,null)??throw new NotSupportedException("Unsupported native price ABI.");
  /// <summary>
  /// A missing field yields a null FieldType and fails the same check as a wrong type.
  /// </summary>
  FieldInfo Field(string name,Type expected){var value=Type.GetField(name,Instance);if(value?.FieldType!=expected)throw new NotSupportedException("Unsupported native price ABI.");return value;}
 }
 /// <summary>
 /// Read returns null for a missing property, while Write assumes the property exists.
 /// </summary>
 static object? Read(object target,string name)=>target.GetType().GetProperty(name,Instance)?.GetValue(target); static void Write(object target,string name,object? value)=>target.GetType().GetProperty(name,Instance)!.SetValue(target,value);
 /// <summary>
 /// The refresh source is captured before the call. If the call swaps in a new one, the previous
 /// source is disposed. TargetInvocationException is unwrapped so callers see the original
 /// exception and stack. Non-generic ValueTask gives null, and ValueTask&lt;T&gt; is awaited via
 /// AsTask with Result read by reflection.
 /// </summary>
 static async Task<object?> InvokeAsync(object cart,Abi abi,MethodInfo method,CancellationToken token,params object?[] args)
 {var precedingRefresh=abi.Refresh.GetValue(cart) as CancellationTokenSource;try
 {object result;try{result=method.Invoke(cart,args)??throw new InvalidDataException("Native quote method unavailable.");}catch(TargetInvocationException exception)when(exception.InnerException is not null){System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();throw;}
 object? value;if(result is ValueTask task){await task;value=null;}
 else{var asTask=result.GetType().GetMethod("AsTask",Type.EmptyTypes);var converted=asTask?.Invoke(result,null)as Task??throw new NotSupportedException("Unsupported native price result.");await converted;value=converted.GetType().GetProperty(nameof(Task<object>.Result))?.GetValue(converted);}token.ThrowIfCancellationRequested();return value;
 }finally{if(precedingRefresh is not null&&!ReferenceEquals(precedingRefresh,abi.Refresh.GetValue(cart)))precedingRefresh.Dispose();}}
 /// <summary>
 /// Enumerates the dictionary's key/value pairs and requires exactly one non-null Value.
 /// </summary>
 static object SingleValue(object dictionary){var values=dictionary as System.Collections.IEnumerable??throw new InvalidDataException("Unconfirmed native quote scope.");var items=values.Cast<object>().Select(pair=>Read(pair,"Value")).ToArray();if(items.Length!=1||items[0]is null)throw new InvalidDataException("Unconfirmed native quote scope.");return items[0]!;}
 /// <summary>
 /// Requires exactly one cart, for this user, holding exactly one product entry of this product
 /// with quantity 1, no negative totals and a zero fee total.
 /// </summary>
 static CartEntryProductModel Entry(CartStateModel state,int userId,int productId){var carts=state.Carts.ToArray();if(carts.Length!=1||carts[0].UserId!=userId)throw new InvalidDataException("Unconfirmed native quote scope.");var entries=carts[0].Entries.ToArray();if(entries.Length!=1||entries[0]is not CartEntryProductModel entry||entry.ProductId!=productId||entry.Quantity!=1||state.Total<0||state.PointsTotal<0||state.PointsAward<0||state.FeeTotal!=0)throw new InvalidDataException("Unconfirmed native quote totals.");return entry;}

 /// <summary>
 /// The type is resolved and re-validated on each call. ActivatorUtilities supplies constructor
 /// dependencies from the given provider.
 /// </summary>
 public static async Task<PortalProductPrice> CalculateAsync(IServiceProvider services,PortalPriceScope scope,int productId,CancellationToken token)
 {var type=typeof(ICartService).Assembly.GetType(NativeTypeName,true)!;var abi=new Abi(type);var cart=ActivatorUtilities.CreateInstance(services,type);return await CalculatePrivateAsync(cart,abi,scope,productId,token);}
 static async Task<PortalProductPrice> CalculatePrivateAsync(object cart,Abi abi,PortalPriceScope scope,int productId,CancellationToken token)
 {
  // HostId is not checked, but all other ids must be positive.
  if(scope.UserId<=0||scope.BranchId<=0||productId<=0||scope.UserGroupId<=0)throw new InvalidDataException("Invalid native quote scope.");
  var payments=abi.Payments.GetValue(cart) as System.Collections.Concurrent.ConcurrentDictionary<int,PaymentCreateModel>??throw new NotSupportedException("Unsupported native payment context.");
  // If Carts is unreadable, the ?? true treats the instance as not new and rejects it.
  if(!payments.IsEmpty||((Read(cart,"Carts") as System.Collections.IEnumerable)?.Cast<object>().Any()??true))throw new InvalidDataException("Native quote object must be new.");
  try
  {
   // Each quote gets a fresh Id, no register or shift, and GamerPass as its source.
   Write(cart,"Id",Guid.NewGuid());Write(cart,"BranchId",scope.BranchId);Write(cart,"HostId",scope.HostId);Write(cart,"RegisterId",null);Write(cart,"ShiftId",null);Write(cart,"Source",OrderSource.GamerPass);
   await InvokeAsync(cart,abi,abi.UserAdd,token,scope.UserId,null,token,false);
   // The user cart the native code built must carry exactly the scope's user, branch, group and
   // host.
   var userCart=SingleValue(Read(cart,"Carts")!);if(!Equals(Read(userCart,"UserId"),scope.UserId)||!Equals(Read(userCart,"BranchId"),scope.BranchId)||!Equals(Read(userCart,"UserGroupId"),scope.UserGroupId)||!Equals(Read(userCart,"HostId"),scope.HostId))throw new InvalidDataException("Native quote actor changed.");
   await InvokeAsync(cart,abi,abi.Add,token,scope.UserId,new CartEntryProductAddModel{ProductId=productId,Quantity=1},token);
    var state=(CartStateModel)(await InvokeAsync(cart,abi,abi.State,token,token))!;var entry=Entry(state,scope.UserId,productId);
    // Quantity is compared to 1m because Equals on a boxed decimal and a boxed int 1 returns
    // false.
    var entryState=SingleValue(Read(userCart,"Entries")!);if(entryState.GetType().FullName!="Gizmo.Server.Services.Repositories.CartEntryStateProduct"||!Equals(Read(entryState,"ProductId"),productId)||!Equals(Read(entryState,"Quantity"),1m)||Read(entryState,"UnitPointsListPrice") is not (null or int))throw new NotSupportedException("Unsupported native product quote ABI.");
    // Convert.ToInt32 reads the enum-typed option; only values 0 and 1 are accepted.
    var originalPoints=(int?)Read(entryState,"UnitPointsListPrice");var options=Convert.ToInt32(Read(entryState,"PurchaseOptions"));if(options is not (0 or 1)||entry.UnitListPrice<0||originalPoints<0)throw new InvalidDataException("Unconfirmed native quote amounts.");
    if(state.Total>0){
     // For a non-zero total, adds one payment under key and method id -3 for the full amount. It
     // then recalculates and re-reads state and entry with that payment in place.
     if(!payments.TryAdd(-3,new PaymentCreateModel{PaymentMethodId=-3,Amount=state.Total,ReceivedAmount=state.Total}))throw new InvalidDataException("Unconfirmed native payment context.");
     await InvokeAsync(cart,abi,abi.Recalculate,token,token);state=(CartStateModel)(await InvokeAsync(cart,abi,abi.State,token,token))!;entry=Entry(state,scope.UserId,productId);
    }
   var money=state.Total;var awardPoints=state.PointsAward;
    // Points total is taken here only for option 0 with a points list price; option 1 fills it in
    // below.
    int? pointsTotal=options==0&&originalPoints.HasValue?state.PointsTotal:null;int? awardedPointsTotal=null;
    if(options==1&&originalPoints.HasValue)
    {
     // The payment added above is removed before the line is switched to points.
     payments.Clear();
     await InvokeAsync(cart,abi,abi.PayType,token,entry.Id,OrderLinePayType.Points,token);
     var pointsState=(CartStateModel)(await InvokeAsync(cart,abi,abi.State,token,token))!;
     var pointsEntry=Entry(pointsState,scope.UserId,productId);
     // After the switch, the entry must be paid in points and the money total must be zero.
     if(pointsEntry.PayType!=OrderLinePayType.Points||pointsState.Total!=0)
      throw new InvalidDataException("Unconfirmed native points quote.");
     pointsTotal=pointsState.PointsTotal;
     awardedPointsTotal=pointsState.PointsAward;
    }
     token.ThrowIfCancellationRequested();return new PortalProductPrice(productId,"quoted",entry.UnitListPrice,money,originalPoints,pointsTotal,options,awardPoints,awardedPointsTotal);
    }
finally{
    // Runs on success and failure alike, clearing payments, cancelling and disposing the refresh
    // source, and disposing the semaphore, so the instance is unusable after one quote.
    payments.Clear();
    if(abi.Refresh.GetValue(cart) is CancellationTokenSource refresh)
    {
     refresh.Cancel();
     refresh.Dispose();
    }
    if(abi.Semaphore.GetValue(cart) is SemaphoreSlim semaphore)semaphore.Dispose();
   }
  }}
