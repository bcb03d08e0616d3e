/*
 * Converts interpreter operands to and from CLR types. WrapForType re-wraps an existing operand as
 * the Operand subclass matching a target type, reading its value through the virtual As*
 * accessors, while ConvertValue builds the same kinds of operand from a boxed object via Convert.
 * The base As* methods convert GetRawValue with Convert, so subclasses need override only what
 * they hold natively; pointer and view accessors throw by default. The static constructor records
 * the pointer size and finds a reflected method by its signature.
 */
using System;
using System.Reflection;

public partial class Interpreter
{
    private abstract partial class Operand
    {
        /// <summary>
        /// Checks run in order: by-ref, enum, primitive TypeCodes, native ints, pointers,
        /// BarrierWrapper, other value types, then ObjectValue for reference types. The enum test
        /// must come before the switch because GetTypeCode of an enum returns its underlying type's
        /// code, so without it an enum would become a plain integer operand.
        /// </summary>
        public virtual unsafe Operand WrapForType(Type type)
        {
            if (type.IsByRef)
            {
                // The element type is paired with this operand's address from AsIntPtr, which
                // throws in the base class, so only subclasses overriding it can be wrapped by
                // reference.
                type = type.GetElementType();
                return new ByRefValue(type, this.AsIntPtr());
            }
            if (type.IsEnum)
            {
                object enumValue = this.GetRawValue();
                // A raw integer is boxed as the target enum, e.g. 2 becomes that enum's member
                // with value 2.
                if (!(enumValue is Enum))
                {
                    enumValue = Enum.ToObject(type, enumValue);
                }
                return new ObjectEnumValue(enumValue);
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return new BoolValue(this.AsBoolean());
                case TypeCode.Char:
                    return new CharValue(this.AsChar());
                case TypeCode.SByte:
                    return new SByteValue(this.AsSByte());
                case TypeCode.Byte:
                    return new ByteValue(this.AsByte());
                case TypeCode.Int16:
                    return new ShortValue(this.AsInt16());
                case TypeCode.UInt16:
                    return new ShortValue2(this.AsUInt16());
                case TypeCode.Int32:
                    return new IntValue(this.AsInt32());
                case TypeCode.UInt32:
                    return new UIntValue(this.AsUInt32());
                case TypeCode.Int64:
                    return new LongValue(this.AsInt64());
                case TypeCode.UInt64:
                    return new UInt64Value(this.AsUInt64());
                case TypeCode.Single:
                    return new FloatValue(this.AsSingle());
                case TypeCode.Double:
                    return new DoubleValue(this.AsDouble());
                // nint, nuint, pointers and non-primitive structs all report TypeCode.Object, so
                // exact type tests tell them apart here.
                default:
                    if (type == typeof(nint))
                    {
                        return new Codec(this.AsIntPtr());
                    }
                    if (type == typeof(nuint))
                    {
                        // Reinterprets the address through void* as an unsigned native integer
                        // with the same bits.
                        void* value = (void*)this.AsIntPtr();
                        return new NativeIntValue((nuint)value);
                    }
                    if (type.IsPointer)
                    {
                        return new Codec(this.AsIntPtr());
                    }
                    if (type == typeof(BarrierWrapper))
                    {
                        // BarrierWrapper wraps this operand itself rather than its raw value.
                        return new BarrierWrapper(this);
                    }
                    if (type.IsValueType)
                    {
                        return new ArrayOrEnumValue(type, this.GetRawValue());
                    }
                    return new ObjectValue(this.GetRawValue());
            }
        }

        /// <summary>
        /// Base numeric accessors convert the boxed GetRawValue through Convert, so they throw when
        /// the value is not convertible or out of range, e.g. AsByte on 300 throws
        /// OverflowException.
        /// </summary>
        public virtual float AsSingle()
        {
            return Convert.ToSingle(this.GetRawValue());
        }

        public virtual double AsDouble()
        {
            return Convert.ToDouble(this.GetRawValue());
        }

