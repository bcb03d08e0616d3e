/*
 * Provides helpers built around a common value model: the static constructor of BD8E8EB9 records
 * the pointer size and looks up a two-parameter method by reflection, B7A3E539 tracks unmanaged
 * blocks until they are released together, and v forms 128-bit products of 64-bit operands. w
 * holds a single byte and converts it to wider or narrower integer types. F21C54B5 forwards reads
 * and writes to a D6052EB2 built from a raw pointer, and y decodes the low four bits of a flag
 * value into a calling convention.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

public partial class EF3FEE37
{
    private abstract partial class BD8E8EB9
    {
        unsafe static BD8E8EB9()
        {
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one.
            A1BA7688 = IntPtr.Size;
            MethodInfo[] methods = typeof(EF3FEE37.BD8E8EB9).GetMethods();
            MethodInfo methodInfo = null;
            // The loop stops at the first public method whose first of exactly two parameters is
            // void*.
            for (int i = 0; i < methods.Length; i++)
            {
                methodInfo = methods[i];
                ParameterInfo[] parameters = methodInfo.GetParameters();
                if (parameters.Length == 2 && parameters[0].ParameterType == typeof(void*))
                {
                    break;
                }
            }
            EF3FEE37.BD8E8EB9.awt = methodInfo;
        }
    }
    private sealed class B7A3E539 : EF3FEE37.x
    {
        /// <summary>
        /// Holds every block from B53DAC20 until D33D193B frees it, since AllocHGlobal memory is
        /// not reclaimed by the garbage collector.
        /// </summary>
        private EF3FEE37.C9B1270B<nint> allocations;

        public override void B53DAC20(object size)
        {
            // The (nint) unboxing cast throws InvalidCastException unless size holds a boxed nint.
            this.allocations.avw(Marshal.AllocHGlobal((nint)size));
        }

        public void D33D193B()
        {
            // Frees each value avv() yields for as long as awa() reports a nonzero value.
            while (this.allocations.awa() != 0)
            {
                Marshal.FreeHGlobal(this.allocations.avv());
            }
        }

        public override object awx()
        {
            return this.allocations.avu();
        }
    }
    private sealed class v
    {
        public ulong awy;

        public ulong awz;

        /// <summary>
        /// Schoolbook multiplication on 32-bit halves; the fifth product word gives carry ripples
        /// room past index 3. For example, 2^32 times 2^32 has only the i=1, j=1 partial product,
        /// 1, which lands in product[2], giving awy=1 and awz=0, which is 2^64.
        /// </summary>
        public void axa(ulong left, ulong right)
        {
            uint[] leftParts = new uint[] { (uint)left, (uint)(left >> 32) };
            uint[] rightParts = new uint[] { (uint)right, (uint)(right >> 32) };
            uint[] product = new uint[5];
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    ulong partialProduct = (ulong)leftParts[i] * (ulong)rightParts[j];
                    int index = i + j;
                    uint carry = this.AddWithCarry(ref product[index++], (uint)partialProduct);
                    // This addition cannot wrap: the largest high half is 0xFFFFFFFE, from
                    // 0xFFFFFFFF squared, so adding a carry of 1 still fits.
                    carry = this.AddWithCarry(ref product[index++], (uint)(partialProduct >> 32) + carry);
                    while (carry != 0u)
                    {
                        carry = this.AddWithCarry(ref product[index++], carry);
                    }
                }
            }
            // awz receives the low 64 bits and awy the high 64 bits.
            this.awz = product[0] + ((ulong)product[1] << 32);
            this.awy = product[2] + ((ulong)product[3] << 32);
        }

        /// <summary>
        /// Multiplies the magnitudes unsigned and then negates the result when exactly one sign is
        /// negative; for example, -3 and 2 yield awz=0xFFFFFFFFFFFFFFFA with awy all ones.
        /// </summary>
        public void axb(long left, long right)
        {
            bool leftNegative = left < 0;
            if (leftNegative)
            {
                // For long.MinValue, negation in an unchecked context leaves the value unchanged,
                // and the later ulong cast still gives the correct magnitude of 2^63.
                left = -left;
            }
            bool rightNegative = right < 0;
            if (rightNegative)
            {
                right = -right;
            }
            this.axa((ulong)left, (ulong)right);
            if (leftNegative ^ rightNegative)
            {
                this.axc();
            }
        }

        /// <summary>
        /// Two's-complement negation of the 128-bit pair: when the low word is zero, the borrow
        /// decrements the high word before inversion. For example, awy=1 and awz=0 (2^64) becomes
        /// awy all ones and awz=0.
        /// </summary>
        public void axc()
        {
            ulong low = this.awz;
            this.awz = (ulong)(-(long)this.awz);
            if (low == 0UL)
            {
                this.awy--;
            }
            this.awy = ~this.awy;
        }

        private uint AddWithCarry(ref uint target, uint value)
        {
            uint previous = target;
            target = target + value;
            // An unsigned sum smaller than its starting value means it wrapped, so 1 is returned
            // as the carry.
            return target < previous ? 1u : 0u;
        }
    }
    private sealed class w : EF3FEE37.lt
    {
        private byte value;

        public override long C22FBFAC()
        {
            return (long)((ulong)this.value);
        }

        public override ulong C5AC4008()
        {
            return (ulong)this.value;
        }

        public override int awf()
        {
            return (int)this.value;
        }

        public override uint awe()
        {
            return (uint)this.value;
        }

        public override ushort F0190437()
        {
            return (ushort)this.value;
        }

        public override object avr()
        {
            return this.value;
        }

        public override EF3FEE37.BD8E8EB9 avo()
        {
            return new EF3FEE37.ac(this.value);
        }

        public override short EE311484()
        {
            return (short)this.value;
        }

        /// <summary>
        /// In an unchecked context, values above 127 become negative; for example, 200 becomes -56.
        /// </summary>
        public override sbyte AD1003A6()
        {
            return (sbyte)this.value;
        }

        public override byte awd()
        {
            return this.value;
        }

        /// <summary>
        /// Another BD8E8EB9 supplies its byte through awd; any other value goes through
        /// Convert.ToByte, which throws OverflowException outside 0 to 255.
        /// </summary>
        public override void A29ED02B(object a)
        {
            EF3FEE37.BD8E8EB9 other = a as EF3FEE37.BD8E8EB9;
            if (other != null)
            {
                this.value = other.awd();
                return;
            }
            this.value = Convert.ToByte(a);
        }
    }
    private abstract class x
    {
        public abstract void B53DAC20(object p0);

        public abstract object awx();

        protected x()
        {
        }
    }
    private class F21C54B5 : EF3FEE37.BD8E8EB9
    {
        /// <summary>
        /// Created from the pointer in the constructor and receiving every read and write.
        /// </summary>
        private EF3FEE37.D6052EB2 target;

        private static ConcurrentDictionary<System.Type, EF3FEE37.F21C54B5.cp> delegateCache;

        public override void A29ED02B(object a)
        {
            EF3FEE37.BD8E8EB9 other = a as EF3FEE37.BD8E8EB9;
            if (other != null)
            {
                // Converts a wrapped source with awg, using the target's bxg() result, then
                // unwraps it with avr() before storing.
                a = other.awg(this.target.bxg()).avr();
            }
            this.target.bxi(a);
        }

        public override object awv(FieldInfo a)
        {
            return this.target.bxe(a);
        }

        public override EF3FEE37.BD8E8EB9 avo()
        {
            // Returns the same instance rather than a copy, so callers share its target.
            return this;
        }

        static F21C54B5()
        {
            ConcurrentDictionary<System.Type, F21C54B5.cp> cache = new ConcurrentDictionary<System.Type, EF3FEE37.F21C54B5.cp>();
            EF3FEE37.F21C54B5.delegateCache = cache;
        }

        public override object avr()
        {
            return this.target.bxd();
        }

        /// <summary>
        /// The type argument is ignored; only the address reaches the target.
        /// </summary>
        public unsafe override void BF2F3D27(void* address, System.Type a)
        {
            this.target.bxj(address);
        }

        public override void C902140F(FieldInfo a, object b)
        {
            this.target.bxh(a, b);
        }

        public unsafe F21C54B5(IntPtr a)
        {
            this.target = new EF3FEE37.D6052EB2(a.ToPointer());
        }
        internal unsafe delegate IntPtr cp(void* p0);
    }
    private sealed partial class y
    {
        private System.Type B4B7DE09;

        private System.Type[] axq;

        private uint A099130F;

        private EF3FEE37.ll axr;

        [System.Runtime.CompilerServices.SpecialName]
        public CallingConvention axs()
        {
            // The low four bits select the convention: 1 Cdecl, 2 StdCall, 3 ThisCall, 4 FastCall,
            // and every other value Winapi.
            int kind = (int)this.axr & 15;
            switch (kind)
            {
                case 1:
                    return CallingConvention.Cdecl;
                case 2:
                    return CallingConvention.StdCall;
                case 3:
                    return CallingConvention.ThisCall;
                case 4:
                    return CallingConvention.FastCall;
                default:
                {
                    return CallingConvention.Winapi;
                }
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool DB36FB93()
        {
            // Only the low four bits of axr are tested against the listed values; higher bits
            // never change the result.
            int kind = (int)this.axr & 15;
            switch (kind)
            {
                case (int)EF3FEE37.ll.BF211519:
                case 1:
                case (int)EF3FEE37.ll.C0AF649D:
                case (int)EF3FEE37.ll.F2B1FC22:
                case (int)EF3FEE37.ll.B7110D30:
                case 5:
                case 9:
                case (int)EF3FEE37.ll.EE306F82:
                    return true;
            }
            return false;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public System.Type axt()
        {
            return this.B4B7DE09;
        }
    }
}
