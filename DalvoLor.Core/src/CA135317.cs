public partial class CA135317
{
    private void acn()
    {
        short storeIndex = zd.BB266195();
        EAB56084 value = CF83591A.cvp();
        CF83591A.C7A5B20E(storeIndex, value);
        // If this equals storeIndex, the value just stored is read back.
        short loadIndex = zd.BB266195();
        EAB56084 local = CF83591A.cvo(loadIndex);
        EAB56084 copy = local.bgu();
        byte operand = zd.bpa();
        EAB56084 offset = new ju(operand);
        EAB56084 result = new ek(copy.bgv(), offset.D3AC890C());
        CF83591A.cvr(result.B733B094());
    }

    private void aco()
    {
        EAB56084 right = CF83591A.cvp();
        // Complementing both operands before OR gives their NAND; the second value popped is the
        // left operand.
        uint leftBits = ~CF83591A.cvp().F9352111();
        uint rightBits = ~right.F9352111();
        CF83591A.cvr(new ch((int)(leftBits | rightBits)));
        short index = zd.bou();
        EAB56084 local = CF83591A.cvo(index);
        CF83591A.cvr(local.bgu());
    }

    private void B2AD34B2()
    {
        EAB56084 right = CF83591A.cvp();
        int leftValue = CF83591A.cvp().D3AC890C();
        int rightValue = right.D3AC890C();
        // A signed greater-than result keeps 0.
        int result = 0;
        if (leftValue == rightValue)
        {
            result = -1539448286;
        }
        else if (leftValue < rightValue)
        {
            result = -2071982824;
        }
        CF83591A.cvr(new ch(result));
    }

    private void acp()
    {
        EAB56084 right = CF83591A.cvp();
        uint leftBits = ~CF83591A.cvp().F9352111();
        uint rightBits = ~right.F9352111();
        EAB56084 nor = new ch((int)(leftBits & rightBits));
        EAB56084 shift = new ju(31);
        uint norBits = nor.F9352111();
        int shiftCount = shift.D3AC890C();
        // The unsigned shift by 31 keeps only bit 31 of the NOR, so the stored value is 1 only
        // when both popped values are non-negative; 5 and -3 give 0.
        EAB56084 shifted = new ch((int)(norBits >> (shiftCount & 31)));
        short index = zd.C1379F3E();
        CF83591A.C7A5B20E(index, shifted);
        byte operand = zd.bos();
        CF83591A.cvr(new ie((sbyte)operand));
    }

    private void A71D1A01()
    {
        EAB56084 top = CF83591A.cvp();
        EAB56084 next = CF83591A.cvp();
        EAB56084 combined = new A1B9DF0D(top.bgv(), next);
        CF83591A.cvr(combined.B733B094());
        short index = zd.C1379F3E();
        EAB56084 local = CF83591A.cvo(index);
        EAB56084 copy = local.bgu();
        int operand = zd.bon();
        EAB56084 constant = new ch(operand);
        uint leftBits = copy.F9352111();
        uint rightBits = constant.F9352111();
        // Added as unsigned bits, so a local of -1 plus operand 1 gives 0.
        CF83591A.cvr(new ch((int)(leftBits + rightBits)));
    }

    private void acq()
    {
        EAB56084 top = CF83591A.cvp();
        uint secondBits = ~CF83591A.cvp().F9352111();
        uint firstBits = ~top.F9352111();
        EAB56084 nor = new ch((int)(secondBits & firstBits));
        uint thirdBits = ~CF83591A.cvp().F9352111();
        // Complementing the NOR gives first | second, so the push is ~third | first | second.
        uint norBits = ~nor.F9352111();
        CF83591A.cvr(new ch((int)(thirdBits | norBits)));
        short index = zd.boq();
        EAB56084 local = CF83591A.cvo(index);
        CF83591A.cvr(local.bgu());
    }

    private void acr()
    {
        CF83591A.cvp();
        EAB56084 top = CF83591A.cvp();
        uint secondBits = ~CF83591A.cvp().F9352111();
        uint firstBits = ~top.F9352111();
        CF83591A.cvr(new ch((int)(secondBits | firstBits)));
        short index = zd.bpb();
        EAB56084 local = CF83591A.cvo(index);
        EAB56084 copy = local.bgu();
        // This pops the NAND pushed above, so its complement is first & second, and the pushed
        // result is (second & first) & ~local.
        uint poppedBits = ~CF83591A.cvp().F9352111();
        uint copyBits = ~copy.F9352111();
        CF83591A.cvr(new ch((int)(poppedBits & copyBits)));
    }

    private void acs()
    {
        short index = zd.CD2BE034();
        EAB56084 local = CF83591A.cvo(index);
        CF83591A.cvr(local.bgu());
        // Slot 8 is read whatever the operand index was.
        local = CF83591A.cvo(8);
        CF83591A.cvr(new cd(local));
    }
}
