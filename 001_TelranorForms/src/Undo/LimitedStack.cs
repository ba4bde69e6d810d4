/*
 * Bounded stack on a linked list whose first node is the top. Pushing past maxSize drops the
 * oldest entry, as on the 101st push with size 100. Pop on an empty stack throws because First is
 * null.
 */
using System.Collections.Generic;

namespace Telranor.Forms.Undo
{
    internal class LimitedStack<T> : LinkedList<T>
    {
        private readonly int _maxSize;

        public LimitedStack(int maxSize)
        {
            _maxSize = maxSize;
        }

        public void Push(T item)
        {
            AddFirst(item);
            if (Count > _maxSize)
            {
                RemoveLast();
            }
        }

        public T Pop()
        {
            T item = First.Value;
            RemoveFirst();
            return item;
        }
    }
}
