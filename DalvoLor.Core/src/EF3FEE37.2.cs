using System;

public partial class EF3FEE37
{
    private void B981E8B2()
    {
        EF3FEE37.BD8E8EB9 right = nd.AB8F7D24();
        // The right operand is popped first, so the second pop is the left one. ~a & ~b equals ~(a
        // | b), so this pushes the bitwise NOR of the two 64-bit values.
        ulong leftBits = ~nd.AB8F7D24().C5AC4008();
        ulong rightBits = ~right.C5AC4008();
        EF3FEE37.BD8E8EB9 combined = new EF3FEE37.cx((long)(leftBits & rightBits));

        byte operand = nb.bnq();
        EF3FEE37.BD8E8EB9 constant = new EF3FEE37.w(operand);
        leftBits = ~combined.C5AC4008();
        rightBits = ~constant.C5AC4008();
        // ~a | ~b equals ~(a & b), the NAND of the combined value and the zero-extended byte
        // operand.
        nd.ayi(new EF3FEE37.cx((long)(leftBits | rightBits)));

        short index = nb.bnk();
        EF3FEE37.BD8E8EB9 local = nd.A7A58D82(index).avo();
        leftBits = ~nd.AB8F7D24().C5AC4008();
        rightBits = ~local.C5AC4008();
        nd.ayi(new EF3FEE37.cx((long)(leftBits & rightBits)));
    }

    private void um()
    {
        EF3FEE37.BD8E8EB9 right = nd.AB8F7D24();
        // The right operand is popped before the left. The result is the 32-bit NAND of the two
        // values, and the operand read afterwards is pushed on its own.
        uint leftBits = ~nd.AB8F7D24().awe();
        uint rightBits = ~right.awe();
        nd.ayi(new EF3FEE37.ac((int)(leftBits | rightBits)));
        int operand = nb.D58404A4();
        nd.ayi(new EF3FEE37.ac(operand));
    }

    private void un()
    {
        EF3FEE37.BD8E8EB9 right = nd.AB8F7D24();
        object leftValue = nd.AB8F7D24().avr();
        object rightValue = right.avr();
        int result = 0;
        // References are compared by identity, not Equals. A null left operand that differs from
        // the right gets its own result code, and every other mismatch pushes 0.
        if (leftValue == rightValue)
        {
            result = -216039118;
        }
        else if (leftValue == null)
        {
            result = 1183278858;
        }
        nd.ayi(new EF3FEE37.ac(result));
    }

    private void uo()
    {
        EF3FEE37.BD8E8EB9 value = nd.AB8F7D24();
        EF3FEE37.BD8E8EB9 target = nd.AB8F7D24();
        value.A29ED02B(target);
        // After the store, two more stack entries are discarded, so the handler takes four values
        // off the stack in all.
        nd.AB8F7D24();
        nd.AB8F7D24();
    }

    private void C2AA1A1C()
    {
        EF3FEE37.BD8E8EB9 right = nd.AB8F7D24();
        ulong leftBits = nd.AB8F7D24().C5AC4008();
        ulong rightBits = right.C5AC4008();
        nd.ayi(new EF3FEE37.cx((long)(leftBits + rightBits)));

        // Local slot -1 is read here, not an index taken from the stream.
        short index = -1;
        EF3FEE37.BD8E8EB9 local = nd.A7A58D82(index).avo();
        leftBits = ~nd.AB8F7D24().C5AC4008();
        rightBits = ~local.C5AC4008();
        nd.ayi(new EF3FEE37.cx((long)(leftBits | rightBits)));
    }

    private void up()
    {
        EF3FEE37.BD8E8EB9 source = nd.AB8F7D24();
        EF3FEE37.BD8E8EB9 inner = source.avp();
        int token = nb.bnv();
        EF3FEE37.BD8E8EB9 typeValue = new EF3FEE37.A9281D9C(agz(token));
        EF3FEE37.BD8E8EB9 converted = inner.awg((Type)typeValue.avr());
        short index = nb.boc();
        nd.ayj(index, converted);
        // One more entry is popped after the converted value is written to the local.
        nd.AB8F7D24();
    }

    private void uq()
    {
        EF3FEE37.BD8E8EB9 value = nd.AB8F7D24();
        EF3FEE37.BD8E8EB9 target = nd.AB8F7D24();
        value.A29ED02B(target);
        short index = nb.CC8CDF0C();
        EF3FEE37.BD8E8EB9 local = nd.A7A58D82(index).avo();
        byte offsetValue = 0;
        EF3FEE37.BD8E8EB9 offset = new EF3FEE37.w(offsetValue);
        EF3FEE37.BD8E8EB9 reference = new EF3FEE37.q(local.avr(), offset.awf());
        nd.ayi(reference.avp());
    }

    private void ur()
    {
        EF3FEE37.BD8E8EB9 right = nd.AB8F7D24();
        EF3FEE37.BD8E8EB9 left = nd.AB8F7D24();
        // The A1BA7688 == 4 check picks which accessor reads both native-integer operands, so both
        // sides always use the same width.
        long leftValue = EF3FEE37.BD8E8EB9.A1BA7688 == 4 ? left.awf() : left.C22FBFAC();
        long rightValue = EF3FEE37.BD8E8EB9.A1BA7688 == 4 ? right.awf() : right.C22FBFAC();
        int result = 0;
        if (leftValue == rightValue)
        {
            result = -745051764;
        }
        else if (leftValue < rightValue)
        {
            result = -2027485168;
        }
        nd.ayi(new EF3FEE37.ac(result));
    }

    private void us()
    {
        short index = nb.F49A2C0B();
        EF3FEE37.BD8E8EB9 local = nd.A7A58D82(index);
        nd.ayi(local.avo());

        index = nb.F49A2C0B();
        local = nd.A7A58D82(index);
        EF3FEE37.BD8E8EB9 copy = local.avo();
        uint leftBits = ~nd.AB8F7D24().awe();
        uint rightBits = ~copy.awe();
        nd.ayi(new EF3FEE37.ac((int)(leftBits | rightBits)));
    }

    private void E3B0C1AF()
    {
        EF3FEE37.BD8E8EB9 right = nd.AB8F7D24();
        // Both values are compared as unsigned 64-bit numbers, so a value with the top bit set
        // counts as greater.
        ulong leftValue = nd.AB8F7D24().C5AC4008();
        ulong rightValue = right.C5AC4008();
        int result = 0;
        if (leftValue == rightValue)
        {
            result = -1189667838;
        }
        else if (leftValue < rightValue)
        {
            result = 1371263252;
        }
        nd.ayi(new EF3FEE37.ac(result));
    }
}
