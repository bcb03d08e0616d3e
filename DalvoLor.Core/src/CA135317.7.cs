public partial class CA135317
{
    /// <summary>
    /// Traced from start, the byte state walks the blocks in a fixed order. Each pass from start
    /// sets slot from zd.box(), loads CF83591A.cvo(slot), passes its bgu() to CF83591A.cvr, and
    /// lowers remaining by one, returning to start while remaining is nonzero. After that it takes
    /// two CF83591A.cvp() results and passes the OR of their complemented F9352111() values to cvr.
    /// It then sets one more slot, keeps that local's bgu() in copied, and finally passes cvr the
    /// AND of the complements of one more cvp() value and of copied.
    /// </summary>
    void anp(){
        short slot = default;
        CA135317.EAB56084 local = default;
        uint left = default, right = default;
        CA135317.EAB56084 copied = default;
        // Only state % 10 matters at the dispatch switch; every assignment casts to byte, so only
        // the low eight bits of each int result survive.
        byte state;
        // remaining is lowered before it is tested, so a 0 from zd.boi() wraps to 255 under
        // unchecked byte arithmetic and the start loop then runs 256 times.
        byte remaining = zd.boi();
        start:;
        state = 248;
        // A 0 or 1 plus 248 can never be 0, so this jump is not taken from here.
        if ((1568873502 + (state & 1487971003) == (int)(state % 370954551u | 1276694793u) ? 1 : 0) + state == 0) {goto copyLocal;}
        // From 248 the left side wraps to 1196261352 and the right side is 70594584, so the jump
        // back to start is skipped.
        if ((int)((uint)state / (uint)state) * (22142051 * (state % 352564635)) <= -1509478741 + (state - state - (state ^ -1088557799)) - -491515726) {goto start;}
        // (248 >> 1) >> 12 is 0, and 0 | -570279007 plus 570279137 gives 130, whose residue 0
        // makes the switch fall through.
        state = (byte)((state >> state / state >> 12 | -570279007) - -570279137);
        dispatch:;
        // Case 0 breaks out of the switch, so residue 0 runs the statement right after it.
        switch (state % 10u) { case 0: break; case 1: goto loadLocal; case 2: goto beforePush; case 3: goto countDown; case 4: goto beforeCheck; case 5: goto popOperands; case 6: goto pushOr; case 7: goto loadNextLocal; case 8: goto beforeAnd; case 9: goto shiftState; }
        // From 130, 1434951473 & 130 is 0, so the divisor is ~0 = -1, the remainder is 0 and state
        // returns to 248.
        state = (byte)((~(-1006424395 / state) + 898448173) % ~(1434951473 & state) - -248);
        readSlot:;
        slot = zd.box();
        if ((-89348165 | state) * state == 0) {goto pushLocal;}
        // From 248 the low byte works out to 151, residue 1, which selects loadLocal.
        state = (byte)((-380409218 ^ (state / state + 25321505) * -1791657922) - -1023520341);
        goto dispatch;
        loadLocal:;
        // The trailing & with a comparison that is 0 here resets state to 248.
        state = (byte)(248 + (state / ~(1197943417 % ~(state < state ? 1 : 0)) & ((int)(state / uint.MaxValue) < -368683871 ? 1 : 0)));
        local = CF83591A.cvo(slot);
        if ((int)(345307300u / (uint)(state | state * state) >> (((uint)(state + state) > 1880081300u ? 1 : 0) | (int)(state % 56116u))) >= (-1970232576 ^ (sbyte)state)) {goto popForAnd;}
        // The uint product on the right is 1037712922, larger than 248, so the comparison gives 0
        // and state becomes 162, residue 2, leading to beforePush.
        state = (byte)(((state & (uint)state / (uint)state | state) > (uint)((-125246917 - (-90892774 + state)) * -846583158) ? 1 : 0) - -162);
        goto dispatch;
        beforePush:;
        // -~162 is 163, and 85 + 163 casts back to 248 before the push.
        state = (byte)(85 + -~state % 1536054312);
        pushLocal:;
        CF83591A.cvr(local.bgu());
        state = (byte)(748383442 - state);
        // From 218 (748383442 - 248 cast to byte) this gives 33, residue 3, so countDown runs
        // next.
        state = (byte)(((int)(state / (uint)~(state / 1418864048 % state)) | ~(state ^ -1852849386 + state)) ^ 1852849396);
        goto dispatch;
        countDown:;
        state = (byte)((((state + -1673616335) % state > 891635483 ? 1 : 0) | ~state) - -252);
        // With state 218 the shift count 218 is masked to 26, which makes the masked term 0, so
        // exactly one is subtracted per pass.
        remaining = (byte)(remaining - ((state >> state - (state >> 25) & -(int)((uint)state + (uint)state + 1832619053u)) - -1));
        // 218 >> 3 ^ 218 is 193, so no jump; state becomes 174, residue 4, and beforeCheck
        // restores 218 because its product is multiplied by a false comparison.
        if (state <= (state >> 3 ^ state)) {goto readNextSlot;}
        state = (byte)(-115091791 * (short)(state * (state / state)) - 679793164);
        goto dispatch;
        beforeCheck:;
        state = (byte)(218 + -1450345426 * (-1690467577 / state) * (state % state == -889150439 ? 1 : 0));
        checkRemaining:;
        // This is the only way back to start. Once remaining is 0, state is driven through 1 and
        // then 25, whose residue 5 selects popOperands.
        if (remaining != 0) {goto start;}
        state = (byte)((1336065852 > state ? 1 : 0) ^ -1505742242 / (-state - 1897069490));
        if (1309456640 * (ushort)~state == 0) {goto popForAnd;}
        state = (byte)((uint)(state + -1691184335) % state % (uint)(897697468 >>> state << 22) + 25u);
        goto dispatch;
        popOperands:;
        state = (byte)(121 ^ 95 + state);
        // The first cvp() result is kept as top and gives right; the second call gives left.
        CA135317.EAB56084 top = CF83591A.cvp();
        left = ~CF83591A.cvp().F9352111();
        right = ~top.F9352111();
        state = (byte)(109950218 * ((state | state) * state) ^ state >> 12);
        if (~state == 0) {goto pushAnd;}
        // From 10, 421191937 % 10 is 7; 7 - 1 is 6, and 6 ^ 28 is 26, so residue 6 picks pushOr.
        state = (byte)(421191937u % state - 1u ^ 28u);
        goto dispatch;
        pushOr:;
        state = (byte)(((state | 780804610) << 14) + 2004451338);
        // ~a | ~b equals ~(a & b); for example a = 0b1100 and b = 0b1010 give ~0b1000.
        CF83591A.cvr(new CA135317.ch((int)(left | right)));
        readNextSlot:;
        slot = zd.box();
        // Anything & 0 is 0, so this jump is not taken; state becomes 37, residue 7, which is
        // loadNextLocal.
        if ((state % (int)(147420371u % (uint)(1680232322 - state)) & 0) != 0) {goto checkRemaining;}
        state = (byte)((state & state) - -27);
        goto dispatch;
        loadNextLocal:;
        state = (byte)((uint)(0 << state << 10) % 1u ^ 10u);
        local = CF83591A.cvo(slot);
        state = (byte)(62476 - state);
        // These steps leave 167, and copyLocal then drops state to 0.
        state = (byte)(state + -409647195);
        copyLocal:;
        copied = local.bgu();
        state = (byte)((705290038u | state % 2232248616u) & 34458517u);
        // -1350434816 has a zero low byte, so any product with it cast to byte is 0; the next
        // assignment then yields 138, residue 8.
        state = (byte)(-1350434816 * state);
        if ((14346 & state) != 0) {goto pushAnd;}
        state = (byte)((-756762136 << (byte)(-(1730145317 >> state))) + -1073741686);
        goto dispatch;
        beforeAnd:;
        // Both halves evaluate to 0 from 138, so popForAnd starts from state 0.
        state = (byte)((uint)(-667533771 * (3593516569u < state ? 1 : 0)) % ~(state / 4178220320u) | (uint)(state | 143930936) / 2083611392u & state);
        popForAnd:;
        // copied holds the bgu() of the local loaded after the second slot read and supplies left,
        // while the new cvp() value supplies right.
        CA135317.EAB56084 copy = copied;
        right = ~CF83591A.cvp().F9352111();
        left = ~copy.F9352111();
        state = (byte)(-662485358 & state);
        if (1712654768 << (int)(974248382u / (uint)~state) >> (int)(state / uint.MaxValue) < (int)~((uint)(1510256160 >>> state) / (uint)~(-1700800994 | state))) {goto readSlot;}
        // From 0 this is 189 ^ (uint.MaxValue % uint.MaxValue) = 189, residue 9, which selects
        // shiftState.
        state = (byte)(189u ^ (uint)~state % (uint)~(state ^ (state | state)));
        goto dispatch;
        shiftState:;
        // state is promoted to int and the count 189 is masked to 29, so state becomes 0 just
        // before the final call.
        state >>>= state;
        pushAnd:;
        // ~a & ~b equals ~(a | b); this is the last call, after which the method returns.
        CF83591A.cvr(new CA135317.ch((int)(right & left)));
    }
    /// <summary>
    /// A switch on state % 8 moves between blocks that feed CF83591A.cvr. readCode sets code from
    /// zd.bot() and pushCode passes a CA135317.ju of it. readValue sets value from zd.bod(),
    /// wrapValue keeps CA135317.jo(ags(value)) in wrapped, and copyWrapped moves that into operand.
    /// pushPair passes a CA135317.iq built from operand.bgv() and this. mixer is a second steering
    /// value combined into the state updates, and residue 7, the only route to done, ends the
    /// method.
    /// </summary>
    void anq(){
        ushort mixer = default;
        int value = default;
        byte code = default;
        CA135317.EAB56084 operand = default, wrapped = default;
        byte state = 245;
        // -575259724 + 245 is negative while 245 & -1454767889 cannot be, so the settle jump is
        // not taken.
        if (-575259724 + state == (state & -1454767889)) {goto settle;}
        state = (byte)(136u ^ (state ^ state % (uint)(1898764708 * state + state)));
        dispatch:;
        // Residue 0 breaks out and runs the zd.bod() assignment below.
        switch (state % 8u) { case 0: break; case 1: goto readCode; case 2: goto pushCode; case 3: goto readValue; case 4: goto beforeWrap; case 5: goto copyWrapped; case 6: goto beforePushPair; case 7: goto done; }
        state = (byte)(state % -1 - -245);
        value = zd.bod();
        mixer = (ushort)(-(-807205151 * (state | 1552878110) / (int)(2024231742u / state)));
        if ((mixer - 967709229 ^ mixer * (-1506155595 >>> state) + mixer) == 0) {goto pushPair;}
        mixer = (ushort)(-1597415979 & state);
        new CA135317.ch(value);
        mixer = (ushort)((-224892870 << ~(int)(state % 2600766380u)) + (1956482052 ^ (ushort)(mixer % 1520527669u)));
        stepBack:;
        // state >>> 31 is 0 for any byte value, so this makes state 0 whenever state is nonzero.
        state = (byte)((state >>> 31 >> mixer) / state);
        if ((uint)(state << 14) >= (uint)~(-566554748 >> state)) {goto settle;}
        recheck:;
        state = (byte)(330347676 / (-1915280560 << state));
        if (((int)(state % 462130235u) | state ^ mixer | (state | mixer) >> 25) <= (int)((uint)~state / 2514210270u)) {goto stepBack;}
        state = (byte)(-1873156070 + (4 | 1873126302 + mixer));
        goto dispatch;
        readCode:;
        state = (byte)((1194193315 | mixer | state) & (int)(state / 4077420972u));
        code = zd.bot();
        mixer = (ushort)(-828294632 & mixer / mixer << 5);
        state = (byte)((uint)(mixer % ~state) / 3297596566u ^ 130u);
        goto dispatch;
        pushCode:;
        state = (byte)(3372360966u / (uint)((state | mixer) / ~mixer));
        CF83591A.cvr(new CA135317.ju(code));
        state = (byte)(state ^ -2077407299 ^ (-1959835876 ^ 2091390109 % (464691717 | mixer)));
        if (-(mixer / 942374421) != 0) {goto recheck;}
        state = (byte)((2182452884u / (uint)(state + 1831756440) >> (int)(mixer % (uint)~mixer / 3013820732u) | (uint)(1921194643 < -79696583 * state + mixer ? 1 : 0)) ^ 58u);
        goto dispatch;
        readValue:;
        state = (byte)((263202999 / (state ^ 1630751536) >> (short)mixer) - -40);
        value = zd.bod();
        if ((1082247172 ^ mixer) == mixer + 116571915) {goto wrapValue;}
        if (mixer * ((uint)(sbyte)mixer / 3801179796u) << ~(state | 1376496263) != 0u) {goto stepBack;}
        state = (byte)((-1129844861 >>> mixer) + 1129844881);
        goto dispatch;
        beforeWrap:;
        state = (byte)(((uint)(-mixer) % 3487697252u ^ 998827967u) - 998827927u);
        wrapValue:;
        // pushPair reads operand rather than wrapped, so the value built here reaches it only
        // after copyWrapped copies it.
        wrapped = new CA135317.jo(ags(value));
        settle:;
        // The body runs at least once and repeats only while the shifted sum is 0.
        do {
            state = (byte)(-~(mixer > 1720216579 ? 1 : 0) / ~mixer);
            mixer = (ushort)(-937991422 ^ -1759724640 - mixer << (mixer & mixer));
        } while (-(mixer + 654332988 >> ~state << 19) == 0);
        mixer = (ushort)(767450384u < (uint)(mixer % state >>> mixer) ? 1 : 0);
        state = (byte)(~(mixer ^ mixer | mixer) % ~(mixer / ~(mixer - mixer) - -mixer) - -149);
        goto dispatch;
        copyWrapped:;
        state = (byte)((695177344 & mixer ^ (state > mixer ? 1 : 0) - (mixer << mixer)) - -254);
        operand = wrapped;
        mixer = (ushort)(-242047319 * mixer);
        state = (byte)(-635941189 ^ -635941315 + mixer);
        goto dispatch;
        beforePushPair:;
        state = (byte)(255 ^ mixer >> 6);
        pushPair:;
        // The current instance is passed with operand.bgv(); operand holds its default until
        // copyWrapped has run.
        CF83591A.cvr(new CA135317.iq(operand.bgv(), this));
        if (466283752 >> (655046680 >>> (-272758630 > state * 2034056231 ? 1 : 0)) == 0) {goto recheck;}
        goto dispatch;
        done:;
    }
    /// <summary>
    /// A switch on state % 6 moves between blocks. The residue-0 block sets slot from zd.C1379F3E()
    /// and passes it to CF83591A.C7A5B20E with one cvp() result, then takes two more cvp() results
    /// whose F9352111() values are added in pushSum. selectSum copies that sum into stored,
    /// storeSlot passes stored and the latest slot to C7A5B20E, and readValue sets value from
    /// zd.bon(). The method leaves through finish or pushValue, and both end by passing
    /// CA135317.jo(ags(value)) to CF83591A.cvr.
    /// </summary>
    void anr(){
        short mix = default, slot = default;
        CA135317.EAB56084 stored = default;
        uint first = default, second = default;
        int value = default;
        CA135317.EAB56084 sum = default;
        // Only state % 6 picks a block, and each ushort cast keeps just the low 16 bits.
        ushort state = 56320;
        state = (ushort)(-((1635819906u > (uint)(237587371 > state ? 1 : 0) ? 1 : 0) - (965642152 >> state)) + -965604777);
        while (true) {
            switch (state % 6u) { case 0: break; case 1: goto pushSum; case 2: goto beforeSelect; case 3: goto storeSlot; case 4: goto readValue; case 5: goto finish; }
            state = (ushort)(state * -447652641 + 1672243134);
            slot = zd.C1379F3E();
            stored = CF83591A.cvp();
            // This store happens before the next two cvp() calls, so it uses the value taken
            // first.
            CF83591A.C7A5B20E(slot, stored);
            CA135317.EAB56084 top = CF83591A.cvp();
            // first comes from the second cvp() call and second from the first, but addition is
            // commutative, so the sum does not depend on that order.
            first = CF83591A.cvp().F9352111();
            second = top.F9352111();
            mix = (short)(206869470 | state);
            if (((int)~(3962140328u / state & 3825473164u) | -mix << 0) >= ((int)((uint)mix % 1417892644u) & 1280746737 / (1714662048 & mix) | 117884090)) {goto pushValue;}
            state = (ushort)((short)((mix & -1724707011) - mix) ^ ((sbyte)~mix | mix << 19));
            mix = (short)(state + (ushort)mix + (int)(2410500653u % (uint)(-561765972 - state)));
            if ((mix >> -959075363 * mix) * ((state + 595869720) / (~mix | -268127441)) == 0) {goto selectSum;}
            state = (ushort)(318700757 + (state - mix) % (-887115884 | mix) * mix);
            continue;
            pushSum:;
            state = (ushort)(-27203 + (-1721587522 >>> (int)((uint)(state >>> mix * state) % 1730170160u)));
            // The sum is taken in uint and then cast to int, so overflow wraps: 4000000000u +
            // 500000000u gives 205032704.
            sum = new CA135317.ch((int)(first + second));
            readSlot:;
            slot = zd.C1379F3E();
            // The body runs at least once before its condition is checked.
            do {
                mix = (short)((int)((uint)(-971394553 * mix) / (uint)mix) + ((int)(3348703036u / state) | mix) | (int)(4213759106u % state));
                mix = (short)(mix ^ -260626707 % ~((mix & state) >>> 23));
            } while ((uint)mix % 44u >> mix - mix == 0u);
            state = (ushort)((sbyte)~(-610484574 >>> 1446246845 - state) - -912);
            continue;
            beforeSelect:;
            state = (ushort)(-1 * state ^ -11413);
            selectSum:;
            // sum is set only in pushSum, so reaching here first gives stored the default of sum.
            stored = sum;
            if ((short)(mix >>> (mix >>> mix) < 1009512708 ? 1 : 0) == 0) {goto readSlot;}
            continue;
            storeSlot:;
            // Uses whichever slot the most recent zd.C1379F3E() call returned.
            CF83591A.C7A5B20E(slot, stored);
            mix = (short)((mix + mix) % mix | -390762725 << (state >> 31) - 2136101965);
            state = (ushort)(mix + ((1999485727 == state ? 1 : 0) + 173 >>> 31) + 5560);
            continue;
            readValue:;
            state = (ushort)(12063 ^ state >> (-21512514 & state + state));
            value = zd.bon();
            state = (ushort)(-889017075 & mix);
            state = (ushort)(-73232758 >> (mix > -mix ? 1 : 0) ^ -73210439);
        }
        // finish falls through into pushValue.
        finish:;
        state = (ushort)((758096575 >>> (mix ^ -state)) % (int)(state / (uint)~mix + 531377840u) ^ 92541);
        pushValue:;
        CF83591A.cvr(new CA135317.jo(ags(value)));
    }
    /// <summary>
    /// A switch on state % 4 combines a shift and an addition. popOperands takes two cvp() results,
    /// using F9352111() of the second as left and D3AC890C() of the first as count. shiftValue
    /// keeps a CA135317.ch of left shifted right logically in shifted. pushSum adds the F9352111()
    /// of one more cvp() result to shifted, passes the sum to CF83591A.cvr, and sets code from
    /// zd.bpa(). finish passes a CA135317.ju of that code. mix holds a ushort copy of state that
    /// later state updates reuse.
    /// </summary>
    void ans(){
        uint left = default;
        sbyte shiftBase = default;
        ushort mix = default;
        int count = default;
        byte code = default;
        CA135317.EAB56084 shifted = default;
        int state = 1393350432;
        while (true) {
            switch ((uint)state % 4u) { case 0: break; case 1: goto shiftValue; case 2: goto pushSum; case 3: goto finish; }
            popOperands:;
            CA135317.EAB56084 top = CF83591A.cvp();
            left = CF83591A.cvp().F9352111();
            count = top.D3AC890C();
            mix = (ushort)state;
            if ((int)((uint)~(mix - -994483563) % mix) >> mix == 0) {goto mixState;}
            state = mix - 161;
            // The shift mask is -145836317 + shiftBase + 145836341, and the two large literals
            // cancel, leaving shiftBase + 24.
            shiftBase = (sbyte)(1459739016 + state);
            state = ((byte)(state & 1637195430) >>> 26) + 914991495 - -1628869002;
            continue;
            shiftValue:;
            state = -1639564455 + (mix ^ 1639599110);
            // & binds looser than +, so the count is count & (shiftBase + 24), and C# keeps only
            // its low five bits for an int shift. Casting left to int before >>> still gives a
            // logical shift: -8 >>> 1 is 2147483644.
            shifted = new CA135317.ch((int)left >>> (count & -145836317 + (shiftBase + 145836341)));
            mixState:;
            state = (int)((uint)(mix % mix ^ (int)(3971869718u % (uint)shiftBase) ^ 1584529408 / (-1089471556 & shiftBase)) % (uint)(-257020230 + -1350552432 % mix));
            if (((168258356 >>> shiftBase / mix) - ((mix | -1187676646) - (mix ^ state))) * (mix >> ~(shiftBase % -1751119952)) == (-396585 ^ mix)) {goto popOperands;}
            state = 1405678673 ^ 2095020636 - state;
            continue;
            pushSum:;
            state = 681272974 / ~((shiftBase >> 24) % -634252800) ^ -1057482377;
            // shifted is whatever shiftValue last produced, or its default if shiftValue has not
            // run yet.
            CA135317.EAB56084 first = shifted;
            left = CF83591A.cvp().F9352111();
            uint right = first.F9352111();
            // The sum wraps in uint before the int cast.
            CF83591A.cvr(new CA135317.ch((int)(left + right)));
            code = zd.bpa();
            if ((int)((uint)(shiftBase / (int)(984278018u / (uint)state)) % (uint)(state << 22)) > shiftBase - -1549996032) {goto popOperands;}
            state = 0 & (-994086981 & -779781319 << state) ^ 303642131;
        }
        finish:;
        state = state & -82683135 ^ 93098500;
        CF83591A.cvr(new CA135317.ju(code));
    }
    /// <summary>
    /// Nested loops around a switch on state % 8 feed CF83591A.cvr. The passed values are a
    /// CA135317.ju of code from zd.boh(), a CA135317.ch of value from zd.bof(), and a CA135317.iq
    /// built from copy.bgv() and this; CA135317.jo(ags(value)) is kept in wrapped and later moved
    /// into copy. Each outer pass first makes a CF83591A.cvp() call whose result is discarded.
    /// restart re-runs that call, while readCode only refreshes code. seed and mixer are mixed into
    /// the state updates, and residue 7, the only route to finish, ends the method.
    /// </summary>
    void D78843A9(){
        ushort mixer = default;
        uint seed = default;
        int value = default;
        CA135317.EAB56084 copy = default, wrapped = default;
        restart:;
        byte code;
        short state;
        while (true) {
            CF83591A.cvp();
            readCode:;
            while (true) {
                code = zd.boh();
                state = 0;
                // state was just set to 0, so the right side is 0 / -1 | ~0 = -1; 0 <= -1 is
                // false, so this does not restart.
                if (state <= (state / ~state | ~-state)) {goto restart;}
                while (true) {
                    // With state 0, the first switch falls through to the ju(code) call.
                    switch ((uint)state % 8u) { case 0: break; case 1: goto beforeRead; case 2: goto beforePush; case 3: goto beforeReread; case 4: goto beforeWrap; case 5: goto copyWrapped; case 6: goto beforePair; case 7: goto finish; }
                    CF83591A.cvr(new CA135317.ju(code));
                    // From state 0, ~0 % -57612377 is -1, and -1 >> 29 stays -1, so seed becomes
                    // uint.MaxValue.
                    seed = (uint)(~state % -57612377 >> 29);
                    if ((uint)((int)seed / -105771359) % 1580415620u - (uint)((int)(seed / 111026196u) - ((int)seed & state) == 29921487 / (1787321503 >> state) ? 1 : 0) >= (4286718132u - (seed << 19)) % uint.MaxValue) {goto readCode;}
                    state = (short)(state / (int)seed ^ 17281);
                    continue;
                    beforeRead:;
                    state = (short)((uint)(short)(seed * 2863050652u) % ((uint)(((int)seed >> 23) * (int)(seed & 1058654507u)) % 52533918u) ^ 20580u);
                    readValue:;
                    value = zd.bof();
                    state = (short)(2828579585u / (uint)~(state >> ((int)seed & state)) > (uint)(state * ((int)seed >> -(int)seed)) ? 1 : 0);
                    if (-939524096 - state - (int)(4203498919u % seed) % ~-state == 0) {goto rereadValue;}
                    state = (short)((uint)(-(~state & -1238935289)) % (uint)((488437248 & state) + 429898421 / ~state ^ -790374288) - 324328884u);
                    continue;
                    beforePush:;
                    state = (short)(1630536623u ^ 1630536622u - seed);
                    pushValue:;
                    CF83591A.cvr(new CA135317.ch(value));
                    mixer = (ushort)(-517429576 & state);
                    state = (short)(-state % 404841631 % ~((int)(mixer & seed) / (int)((uint)state % (uint)~state - 179888666u)) ^ 28555);
                    continue;
                    beforeReread:;
                    state = (short)(453404454u ^ (seed ^ seed) + 226702227u << (int)(3609925174u | seed) / ~mixer);
                    rereadValue:;
                    value = zd.bof();
                    mixSeed:;
                    // seed is rebuilt from mixer alone here, and its earlier value is dropped.
                    seed = 2886887322u * mixer;
                    if ((uint)(658836678 << (-state & state) + (int)seed) >= (uint)~-(int)seed) {goto pushValue;}
                    mixer = (ushort)(seed * 3280263995u);
                    state = (short)(574417833u % (uint)(-(int)((seed ^ 1629366300u) << (int)seed)) ^ 574390445u);
                    continue;
                    beforeWrap:;
                    state = (short)(1303345027 ^ (1303372423 - (state << (int)seed) ^ (int)seed) >> (int)seed);
                    wrapValue:;
                    wrapped = new CA135317.jo(ags(value));
                    if ((uint)(1470873231 - -mixer - mixer >>> 16) <= (uint)(mixer % (int)(seed >> 24 | (uint)(seed == mixer ? 1 : 0)))) {goto mixSeed;}
                    if ((int)(seed + seed) >> (438707730 & 1788408354 << state) / 1999704727 != 0 || -(int)seed >>> (int)seed != 0) {goto pushPair;}
                    state = (short)(-(446789295 - mixer) ^ -446791564);
                    continue;
                    copyWrapped:;
                    state = (short)((int)((uint)(60111771 >> (int)seed) % (uint)(-494173815 >> (int)(seed % ~seed))) % (int)~seed);
                    // copy is what pushPair uses, and it keeps its default until this line runs.
                    copy = wrapped;
                    // state - state is always 0, so this jump to readValue is never taken.
                    if (state - state != 0) {goto readValue;}
                    state = (short)(-93910 + (state + 118540));
                    continue;
                    beforePair:;
                    state = (short)(-1668423882 ^ ((int)(seed % ~(seed | mixer)) / 1678621202 ^ (-1668432128 ^ state)));
                    pushPair:;
                    CF83591A.cvr(new CA135317.iq(copy.bgv(), this));
                    if ((state > mixer ? 1 : 0) >= (state / ~mixer / ~(0 + (ushort)state) ^ (-1599739087 >> mixer ^ -1381212530))) {goto wrapValue;}
                    state = (short)((mixer / 84754821 << (int)((uint)state / 4288254117u)) % -1405938011 - -17343);
                }
            }
        }
        finish:;
        state = (short)(seed & 4169059044u);
    }
    /// <summary>
    /// Traced from state 255: code comes from zd.bpa() and CA135317.ju(code) is kept in wrapped.
    /// One cvp() result's F9352111() becomes value and wrapped.D3AC890C() becomes count. It then
    /// passes CF83591A.cvr a CA135317.ch of value shifted right logically by count. Last, it sets
    /// code again from zd.bpa() and passes a CA135317.ie of it as sbyte.
    /// </summary>
    void ant(){
        uint mask = default, value = default;
        int count = default;
        CA135317.EAB56084 wrapped = default;
        restart:;
        byte code, state;
        while (true) {
            code = zd.bpa();
            // 255 % 3 is 0, so the first pass falls through to the wrapping below.
            state = 255;
            while (true) {
                switch (state % 3u) { case 0: break; case 1: goto popOperands; case 2: goto pushShifted; }
                wrapped = new CA135317.ju(code);
                state = state;
                // With 255, the left side is 255 - 912746584 + 255, far from 254, so pushCode is
                // not reached from here.
                if (state + -912746584 + (state << state % (state < 2987932815u ? 1 : 0)) == -1 + state) {goto pushCode;}
                // From 255, (uint)-255 % 255 is 1 and 255 % the larger divisor is 255, which OR to
                // 255. 3205416375 % 255 is 75, and -575933136 times 75 has low five bits 16, so
                // 255 >> 16 leaves mask at 0.
                mask = ((uint)(-state) % state | state % (uint)(state ^ -1851245915)) >> -585933136 * (byte)(3205416375u % state);
                if ((int)(29u | mask) <= (~state | 1851897460 ^ -state / 23)) {goto restart;}
                // With mask 0 the quotients are 0, so state becomes 139, residue 1, which selects
                // popOperands.
                state = (byte)((int)mask % (int)~(mask & mask) / 295815946 / -1912048219 - -139);
                continue;
                popOperands:;
                // From 139 the low byte comes out as 255 again, so the state == 0 exit below is
                // skipped.
                state = (byte)(-1403653690 + (135 / -state - 1295784373 - (state ^ 1595529113)));
                CA135317.EAB56084 top = wrapped;
                value = CF83591A.cvp().F9352111();
                count = top.D3AC890C();
                if (state == 0) {goto done;}
                // With mask 0, -1 ^ (1828682740 | 51) is -1828682744, or 2466284552 as uint.
                // Divided by 582488727 that is 4, and 4 ^ 39 is 35, residue 2, so pushShifted runs
                // next.
                state = (byte)((uint)((int)(mask - (uint)(mask == mask ? 1 : 0)) ^ (-1828682740 / (int)~mask | -644269005 & state)) / 582488727u ^ 39u);
            }
        }
        pushShifted:;
        // 731420940 | 35 exceeds 731420720 by exactly 255.
        state = (byte)((731420940 | state) - 731420720);
        // With mask 0, the term shifted left by 20 has no low bits. 2007461309 ends in 29 mod 32,
        // and -29 - 1791529508 is 31 mod 32. C# masks int shift counts to five bits, so this is
        // value >>> (count & 31).
        CF83591A.cvr(new CA135317.ch((int)value >>> (count & (int)mask / -1870154479 - (2007461309 ^ -251118039 - (int)mask << 20) - 1791529508)));
        code = zd.bpa();
        pushCode:;
        // The sbyte cast reinterprets the byte, so 200 becomes -56.
        CF83591A.cvr(new CA135317.ie((sbyte)code));
        done:;
    }
    /// <summary>
    /// Traced from state 0, each block runs once. Two cvp() results are taken and the AND of their
    /// complemented F9352111() values (the complement of their OR) is passed as a CA135317.ch. slot
    /// is then set from zd.boq(), CF83591A.cvo(slot) is loaded, and its bgu() is passed to
    /// CF83591A.cvr. Between blocks, state takes the values 18866, 12672, 20368 and 54564, with
    /// residues 1 to 4 in turn, and returns to 0 in between.
    /// </summary>
    void C69EE5AF(){
        uint left = default, right = default;
        short slot = default;
        CA135317.EAB56084 local = default;
        ushort state = 0;
        while (true) {
            switch (state % 5u) { case 0: break; case 1: goto beforePush; case 2: goto readSlot; case 3: goto loadLocal; case 4: goto pushLocal; }
            CA135317.EAB56084 top = CF83591A.cvp();
            left = ~CF83591A.cvp().F9352111();
            right = ~top.F9352111();
            state = (ushort)(0 ^ state);
            // -309367921 + 309386787 is 18866, and 18866 % 5 is 1, so beforePush is next.
            state = (ushort)((-309367921 ^ state) + 309386787);
            continue;
            beforePush:;
            // 18866 % 18866 is 0, and 0 ^ 1930252173 is not below 18866, so state returns to 0.
            state = (ushort)((state % state ^ 1930252173) < state ? 1 : 0);
            pushAnd:;
            CF83591A.cvr(new CA135317.ch((int)(left & right)));
            // ~1695199914 is nonzero, so the done exit is skipped after the call.
            if (~(1695199914 >>> state) - ((0 >> state) + state) == 0) {goto done;}
            // From 0, the numerator is (uint)-741531584 = 3553435712 and the divisor is ~0u, so
            // the quotient is 0; 0 - 4294954624u then wraps to 12672, residue 2.
            state = (ushort)((uint)(-741531584 >> ((571323049 & state) << (state ^ 1947828528))) / ~(state % (uint)~(state / 427996323)) - 4294954624u);
            continue;
            readSlot:;
            // From 12672 the shift count masks to 0, the quotient is 0, and 2074092941 %
            // uint.MaxValue ^ 2074092941 is 0.
            state = (ushort)(2074092941u % ~((uint)(state << state) / (uint)(-(-1514865261 >>> state))) ^ 2074092941u);
            slot = zd.boq();
            // state is 0, so there is no exit; -6423763 + 6444131 gives 20368, residue 3.
            if ((state | state + state) != 0) {goto done;}
            state = (ushort)((-6423763 | state) - -6444131);
            continue;
            loadLocal:;
            state = (ushort)(state % ~((uint)state % (uint)state * state * 3348576900u) ^ 20368u);
            local = CF83591A.cvo(slot);
            // 141 % ~0 is 141 % -1, which is 0.
            state = (ushort)(141 % ~(state < (int)(state % 4190648665u) ? 1 : 0));
            if ((int)~((uint)(state - state) / (uint)(state ^ -1254357725 - state)) > (int)((uint)((state * -634371955 & -226361587) << state) / (uint)~(short)state)) {goto pushAnd;}
            // From 0, 29751 | -1330707694 is -1330677961, and adding 1330732525 gives 54564,
            // residue 4, so the loop leaves for pushLocal.
            state = (ushort)(1330732525 + (29751 | -1330707694 - state));
        }
        pushLocal:;
        state = (ushort)((state + (state ^ -567588093) >>> state - state) + 567512245);
        CF83591A.cvr(local.bgu());
        done:;
    }
    /// <summary>
    /// Traced from the start, state runs through 45, 51, 12, 51, 3, 51 and then 39. That path sets
    /// code from zd.C39E8B1E() and passes a CA135317.ju of it to CF83591A.cvr. It then sets value
    /// from zd.bnu() and, in pushWrapped, passes CA135317.jo(ags(value)) at least once inside a
    /// do-while. It leaves through finish.
    /// </summary>
    void E4AECA01(){
        byte mix = default;
        short shift = default;
        byte code = default;
        int value = default;
        byte state = 51;
        // 2246121972 % 51 is 15, and 15 ^ 34 is 45, so the first pass runs the residue-0 block.
        state = (byte)(2246121972u % state ^ 34u);
        while (true) {
            switch (state % 5u) { case 0: break; case 1: goto pushCode; case 2: goto beforeRead; case 3: goto pushWrapped; case 4: goto finish; }
            state = (byte)(state - -6);
            code = zd.C39E8B1E();
            shift = (short)(state ^ 2333271207u + state % 3054760490u);
            // shift is -6935 here, and -6935 << 4 shares set bits with the mask, so this loops
            // back with state 51, residue 1.
            if ((shift << 4 & 519932127) == 0) {goto readValue;}
            continue;
            pushCode:;
            CF83591A.cvr(new CA135317.ju(code));
            mix = (byte)(shift << (shift - shift) * shift);
            // mix is 233, and -233 ^ -229 is 12, residue 2, which selects beforeRead.
            state = (byte)(-(int)(mix % (uint)~(state / state)) ^ -229);
            continue;
            beforeRead:;
            // From 12, the short value 22671 ANDed with 11220426 gives 4234, and 4234 ^ 4281 is
            // 51.
            state = (byte)((short)(-1138927485 + state) & (mix >>> 18 | (int)(2612743601u / mix) - shift) ^ 4281);
            readValue:;
            value = zd.bnu();
            shift = (short)((111798574 >> state >>> (-1064729438 >>> state) & -1666707157 % state) * -2146116033);
            if ((int)(2198495244u / (uint)~(mix < (uint)shift ? 1 : 0)) == (mix | 790160574)) {goto done;}
            // From 51, 51 >>> 28 is 0, and -4 ^ ~0 is 3, residue 3, which selects pushWrapped.
            state = (byte)(-4 ^ ~(state % -1031798784 >>> 28));
            continue;
            pushWrapped:;
            state = (byte)((-82857948 >>> (mix * 344743454 & mix)) - 16453501);
            do {
                CF83591A.cvr(new CA135317.jo(ags(value)));
            } while (mix << (state >> 14) >>> (-(shift >>> state) >> ~mix) > (state + (shift >>> 9) + mix) % (-1743905476 % (2006464776 * (mix - 185983254))));
            // 0 & int.MinValue ^ 39 is 39, residue 4, which leads to finish.
            state = (byte)(shift & int.MinValue ^ 39);
        }
        finish:;
        state = (byte)(50u ^ state % (uint)(state + 1225114113) / (uint)((state | shift >>> shift) % 84476472));
        done:;
    }
    /// <summary>
    /// A switch on state % 5 moves between blocks. code comes from zd.A8311E0F(), wrapCode keeps
    /// CA135317.ju(code) in wrapped, and shiftTop shifts one cvp() result right logically by
    /// wrapped.D3AC890C() into shifted. pushOr passes CF83591A.cvr the OR of the complemented
    /// values of shifted and of a fresh ju(code). loadLocal loads CF83591A.cvo(slot), and
    /// pushLocal, the only exit, passes that local's bgu().
    /// </summary>
    void anu(){
        byte code = default;
        ushort mix = default;
        byte low = default, offset = default;
        short slot = default;
        CA135317.EAB56084 local = default, wrapped = default, shifted = default;
        int state = 1;
        state = -157545815 ^ state % (state + state);
        while (true) {
            switch ((uint)state % 5u) { case 0: break; case 1: goto wrapCode; case 2: goto pushOr; case 3: goto loadLocal; case 4: goto pushLocal; }
            state = 121309233 * (int)((uint)(state - -1071793638) % 4265061257u) - -747906259;
            code = zd.A8311E0F();
            mixState:;
            state = -(496999613 / (state + -393178723) >>> state);
            if ((short)(1429909027u / (uint)state) - (int)((uint)state % (uint)(-state) / (uint)state) > (state >> (int)(1923026495u % (uint)(-1843204206 - state)) ^ -270092832)) {goto shiftTop;}
            state = ((state >> 30) + 167 >>> 11) - -732753808 - 964183793;
            continue;
            wrapCode:;
            state -= 1916053662;
            wrapped = new CA135317.ju(code);
            state &= 960069404;
            shiftTop:;
            CA135317.EAB56084 top = wrapped;
            uint value = CF83591A.cvp().F9352111();
            int count = top.D3AC890C();
            low = (byte)state;
            // & binds looser than +, so the mask is low + 31. For example, low 1 gives count & 32,
            // whose low five bits are 0, so no shift happens.
            shifted = new CA135317.ch((int)value >>> (count & 2 + low - -29));
            state = low + low;
            do {
                mix = (ushort)(1412740538 * state);
                // (uint)0 or 1 minus uint.MaxValue wraps to 1 or 2, so code becomes 1 or 2 here.
                code = (byte)((uint)(347108229 == low << 3 ? 1 : 0) - uint.MaxValue);
                low = (byte)(-182315123 & (-55714653 | state) ^ ~mix);
                if (403586103 / ((byte)mix - -1003594067) * ~(-1450371565 - (-1441514863 + mix)) > mix << low) {goto mixState;}
            } while ((541345638 | low) == 0);
            offset = (byte)((uint)(-(-2093339999 << low)) % (uint)~((2904124047u < (uint)low / (uint)low ? 1 : 0) >>> low));
            state = (1 >> mix) - -933225401;
            continue;
            pushOr:;
            state = 9 + -1776065475 % (int)((uint)(891507001 % low) % 1117645876u);
            uint right;
            // code here is whatever was assigned last, either from zd.A8311E0F() or by the
            // do-while in shiftTop.
            CA135317.EAB56084 created = new CA135317.ju(code);
            CA135317.EAB56084 other = created;
            value = ~shifted.F9352111();
            right = ~other.F9352111();
            // ~a | ~b equals ~(a & b).
            CF83591A.cvr(new CA135317.ch((int)(value | right)));
            low = (byte)((uint)(mix / ~offset) % (uint)~(547143972 % ~mix | state));
            slot = (short)(65474 ^ (byte)(514248997 >> (462294967 << offset % ~offset)));
            mix = (ushort)(((uint)(state / 924711355 + 405549096) > (uint)state ? 1 : 0) % 790812432);
            state = ~offset ^ 584136302;
            continue;
            loadLocal:;
            state = 45451 ^ (ushort)(20 - offset / ~offset ^ -626216545);
            local = CF83591A.cvo(slot);
            offset = (byte)(-1996271327 + offset);
            state = -929171777 + (state & 530869424);
        }
        pushLocal:;
        state = low;
        CF83591A.cvr(local.bgu());
    }
    /// <summary>
    /// A switch on state % 5 moves between blocks that feed CF83591A.cvr. The residue-0 block takes
    /// two cvp() results and passes the OR of their complemented F9352111() values as a
    /// CA135317.ch. readValue sets value from zd.bod() and passes it as a CA135317.ch, and readSlot
    /// sets slot from zd.boq(). loadLocal loads CF83591A.cvo(slot), and pushLocal, the only exit,
    /// passes that local's bgu().
    /// </summary>
    void FB38B52F(){
        uint left = default, right = default;
        byte mix = default;
        int value = default;
        short slot = default;
        CA135317.EAB56084 local = default;
        int state = -982396686;
        while (true) {
            // The switch uses the uint view of state: -982396686 is 3312570610, residue 0.
            switch ((uint)state % 5u) { case 0: break; case 1: goto readValue; case 2: goto readSlot; case 3: goto loadLocal; case 4: goto pushLocal; }
            CA135317.EAB56084 top = CF83591A.cvp();
            left = ~CF83591A.cvp().F9352111();
            right = ~top.F9352111();
            pushOr:;
            CF83591A.cvr(new CA135317.ch((int)(left | right)));
            state = 699532569 - state;
            // From 1681929255 the shift count masks to 7 and the comparison gives 1; -1360457544 ^
            // 1681929256 is 0xCAA92490, residue 1, which selects readValue.
            state = -1360457544 ^ state + (int)((uint)((uint)(state >>> state) < (uint)state ? 1 : 0) % 4132921513u);
            continue;
            readValue:;
            state = -1737668889 + (-2010705367 - (state - -114927053)) * state / ~(state % state);
            value = zd.bod();
            pushValue:;
            CF83591A.cvr(new CA135317.ch(value));
            if ((uint)(-742966651 ^ (state < state ^ state < -48030663 ? 1 : 0) / ~(359774848u < (uint)(state >> state) ? 1 : 0)) < (uint)(state % ~((state ^ state) << 16) & ~state)) {goto pushOr;}
            state = 679691932 ^ (int)((uint)(0 % (state | state)) / (uint)state);
            continue;
            readSlot:;
            state = (-311405 & state) - -1002253719;
            slot = zd.boq();
            mix = (byte)(state - -2087705585 >> 20 | 2081608498);
            if ((sbyte)(-state) / -1685194865 == (-2128873314 ^ (state % 1487868322 > -201326592 ? 1 : 0))) {goto pushValue;}
            state = -1529722003 ^ (mix | -1582172751 % state >> ((uint)~mix > mix ? 1 : 0));
            continue;
            loadLocal:;
            state = ((uint)(state & ~(mix - mix)) < (uint)((state - -1096571757) % state & 378048816 / mix) ? 1 : 0) ^ 1681929255;
            local = CF83591A.cvo(slot);
            mix = mix;
            state = (int)((uint)(state / 1941317381 + -913211392 - state) / mix) - 1032752333;
        }
        pushLocal:;
        state = -1609096329 + state;
        CF83591A.cvr(local.bgu());
    }
    /// <summary>
    /// Builds a CA135317.fh and passes it to CF83591A.cvr. The opening test holds for 200 because
    /// 200 / 1921627545 is 0, and the first state, 3535200177, has residue 0. That block takes a
    /// cvp() result's F72E9118() as number; convert casts it to long and then ulong for bits, and
    /// leave ends the loop. The final call pairs a CA135317.gp of bits with an int chosen by
    /// whether number lies strictly between the two literal bounds.
    /// </summary>
    void E9A385A8(){
        double number = default;
        uint mix = default;
        ulong bits = default;
        uint state = 200u;
        if (((uint)(1010433433 > (int)state ? 1 : 0) & state / 1921627545u) == 0u) {
            state = 2409323107u + (1125877126u ^ state);
            while (true) {
                switch (state % 3u) { case 0: break; case 1: goto convert; case 2: goto leave; }
                state = 4294966496u + (2098203413u >> (-2021327307 | (int)state));
                number = CF83591A.cvp().F72E9118();
                mix = 2231643570u + state;
                state = mix % (uint)((int)mix ^ 340143728 << (int)mix) ^ 3599098430u;
                continue;
                convert:;
                state = 2063323726u + mix % state;
                // (long) truncates toward zero, so -2.7 becomes -2, whose ulong view is
                // 18446744073709551614.
                bits = (ulong)(long)number;
                state = (uint)(((4237414277u > mix ? 1 : 0) ^ (int)state >> (int)mix) > (int)(~state * ~mix % 1073725113u) ? 1 : 0);
                state = (uint)(short)(state << (int)state | (mix | 9624216u)) * state ^ 3074058281u;
            }
            leave:;
            state = 15u & (mix ^ mix);
        }
        // NaN fails both comparisons, so it takes the first arm just as an out-of-range number
        // does. Both arms are computed in uint and reinterpreted by the int cast.
        CF83591A.cvr(new CA135317.fh(new CA135317.gp((long)bits), (int)(!(number > -9.223372036854778e+18) || !(number < 9.223372036854776e+18) ? (uint)((int)(2034037300u % ~state) >> ((int)state % (int)mix >> (int)(mix * state))) & ((uint)(mix + state < 3625917u ? 1 : 0) ^ mix % 1259402149u) ^ 2457968532u : (93549085u % mix ^ (2432997647u | state)) + 1801983214u)));
    }
}
