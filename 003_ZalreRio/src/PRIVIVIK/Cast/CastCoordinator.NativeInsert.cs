/*
 * Inserts the entry bound to a selected native playback row into the speaker queue just after the
 * current receiver item. Checks and state changes happen under both locks. The insert starts under
 * the dispatch lock alone. If the speaker refuses it, the pending entry is rolled back, but only
 * while that session is still current.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast {
public sealed partial class CastCoordinator {
  /// <summary>
  /// The item after the current one must already have a receiver id, or the position counts as
  /// unconfirmed. before is null when the current item is last, for example current at index 2 of 3
  /// items. The failure counter resets only when the pending list was empty.
  /// </summary>
  public async Task QueueNativeInsertAfterSelectedAsync(CastSession session,StartClock clock,NativePlaybackSelection target){Task c=null;CastItem sent=null;int? before=null;lock(_selectionDispatch){lock(_lock){RequireNativeSessionLocked(session);RequireNativePlaybackModeLocked();if(NativePlayExpiredLocked(clock))throw NativePlayExpired("inserting MusicBee's entry on the speaker");if(_nativeObservation.Observation!=target.Observation||!_nativeByPhysical.TryGetValue(target.PhysicalIndex,out NativeBinding binding)||!ReferenceEquals(binding,target.Binding)||binding.ReceiverToken!=null)throw new CastQueueCommandException("CAST_NATIVE_QUEUE_CHANGED","MusicBee's selected row changed before insertion.");int at=_items.FindIndex(i=>i.ReceiverItemId==_curId);if(at<0||(at+1<_items.Count&&_items[at+1].ReceiverItemId==null))throw new CastQueueCommandException("CAST_NATIVE_NOT_READY","The speaker's insertion point is not confirmed.");before=at+1>=_items.Count?null:_items[at+1].ReceiverItemId;sent=CopyForNewReceiverOccurrence(binding.Metadata);binding.Metadata=sent;binding.ReceiverToken=sent.ReceiverOccurrenceToken;binding.NativePlaybackInsertion=true;target.ContentId=sent.StreamUrl;_nativeByContent[sent.StreamUrl]=binding;if(_pendingInserts.Count==0)_pendingAskFailures=0;_pendingInserts.Add(sent);}_log("cast: native Play Now inserts exact row="+target.PhysicalIndex+" once");c=session.QueueInsertAsync(new List<CastItem>{sent},before,0);}try{await c.ConfigureAwait(false);}catch(CastRefusedException){lock(_lock){if(ReferenceEquals(session,_session)){_pendingInserts.Remove(sent);ResetAbsentNativePlaybackLocked(sent);}}throw;}}
}
}
