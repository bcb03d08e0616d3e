public partial class CA135317
{
    private void C21B15AD()
    {
        EAB56084 value;
        short index = zd.bou();
        value = CF83591A.cvp();
        // The index comes from zd.bou() and the value from CF83591A.cvp(), and both are then
        // passed back to CF83591A.
        CF83591A.C7A5B20E(index, value);
    }
}
