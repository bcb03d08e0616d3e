public partial class Interpreter {
    /// <summary>
    /// Fetches the operand at a 16-bit index read from the stream and forwards its clone.
    /// </summary>
    private void SavePage() {
        short a = reader.ReadInt16Value();
        Operand b = writer.Fetch(a);
        writer.Forward(b.Clone());
    }
    /// <summary>
    /// Forwards a computed short wrapped as a ShortValue.
    /// </summary>
    private void WriteHeader() {
        short a = reader.ComputeShort();
        writer.Forward(new ShortValue(a));
    }
}
