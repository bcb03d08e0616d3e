/*
 * Defines nested wrappers derived from EAB56084 that hold a number or object and hand it back
 * converted to other primitive forms. gp works on C1185311 and has static two-operand routines
 * that pass both operands through ew and wrap the low result, plus a 0 or 1 flag, in an fh. hz
 * forwards its static routines to ch or gp depending on EAB56084.bti. gv and hl wrap unsigned 64-
 * and 16-bit values, CD05BA96 hands storage to a gw built for the value's runtime type, and hj and
 * ht only hold fields.
 */
using System;

public partial class CA135317
{
	private abstract class B313CA9B : EAB56084
	{
		/// <summary>
		/// Reads the value through D3AC890C as an int when EAB56084.bti is 4, otherwise through
		/// E13FD336 as a long, then widens either one to long for the IntPtr constructor.
		/// </summary>
		public override nint bih()
		{
			long value;
			if (EAB56084.bti != 4)
			{
				value = E13FD336();
			}
			else
			{
				value = D3AC890C();
			}
			return new IntPtr(value);
		}

		protected B313CA9B()
		{
		}

		public override bool btj()
		{
			return true;
		}
	}

	private sealed partial class gp : B313CA9B
	{
		public static EAB56084 bye(EAB56084 left, EAB56084 right)
		{
			long x = left.E13FD336();
			long y = right.E13FD336();
			ew result = new ew();
			result.E7AC388D(x, y);
			// The flag is 0 only when bre equals the sign extension of brf. For example, brf = -5
			// with bre = -1 gives 0, but brf = -5 with bre = 0 gives 1.
			bool overflow = (long)result.bre != ((long)result.brf < 0 ? -1L : 0L);
			return new fh(new gp((long)result.brf), overflow ? 1 : 0);
		}

		public override uint F9352111()
		{
			return (uint)C1185311;
		}

		public static EAB56084 A1985329(EAB56084 left, EAB56084 right)
		{
			long x = left.E13FD336();
			long y = right.E13FD336();
			ew result = new ew();
			result.E7AC388D(x, y);
			bool overflow = (long)result.bre != ((long)result.brf < 0 ? -1L : 0L);
			return new fh(new gp((long)result.brf), overflow ? 1 : 0);
		}

		public static EAB56084 byf(EAB56084 left, EAB56084 right)
		{
			long x = left.E13FD336();
			long y = right.E13FD336();
			// Plain long division that truncates toward zero, so 7 / -2 gives -3. A zero divisor
			// throws DivideByZeroException, and long.MinValue / -1 throws OverflowException. No fh
			// or flag is produced here.
			return new gp(x / y);
		}

		public static EAB56084 FF869306(EAB56084 left, EAB56084 right)
		{
			ulong x = left.C494BC2B();
			ulong y = right.C494BC2B();
			ew result = new ew();
			result.brg(x, y);
			// Unsigned variant: the flag is 1 whenever bre is non-zero, and brf is reinterpreted
			// as a long for gp.
			return new fh(new gp((long)result.brf), result.bre != 0ul ? 1 : 0);
		}

		public static EAB56084 DC15FBBE(EAB56084 left, EAB56084 right)
		{
			ulong x = left.C494BC2B();
			ulong y = right.C494BC2B();
			ew result = new ew();
			result.brg(x, y);
			return new fh(new gp((long)result.brf), result.bre != 0ul ? 1 : 0);
		}

		public static EAB56084 E38EF239(EAB56084 left, EAB56084 right)
		{
			ulong x = left.C494BC2B();
			ulong y = right.C494BC2B();
			ew result = new ew();
			result.brg(x, y);
			return new fh(new gp((long)result.brf), result.bre != 0ul ? 1 : 0);
		}

		public static EAB56084 CD156D03(EAB56084 left, EAB56084 right)
		{
			ulong x = left.C494BC2B();
			ulong y = right.C494BC2B();
			ew result = new ew();
			result.brg(x, y);
			return new fh(new gp((long)result.brf), result.bre != 0ul ? 1 : 0);
		}

		public override EAB56084 bgu()
		{
			return new gp(C1185311);
		}

		public static EAB56084 byg(EAB56084 left, EAB56084 right)
		{
			ulong x = left.C494BC2B();
			ulong y = right.C494BC2B();
			ew result = new ew();
			result.brg(x, y);
			return new fh(new gp((long)result.brf), result.bre != 0ul ? 1 : 0);
		}

		public override int D3AC890C()
		{
			return (int)C1185311;
		}

		public override short bhn()
		{
			return (short)C1185311;
		}

		public override byte DB034110()
		{
			return (byte)C1185311;
		}

