/*
 * Keeps per-connection snapshot state for "update from previous" component traffic. Each (entity,
 * component) pair has a promoted base block and pending dirty blocks keyed by delta sequence.
 * SetDirty and CreateDirtyComponent queue pending blocks, encoding or decoding their bytes against
 * the base with CalculateDelta. SetAck and RecordSentBase record which deltas the peer
 * acknowledged and which base each delta was sent against. GetNewBase uses those records to find
 * how far the base can move, and Promote then folds the newest qualifying dirty blocks into the
 * base and prunes older records. Public members that touch the collections or sequence counters
 * take stateLock first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Common;

namespace Server76.Logic.Data.Snapshots
{
    public  class FromPreviousProcessor
    {
        /// <summary>
        /// Used by ShouldRemoveDirty in acked-only promotion: an unacknowledged dirty entry at
        /// sequence 100 is kept until the new base reaches 196, then dropped.
        /// </summary>
        private const uint UnackedComponentRetryDelay = 96u;

        // Dictionary indexed by DeltaSequence then EntityId then ComponentId for easier cleanup
        private readonly Dictionary<(uint deltaSequence, uint entityId, uint componentId), ComponentBlock> dirtyComponents = new ();
        /// <summary>
        /// Counts how many distinct delta sequences hold a dirty block for each pair, so HasPending
        /// is a key lookup instead of a scan; only AddDirty and RemoveDirty may change it, or it
        /// drifts from dirtyComponents.
        /// </summary>
        private readonly Dictionary<(uint entityId, uint componentId), int> dirtyKeyCounts = new();
        /// <summary>
        /// Promoted blocks per pair; outgoing deltas are encoded against these bytes and incoming
        /// compressed updates are decoded against them.
        /// </summary>
        private readonly Dictionary<(uint entityId, uint componentId), ComponentBlock> baseComponents = new();
        /// <summary>
        /// Sequences passed to RegisterReceived; SetAck() reads them to build AckBits, and
        /// PurgeOldDelta drops those at or below BaseSequence.
        /// </summary>
        private readonly SortedSet<uint> receivedDeltas = new();
        /// <summary>
        /// Only holds sequences in (BaseSequence, DeltaSequence], see AddAckedDelta; sorted so
        /// GetNewBase can walk it from the highest value down.
        /// </summary>
        private readonly SortedSet<uint> ackedDeltas = new();
        /// <summary>
        /// Sent delta sequence mapped to the base sequence it was built against; GetNewBase chains
        /// through these entries.
        /// </summary>
        private readonly Dictionary<uint, uint> sentDeltaBases = new();

        public string Identifier { get; private set; } = "Unknown";

        /// <summary>
        /// Holds the BaseSequence value from before the most recent Promote.
        /// </summary>
        public uint LastBaseSequence { get; private set; } = 0;
        public uint BaseSequence { get; private set; } = 0u;
        /// <summary>
        /// SetDirty and CreateDirtyComponent reject sequences below this value; IncrementDelta and
        /// Promote advance it.
        /// </summary>
        public uint DeltaSequence { get; private set; } = 0u;
        public byte[] SavedBytes { get; set; } = null;
        public bool IsStoredBuffer { get; set; } = false;

        /// <summary>
        /// Highest lastAck accepted by SetAck(int, uint); AckBits comes either from that call or
        /// from SetAck().
        /// </summary>
        public int LastAck { get; private set; }
        public uint AckBits { get; private set; } = 0;
        /// <summary>
        /// Monitor locks are reentrant, which lets Delete call Remove and SetAck() call
        /// PurgeOldDelta and HasSeenDeltaSequence while already holding this lock. The private
        /// helpers expect the caller to hold it.
        /// </summary>
        private readonly object stateLock = new();

        public FromPreviousProcessor(string identifier)
        {
            Identifier = identifier;
        }

        /// <summary>
        /// Checks promoted state only; a pair that exists only as a pending dirty block returns
        /// false.
        /// </summary>
        public bool HasEntity(uint entityId, uint componentId)
        {
            lock (stateLock)
            {
                return baseComponents.ContainsKey((entityId, componentId));
            }
        }

        public bool HasPending(uint entityId, uint componentId)
        {
            lock (stateLock)
            {
                return dirtyKeyCounts.ContainsKey((entityId, componentId));
            }
        }

        public bool HasBaseOrPending(uint entityId, uint componentId)
        {
            var key = (entityId, componentId);
            // Both lookups run under one lock so they see the same state.
            lock (stateLock)
            {
                return baseComponents.ContainsKey(key) || dirtyKeyCounts.ContainsKey(key);
            }
        }

        /// <summary>
        /// The count for a pair rises only when the full (sequence, entity, component) key is new;
        /// storing again at the same sequence replaces the block without counting twice. Blocks at
        /// sequences 5 and 6 for one pair give a count of 2.
        /// </summary>
        private void AddDirty((uint deltaSequence, uint entityId, uint componentId) key, ComponentBlock block)
        {
            if (!dirtyComponents.ContainsKey(key))
            {
                var entityComponent = (key.entityId, key.componentId);
                dirtyKeyCounts[entityComponent] = dirtyKeyCounts.TryGetValue(entityComponent, out var count) ? count + 1 : 1;
            }

            dirtyComponents[key] = block;
        }

        /// <summary>
        /// Unknown keys are a no-op, so the count is only lowered for entries that actually
        /// existed; the count entry is removed when it would reach zero.
        /// </summary>
        private void RemoveDirty((uint deltaSequence, uint entityId, uint componentId) key)
        {
            if (!dirtyComponents.Remove(key))
            {
                return;
            }

            var entityComponent = (key.entityId, key.componentId);
            if (dirtyKeyCounts.TryGetValue(entityComponent, out var count))
            {
                if (count <= 1)
                {
                    dirtyKeyCounts.Remove(entityComponent);
                }
                else
                {
                    dirtyKeyCounts[entityComponent] = count - 1;
                }
            }
        }

        /// <summary>
        /// Linear scan over every base key, cost grows with the number of promoted components.
        /// </summary>
        public bool HasEntity(uint entityId)
        {
            lock (stateLock)
            {
                return baseComponents.Keys.Any(k => k.entityId == entityId);
            }
        }

        public bool HasPendingEntity(uint entityId)
        {
            lock (stateLock)
            {
                return dirtyKeyCounts.Keys.Any(k => k.entityId == entityId);
            }
        }

        /// <summary>
        /// Clears only promoted blocks for the entity; pending dirty blocks stay and can be written
        /// back into the base by a later Promote.
        /// </summary>
        public void Remove(uint entityId)
        {
            lock (stateLock)
            {
                // Keys are copied to an array first because removing from the dictionary while
                // enumerating its Keys throws.
                var existingBaseComponents = baseComponents.Keys.Where(k => k.entityId == entityId).ToArray();
                foreach( var bi in existingBaseComponents )
                {
                    baseComponents.Remove(bi);
                }
            }
        }

        /// <summary>
        /// Returns a copied list built under the lock, so callers can enumerate it without holding
        /// stateLock.
        /// </summary>
        public List<(uint deltaSequence, uint entityId, uint componentId, ComponentHeader header)> GetStateView()
        {
            lock (stateLock)
            {
                return dirtyComponents
                    .Select(kv => (kv.Key.deltaSequence, kv.Key.entityId, kv.Key.componentId, kv.Value.Header))
                    .ToList();
            }
        }

        /// <summary>
        /// A base lower than the current one is ignored, while an equal one still runs the cleanup.
        /// Only dirty entries in (BaseSequence, newBaseSequence] are applied, optionally only
        /// acknowledged ones, and for each pair the newest wins. With base 10 and new base 14,
        /// entries at 11 and 13 apply the block from 13, and one at 15 stays pending.
        /// </summary>
        public void Promote(uint newBaseSequence, uint deltaseq, bool onlyAckedDeltas = false)
        {
            lock (stateLock)
            {
                if (newBaseSequence < BaseSequence)
                {
                    return;
                }

                Log(LogLevel.Debug, "Promoting seq {0}, last {1}, dirty {2}", newBaseSequence, LastBaseSequence, DeltaSequence);
                var componentsToApply = dirtyComponents
                    .Where(kv => kv.Key.deltaSequence > BaseSequence && kv.Key.deltaSequence <= newBaseSequence)
                    .Where(kv => !onlyAckedDeltas || ackedDeltas.Contains(kv.Key.deltaSequence))
                    .GroupBy(kv => (kv.Key.entityId, kv.Key.componentId))
                    .Select(g => g.OrderByDescending(kv => kv.Key.deltaSequence).First())
                    .ToList();

                foreach (var kv in componentsToApply)
                {
                    var entityId = (kv.Key.entityId, kv.Key.componentId);

                    Logging.Write(LogLevel.Debug, "Promote - applying E: {0}, C: {1} BS: {2} DS: {3}, L: {4}", kv.Key.entityId.ToHex(), kv.Key.componentId.ToHex(), kv.Value.BaseSequence, kv.Value.DeltaSequence, kv.Value.Bytes.Length);

                    baseComponents[entityId] = kv.Value;
                }

                // The sequences change only after the filter above has used the old BaseSequence
                // as its lower bound.
                LastBaseSequence = BaseSequence;
                BaseSequence = newBaseSequence;
                DeltaSequence = deltaseq;

                // Keys are snapshotted because RemoveDirty mutates the dictionary; entries above
                // the new base survive, and in acked-only mode unacknowledged ones linger until
                // UnackedComponentRetryDelay has passed.
                foreach (var key in dirtyComponents.Keys.Where(k => ShouldRemoveDirty(k.deltaSequence, newBaseSequence, onlyAckedDeltas)).ToArray())
                {
                    RemoveDirty(key);
                }

                // Acks and sent-base records at or below the new base can no longer move it, so
                // they are dropped.
                ackedDeltas.RemoveWhere(item => item <= BaseSequence);

                foreach (var s in sentDeltaBases.Keys.Where(s => s <= BaseSequence).ToArray())
                {
                    sentDeltaBases.Remove(s);
                }

                Log(LogLevel.Debug, "Promote Done - Seq {0}, CurrBaseSeq {1}, CurrLastBase {2}, LastDirty {3}", deltaseq, BaseSequence, LastBaseSequence, DeltaSequence);
            }
        }

        /// <summary>
        /// Component deletes with ComponentId 0 and any action other than the two delete actions
        /// leave the base unchanged.
        /// </summary>
        public void Delete(ComponentHeader header)
        {
            lock (stateLock)
            {
                if (header.Action == ComponentActions.DeleteComponent && header.ComponentId != 0)
                {
                    Log(LogLevel.Debug, "Deleting {0} ({1}) E:{2}", ComponentTransformer.GetName(header.ComponentId), header.ComponentId.ToString(), header.EntityId.ToHex());
                    baseComponents.Remove((header.EntityId, header.ComponentId));
                }
                else if (header.Action == ComponentActions.DeleteEntity)
                {
                    Log(LogLevel.Debug, "Deleting entity ({0})", header.EntityId.ToHex());
                    Remove(header.EntityId);
                }
            }
        }

        /// <summary>
        /// Queues an outgoing block. Sequences equal to BaseSequence or DeltaSequence are accepted,
        /// lower ones return null. The caller's byte array is stored by reference in the block.
        /// </summary>
        public ComponentBlock SetDirty(byte[] bytes, uint deltaSequence, uint baseSequence, ComponentHeader header, bool inDevTools = false)
        {
            lock (stateLock)
            {
                if (deltaSequence < BaseSequence || deltaSequence < DeltaSequence)
                {
                    Log(LogLevel.Debug, "Skipping - sequence lower than baseSeq {4} - dirty sequence {0}, entity {1}, component {2} - byte length {3}", deltaSequence, header.EntityId.ToHex(), header.ComponentId.ToString(), bytes.Length, BaseSequence);
                    return null;
                }

                var block = new ComponentBlock
                {
                    BaseSequence = baseSequence,
                    Header = header.Clone(),
                    DeltaSequence = deltaSequence,
                    Bytes = bytes
                };

                // When a base already exists, a create is sent as an update: Bytes keep the full
                // value, Delta holds the encoded difference, and the Action is rewritten on
                // block.Header.
                if (block.Header.Action == ComponentActions.CreateComponent)
                {
                    var baseBytes = GetBaseBytes(header.EntityId, header.ComponentId);
                    if (baseBytes != null)
                    {
                        var delta = CalculateDelta(bytes, baseBytes, false);
                        if (delta != null)
                        {
                            block.Delta = delta;
                            block.Header.Action = ComponentActions.UpdateFromPrevious;
                        }
                    }
                }

                Log(LogLevel.Debug, "Storing Dirty Sequence {0}, Entity {1}, Component {2}, Size: {3}", deltaSequence, header.EntityId.ToHex(), header.ComponentId.ToHex(), block.Bytes.Length);
                AddDirty((deltaSequence, header.EntityId, header.ComponentId), block);

                return block;
            }
        }

        /// <summary>
        /// Queues an incoming block and returns it as a Component. Bytes are copied with ToArray,
        /// and the header is stored as passed without cloning.
        /// </summary>
        public Component CreateDirtyComponent(byte[] bytes, uint deltaSequence, uint baseSequence, ComponentHeader header, bool inDevTools = false)
        {
            lock (stateLock)
            {
                if (deltaSequence < BaseSequence || deltaSequence < DeltaSequence)
                {
                    Log(LogLevel.Debug, "Skipping - sequence lower than baseSeq {4} - dirty sequence {0}, entity {1}, component {2} - byte length {3}", deltaSequence, header.EntityId.ToHex(), header.ComponentId.ToHex(), bytes.Length, BaseSequence);
                    return null;
                }

                var key = (deltaSequence, header.EntityId, header.ComponentId);
                var cd = new ComponentBlock
                {
                    BaseSequence = baseSequence,
                    Header = header,
                    DeltaSequence = deltaSequence,
                    Bytes = bytes.ToArray()
                };

                // Uncompressed updates, or updates with no stored or empty base, keep the received
                // bytes unchanged.
                if (header.Action == ComponentActions.UpdateFromPrevious)
                {
                    // Compressed update-from-previous payloads arrive as deltas and are decoded
                    // against the base, so the stored Bytes hold the full value.
                    if (!header.IsUncompressed)
                    {
                        var baseComp = GetBaseBytes(header.EntityId, header.ComponentId);
                        if (baseComp != null && baseComp.Length > 0)
                        {
                            cd.Bytes = CalculateDelta(bytes, baseComp, true);
                        }
                    }
                }
                else if (header.Action == ComponentActions.DeleteComponent)
                {
                    baseComponents.Remove((header.EntityId, header.ComponentId));
                    return null;
                }
                else if (header.Action == ComponentActions.DeleteEntity)
                {
                    Remove(header.EntityId);
                    return null;
                }

                Log(LogLevel.Debug, "Storing Dirty Sequence {0}, Entity {1}, Component {2}, Size: {3}", deltaSequence, header.EntityId.ToHex(), header.ComponentId.ToHex(), cd.Bytes.Length);
                AddDirty(key, cd);

                return cd.CreateComponent();
            }
        }

        /// <summary>
        /// Byte-wise difference codec where 0 means "unchanged". Encoding stores (new - base) mod
        /// 256, and decoding adds the byte back as signed. For example, base 250 and new 4 encode
        /// to 10, and 250 + 10 wraps to 4. The output length always follows deltaBytes, so base
        /// bytes past that length are dropped.
        /// </summary>
        public static byte[] CalculateDelta(byte[] deltaBytes, byte[] baseBytes, bool decode)
        {
            // A missing base yields an empty array, not the input; a missing delta returns the
            // base array itself.
            if (baseBytes == null)
            {
                return Array.Empty<byte>();
            }

            if (deltaBytes == null)
            {
                return baseBytes;
            }

            var baseLength = baseBytes?.Length ?? 0;
            var deltaLength = deltaBytes?.Length ?? 0;

            if (decode)
            {
                // An empty delta decodes to an empty value rather than to the base.
                if (deltaLength == 0)
                {
                    return Array.Empty<byte>();
                }

                var length = deltaLength;
                var result = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    // Positions past the end of the base decode against 0, so the delta byte
                    // itself becomes the value.
                    var baseByte = i < baseLength ? baseBytes[i] : (byte)0;
                    var deltaByte = i < deltaLength ? deltaBytes[i] : (byte)0;
                    result[i] = deltaByte == 0 ? baseByte : (byte)(baseByte + (sbyte)deltaByte);
                }

                return result;
            }
            else
            {
                if (deltaLength == 0)
                {
                    return Array.Empty<byte>();
                }

                // Identical inputs give the all-zero result the loop would produce, without the
                // per-byte work.
                if (baseLength == deltaLength && baseBytes.AsSpan().SequenceEqual(deltaBytes))
                {
                    return new byte[deltaLength];
                }

                var length = deltaLength;
                var result = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    // Positions past the end of the base are encoded against 0.
                    var baseByte = i < baseLength ? baseBytes[i] : (byte)0;
                    var deltaByte = deltaBytes[i];
                    result[i] = deltaByte == baseByte ? (byte)0 : (byte)(deltaByte - baseByte);
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the stored array itself, or null when the pair has no promoted block.
        /// </summary>
        public byte[] GetBaseBytes(uint entityId, uint componentId)
        {
            lock (stateLock)
            {
                baseComponents.TryGetValue((entityId, componentId), out var block);
                return block?.Bytes;
            }
        }

        /// <summary>
        /// The enum value is cast to its numeric id to form the same key used by the other members.
        /// </summary>
        public void Delete(uint entityId, ComponentType component)
        {
            lock (stateLock)
            {
                baseComponents.Remove((entityId, (uint)component));
            }
        }
        public bool HasSeenDeltaSequence(uint sequence)
        {
            lock (stateLock)
            {
                return receivedDeltas.Contains(sequence);
            }
        }
        /// <summary>
        /// Counts (sequence, entity, component) entries, so one pair pending at three sequences
        /// counts three.
        /// </summary>
        public int GetCount()
        {
            lock (stateLock)
            {
                return dirtyComponents.Count;
            }
        }
        /// <summary>
        /// Drops received sequences that the base has already passed.
        /// </summary>
        public void PurgeOldDelta()
        {
            lock (stateLock)
            {
                receivedDeltas.RemoveWhere(item => item <= BaseSequence);
            }
        }

        public void RegisterReceived(uint deltaSequence)
        {
            lock (stateLock)
            {
                receivedDeltas.Add(deltaSequence);
            }
        }

        /// <summary>
        /// Bit i-1 of ackBits acknowledges lastAck - i. With lastAck 20 and bits 0b101, sequences
        /// 20, 19 and 17 are recorded. The loop stops at sequence 0. AddAckedDelta discards values
        /// outside the current window, and an older lastAck is still recorded without rolling back
        /// LastAck or AckBits.
        /// </summary>
        public void SetAck(int lastAck, uint ackBits)
        {
            lock (stateLock)
            {
                if (lastAck <= 0)
                {
                    return;
                }

                AddAckedDelta((uint)lastAck);

                for (int i = 1; i <= 32; i++)
                {
                    if ((ackBits & (1 << (i - 1))) != 0)
                    {
                        var ackedDelta = lastAck - i;
                        if (ackedDelta <= 0)
                        {
                            break;
                        }

                        AddAckedDelta((uint)ackedDelta);
                    }
                }

                if (lastAck >= LastAck)
                {
                    LastAck = lastAck;
                    AckBits = ackBits;
                }
            }
        }

        /// <summary>
        /// Once more than 1024 entries exist, those at least 512 below the current sequence are
        /// pruned: at 2000, keys up to 1488 go.
        /// </summary>
        public void RecordSentBase(uint deltaSequence, uint baseSequence)
        {
            lock (stateLock)
            {
                sentDeltaBases[deltaSequence] = baseSequence;

                if (sentDeltaBases.Count > 1024)
                {
                    foreach (var s in sentDeltaBases.Keys.Where(s => s + 512u <= deltaSequence).ToArray())
                    {
                        sentDeltaBases.Remove(s);
                    }
                }
            }
        }

        /// <summary>
        /// Walks a chain of acknowledged deltas starting at BaseSequence. Each step moves to the
        /// highest acked delta that was sent against the current candidate, then repeats until no
        /// step is found. With base 10, sent 11→10 and 12→11, and acks {11, 12}, the first pass
        /// moves to 11, the second to 12, and the third finds nothing and returns 12.
        /// </summary>
        public uint GetNewBase()
        {
            lock (stateLock)
            {
                var newBase = BaseSequence;
                bool advanced;
                do
                {
                    advanced = false;
                    foreach (var ackedDelta in ackedDeltas.Reverse())
                    {
                        if (ackedDelta <= newBase)
                        {
                            break;
                        }

                        if (sentDeltaBases.TryGetValue(ackedDelta, out var baseForDelta) && baseForDelta == newBase)
                        {
                            newBase = ackedDelta;
                            advanced = true;
                            break;
                        }
                    }
                }
                while (advanced);

                return newBase;
            }
        }

        /// <summary>
        /// Only sequences strictly above the base and not beyond the latest delta are kept.
        /// </summary>
        private void AddAckedDelta(uint sequence)
        {
            if (sequence <= BaseSequence || sequence > DeltaSequence)
            {
                return;
            }

            ackedDeltas.Add(sequence);
        }

        /// <summary>
        /// Entries above the new base are always kept. Otherwise they are removed when every delta
        /// counts or this one was acknowledged, and unacknowledged ones are removed only once they
        /// fall UnackedComponentRetryDelay behind.
        /// </summary>
        private bool ShouldRemoveDirty(uint sequence, uint newBaseSequence, bool onlyAckedDeltas)
        {
            if (sequence > newBaseSequence)
            {
                return false;
            }

            if (!onlyAckedDeltas || ackedDeltas.Contains(sequence))
            {
                return true;
            }

            return sequence + UnackedComponentRetryDelay <= newBaseSequence;
        }

        /// <summary>
        /// Builds AckBits from received sequences: bit i-1 is set when DeltaSequence - i was seen.
        /// With DeltaSequence 20 and BaseSequence 15 it checks 19 to 16, with at most 32 bits.
        /// LastAck is not changed here.
        /// </summary>
        public void SetAck()
        {
            lock (stateLock)
            {
                // Only trims receivedDeltas; the checked range below already stays above
                // BaseSequence.
                PurgeOldDelta();

                var oldestAckableDelta = (int)(DeltaSequence - BaseSequence) - 1;
                // A gap of one sequence or less leaves nothing between base and latest to
                // acknowledge, so the bits are cleared.
                if (oldestAckableDelta <= 0)
                {
                    AckBits = 0;
                    return;
                }

                var bitsToCheck = Math.Min(oldestAckableDelta, 32);
                uint mask = 0;
                for (int i = 1; i <= bitsToCheck; i++)
                {
                    uint checkSeq = (uint)(DeltaSequence - i);
                    if (HasSeenDeltaSequence(checkSeq))
                    {
                        mask |= (uint)1 << (i - 1);
                    }
                }

                AckBits = mask;
            }
        }
        /// <summary>
        /// Returns the new value, which becomes the next accepted minimum for dirty blocks.
        /// </summary>
        public uint IncrementDelta()
        {
            lock (stateLock)
            {
                var ret = DeltaSequence + 1;
                DeltaSequence = ret;
                return ret;
            }
        }
        /// <summary>
        /// Prefixes each message with Identifier so output from several processors can be told
        /// apart.
        /// </summary>
        private void Log(LogLevel level, string logLine, params object[] props)
        {
            Logging.Write(level, Identifier + "::" + logLine, props);
        }
    }
}
