public partial class Interpreter
{
	/// <summary>
	/// Reads two operands and forwards their bitwise NOR, then forwards a clone of the operand
	/// fetched by a 16-bit index from the reader.
	/// </summary>
	private void SendLongPair()
	{
		ulong a;
		ulong b;
		short c;
		short e;
		while (true)
		{
			Operand g = writer.Read();
			a = ~writer.Read().AsUInt64();
			b = ~g.AsUInt64();
			// Complementing each operand before the AND gives ~(a|b) by De Morgan's law, so two
			// zero inputs yield all ones, which is -1 as a long.
			writer.Forward(new LongValue((long)(a & b)));
			c = 18457;
			e = reader.ReadInt16Mixed2();
			c = (short)((int)(3767005481u - 377615007u % (uint)c) * c << (c >>> 14));
			if ((c / c << 12 & -55836615) / c == (int)((uint)((int)((uint)(1552169996 | c) / (uint)c) >> 13) % 3023290143u))
			{
				break;
			}
		}
		// The index used is the one read on the loop's final pass.
		Operand f = writer.Fetch(e);
		writer.Forward(f.Clone());
	}

	private void SendPair()
	{
		ushort a;
		short c;
		while (true)
		{
			a = 216;
			a = (ushort)((int)(a * ((uint)(-644537924 == a ? 1 : 0) % a)) % (0 == (1023721603 < a ? 1 : 0) ? 1 : 0));
			c = (short)(((uint)(a - 1050118160 >>> (a << 29) >>> 23) < (uint)((uint)(553722926 ^ a / -1347732184) < 2360488376u ? 1 : 0) ? 1 : 0) + 65534);
			if (~a + 34271657 != 0)
			{
				break;
			}
		}
		while (true)
		{
			Operand e = writer.Read();
			uint b = (uint)(a >> a % 2009011258);
			if ((int)((a & b + 2164266920u) % 3161548018u / (byte)(802776416 / (int)~b)) <= (int)(a / 3734447496u << ~((int)(2735314618u * b) % 875053969)))
			{
				writer.Apply(c, e);
				writer.Read();
				break;
			}
		}
	}

	/// <summary>
	/// The operand read first supplies the shift count and the one read second the value.
	/// </summary>
	private void SendLongValue()
	{
		short a;
		short b = 20;
		Operand f = writer.Read();
		int c;
		ulong e = writer.Read().AsUInt64();
		c = f.AsInt32();
		a = (short)(289201442 ^ b);
		// On a long, >>> is a logical shift that fills with zeros, so -1 shifted by 60 gives 15.
		writer.Forward(new LongValue((long)e >>> (c & 466465720 - a - 466474563)));
	}

	/// <summary>
	/// The signed 16-bit value keeps its bits when forwarded as unsigned, so -1 becomes 65535.
	/// </summary>
	private void SendUShortValue()
	{
		sbyte a = 0;
		while (true)
		{
			short c = reader.ReadInt16Value();
			sbyte b = (sbyte)((uint)(a << (-123138675 | a)) / (byte)(-805243217 << a));
			if ((uint)(b % -1541075152) / 1275264656u / (uint)~(a << a) == 0)
			{
				writer.Forward(new ShortValue2((ushort)c));
				break;
			}
		}
	}
}
