/*
 * Brings the receiver's queue in line with a read of it. First it may trim played items off the
 * front of the receiver's history. Then it works out the desired list and sends removals, inserts
 * and reorders, for up to three rounds, until the computed diff is empty. The session and its
 * state live under _lock and are rechecked after every await, because the cast can end or move on
 * while a call is out. A changed anchor or controller revision sets _dirty and returns early. The
 * result is true when a trim or send changed the receiver, or when Converged reports a delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
	public sealed partial class CastCoordinator
	{
		/// <summary>
		/// A non-null controllerRevision makes read itself the desired list, with its first entry
		/// taken as the current item; otherwise DesiredLocked derives the list from read and the
		/// local items.
		/// </summary>
		private async Task<bool> ReconcileReadAsync(CastSession session, List<CastItem> read, bool anchored, int anchorId, long? controllerRevision = null)
		{
			List<CastItem> played = null;
			lock (this._lock)
			{
				if (session != this._session || this._items == null)
				{
					throw new InvalidOperationException("the cast ended during the mirror");
				}
				// An anchored read is only valid while the receiver's current id still equals
				// anchorId; otherwise the pass is dropped and _dirty asks for another one.
				if (anchored && this._curId != anchorId)
				{
					this._dirty = true;
					this._log("cast mirror: the receiver moved on during the read; another pass");
					return false;
				}
				int current = this._items.FindIndex((CastItem i) => i.ReceiverItemId == new int?(this._curId));
				// Nothing is trimmed when the current item is not in the local list or trimming
				// was switched off by an earlier refusal.
				int num = ((current < 0 || this._trimOff) ? 0 : this.TrimCountLocked(read, anchored, current));
				if (num > 0)
				{
					List<CastItem> list = this._items.GetRange(0, num);
					// The trim removes by receiver id, so it goes ahead only if every played item
					// has one.
					if (list.TrueForAll((CastItem i) => i.ReceiverItemId != null))
					{
						played = list;
					}
					else
					{
						this._log("cast mirror: " + list.Count.ToString() + " played item(s) to trim carry no receiver id; not trimmed this pass");
					}
				}
			}
			bool trimApplied = false;
			if (played != null)
			{
				// The ids are copied out before the await, and the lock is not held across the
				// remove call.
				List<int> trim = played.ConvertAll<int>((CastItem i) => i.ReceiverItemId.Value);
				this._log(string.Concat(new object[]
				{
					"cast mirror: trimming ",
					trim.Count,
					" played item(s) from the receiver's history"
				}));
				bool trimTaken = false;
				try
				{
					await session.QueueRemoveAsync(trim).ConfigureAwait(false);
				}
				catch (CastRefusedException ex) when (CastCoordinator.TrimNotTakenJustThen(ex) != null)
				{
					trimTaken = true;
					this._log("cast mirror: the receiver could not take the history trim in its current state (" + CastCoordinator.TrimNotTakenJustThen(ex) + "); not trimmed this pass");
				}
				catch (CastRefusedException refusal)
				{
					trimTaken = true;
					lock (this._lock)
					{
						if (session != this._session || this._items == null)
						{
							throw new InvalidOperationException("the cast ended during the mirror");
						}
						this._trimOff = true;
					}
					this._log("cast mirror: the receiver refused the history trim; trimming is off for this cast (" + refusal.Message + ")");
				}
				catch (Exception)
				{
					lock (this._lock)
					{
						if (session == this._session)
						{
							this._trimUnknown = played;
						}
					}
					throw;
				}
				if (!trimTaken)
				{
					trimApplied = true;
					// After a confirmed trim, the items are counted and dropped from the local
					// list by receiver id.
					HashSet<int> gone = new HashSet<int>(trim);
					lock (this._lock)
					{
						if (session != this._session || this._items == null)
						{
							throw new InvalidOperationException("the cast ended during the mirror");
						}
						this.CountTrimmedLocked(played);
						this.SyncLocked(session, null, delegate(List<CastItem> l)
						{
							l.RemoveAll((CastItem i) => i.ReceiverItemId != null && gone.Contains(i.ReceiverItemId.Value));
						}, null);
					}
				}
			}
			List<CastItem> desiredFull;
			List<CastItem> desired;
			bool desiredIsFull;
			CastItem currentItem;
			int full;
			int num2;
			lock (this._lock)
			{
				if (session != this._session || this._items == null)
				{
					throw new InvalidOperationException("the cast ended during the mirror");
				}
				// The trim awaited, so the anchor is checked again before the desired list is
				// built.
				if (anchored && this._curId != anchorId)
				{
					this._dirty = true;
					this._log("cast mirror: the receiver moved on during the trim; another pass");
					return trimApplied;
				}
				int current = this._items.FindIndex((CastItem i) => i.ReceiverItemId == new int?(this._curId));
				if (controllerRevision != null)
				{
					// A controller read is only valid for the revision it was made for; a newer
					// command snapshot makes it stale.
					if (this._commands.Snapshot.Revision != controllerRevision.Value)
					{
						this._dirty = true;
						return trimApplied;
					}
					desiredFull = read;
					desired = read.Skip(1).ToList<CastItem>();
					desiredIsFull = true;
					currentItem = null;
				}
				else
				{
					desiredFull = this.DesiredLocked(read, anchored, current, out desired, out desiredIsFull, out currentItem);
				}
				// For example, 10 items after the current one with 4 cut by CutLocked to stay
				// under RetainedBytesMax logs 6 sent and 4 left for later.
				full = ((desired != null) ? desired.Count : 0);
				num2 = ((desired != null) ? this.CutLocked(ref desiredFull, desired, current) : 0);
				full -= num2;
			}
			if (num2 > 0)
			{
				this._log(string.Concat(new object[]
				{
					"cast mirror: the receiver's list would pass ",
					RetainedBytesMax,
					" bytes; ",
					full,
					" item(s) after the current one, ",
					num2,
					" left for later"
				}));
			}
			// The handler receives a list converted through Copy, not desiredFull itself.
			Action<IReadOnlyList<CastItem>> action = this.MirrorDesired;
			if (action != null)
			{
				action(desiredFull.ConvertAll<CastItem>(new Converter<CastItem, CastItem>(CastCoordinator.Copy)));
			}
			for (int round = 1; round <= 3; round++)
			{
				// A null diff ends the pass; the result still reports true if an earlier round or
				// the trim changed the receiver.
				CastQueueDiff.Ops ops = this.Compute(session, desiredFull, desiredIsFull, controllerRevision);
				if (ops == null)
				{
					return round > 1 || trimApplied;
				}
				if (ops.IsEmpty)
				{
					this._log((round == 1) ? "cast mirror: in sync; nothing sent" : ("cast mirror: converged in " + (round - 1).ToString() + " round(s)"));
					// Converged is told the list is full only when it came from DesiredLocked
					// rather than from a controller read.
					bool delivered = this.Converged(session, desiredFull, !controllerRevision.HasValue && desiredIsFull, currentItem);
					return round > 1 || trimApplied || delivered;
				}
				// Removals go first, and the local list drops the removed ids once the call
				// returns.
				if (ops.RemoveItemIds.Count > 0)
				{
					this._log("cast mirror: removing " + string.Join<int>(",", ops.RemoveItemIds));
					await session.QueueRemoveAsync(ops.RemoveItemIds).ConfigureAwait(false);
					HashSet<int> removed = new HashSet<int>(ops.RemoveItemIds);
					this.Sync(session, null, delegate(List<CastItem> l)
					{
						l.RemoveAll((CastItem i) => i.ReceiverItemId != null && removed.Contains(i.ReceiverItemId.Value));
					}, null);
				}
				if (ops.Inserts.Count > 0)
				{
					// Inserts are sent as new occurrences, in batches sized by InsertBatchBytes,
					// each placed before the same item id, or at the end when it is null.
					List<CastItem> everything = ops.Inserts.ConvertAll<CastItem>(new Converter<CastItem, CastItem>(CastCoordinator.CopyForNewReceiverOccurrence));
					int? before = ops.InsertBeforeItemId;
					List<List<CastItem>> chunks = CastSession.Chunk(everything, this.InsertBatchBytes);
					this._log(string.Concat(new object[]
					{
						"cast mirror: inserting ",
						everything.Count,
						" item(s) before ",
						(before == null) ? "the end" : before.Value.ToString(),
						(chunks.Count > 1) ? (" in " + chunks.Count.ToString() + " batches") : ""
					}));
					foreach (List<CastItem> batch in chunks)
					{
						lock (this._lock)
						{
							if (session != this._session || this._items == null)
							{
								throw new InvalidOperationException("the cast ended during the mirror");
							}
							// Each batch goes into _pendingInserts before it is sent. A refusal
							// takes it out again; any other failure leaves it there for later
							// readback.
							if (this._pendingInserts.Count == 0)
							{
								this._pendingAskFailures = 0;
							}
							if (controllerRevision != null)
							{
								this.RegisterControllerInsertLocked(batch);
							}
							this._pendingInserts.AddRange(batch);
						}
						try
						{
							await session.QueueInsertAsync(batch, before, null).ConfigureAwait(false);
						}
						catch (CastRefusedException)
						{
							lock (this._lock)
							{
								foreach (CastItem item in batch)
								{
									this._pendingInserts.Remove(item);
								}
							}
							throw;
						}
						catch
						{
							this._log("cast mirror: an insert has no confirmed outcome; its occurrences are retained for readback before further changes");
							throw;
						}
						// Puts the batch before the item holding id `before`, or at the end when
						// that id is absent or null.
						Action<List<CastItem>> takeTheIds = delegate(List<CastItem> l)
						{
							int at = (before == null) ? -1 : l.FindIndex((CastItem i) => i.ReceiverItemId == before);
							l.InsertRange((at < 0) ? l.Count : at, batch);
						};
						lock (this._lock)
						{
							this.ClearHeldIdsLocked(batch);
						}
						// Items still without an id after the insert answer cause a separate ask
						// for the receiver's items.
						if (batch.Exists((CastItem i) => i.ReceiverItemId == null))
						{
							lock (this._lock)
							{
								this._idsAsked = true;
							}
							AskedQueue asked = null;
							string failure = null;
							bool covered = session.Last != null && session.Last.Items != null;
							try
							{
								asked = await this.AskForItemsAsync(session, covered ? "cast mirror: the insert's answer did not list every inserted item; asking for the ids" : null, null).ConfigureAwait(false);
							}
							catch (Exception e)
							{
								failure = e.Message;
							}
							lock (this._lock)
							{
								if (session != this._session || this._items == null)
								{
									throw new InvalidOperationException("the cast ended during the mirror");
								}
								if (asked != null)
								{
									asked = this.ResolveBlanksLocked(session, asked, batch, takeTheIds);
								}
								string problem = ((asked != null) ? CastCoordinator.PartialAnswer(asked) : null);
								// When the ids can't be learned, the batch still goes into the
								// local list, but every receiver id is cleared and an error is
								// set. Returning true here stops all further sends until a status
								// supplies the ids.
								if (asked == null || problem != null || !this.BatchMatchesLocked(batch, asked.Items))
								{
									List<CastItem> list2 = new List<CastItem>(this._items);
									takeTheIds(list2);
									foreach (CastItem castItem in list2)
									{
										castItem.ReceiverItemId = null;
									}
									this._items = list2;
									this._idsAsked = false;
									string what = ((failure != null) ? ("asking for their ids failed (" + failure + ")") : ((problem != null) ? ("the receiver's answer " + problem) : "the receiver's answer carried no usable contentId"));
									this._log(string.Concat(new object[]
									{
										"cast mirror: ",
										batch.Count,
										" item(s) inserted, but ",
										what,
										"; the queue's ids are forgotten and nothing more is sent until a status gives them"
									}));
									this.SetIdsErrorLocked("the receiver did not give the inserted items' ids: " + what + "; MusicBee edits are not mirrored until it does");
									return true;
								}
								this.SyncLocked(session, batch, takeTheIds, asked.Items);
								this.ClearIdsErrorLocked();
							}
							this.LogFolded(asked.Items);
						}
						else
						{
							this.Sync(session, batch, takeTheIds, null);
						}
						// Even after a successful sync, any item left without an id is treated as
						// a failed insert.
						if (batch.Exists((CastItem i) => i.ReceiverItemId == null))
						{
							throw new InvalidOperationException("the receiver's answer to QUEUE_INSERT assigned no item ids");
						}
					}
					// Inserts shift positions, so the diff is computed again before any reorder.
					ops = this.Compute(session, desiredFull, desiredIsFull, controllerRevision);
					if (ops == null)
					{
						return true;
					}
				}
				if (ops.ReorderNeeded)
				{
					var order = ops.DesiredOrderItemIds;
					this._log("cast mirror: reordering " + string.Join<int>(",", order));
					await session.QueueReorderAsync(order, null).ConfigureAwait(false);
					this.Sync(session, null, delegate(List<CastItem> l)
					{
						List<int> positions = order.ToList<int>();
						// Sorting is stable. Items without an id go last. An id missing from order
						// gets IndexOf -1 and sorts first, e.g. order [7,3] on [3, 9, no id, 7]
						// gives [9, 7, 3, no id].
						List<CastItem> sorted = l.OrderBy((CastItem i) => (i.ReceiverItemId == null) ? int.MaxValue : positions.IndexOf(i.ReceiverItemId.Value)).ToList<CastItem>();
						l.Clear();
						l.AddRange(sorted);
					}, null);
				}
			}
			// After the third round, one last diff decides between convergence and giving up with
			// an exception.
			CastQueueDiff.Ops ops2 = this.Compute(session, desiredFull, desiredIsFull, controllerRevision);
			if (ops2 == null)
			{
				return true;
			}
			if (ops2.IsEmpty)
			{
				this._log("cast mirror: converged in 3 round(s)");
				this.Converged(session, desiredFull, !controllerRevision.HasValue && desiredIsFull, currentItem);
				return true;
			}
			this._log("cast mirror: still out of sync after 3 rounds; stopping");
			throw new InvalidOperationException("the receiver's queue did not converge in 3 rounds");
		}
	}
}
