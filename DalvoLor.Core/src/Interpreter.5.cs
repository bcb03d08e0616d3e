/*
 * OperandPair presents one array element as an operand. Reads use Array.GetValue, writes first
 * convert the incoming value to the array's element type, and F12AFCAC returns the element's
 * address. Clone returns the same instance, so every copy keeps pointing at the same array slot.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

public partial class Interpreter
{
    private sealed class OperandPair : Operand
    {
        private Array elements;
        private int index;
        private static ConcurrentDictionary<Type, ElementSetter> converterCache = new ConcurrentDictionary<Type, ElementSetter>();

        public override void Assign(object value)
        {
            System.Type ?element_type = elements.GetType().GetElementType();
            var element_target = value as Interpreter.Operand;
            if (element_target != null)
                value = element_target.WrapForType(element_type!).GetRawValue();
            // handle narrowing conversions
            switch (Type.GetTypeCode(element_type))
            {
                case TypeCode.SByte:
                    value = Convert.ToSByte(value);
                    break;
                case TypeCode.Byte:
                    value = Convert.ToByte(value);
                    break;
                case TypeCode.Char:
                    value = Convert.ToChar(value);
                    break;
                case TypeCode.Int16:
                    value = Convert.ToInt16(value);
                    break;
                case TypeCode.UInt16:
                    value = Convert.ToUInt16(value);
                    break;
                case TypeCode.Int32:
                    value = Convert.ToInt32(value);
                    break;
                case TypeCode.UInt32:
                    value = Convert.ToUInt32(value);
                    break;
                case TypeCode.Int64:
                    value = Convert.ToInt64(value);
                    break;
                case TypeCode.UInt64:
                    value = Convert.ToUInt64(value);
                    break;
            }
            elements.SetValue(value, index);
        }
        public override object GetRawValue() => elements.GetValue(index);
        public override Operand Clone() => this;
        /// <summary>
        /// Builds an operand from the element's current value through ConvertValue, typed by the
        /// array's element type.
        /// </summary>
        public override Operand CreateView() => ConvertValue(GetRawValue(), elements.GetType().GetElementType()!);

        internal unsafe delegate void ElementSetter(void* target, Array array, int position);
        /// <summary>
        /// Marshal.UnsafeAddrOfPinnedArrayElement computes the address without pinning the array,
        /// so the array must stay pinned for as long as the address is used.
        /// </summary>
        public override nint F12AFCAC() => Marshal.UnsafeAddrOfPinnedArrayElement(elements, index);
    }
}
