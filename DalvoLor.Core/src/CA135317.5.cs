public partial class CA135317
{
    private void A383A50F()
    {
        // cvp is called for the right operand before the left, so reordering these two calls would
        // swap the operands passed to bhu.
        EAB56084 right = CF83591A.cvp();
        EAB56084 left = CF83591A.cvp();
        sbyte guard = 38;
        // 38 + 435705414 is nonzero, so this branch always runs.
        if (guard - -435705414 != 0)
        {
            CF83591A.cvr(ch.bhu(left, right));
        }

        return;
    }
    private void B2B7F71C()
    {
        EAB56084 rightOperand = CF83591A.cvp();
        // Only leftValue is initialized here, after rightOperand's cvp call; rightValue is
        // assigned on the next line.
        float rightValue, leftValue = CF83591A.cvp().bhv();
        rightValue = rightOperand.bhv();
        CF83591A.cvr(new ef( leftValue * rightValue));
    }
}
