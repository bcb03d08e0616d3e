public partial class CodeEmitter
{
    /// <summary>
    /// Saves a signed long product of two emitter.Zero operands, with e requested before c.
    /// </summary>
    private void EmitCallPair()
    {
        Operand e = emitter.Zero();
        Operand c = emitter.Zero();
        emitter.Save(IntValue.MultiplySignedLong(c, e));
    }

    private void EmitRepeatedArgs()
    {
        // The Int32 read from source is resolved as a token and saved as a StringMessage.
        int a = source.ReadInt32Chain();
        emitter.Save(new StringMessage(ResolveToken(a)));
    }
}
