public partial class EF3FEE37
{
    /// <summary>
    /// Computes the bitwise NOR of two values taken from nd.AB8F7D24, since ~a &amp; ~b equals ~(a
    /// | b). For example, 12 and 10 give ~14, which is -15 as an int, and the order of the two
    /// takes does not change it. The result is stored through nd.ayj at the slot read from nb.bnr.
    /// </summary>
    private void aox()
    {
        EF3FEE37.BD8E8EB9 second = nd.AB8F7D24();
        uint firstInverted = ~nd.AB8F7D24().awe();
        uint secondInverted = ~second.awe();
        int seed, state;
        short slot;
        EF3FEE37.BD8E8EB9 result;
        do {
            EF3FEE37.BD8E8EB9 candidate;
            // candidate is rebuilt from the same NOR on every pass, so result holds that value
            // however many times either loop runs.
            do {
                candidate = new EF3FEE37.ac((int)(firstInverted & secondInverted));
                slot = nb.bnr();
                seed = 1631025714;
                state = -1125725553 - (2004893713 - seed) >>> 16;
            } while ((uint)(2547789 << (~(int)(4018775341u % (uint)state) | -1529)) <= (uint)seed);
            state = -67141890 - (state - 4);
            result = candidate;
            state = seed >> 5;
        } while ((uint)((-684823397 >> state) - 34 & (state | -state) & state - ((short)seed << 19)) > (uint)~(seed % seed >> ((uint)(state << state) > (uint)state ? 1 : 0)));

        nd.ayj(slot, result);
    }

    private void apa()
    {
        // Reads a long from nb.A39C5C97, wraps it in cx and hands it to nd.ayi.
        long value = nb.A39C5C97();
        nd.ayi(new EF3FEE37.cx(value));
    }

    private void apb()
    {
        int shift;
        uint state = 1u;
        // The first value taken supplies the shift count through awf, and the second supplies the
        // operand, which is shifted right without sign extension.
        EF3FEE37.BD8E8EB9 amount = nd.AB8F7D24();
        uint value = nd.AB8F7D24().awe();
        shift = amount.awf();
        do {
            // With state fixed at 1, the masking expression works out to 1 - -30 = 31, so the
            // count is shift & 31. For example, 0x80000000 with shift 33 gives 0x40000000. The
            // loop condition is false for state 1, so ayi is called once.
            nd.ayi(new EF3FEE37.ac((int)value >>> (shift & (int)(state / (251729580u | state) % 3433979141u | state) - -30)));
        } while ((int)((uint)((int)state >> (int)state) / 1401265726u % (2537381377u * state)) % ~((int)state % -1774602351 % (int)state) >= -1249392879 >>> (int)state % -660652928);
    }

    private void apc()
    {
        int mask;
        ushort flag;
        byte zero;
        byte operand = nb.bnq();
        zero = 0;
        ulong value;
        int shift;
        // The shift count comes from the byte read from nb.bnq and wrapped in w, while the 64-bit
        // operand comes from C5AC4008 on a value taken from nd.
        EF3FEE37.BD8E8EB9 wrapped = new EF3FEE37.w(operand);
        flag = (ushort)(short)(((1220216739 ^ zero) > 423569174 ? 1 : 0) << 4);
        mask = 430985402 ^ zero;
        mask = ((int)(flag % (uint)mask) | -1995456110 >> flag) << 8 | 1797921547;
        EF3FEE37.BD8E8EB9 shiftSource = wrapped;
        value = nd.AB8F7D24().C5AC4008();
        shift = shiftSource.awf();
        // flag is 16 and mask is negative before this line, so this sets mask to 0.
        mask = -((ushort)(flag > (uint)mask ? 1 : 0) >> flag);
        // For these constants the guard is nonzero.
        if ((-416563787 | flag) << (ushort)(-1348467667 * flag) != 0) {
            // With mask at 0, the count reduces to shift & 63, and value is shifted right as a
            // long without sign extension. For example, 256 with shift 4 gives 16.
            nd.ayi(new EF3FEE37.cx((long)value >>> (shift & (1392823355 >> (zero - flag & mask >>> flag)) - 1392823292)));
        }
    }

    private void apf()
    {
        uint state;
        EF3FEE37.BD8E8EB9 target = nd.AB8F7D24();
        state = 4051999021u;
        state = (uint)(-(int)(state ^ state) ^ (short)state);
        state = 353698728u ^ state;
        while (true) {
            // Each pass wraps target.avr() together with this in a new dt, and a continue discards
            // that wrapper and builds another.
            EF3FEE37.BD8E8EB9 wrapper = new EF3FEE37.dt(target.avr(), this);
            if ((ushort)(565595049 << (int)state) % (int)(state << 18) >>> ((int)state ^ -(int)state) == 0) {
                if ((state - 117456896u / state ^ state % (uint)~(2568089274u == state ? 1 : 0)) != 0u) {
                    continue;
                }

                EF3FEE37.BD8E8EB9 pending = wrapper;
                // Only when both guards allow it is a second value taken from nd and passed to the
                // wrapper's A29ED02B.
                target = nd.AB8F7D24();
                pending.A29ED02B(target);
            }

            break;
        }
    }
}
