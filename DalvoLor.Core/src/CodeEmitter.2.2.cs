/*
 * Holds operand wrappers nested in CodeEmitter, of two kinds: value holders (char, bool, float,
 * UIntPtr) that convert their stored primitive to other numeric types with C# casts, and
 * location-like operands that read and write through an array element, a native address, a
 * reflective accessor or another operand. Most WriteRaw overrides follow one pattern: an incoming
 * Operand is first converted through that operand's own conversion or raw read, and any other
 * object goes through a System.Convert call. Value holders copy into new instances, while
 * TypeCastValue, PairMessage and RecordPayload return themselves from Copy, so copies keep sharing
 * one target. ReaderBase subclasses are single-slot Store/Load holders, one of which owns
 * unmanaged blocks until FreeAll runs.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

public unsafe partial class CodeEmitter
{
    private sealed partial class UIntPtrValue : CodeEmitter.ValueBase
    {
        public override short AsInt16()
        {
            // ToUInt32 keeps the full 32-bit value and the short cast keeps only its low 16 bits,
            // so an address of 0x12345 yields 0x2345.
            return (short)((UIntPtr)address).ToUInt32();
        }

        public override ushort AsUInt16()
        {
            return (ushort)((UIntPtr)address).ToUInt32();
        }

        public override CodeEmitter.Operand Copy()
        {
            return new CodeEmitter.UIntPtrValue(address);
        }

        public override float AsSingle()
        {
            // Converting the 64-bit value to float keeps about 24 significant bits, so large
            // addresses come back rounded.
            return (float)((UIntPtr)address).ToUInt64();
        }
    }

    private sealed class CharValue : CodeEmitter.ValueBase
    {
        /// <summary>
        /// Stores one UTF-16 code unit; the numeric accessors below reinterpret its 0 to 65535
        /// code.
        /// </summary>
        private char charValue;

        public CharValue(char value)
        {
            charValue = value;
        }

        public override object ReadRaw()
        {
            return charValue;
        }

        public override short AsInt16()
        {
            return (short)charValue;
        }

        public override ushort AsUInt16()
        {
            return charValue;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)charValue;
        }

        public override void WriteRaw(object value)
        {
            CodeEmitter.Operand operand = value as CodeEmitter.Operand;

            if (operand != null)
            {
                charValue = operand.AsChar();

                return;
            }

            // Convert.ToChar throws for numbers outside 0 to 65535 and for strings whose length is
            // not exactly one.
            charValue = System.Convert.ToChar(value);
        }

        public override int ReadInt32()
        {
            return charValue;
        }

        public override uint AsUInt32()
        {
            return charValue;
        }

        public override CodeEmitter.Operand Copy()
        {
            // The copy is an IntValue carrying the character's numeric code, not another
            // CharValue.
            return new CodeEmitter.IntValue(charValue);
        }

        public override byte ReadByte()
        {
            return (byte)charValue;
        }
    }

    private sealed class ResourceScope : CodeEmitter.ReaderBase
    {
        /// <summary>
        /// Pointers are pushed in allocation order, so Load sees the newest one and FreeAll
        /// releases them newest first.
        /// </summary>
        private CodeEmitter.Cursor<nint> pointers;

        public void FreeAll()
        {
            // Drains the cursor completely, popping each pointer before freeing it, so calling
            // FreeAll again does nothing.
            while (pointers.GetCount() != 0)
            {
                Marshal.FreeHGlobal(pointers.Pop());
            }
        }

        public override void Store(object size)
        {
            // The argument must be a boxed IntPtr, because an unboxing cast fails with
            // InvalidCastException for any other boxed type such as an int.
            pointers.Add(Marshal.AllocHGlobal((IntPtr)size));
        }

        public override object Load()
        {
            return pointers.PeekLast();
        }
    }

    private sealed class BoolValue : CodeEmitter.ValueBase
    {
        private bool boolValue;

        public BoolValue(bool value)
        {
            boolValue = value;
        }

        public override object ReadRaw()
        {
            return boolValue;
        }

        public override CodeEmitter.Operand Copy()
        {
            // The copy is an IntValue holding 1 for true and 0 for false.
            return new CodeEmitter.IntValue(ReadInt32());
        }

        public override void WriteRaw(object value)
        {
            CodeEmitter.Operand operand = value as CodeEmitter.Operand;

            if (operand != null)
            {
                boolValue = operand.ReadBoolean();

                return;
            }

            // Convert.ToBoolean treats any nonzero number as true and accepts only the strings
            // "True" and "False", in any letter case.
            boolValue = System.Convert.ToBoolean(value);
        }

        public override int ReadInt32()
        {
            return boolValue ? 1 : 0;
        }
    }

    private class TypeCastValue : CodeEmitter.Operand
    {
        private Type targetType;
        private CodeEmitter.Operand inner;

        public override CodeEmitter.Operand ThrowNotSupported()
        {
            // Builds a StringMessage from the target type instead of throwing.
            return new CodeEmitter.StringMessage(targetType);
        }

        public override CodeEmitter.Operand Copy()
        {
            // Returns the same instance, so writes through a copy reach the same inner operand.
            return this;
        }

        public override object ReadRaw()
        {
            return inner.ReadRaw();
        }

        public override void WriteRaw(object value)
        {
            // An Operand argument is unwrapped to its raw object first, so the inner operand
            // receives a plain value rather than a wrapper.
            CodeEmitter.Operand operand = value as CodeEmitter.Operand;

            if (operand != null)
            {
                value = operand.ReadRaw();
            }

            inner.WriteRaw(value);
        }

        public TypeCastValue(object type, CodeEmitter.Operand innerOperand)
        {
            inner = innerOperand;

            // The constructor argument must be a Type, otherwise this cast throws
            // InvalidCastException.
            this.targetType = (Type)type;
        }
    }

    private sealed class ErrorReporter : CodeEmitter.ReaderBase
    {
        /// <summary>
        /// Holds the single value last passed to Store; Load returns it unchanged, or null before
        /// any Store.
        /// </summary>
        private object storedValue;

        public override void Store(object value)
        {
            storedValue = value;
        }

        public ErrorReporter()
        {
        }

        public override object Load()
        {
            return storedValue;
        }
    }

    private class EnumSource : CodeEmitter.Operand
    {
        private CodeEmitter.DynamicAccessor accessor;

        public override object ReadRaw()
        {
            return accessor.GetValue();
        }

        public override unsafe void WritePointer(void* pointer, Type type)
        {
            accessor.InvokeNative(pointer);
        }

        public override CodeEmitter.Operand Copy()
        {
            return new EnumSource(accessor.Duplicate());
        }

        public override void WriteRaw(object value)
        {
            CodeEmitter.Operand operand = value as CodeEmitter.Operand;

            if (operand != null)
            {
                // An operand is first turned into a source of the accessor's target type, so its
                // raw value already matches what SetValue expects.
                value = operand.CreateSource(accessor.GetTargetType()).ReadRaw();
            }

            accessor.SetValue(value);
        }

        public EnumSource(object value)
        {
            // Closes GenericAccessor<> over the runtime type of value via reflection and passes
            // value to its constructor, so a null value fails at GetType with
            // NullReferenceException.
            accessor = (CodeEmitter.DynamicAccessor)Activator.CreateInstance(typeof(CodeEmitter.GenericAccessor<>).MakeGenericType(new Type[] { value.GetType() }), new object[] { value });
        }
    }

    private abstract class ReaderBase
    {
        public abstract void Store(object value);

        public abstract object Load();

        protected ReaderBase()
        {
        }
    }

    /// <summary>
    /// Acts as a reference to one slot of an array: reads and writes go through Array.GetValue and
    /// SetValue at the fixed index.
    /// </summary>
    private sealed class PairMessage : CodeEmitter.Operand
    {
        private int index;

        private System.Array array;

        private static ConcurrentDictionary<System.Type, ElementWriter> setterCache;

        static PairMessage()
        {
            setterCache = new ConcurrentDictionary<System.Type, ElementWriter>();
        }

        public PairMessage(object arrayObject, int elementIndex)
        {
            array = (System.Array)arrayObject;
            index = elementIndex;
        }

        internal unsafe delegate void ElementWriter(void* pointer, System.Array array, int index);

        public override object ReadRaw()
        {
            return array.GetValue(index);
        }

        public override CodeEmitter.Operand Copy()
        {
            return this;
        }

        public override CodeEmitter.Operand ThrowNotSupported()
        {
            // Takes a snapshot of the current element, typed as the array's element type, as a
            // fresh operand that no longer tracks the slot.
            return CodeEmitter.Operand.From(ReadRaw(), array.GetType().GetElementType());
        }

        public override nint GetNativeInt()
        {
            // UnsafeAddrOfPinnedArrayElement does not pin; the returned address stays valid only
            // while the caller keeps the array pinned.
            return Marshal.UnsafeAddrOfPinnedArrayElement(array, index);
        }

        public override void WriteRaw(object value)
        {
            CodeEmitter.Operand operand = value as CodeEmitter.Operand;

            // Array.SetValue accepts only widening conversions, so a boxed int stored into a
            // byte[] would throw unless converted to the element type first.
            System.Type elementType = array.GetType().GetElementType();

            if (operand != null)
            {
                value = operand.CreateSource(elementType).ReadRaw();
            }
            else
            {
                // Narrowing is checked: writing 300 into a byte[] makes Convert.ToByte throw
                // OverflowException. Other element types, such as float, double or bool, pass
                // through unconverted to SetValue.
                switch (System.Type.GetTypeCode(elementType))
                {
                    case System.TypeCode.Char:
                        value = System.Convert.ToChar(value);
                        break;

                    case System.TypeCode.SByte:
                        value = System.Convert.ToSByte(value);
                        break;

                    case System.TypeCode.Byte:
                        value = System.Convert.ToByte(value);
                        break;

                    case System.TypeCode.Int16:
                        value = System.Convert.ToInt16(value);
                        break;

                    case System.TypeCode.UInt16:
                        value = System.Convert.ToUInt16(value);
                        break;

                    case System.TypeCode.Int32:
                        value = System.Convert.ToInt32(value);
                        break;

                    case System.TypeCode.UInt32:
                        value = System.Convert.ToUInt32(value);
                        break;

                    case System.TypeCode.Int64:
                        value = System.Convert.ToInt64(value);
                        break;

                    case System.TypeCode.UInt64:
                        value = System.Convert.ToUInt64(value);
                        break;
                }
            }

            array.SetValue(value, index);
        }
    }

    private class RecordPayload : CodeEmitter.Operand
    {
        /// <summary>
        /// Every member forwards to this operand, and Copy returns the same wrapper, so the wrapper
        /// adds no behaviour of its own.
        /// </summary>
        private CodeEmitter.Operand inner;

        public override object GetFieldValue(FieldInfo field)
        {
            return inner.GetFieldValue(field);
        }

        public override void WriteField(FieldInfo field, object value)
        {
            inner.WriteField(field, value);
        }

        public override object ReadRaw()
        {
            return inner.ReadRaw();
        }

        public override unsafe void WritePointer(void* pointer, System.Type type)
        {
            inner.WritePointer(pointer, type);
        }

        public override CodeEmitter.Operand Copy()
        {
            return this;
        }

        public override void WriteRaw(object value)
        {
            inner.WriteRaw(value);
        }

        public RecordPayload(CodeEmitter.Operand innerOperand)
        {
            inner = innerOperand;
        }
    }

    private sealed class FloatValue : CodeEmitter.ValueBase
    {
        private float floatValue;

        public FloatValue(float value)
        {
            floatValue = value;
        }

        /// <summary>
        /// Float-to-integer casts truncate toward zero, so 3.7f gives 3 and -1.5f gives -1; values
        /// outside the target range give unspecified results in unchecked code.
        /// </summary>
        public override byte ReadByte()
        {
            return (byte)floatValue;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)floatValue;
        }

        public override uint AsUInt32()
        {
            return (uint)floatValue;
        }

        public override bool ReadBoolean()
        {
            // True for every nonzero value, including NaN, since only 0 and -0 compare equal to
            // zero.
            return System.Convert.ToBoolean(floatValue);
        }

        public override ulong AsUInt64()
        {
            return (ulong)floatValue;
        }

        public override float AsSingle()
        {
            return floatValue;
        }

        public override char AsChar()
        {
            // Truncates through ushort first, so 65.9f becomes 65, which is 'A'.
            return (char)(ushort)floatValue;
        }

        public override ushort AsUInt16()
        {
            return (ushort)floatValue;
        }

        public override int ReadInt32()
        {
            return (int)floatValue;
        }

        public override void WriteRaw(object value)
        {
            CodeEmitter.Operand operand = value as CodeEmitter.Operand;

            if (operand != null)
            {
                floatValue = operand.AsSingle();

                return;
            }

            floatValue = System.Convert.ToSingle(value);
        }

        public override short AsInt16()
        {
            return (short)floatValue;
        }

        public override CodeEmitter.Operand Copy()
        {
            return new CodeEmitter.FloatValue(floatValue);
        }

        public override object ReadRaw()
        {
            return floatValue;
        }

        public override long AsInt64()
        {
            return (long)floatValue;
        }

        public override double ReadDouble()
        {
            // Widening to double is exact, so this returns the same number the float holds.
            return floatValue;
        }
    }

    private sealed partial class ByRefSource : CodeEmitter.Operand
    {
        private Type targetType;

        /// <summary>
        /// Native address of the referenced data; each read reinterprets the bytes there according
        /// to the requested type.
        /// </summary>
        private nint address;

        public override unsafe char AsChar()
        {
            // Reads two bytes as one UTF-16 code unit.
            return (char)*((ushort*)address);
        }

        public override unsafe int ReadInt32()
        {
            return *((int*)address);
        }

        public override unsafe object ReadRaw()
        {
            if (targetType.IsValueType)
            {
                // Value types are marshalled from unmanaged memory into a new boxed instance of
                // targetType via PtrToStructure.
                return Marshal.PtrToStructure(address, targetType);
            }

            switch (Type.GetTypeCode(targetType))
            {
                case TypeCode.Char:
                    {
                        return (char)*((ushort*)address);
                    }

                case TypeCode.SByte:
                    {
                        return *((sbyte*)address);
                    }

                case TypeCode.Byte:
                    {
                        return *((byte*)address);
                    }

                case TypeCode.Int16:
                    {
                        return *((short*)address);
                    }

                case TypeCode.UInt16:
                    {
                        return *((ushort*)address);
                    }

                case TypeCode.Int32:
                    {
                        return *((int*)address);
                    }

                case TypeCode.UInt32:
                    {
                        return *((uint*)address);
                    }

                case TypeCode.Int64:
                    {
                        return *((long*)address);
                    }

                case TypeCode.UInt64:
                    {
                        return (ulong)*((long*)address);
                    }

                case TypeCode.Single:
                    {
                        return *((float*)address);
                    }

                case TypeCode.Double:
                    {
                        return *((double*)address);
                    }

                default:
                    {
                        throw new ArgumentException();
                    }
            }
        }

        public override unsafe float AsSingle()
        {
            return *((float*)address);
        }

        public override nint GetNativeInt()
        {
            // Reads four bytes when pointers are 32-bit and eight bytes otherwise, matching the
            // width of a native pointer stored at the address.
            return new IntPtr(CodeEmitter.Operand.PointerSize == 4 ? ReadInt32() : AsInt64());
        }

        public override unsafe short AsInt16()
        {
            return *((short*)address);
        }
    }
}