        /// <summary>
        /// The base throws; only overriding subclasses accept a write through a pointer.
        /// </summary>
        public virtual unsafe void SetPointer(void* pointer, Type type)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Like WrapForType but from a boxed value, with no by-ref case and extra branches for
        /// CachedConverter, NativeIntPointerValue, ObjectWrapper and BoxedReference. The nint and
        /// nuint casts are unboxing casts, so the box must hold exactly that type or an
        /// InvalidCastException follows.
        /// </summary>
        public static unsafe Operand ConvertValue(object value, Type type)
        {
            if (type.IsEnum)
            {
                if (!(value is Enum))
                {
                    value = Enum.ToObject(type, value);
                }
                return new ObjectEnumValue(value);
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return new BoolValue(Convert.ToBoolean(value));
                case TypeCode.Char:
                    return new CharValue(Convert.ToChar(value));
                case TypeCode.SByte:
                    return new SByteValue(Convert.ToSByte(value));
                case TypeCode.Byte:
                    return new ByteValue(Convert.ToByte(value));
                case TypeCode.Int16:
                    return new ShortValue(Convert.ToInt16(value));
                case TypeCode.UInt16:
                    return new ShortValue2(Convert.ToUInt16(value));
                case TypeCode.Int32:
                    return new IntValue(Convert.ToInt32(value));
                case TypeCode.UInt32:
                    return new UIntValue(Convert.ToUInt32(value));
                case TypeCode.Int64:
                    return new LongValue(Convert.ToInt64(value));
                case TypeCode.UInt64:
                    return new UInt64Value(Convert.ToUInt64(value));
                case TypeCode.Single:
                    return new FloatValue(Convert.ToSingle(value));
                case TypeCode.Double:
                    return new DoubleValue(Convert.ToDouble(value));
                default:
                    if (type == typeof(nint))
                    {
                        return new Codec((nint) value);
                    }
                    if (type == typeof(nuint))
                    {
                        return new NativeIntValue((nuint) value);
                    }
                    if (type.IsPointer)
                    {
                        // Pointer.Unbox expects a System.Reflection.Pointer box, the form
                        // reflection uses for pointer values.
                        return new Codec(new IntPtr(Pointer.Unbox(value)));
                    }
                    if (type == typeof(CachedConverter))
                    {
                        return new CachedConverter((nint) value);
                    }
                    if (type == typeof(NativeIntPointerValue))
                    {
                        return new NativeIntPointerValue((nint) value);
                    }
                    if (type == typeof(ObjectWrapper))
                    {
                        return new ObjectWrapper(value);
                    }
                    if (type == typeof(BoxedReference))
                    {
                        return new BoxedReference(value);
                    }
                    if (type.IsValueType)
                    {
                        return new ArrayOrEnumValue(type, value);
                    }
                    return new ObjectValue(value);
            }
        }

        public virtual nint AsIntPtr()
        {
            throw new InvalidOperationException();
        }

        public virtual ulong AsUInt64()
        {
            return Convert.ToUInt64(this.GetRawValue());
        }

        public virtual int AsInt32()
        {
            return Convert.ToInt32(this.GetRawValue());
        }

        public virtual bool AsBoolean()
        {
            return Convert.ToBoolean(this.GetRawValue());
        }

        public virtual char AsChar()
        {
            return Convert.ToChar(this.GetRawValue());
        }

        public virtual ushort AsUInt16()
        {
            return Convert.ToUInt16(this.GetRawValue());
        }

        public virtual long AsInt64()
        {
            return Convert.ToInt64(this.GetRawValue());
        }

        public virtual sbyte AsSByte()
        {
            return Convert.ToSByte(this.GetRawValue());
        }

        public virtual byte AsByte()
        {
            return Convert.ToByte(this.GetRawValue());
        }

        /// <summary>
        /// No-op default; with CheckFlag returning false, subclasses override only when they carry
        /// such state.
        /// </summary>
        public virtual void Reset()
        {
        }

        public virtual bool CheckFlag()
        {
            return false;
        }

        public virtual short AsInt16()
        {
            return Convert.ToInt16(this.GetRawValue());
        }

        public virtual Operand CreateView()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Runs once before Operand is first used. Takes the first public method from GetMethods
        /// with two parameters whose first is void*, which SetPointer matches; if several matched,
        /// GetMethods order decides, and if none match UnsafeMethodInfo stays unassigned.
        /// </summary>
        static Operand()
        {
            PointerSize = IntPtr.Size;
            MethodInfo[] methods = typeof(Operand).GetMethods();
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 2 && parameters[0].ParameterType == typeof(void*))
                {
                    UnsafeMethodInfo = method;
                    break;
                }
            }
        }
    }
}
