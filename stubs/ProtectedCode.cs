// Stand-in for the code-protection runtime. The protected method bodies that
// ProductTransactionEngine.ValidateOwnedVersion and PlatformRecoveryContract.RequireCandidate
// hand over by method number are hidden code that is not in this source; this stand-in runs
// nothing and returns null.
namespace DalvoLor
{
    internal sealed class ProtectedCodeHost
    {
        public object Execute(object[] arguments, int methodNumber) => null;
    }

    internal sealed class VirtualizedCodeRunner
    {
        public object Execute(object[] arguments, int methodNumber) => null;
    }
}
