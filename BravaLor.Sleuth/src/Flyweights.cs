/*
 * Declares two event delegates that take only the sender, and an enum that tags an entry as a
 * program, service or DLL host.
 */
using System.Management;
using System.Windows.Forms;

namespace BravaLor.Sleuth
{
	/// <summary>
	/// Summary description for Flyweights.
	/// </summary>

	public delegate void VisibleChangeDelegate(object sender);
	public delegate void HiddenChangeDelegate(object sender);

	public enum KnownTypeEnum
	{
		Program,
		Service,
		DLLHost,
	}
}
