/*
 * Stand-in for the COMSVCSLib interop assembly of Windows' COM+ administration, which can't be had
 * here. It holds only the members that ProcessInfo.GetDllHostNameByPid calls. Mono has no COM
 * activation, so nothing stands behind these interfaces: the code compiles against them and that
 * path is read, not run.
 */
namespace COMSVCSLib
{
    /// <summary>
    /// The running COM+ packages ("mts.MtsGrp").
    /// </summary>
    public interface MtsGrp
    {
        int Count { get; }

        void Item(int lIndex, out object ppUnkDispatcher);
    }

    /// <summary>
    /// One running COM+ package: the process it runs in and its name.
    /// </summary>
    public interface COMEvents
    {
        int GetProcessID();

        string PackageName { get; }
    }
}
