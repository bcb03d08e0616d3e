public partial class CA135317
{
	private void B8259EBF()
	{
		short operand = zd.boq();
		CF83591A.cvr(new CA135317.jc(operand));
	}

	/// <summary>
	/// Same as B8259EBF, except the short operand comes from bou.
	/// </summary>
	private void apl()
	{
		short operand = zd.bou();
		CF83591A.cvr(new CA135317.jc(operand));
	}
}
