/*
 * Keeps a first-in first-out queue of components in which each (entityId, componentId) key appears
 * at most once. A linked list holds the order and a dictionary maps each key to its list node, so
 * lookups and updates need no scan; every method works on both under one lock. Enqueuing a key
 * already present merges the new data into the queued entry without moving it, and enumeration
 * hands out copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.World.Structs;

namespace Server76.Common.Common
{
    public class QueuedComponentCollection : IEnumerable<KeyValuePair<(uint, uint), EncapsulatedComponent>>
    {
        /// <summary>
        /// Guards both structures, which must change together so each key in entries has exactly
        /// one node in queue.
        /// </summary>
        private readonly object gate = new object();
        private readonly LinkedList<KeyValuePair<(uint, uint), EncapsulatedComponent>> queue = new LinkedList<KeyValuePair<(uint, uint), EncapsulatedComponent>>();
        private readonly Dictionary<(uint, uint), LinkedListNode<KeyValuePair<(uint, uint), EncapsulatedComponent>>> entries = new Dictionary<(uint, uint), LinkedListNode<KeyValuePair<(uint, uint), EncapsulatedComponent>>>();

        public QueuedComponentCollection()
        {
        }

        /// <summary>
        /// Goes through Enqueue, so duplicate keys in the input merge into the first one's
        /// position.
        /// </summary>
        public QueuedComponentCollection(IEnumerable<KeyValuePair<(uint, uint), EncapsulatedComponent>> items)
        {
            foreach (var item in items)
            {
                Enqueue(item.Key.Item1, item.Key.Item2, item.Value);
            }
        }

        public int Count
        {
            get
            {
                lock (gate)
                {
                    return entries.Count;
                }
            }
        }

        public bool Exists(uint entityId, uint componentId)
        {
            lock (gate)
            {
                return entries.ContainsKey((entityId, componentId));
            }
        }

        /// <summary>
        /// Stores a copy rather than the caller's object and always returns true. Example: enqueue
        /// (1,5) as A, (2,7) as B, then (1,5) as C; the queue is (1,5) then (2,7), with (1,5)
        /// holding C's bytes and both callbacks.
        /// </summary>
        public bool Enqueue(uint entityId, uint componentId, EncapsulatedComponent component)
        {
            lock (gate)
            {
                var key = (entityId, componentId);
                if (entries.TryGetValue(key, out var node))
                {
                    node.Value.Value.Update(component.CopyForQueue());
                }
                else
                {
                    entries.Add(key, queue.AddLast(new KeyValuePair<(uint, uint), EncapsulatedComponent>(key, component.CopyForQueue())));
                }

                return true;
            }
        }

        /// <summary>
        /// Returns false with a default item when empty; otherwise removes the front entry from
        /// both structures.
        /// </summary>
        public bool TryDequeue(out KeyValuePair<(uint, uint), EncapsulatedComponent> item)
        {
            lock (gate)
            {
                if (queue.First == null)
                {
                    item = default;
                    return false;
                }

                item = queue.First.Value;
                queue.RemoveFirst();
                entries.Remove(item.Key);
                return true;
            }
        }

        public void Clear()
        {
            lock (gate)
            {
                queue.Clear();
                entries.Clear();
            }
        }

        public void RemoveWhere(Func<KeyValuePair<(uint, uint), EncapsulatedComponent>, bool> predicate)
        {
            lock (gate)
            {
                for (var node = queue.First; node != null;)
                {
                    // Next is read before the node may be removed, since removal detaches it from
                    // the list.
                    var next = node.Next;
                    if (predicate(node.Value))
                    {
                        entries.Remove(node.Value.Key);
                        queue.Remove(node);
                    }

                    node = next;
                }
            }
        }

        public IEnumerator<KeyValuePair<(uint, uint), EncapsulatedComponent>> GetEnumerator()
        {
            lock (gate)
            {
                // The list of copies is built inside the lock, so iterating it does not hold the
                // lock and later changes to the queue are not seen.
                return queue.Select(item => new KeyValuePair<(uint, uint), EncapsulatedComponent>(item.Key, item.Value.CopyForQueue())).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
