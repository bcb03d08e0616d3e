/*
 * Two operands that answer the same conversion calls from different storage. ByRefValue reads
 * through a raw address, picking the read width from the TypeCode of targetType and marshaling any
 * other value type as a structure. FloatValue holds a float and converts it with C# casts.
 * ByRefValue.Clone builds a new operand over the same address, so both read the same memory, while
 * a FloatValue clone copies the number.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

public partial class Interpreter
{
    private sealed partial class ByRefValue : Operand
    {
        /// <summary>
        /// Every read dereferences this address, so it must stay valid and hold a value of
        /// targetType for as long as this operand is read.
        /// </summary>
        private nint address;
        private Type targetType;
        public override unsafe double AsDouble()
        {
            return *(double*)address;
        }
        private static ConcurrentDictionary<Type, ValueReader> typeCache = new ConcurrentDictionary<Type, ValueReader>();
        public override unsafe float AsSingle()
        {
            return *(float*)address;
        }
        public override unsafe object GetRawValue()
        {
            switch (Type.GetTypeCode(targetType))
            {
                case TypeCode.SByte:
                    return *(sbyte*)address;
                case TypeCode.Byte:
                    return *(byte*)address;
                case TypeCode.Char:
                    return (char)*(ushort*)address;
                case TypeCode.Int16:
                    return *(short*)address;
                case TypeCode.UInt16:
                    return *(ushort*)address;
                case TypeCode.Int32:
                    return *(int*)address;
                case TypeCode.UInt32:
                    return *(uint*)address;
                case TypeCode.Int64:
                    return *(long*)address;
                case TypeCode.UInt64:
                    // UInt64 reads the bits as a long and reinterprets them, so all bits set comes
                    // back as 18446744073709551615 rather than -1.
                    return (ulong)*(long*)address;
                case TypeCode.Single:
                    return *(float*)address;
                case TypeCode.Double:
                    return *(double*)address;
                case TypeCode.Boolean:
                    // Boolean is read as one byte, and any nonzero byte counts as true.
                    return *(byte*)address != 0;
                default:
                    // Reference types cannot be read out of raw memory this way and are rejected.
                    // Remaining value types, such as structs, are marshaled from the address into
                    // a new boxed object.
                    if (!targetType.IsValueType)
                        throw new ArgumentException();
                    return Marshal.PtrToStructure(address, targetType);
            }
        }
        public override unsafe uint AsUInt32() => *(uint*)address;
        public override nint F12AFCAC()
        {
            // When PointerSize is 4 this reads 4 bytes as an Int32, otherwise 8 bytes as an Int64,
            // and the result is sign-extended into a native integer.
            long raw = PointerSize == 4 ? AsInt32() : AsInt64();
            return new IntPtr(raw);
        }
        public override unsafe short AsInt16() => *(short*)address;
        public override unsafe byte AsByte() => *(byte*)address;
        public override unsafe long AsInt64() => *(long*)address;
        public override unsafe ulong AsUInt64() => (ulong)*(long*)address;
        public override Operand Clone() => new ByRefValue(targetType, address);
    }
    private sealed class FloatValue : NumericValue
    {
        private float value;
        public override ushort AsUInt16() => (ushort)value;
        /// <summary>
        /// The casts truncate toward zero, so 3.7f gives 3 and -3.7f gives -3. In an unchecked
        /// context an out-of-range value or NaN gives an unspecified result.
        /// </summary>
        public override int AsInt32() => (int)value;
        public override byte AsByte() => (byte)value;
        public override float AsSingle() => (float)this.value;
        public override sbyte AsSByte() => (sbyte)value;
        public override long AsInt64() => (long)value;
        public override short AsInt16() => (short)value;
        public override char AsChar() => (char)(UInt16)value;
        /// <summary>
        /// Convert.ToBoolean tests value != 0, so any nonzero value, NaN included, is true.
        /// </summary>
        public override bool AsBoolean() => Convert.ToBoolean(value);
        public override object GetRawValue() => value;
        public override double AsDouble() => value;
        public override ulong AsUInt64() => (ulong)value;
        public override uint AsUInt32() => (uint)value;
        public override void Assign(object source)
        {
            var operand = source as Operand;
            // An Operand source is converted through its own AsSingle. Any other object goes
            // through Convert.ToSingle, which throws when it cannot convert the value.
            if (operand != null) value = operand.AsSingle();
            else value = Convert.ToSingle(source);
        }
        public override Operand Clone() => new FloatValue(value);
        public FloatValue(float initial)
        {
            value = initial;
        }
    }
}
