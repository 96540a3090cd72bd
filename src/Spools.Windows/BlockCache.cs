/*
 * Serves byte reads of remote file versions through a disk cache of one-mebibyte blocks, each
 * stored as a SHA-256 hash followed by its data, evicting least-recently-used blocks against a
 * byte budget. Read splits a request into blocks and fetches up to eight at once through
 * GetBlockAsync, which tries the last verified block in memory, then the disk file, then joins or
 * starts a shared pending download. DownloadAsync waits for a DownloadScheduler admission, gets a
 * signed URL from ReadUrlAsync and issues an HTTP range request whose Content-Range must match
 * exactly. Viewer reads also drive per-reader read-ahead streams that prefetch upcoming blocks in
 * background tasks. The gate lock guards the shared state, and Clear bumps a generation so
 * downloads started before it are never stored.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace Spools.Windows;

public sealed class BlockCache:IDisposable{
 /// <summary>
 /// Block index is offset / BlockSize, so block 3 covers bytes 3,145,728 through 4,194,303.
 /// </summary>
 const int BlockSize=1024*1024;
 /// <summary>
 /// Redirects are not followed, so a 3xx reply is not a success and surfaces as an ApiException in
 /// DownloadAsync.
 /// </summary>
 readonly HttpClient http=new(new SocketsHttpHandler{AllowAutoRedirect=false});
 readonly ClientConfiguration configuration;
 readonly DesktopApi api;
 readonly DownloadScheduler downloads;
 /// <summary>
 /// Guards blocks, lru, bytes, budget, generation, readers, prefetchTasks, the verified copy,
 /// disposed and every ReadAhead field.
 /// </summary>
 readonly object gate=new();
 /// <summary>
 /// Maps a block key to its lru node; Length is the data length without the 32-byte hash prefix.
 /// </summary>
 readonly Dictionary<string,LinkedListNode<(string Key,int Length)>> blocks=new();
 /// <summary>
 /// Ordered oldest use first, so Trim evicts from the head and hits move nodes to the tail.
 /// </summary>
 readonly LinkedList<(string Key,int Length)> lru=new();
 /// <summary>
 /// Keyed "generation:key" so concurrent requests for one block share a download, while a Clear
 /// makes later requests start fresh.
 /// </summary>
 readonly ConcurrentDictionary<string,PendingBlock> pending=new();
 readonly ConcurrentDictionary<string,SignedRead> urls=new();
 /// <summary>
 /// Deduplicates concurrent signed-URL fetches for the same "driveId:version" key.
 /// </summary>
 readonly ConcurrentDictionary<string,Lazy<Task<SignedRead>>> urlLookups=new();
 readonly ConcurrentDictionary<string,string> proxySources=new();
 readonly ConcurrentDictionary<string,long> viewerDownloads=new();
 /// <summary>
 /// Keyed by the caller's reader id plus a fresh stream number, so one reader can own several
 /// streams at different positions.
 /// </summary>
 readonly Dictionary<(long Id,long Stream),ReadAhead> readers=new();
 /// <summary>
 /// Tracked so Dispose can wait for them; ScheduleReadAhead starts no new task once 64 are running.
 /// </summary>
 readonly HashSet<Task> prefetchTasks=new();
 readonly CancellationTokenSource stopping=new();
 string Root=>Path.Combine(configuration.DataDirectory,"blocks");
 /// <summary>
 /// Single-entry copy of the last hash-checked block, so repeated reads of one block skip the disk
 /// and rehashing.
 /// </summary>
 string? verifiedKey;
 byte[]? verifiedData;
 long nextStream,bytes,downloaded,generation,budget;
 public long Bytes{get{lock(gate)return bytes;}}
 public long DownloadedBytes=>Interlocked.Read(ref downloaded);
 public long Budget{get{lock(gate)return budget;}}
 /// <summary>
 /// True only if a viewer download touched this drive within the last ten seconds.
 /// </summary>
 public bool HasRecentViewerDownload(string driveId)=>viewerDownloads.TryGetValue(driveId,out var time)&&Stopwatch.GetElapsedTime(time)<TimeSpan.FromSeconds(10);
 public void RegisterProxy(Drive drive,EditingProxy proxy){
  if(proxy.Status!="ready"||proxy.ProxyManifestId==null||proxy.Url==null||proxy.ExpiresAt==null||proxy.ByteSize is not >=0)throw new IOException("Proxy is not ready for reading.");
  // Seeds the URL cache under the manifest id as version, and records the file version so
  // ReadUrlAsync can request a fresh proxy URL later.
  var key=drive.Id+":"+proxy.ProxyManifestId;proxySources[key]=proxy.FileVersionId;urls[key]=new(proxy.Url,proxy.ExpiresAt.Value);}
 /// <summary>
 /// Leftover .tmp files from interrupted writes are deleted; .block files are indexed oldest write
 /// first so eviction order starts by age.
 /// </summary>
 public BlockCache(ClientConfiguration configuration,DesktopApi api){this.configuration=configuration;downloads=new(configuration,null);this.api=api;budget=configuration.CacheBytes;http.Timeout=TimeSpan.FromSeconds(15);Directory.CreateDirectory(Root);foreach(var file in Directory.EnumerateFiles(Root,"*.tmp"))File.Delete(file);
  // Names must be 64 hex characters and sizes 33 to BlockSize+32 bytes, and every file is removed
  // when signed out; hashes are checked only later, on read.
  foreach(var file in new DirectoryInfo(Root).EnumerateFiles("*.block").OrderBy(file=>file.LastWriteTimeUtc)){var key=Path.GetFileNameWithoutExtension(file.Name);if(!api.SignedIn||key.Length!=64||!key.All(char.IsAsciiHexDigit)||file.Length<33||file.Length>BlockSize+SHA256.HashSizeInBytes){file.Delete();continue;}var length=(int)file.Length-SHA256.HashSizeInBytes;blocks.Add(key,lru.AddLast((key,length)));bytes+=length;}
  Trim();}
 /// <summary>
 /// Accepts 1 MiB to 200 GB; dropping readers forces read-ahead windows to be rebuilt against the
 /// new budget.
 /// </summary>
 public void SetBudget(long value){if(value<BlockSize||value>200_000_000_000)throw new ArgumentOutOfRangeException(nameof(value));lock(gate){budget=value;readers.Clear();Trim();}}
 /// <summary>
 /// Pending downloads and proxySources survive; the bumped generation makes StoreBlock discard data
 /// from downloads started earlier.
 /// </summary>
 public void Clear(){lock(gate){generation++;foreach(var key in blocks.Keys)File.Delete(Path.Combine(Root,key+".block"));blocks.Clear();lru.Clear();verifiedKey=null;verifiedData=null;bytes=0;urls.Clear();viewerDownloads.Clear();readers.Clear();}}
 /// <summary>
 /// Blocks the calling thread on async work and returns the byte count copied, clamped to the file
 /// end.
 /// </summary>
 public int Read(Drive drive,StorageNode node,long offset,Span<byte> destination,bool viewer=true,long reader=0){
  // For a 10-byte file, offset 8 and a 5-byte destination, count becomes 2.
  if(offset<0)throw new IOException("Invalid read offset.");var length=node.SizeBytes??0;if(offset>=length)return 0;var count=(int)Math.Min(destination.Length,length-offset);if(count==0)return 0;
  var version=node.ContentVersionId??throw new IOException("File has no readable version.");var copied=0;
  while(copied<count){
   var first=(offset+copied)/BlockSize;var position=(int)((offset+copied)%BlockSize);
   // Example: offset 1,500,000 and count 3,000,000 give first 1, position 451,424 and last block
   // 4, so blockCount is 4; larger spans loop in groups of eight.
   var blockCount=(int)Math.Min(8,(offset+count-1)/BlockSize-first+1);
   if(blockCount>1){
    var blockReads=new Task<byte[]>[blockCount];for(var index=0;index<blockReads.Length;index++)blockReads[index]=GetBlockAsync(drive,version,length,first+index,viewer);
    // Position applies only to the first block; later blocks copy from their start, and a
    // non-positive copy means a block shorter than its expected length.
    foreach(var data in Task.WhenAll(blockReads).GetAwaiter().GetResult()){var copy=Math.Min(count-copied,data.Length-position);if(copy<=0)throw new IOException("Truncated file block.");data.AsSpan(position,copy).CopyTo(destination[copied..]);copied+=copy;position=0;}
   }else{var data=GetBlockAsync(drive,version,length,first,viewer).GetAwaiter().GetResult();var copy=Math.Min(count-copied,data.Length-position);if(copy<=0)throw new IOException("Truncated file block.");data.AsSpan(position,copy).CopyTo(destination[copied..]);copied+=copy;}}
  // Read-ahead runs only for viewer reads that name a non-zero reader.
  if(viewer&&reader!=0)ScheduleReadAhead(reader,drive,version,length,offset,copied);
  return copied;
 }
 /// <summary>
 /// Running prefetch loops notice the removal at their next check and exit.
 /// </summary>
 public void StopReadAhead(string driveId,long? reader=null){lock(gate)foreach(var item in readers.Where(item=>item.Value.Drive.Id==driveId&&(reader==null||item.Key.Id==reader)).Select(item=>item.Key).ToArray())readers.Remove(item);}
 void ScheduleReadAhead(long id,Drive drive,string version,long length,long offset,int count){
  // Streams idle for three seconds or more are dropped first.
  lock(gate){if(disposed)return;foreach(var item in readers.Where(item=>Stopwatch.GetElapsedTime(item.Value.Time)>=TimeSpan.FromSeconds(3)).Select(item=>item.Key).ToArray())readers.Remove(item);
   // A read matches a stream of the same reader and version when it lies from 8 MiB behind to 32
   // MiB ahead of its position; the nearest wins, so larger seeks start a new stream.
   var match=readers.Where(item=>item.Key.Id==id&&item.Value.Version==version&&offset>=item.Value.Position-8*1024*1024&&offset<=item.Value.Position+32*1024*1024).OrderBy(item=>Math.Abs(offset-item.Value.Position)).FirstOrDefault();var state=match.Value;
   // A new stream has End zero, so it prefetches nothing until a later read matches it; the oldest
   // stream is evicted at 64.
   if(state==null){foreach(var item in readers.Where(item=>item.Key.Id==id&&(item.Value.Version!=version||Stopwatch.GetElapsedTime(item.Value.Time)>TimeSpan.FromMilliseconds(500))).Select(item=>item.Key).ToArray())readers.Remove(item);if(readers.Count>=64)readers.Remove(readers.MinBy(item=>item.Value.Time).Key);var stamp=Stopwatch.GetTimestamp();readers[(id,++nextStream)]=new(drive,version,length){Position=offset+count,Origin=offset,Time=stamp,Started=stamp};
    // Half the budget is shared by all streams: a 1 GiB budget with four streams caps each at 128
    // blocks.
    var share=budget/2/BlockSize/readers.Count;foreach(var active in readers.Values)active.End=Math.Min(active.End,active.Start+share);return;}
   var key=match.Key;
   // Start rounds Position up to the next whole block.
   state.Position=Math.Max(state.Position,offset+count);state.Time=Stopwatch.GetTimestamp();state.Start=(state.Position+BlockSize-1)/BlockSize;
   // The window is 32 blocks for the first half second, then ten seconds of observed rate clamped
   // to 32–128; 20 MiB read in 2 s gives 100 blocks.
   var elapsed=Stopwatch.GetElapsedTime(state.Started).TotalSeconds;var window=elapsed<.5?32L:Math.Clamp((long)((state.Position-state.Origin)/elapsed*10/BlockSize),32L,128L);
   // Next never falls below Start, so blocks behind the reader are not fetched.
   window=Math.Min(window,budget/2/BlockSize/readers.Count);state.End=Math.Min((length+BlockSize-1)/BlockSize,state.Start+window);state.Next=Math.Max(state.Next,state.Start);
   // At most one task per stream; Running is cleared in the task's finally so a later read can
   // restart it.
   if(state.Running||state.Next>=state.End||prefetchTasks.Count>=64)return;state.Running=true;
   // Each loop rechecks the stream is current and recent, claims all blocks up to End, fetching
   // single blocks until Start+32 and batches of up to eight beyond, then loops since End may have
   // grown.
   var plannedBlocks=state.End-state.Start;var task=Task.Run(async()=>{try{ClientLog.Write(configuration,"read_ahead_started",new{driveId=drive.Id,readerId=id,streamId=key.Stream,blocks=plannedBlocks});while(true){List<(long First,int Count)> batches=[];lock(gate){if(!readers.TryGetValue(key,out var current)||!ReferenceEquals(current,state)||Stopwatch.GetElapsedTime(state.Time)>=TimeSpan.FromSeconds(3))return;
     while(state.Next<state.End){var first=state.Next;var blockCount=first>state.Start+32?(int)Math.Min(8,state.End-first):1;state.Next+=blockCount;batches.Add((first,blockCount));}}if(batches.Count==0)return;await Task.WhenAll(batches.Select(batch=>PrefetchAsync(state,key,batch.First,batch.Count)));}}catch(RetiredReadAheadException){}catch(Exception exception){if(stopping.IsCancellationRequested)return;try{ClientLog.Write(configuration,"read_ahead_failed",new{type=exception.GetType().Name});}catch(Exception){}}finally{lock(gate)state.Running=false;}});
   prefetchTasks.Add(task);task.ContinueWith(completed=>{lock(gate)prefetchTasks.Remove(completed);},TaskScheduler.Default);
  }
 }
 async Task<byte[]> GetBlockAsync(Drive drive,string version,long length,long block,bool viewer,bool speculative=false,long? neededAt=null,Func<bool>? isNeeded=null)
 {
 var key=BlockKey(drive.Id,version,block);
 long currentGeneration;string pendingKey;PendingBlock work;
 lock(gate)
  {if(blocks.TryGetValue(key,out var node)){var expected=(int)Math.Min(BlockSize,length-block*BlockSize);if(verifiedKey==key&&verifiedData is{} data&&data.Length==expected){lru.Remove(node);
     lru.AddLast(node);return data;}var path=Path.Combine(Root,key+".block");byte[]? stored=null;try{stored=File.ReadAllBytes(path);}catch(FileNotFoundException){}
     // A disk hit must have the exact length and a matching leading hash, then moves to the lru
     // tail and becomes the verified copy.
     if(stored is not null&&stored.Length==expected+SHA256.HashSizeInBytes&&CryptographicOperations.FixedTimeEquals(stored.AsSpan(0,SHA256.HashSizeInBytes),SHA256.HashData(stored.AsSpan(SHA256.HashSizeInBytes)))){lru.Remove(node);lru.AddLast(node);verifiedKey=key;verifiedData=stored.AsSpan(SHA256.HashSizeInBytes).ToArray();return verifiedData;}
     // Missing or corrupt blocks are dropped from the index and downloaded again below.
     File.Delete(path);blocks.Remove(key);lru.Remove(node);bytes-=node.Value.Length;ClientLog.Write(configuration,"cache_block_invalid",new{missing=stored is null});}
   // The admission deadline is neededAt or ten seconds from now; the Lazy makes the download start
   // once however many callers share it.
   currentGeneration=generation;pendingKey=$"{currentGeneration}:{key}";work=pending.GetOrAdd(pendingKey,_=>{var admission=new DownloadScheduler.Admission(neededAt??Stopwatch.GetTimestamp()+10*Stopwatch.Frequency);return new(new(()=>DownloadAsync(drive,version,length,block,admission,1,isNeeded)),admission);});
   if(viewer&&!speculative)downloads.Promote(work.Admission);}
  if(viewer)viewerDownloads[drive.Id]=Stopwatch.GetTimestamp();
  // A foreground call whose shared download was retired removes that entry and retries without an
  // isNeeded check; TryRemove with the pair removes only this exact entry.
  try{var data=await work.Data.Value;if(viewer)viewerDownloads[drive.Id]=Stopwatch.GetTimestamp();StoreBlock(key,currentGeneration,data);return data;}catch(RetiredReadAheadException)when(!speculative){pending.TryRemove(new(pendingKey,work));return await GetBlockAsync(drive,version,length,block,viewer);}finally{pending.TryRemove(new(pendingKey,work));}
 }
 /// <summary>
 /// Yields 64 uppercase hex characters, matching the name check in the constructor.
 /// </summary>
 static string BlockKey(string driveId,string version,long block)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{driveId}|{version}|{block}")));
 void StoreBlock(string key,long expectedGeneration,byte[] data){
  lock(gate){if(generation!=expectedGeneration||blocks.ContainsKey(key))return;
  // Writing hash then data to .tmp and moving it means an interrupted write leaves only a .tmp,
  // removed at startup.
  var path=Path.Combine(Root,key+".block");using(var stream=new FileStream(path+".tmp",FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(SHA256.HashData(data));stream.Write(data);}
  File.Move(path+".tmp",path,true);blocks.Add(key,lru.AddLast((key,data.Length)));bytes+=data.Length;Trim();}
 }
 async Task PrefetchAsync(ReadAhead state,(long Id,long Stream) streamKey,long first,int count)
 {
  var drive=state.Drive;var version=state.Version;var length=state.Length;var keys=Enumerable.Range(0,count).Select(index=>BlockKey(drive.Id,version,first+index)).ToArray();
  long currentGeneration,neededAt;
  PendingBlock[]? work=null;
  // Evaluated inside DownloadAsync under gate, so a download is retired once the stream moves away
  // from this range.
  bool StillNeeded()=>readers.TryGetValue(streamKey,out var current)&&ReferenceEquals(current,state)&&Stopwatch.GetElapsedTime(state.Time)<TimeSpan.FromSeconds(3)&&first>=state.Start&&first+count<=state.End;
  lock(gate)
  {
   currentGeneration=generation;
   var elapsed=Math.Max(.001,Stopwatch.GetElapsedTime(state.Started).TotalSeconds);
   // Estimates when the reader reaches this block at its observed rate, floored at 1 MiB/s: 10 MiB
   // ahead at 5 MiB/s means two seconds after the last read.
   var rate=Math.Max(BlockSize,(state.Position-state.Origin)/elapsed);neededAt=state.Time+(long)((Math.Max(0,first*BlockSize-state.Position)/rate)*Stopwatch.Frequency);
   // One combined range request is used only when no block is cached or pending, then each
   // PendingBlock slices its mebibyte from the shared result.
   if(count>1&&keys.All(key=>!blocks.ContainsKey(key)&&!pending.ContainsKey($"{currentGeneration}:{key}")))
   {var admission=new DownloadScheduler.Admission(neededAt);var batch=new Lazy<Task<byte[]>>(()=>DownloadAsync(drive,version,length,first,admission,count,StillNeeded));work=Enumerable.Range(0,count).Select(index=>new PendingBlock(new(async()=>{var data=await batch.Value;var offset=index*BlockSize;return data.AsSpan(offset,Math.Min(BlockSize,data.Length-offset)).ToArray();}),admission)).ToArray();for(var index=0;index<count;index++)pending[$"{currentGeneration}:{keys[index]}"]=work[index];}
  }
  // Otherwise blocks are fetched one at a time as speculative reads, stopping once the stream no
  // longer wants them.
  if(work is null)
  {for(var index=0;index<count;index++){lock(gate)if(!readers.TryGetValue(streamKey,out var current)||!ReferenceEquals(current,state)||Stopwatch.GetElapsedTime(state.Time)>=TimeSpan.FromSeconds(3)||first+index<state.Start||first+index>=state.End)return;await GetBlockAsync(drive,version,length,first+index,true,true,neededAt,StillNeeded);}return;}
  try{viewerDownloads[drive.Id]=Stopwatch.GetTimestamp();var data=await Task.WhenAll(work.Select(item=>item.Data.Value));viewerDownloads[drive.Id]=Stopwatch.GetTimestamp();for(var index=0;index<count;index++)StoreBlock(keys[index],currentGeneration,data[index]);}finally{for(var index=0;index<count;index++)pending.TryRemove(new($"{currentGeneration}:{keys[index]}",work[index]));}
 }
 async Task<SignedRead> ReadUrlAsync(Drive drive,string version,long length){
  // Cached URLs are reused until 30 seconds before expiry.
  var key=drive.Id+":"+version;if(urls.TryGetValue(key,out var cached)&&cached.ExpiresAt>DateTimeOffset.UtcNow.AddSeconds(30))return cached;
  var lookup=urlLookups.GetOrAdd(key,_=>new(async()=>{if(urls.TryGetValue(key,out cached)&&cached.ExpiresAt>DateTimeOffset.UtcNow.AddSeconds(30))return cached;
   SignedRead read;
   // A proxy must still match its manifest id and byte size, since a rebuilt proxy would serve
   // different bytes.
   if(proxySources.TryGetValue(key,out var source)){var proxies=await api.PostAsync<EditingProxies>("/api/organizations/"+Uri.EscapeDataString(drive.OrganizationId)+"/storage/proxies",new{driveId=drive.Id,fileVersionIds=new[]{source}},stopping.Token);var proxy=proxies.Proxies.SingleOrDefault(value=>value.FileVersionId==source);if(proxy is null||proxy.Status!="ready"||proxy.Url is null||proxy.ExpiresAt is not {} expiresAt||proxy.ProxyManifestId!=version||proxy.ByteSize!=length)throw new IOException("This proxy was rebuilt or is unavailable. Reopen it to read its current version.");read=new(proxy.Url,expiresAt);}else read=(await api.GetAsync<ReadResponse>($"/api/organizations/{Uri.EscapeDataString(drive.OrganizationId)}/storage/versions/{Uri.EscapeDataString(version)}/read-url?driveId={Uri.EscapeDataString(drive.Id)}&disposition=attachment",stopping.Token)).Read;
   urls[key]=read;return read;}));
  // Removing the lookup after it finishes, even on failure, keeps errors from being cached.
  try{return await lookup.Value;}finally{urlLookups.TryRemove(new(key,lookup));}
 }
 async Task<byte[]> DownloadAsync(Drive drive,string version,long length,long block,DownloadScheduler.Admission admission,int count=1,Func<bool>? isNeeded=null)
 {
  // Finish always reports bytes delivered, zero on failure; other errors are logged and wrapped in
  // IOException, while retirement passes through.
  await downloads.StartAsync(admission,stopping.Token);var timer=Stopwatch.StartNew();long dataDelivered=0;
  // length 2,500,000, block 1 and count 8 request bytes 1,048,576 through 2,499,999.
  try{var first=block*BlockSize;var last=Math.Min(length-1,first+BlockSize*count-1);var key=drive.Id+":"+version;
   for(var attempt=0;attempt<2;attempt++)
   {
    // Retirement is checked only for admissions not marked Blocking, before and after fetching the
    // URL.
    lock(gate)if(!admission.Blocking&&isNeeded is not null&&!isNeeded())throw new RetiredReadAheadException();var read=await ReadUrlAsync(drive,version,length);
    // Plain http is accepted only for a loopback file URL while the API origin is also loopback.
    if(!Uri.TryCreate(read.Url,UriKind.Absolute,out var uri)||uri.Scheme!="https"&&(uri.Scheme!="http"||!uri.IsLoopback||!new Uri(configuration.ApiOrigin).IsLoopback))throw new IOException("Invalid signed file URL.");
    using var request=new HttpRequestMessage(HttpMethod.Get,uri);request.Headers.Range=new(first,last);
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);timeout.CancelAfter(TimeSpan.FromSeconds(15));
    lock(gate)if(!admission.Blocking&&isNeeded is not null&&!isNeeded())throw new RetiredReadAheadException();using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
    // On a first 401 or 403 the cached URL is evicted and one retry fetches a fresh one.
    if(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden&&attempt==0){urls.TryRemove(new(key,read));continue;}
    if(!response.IsSuccessStatusCode)throw new ApiException((int)response.StatusCode);
    // The total length must equal the expected size, so a file that changed since it was listed is
    // rejected.
    var range=response.Content.Headers.ContentRange;if(response.StatusCode!=HttpStatusCode.PartialContent||range?.From!=first||range.To!=last||range.Length!=length||range.Unit!="bytes")throw new IOException("The storage server did not return the requested byte range.");
    var data=new byte[checked((int)(last-first+1))];await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);
    // After filling the buffer, a one-byte probe rejects responses longer than the requested
    // range.
    await stream.ReadExactlyAsync(data,timeout.Token);if(await stream.ReadAsync(new byte[1],timeout.Token)!=0)throw new IOException("Oversized file block.");dataDelivered=data.Length;Interlocked.Add(ref downloaded,data.Length);ClientLog.Write(configuration,"range_downloaded",new{bytes=data.Length,elapsedMs=timer.ElapsedMilliseconds});return data;}
   throw new IOException("The signed file URL was rejected.");
  }catch(RetiredReadAheadException){throw;}catch(Exception exception){ClientLog.Write(configuration,"range_failed",new{type=exception.GetType().Name,elapsedMs=timer.ElapsedMilliseconds});throw new IOException("Could not download file bytes. Check your connection and Spools activity.",exception);}finally{downloads.Finish(admission,dataDelivered);}
 }
 /// <summary>
 /// Also drops the verified copy when its block is evicted, so it never outlives the file.
 /// </summary>
 void Trim(){while(bytes>budget&&lru.First is {} node){File.Delete(Path.Combine(Root,node.Value.Key+".block"));if(verifiedKey==node.Value.Key){verifiedKey=null;verifiedData=null;}blocks.Remove(node.Value.Key);lru.RemoveFirst();bytes-=node.Value.Length;}}
 bool disposed;
 /// <summary>
 /// Cancellation precedes the wait so running prefetches abort instead of finishing their
 /// downloads.
 /// </summary>
 public void Dispose(){Task[] running;lock(gate){disposed=true;readers.Clear();verifiedKey=null;verifiedData=null;running=prefetchTasks.ToArray();}stopping.Cancel();http.Dispose();Task.WhenAll(running).GetAwaiter().GetResult();stopping.Dispose();}
 /// <summary>
 /// Position is the byte after the furthest read, Origin the first read's offset, Time the last
 /// read and Started creation; Start, Next and End are block indexes with End exclusive.
 /// </summary>
 sealed class ReadAhead(Drive drive,string version,long length){public long Position,Time,Started,Origin,Start,Next,End;public bool Running;public Drive Drive{get;}=drive;public string Version{get;}=version;public long Length{get;}=length;}
 sealed record SignedRead(string Url,DateTimeOffset ExpiresAt);sealed record ReadResponse(SignedRead Read);
 /// <summary>
 /// Derives from OperationCanceledException so read-ahead retirement is treated as cancellation.
 /// </summary>
 sealed record PendingBlock(Lazy<Task<byte[]>> Data,DownloadScheduler.Admission Admission);sealed class RetiredReadAheadException:OperationCanceledException{public RetiredReadAheadException(){}}
}
