/*
 * Reads an int and forwards its raw bits as a float.
 */
#pragma warning disable

public partial class CA135317
{
    private unsafe void D4203384()
    {
        int a;
        a = zd.bov();
        // The pointer cast reinterprets the bits without numeric conversion, so 1065353216 becomes
        // 1.0f.
        CF83591A.cvr(new CA135317.ef(*(float*)(&a)));
    }
}
