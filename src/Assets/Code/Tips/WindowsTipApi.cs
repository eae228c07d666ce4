/*
 * Carries tip purchases to the Microsoft Store through numbered requests and replies, and keeps a
 * JSON journal of fulfillments. Request sends an operation under a fresh number and returns a
 * task. Pump must be called repeatedly: it reads replies, completes the matching pending tasks and
 * fails those past their deadline. The serializable classes are JsonUtility shapes for the replies
 * and the journal.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Runtime.InteropServices;
using System.Threading.Tasks;using UnityEngine;
namespace PuppetAtelier{[Serializable]public sealed class WindowsTipProduct{public string id,storeId,price;public bool available;}
[Serializable]public sealed class WindowsTipReply{public int request,status;public uint balance;public WindowsTipProduct[]products;}
[Serializable]public sealed class WindowsTipFulfillment{public string id,storeId,trackingId;public uint quantity;}
public sealed class WindowsTipJournal:IWindowsTipJournal{readonly string path;[Serializable]sealed class Document{public WindowsTipFulfillment[]entries;}
public WindowsTipJournal(string path){this.path=path;}
public WindowsTipFulfillment[]Read(){if(!File.Exists(path))return Array.Empty<WindowsTipFulfillment>();
var e=JsonUtility.FromJson<Document>(File.ReadAllText(path))?.entries;
// Rejects the whole journal if any entry is null, lacks an id or store id, has a tracking id that
// is not a GUID, has zero quantity, or repeats an id.
if(e==null||e.Any(x=>x==null||string.IsNullOrWhiteSpace(x.id)||string.IsNullOrWhiteSpace(x.storeId)||!Guid.TryParse(x.trackingId,out _)||x.quantity==0)||
e.Select(x=>x.id).Distinct().Count()!=e.Length)throw new InvalidDataException("Invalid Microsoft tip fulfillment journal.");
return e;}
/// <summary>
/// Writes the whole document to a .tmp file and flushes it to disk before that file takes the
/// journal's place.
/// </summary>
public void Write(WindowsTipFulfillment[]entries){Directory.CreateDirectory(Path.GetDirectoryName(path));var temporary=path+".tmp";
using(var f=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){var bytes=System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(new Document{entries=entries}));
f.Write(bytes,0,bytes.Length);f.Flush(true);}if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}}
public sealed class WindowsTipApi:IWindowsTipApi,IDisposable{nint handle;int next,purchaseRequest;bool disposed;readonly Stopwatch clock=Stopwatch.StartNew();
sealed class RequestState{public double deadline;public TaskCompletionSource<WindowsTipReply>completion=new TaskCompletionSource<WindowsTipReply>();}
readonly Dictionary<int,RequestState>pending=new Dictionary<int,RequestState>();
public Task<WindowsTipReply>Request(WindowsTipOperation operation,string storeId="",string trackingId="",uint quantity=0){
// purchaseRequest holds the open purchase's number and is cleared when Pump reads its reply or
// when Send throws.
if(disposed)throw new ObjectDisposedException(nameof(WindowsTipApi));if(operation==WindowsTipOperation.Purchase&&purchaseRequest!=0)throw new InvalidOperationException("A Microsoft purchase dialog is still open.");
// Create returns a zero handle, so here every Request stops at this check before Send.
if(handle==IntPtr.Zero)handle=Create();if(handle==IntPtr.Zero)throw new InvalidOperationException("Microsoft Store is unavailable for this package.");
// Purchases get a 120-second deadline and other operations 25 seconds; deadlines are checked only
// inside Pump.
var request=++next;var state=new RequestState{deadline=clock.Elapsed.TotalSeconds+(operation==WindowsTipOperation.Purchase?120:25)};pending.Add(request,state);
if(operation==WindowsTipOperation.Purchase)purchaseRequest=request;
try{Send(handle,request,(int)operation,storeId,trackingId,quantity);}
catch{pending.Remove(request);if(purchaseRequest==request)purchaseRequest=0;throw;}
return state.completion.Task;}
public void Pump(){if(disposed||handle==IntPtr.Zero)return;
// Drains every reply available now. Each string is freed even if parsing throws, and replies for
// unknown or already timed-out numbers are dropped.
for(var pointer=Poll(handle);pointer!=IntPtr.Zero;pointer=Poll(handle)){WindowsTipReply reply;
try{reply=JsonUtility.FromJson<WindowsTipReply>(Marshal.PtrToStringUni(pointer));}finally{Free(pointer);}
if(reply.request==purchaseRequest)purchaseRequest=0;
if(pending.TryGetValue(reply.request,out var state)){pending.Remove(reply.request);state.completion.TrySetResult(reply);}}
foreach(var timeout in pending.Where(p=>p.Value.deadline<=clock.Elapsed.TotalSeconds).ToArray())
{pending.Remove(timeout.Key);timeout.Value.completion.TrySetException(new TimeoutException("Microsoft Store did not respond."));}}
public void Dispose(){if(disposed)return;disposed=true;if(handle!=IntPtr.Zero){Destroy(handle);handle=IntPtr.Zero;}
// Cancels tasks still waiting so callers awaiting them don't hang after disposal.
foreach(var p in pending.Values.ToArray())p.completion.TrySetCanceled();pending.Clear();}
static nint Create()=>IntPtr.Zero;
static void Send(nint handle,int request,int operation,string storeId,string trackingId,uint quantity)=>throw new PlatformNotSupportedException();
static nint Poll(nint handle)=>IntPtr.Zero;static void Free(nint pointer){}
static void Destroy(nint handle){}}}
