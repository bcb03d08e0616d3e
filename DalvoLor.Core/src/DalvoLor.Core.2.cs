public partial class Interpreter {
    /// <summary>
    /// Reads a checked 16-bit index from the reader, fetches that operand from the writer, and
    /// forwards a clone of it.
    /// </summary>
    private void WriteNodeLoop() {
        short index = reader.ReadInt16Checked();
        Interpreter.Operand value = writer.Fetch(index);
        writer.Forward(value.Clone());
    }
}
