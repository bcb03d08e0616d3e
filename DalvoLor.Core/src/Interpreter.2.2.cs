/*
 * Array-backed stack storage for Slot<T>: count says how many leading entries of items are live,
 * Peek reads the last live one, SetAt overwrites only live entries, and EnsureCapacity grows the
 * array by doubling.
 */
using System;

public partial class Interpreter
{
    private sealed partial class Slot<T>
    {
        #region Slot<T>
        public int GetCount()
        {
            return count;
        }

        public T Peek()
        {
            if (count == 0)
                throw new IndexOutOfRangeException();
            return items[count - 1];
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetAt(int index, T value)
        {
            if (index < 0 || index >= count)
                throw new IndexOutOfRangeException();
            items[index] = value;
        }

        public void ClearItems()
        {
            if (count <= 0)
                return;
            // Clears only the live range, so the array stops holding references to released items.
            Array.Clear(items, 0, count);
            count = 0;
        }

        private void EnsureCapacity(int minimum)
        {
            if (items.Length >= minimum)
                return;
            int capacity;
            if (items.Length == 0)
            {
                capacity = 4;
            }
            else
            {
                // For example, length 4 with minimum 5 doubles to 8, and length 0 starts at 4; the
                // capped value is raised to minimum whenever doubling still falls short.
                capacity = items.Length * 2;
            }

            if (capacity > 0x7FEFFFFF)
                capacity = 0x7FEFFFFF;
            if (capacity < minimum)
                capacity = minimum;
            Array.Resize(ref items, capacity);
        }

        private int count;
        private T[] items;
        #endregion
    }
}
