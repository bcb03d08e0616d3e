/*
 * Provides nested helpers for CA135317: a wrapper that reads and writes a typed slot at a raw
 * address, wrappers around a boxed UIntPtr and a char that hand back their value at other numeric
 * widths, a growable array-backed list, and a wrapper that forwards every call to a target object.
 * When cn or BF8C0714 is given another EAB56084 to store, it first converts it through btk to its
 * own type and stores the object that bgv returns. The da and E5935FB1 wrappers read a wrapped
 * source through bih and bhg instead.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class CA135317
{
    private sealed partial class cn : CA135317.EAB56084
    {
        /// <summary>
        /// Writes value into memory at bif, choosing the store width from B6107B93's type code. For
        /// example, Int16 writes two bytes and Double writes eight, after Convert narrows or widens
        /// value to match.
        /// </summary>
        public override unsafe void D19F6FAC(object value)
        {
            CA135317.EAB56084 wrapped = value as CA135317.EAB56084;
            if (wrapped != null)
            {
                // Passes B6107B93 to btk so the unwrapped value already matches the slot type
                // before the switch converts it.
                value = wrapped.btk(B6107B93).bgv();
            }

            void* target = bif.ToPointer();
            // An enum type reports its underlying integer code, so enum slots go through the
            // matching integer case. Type codes not listed, such as Boolean, Decimal, String and
            // Object, reach the default branch.
            switch (Type.GetTypeCode(B6107B93))
            {
                case TypeCode.Char:
                    *(char*)target = Convert.ToChar(value);
                    return;
                case TypeCode.SByte:
                    *(sbyte*)target = Convert.ToSByte(value);
                    return;
                case TypeCode.Byte:
                    *(byte*)target = Convert.ToByte(value);
                    return;
                case TypeCode.Int16:
                    *(short*)target = Convert.ToInt16(value);
                    return;
                case TypeCode.UInt16:
                    *(ushort*)target = Convert.ToUInt16(value);
                    return;
                case TypeCode.Int32:
                    *(int*)target = Convert.ToInt32(value);
                    return;
                case TypeCode.UInt32:
                    *(uint*)target = Convert.ToUInt32(value);
                    return;
                case TypeCode.Int64:
                    *(long*)target = Convert.ToInt64(value);
                    return;
                case TypeCode.UInt64:
                    *(ulong*)target = Convert.ToUInt64(value);
                    return;
                case TypeCode.Single:
                    *(float*)target = Convert.ToSingle(value);
                    return;
                case TypeCode.Double:
                    *(double*)target = Convert.ToDouble(value);
                    return;
                default:
                    // Reference types, including string, cannot be copied into unmanaged memory
                    // here, so they throw ArgumentException.
                    if (!B6107B93.IsValueType)
                    {
                        throw new ArgumentException();
                    }
                    // Passing false means any old contents at bif are overwritten without being
                    // freed first.
                    Marshal.StructureToPtr(value, bif, false);
                    return;
            }
        }

        public override unsafe double F72E9118()
        {
            // Reinterprets the bytes at bif as a double, whatever B6107B93 is.
            return *(double*)bif.ToPointer();
        }

        public override unsafe short bhn()
        {
            return *(short*)bif.ToPointer();
        }

        public cn(object type, IntPtr address)
        {
            // The cast throws InvalidCastException if type is not a Type.
            B6107B93 = (Type)type;
            bif = address;
        }

        private unsafe delegate void E087CBAC(void* first, void* second);
    }

    /// <summary>
    /// Holds a native unsigned integer. Narrow getters call ToUInt32, which throws
    /// OverflowException on a 64-bit process for values above uint.MaxValue, then cast down. For
    /// example, 300 gives 44 from DB034110.
    /// </summary>
    private sealed class da : CA135317.B313CA9B
    {
        private UIntPtr value;

        public override short bhn()
        {
            return (short)value.ToUInt32();
        }

        public override float bhv()
        {
            return (float)value.ToUInt64();
        }

        public override ushort A019D6AB()
        {
            return (ushort)value.ToUInt32();
        }

        public override unsafe void D19F6FAC(object source)
        {
            CA135317.EAB56084 wrapped = source as CA135317.EAB56084;
            if (wrapped != null)
            {
                // A wrapped source gives up the pointer from bih, which is stored as an unsigned
                // address.
                value = (UIntPtr)((IntPtr)wrapped.bih()).ToPointer();
                return;
            }
            // This is an unboxing cast, so source must be a boxed UIntPtr. Any other type throws
            // InvalidCastException.
            value = (UIntPtr)source;
        }

        public override ulong C494BC2B()
        {
            return value.ToUInt64();
        }

        public override bool bhl()
        {
            return value != UIntPtr.Zero;
        }

        public override sbyte bht()
        {
            // 200 narrows to -56 here.
            return (sbyte)value.ToUInt32();
        }

        public override int D3AC890C()
        {
            return (int)value.ToUInt32();
        }

        public override double F72E9118()
        {
            return value.ToUInt64();
        }

        public override object bgv()
        {
            return value;
        }

        public override uint F9352111()
        {
            return value.ToUInt32();
        }

        public override CA135317.EAB56084 bgu()
        {
            // Returns a fresh wrapper holding a copy of the value, so later writes to either
            // wrapper stay separate.
            return new CA135317.da(value);
        }

        public override long E13FD336()
        {
            return (long)value.ToUInt64();
        }

        public override byte DB034110()
        {
            return (byte)value.ToUInt32();
        }

        public da(UIntPtr initialValue)
        {
            value = initialValue;
        }
    }

    /// <summary>
    /// count is the number of live items. Slots from count up to items.Length are spare capacity
    /// and are kept at default.
    /// </summary>
    private sealed class D5A6C09F<T>
    {
        private int count;
        private T[] items;

        public T E4863638(int index)
        {
            // Checks against count rather than capacity, so spare slots cannot be read.
            if (index < 0 || index >= count)
            {
                throw new IndexOutOfRangeException();
            }
            return items[index];
        }

        /// <summary>
        /// Grows to twice the current length, or to 4 when empty. The result is capped at
        /// 2146435071 and then raised to min if it is still short. For example, length 4 with min 5
        /// gives 8.
        /// </summary>
        private void EnsureCapacity(int min)
        {
            if (items.Length >= min)
            {
                return;
            }
            int newCapacity = items.Length == 0 ? 4 : items.Length * 2;
            if (newCapacity > 2146435071)
            {
                newCapacity = 2146435071;
            }
            if (newCapacity < min)
            {
                newCapacity = min;
            }
            Array.Resize(ref items, newCapacity);
        }

        /// <summary>
        /// Returns the last item without removing it.
        /// </summary>
        public T AC1B980C()
        {
            if (count == 0)
            {
                throw new IndexOutOfRangeException();
            }
            return items[count - 1];
        }

        public void bln(T item)
        {
            // Grows only when every slot is used, so most appends do not reallocate.
            if (items.Length == count)
            {
                EnsureCapacity(count + 1);
            }
            items[count] = item;
            count++;
        }

        public int blo()
        {
            return count;
        }

        public T blp()
        {
            if (count == 0)
            {
                throw new IndexOutOfRangeException();
            }
            int last = count - 1;
            T result = items[last];
            count = last;
            // Clears the vacated slot so the array no longer holds a reference to the popped item.
            items[count] = default(T);
            return result;
        }

        public void AD250626()
        {
            if (count > 0)
            {
                // Only the used range is zeroed. Capacity stays the same.
                Array.Clear(items, 0, count);
                count = 0;
            }
        }

        public void blq(int index, T item)
        {
            if (index > items.Length)
            {
                throw new IndexOutOfRangeException();
            }
            if (items.Length == count)
            {
                EnsureCapacity(count + 1);
            }
            if (index < count)
            {
                // Array.Copy handles overlapping ranges, so items from index on shift up one. For
                // example, with count 3 and index 1, two items move from slots 1 and 2 to slots 2
                // and 3.
                Array.Copy(items, index, items, index + 1, count - index);
            }
            items[index] = item;
            count++;
        }

        public void blr(int index, T item)
        {
            // Replaces an existing item only. It cannot append.
            if (index < 0 || index >= count)
            {
                throw new IndexOutOfRangeException();
            }
            items[index] = item;
        }
    }

    /// <summary>
    /// Forwards reads, writes and field access to target and holds no value of its own.
    /// </summary>
    private class BF8C0714 : CA135317.EAB56084
    {
        private CA135317.F824F83F target;

        public override void D19F6FAC(object value)
        {
            CA135317.EAB56084 wrapped = value as CA135317.EAB56084;
            if (wrapped != null)
            {
                // Converts a wrapped value to the type target reports through BD9CC39A before
                // handing it to bur.
                value = wrapped.btk(target.BD9CC39A()).bgv();
            }
            target.bur(value);
        }

        private static ConcurrentDictionary<Type, CA135317.BF8C0714.AddressReader> addressReaders = new ConcurrentDictionary<Type, CA135317.BF8C0714.AddressReader>();

        public override CA135317.EAB56084 bgu()
        {
            // Returns itself rather than a copy, unlike da and E5935FB1.
            return this;
        }

        public override object CE8DB89F(FieldInfo field)
        {
            return target.BD3DD6BE(field);
        }

        public override object bgv()
        {
            return target.buu();
        }

        public override unsafe void bgt(void* address, Type type)
        {
            // The type argument is ignored. Only the address reaches target.
            target.but(address);
        }

        public override void B799F21F(FieldInfo field, object value)
        {
            target.D4A4FB11(field, value);
        }

        private unsafe delegate IntPtr AddressReader(void* address);
    }

    private sealed class E5935FB1 : CA135317.B313CA9B
    {
        private char value;

        public override byte DB034110()
        {
            return (byte)value;
        }

        public override ushort A019D6AB()
        {
            return value;
        }

        public override uint F9352111()
        {
            return value;
        }

        public override short bhn()
        {
            return (short)value;
        }

        public override sbyte bht()
        {
            return (sbyte)value;
        }

        public override object bgv()
        {
            return value;
        }

        public override CA135317.EAB56084 bgu()
        {
            // Builds a ch from the char, not another E5935FB1.
            return new CA135317.ch(value);
        }

        public override void D19F6FAC(object source)
        {
            CA135317.EAB56084 wrapped = source as CA135317.EAB56084;
            if (wrapped != null)
            {
                value = wrapped.bhg();
                return;
            }
            // Convert.ToChar throws for numbers outside 0–65535 and for strings that are not
            // exactly one character long.
            value = Convert.ToChar(source);
        }

        public override int D3AC890C()
        {
            return value;
        }

        public E5935FB1(char initialValue)
        {
            value = initialValue;
        }
    }

    private sealed partial class ee : CA135317.gf
    {
        private uint bnm;
        /// <summary>
        /// Both lists are D5A6C09F instances, so their indexed reads are bounds-checked against the
        /// live count.
        /// </summary>
        private CA135317.D5A6C09F<CA135317.ht> bnn;
        private CA135317.D5A6C09F<int> bno;
        private CA135317.ht bnp;
        private uint D301BA00;
    }
}
