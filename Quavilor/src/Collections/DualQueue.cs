using System.Collections.Generic;
using System.Linq;

namespace Quavilor.Collections
{
    /// <summary>
    /// Two-level container: urgent items come out newest first, then normal items in arrival order.
    /// Example: Enqueue(a), Enqueue(b, true), Enqueue(c, true), Enqueue(d) gives c, b, a, d.
    /// Dequeue and Peek return default(T) when both sides are empty, so a stored null or default
    /// value cannot be told apart from an empty container.
    /// </summary>
    public class DualQueue<T>
    {
        /// <summary>
        /// A stack, not a queue, because urgent items are meant to come out last in, first out.
        /// </summary>
        private Stack<T> _topPriorityQueue = new Stack<T>();
        /// <summary>
        /// Normal items are kept first in, first out, and are only reached once the urgent stack is
        /// empty.
        /// </summary>
        private Queue<T> _normalQueue = new Queue<T>();

        /// <summary>
        /// Add a new item into the dual query stack.
        /// </summary>
        /// <param name="item">Item to be added into the stack</param>
        /// <param name="isTopPriority">The item to be added into the top priority query (true) or into the normal query (false, default)</param>
        public void Enqueue(T item, bool isTopPriority = false)
        {
            // Null items are accepted on either side, and duplicates are kept as separate entries.
            if (isTopPriority)
            {
                // Add the item at the top priority query
                _topPriorityQueue.Push(item);
            }
            else
            {
                // Add the item at the normal priority query
                _normalQueue.Enqueue(item);
            }
        }

        /// <summary>
        /// Copy the first item and remove it from the stack (first from the top priority, otherwise from the normal query).
        /// </summary>
        /// <returns>Return the first item from the top priority query, otherwise from the normal query</returns>
        public T Dequeue()
        {
            // Check if the top priority is not empty
            if (_topPriorityQueue.Count > 0)
            {
                // Remove the top item and return its reference
                return _topPriorityQueue.Pop();
            }

            // Check if the normal query is not empty
            if (_normalQueue.Count > 0)
            {
                // Remove the first item from the normal query
                return _normalQueue.Dequeue();
            }

            // Otherwise, return a null reference
            return default(T);
        }

        /// <summary>
        /// Retrieve the first item from the stack without removing it (first from the top priority, otherwise from the normal query).
        /// </summary>
        /// <returns>Return the first item from the top priority query, otherwise from the normal query</returns>
        public T Peek()
        {
            // Check if the top priority is not empty
            if (_topPriorityQueue.Count > 0)
            {
                // Return the top item
                return _topPriorityQueue.Peek();
            }

            // Check if the normal query is not empty
            if (_normalQueue.Count > 0)
            {
                // Return the first item from the normal query
                return _normalQueue.Peek();
            }

            // Otherwise, return a null reference
            return default(T);
        }

        /// <summary>
        /// Remove the items from both queries.
        /// </summary>
        public void Clear()
        {
            // Both sides are emptied, so Count becomes zero and Dequeue and Peek return default(T)
            // afterwards.
            _topPriorityQueue.Clear();
            _normalQueue.Clear();
        }

        /// <summary>
        /// Verify if the item is already in the stack.
        /// </summary>
        /// <param name="item">Item to be verified in the stack</param>
        /// <returns>Return true if the item was found, otherwise false</returns>
        public bool Contains(T item)
        {
            // Check if the top priority is not empty and if the item is inside it
            if (_topPriorityQueue.Count > 0 && _topPriorityQueue.Contains(item))
                return true;

            // Check if the item is inside the normal priority queue 
            if (_normalQueue.Contains(item))
                return true;

            // Equality follows the default comparer for T, which is reference equality for classes
            // that do not override Equals.
            return false;
        }

        /// <summary>
        /// Return the amount of items from the stack (including the top priority and the normal queues).
        /// </summary>
        /// <returns>Return the amount of items from the dual query</returns>
        public int Count => _topPriorityQueue.Count() + _normalQueue.Count();
    }
}
