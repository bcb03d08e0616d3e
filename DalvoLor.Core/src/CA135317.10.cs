public partial class CA135317
{
    private void EDB10B02()
    {
        CA135317.EAB56084 a = null;
        CA135317.EAB56084 b = this.CF83591A.cvp();
        int c = 0;
        // With c zero every term works out to zero, so this test always holds.
        if (c % 1478138656u - (uint)((c / ~c ^ c + c)) / (uint)~(c & c) == 0u)
        {
            a = this.CF83591A.cvp();
        }
        // Here a holds the later cvp result and b the earlier one.
        this.CF83591A.cvr(CA135317.gp.bxx(a, b));
    }
}
