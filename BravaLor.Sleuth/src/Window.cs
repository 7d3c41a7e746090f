/*
 * Holds the title, handle and module name of one window as read-only values; FixUpWindow compares
 * wndHandle with a process's main window handle and takes Title as the display name.
 */
using System;

namespace BravaLor.Sleuth
{
	// Window information holders
	public class Window
	{
		public Window(string title, IntPtr wnd, string module)
		{
            _title = title;
			_wnd = wnd;
			_module = module;
		}

		// Properties
		public string Title
		{
			get { return _title; }
		}

		public IntPtr wndHandle
		{
			get { return _wnd; }
		}

        public string Module
        {
            get { return _module; }
        }

		// Data
		private string _title;
		private IntPtr _wnd;
        private string _module;
	}
}
