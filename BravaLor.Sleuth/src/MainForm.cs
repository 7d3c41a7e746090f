/*
 * The main window: lists the running programs that ProcessInfo shows, in ProcList's order (largest
 * memory first), and fills the list again whenever DelegateHandler reports a hidden or visible
 * change. Its commands hide or show the system programs, add the selected program to the user's
 * hidden list and end the selected program.
 */
using System;
using System.Collections;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace BravaLor.Sleuth
{
	/// <summary>
	/// Program Sleuth's main window.
	/// </summary>
	public class MainForm : Form
	{
		public MainForm()
		{
			Text = "Program Sleuth";
			Width = 720;
			Height = 480;

			_list = new ListView();
			_list.Dock = DockStyle.Fill;
			_list.View = View.Details;
			_list.FullRowSelect = true;
			_list.MultiSelect = false;
			_list.Columns.Add("Name", 180, HorizontalAlignment.Left);
			_list.Columns.Add("CPU", 60, HorizontalAlignment.Right);
			_list.Columns.Add("Memory", 90, HorizontalAlignment.Right);
			_list.Columns.Add("Description", 360, HorizontalAlignment.Left);
			Controls.Add(_list);

			_hideItem = new MenuItem("&Hide System Programs", new EventHandler(OnHideSystemPrograms));
			_hideItem.Checked = true;
			MenuItem programs = new MenuItem("&Programs", new MenuItem[] {
				_hideItem,
				new MenuItem("&Add to Hidden List", new EventHandler(OnAddToHiddenList)),
				new MenuItem("&End Program", new EventHandler(OnEndProgram)) });
			Menu = new MainMenu(new MenuItem[] { programs });

			string searchURL = "";
			XmlHandler.LoadKnownPrograms(ref _knownTypes, ref searchURL);
			ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
			_processInfo = new ProcessInfo(_knownTypes, _hideItem.Checked, ref scope);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// The passes start once the window has a handle for the notifications to reach.
			DelegateHandler.Instance.HiddenChange += new HiddenChangeDelegate(OnListChanged);
			DelegateHandler.Instance.VisibleChange += new VisibleChangeDelegate(OnListChanged);
			_infoThread = new Thread(new ThreadStart(_processInfo.InfoThreadProc));
			_infoThread.IsBackground = true;
			_infoThread.Start();
		}

		protected override void OnClosed(EventArgs e)
		{
			_processInfo.Stop();
			if (null != _infoThread)
			{
				_infoThread.Join();
			}
			DelegateHandler.Instance.HiddenChange -= new HiddenChangeDelegate(OnListChanged);
			DelegateHandler.Instance.VisibleChange -= new VisibleChangeDelegate(OnListChanged);

			base.OnClosed(e);
		}

		/// <summary>
		/// Raised on ProcessInfo's thread; the list is filled on the window's.
		/// </summary>
		private void OnListChanged(object sender)
		{
			BeginInvoke(new MethodInvoker(FillList));
		}

		private void FillList()
		{
			object selected = (_list.SelectedItems.Count > 0) ? _list.SelectedItems[0].Tag : null;
			ArrayList procList = _processInfo.ProcList;

			lock (procList.SyncRoot)
			{
				_list.BeginUpdate();
				_list.Items.Clear();
				foreach (ModInfo info in procList)
				{
					if (info.Show)
					{
						ListViewItem item = new ListViewItem(new string[] { info.Name, info.CPUTime, info.MemoryUsed, info.Description });
						item.Tag = info;
						_list.Items.Add(item);
						item.Selected = (info == selected);
					}
				}
				_list.EndUpdate();
			}
		}

		private void OnHideSystemPrograms(object sender, EventArgs e)
		{
			_hideItem.Checked = !_hideItem.Checked;
			_processInfo.HideSystemProcs = _hideItem.Checked;
		}

		/// <summary>
		/// Makes the selected program a user known type, named as IsKnownType matches it: the
		/// process name for a program, the service or package name (LookupName less its last word)
		/// for a svchost or dllhost record.
		/// </summary>
		private void OnAddToHiddenList(object sender, EventArgs e)
		{
			if (0 == _list.SelectedItems.Count)
			{
				return;
			}
			ModInfo info = (ModInfo)_list.SelectedItems[0].Tag;

			string name = info.Proc.ProcessName;
			if (KnownTypeEnum.Program != info.ProgramType && null != info.LookupName)
			{
				name = info.LookupName.Substring(0, info.LookupName.LastIndexOf(' '));
			}
			KnownSystemType known = new KnownSystemType(name);
			known.KnownType = info.ProgramType;
			known.UserAdded = true;

			// ProcessInfo holds this lock through each pass, while it reads the known types.
			lock (_processInfo)
			{
				_knownTypes.Add(known);
			}
			XmlHandler.UpdateKnown(known);
			_processInfo.ResetList();
		}

		private void OnEndProgram(object sender, EventArgs e)
		{
			if (_list.SelectedItems.Count > 0)
			{
				new WindowHandler().KillProcess(((ModInfo)_list.SelectedItems[0].Tag).Proc);
			}
		}

		private ListView _list;
		private MenuItem _hideItem;
		private ArrayList _knownTypes = new ArrayList();
		private ProcessInfo _processInfo;
		private Thread _infoThread;
	}
}
