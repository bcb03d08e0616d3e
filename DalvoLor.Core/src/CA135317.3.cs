using System;

public partial class CA135317
{
    private void ExecuteResolvedCall()
    {
        CF83591A.cvp();
        byte count = zd.A8311E0F();
        // A do-while runs its body before testing, so a count of 0 wraps the byte to 255 and
        // resolves 256 tokens.
        do
        {
            int token = zd.bol();
            CF83591A.cvr(new jo(ags(token)));
            count--;
        }
        while (count != 0);

        EAB56084 target = CF83591A.cvp();
        EAB56084 argument = CF83591A.cvp();
        EAB56084 call = new A1B9DF0D(target.bgv(), argument);
        CF83591A.cvr(call.B733B094());
    }

    private void ExecuteCombinedLocalArithmetic()
    {
        EAB56084 first = CF83591A.cvp();
        uint left = ~CF83591A.cvp().F9352111();
        // By De Morgan, ~a & ~b equals ~(a | b), so masked holds the NOR of the two popped values.
        uint right = ~first.F9352111();
        EAB56084 masked = new ch((int)(left & right));

        left = ~CF83591A.cvp().F9352111();
        right = ~masked.F9352111();
        CF83591A.cvr(new ch((int)(left | right)));

        short localIndex = zd.A683572A();
        EAB56084 local = CF83591A.cvo(localIndex);
        EAB56084 localValue = local.bgu();

        left = ~CF83591A.cvp().F9352111();
        right = ~localValue.F9352111();
        EAB56084 combined = new ch((int)(left & right));

        // In an unchecked context unsigned addition wraps, so 0xFFFFFFFF + 1 gives 0, and the cast
        // back to int keeps the bits.
        left = CF83591A.cvp().F9352111();
        right = combined.F9352111();
        CF83591A.cvr(new ch((int)(left + right)));
    }

    private void ExecuteConstantLocalMask()
    {
        int constant = zd.boa();
        EAB56084 constantValue = new ch(constant);
        uint left = ~CF83591A.cvp().F9352111();
        uint right = ~constantValue.F9352111();
        CF83591A.cvr(new ch((int)(left | right)));

        short localIndex = -1;
        EAB56084 local = CF83591A.cvo(localIndex);
        EAB56084 localValue = local.bgu();
        right = ~CF83591A.cvp().F9352111();
        left = ~localValue.F9352111();
        CF83591A.cvr(new ch((int)(right | left)));
    }

    private void ExecuteBitwiseStoreAdd()
    {
        EAB56084 first = CF83591A.cvp();
        uint left = ~CF83591A.cvp().F9352111();
        // ~a | ~b equals ~(a & b), giving the NAND of the two popped values.
        uint right = ~first.F9352111();
        EAB56084 combined = new ch((int)(left | right));

        left = ~CF83591A.cvp().F9352111();
        right = ~combined.F9352111();
        EAB56084 masked = new ch((int)(left & right));

        short localIndex = zd.box();
        // The masked value goes to the local, not the stack; the add below uses the next two stack
        // entries.
        CF83591A.C7A5B20E(localIndex, masked);

        EAB56084 second = CF83591A.cvp();
        right = CF83591A.cvp().F9352111();
        left = second.F9352111();
        CF83591A.cvr(new ch((int)(right + left)));
    }

    private void ExecuteAddToLocal()
    {
        EAB56084 first = CF83591A.cvp();
        uint left = CF83591A.cvp().F9352111();
        uint right = first.F9352111();
        EAB56084 sum = new ch((int)(left + right));
        short localIndex = zd.box();
        CF83591A.C7A5B20E(localIndex, sum);
    }

    private void ExecuteCompare()
    {
        // The top of the stack is the right operand; popping in the other order would turn a
        // less-than result into greater-than.
        EAB56084 rightOperand = CF83591A.cvp();
        int left = CF83591A.cvp().D3AC890C();
        int right = rightOperand.D3AC890C();
        int result = 0;
        if (left == right)
        {
            result = 615120410;
        }
        else if (left < right)
        {
            // A greater left operand keeps the result at 0.
            result = 1025436429;
        }
        CF83591A.cvr(new ch(result));
    }

    private void ExecuteLoadSingle()
    {
        int bits = zd.C5AB8086();
        // The 32-bit pattern is reinterpreted, not converted: bits 0x3F800000 give 1.0f.
        CF83591A.cvr(new ef(BitConverter.ToSingle(BitConverter.GetBytes(bits), 0)));
    }

    private void ExecuteAddLoadLocalMask()
    {
        EAB56084 first = CF83591A.cvp();
        uint left = CF83591A.cvp().F9352111();
        uint right = first.F9352111();
        CF83591A.cvr(new ch((int)(left + right)));

        short localIndex = zd.box();
        EAB56084 local = CF83591A.cvo(localIndex);
        EAB56084 localValue = local.bgu();
        int constant = zd.bov();
        EAB56084 constantValue = new ch(constant);
        left = ~localValue.F9352111();
        right = ~constantValue.F9352111();
        CF83591A.cvr(new ch((int)(left | right)));
    }

    private void ExecuteConvertStoreLocal()
    {
        // Operands are read from the stream in order: type token, local index, then a second
        // token, so reordering these reads shifts every later operand.
        int token = zd.E690F51F();
        EAB56084 typeValue = new jo(ags(token));
        EAB56084 value = CF83591A.cvp();
        EAB56084 converted = value.btk((Type)typeValue.bgv());
        short localIndex = zd.BB266195();
        CF83591A.C7A5B20E(localIndex, converted);

        byte flag = 0;
        CF83591A.cvr(new ju(flag));

        token = zd.E690F51F();
        CF83591A.cvr(new jo(ags(token)));
    }
}