		public static EAB56084 byh(EAB56084 left, EAB56084 right)
		{
			long x = left.E13FD336();
			long y = right.E13FD336();
			ew result = new ew();
			result.E7AC388D(x, y);
			bool overflow = (long)result.bre != ((long)result.brf < 0 ? -1L : 0L);
			return new fh(new gp((long)result.brf), overflow ? 1 : 0);
		}

		public override sbyte bht()
		{
			return (sbyte)C1185311;
		}

		public static EAB56084 F31A0535(EAB56084 left, EAB56084 right)
		{
			ulong x = left.C494BC2B();
			ulong y = right.C494BC2B();
			ew result = new ew();
			result.brg(x, y);
			return new fh(new gp((long)result.brf), result.bre != 0ul ? 1 : 0);
		}

		public static EAB56084 byi(EAB56084 left, EAB56084 right)
		{
			long x = left.E13FD336();
			long y = right.E13FD336();
			ew result = new ew();
			result.E7AC388D(x, y);
			bool overflow = (long)result.bre != ((long)result.brf < 0 ? -1L : 0L);
			return new fh(new gp((long)result.brf), overflow ? 1 : 0);
		}

		public override float bhv()
		{
			return C1185311;
		}

		public override bool bhl()
		{
			return C1185311 != 0L;
		}
	}

	private sealed class gv : EAB56084
	{
		/// <summary>
		/// Holds an unsigned 64-bit value. The signed and narrower getters reinterpret or truncate
		/// its bits rather than range-checking them.
		/// </summary>
		private ulong value;

		public override long E13FD336()
		{
			// Bit reinterpretation, so ulong.MaxValue comes back as -1.
			return (long)value;
		}

		public override uint F9352111()
		{
			return (uint)value;
		}

		public override void D19F6FAC(object source)
		{
			// Another EAB56084 is read through its unsigned 64-bit getter. Any other object goes
			// through Convert.ToUInt64, which throws OverflowException for a negative number.
			EAB56084 other = source as EAB56084;
			if (other != null)
			{
				value = other.C494BC2B();
			}
			else
			{
				value = Convert.ToUInt64(source);
			}
		}

		public override ushort A019D6AB()
		{
			return (ushort)value;
		}

		public override byte DB034110()
		{
			return (byte)value;
		}

		public override ulong C494BC2B()
		{
			return value;
		}

		public override EAB56084 bgu()
		{
			// The copy keeps the same 64 bits but as a signed gp, so values above long.MaxValue
			// turn negative.
			return new gp((long)value);
		}

		public override object bgv()
		{
			return value;
		}

		public override EAB56084 btk(Type targetType)
		{
			// float and double are built directly from the unsigned value, so large values are not
			// first reinterpreted as negative longs. Every other target falls through to the base
			// conversion.
			if (targetType == typeof(float))
			{
				return new ef((float)value);
			}
			if (targetType == typeof(double))
			{
				return new DD36C892(value);
			}
			return base.btk(targetType);
		}

		public override sbyte bht()
		{
			return (sbyte)value;
		}

		public override int D3AC890C()
		{
			return (int)value;
		}

		public override short bhn()
		{
			return (short)value;
		}

		public gv(ulong value)
		{
			this.value = value;
		}
	}

	private sealed class hj : gf
	{
		private object value;

		public hj()
		{
		}

		public override void boj(object newValue)
		{
			value = newValue;
		}

		public override object bnr()
		{
			return value;
		}
	}

	private sealed class hl : B313CA9B
	{
		/// <summary>
		/// Holds an unsigned 16-bit value. Wider getters zero-extend it, so 0xFFFF gives 65535 as
		/// int, long or ulong.
		/// </summary>
		private ushort value;

		public override char bhg()
		{
			return (char)value;
		}

		public override EAB56084 bgu()
		{
			return new ch(value);
		}

		public override byte DB034110()
		{
			return (byte)value;
		}

		public override uint F9352111()
		{
			return value;
		}

		public override ulong C494BC2B()
		{
			return value;
		}

		public override long E13FD336()
		{
			return value;
		}

		public override sbyte bht()
		{
			// Narrower signed getters truncate, so 0xFFFF gives -1 here and in bhn, and 255 from
			// DB034110.
			return (sbyte)value;
		}

		public override ushort A019D6AB()
		{
			return value;
		}

		public override object bgv()
		{
			return value;
		}

		public override short bhn()
		{
			return (short)value;
		}

		/// <summary>
		/// Another EAB56084 is read through A019D6AB. Other objects go through Convert.ToUInt16,
		/// which throws OverflowException outside 0 to 65535.
		/// </summary>
		public override void D19F6FAC(object source)
		{
			EAB56084 other = source as EAB56084;
			if (other != null)
			{
				value = other.A019D6AB();
				return;
			}
			value = Convert.ToUInt16(source);
		}

