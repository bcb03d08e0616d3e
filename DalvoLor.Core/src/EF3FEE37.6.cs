public partial class EF3FEE37
{
    /// <summary>
    /// Reads an index through nb.bnr() and an integer through nb.FE909C2D(), and fetches a value
    /// with nd.A7A58D82(index). It combines the complemented awe() bits of avo() copies with those
    /// of a value from nd.AB8F7D24(), or with those of an ac built from the integer, and hands each
    /// result to nd.ayi. A uint state picks the next label at L0 by state % 11, so the order of
    /// these steps comes from the state arithmetic, not from their textual order.
    /// </summary>
    private void aht()
    {
        short noise = default(short), index = default(short);
        BD8E8EB9 local = default(BD8E8EB9);
        int operand = default(int);
        sbyte salt = default(sbyte);
        uint leftBits = default(uint), rightBits = default(uint);
        BD8E8EB9 constant = default(BD8E8EB9), copy = default(BD8E8EB9);
        // Seed for the state machine. The condition below depends only on this constant, and state
        // is rewritten throughout and read by the switch at L0.
        uint state = 1054732503u;
        if ((uint)(-(-1584937029 < (int)(state + state << (int)state) ? 1 : 0)) <= (uint)((int)state >> (-1476395008 << (1872011694 & (int)state) * (state < state ? 1 : 0))))
        {
            goto L6;
        }

        // Dispatch by remainder: a state of 25 gives 25 % 11 = 3 and jumps to L5, while a multiple
        // of 11 gives case 0, whose break falls through to the block after the switch.
        L0:
        switch (state % 11u)
        {
            case 0u:
                break;
            case 1u:
                goto L1;
            case 2u:
                goto L4;
            case 3u:
                goto L5;
            case 4u:
                goto L8;
            case 5u:
                goto L10;
            case 6u:
                goto L11;
            case 7u:
                goto L12;
            case 8u:
                goto L13;
            case 9u:
                goto L16;
            case 10u:
                goto L18;
        }

        // index is filled here or at L12. L2 and L14 pass it to nd.A7A58D82, and if neither read
        // has run yet it is still 0 from its default.
        index = nb.bnr();
        // noise and salt are narrow scratch values (short, sbyte) that feed later state updates
        // and branch tests. The casts keep only the low bits, so (sbyte)300 would be 44.
        noise = (short)(1763325086u + (1963407285u - state) << -2138126552 - (int)(3174149770u % state) << (int)state / 567972312);
        state = 816569472u * state ^ 2478338357u;
        goto L0;

        L1:
        state = state * 3400626823u - 3877608092u;

        L2:
        local = nd.A7A58D82(index);
        salt = (sbyte)((int)state & noise | (int)state);

        L3:
        state = (uint)((int)state >> salt) ^ (uint)((int)(3267150725u - state) / (int)state) & ~(1185555760u >> (int)state);
        if (((uint)((uint)salt > 918182571u ? 1 : 0) ^ (uint)(-1719224305 * noise) % (uint)(noise / (int)state)) == 0u)
        {
            goto L9;
        }

        state = (uint)((1619658776 % salt * (-1283010662 & noise) >>> 24) - 568665905);
        goto L0;

        L4:
        state = (uint)((4753 >> (ushort)(state - 3541943680u | 1981466043u)) - 241);
        // copy is the avo() result of the fetched value; L10 complements its awe() bits into
        // leftBits.
        copy = local.avo();
        state = (2424741526u << noise) - ~state;
        if ((int)state > (int)(4028217091u % (uint)~((int)(state | 4162069806u) > ((int)state * noise & salt) ? 1 : 0)))
        {
            goto L9;
        }

        state = ((uint)(salt + salt * 1152299438) & state) - 1565458037u;
        goto L0;

        L5:
        state = (uint)((uint)((uint)(-(noise >> 15)) > (uint)(-(2098246423 < (int)state ? 1 : 0)) ? 1 : 0) == (state & 2417980828u) ? 1 : 0) - 1870226010u;

        // operand is read here; L9 wraps it in an ac so that its awe() result can be combined with
        // copy's at L10.
        L6:
        operand = nb.FE909C2D();

        L7:
        noise = (short)(salt * 365321339);
        state = 4235867387u * state;
        salt = (sbyte)(177928335 + salt);
        state = (uint)(-1742146201 ^ (int)state >> (int)((uint)(-1339860418 + (1370203314 & salt)) % 3669704196u));
        goto L0;

        L8:
        state = 2501790146u ^ (uint)(noise >>> (int)(state / (uint)salt) >>> (salt >> 16 == -518094468 ? 1 : 0)) / 1302699942u;

        // constant is rebuilt from operand each time L9 runs, so a later read at L6 changes what
        // L10 sees.
        L9:
        constant = new ac(operand);
        state = (uint)salt / (uint)((salt | salt >> noise) * 1780990615);
        state = (uint)((int)(3710360209u / (uint)salt) % 1571267330) - ((uint)(noise / -1130220921 ^ salt % -617112167) | 2134729364u % (uint)salt ^ (uint)(noise / 597677359));
        if (salt + 48179 == 0)
        {
            goto L17;
        }

        if ((uint)(salt + -805306368) <= (uint)(noise >>> -(-1945669500 == salt ? 1 : 0) - ~salt))
        {
            goto L14;
        }

        state = (uint)((280833155 % (int)state << noise) - 343952360);
        goto L0;

        L10:
        state = (uint)(noise << (ushort)(-367463401 < (int)state ? 1 : 0)) / (uint)(500893184 % ((int)state & noise)) ^ 36375953u;
        BD8E8EB9 constantValue = constant;
        // Both sides are complemented before combining. L11 then ORs them, which by De Morgan
        // equals the complement of the AND of the originals; for example 0b1100 and 0b1010 give
        // ~0b1000 across all 32 bits.
        leftBits = ~copy.awe();
        rightBits = ~constantValue.awe();
        noise = (short)(43655 + (int)state % noise);
        state = (uint)(-728248777 * salt - -2107457475);
        goto L0;

        L11:
        state = (uint)(salt ^ 36376052);
        // The cast to int for the ac constructor keeps the bit pattern, so 0xFFFFFFF7 becomes -9.
        nd.ayi(new ac((int)(leftBits | rightBits)));
        if ((uint)(-1727995329 / (1287496365 / (int)state)) < (uint)(1536819200 % (int)state))
        {
            goto L7;
        }

        state = 3057052365u + (698057356u % ~((uint)salt / (uint)((int)state + salt)) >> (byte)((ushort)salt - (salt + (int)state)));
        goto L0;

        L12:
        state = (uint)(36375952 + 225 / ~-salt);
        index = nb.bnr();
        salt = (sbyte)(1458638553 | noise);
        if ((uint)(-1434241513 * salt) < state)
        {
            goto L2;
        }

        state = (((uint)salt / (uint)(salt >>> 24) ^ 2662386582u) & 0u) - 2699871841u;
        goto L0;

        L13:
        state = (uint)(salt ^ -36375989);

        L14:
        local = nd.A7A58D82(index);

        L15:
        noise = (short)((noise + 1041154976 - -230686720) / salt);
        if ((salt - -1224736768) % (int)(362127637u % ~state) == (int)(3506473231u * (1462989230u / (uint)noise) % 1026034588u) - ((salt < noise ? 1 : 0) >>> (salt | salt) / 1502758038))
        {
            goto L3;
        }

        state = (uint)((salt << (823910303 >>> salt)) / -1223390454) / (uint)(-1769819726 % salt);
        if ((uint)((int)((uint)noise % (uint)salt) >> (salt & (int)state) ^ 0) < (uint)noise)
        {
            goto L3;
        }

        state = (uint)((-1536699905 ^ (noise ^ 269452692) * salt * 73) + -1785811989);
        goto L0;

        L16:
        state = (uint)(-39 ^ (salt | 0));

        // This path reuses the value fetched at L2 or L14 and pairs it with a value obtained from
        // nd.AB8F7D24(), instead of with the ac built from operand.
        L17:
        BD8E8EB9 loaded = local.avo();
        BD8E8EB9 loadedCopy = loaded;
        leftBits = ~nd.AB8F7D24().awe();
        rightBits = ~loadedCopy.awe();
        // ANDing the complements equals the complement of the OR: 0b1100 and 0b1010 give ~0b1110,
        // which as an int is -15.
        nd.ayi(new ac((int)(leftBits & rightBits)));
        if ((uint)(-557851739 % salt) % (uint)noise == 0u)
        {
            goto L15;
        }

        state = 2534692907u ^ state / 1201170227u / (uint)((int)((uint)salt / (uint)noise) >> ~salt << (1829427497u < (uint)(noise >>> 31) ? 1 : 0));
        goto L0;

        // L18 is the last label; after this assignment control leaves the method.
        L18:
        state = 177771387u ^ (uint)(-1450625091 >>> (int)state + salt >> 0) % (uint)(-1414124150 % (byte)salt);
    }

    /// <summary>
    /// Reads an index, fetches a value with nd.A7A58D82 and hands its avo() copy to nd.ayi. It also
    /// reads a byte count with nb.A896C2AC; L10 sends control back to L7 while that count is
    /// nonzero, and L7 combines two values from nd.AB8F7D24() as ~a | ~b. Separately, it reads
    /// another index, obtains a value from nd.AB8F7D24() and stores it with nd.ayj(index, value). A
    /// byte state picks labels by state % 9.
    /// </summary>
    private void ahu()
    {
        short index = default(short);
        BD8E8EB9 value = default(BD8E8EB9);
        ushort noise = default(ushort);
        byte repeat = default(byte);
        uint leftBits;

        // state is a byte, so every assignment keeps only the low 8 bits of its expression;
        // (byte)300 is 44.
        byte state = 44;
        // With state 44, the shift 44 >> 16 is 0, so the comparison holds and the negated test is
        // false. The next assignment therefore runs before the first dispatch.
        if (!(state > (uint)(state >> 16)))
        {
            goto L5;
        }

        state = (byte)((-538070021 | state) - -538070179);

        L0:
        switch (state % 9u)
        {
            case 0u:
                break;
            case 1u:
                goto L1;
            case 2u:
                goto L2;
            case 3u:
                goto L3;
            case 4u:
                goto L6;
            case 5u:
                goto L8;
            case 6u:
                goto L9;
            case 7u:
                goto L11;
            case 8u:
                goto L12;
        }

        state = (byte)((int)((uint)state % (uint)state) / 145717532 - -44);
        // The index read here is the one L1 passes to nd.A7A58D82; the read after L10 replaces it
        // for the store at L11.
        index = nb.bnr();
        state = (byte)(state - -401690457 ^ (int)(3332866985u / state << state));
        state = (byte)(1670825512 % state + state ^ 139);
        goto L0;

        L1:
        state = (byte)(-~-state + 259);
        value = nd.A7A58D82(index);
        noise = (ushort)((uint)((state | 454013628) ^ (int)((uint)(state << state) / 1343637764u)) / uint.MaxValue);
        state = (byte)(182u ^ 0u / state);
        goto L0;

        L2:
        state = (byte)((uint)(state + -425658832) / state - 21259804u);
        // value holds whatever L1 or the block after L10 last assigned; before either of them
        // runs, it is the default.
        nd.ayi(value.avo());
        if ((1 & (short)noise) << noise == 0)
        {
            goto L5;
        }

        noise = state;
        state = (byte)(30 ^ (-1926910040 < state ? 1 : 0) >> (-1749846498 * (state * 388127163) >> 16));
        goto L0;

        L3:
        state = (byte)((1593898146 >> 680076731 - state - 1228629379) + 110);

        L4:
        goto L10;

        L5:
        state = (byte)noise;
        state = (byte)((state - 0) * (noise & -931102041) & -1833057657 ^ 22);
        goto L0;

        L6:
        state = (byte)(-((noise << state | noise) >> (-1625139171 - noise) % (2117707803 * state)));
        // repeat controls the L7/L10 loop. Apart from this read it changes only at L8, so the
        // count bounds the loop only as far as L8 leaves it alone.
        repeat = nb.A896C2AC();

        // right is obtained first, so the second nd.AB8F7D24() call supplies leftBits; OR is
        // symmetric, so this order does not change the result.
        L7:
        BD8E8EB9 right = nd.AB8F7D24();
        leftBits = ~nd.AB8F7D24().awe();
        uint rightBits = ~right.awe();
        nd.ayi(new ac((int)(leftBits | rightBits)));
        noise = (ushort)((-1357572733 - (noise > noise % (uint)~state ? 1 : 0)) * noise);
        if ((uint)(noise ^ 196828472) < (uint)((52278789 == noise << 26 ? 1 : 0) << (int)((1849567798u - noise / 1536601858u) / (uint)(0 ^ ~noise))))
        {
            goto L4;
        }

        state = (byte)(672816675 ^ (-104787476 >>> state ^ -774156468));
        goto L0;

        L8:
        state = (byte)((noise | 1594017703) - 1594017703);
        repeat = (byte)(repeat - (1u ^ ((uint)state ^ (uint)noise) << (int)((uint)(-noise) / ~(state / 3373039641u)) * 1907764525));
        if ((uint)(state % 1996822308) > (uint)(~(short)noise < 1132855851 * noise ? 1 : 0) == (uint)(state | noise) < 2006684222u)
        {
            goto L13;
        }

        state += 42;
        goto L0;

        L9:
        state = (byte)(-42 + ((short)noise / ~(state > 94571403u ? 1 : 0) & -1903627726 | state));

        // Control loops back to L7 while repeat is nonzero; a zero count skips the combination
        // step and moves on to reading a new index.
        L10:
        if (repeat != 0)
        {
            goto L7;
        }

        index = nb.bnr();
        // Here value comes from nd.AB8F7D24() rather than from a fetch, and L11 stores it at the
        // index read just above.
        value = nd.AB8F7D24();
        state = (byte)(-256503121 - (-1506472910 << noise) & 171 * noise);
        state = (byte)((uint)(999339410 > noise % 2089877544 / (int)~(noise / 255408166u) ? 1 : 0) % (uint)~(noise - state >>> (-1942663378 ^ -noise)) ^ 53u);
        goto L0;

        L11:
        state = (byte)(((noise | (noise | 773396240)) ^ ~state / ((state ^ noise) % 951698319)) - -773396241);
        nd.ayj(index, value);
        state = (byte)(noise / (3449289631u % (uint)~state) >> state);
        state = (byte)(695485124 ^ ~-state - -695485133);
        goto L0;

        L12:
        state = (byte)(-248 ^ ~(byte)~(noise + state));
        // The returned value is dropped; the call is made only for its effect on nd.
        nd.AB8F7D24();

        L13:
        ;
    }

    /// <summary>
    /// Reads 64 bits with nb.E9314089() and reinterprets them as a double without numeric
    /// conversion. It wraps that double in dy and hands it to nd.ayi; the guard depends only on the
    /// constant noise.
    /// </summary>
    private unsafe void ahw()
    {
        long bits = nb.E9314089();
        sbyte noise = -98;
        if ((uint)(noise ^ 1737519523 << (840573501u < (uint)noise ? 1 : 0)) % 497740556u != 0u)
        {
            // The pointer cast reuses the raw IEEE 754 bit pattern: bits 0x3FF0000000000000 read
            // as 1.0, whereas a numeric cast of that long would give about 4.6e18.
            nd.ayi(new dy(*(double*)(&bits)));
        }
    }

    /// <summary>
    /// Obtains a double through nd.AB8F7D24().awj() and converts it to ulong, including values at
    /// or above 2^63. It hands nd.ayi an F8949107 built from a cx of that result plus an integer
    /// chosen by whether the double lies strictly between -1 and 2^64. A sbyte state picks labels
    /// by state % 3. Starting from 1, the test below is nonzero and state becomes 30 (case 0); then
    /// 30 · 1166959025 − 649032381 = 2^35 + 1 truncates to 1, so the plain cast runs before L1.
    /// </summary>
    private void FAA79E8A()
    {
        byte noise = default(byte);
        ulong converted = default(ulong);
        double number = nd.AB8F7D24().awj();
        sbyte state = 1;

        if ((int)((uint)state / (uint)state & 446102313u) * (state - 851234488 - 120680097) == 0)
        {
            goto L1;
        }

        state = (sbyte)(25723062 + -25723032 * state);

        L0:
        switch ((uint)state % 3u)
        {
            case 0u:
                break;
            case 1u:
                goto L1;
            case 2u:
                goto L2;
        }

        state = (sbyte)(state * 1166959025 - 649032381);
        // The direct cast through long covers inputs below 2^63; larger inputs are redone at L1,
        // because a direct cast of such a value to long cannot hold it.
        converted = (ulong)(long)number;
        noise = (byte)(-2142686221 ^ state % state);
        if (~((uint)(state / -132958814) % 3180405936u) == 0u)
        {
            goto L3;
        }

        goto L0;

        // Values from 2^63 up are first shifted into long range, then 2^63 is added back as a
        // ulong. For example, 1.0E19 − 9.223372036854776E18 = 776627963145224192, and adding
        // 9223372036854775808 gives 10000000000000000000.
        L1:
        if (!(number < 9.223372036854776E+18))
        {
            converted = (ulong)(long)(number - 9.223372036854776E+18) + 9223372036854775808ul;
        }

        if (-505 * (state ^ 178538147) == 0)
        {
            goto L3;
        }

        // Tracing from L1 with state 1: noise is the low byte of -2142686221, which is 243. So 1 /
        // 243 is 0, state becomes 44, and its remainder 2 selects L2.
        state = (sbyte)(44u ^ (uint)(noise < 2722042675u ? 1 : 0) / noise);
        goto L0;

        L2:
        state = (sbyte)((byte)(noise & state ^ 481911955) ^ 178);
        // The second constructor argument uses the first expression when number is NaN (every
        // comparison with NaN is false) or lies outside the open interval (-1, 2^64). Otherwise it
        // uses the second expression; both are computed from noise and state.
        nd.ayi(new F8949107(new cx((long)converted), !(number > -1d) || !(number < 1.8446744073709552E+19) ? 89416480 ^ -49506000 % noise : -(int)(4153730438u / (uint)(state * 1748553777)) + 2));

        L3:
        ;
    }

    /// <summary>
    /// Reads a short with nb.bns(), reinterprets it as a ushort (so -1 becomes 65535), wraps it in
    /// z and hands it to nd.ayi.
    /// </summary>
    private void ahx()
    {
        short value = nb.bns();
        nd.ayi(new z((ushort)value));
    }

    /// <summary>
    /// Combines the complemented C5AC4008() ulong results of two values. One route obtains both
    /// values from nd.AB8F7D24() and hands over cx((long)(~a &amp; ~b)). The other pairs a value
    /// from nd.AB8F7D24() with the avo() copy of a value fetched by index and hands over
    /// cx((long)(~a | ~b)). A uint state picks labels by state % 4.
    /// </summary>
    private void ahy()
    {
        byte noise = default(byte);
        ulong leftBits = default(ulong);
        uint salt = default(uint);
        ushort flag = default(ushort);
        ulong rightBits = default(ulong);
        short index = default(short);
        BD8E8EB9 local = default(BD8E8EB9), copy = default(BD8E8EB9);
        int scratch;
        uint state = 4294967226u;
        // The seed 4294967226 is -70 as an int, and -70 >> 8 is -1, or 4294967295 unsigned. The
        // comparison therefore yields 0, the product vanishes and state becomes 1109268896, which
        // is 0 mod 4, so the first dispatch runs the block after the switch.
        state = 1109268896u ^ (uint)(4194304000u > (uint)((int)state >> 8) ? 1 : 0) * (~(state * 849834537u) | state);

        L0:
        switch (state % 4u)
        {
            case 0u:
                break;
            case 1u:
                goto L1;
            case 2u:
                goto L3;
            case 3u:
                goto L4;
        }

        state = state + 866572189u - (state | 564153369u) - 302420938u;
        // The first nd.AB8F7D24() result becomes right and the second supplies leftBits; AND and
        // OR are symmetric, so the result does not depend on this order.
        BD8E8EB9 right = nd.AB8F7D24();
        leftBits = ~nd.AB8F7D24().C5AC4008();
        rightBits = ~right.C5AC4008();
        // flag is both a branch value and a divisor in L1 and L6; if it is 0 here, the method
        // jumps straight to L7.
        flag = (ushort)(state % ~(2746627119u * state));
        if (flag == 0)
        {
            goto L7;
        }

        state = (uint)(-149501515 ^ -(int)(state - state) & -86973367);
        goto L0;

        L1:
        state = (uint)(-(int)(state % (state + 127476667u - 4294967182u)) - 149501585);
        // ~a & ~b equals ~(a | b); with a = 0b1100 and b = 0b1010 the result is ~0b1110, which as
        // a long is -15.
        nd.ayi(new cx((long)(leftBits & rightBits)));
        salt = (uint)(296986523 % (int)(1690007585u % flag)) % 1393818265u;
        if ((salt ^ 1056552702u) > (1228356994u ^ state >> 29))
        {
            goto L5;
        }

        L2:
        flag = (ushort)state;
        // index is derived from state here rather than read, and L3 passes it to nd.A7A58D82;
        // before this label runs it is 0.
        index = (short)(-65258 ^ (int)state << 2);
        noise = (byte)(0u % salt);
        if (-1191462967 / ~noise * (int)(salt / (uint)~noise | salt) < (int)state >> 23)
        {
            goto L6;
        }

        goto L0;

        L3:
        local = nd.A7A58D82(index);
        if (-(int)(noise % 389146159u) > 1278908859 % (int)state)
        {
            goto L5;
        }

        noise = (byte)(935116202 ^ noise);
        state = (uint)((flag >> ((int)state << noise - ~noise)) - 359607847);
        goto L0;

        L4:
        state = (uint)((noise >>> flag | 595592504) == (int)(flag * state) ? 1 : 0) ^ 4294967226u;

        L5:
        copy = local.avo();

        L6:
        scratch = (int)((uint)((noise & -1390363998) + -1073059292 >> 3) / (1840931489u % (state / noise ^ (uint)((uint)noise > (uint)flag ? 1 : 0))));
        if (state == 0u)
        {
            goto L2;
        }

        L7:
        BD8E8EB9 copyValue = copy;
        leftBits = ~nd.AB8F7D24().C5AC4008();
        rightBits = ~copyValue.C5AC4008();
        // The cast to long keeps the 64-bit pattern, so the ulong 18446744073709551615 becomes -1.
        nd.ayi(new cx((long)(leftBits | rightBits)));
    }

    /// <summary>
    /// Reads a byte with nb.DC1E683A() and hands over w(operand). It reads short indices with
    /// nb.F49A2C0B(), fetches the value at one of them and hands over that value's avo() copy. It
    /// reads an int token with nb.D3A0E6A9(), wraps agz(token) in an A9281D9C, and L10 and L11
    /// store that value with nd.ayj(index, value). A short state picks labels by state % 7.
    /// </summary>
    private void AEAD3F8B()
    {
        byte noise = default(byte), salt = default(byte);
        short index = default(short);
        BD8E8EB9 value = default(BD8E8EB9);
        int token = default(int);
        BD8E8EB9 resolved = default(BD8E8EB9);
        short state;
        byte operand = nb.DC1E683A();
        state = 0;
        // With state 0, the left side is ~(0 >> 29) = -1 and the right side is 0, so no jump
        // occurs. The first dispatch (0 % 7) then runs the block that hands over w(operand).
        if (~((state << 20) % (state + -232822501) >> 29) == (205118994 & state))
        {
            goto L4;
        }

        L0:
        switch ((uint)state % 7u)
        {
            case 0u:
                break;
            case 1u:
                goto L1;
            case 2u:
                goto L2;
            case 3u:
                goto L5;
            case 4u:
                goto L6;
            case 5u:
                goto L10;
            case 6u:
                goto L11;
        }

        nd.ayi(new w(operand));
        noise = (byte)(((uint)state < (uint)state ? 1 : 0) / ~state >>> (2073081201 >> state % -1677360321 & -543925626));
        if ((state & 1798258341) != 0)
        {
            goto L3;
        }

        state = (short)((478718143 >>> state + (1922915504 >> state) << (245375623 & (int)((uint)state / 922910626u) - 238338433)) + -923648);
        goto L0;

        L1:
        state = (short)(state * (byte)(35987458 % state) - 22528);
        index = nb.F49A2C0B();
        if ((sbyte)(byte)(-89880807 >>> noise) == (state & -1792492238) - (858916262 | state) + (sbyte)(0u < (uint)(noise % -31468121) ? 1 : 0))
        {
            goto L4;
        }

        state = (short)(~(614262048u < (uint)state ? 1 : 0) / -1289646191 - -31418);
        goto L0;

        L2:
        state = (short)((state << 28) + 1610612736);

        L3:
        value = nd.A7A58D82(index);
        nd.ayi(value.avo());
        token = nb.D3A0E6A9();

        L4:
        if ((uint)(-384214092 + ~state) / 2706968u == 0u)
        {
            goto L7;
        }

        state >>>= (int)((uint)(906155678 >>> state) / (uint)(228676667 | state));
        if ((~noise / 181 | (short)(-1282795723 - noise)) == (int)((uint)(noise < -249790560 ? 1 : 0) % (uint)~noise >> state + noise))
        {
            goto L9;
        }

        salt = (byte)((uint)(noise >> (int)((uint)(state - state) / (uint)~state)) / 19u);
        if (salt != 0)
        {
            goto L8;
        }

        state = (short)((state >>> noise) + 8116);
        goto L0;

        L5:
        state = (short)(-1590794823 - noise + 1590794823);
        // The agz(token) result is wrapped in A9281D9C and kept in resolved until L10 copies it
        // into value.
        resolved = new A9281D9C(agz(token));
        salt = (byte)(state >>> state % ~(state / -1820198898));
        state = (short)((-569756086 | (int)((uint)(-noise) / (uint)~salt) >> ((noise | 1645187848) < -1874891263 ? 1 : 0)) - -569788766);
        goto L0;

        L6:
        state = (short)(-1193203222 - salt * 1510188982 * (1 >> (salt >> noise)) - -1193203222);

        L7:
        index = nb.F49A2C0B();

        L8:
        noise = (byte)(salt << 8 | noise);

        L9:
        noise = (byte)((byte)~salt >> 4);
        if ((uint)(salt + salt >>> (1093091478 >> (int)(noise % (uint)~salt / 4211308092u))) > (uint)(sbyte)state)
        {
            goto L7;
        }

        state = (short)(1600405248 + state ^ 1600418597);
        goto L0;

        L10:
        state = (short)(((ushort)(-1618542201 & state | noise) ^ 881645082) - 881645077);
        value = resolved;
        noise = (byte)((-1498954338 >> state) / ~(byte)(salt == 1529778194 ? 1 : 0) / ~(noise >> 7));
        state = (short)(noise + (state - salt & ~~salt) ^ 21664);
        goto L0;

        L11:
        state = (short)((uint)(-434196987 / state) % (3390592820u / (uint)(sbyte)(byte)state) - 29362723u);
        // Stores value at index; index holds the last nb.F49A2C0B() read, made at L1 or L7.
        nd.ayj(index, value);
    }

    /// <summary>
    /// Obtains two doubles through awj() on successive nd.AB8F7D24() results; the first becomes
    /// right. It hands nd.ayi an ac of a three-way code: a constant formed at L0 when the two are
    /// equal, the constant formed at L2 when left &lt; right, and 0 otherwise, including when
    /// either side is NaN.
    /// </summary>
    private void ahz()
    {
        int result;
        BD8E8EB9 right = nd.AB8F7D24();
        uint noise;
        ushort state;
        double rightValue;
        double leftValue = nd.AB8F7D24().awj();
        rightValue = right.awj();
        result = 0;
        // NaN compares unequal to everything, so a NaN on either side also takes L1. There the
        // less-than test fails and result stays 0.
        if (leftValue != rightValue)
        {
            goto L1;
        }

        L0:
        state = 4163;
        // Equal operands get a fixed code computed from the literal 4163; it does not depend on
        // the inputs.
        result = ((int)(2525408020u % state) * state | (byte)(state * 1184492345)) ^ -1111375501;
        goto L3;

        L1:
        double leftCopy = leftValue;
        double rightCopy = rightValue;
        state = 4163;
        if (!(leftCopy < rightCopy))
        {
            goto L3;
        }

        // With state 4163 this is 580922884 + 67 − 360101953 = 220820998, since (byte)4163 keeps
        // the low byte, 67.
        L2:
        result = 580922884 + (byte)state + -360101953;

        L3:
        noise = (uint)(-((int)((2889170066u << state) + (state - 193144496u)) >> state));
        // C# masks an int shift count to five bits, so 1 >>> 4163 shifts by 3 and gives 0. The
        // jump is skipped and result is handed over.
        if (1 >>> (state << 0) != 0)
        {
            goto L2;
        }

        nd.ayi(new ac(result));
        if (state > 3384722830u)
        {
            goto L0;
        }
    }

    /// <summary>
    /// Reads a short index with nb.bnk(), fetches the value at it with nd.A7A58D82 and hands nd.ayi
    /// a df wrapping that value. A sbyte state picks labels by state % 3. Traced from 0, the run
    /// goes through the index read, L1, L2 and L3 once each.
    /// </summary>
    private void aia()
    {
        short index = default(short), noise = default(short);
        ushort mask = default(ushort);
        BD8E8EB9 local = default(BD8E8EB9);
        sbyte state = 0;
        // With state 0 the right side is (0 ^ 0) << 1 = 0, and no unsigned value is below 0. The
        // jump to L2 is therefore not taken, and the first dispatch (0 % 3) reads the index.
        if ((uint)(~(721921469 & ~state) * (-1214518766 >>> (-384373709 % ~state >> 15))) < (uint)((state ^ state >>> state) << (short)(state + ((uint)state < 2780080797u ? 1 : 0))))
        {
            goto L2;
        }

        L0:
        switch ((uint)state % 3u)
        {
            case 0u:
                break;
            case 1u:
                goto L1;
            case 2u:
                goto L3;
        }

        index = nb.bnk();
        noise = (short)(state & 25275182);
        // With noise 0, the ternary is 1 and the shifted term is 0, so state = 1 · (-1329602654) +
        // 1329602667 = 13, and 13 % 3 = 1 selects L1.
        state = (sbyte)((noise - -1550092013 > -289411581 ? 1 : 0) * (-1329602654 | (noise & state) >>> (int)(654923554u % (uint)~noise)) + 1329602667);
        goto L0;

        // 2098784296 · 13 wraps to 1514392072 in 32 bits, so the XOR yields 0 and control falls
        // into L2 with state 0.
        L1:
        state = (sbyte)(1514392072 ^ 2098784296 * state);

        L2:
        local = nd.A7A58D82(index);
        mask = (ushort)(-1616429799 | state);
        if (state << 26 >> (mask < noise * 128850 ? 1 : 0) != 0)
        {
            goto L4;
        }

        // From state 0 this gives 47, whose remainder 2 leads to L3 and the df hand-over, after
        // which the method returns.
        state = (sbyte)(state * (int)((uint)noise / 1059039639u) - -47);
        goto L0;

        L3:
        state = (sbyte)((-2084416276 + (-1323235393 % mask ^ 1107986948) >> 12) - 269180);
        nd.ayi(new df(local));

        L4:
        ;
    }

    /// <summary>
    /// The first nd.AB8F7D24() result becomes right and the second becomes left, so cx.bkm receives
    /// them in the reverse of the order in which they were obtained.
    /// </summary>
    private void aib()
    {
        BD8E8EB9 right = nd.AB8F7D24();
        BD8E8EB9 left = nd.AB8F7D24();
        nd.ayi(cx.bkm(left, right));
    }

    /// <summary>
    /// Reads a byte operand with nb.DC1E683A(), wraps it in w and stores that through nd.ayj at an
    /// index read with nb.F49A2C0B(). It reads an int with nb.D3A0E6A9() and hands over an ac of
    /// it, and it hands over a C4A147AE of the operand reinterpreted as an sbyte. A uint state
    /// picks labels by state % 8.
    /// </summary>
    private void aic()
    {
        byte operand = default(byte);
        short index = default(short);
        BD8E8EB9 value = default(BD8E8EB9), boxed = default(BD8E8EB9);
        uint state = 1612655934u;
        if (~((int)state / (-5016030 << (int)state)) < ~((int)state >> 6 & -777858926))
        {
            goto L5;
        }

        state = (uint)(((int)(state - state) / (int)state ^ (int)state) == (int)state >> 26 ? 1 : 0) - 2589566064u;

        L0:
        switch (state % 8u)
        {
            case 0u:
                break;
            case 1u:
                goto L3;
            case 2u:
                goto L4;
            case 3u:
                goto L7;
            case 4u:
                goto L8;
            case 5u:
                goto L9;
            case 6u:
                goto L11;
            case 7u:
                goto L13;
        }

        state = 1760190u + (state & 2048152973u);
        operand = nb.DC1E683A();

        L1:
        L2:
        state = (uint)((int)(2954009005u % (uint)((state & state) == state ? 1 : 0)) >> (-73622339 >> -(int)state));
        if ((short)(824765724 / (int)~state) == 0)
        {
            goto L1;
        }

        state = 3467554575u & state ^ 3735644841u;
        goto L0;

        L3:
        state = (uint)((int)(2542599949u % ((1706777891u ^ state) >> -(int)state)) > 536870912 ? 1 : 0);
        // boxed is built from the operand current at this point; a later read at L10 does not
        // change boxed until L3 runs again.
        boxed = new w(operand);
        if ((-(int)state & 759094795) - 1336886588 * (170401086 < (int)state ? 1 : 0) != 0)
        {
            goto L12;
        }

        state = (uint)((state - 647282688u == state ? 1 : 0) / 1543503872 - 13045854);
        goto L0;

        L4:
        state = (uint)(sbyte)((int)(2089980577u | state) % (int)~(state % state)) % ((state + 2696511546u) % (uint)(-409205615 % (int)state));
        index = nb.F49A2C0B();

        L5:
        state >>= (int)((uint)((byte)state / (state < 892038458u ? 1 : 0)) % ~state);

        L6:
        value = boxed;
        state = 2075518513u & state;
        state = state / 2182155296u % 3617104292u - 3947329997u;
        goto L0;

        L7:
        state = (ushort)(1872463124u / state << (int)(state + state)) - 320u;
        // Stores value, which L6 copies from boxed; before L6 runs, value is the default.
        nd.ayj(index, value);
        state = (uint)((int)state >> 0 << (int)(state - state ^ (state ^ state)));
        if (state >= (uint)((-1 >>> (int)state) / (int)~((uint)(state == 30u ? 1 : 0) * state)))
        {
            goto L10;
        }

        state = 2964618020u + (0u ^ state);
        goto L0;

        L8:
        state = ~((uint)((short)state + -637233791) / (uint)(short)(-584295023 >>> (int)state)) - uint.MaxValue;
        int constant = nb.D3A0E6A9();
        nd.ayi(new ac(constant));
        state = (uint)(-1263268044 * ((813981865 >>> (int)state) % (int)(state - 1368050458u)));
        if ((1990222397 >> (int)state) % (int)~(state & 42u) < (int)(406207282u / (uint)~((state < state ? 1 : 0) | (int)state >> -1046577217 % (int)state)))
        {
            goto L6;
        }

        state = 1423739746u ^ ~(1534199775u / (state | 0u));
        goto L0;

        L9:
        state = 310705649u + (0u - state);

        L10:
        operand = nb.DC1E683A();
        state ^= 2577577999u;
        state = (uint)(-194004391 ^ (int)state >> ((int)state % (int)(state / 270715672u) >> (int)state));
        goto L0;

        L11:
        state = (uint)(-20762277 ^ ((1954880517u | state / 293729152u) == state ? 1 : 0) % -1338714206);

        L12:
        nd.ayi(new C4A147AE((sbyte)operand));
        if ((int)state >= ((int)state > (int)(85373491u / state) ? 1 : 0))
        {
            goto L2;
        }

        state = (618807381u | state) + 547810864u;
        goto L0;

        L13:
        state = (uint)((int)(120u + 3970195737u % ~state) / (int)state ^ -20762277);
    }

    /// <summary>
    /// Fetches values by index with nd.A7A58D82 and takes their avo() copies. It pairs each copy's
    /// awe() bits with those of a value from nd.AB8F7D24(), handing nd.ayi ac values of ~a &amp; ~b
    /// or ~a | ~b, and it also hands over a fetched value's avo() copy directly. key is reset to
    /// 841281474 on each pass of the outer loop, a uint state picks inner labels by state % 7, and
    /// continue restarts the pass.
    /// </summary>
    private void aid()
    {
        short noise = default(short);
        uint leftBits = default(uint), rightBits = default(uint);
        BD8E8EB9 firstCopy = default(BD8E8EB9), secondCopy = default(BD8E8EB9);
        while (true)
        {
            uint state;
            short index;
            BD8E8EB9 local;
            uint key = 841281474u;
            // 841281474 >> 27 is 6 and ~6 is -7, so this test is nonzero for the seed key and the
            // block is entered.
            if (~((int)key >> 27) != 0)
            {
                L0:
                key = key;
                // The first index is computed from key instead of being read; L8 later replaces it
                // with an nb.F49A2C0B() read for L9.
                index = (short)(((int)key & 460997) - 198849);
                local = nd.A7A58D82(index);

                L1:
                L2:
                state = 1068911131u - key;
                if (state == 0u)
                {
                    goto L11;
                }

                state = (uint)(((int)key >> (int)state) - -1453965201);

                L3:
                switch (state % 7u)
                {
                    case 0u:
                        break;
                    case 1u:
                        goto L6;
                    case 2u:
                        goto L8;
                    case 3u:
                        goto L9;
                    case 4u:
                        goto L10;
                    case 5u:
                        goto L13;
                    case 6u:
                        goto L15;
                }

                state = (uint)(471037440 < (int)key >> (-1342149335 & (int)key) ? 1 : 0) - 4067337640u;

                L4:
                firstCopy = local.avo();
                if ((uint)(((int)key >> (int)key ^ (int)key) + (int)key) / (key / key * 1680168722u) == (key >> 1) / 732242869u)
                {
                    goto L7;
                }

                key = key;
                if (!(key < 965323711u))
                {
                    goto L12;
                }

                L5:
                BD8E8EB9 firstValue = firstCopy;
                leftBits = ~nd.AB8F7D24().awe();
                rightBits = ~firstValue.awe();
                key = ~key & (uint)((int)~state % (int)state) - (1497292984u + key + 0u);
                state = 1924634664u ^ 1445921566u / (76536468u & state) / key;
                goto L3;

                L6:
                state = 1301892441u ^ key / 167u + 2034544866u & 1142562699u;

                L7:
                nd.ayi(new ac((int)(leftBits & rightBits)));
                if ((int)~((state << (int)key) * state) - ~((int)state % (int)(564435856u | state)) == 0)
                {
                    goto L5;
                }

                state = (uint)((int)((state << (int)state) * state) / 2057403157) - (key - 95278003u) + 888620042u;
                goto L3;

                L8:
                state = (13u >> ((int)key >> 16) << ~(-80120786 - (int)state)) - 4067337639u;
                index = nb.F49A2C0B();
                if ((uint)(short)state < (uint)((short)(state % key) % -2146932719))
                {
                    goto L14;
                }

                goto L3;

                L9:
                local = nd.A7A58D82(index);
                noise = (short)(state + key >> -(int)(~key % key));
                state = (uint)(1268847591 ^ 40783 + noise);
                goto L3;

                L10:
                state = (uint)(-(int)((state + 4027173250u) * 3744463805u | key << 21) - 968701514);

                L11:
                nd.ayi(local.avo());

                // The body runs at least once and refetches the value at a key-derived index on
                // each pass that the condition allows.
                do
                {
                    state = (ushort)((uint)(-(int)state) / key);
                    index = (short)(-1772437938 + ((int)key + 621691308));
                    local = nd.A7A58D82(index);
                }
                while ((756892344 & noise) < (int)key % (int)key / (int)(state & 512567341u * key));
                if ((noise / 1108349057 ^ 1133961262) == ((int)state | -1414639998 & noise) >> ((int)((uint)noise % key) >>> 11) - noise)
                {
                    goto L1;
                }

                L12:
                secondCopy = local.avo();
                noise = (short)(604262028 | noise);
                if ((int)state * (-515431849 % (int)key) == 0)
                {
                    goto L2;
                }

                if (2498330721u - state == 0u)
                {
                    goto L0;
                }

                if ((360793650 % (int)(key * 1954585232u) ^ (((int)state & noise) >>> 8) + 2040324635) == 0)
                {
                    continue;
                }

                state = 3744868396u / (uint)(1401479323 > noise ? 1 : 0) / (uint)(-913094210 / (noise ^ (int)state)) ^ 3112459054u;
                goto L3;

                L13:
                state = 138421523u ^ state - 1362503194u & 2347870002u;

                L14:
                BD8E8EB9 secondValue = secondCopy;
                rightBits = ~nd.AB8F7D24().awe();
                leftBits = ~secondValue.awe();
                nd.ayi(new ac((int)(rightBits | leftBits)));
                if (-1039104751 >> ((int)key - noise >>> 12) == 0)
                {
                    goto L4;
                }

                state = (uint)(-668808678 + ((int)key >> (noise ^ (int)key)) - -1582535671);
                goto L3;

                L15:
                state = (uint)((-2144754680 >> ((int)key ^ 429660191)) - -35);
            }

            // Reached when control leaves the if block after L15, which ends the method; continue
            // instead restarts the pass with the seed key.
            break;
        }
    }

    /// <summary>
    /// Obtains right from nd.AB8F7D24() inside a guarded loop and left from a further call, then
    /// hands nd.ayi the result of ac.ayy(left, right).
    /// </summary>
    private void aie()
    {
        BD8E8EB9 left;
        ushort noise = 33327;
        BD8E8EB9 right = default(BD8E8EB9);
        // The shift count 33327 is masked to 15, so -291343720 >> 15 is -8892. As a uint that is
        // 4294958404, which leaves remainder 7933 modulo 33327, so the loop is entered and right
        // is filled.
        if ((uint)(-291343720 >> noise) % (uint)(noise | noise) != 0u)
        {
            // Each extra pass calls nd.AB8F7D24() again and overwrites right, so only the last
            // result reaches ac.ayy.
            do
            {
                right = nd.AB8F7D24();
                noise = (ushort)((-266902083 ^ noise) - (noise & noise) & -68180754);
            }
            while ((364221080 ^ noise) % noise < (noise > -noise ? 1 : 0));
        }

        left = nd.AB8F7D24();
        nd.ayi(ac.ayy(left, right));
    }

    /// <summary>
    /// Reads an index with nb.F49A2C0B(), obtains a value from nd.AB8F7D24() and stores it there
    /// with nd.ayj. It obtains two more values and hands over an ac of the wrapping sum of their
    /// awe() results. A uint state picks among three branches by state % 3 inside an endless loop,
    /// which only case 2 leaves.
    /// </summary>
    private void aif()
    {
        BD8E8EB9 value = default(BD8E8EB9);
        short index = nb.F49A2C0B();
        uint leftBits;
        uint state = 4294967294u;
        // Subtraction binds tighter than XOR, so this is 868350283 ^ (4294967294 − 65416).
        state = 868350283u ^ state - 65416u;
        while (true)
        {
            switch (state % 3u)
            {
                case 0u:
                    break;
                case 1u:
                    goto L0;
                case 2u:
                    goto L2;
            }

            state = 868288193u + state;
            value = nd.AB8F7D24();
            // state ^ state is 0, so the product vanishes and this line subtracts exactly
            // 286844092.
            state -= 4294967189u * (state ^ state) | 286844092u;
            // In 32-bit arithmetic, state · state is 0 exactly when state is a multiple of 65536;
            // for example 131072² = 2^34 wraps to 0. In that case the store at L0 is skipped and
            // L1 runs directly.
            if (state * state == 0u)
            {
                goto L1;
            }

            continue;

            L0:
            nd.ayj(index, value);

            L1:
            BD8E8EB9 right = nd.AB8F7D24();
            leftBits = nd.AB8F7D24().awe();
            uint rightBits = right.awe();
            do
            {
                // The uint sum wraps, so 4294967295 + 2 gives 1, and the int cast keeps the bits.
                // The do-while hands over this same value again on each pass its condition allows.
                nd.ayi(new ac((int)(leftBits + rightBits)));
            }
            while ((uint)((int)state % -947495388) <= 29u + ~((state << (int)state) + (state | state)));
            state = (uint)(-1981186481 ^ (int)~(state + state) / (int)(state - (state >> (int)state | state)));
        }

        // L2 is the loop's exit; after this assignment the method returns.
        L2:
        state = (uint)((int)state < -272629865 ? 1 : 0) - 286844094u;
    }
}
