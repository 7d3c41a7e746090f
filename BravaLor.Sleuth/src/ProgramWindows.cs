/*
 * Enumerates the top-level windows as Window objects (title, handle and module file name), read
 * with user32's EnumWindows, GetWindowText and GetWindowModuleFileName. FixUpWindow walks it to
 * find a process's main window by handle.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace BravaLor.Sleuth
{
	/// <summary>
	/// An enumerator of the top-level windows; Reset reads the list afresh.
	/// </summary>
	public class ProgramWindows : IEnumerator
	{
		private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport("user32.dll")]
		private static extern uint GetWindowModuleFileName(IntPtr hWnd, StringBuilder lpszFileName, uint cchFileNameMax);

		public ProgramWindows()
		{
		}

		public void Reset()
		{
			_windows = new ArrayList();
			_index = -1;
			EnumWindows(new EnumWindowsProc(AddWindow), IntPtr.Zero);
		}

		/// <summary>
		/// The list is read on the first move, unless Reset has read it already.
		/// </summary>
		public bool MoveNext()
		{
			if (null == _windows)
			{
				Reset();
			}
			_index++;
			return (_index < _windows.Count);
		}

		public object Current
		{
			get { return _windows[_index]; }
		}

		private bool AddWindow(IntPtr hWnd, IntPtr lParam)
		{
			StringBuilder title = new StringBuilder(256);
			GetWindowText(hWnd, title, title.Capacity);
			StringBuilder module = new StringBuilder(260);
			GetWindowModuleFileName(hWnd, module, (uint)module.Capacity);
			_windows.Add(new Window(title.ToString(), hWnd, module.ToString()));
			return true;
		}

		private ArrayList _windows;
		private int _index;
	}
}
