public partial class CodeEmitter
{
    private void RunNinthPhase()
    {
        ushort key = 1567;
        // With key 1567 the left side is 4294966272 and the right 1231586903, so this block always
        // runs.
        if ((uint)(-~(-key | key ^ 1947290880)) > (uint)(-(-1231585354 ^ key)))
        {
            // The shift count is on top of the stack, so it is popped before the value.
            CodeEmitter.Operand shiftOperand = channel.Pop();
            int value = channel.Pop().AsInt32();
            int shift = shiftOperand.AsInt32();
            // The conditional is true, giving 1 - -30 = 31, so the count is masked to 0–31.
            channel.Push(new CodeEmitter.IntValue(value << (shift & ((1882678281 | key) > -(byte)(-164745316 - key) ? 1 : 0) - -30)));
        }
    }
}
