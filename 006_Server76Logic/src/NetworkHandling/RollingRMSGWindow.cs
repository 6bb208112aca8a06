/*
 * Queues message blocks by sequence and moves them, lowest key first, into a window of at most
 * _maxSlots entries. GetRMSGBytes hands out the lowest window entry not yet sent, and Purge drops
 * window entries up to an acknowledged sequence, then refills from the queue. No locking is done
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.NetworkHandling
{
    public class RollingRMSGWindow
    {
        private readonly SortedDictionary<uint, MessageBlockEntry> _pending;
        private readonly Dictionary<uint, MessageBlockEntry> _window;
        private readonly int _maxSlots;

        private uint _highestSentKey = 0;
        private uint _lastPurge = 0;

        public RollingRMSGWindow(int totalSlots = 3)
        {
            _pending = new SortedDictionary<uint, MessageBlockEntry>();
            _window = new Dictionary<uint, MessageBlockEntry>();
            _maxSlots = Math.Max(1, totalSlots);
        }

        /// <summary>
        /// Counts queued and windowed blocks together against the slot limit.
        /// </summary>
        public bool CanAddBlock => (_window.Count + _pending.Count) < _maxSlots;

        /// <summary>
        /// Duplicate sequences in the queue or window are ignored. The slot limit is not checked
        /// here, so the queue can grow past it.
        /// </summary>
        public void AddBlock(uint seq, MessageBlockEntry entry)
        {
            if (_pending.ContainsKey(seq) || _window.ContainsKey(seq)) return;

            _pending.Add(seq, entry);
            TryFill();
        }

        /// <summary>
        /// Picks the lowest window key above _highestSentKey. If none exists, it falls back to seq
        /// + 1 (at least 1), which lets a block already in the window be sent again. Example:
        /// window {5, 6} with 6 already sent and seq 4 returns block 5 again.
        /// </summary>
        public byte[] GetRMSGBytes(uint seq, Action<List<Action>> callbacks)
        {
            if (_window.Count == 0) return Array.Empty<byte>();

            var firstSeq = Math.Max(1u, seq + 1u);
            uint product = firstSeq;
            bool hasProduct = false;

            foreach (var key in _window.Keys)
            {
                if (key > _highestSentKey)
                {
                    if(!hasProduct || key < product)
                    {
                        product = key;
                        hasProduct = true;
                    }
                }
            }

            if (!_window.TryGetValue(product, out var entry))
            {
                return Array.Empty<byte>();
            }

            if (product > _highestSentKey) _highestSentKey = product;

            // Callbacks are cleared after being passed on, so a resend does not trigger them
            // again.
            if (callbacks != null && entry.Callbacks != null && entry.Callbacks.Count > 0)
            {
                callbacks(entry.Callbacks);
                entry.Callbacks.Clear();
            }

            return entry.MessageData;
        }

        public void Purge(uint seq)
        {
            if (seq == _lastPurge) return;

            // uint.MaxValue is treated as zero, so it removes only key 0.
            seq = (seq == uint.MaxValue) ? 0u : seq;

            var keysToRemove = new List<uint>(_window.Count);
            foreach (var key in _window.Keys)
            {
                if (key <= seq)
                {
                    keysToRemove.Add(key);
                }
            }

            foreach (var key in keysToRemove)
            {
                _window.Remove(key);
            }

            _lastPurge = seq;
            TryFill();
        }

        public void Reset()
        {
            _pending.Clear();
            _window.Clear();
            _highestSentKey = 0u;
            _lastPurge = 0u;
        }

        public bool HasEntriesInWindow()
        {
            return _window.Count > 0;
        }

        public bool HasUnsentInWindow()
        {
            foreach (var key in _window.Keys)
            {
                if (key > _highestSentKey)
                {
                    return true;
                }
            }

            return false;
        }

        public int GetWindowEntryCount()
        {
            return _window.Count;
        }

        public int GetPendingCount()
        {
            return _pending.Count;
        }

        /// <summary>
        /// A SortedDictionary enumerates its keys in ascending order, so the lowest queued sequence
        /// enters the window first.
        /// </summary>
        private void TryFill()
        {
            while (_window.Count < _maxSlots && _pending.Count > 0)
            {
                var first = _pending.GetEnumerator();
                first.MoveNext();
                var kvp = first.Current;

                _window[kvp.Key] = kvp.Value;
                _pending.Remove(kvp.Key);
            }
        }
    }
}
