using System;
using System.Windows.Forms;

namespace BravaLor.Sleuth
{
	/// <summary>
	/// Starts Program Sleuth.
	/// </summary>
	public class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
