/*
 * Tracks live HTTP and WebSocket activity per client address for a status view, along with the
 * most recent cast-receiver and playback reports. Each request or socket gets a
 * ClientActivityLease from BeginHttp or BeginWebSocket. The lease is expected to call Start once
 * work begins, then Receive, Send and Retain as data moves, and Complete or Dispose at the end.
 * Every change runs under the shared Gate lock and is applied twice: to the client's Entry, when
 * one could be listed, and to the overall total. Snapshot copies counters and ten-second rates
 * into rows, after first dropping clients that have been idle for thirty minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ZalreRio.Core {

/// <summary>
/// Clients live in _clients while leases reference them; when the last lease ends they join the
/// tail of _idle, where they wait to be expired or evicted.
/// </summary>
public sealed class ClientActivityRegistry {
 static readonly Logger Log=HubLogger.GetLogger("ClientActivity");
 internal readonly object Gate=new object();
 internal readonly ClientOperationStore Operations=new ClientOperationStore();
 readonly PlaybackObservationStore _observations=new PlaybackObservationStore();
 static readonly TimeSpan IdleLifetime=TimeSpan.FromMinutes(30);
 readonly Dictionary<string,Entry> _clients=new Dictionary<string,Entry>();
 readonly LinkedList<Entry> _idle=new LinkedList<Entry>();
 readonly Entry _total=new Entry{Address="Overall"};
 /// <summary>
 /// One second of a ten-slot ring; Second records which second the counters belong to, so a stale
 /// slot can be detected and reset.
 /// </summary>
 internal sealed class Bucket { internal long Second=long.MinValue;
  internal long Requests,BytesIn,BytesOut,MessagesIn,MessagesOut; }
 internal sealed class Entry {
  internal string Address,Name="";
  internal bool IsLocal;
  internal DateTime First,Last;
  internal int References,Queued,Active,Pending,Sockets;
  internal long Requests,Errors,Rejected,BytesIn,BytesOut,Retained,Completed;
  internal double DurationMs;
  internal LinkedListNode<Entry> IdleNode;
  /// <summary>
  /// Ten slots, matching Window; Current and Row index them by second modulo Window.
  /// </summary>
  internal readonly Bucket[] Buckets=Enumerable.Range(0,10).Select(_=>new Bucket()).ToArray();
 }
 const int Window=10;
 readonly int _capacity;
 readonly Func<DateTime> _utcNow;
 /// <summary>
 /// Count of live leases whose client could not be listed because the table was full of busy
 /// clients.
 /// </summary>
 int _unlistedActivities;
 readonly DateTime _sessionStartedUtc;
 /// <summary>
 /// Set once a new address arrives while _traffic already holds _capacity rows; _traffic never
 /// shrinks, so later new addresses are not tracked either.
 /// </summary>
 bool _trafficTrackingLimited;
 readonly Dictionary<string,ClientTrafficRow> _traffic=new Dictionary<string,ClientTrafficRow>();
 CastClientSnapshot _cast;
 public ClientActivityRegistry(int capacity=4096,Func<DateTime> utcNow=null){
   if(capacity<1)throw new ArgumentOutOfRangeException("capacity");
   _capacity=capacity;_utcNow=utcNow??(()=>DateTime.UtcNow);_sessionStartedUtc=_utcNow();}
 public string LiveCastQueueMode { get { lock(Gate)return _cast?.QueueMode; } }
 public bool LiveCastMusicBeeOwned { get { lock(Gate)return _cast?.MusicBeeOwned??false; } }
 public ClientActivityLease BeginHttp(IPAddress address,bool isLocal=false,string name=null){
  return Begin(address,isLocal,name,false);}
 public ClientActivityLease BeginWebSocket(IPAddress address,bool isLocal=false){
  return Begin(address,isLocal,null,true);}
 /// <summary>
 /// Idle entries are expired before the lookup, so an address gone for thirty minutes starts over
 /// with a fresh First time.
 /// </summary>
 ClientActivityLease Begin(IPAddress address,bool isLocal,string name,bool socket){
  lock(Gate){
   DateTime now=_utcNow();ExpireIdle(now);string key=ClientAccessRules.Canonical(address);
   Entry entry;_clients.TryGetValue(key,out entry);
   // At capacity, an unknown address evicts the oldest idle client; if every listed client is
   // busy, the lease gets a null Entry and only the total and the unlisted count reflect it.
   if(entry==null&&_clients.Count>=_capacity&&_idle.First!=null){
    var victim=_idle.First.Value;_idle.RemoveFirst();victim.IdleNode=null;_clients.Remove(victim.Address);}
   if(entry==null&&_clients.Count<_capacity) _clients.Add(key,entry=new Entry{Address=key,First=now});
   if(entry!=null){
    if(entry.IdleNode!=null){_idle.Remove(entry.IdleNode);entry.IdleNode=null;}
    entry.References++;entry.IsLocal|=isLocal;
    // Names are cut to 160 characters before control characters are removed, so a stored name can
    // be shorter than 160.
    if(!String.IsNullOrWhiteSpace(name))
     entry.Name=new String(name.Take(160).Where(c=>!Char.IsControl(c)).ToArray());
   }else ++_unlistedActivities;
   ClientTrafficRow traffic;_traffic.TryGetValue(key,out traffic);
   // Traffic rows are skipped for a null address and, unlike client entries, are never evicted.
   if(traffic==null&&address!=null) if(_traffic.Count<_capacity){traffic=new ClientTrafficRow{Address=key};_traffic.Add(key,traffic);}else _trafficTrackingLimited=true;
   if(traffic!=null){
    traffic.IsLocal|=isLocal;
    if(!String.IsNullOrWhiteSpace(name))
     traffic.Name=new String(name.Take(160).Where(c=>!Char.IsControl(c)).ToArray());
   }
   var lease=new ClientActivityLease(this,entry,socket,traffic,key,
    Operations.Begin(key,socket,now));
   Update(lease,(e,b)=>{
    // A socket counts as pending until Start; an HTTP request counts as queued and adds to the
    // request totals at once.
    if(socket)e.Pending++;else{e.Queued++;e.Requests++;b.Requests++;}
   },now);
   return lease;}}
 /// <summary>
 /// The slot is chosen by whole seconds modulo Window. For example, second 1000005 uses slot 5;
 /// when second 1000015 comes along, the slot still holds 1000005, so its counters are zeroed and
 /// reused.
 /// </summary>
 static Bucket Current(Entry entry,DateTime now){
  var tick=now.Ticks/TimeSpan.TicksPerSecond;var bucket=entry.Buckets[tick%Window];
  if(bucket.Second!=tick){
   bucket.Second=tick;
   bucket.Requests=bucket.BytesIn=bucket.BytesOut=bucket.MessagesIn=bucket.MessagesOut=0;}
  return bucket;}
 /// <summary>
 /// Callers must already hold Gate. The same delta is applied to the total and then to the lease's
 /// entry, if any, and each one's Last is set to the timestamp.
 /// </summary>
 internal void Update(ClientActivityLease lease,Action<Entry,Bucket> update,DateTime? timestamp=null){
   DateTime now=timestamp??_utcNow();
   _total.Last=now;if(_total.First==default(DateTime))_total.First=now;
   update(_total,Current(_total,now));
   if(lease.Entry!=null){lease.Entry.Last=now;update(lease.Entry,Current(lease.Entry,now));}
  }
 internal DateTime Now { get { return _utcNow(); } }
 public string ObservedName(string canonicalAddress) {
   if(String.IsNullOrEmpty(canonicalAddress))return null;
   lock(Gate){Entry e;return _clients.TryGetValue(canonicalAddress,out e)&&
    !String.IsNullOrWhiteSpace(e.Name)?e.Name:null;}}
 /// <summary>
 /// An address that parses as IP is canonicalised to match the keys used by Begin; anything else,
 /// including null, is passed through unchanged. Observations are maintained against the active
 /// streams before the snapshot is built and decorated.
 /// </summary>
 public ClientOperationSnapshot OperationSnapshot(string address) {
  IPAddress parsed;
  if(address!=null&&IPAddress.TryParse(address,out parsed))
   address=ClientAccessRules.Canonical(parsed);
  lock(Gate){
   _observations.Maintain(Operations.ActiveStreams(),Now);
   var snapshot=Operations.Snapshot(address,Now);
   _observations.Decorate(snapshot,address,Now,Operations.ObservedStreams());
   return snapshot;}}
 public void ReportCast(bool active,string address,string name,string receiverId,
  string sessionId,string playerState,
  CastPlaybackSnapshot playback=null,double? volume=null,bool? muted=null,
  string queueMode=null,long? admissionSequence=null,string remoteQueuePolicy=null,
  bool? musicBeeOwned=null,int connectedIdleVersion=0,
  bool idlePlaybackAvailable=false,
  string destinationId=null,
  PRIVIVIK.Cast.CastControllerIdentity controller=null,
  string startSource="unknown",bool? reportedMusicBeeOwned=null) {
  IPAddress parsed;
  // An active report whose address does not parse is dropped and leaves the previous cast state in
  // place; an inactive report clears it.
  if(active&&!IPAddress.TryParse(address,out parsed))return;
  CastClientSnapshot next;bool changed;
  lock(Gate){
   // Playback is kept only when its SessionId equals the reported session ordinally, and queueMode
   // is kept only when it is "shared" or "dedicated".
   next=active?new CastClientSnapshot(
    ClientAccessRules.Canonical(IPAddress.Parse(address)),
    ClientStreamInfo.Clean(name,160),
    ClientStreamInfo.Clean(receiverId,160),
    ClientStreamInfo.Clean(sessionId,160),CastClientSnapshot.KnownPlayerState(playerState),
    volume,muted,Now,true,
    playback!=null&&String.Equals(playback.SessionId,sessionId,
     StringComparison.Ordinal)?playback:null,TimeSpan.Zero,
    queueMode=="shared"||queueMode=="dedicated"?queueMode:null,
    admissionSequence,
    remoteQueuePolicy,
    musicBeeOwned,
    connectedIdleVersion,
    idlePlaybackAvailable,
    destinationId,
    controller,
    startSource,
    reportedMusicBeeOwned):null;
   // Only these fields decide whether the change is logged; for example, volume and mute changes
   // are stored silently. Logging happens after the lock is released.
   changed=_cast?.Address!=next?.Address||_cast?.Name!=next?.Name||
    _cast?.ReceiverId!=next?.ReceiverId||_cast?.SessionId!=next?.SessionId||
    _cast?.PlayerState!=next?.PlayerState||
    _cast?.Playback?.ItemId!=next?.Playback?.ItemId||
    _cast?.MusicBeeOwned!=next?.MusicBeeOwned||
    _cast?.IdlePlaybackAvailable!=next?.IdlePlaybackAvailable;
   _cast=next;}
  if(changed) Log.Debug("Cast client observation: {State} at {IP}, item={ItemId}",
   next?.PlayerState??(active?"unknown":"ended"),next?.Address??"none",
   next?.Playback?.ItemId);}
 public void ReportPlayback(string controllerAddress,string holder,string page,
  string observation,string url,long positionMs,bool playing,string sink,
  DateTime reportedUtc,string ownershipToken=null,
  string hubEpoch=null,string readiness=null,string reportedLanBase=null) {
  IPAddress address;
  if(!ListenHereHolder.IsValidId(holder)||!IPAddress.TryParse(controllerAddress,out address))return;
  // The URL is kept as the original file only when it is at most 2048 characters, has no query
  // mark, and does not start with an http or https scheme.
  var dynamic=url!=null&&url.Length<=2048&&url.IndexOf('?')<0&&
   !url.StartsWith("http:",StringComparison.OrdinalIgnoreCase)&&
   !url.StartsWith("https:",StringComparison.OrdinalIgnoreCase);
  // Position is clamped to zero or more. Sink and readiness values outside their fixed lists
  // become null.
  var report=new PlaybackControllerReport{Address=ClientAccessRules.Canonical(address),
   Holder=holder,Page=ListenHereHolder.CleanPage(page),
   ObservationId=ListenHereHolder.IsValidId(observation)?observation:null,
   OriginalFile=dynamic?ClientStreamInfo.Clean(url,2048):null,
   PositionMs=Math.Max(0,positionMs),Playing=playing,
   Sink=sink=="cast"||sink=="browser"?sink:null,OwnershipToken=ownershipToken,
   HubEpoch=hubEpoch,ReportedUtc=reportedUtc,
   Readiness=new[]{"loading","featureFailed","streamingDisabled","noApi","noLan",
    "watchFailed","noReceiver","available","connecting","connected"}.Contains(readiness)?
     readiness:null,ReportedLanBase=CleanLanBase(reportedLanBase)};
  lock(Gate){_observations.Maintain(Operations.ActiveStreams(),Now);
   _observations.Report(report);}}
 static string CleanLanBase(string value){Uri u;
  if(!Uri.TryCreate(value,UriKind.Absolute,out u)||
   (u.Scheme!="http"&&u.Scheme!="https")||u.UserInfo.Length>0||
   u.Query.Length>0||u.Fragment.Length>0||u.AbsolutePath!="/")return null;
  return ClientStreamInfo.Clean(u.GetLeftPart(UriPartial.Authority),160);}
 public void RecordOwnership(PlaybackOwnershipChange change) {
  lock(Gate){_observations.Maintain(Operations.ActiveStreams(),Now);
   _observations.RecordOwnership(change);}}
 public ClientEndResult EndTransfer(long operationId) {
  Action stop;ClientEndResult result;
  // The stop callback is invoked after the lock is released, so the abort does not run while
  // holding Gate, which every lease method takes; a throwing callback is logged and does not
  // change the result.
  lock(Gate){result=Operations.RequestEnd(operationId,Now,out stop);}
  if(stop!=null){
   Log.Info("Operator ending transfer {OperationId}",operationId);
   try{stop();}catch(Exception error){
    Log.Warn("Transfer {OperationId} abort failed: {Reason}",operationId,error.Message);}}
  return result;}
 /// <summary>
 /// Returns 0 for an empty address. Otherwise it collects the endable operation ids from one
 /// snapshot and counts how many of them EndTransfer reports as Requested.
 /// </summary>
 public int EndCurrentTransfers(string address) {
  if(String.IsNullOrEmpty(address))return 0;
  return OperationSnapshot(address).Active
   .Where(r=>r.CanEnd).Select(r=>r.Id).ToArray()
   .Count(id=>EndTransfer(id)==ClientEndResult.Requested);}
 /// <summary>
 /// Stops at the first idle entry younger than IdleLifetime. Entries are appended when they go
 /// idle, right after Complete stamps Last, so the list runs oldest first.
 /// </summary>
 void ExpireIdle(DateTime now) {
  while(_idle.First!=null&&now-_idle.First.Value.Last>=IdleLifetime){
    var e=_idle.First.Value;_idle.RemoveFirst();
    e.IdleNode=null;_clients.Remove(e.Address);}}
 /// <summary>
 /// Called from Complete while Gate is held. A lease without an entry only lowers the unlisted
 /// count.
 /// </summary>
 internal void Release(ClientActivityLease lease) {
   if(lease.Entry==null){--_unlistedActivities;return;}
   var e=lease.Entry;if(--e.References==0)lease.Entry.IdleNode=_idle.AddLast(lease.Entry);}
 public ClientActivitySnapshot Snapshot() {
  lock(Gate){
   DateTime now=_utcNow();ExpireIdle(now);
   return new ClientActivitySnapshot(
   _clients.Values.Select(e=>Row(e,now)).ToArray(),Row(_total,now),
   _unlistedActivities,Window){SessionStartedUtc=_sessionStartedUtc,
   TrafficTrackingLimited=_trafficTrackingLimited,Cast=_cast?.At(now),
   TopTraffic=_traffic.Values.Where(t=>t.TotalBytes>0)
    .OrderByDescending(t=>t.TotalBytes).ThenBy(t=>t.Address,StringComparer.Ordinal)
    .Take(Window).Select(t=>new ClientTrafficRow{Address=t.Address,Name=t.Name,
     IsLocal=t.IsLocal,BytesIn=t.BytesIn,BytesOut=t.BytesOut}).ToArray()};}}
 /// <summary>
 /// Rates sum the slots whose second falls in (now-10, now], then divide by 10. For example, 30
 /// requests across those slots gives 3.0 per second. Slots never used keep long.MinValue and fall
 /// outside the range.
 /// </summary>
 static ClientUsageRow Row(Entry e,DateTime now){
  long tick=now.Ticks/TimeSpan.TicksPerSecond,requests=0,bytesIn=0,bytesOut=0,messagesIn=0,messagesOut=0;
  foreach(var b in e.Buckets) if(b.Second>tick-Window&&b.Second<=tick){
    requests+=b.Requests;bytesIn+=b.BytesIn;bytesOut+=b.BytesOut;
    messagesIn+=b.MessagesIn;messagesOut+=b.MessagesOut;}
  return new ClientUsageRow{Address=e.Address,Name=e.Name,IsLocal=e.IsLocal,FirstSeenUtc=e.First,
   LastSeenUtc=e.Last,QueuedHttp=e.Queued,ActiveHttp=e.Active,
   PendingWebSockets=e.Pending,WebSockets=e.Sockets,Requests=e.Requests,
   Errors=e.Errors,Rejected=e.Rejected,BytesIn=e.BytesIn,BytesOut=e.BytesOut,
   RetainedBodyBytes=e.Retained,RequestsPerSecond=requests/(double)Window,
   BytesInPerSecond=bytesIn/(double)Window,BytesOutPerSecond=bytesOut/(double)Window,
   MessagesInPerSecond=messagesIn/(double)Window,MessagesOutPerSecond=messagesOut/(double)Window,
   AverageRequestMs=e.Completed==0?0:e.DurationMs/e.Completed,RequestElapsedMs=e.DurationMs};}
}

/// <summary>
/// One lease per request or socket. _disposed makes Complete run once, after which description and
/// transfer calls are ignored.
/// </summary>
public sealed class ClientActivityLease:IDisposable {
 readonly ClientActivityRegistry _owner;internal readonly ClientActivityRegistry.Entry Entry;
 readonly bool _socket;readonly ClientTrafficRow _traffic;bool _started,_disposed;DateTime _start;
 public long OperationId { get { return _operation==null?0:_operation.Row.Id; } }
 public bool StopRequested { get { lock(_owner.Gate)return _operation!=null&&_operation.StopRequested; } }
 long _retained;
 readonly string _address;
 readonly ClientOperationStore.Record _operation;
 internal ClientActivityLease(ClientActivityRegistry owner,ClientActivityRegistry.Entry entry,bool socket,
  ClientTrafficRow traffic,string address,ClientOperationStore.Record operation){
  // _start is taken at construction, so the elapsed time recorded by Complete includes any time
  // spent queued before Start.
  _owner=owner;Entry=entry;_socket=socket;_traffic=traffic;_start=owner.Now;
  _address=address;_operation=operation;
 }
 /// <summary>
 /// Does nothing once the lease is completed or when there is no operation record; each accepted
 /// change also refreshes LastActivityUtc.
 /// </summary>
 void DescribeRow(Action<ClientOperationRow> update){
  lock(_owner.Gate){if(_disposed||_operation==null)return;
   update(_operation.Row);_operation.Row.LastActivityUtc=_owner.Now;}
 }
 public void Describe(string method,string operation){DescribeRow(r=>{
  r.Method=ClientStreamInfo.Clean(method,16);r.Operation=ClientStreamInfo.Clean(operation,160);});}
 public void SetStage(ClientOperationStage stage){DescribeRow(r=>{
  // Finished is never set here and, after a stop request, the stage is frozen.
  if(!_operation.StopRequested&&stage!=ClientOperationStage.Finished)r.Stage=stage;});}
 public void SetStream(ClientStreamInfo stream){DescribeRow(r=>{
  r.Stream=stream==null?null:stream.Copy();
  // A row can be ended only when it has a stream and a stop callback, and no stop has been
  // requested yet.
  r.CanEnd=r.Stream!=null&&_operation.Stop!=null&&!_operation.StopRequested;
 });}
 public void SetProxy(ClientProxyInfo proxy){DescribeRow(r=>{
  r.Proxy=proxy==null?null:proxy.Copy();});}
 public void SetHttpStatus(int status){DescribeRow(r=>{r.HttpStatus=status;});}
 public void SetOutcome(ClientOperationOutcome outcome,string reason=null){DescribeRow(r=>{
  if(_operation.StopRequested)return;
  // Once a stop is requested the outcome is frozen, and Completed never overwrites an outcome that
  // has already been set.
  if(r.Outcome!=ClientOperationOutcome.InProgress&&outcome==ClientOperationOutcome.Completed)return;
  r.Outcome=outcome;if(reason!=null)r.Reason=ClientStreamInfo.Clean(reason,160);});}
 public void DescribeSocket(string connectionId,string[] subscriptions){DescribeRow(r=>{
  r.ConnectionId=ClientStreamInfo.Clean(connectionId,64);
  r.Subscriptions=(subscriptions??Array.Empty<string>())
   .Take(64).Select(s=>ClientStreamInfo.Clean(s,64)).ToArray();
  r.Operation="WebSocket connected";});}
 public void RegisterStop(Action stopResponse){DescribeRow(r=>{
  // Only the first callback is kept, and none is kept after a stop has been requested.
  if(_operation.Stop==null&&!_operation.StopRequested)_operation.Stop=stopResponse;
  r.CanEnd=r.Stream!=null&&_operation.Stop!=null&&!_operation.StopRequested;});}
 /// <summary>
 /// Repeated calls are ignored. The lease moves from pending to open socket, or from queued to
 /// active request.
 /// </summary>
 public void Start(){lock(_owner.Gate){if(_disposed||_started)return;_started=true;
  if(_operation!=null&&!_operation.StopRequested)
   _operation.Row.Stage=ClientOperationStage.Running;
  _owner.Update(this,(e,b)=>{if(_socket){e.Pending--;e.Sockets++;}else{e.Queued--;e.Active++;}});}}
 public void Receive(int bytes,bool message=false){Transfer(bytes,message,false);}
 public void Send(int bytes,bool message=false){Transfer(bytes,message,true);}
 /// <summary>
 /// Negative sizes throw even after completion; positive ones update the operation row, the traffic
 /// row, the cumulative totals and the current second. Message counts go only into the per-second
 /// slot.
 /// </summary>
 void Transfer(int bytes,bool message,bool sent){
  if(bytes<0)throw new ArgumentOutOfRangeException("bytes");
  lock(_owner.Gate){if(_disposed)return;
   if(_operation!=null){
    if(sent)_operation.Row.BytesOut+=bytes;else _operation.Row.BytesIn+=bytes;
    _operation.Row.LastActivityUtc=_owner.Now;}
   if(_traffic!=null){if(sent)_traffic.BytesOut+=bytes;else _traffic.BytesIn+=bytes;}
   _owner.Update(this,(e,b)=>{
    if(sent){e.BytesOut+=bytes;b.BytesOut+=bytes;if(message)b.MessagesOut++;}
    else{e.BytesIn+=bytes;b.BytesIn+=bytes;if(message)b.MessagesIn++;}});}}
 /// <summary>
 /// Retained bytes add up per lease and are subtracted from the client total again when the lease
 /// completes.
 /// </summary>
 public void Retain(int bytes){if(bytes<0)throw new ArgumentOutOfRangeException("bytes");
  lock(_owner.Gate){if(_disposed)return;_retained+=bytes;_owner.Update(this,(e,b)=>e.Retained+=bytes);}}
 /// <summary>
 /// The counter lowered depends on whether Start ran. Status 400 and above counts as an error, and
 /// 401, 403, 413, 429 and 503 also count as rejected. Elapsed time is clamped to zero in case the
 /// clock moves backward.
 /// </summary>
 public void Complete(int statusCode){lock(_owner.Gate){
  if(_disposed)return;_disposed=true;
  double elapsed=Math.Max(0,(_owner.Now-_start).TotalMilliseconds);
  _owner.Update(this,(e,b)=>{
   if(_socket){if(_started)e.Sockets--;else e.Pending--;}
   else{if(_started){e.Active--;e.DurationMs+=elapsed;e.Completed++;}else e.Queued--;
    if(statusCode>=400)e.Errors++;
    if(statusCode==401||statusCode==403||statusCode==413||statusCode==429||statusCode==503)e.Rejected++;}
   e.Retained-=_retained;});
  _owner.Release(this);
  _owner.Operations.Finish(_operation,_address,statusCode,_owner.Now);}}
 /// <summary>
 /// Status 0 counts as neither an error nor a rejection, and it has no effect if Complete already
 /// ran.
 /// </summary>
 public void Dispose(){Complete(0);}
}

/// <summary>
/// An immutable copy built by Snapshot; WindowSeconds is the 10-second span used to compute the
/// per-second rates.
/// </summary>
public sealed class ClientActivitySnapshot {
 public ClientUsageRow[] Clients { get; }
 public ClientUsageRow Total { get; }
 public int UnlistedActivities { get; }
 public double WindowSeconds { get; }
 public DateTime SessionStartedUtc { get; internal set; }
 public bool TrafficTrackingLimited { get; internal set; }
 public CastClientSnapshot Cast { get; internal set; }
 public ClientTrafficRow[] TopTraffic { get; internal set; } = Array.Empty<ClientTrafficRow>();
 internal ClientActivitySnapshot(ClientUsageRow[] clients,ClientUsageRow total,int unlisted,double window){
  Clients=clients;Total=total;UnlistedActivities=unlisted;WindowSeconds=window;
 }
}
}
