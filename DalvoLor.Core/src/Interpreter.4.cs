/*
 * Adds several nested operand kinds to the interpreter. ObjectValue holds an object handle, and
 * SignatureReader steps through a byte array one byte at a time. BarrierWrapper wraps another
 * operand and places a full memory barrier after each read it forwards and before each write.
 * NativeIntPointerValue is built over a raw address, and CachedConverter passes field and pointer
 * operations to a MemoryAccessor. Cloning a NativeIntPointerValue yields a CachedConverter for the
 * same address.
 */
using System;
using System.Reflection;
using System.Threading;

public partial class Interpreter
{
    private partial class ObjectValue : Operand
    {
        public ObjectValue(object a)
        {
            // Keeps the argument as the handle as given, with no null check or copy here.
            handle = a;
        }

        /// <summary>
        /// Unsafe callback shape that takes a single raw pointer and returns nothing.
        /// </summary>
        private unsafe delegate void PointerCallback(void* p0);
    }

    private sealed class SignatureReader
    {
        /// <summary>
        /// Index of the next byte to read; only ReadByte advances it, one byte per call.
        /// </summary>
        private int offset;
        private byte[] data;

        /// <summary>
        /// The members are listed out of numeric order, so each code is fixed by its explicit
        /// value, not by its position.
        /// </summary>
        private enum ElementType : int
        {
            Byte = 5,
            OptionalModifier = 32,
            SingleDimArray = 29,
            NativeInt = 24,
            Int64 = 10,
            ByReference = 16,
            Reserved23 = 23,
            Int32 = 8,
            Pointer = 15,
            TypeVariable = 19,
            NativeUnsignedInt = 25,
            Char = 3,
            Void = 1,
            ValueType = 17,
            End = 0,
            Reserved26 = 26,
            MethodVariable = 30,
            Array = 20,
            Int16 = 6,
            Class = 18,
            FunctionPointer = 27,
            Double = 13,
            Pinned = 65,
            Single = 12,
            Object = 28,
            Reserved22 = 22,
            UInt64 = 11,
            UInt32 = 9,
            GenericInstance = 21,
            String = 14,
            Module = 69,
            SByte = 4,
            RequiredModifier = 31,
            Boolean = 2,
            UInt16 = 7,
        }

        /// <summary>
        /// Returns the byte at the current offset and then advances by one; reading past the end of
        /// data throws IndexOutOfRangeException.
        /// </summary>
        public byte ReadByte()
        {
            return data[offset++];
        }
    }

    /// <summary>
    /// Every forwarded read takes the value from inner and then calls Thread.MemoryBarrier. Each
    /// forwarded write (SetFieldValue, Assign) calls the barrier first.
    /// </summary>
    private sealed class BarrierWrapper : Operand
    {
        private Operand inner;

        public override int AsInt32()
        {
            int a = inner.AsInt32();
            // The barrier comes after the read, so later memory accesses cannot be moved ahead of
            // it.
            Thread.MemoryBarrier();
            return a;
        }

        public override sbyte AsSByte()
        {
            sbyte b = inner.AsSByte();
            Thread.MemoryBarrier();
            return b;
        }

        public override byte AsByte()
        {
            byte b = inner.AsByte();
            Thread.MemoryBarrier();
            return b;
        }

        public override object GetFieldValue(FieldInfo field)
        {
            object a = inner.GetFieldValue(field);
            Thread.MemoryBarrier();
            return a;
        }

        public override bool AsBoolean()
        {
            bool a = inner.AsBoolean();
            Thread.MemoryBarrier();
            return a;
        }

        public override float AsSingle()
        {
            float b = inner.AsSingle();
            Thread.MemoryBarrier();
            return b;
        }

        public override short AsInt16()
        {
            short a = inner.AsInt16();
            Thread.MemoryBarrier();
            return a;
        }

        public override uint AsUInt32()
        {
            uint b = inner.AsUInt32();
            Thread.MemoryBarrier();
            return b;
        }

        public override double AsDouble()
        {
            double b = inner.AsDouble();
            Thread.MemoryBarrier();
            return b;
        }

        public override Operand CreateView()
        {
            // A view created through the wrapper comes straight from inner, so accesses through it
            // get no barriers.
            Operand a = inner.CreateView();
            Thread.MemoryBarrier();
            return a;
        }

        public override void SetFieldValue(System.Reflection.FieldInfo a, object b)
        {
            // The barrier comes before the write, so earlier accesses complete before the store
            // happens.
            Thread.MemoryBarrier();
            inner.SetFieldValue(a, b);
        }

        public override long AsInt64()
        {
            long a = inner.AsInt64();
            Thread.MemoryBarrier();
            return a;
        }

        public override ulong AsUInt64()
        {
            ulong b = inner.AsUInt64();
            Thread.MemoryBarrier();
            return b;
        }

        public override Operand Clone()
        {
            // Returns the same wrapper, so every clone shares inner and keeps the barrier
            // behaviour.
            return this;
        }

        public override void Assign(object value)
        {
            Thread.MemoryBarrier();
            inner.Assign(value);
        }

        public override object GetRawValue()
        {
            object a = inner.GetRawValue();
            Thread.MemoryBarrier();
            return a;
        }

        public override ushort AsUInt16()
        {
            ushort a = inner.AsUInt16();
            Thread.MemoryBarrier();
            return a;
        }

        public BarrierWrapper(Operand a)
        {
            inner = a;
        }
    }

    private class NativeIntPointerValue : Operand
    {
        /// <summary>
        /// Wraps the address passed to the constructor; Clone and Assign both read it back through
        /// GetPointer.
        /// </summary>
        private MemoryAccessor accessor;

        public override unsafe Operand Clone()
        {
            // Clones into a CachedConverter at the same address rather than into another
            // NativeIntPointerValue.
            return new CachedConverter(new IntPtr(accessor.GetPointer()));
        }

        public override object GetRawValue()
        {
            // There is no boxed value for this operand; callers go through Clone or Assign
            // instead.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The argument must be an Operand or the cast throws. That operand is pointed at this
        /// address, with a null type.
        /// </summary>
        public override unsafe void Assign(object a)
        {
            ((Operand)a).SetPointer(accessor.GetPointer(), null);
        }

        public unsafe NativeIntPointerValue(IntPtr a)
        {
            accessor = new MemoryAccessor(a.ToPointer());
        }
    }

    private partial class CachedConverter : Operand
    {
        private MemoryAccessor accessor;

        public override void SetFieldValue(FieldInfo field, object value)
        {
            accessor.SetFieldValue(field, value);
        }

        public override Operand Clone()
        {
            // Clones share this instance and therefore its accessor.
            return this;
        }

        /// <summary>
        /// The type argument is ignored; only the pointer reaches the accessor.
        /// </summary>
        public override unsafe void SetPointer(void* a, System.Type b)
        {
            accessor.SetPointer(a);
        }

        public override object GetFieldValue(FieldInfo a)
        {
            return accessor.GetFieldValue(a);
        }
    }
}
