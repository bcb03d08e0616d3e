public partial class CodeEmitter
{
    private void WriteByte2()
    {
        byte b = valueSource.ReadByteAtCurrent();
        channel.Push(new ByteValue(b));
    }

    private void WriteLongAndByte()
    {
        ulong a;
        ushort b;
        ulong c;
        // The loop body runs once: b is 61856 and the comparison yields 0 or 1, so the while test
        // is false.
        do
        {
            Operand f = channel.Pop();
            // The top entry is popped first; the pushed long is ~x & ~y, the bitwise NOR of both
            // popped values.
            a = ~channel.Pop().AsUInt64();
            c = ~f.AsUInt64();
            b = (ushort)61856;
        }
        while (b < ((b ^ b) == (b << b & (~b | b * b)) ? 1 : 0));

        channel.Push(new LongValue((long)(a & c)));
        byte e = valueSource.ReadByte3();
        // This loop also runs once, because (b ^ b) / b is 0 and b is nonzero.
        do
        {
            channel.Push(new ByteValue(e));
        }
        while ((b == (b ^ b) / b ? 1 : 0) < -1774578371);
    }

    private void WriteText()
    {
        int a = valueSource.ReadInt32Checked();
        channel.Push(new ObjectValue(ResolveToken(a)));
    }

    private void WriteSByte()
    {
        Operand f = channel.Pop();
        uint a = channel.Pop().AsUInt32();
        int b = f.AsInt32();
        uint c = (uint)33448;
        if (((3012547510u & (c & 2408354606u)) << (int)(c * c)) * (c >> (int)c | 2483725349u | 3121579578u) != 0u)
        {
            // The comparison is true (5955337 > -171589678), so the shift count is b & 31,
            // shifting the second-popped value right with zero fill.
            channel.Push(new IntValue((int)a >>> (b & ((int)(5955336u - ~(c >> 17)) > (int)(4191879122u - (c << 11)) ? 1 : 0) - -30)));
            if ((c | 2231449911u) >= (uint)((int)c % (-1463933270 / (int)c * 236791562 / (int)c)))
            {
                byte e = valueSource.ReadByteAt();
                channel.Push(new SByteValue((sbyte)e));
            }
        }
    }

    private void WriteShorts()
    {
        int a;
        Operand b;
        short c = (short)valueSource.ReadInt16Checked();
        a = 0;
        b = channel.Pop();
        // Runs once, since 2654761 <= 0 is false.
        do
        {
            channel.D21D2413(c, b);
        }
        while ((uint)(a - -2654761) <= (uint)a % (uint)~(short)a);
    }

    private unsafe void WriteSingle()
    {
        int a = (int)valueSource.ReadNextInt();

        // The int's bits are reinterpreted as a float, not converted numerically; 0x3F800000
        // becomes 1.0f.
        channel.Push(new FloatValue(*(float*)(&a)));
    }
}
