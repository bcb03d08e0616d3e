public partial class EF3FEE37
{
    private void D52BBC2C()
    {
        // The first value taken from nd becomes the right operand of cx.bks, and the second
        // becomes the left.
        var right = nd.AB8F7D24();
        var left = nd.AB8F7D24();
        nd.ayi(cx.bks(left, right));
    }

    private void C5B1CA99()
    {
        short index = nb.boh();
        BD8E8EB9 local = nd.A7A58D82(index);
        nd.ayi(local.avo());
        int value = nb.bnj();
        nd.ayi(new ac(value));
    }
}
