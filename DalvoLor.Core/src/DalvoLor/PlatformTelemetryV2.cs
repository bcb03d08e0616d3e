/*
 * Turns an upload response into per-event outcomes and keeps a per-account queue of usage events
 * on disk, encrypted for the current Windows user. Add enqueues an event. FlushAsync takes up to
 * 100 due events and sends them through the supplied delegate. It then uses the receipt to move
 * each event into the delivered or rejected id lists, or to schedule a retry with backoff. All
 * changes to state and owner happen under one lock and are persisted by Save, and the queue
 * switches to whichever account a call names, loading that account's journal. A null receipt, from
 * an unparseable response or a thrown send, counts as failure for the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoLor {
    // The usage receipt is the only part of the upload response that may
    // authorise local deletion. Response partitions alone cannot distinguish a
    // partially processed batch after the service applies its size limit.
    public sealed class PlatformUsageReceipt {
        private readonly HashSet<string> delivered;
        private readonly HashSet<string> rejected;
        private PlatformUsageReceipt(HashSet<string> delivered, HashSet<string> rejected) {
            this.delivered = delivered;
            this.rejected = rejected;
        }
        public bool IsDelivered(string id) { return delivered.Contains(id); }
        public bool IsRejected(string id) { return rejected.Contains(id); }

        // Every submitted event must be represented exactly once. This keeps older
        // summary-only service responses from deleting telemetry whose per-event
        // outcome is still unknown.
        public static PlatformUsageReceipt Parse(Dictionary<string,object> response,List<PlatformUsageEvent> events) {
            // Returning null means no per-event outcome is known, and FlushAsync then retries
            // every event in the batch.
            if(response==null||events==null)return null;
            Func<string,int,int> count=(key,max)=>{
                object v;
                // Yields the count only when it is a boxed int between 0 and the number of events;
                // otherwise -1.
                return response.TryGetValue(key,out v)&&v is int c&&c>=0&&c<=max?c:-1;
            };
            int accepted=count("accepted",events.Count),dup=count("duplicates",events.Count),skip=count("skipped",events.Count);
            object raw;
            // The three counts must sum exactly to the event count, and "rejected" must be a
            // non-string enumerable. For example, 3 events with accepted 2, duplicates 0 and
            // skipped 1 passes this check.
            if(accepted<0||dup<0||skip<0|| checked(accepted+dup+skip)!=events.Count ||!response.TryGetValue("rejected",out raw)||!(raw is System.Collections.IEnumerable rejectedValues)||raw is string){
                return null;
            }
            var rejectIndices=new HashSet<int>();
            // Each rejected entry must be an int index in range and appear only once. A non-int,
            // out-of-range or repeated entry makes the whole receipt null.
            foreach(object v in rejectedValues)if(v is int i&&i>=0&&i<events.Count&&rejectIndices.Add(i)) continue;else return null;
            // The number of distinct rejected indexes must equal "skipped". With skipped 1 and
            // rejected [2], event 2 is rejected, and events 0 and 1 count as delivered whether
            // they were accepted or duplicates.
            if(rejectIndices.Count!=skip){return null;}
            var delivered=new HashSet<string>(StringComparer.Ordinal);
            var rejected=new HashSet<string>(StringComparer.Ordinal);
            for(int i=0;i<events.Count;i++) (rejectIndices.Contains(i)?rejected:delivered).Add(events[i].eventId);
            // An overlap arises when the same eventId sits at both a rejected and a non-rejected
            // index. Its outcome is then ambiguous, so the receipt is null.
            return delivered.Overlaps(rejected)?null:new PlatformUsageReceipt(delivered,rejected);
        }
    }
    // Durable local buffer for product usage/error events. It only removes
    // events after the store reports them accepted, duplicate, or rejected.
    // Transport failures keep the bounded queue and back off exponentially.
    public sealed class PlatformUsageBuffer {
        /// <summary>
        /// Attempts and NextAttempt drive the backoff. A new item's NextAttempt is
        /// DateTime.MinValue, so it is due immediately.
        /// </summary>
        public sealed class Pending {
            public PlatformUsageEvent Event{get;set;}=new PlatformUsageEvent();
            public int Attempts{get;set;}
            public DateTime NextAttempt{get;set;}
        }
        /// <summary>
        /// The serialized journal contents. Delivered and Rejected keep at most 2048 recent ids so
        /// a re-added event is not queued again, while the long counters are cumulative totals.
        /// </summary>
        public sealed class Snapshot {
            public string AccountId{get;set;}="";
            public List<Pending> Items{get;set;}=new List<Pending>();
            public List<string> Delivered{get;set;}=new List<string>();
            public List<string> Rejected{get;set;}=new List<string>();
            public long Dropped{get;set;}
            public long RejectedCount{get;set;}
            public long DeliveredCount{get;set;}
            public long RetryCount{get;set;}
        }
        private readonly string directory; private readonly Func<DateTime> clock;
        /// <summary>
        /// sending is a 0/1 flag set with Interlocked so only one flush runs at a time. gate guards
        /// state and owner.
        /// </summary>
        private int sending; private readonly object gate=new object();
        private Snapshot state=new Snapshot(); private string owner="";
        public PlatformUsageBuffer(string directory=null,Func<DateTime> clock=null){this.directory=directory;this.clock=clock??(()=>DateTime.UtcNow);}
        public int Count { get { lock(gate) return state.Items.Count; } }
        /// <summary>
        /// The file name is derived from the owner, so each account has its own journal. Callers
        /// check directory for null before using it.
        /// </summary>
        private string Journal => System.IO.Path.Combine(directory,PlatformUsageContract.ReceiptEventId("account","telemetry-v2",owner)+".dat");
        private bool Save(){
            // With no directory or no owner, nothing is persisted and success is reported.
            if(directory==null||owner.Length==0)return true;string tmp=Journal+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{
                System.IO.Directory.CreateDirectory(directory);
                var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
                byte[] plain=System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(state));
                byte[] payload=System.Security.Cryptography.ProtectedData.Protect(plain,null,System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Writes a uniquely named temp file, flushes it to disk, then replaces or moves it
                // over the journal, so the journal holds either the old or the new contents. On
                // failure the temp file is deleted and false is returned.
                using(var stream=new System.IO.FileStream(tmp,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){
                    stream.Write(payload,0,payload.Length);
                    stream.Flush(true);
                }
                if(System.IO.File.Exists(Journal)) System.IO.File.Replace(tmp,Journal,null);
                else System.IO.File.Move(tmp,Journal);
                return true;
            }catch{try{if(System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp);}catch{} return false;}
        }
        private void ChangeOwner(string account){
            if(owner==account)return;
            // Switching accounts never discards the previous account's independent queue.
            Save();
            owner=account;state=new Snapshot{AccountId=account};
            if(directory==null||owner.Length==0||!System.IO.File.Exists(Journal))return;
            try{
                var info=new System.IO.FileInfo(Journal);
                // A journal larger than 4 MiB is treated as corrupt.
                if(info.Length>4L*1024*1024)throw new System.IO.InvalidDataException();
                byte[] protectedBytes=System.IO.File.ReadAllBytes(Journal);
                byte[] plain=System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes,null,System.Security.Cryptography.DataProtectionScope.CurrentUser);
                state=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Snapshot>(System.Text.Encoding.UTF8.GetString(plain))??new Snapshot();
                // A snapshot for another account, with missing lists, or over the size limits is
                // treated as corrupt.
                if(state.AccountId!=account||state.Items==null||state.Delivered==null||state.Rejected==null||state.Items.Count>512||state.Delivered.Count>2048||state.Rejected.Count>2048)throw new System.IO.InvalidDataException();
                Prune();
            }catch{
                // Any load failure starts an empty queue with Dropped set to 1. The file is then
                // renamed aside with a ".corrupt." suffix so it is not read again.
                state=new Snapshot{AccountId=account,Dropped=1};
                try{System.IO.File.Move(Journal,Journal+".corrupt."+Guid.NewGuid().ToString("N"));}catch{}
            }
        }
        /// <summary>
        /// Removes null items and events no longer valid at the current clock time, adding them to
        /// the dropped total.
        /// </summary>
        private void Prune(){int removed=state.Items.RemoveAll(item=>item?.Event==null||!PlatformUsageContract.IsValid(item.Event,new DateTimeOffset(clock(),TimeSpan.Zero)));state.Dropped+=removed;}
        public bool Add(string account,PlatformUsageEvent item){
            if(string.IsNullOrWhiteSpace(account)||!PlatformUsageContract.IsValid(item,new DateTimeOffset(clock(),TimeSpan.Zero)))return false;
            // A previously rejected id returns false. An id already pending or delivered is not
            // queued again, and the call returns Save's result. When the queue already holds 512
            // items, the event counts as dropped and false is returned.
            lock(gate){ChangeOwner(account);Prune();if(state.Rejected.Contains(item.eventId))return false;if(state.Items.Any(row=>row.Event.eventId==item.eventId)||state.Delivered.Contains(item.eventId))return Save();if(state.Items.Count>=512){state.Dropped++;Save();return false;}state.Items.Add(new Pending{Event=item});return Save();}
        }
        public string[] Delivered(string account,IEnumerable<string> ids){
            lock(gate){ChangeOwner(account);return ids.Where(id=>state.Delivered.Contains(id)).ToArray();}
        }
        public string[] Rejected(string account,IEnumerable<string> ids){
            lock(gate){ChangeOwner(account);return ids.Where(id=>state.Rejected.Contains(id)).ToArray();}
        }
        public Dictionary<string,long> Health(string account){
            // Age runs from the earliest occurredAt to now, floored at 0. Every value is clamped
            // to int.MaxValue.
            lock(gate){ChangeOwner(account);Prune();long age=state.Items.Count==0?0:Math.Max(0,(long)(clock()-state.Items.Min(row=>DateTimeOffset.Parse(row.Event.occurredAt).UtcDateTime)).TotalSeconds);return new Dictionary<string,long>{["pending"]=state.Items.Count,["dropped"]=Math.Min(2147483647L,state.Dropped),["rejected"]=Math.Min(2147483647L,state.RejectedCount),["delivered"]=Math.Min(2147483647L,state.DeliveredCount),["oldestAgeSeconds"]=Math.Min(2147483647L,age),["retryCount"]=Math.Min(2147483647L,state.RetryCount)};}
        }
        public async System.Threading.Tasks.Task FlushAsync(Func<string> currentAccount,Func<string,List<PlatformUsageEvent>,System.Threading.CancellationToken,System.Threading.Tasks.Task<PlatformUsageReceipt>> send,System.Threading.CancellationToken cancellation){
            // A flush already in progress makes this call return at once.
            if(System.Threading.Interlocked.Exchange(ref sending,1)!=0)return;
            try{
                string account=currentAccount();if(account.Length==0)return;
                List<Pending> batch;
                // The batch is taken under the lock and sent outside it, so Add is not blocked
                // during the send.
                lock(gate){ChangeOwner(account);Prune();batch=state.Items.Where(item=>item.NextAttempt<=clock()).Take(100).ToList();Save();}
                if(batch.Count==0||currentAccount()!=account)return;
                PlatformUsageReceipt receipt=null;
                try{
                    receipt=await send(account,batch.Select(row=>row.Event).ToList(),cancellation).ConfigureAwait(false);
                }catch{/* transport failure keeps the durable queue */}
                lock(gate){
                    // If the account changed during the send, the results are discarded. The
                    // events stay pending in the old account's journal with no attempt counted.
                    if(currentAccount()!=account||owner!=account)return;
                    foreach(var sent in batch){
                        // Items can be removed while the send runs, so each is looked up again by
                        // id.
                        var current=state.Items.FirstOrDefault(row=>row.Event.eventId==sent.Event.eventId);
                        if(current==null)continue;
                        if(receipt?.IsDelivered(current.Event.eventId)==true){state.Items.Remove(current);state.Delivered.Add(current.Event.eventId);state.DeliveredCount++;}
                        else if(receipt?.IsRejected(current.Event.eventId)==true){state.Items.Remove(current);state.Rejected.Add(current.Event.eventId);state.RejectedCount++;}
                        else{current.Attempts=Math.Min(20,current.Attempts+1);state.RetryCount++;current.NextAttempt=clock().AddSeconds(Math.Min(3600,15*Math.Pow(2,current.Attempts)));}
                    }
                    // Trims from the front, which drops the oldest ids and keeps the newest 2048.
                    if(state.Delivered.Count>2048)state.Delivered.RemoveRange(0,state.Delivered.Count-2048);
                    if(state.Rejected.Count>2048)state.Rejected.RemoveRange(0,state.Rejected.Count-2048);
                    Save();
                }
            }finally{System.Threading.Volatile.Write(ref sending,0);}
        }
    }
}
