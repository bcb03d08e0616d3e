/*
 * Handlers for a stack-based interpreter: each takes operands from CF83591A with cvp, where the
 * first call yields the right-hand operand, and hands results back through cvr or stores them in a
 * local slot with C7A5B20E. Slot indices, immediates and tokens are read in sequence from zd, so
 * the order of zd calls must match the operand layout.
 */
using System;

public partial class CA135317
{
    private void CombineWithLocalAndStoreInt32()
    {
        short index = zd.bop();
        EAB56084 local = CF83591A.cvo(index);
        EAB56084 copy = local.bgu();
        uint left = ~CF83591A.cvp().F9352111();
        uint right = ~copy.F9352111();
        // By De Morgan, ~a | ~b equals ~(a & b), so this is the NAND of the taken value and the
        // local's copy.
        EAB56084 nand = new ch((int)(left | right));
        left = ~CF83591A.cvp().F9352111();
        right = ~nand.F9352111();
        // ~x & ~y equals ~(x | y), giving the NOR of a further taken value with that NAND.
        EAB56084 result = new ch((int)(left & right));
        index = zd.bop();
        CF83591A.C7A5B20E(index, result);
    }

    private void NorStoreShiftLoadInt64()
    {
        EAB56084 top = CF83591A.cvp();
        ulong left = ~CF83591A.cvp().C494BC2B();
        ulong right = ~top.C494BC2B();
        // This is the 64-bit NOR of the two taken values, e.g. 0b1010 and 0b0110 give all bits set
        // except the low four.
        EAB56084 result = new gp((long)(left & right));
        short index = zd.bou();
        CF83591A.C7A5B20E(index, result);
        byte shiftOperand = zd.boh();
        EAB56084 shift = new ju(shiftOperand);
        ulong value = CF83591A.cvp().C494BC2B();
        int count = shift.D3AC890C();
        // The count is masked to 0..63, so a count of 65 shifts by 1, and the shift is logical
        // because value is unsigned.
        CF83591A.cvr(new gp((long)(value >> (count & 63))));
        index = zd.bou();
        EAB56084 local = CF83591A.cvo(index);
        CF83591A.cvr(local.bgu());
    }

    private void CompareLessOrEqualUnsignedNative()
    {
        EAB56084 right = CF83591A.cvp();
        EAB56084 left = CF83591A.cvp();
        // When bti is 4 the operands compare as 32-bit unsigned values, otherwise as 64-bit, and
        // the result is 1 or 0.
        ulong leftValue = EAB56084.bti != 4 ? left.C494BC2B() : left.F9352111();
        ulong rightValue = EAB56084.bti != 4 ? right.C494BC2B() : right.F9352111();
        CF83591A.cvr(new ch(leftValue <= rightValue ? 1 : 0));
    }

    private void AddLoadNandInt64()
    {
        short index = zd.A683572A();
        EAB56084 local = CF83591A.cvo(index).bgu();
        ulong left = CF83591A.cvp().C494BC2B();
        ulong right = local.C494BC2B();
        CF83591A.cvr(new gp((long)(left + right)));
        index = zd.A683572A();
        CF83591A.cvr(CF83591A.cvo(index).bgu());
        index = zd.A683572A();
        local = CF83591A.cvo(index).bgu();
        left = ~CF83591A.cvp().C494BC2B();
        right = ~local.C494BC2B();
        // ~a | ~b is the 64-bit NAND of the taken value and the local's copy.
        CF83591A.cvr(new gp((long)(left | right)));
    }

    private void CompareLessOrEqualDouble()
    {
        EAB56084 right = CF83591A.cvp();
        // If either side is NaN, <= is false and 0 is pushed.
        double leftValue = CF83591A.cvp().F72E9118();
        double rightValue = right.F72E9118();
        CF83591A.cvr(new ch(leftValue <= rightValue ? 1 : 0));
    }

    private void NorStoreInt32()
    {
        EAB56084 top = CF83591A.cvp();
        uint left = ~CF83591A.cvp().F9352111();
        uint right = ~top.F9352111();
        EAB56084 result = new ch((int)(left & right));
        short index = zd.bou();
        CF83591A.C7A5B20E(index, result);
    }

    private void CompareLessOrEqualNative()
    {
        EAB56084 right = CF83591A.cvp();
        EAB56084 left = CF83591A.cvp();
        // When bti is 4 the operands are read as signed 32-bit values and widened, otherwise
        // through E13FD336.
        long leftValue = EAB56084.bti == 4 ? left.D3AC890C() : left.E13FD336();
        long rightValue = EAB56084.bti == 4 ? right.D3AC890C() : right.E13FD336();
        CF83591A.cvr(new ch(leftValue <= rightValue ? 1 : 0));
    }

    private void PushInt16()
    {
        short value = zd.box();
        CF83591A.cvr(new jc(value));
    }

    private void ConvertToTypePushFlagAndToken()
    {
        int token = zd.E690F51F();
        EAB56084 typeValue = new jo(ags(token));
        EAB56084 value = CF83591A.cvp();
        // The type from the token is cast to Type and passed to btk to convert the taken value.
        CF83591A.cvr(value.btk((Type)typeValue.bgv()));
        byte flag = 0;
        CF83591A.cvr(new ju(flag));
        token = zd.E690F51F();
        CF83591A.cvr(new jo(ags(token)));
    }
}
