public partial class EF3FEE37 {
    /// <summary>
    /// Passes nd.ayi the entry stored at the index read from nb, wrapped in df.
    /// </summary>
    private void aon() {
        short index = nb.bnn();
        BD8E8EB9 value = nd.A7A58D82(index);
        nd.ayi(new df(value));
    }
    private void D6AF5917() {
        nd.AB8F7D24();
        short index = nb.bnk();
        BD8E8EB9 value = nd.A7A58D82(index);
        // avo's result reaches nd.ayi before the agz-derived entry.
        nd.ayi(value.avo());
        int operand = nb.D58404A4();
        nd.ayi(new A9281D9C(agz(operand)));
    }
    private void aot() {
        short operand = nb.boc();
        // The ushort cast keeps the bits, so -1 becomes 65535.
        nd.ayi(new z((ushort)operand));
    }
}