		public override int D3AC890C()
		{
			return value;
		}

		public hl(ushort value)
		{
			this.value = value;
		}
	}

	private sealed class ht
	{
		private int first;

		private int second;

		private int third;

		private byte kind;

		/// <summary>
		/// Plain accessors: C6153AAC returns third, ccn returns second, CF301C23 returns first, and
		/// ccm widens kind to uint.
		/// </summary>
		public int C6153AAC()
		{
			return third;
		}

		public uint ccm()
		{
			return kind;
		}

		public int ccn()
		{
			return second;
		}

		public int CF301C23()
		{
			return first;
		}
	}

	private class CD05BA96 : EAB56084
	{
		/// <summary>
		/// Every read and write is delegated to this gw.
		/// </summary>
		private gw inner;

		public override void D19F6FAC(object value)
		{
			EAB56084 other = value as EAB56084;
			if (other != null)
			{
				// An EAB56084 argument is first converted with btk to the type reported by
				// inner.bzd(), then unwrapped with bgv. The inner holder therefore receives a raw
				// object of its own type, while non-EAB56084 arguments pass through unchanged.
				value = other.btk(inner.bzd()).bgv();
			}
			inner.EC27DA36(value);
		}

		public override EAB56084 bgu()
		{
			return new CD05BA96(inner.E72E4493());
		}

		public override object bgv()
		{
			return inner.bze();
		}

		public CD05BA96(gw inner)
		{
			this.inner = inner;
		}

		public override unsafe void bgt(void* address, Type type)
		{
			// The type argument is ignored, and the address is handed to the inner holder alone.
			inner.bzc(address);
		}

		public CD05BA96(object value)
		{
			// Closes C228C71F over the runtime type of value and creates it through reflection
			// with value as the sole constructor argument. A null value throws
			// NullReferenceException at GetType.
			Type holderType = typeof(C228C71F<>).MakeGenericType(new Type[] { value.GetType() });
			inner = (gw)Activator.CreateInstance(holderType, new object[] { value });
		}
	}

	private sealed partial class hz : B313CA9B
	{
		/// <summary>
		/// Native-sized integer. The conversions go through IntPtr.ToInt64 or ToInt32.
		/// </summary>
		private nint cct;

		public override float bhv()
		{
			return ((IntPtr)cct).ToInt64();
		}

		public static EAB56084 A2AC4D8A(EAB56084 left, EAB56084 right)
		{
			// Each static routine in hz uses the same test: ch handles it when EAB56084.bti is 4,
			// and gp handles it otherwise.
			if (EAB56084.bti == 4)
			{
				return ch.bho(left, right);
			}
			return gp.byi(left, right);
		}

		public override sbyte bht()
		{
			// ToInt32 throws OverflowException when a 64-bit process holds a value outside the int
			// range. The result is then truncated to sbyte.
			return (sbyte)((IntPtr)cct).ToInt32();
		}

		public override bool bhl()
		{
			return cct != IntPtr.Zero;
		}

		public override object bgv()
		{
			return cct;
		}

		public override double F72E9118()
		{
			return ((IntPtr)cct).ToInt64();
		}

		public static EAB56084 ccu(EAB56084 left, EAB56084 right)
		{
			if (EAB56084.bti != 4)
			{
				return gp.byf(left, right);
			}
			return ch.E60ECC1A(left, right);
		}

		public static EAB56084 C6A3F495(EAB56084 left, EAB56084 right)
		{
			if (EAB56084.bti != 4)
			{
				return gp.bxy(left, right);
			}
			return ch.DEB34636(left, right);
		}

		public static EAB56084 FBB5D3B7(EAB56084 left, EAB56084 right)
		{
			if (EAB56084.bti != 4)
			{
				return gp.bxx(left, right);
			}
			return ch.bhk(left, right);
		}

		public static EAB56084 D4A20D2B(EAB56084 left, EAB56084 right)
		{
			if (EAB56084.bti != 4)
			{
				return gp.F31A0535(left, right);
			}
			return ch.bhw(left, right);
		}

		public static EAB56084 ccv(EAB56084 left, EAB56084 right)
		{
			if (EAB56084.bti != 4)
			{
				return gp.ABA7D296(left, right);
			}
			return ch.C4A9DE02(left, right);
		}

		public static EAB56084 ccw(EAB56084 left, EAB56084 right)
		{
			if (EAB56084.bti != 4)
			{
				return gp.B2827CB1(left, right);
			}
			return ch.bhx(left, right);
		}
	}
}
