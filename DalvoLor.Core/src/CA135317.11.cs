public partial class CA135317 {
/// <summary>
/// Both methods take two values from CF83591A.cvp and pass one result to cvr; the first computes
/// the NOR of their bits.
/// </summary>
private void ExecuteNotAnd64() {
CA135317.EAB56084 f = CF83591A.cvp();
ulong c = ~CF83591A.cvp().C494BC2B();
ulong e = ~f.C494BC2B();
CF83591A.cvr(new CA135317.gp((long)(c & e)));
}
private void ExecuteCombine64() {
CA135317.EAB56084 a, b;
// The first value fetched becomes b, the second a, and byc receives them as (a, b).
b = CF83591A.cvp();
a = CF83591A.cvp();
CF83591A.cvr(CA135317.gp.byc(a, b));
}
}
