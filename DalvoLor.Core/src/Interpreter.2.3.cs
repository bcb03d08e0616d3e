/*
 * Two nested operand helpers. RecordPayload forwards value, field, pointer and assignment calls to
 * the wrapped operand in inner. ValueWriter keeps a sequence of operand slots in inner: Consume
 * sizes it, Apply and Fetch address it with negative positions counting from the end, and Refresh
 * clears the first counter slots.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

public partial class Interpreter
{
    private class RecordPayload : Operand
    {
        private Operand inner;

        public override object GetFieldValue(FieldInfo field) => inner.GetFieldValue(field);
        public override unsafe void SetPointer(void* pointer, Type type) => inner.SetPointer(pointer, type);
        public override object GetRawValue() => inner.GetRawValue();
        /// <summary>
        /// Clone returns the same instance rather than a copy, so a clone shares the wrapped
        /// operand and an assignment through either reference affects both.
        /// </summary>
        public override Operand Clone() => this;
        public override void SetFieldValue(FieldInfo field, object fieldValue) => inner.SetFieldValue(field, fieldValue);
        public override void Assign(object value) => inner.Assign(value);
    }
    private sealed partial class ValueWriter : ReaderBase
    {
        public void Refresh()
        {
            // Only the first counter slots are reset, the count recorded by the last non-negative
            // Consume, and empty slots are skipped.
            for (int position = 0; position < counter; position++)
            {
                Operand? slot = inner.DEA287AF(position);
                if (slot != null)
                    slot.Reset();
            }
        }
        public override void Consume(object value)
        {
            // A non-negative value inserts that many null slots at the front and records the
            // count. A negative value pops its magnitude instead, so -3 pops three times, and
            // counter is left unchanged.
            int count = Convert.ToInt32(value);
            if (count >= 0)
            {
                counter = count;
                for (int added = 0; added < counter; added++)
                    inner.Insert(0, null);
            }
            else
            {
                while (count != 0)
                {
                    inner.Pop();
                    count++;
                }
            }
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public void Apply(int position, Operand value)
        {
            // A negative position counts back from the end, so with 5 slots -1 becomes 4. Such a
            // slot is always replaced, never assigned into.
            if (position < 0)
            {
                position += inner.GetCount();
                inner.SetAt(position, value);
                return;
            }
            var current = inner.DEA287AF(position);
            // An existing operand is updated in place, so other references to it see the new
            // value. An empty slot receives the given operand itself.
            if (current != null)
                current.Assign(value);
            else
                inner.SetAt(position, value);
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public Operand Fetch(int position)
        {
            if (position < 0)
                position += inner.GetCount();
            return inner.DEA287AF(position);
        }

        public void Forward(Operand operand) => inner.Push(operand);
        public override object Produce() => this;
    }
}
