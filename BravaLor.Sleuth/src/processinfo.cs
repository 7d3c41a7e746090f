/*
 * Polls the running processes on a background thread and keeps a list of per-process records,
 * sorted by memory use, that the display reads. InfoThreadProc runs CheckProcessInfo on each pass
 * while holding a lock on the ProcessInfo object. Each pass keeps the existing record for a PID
 * that is still running and builds new records through FillProcInfo and then FixUpWindow. It then
 * swaps the new list in under the old list's SyncRoot and raises hidden or visible change
 * notifications. FillProcInfo matches the process name against the KnownSystemType list to decide
 * whether the record is shown and whether it runs from its expected folder; for svchost it matches
 * the services it hosts, queried through WMI, and for dllhost its COM+ package. ModInfo samples
 * processor time between successive reads.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Management;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using COMSVCSLib;

namespace BravaLor.Sleuth
{
	/// <summary>
	/// One entry in the known-programs list: a name matched exactly against a process, service or
	/// package name of the same KnownType, an optional description, the folder it is expected to
	/// run from, and whether it stays visible when system programs are hidden.
	/// </summary>
	public class KnownSystemType
	{
        /// <summary>
        /// How FillProcInfo checks the folder: System and Windows expect exactly the system or
        /// Windows directory, SystemExt and WindowsExt expect LocationExt as a subfolder of it, and
        /// Absolute expects LocationExt as the full directory; Unknown and None skip the check.
        /// </summary>
        public enum LocationEnum
        {
            Unknown,
            System,
            Windows,
            SystemExt,
            WindowsExt,
            Absolute,
            None
        }

		/// <summary>
		/// Starts with an empty description and extension, no location check, not shown when hiding
		/// and not user-added; KnownType keeps its default value until set.
		/// </summary>
		public KnownSystemType(string name)
		{
            _name = name;
            _description = "";
            _locationType = LocationEnum.Unknown;
            _locExt = "";
            _showOnDefault = false;
            _userAdded = false;
		}

        /// <summary>
        /// Copies every field, the name included, so the entry takes on src's identity as well as
        /// its settings.
        /// </summary>
        public void Update(KnownSystemType src)
        {
            _name = src.Name;
            _description = src.Description;
            _locationType = src.LocationType;
            _knownType = src.KnownType;
            _locExt = src.LocationExt;
            _userAdded = src.UserAdded;
            _showOnDefault = src.ShowOnDefault;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public KnownTypeEnum KnownType
        {
            get { return _knownType; }
            set { _knownType = value; }
        }
        
        public LocationEnum LocationType
        {
            get { return _locationType; }
            set { _locationType = value; }
        }

        public string LocationExt
        {
            get { return _locExt; }
            set { _locExt = value; }
        }

        /// <summary>
        /// True for both System and SystemExt; FillProcInfo then uses LocationType to choose
        /// between the plain folder comparison and the subfolder comparison.
        /// </summary>
        public bool InSystemFolder
        {
            get { return (LocationEnum.System == _locationType) || (LocationEnum.SystemExt == _locationType);}
        }

        public bool InWindowsFolder
        {
            get { return (LocationEnum.Windows == _locationType) || (LocationEnum.WindowsExt == _locationType); }
        }

        /// <summary>
        /// Returned by IsKnownType as alwaysShow, so a matching entry with this set keeps its
        /// record shown even when system programs are hidden.
        /// </summary>
        public bool ShowOnDefault
        {
            get { return _showOnDefault; }
            set { _showOnDefault = value; }
        }

        public bool UserAdded
        {
            get { return _userAdded; }
            set { _userAdded = value; }
        }

        private string _name;
        private string _description;
        private LocationEnum _locationType;
        private KnownTypeEnum _knownType;
        private string _locExt;
        private bool _userAdded;
        private bool _showOnDefault;
	}

	/// <summary>
	/// One tracked process: display name, description, lookup name, known and visibility flags, and
	/// the baseline for processor-time sampling; CompareTo orders records by working set, largest
	/// first.
	/// </summary>
	internal class ModInfo : IComparable
	{
		/// <summary>
		/// Leaves every field unset; IsInOldList returns one of these only to fill its out
		/// parameter when no record matches.
		/// </summary>
		public ModInfo()
		{
		}

		public ModInfo(Process process)
		{
            // The main module's file name includes the extension, e.g. "notepad.exe"; reading it
            // throws for some processes, and the name then falls back to ProcessName, which has no
            // extension.
            try
            {
                _name = Path.GetFileName(process.MainModule.FileName);
            }
            catch
            {
                _name = process.ProcessName;
            }
            _process = process;
            // The first CPU reading therefore measures from the moment this record was built; where
            // the times can't be read, it starts from zero.
            try
            {
                _lastCPU = _process.TotalProcessorTime;
            }
            catch
            {
            }
            _lastTime = System.DateTime.Now;
            _isKnown = false;
            _progType = KnownTypeEnum.Program;
            _alwaysShow = false;
            _wrongLocation = false;
            _show = true;
		}

		/// <summary>
		/// ID associated with the process (Process.Id)
		/// </summary>
		public int ID
		{
			get
            {
                // Returns -1 once the process has exited or the query throws, so an exited record
                // never matches a live PID in IsInOldList, even if a new process gets the same
                // number.
                try
                {
                    if (false == _process.HasExited)
                    {
                        return _process.Id;
                    }
                    else
                    {
                        return -1;
                    }
                }
                catch
                {
                    return -1;
                }
			}
		}

		/// <summary>
		/// The name of the program
		/// </summary>
		public string Name
		{
			get { return _name; }
            set { _name = value; }
		}

		/// <summary>
		/// The path and filename the process is from
		/// </summary>
		public string File
		{
			// Uses a path set through the setter when there is one, otherwise reads the main
			// module's path on every call.
			get
			{
				if (null == _file)
				{
                    if (null != Proc.MainModule.FileName)
                    {
                        return Proc.MainModule.FileName;
                    }
                    else
                    {
                        return "";
                    }
				}
				else
				{
					return _file;
				}
			}
            set { _file = value; }
		}

		/// <summary>
		/// Name used when looking up the program
		/// </summary>
		/// <remarks>see ProcessInfo.FillProcInfo() for more information</remarks>
		public string LookupName
		{
			// Set by FillProcInfo: the file name for a plain program, "S svchost" for a service S
			// in a service host, and "P dllhost.exe" for COM+ package P.
			get { return _lookupName; }
            set { _lookupName = value; }
		} 

		/// <summary>
		/// Description of the program
		/// </summary>
		/// <remarks>see ProcessInfo.FillProcInfo() for more information</remarks>
		public string Description
		{
			get { return _description; }
            set { _description = value; }
		} 

		/// <summary>
		/// Is this a known system process?
		/// </summary>
		public bool IsKnown
		{
			get { return _isKnown; }
            set { _isKnown = value; }
		}

		public bool AlwaysShow
		{
			get { return _alwaysShow; }
			set { _alwaysShow = value; }
		}

        public bool WrongLocation
        {
            get { return this._wrongLocation; }
            set { this._wrongLocation = value; }
        }

		public bool Show
		{
			get { return _show; }
			set { _show = value; }
		}

        public KnownTypeEnum ProgramType
        {
            get { return _progType; }
            set { _progType = value; }
        }

        public bool HiddenProgram
        {
            // True only when the process has neither a main window handle nor a main window title;
            // CheckProcessInfo uses it to decide whether a change raises the hidden or the visible
            // notification.
            get { return ((IntPtr.Zero == Proc.MainWindowHandle) && (0 == Proc.MainWindowTitle.Length)); }
        }

		public string MemoryUsed
		{
			get 
			{
                try
                {
                    if (false == _process.HasExited)
                    {
                        // Working set in bytes divided by 1024 and shown with group separators, so
                        // 5,242,880 bytes gives "5,120 K"; an exited or unreadable process shows
                        // "-".
                        return String.Format("{0:N0} K", (int)(_process.WorkingSet / 1024.0));
                    }
                    else
                    {
                        return "-";
                    }
                }
                catch
                {
                    return "-";
                }
			}
		}

		public int MemoryUsedValue
		{
			get
			{
                try
                {
                    if (false == _process.HasExited)
                    {
                        // Raw working set in bytes, used by CompareTo as the sort key; 0 for an
                        // exited or unreadable process.
                        return (int)_process.WorkingSet;
                    }
                    else
                    {
                        return 0;
                    }
                }
                catch
                {
                    return 0;
                }
			}
		}

		public double CPUValue
		{
			get 
			{
				// return a value from 0 to 1 indicating the percent of time spend
				// running. 
				double cpuTime = 0;

                try
                {
                    if (false == _process.HasExited)
                    {
                        // Refresh discards cached process data so the processor time is read
                        // fresh.
                        _process.Refresh();
                        TimeSpan curCPU = _process.TotalProcessorTime;
                        DateTime curTime = DateTime.Now;
                        // The share is processor ticks used over wall-clock ticks since the last
                        // sample: 1,500,000 ticks of processor time over a 750 ms gap (7,500,000
                        // ticks) gives 0.2. Time spent on several cores can exceed elapsed time,
                        // hence the clamp to 1.
                        double dUsedCPU = curCPU.Ticks - _lastCPU.Ticks;
                        double dTime = curTime.Ticks - _lastTime.Ticks;
                        if (dTime > 0.0)
                        {
                            cpuTime = dUsedCPU / dTime;
                            cpuTime = Math.Max(0, cpuTime);
                            cpuTime = Math.Min(1, cpuTime);
                        }
                        // CPUValue and CPUTime share this baseline, so every read starts a new
                        // interval, and reading one right after the other leaves the second with
                        // an interval of almost nothing. When dTime isn't positive the result
                        // stays 0, but the baseline still moves.
                        _lastCPU = curCPU;
                        _lastTime = curTime;
                    }
                }
                catch
                {
                }
				
				return cpuTime;
			}
		}

		public string CPUTime
		{
			get 
			{
				string cpuUse;

                try
                {
                    // Check to see if the process has exited yet.  It could 
                    // be the process shut down while we've been looking at
                    // the list.
                    if (false == _process.HasExited)
                    {
                        _process.Refresh();
                        TimeSpan curCPU = _process.TotalProcessorTime;
                        DateTime curTime = DateTime.Now;
                        double dUsedCPU = curCPU.Ticks - _lastCPU.Ticks;
                        double dTime = curTime.Ticks - _lastTime.Ticks;
                        double fPercent = (dTime > 0.0) ? dUsedCPU / dTime : 0;
                        _lastCPU = curCPU;
                        _lastTime = curTime;

                        // Same sample as CPUValue, but unclamped and truncated to a whole percent:
                        // a share of 0.237 gives "23 %".
                        cpuUse = String.Format("{0} %", (int)(fPercent * 100.0));
                    }
                    else
                    {
                        cpuUse = "-";
                    }
                }
                catch
                {
                    cpuUse = "-";
                }
				return cpuUse;
			}
		}

		public Process Proc
		{
			get { return _process; }
		}

		public override string ToString()
		{
			// Reading CPUTime here also advances the shared sampling baseline.
			return string.Format("{0}\t{1}\t{2}k", _name, CPUTime, MemoryUsed);
		}

		public int CompareTo (object obj)
		{
			if (obj is ModInfo)
			{
				ModInfo temp = (ModInfo) obj;
				// The operands are reversed so that larger working sets sort first: with this at
				// 10 MB and obj at 20 MB the result is 1, placing this after obj. Anything other
				// than a ModInfo throws.
				return temp.MemoryUsedValue.CompareTo(this.MemoryUsedValue);
			}
			throw new ArgumentException("object is not a ModInfo");
		}

        private string _name;
        private string _file;
        private string _description;
        private string _lookupName;
        private Process _process;
        private TimeSpan _lastCPU;
        private DateTime _lastTime;
        private bool _isKnown;
        private KnownTypeEnum _progType;
        private bool _alwaysShow;
        private bool _show;
        private bool _wrongLocation;
	}

	public class ProcessInfo
	{
        #region Constants
        const int _updateDelay = 750;   // 3/4 of a second
        #endregion

        public ProcessInfo(ArrayList knownTypes, bool hideSystemProcs, ref ManagementScope oms)
		{
            // The known-types list is kept by reference, not copied, so the caller's later changes
            // to it are used by later FillProcInfo runs; records already built only see them after
            // ResetList or a pending hide/unhide change.
            _knownTypes = knownTypes;
			_hideSystemProcs = hideSystemProcs;
            _oms = oms;
			_curProcList = new ArrayList();
            // Lower-cased because FillProcInfo lower-cases the module's directory and compares
            // with plain string equality; the Windows path derived below inherits the lower case.
            _systemPath = Environment.SystemDirectory.ToLower();
            // The directory above the system directory is the windows directory; Mono has neither.
            _windowsPath = (_systemPath.Length > 0) ? Path.GetDirectoryName(_systemPath) : "";
		}

		public void InfoThreadProc() // runs until Stop() is called
		{
            // The flag is cleared on entry, so Stop only takes effect once this loop is running;
            // an earlier Stop is overwritten.
            _quit = false;
            while (!_quit)
            {
                // This is the same lock ResetList takes, so a reset never lands in the middle of a
                // pass.
                lock (this)
                {
                    CheckProcessInfo();
                }

                // The pause follows each pass, so passes start about 750 ms plus the pass's own
                // running time apart.
                Thread.Sleep(_updateDelay);
            }
		}

        public void Stop()
        {
            _quit = true;
        }

        public void ResetList()
        {
            // Clearing makes the next pass treat every process as new, rebuilding each record from
            // the current known types and settings.
            lock (this)
            {
                if (null != _curProcList)
                {
                    lock (_curProcList.SyncRoot)
                    {
                        _curProcList.Clear();
                    }
                }
            }
        }

		public bool HideSystemProcs
		{
			// A change is picked up by the next pass, which re-runs FillProcInfo for each record
			// whose Show no longer agrees with the setting.
			get							{ return _hideSystemProcs; }
			set							{ _hideSystemProcs = value; }
		}

		public ArrayList ProcList
		{
			// The list object is replaced on every pass, so a caller holding this reference keeps
			// the old snapshot; records in it are updated under its SyncRoot.
			get    { return _curProcList; }
		} 

		/// <summary>
		/// Builds a fresh list each pass from Process.GetProcesses, carrying over records whose
		/// process is still listed under the same PID. hiddenChanged and visibleChanged record
		/// whether a windowless or a windowed shown program appeared, changed or disappeared.
		/// </summary>
		private void CheckProcessInfo()
		{
			bool hiddenChanged = false;
            bool visibleChanged = false;
			ArrayList newProcList = new ArrayList();
			Process thisProcess = Process.GetCurrentProcess();

			Process[] processList = Process.GetProcesses();
            ModInfo curProcessInfo;
         
            try
            {
                foreach (Process p in processList)
                {
                    if (thisProcess.Id != p.Id) // don't add ourselves to process list
                    {
                        // Reusing the old record keeps its CPU baseline and avoids repeating the
                        // WMI queries on every pass.
                        if (!IsInOldList(p.Id, out curProcessInfo))
                        {
                            // new process, add it to our list
                            curProcessInfo = new ModInfo(p);
                            FillProcInfo(ref curProcessInfo);
                            FixUpWindow(ref curProcessInfo);
                            // Only a new record that will be shown counts as a change; it marks
                            // hidden or visible depending on whether the program has a main
                            // window.
                            if (curProcessInfo.Show)
                            {
                                hiddenChanged |= curProcessInfo.HiddenProgram;
                                visibleChanged |= !curProcessInfo.HiddenProgram;
                            }
                        }
                        else if (curProcessInfo.Show != (!_hideSystemProcs || !curProcessInfo.IsKnown || curProcessInfo.AlwaysShow))
                        {
                            // hide/unhide process change is pending, do it now
                            // lock the list here so no one tries to access the list
                            // while we're changing it
                            lock (_curProcList.SyncRoot)
                            {
                                // Reached when the record's Show differs from what the hide
                                // setting gives (shown when hiding is off, the process isn't
                                // known, or FillProcInfo found it always shown). The record is
                                // rebuilt under the list lock because the display may be reading
                                // it.
                                FillProcInfo(ref curProcessInfo);
                                FixUpWindow(ref curProcessInfo);
                            }
                            hiddenChanged |= curProcessInfo.HiddenProgram;
                            visibleChanged |= !curProcessInfo.HiddenProgram;
                        }
                        else if (!curProcessInfo.HiddenProgram)
                        {
                            // A visible program may have changed its window title; FixUpWindow
                            // re-reads it, and a different name flags a visible change.
                            string oldName = curProcessInfo.Name;

                            lock (_curProcList.SyncRoot)
                            {
                                FixUpWindow(ref curProcessInfo);
                            }

                            if (oldName != curProcessInfo.Name)
                            {
                                visibleChanged = true;
                            }
                        }
                        newProcList.Add(curProcessInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop; the records gathered before it are still sorted and
                // swapped in below.
                MessageBox.Show("GetProcessInfo Fill Failed.\n\n" + ex.ToString(),
                                "Debug",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }

			// CompareTo orders by working set, largest first.
			newProcList.Sort();

			// An exited process is simply absent from the new list, so a change in count is the
			// only sign of it and marks both kinds as changed: 40 records before and 39 now raises
			// both notifications.
			hiddenChanged |= (_curProcList.Count != newProcList.Count);
            visibleChanged |= (_curProcList.Count != newProcList.Count);

			// The assignment is made under the old list's SyncRoot, so a reader holding that lock
			// finishes before the swap.
			lock (_curProcList.SyncRoot)
			{
				_curProcList = newProcList;
			}

            if (true == hiddenChanged)
            {
                // Notifications come after the swap, so handlers that read ProcList get the new
                // list.
                DelegateHandler.Instance.HiddenChangeNotify(this);
            }
            if (true == visibleChanged)
            {
                DelegateHandler.Instance.VisibleChangeNotify(this);
            }
		}

        /// <summary>
        /// Linear search by PID; exited records report -1 and are never matched.
        /// </summary>
        private bool IsInOldList(int id, out ModInfo oldMod)
        {
            if (null != _curProcList)
            {
                foreach (ModInfo m in _curProcList)
                {
                    if (m.ID == id)
                    {
                        oldMod = m;
                        return true;
                    }
                }
            }

            // The placeholder only satisfies the out parameter; the caller replaces it with a real
            // record.
            oldMod = new ModInfo();
            return false;
        }

        private bool IsKnownType(ref ArrayList knownList, 
                                 string name, 
                                 KnownTypeEnum knownType, 
                                 out KnownSystemType known, 
                                 out bool alwaysShow)
		{
            // The first entry with the same kind and exactly the same case-sensitive name wins,
            // and its ShowOnDefault comes back as alwaysShow. Process names carry no extension, so
            // a Program entry whose name includes ".exe" never matches a process.
            foreach( KnownSystemType k in knownList )
			{
                if (k.KnownType == knownType &&
                    name == k.Name)
                {
                    known = k;
                    alwaysShow = k.ShowOnDefault;
                    return true;
                }
			}

			known = null;
			alwaysShow = false;
			return false;
		}

        // Get the name corresponding to the specified PID.     
        public static string GetDllHostNameByPid(int intPid)
        {
        // intPid :  Process Id

            string strDllName = "";
            // Finds the COM+ package running in the given process: it creates the object
            // registered as "mts.MtsGrp", walks its packages and returns the name of the one whose
            // process ID matches, or an empty string when none does.
            MtsGrp Grps = null;

            // Get MTSGrps object

            System.Type oType = System.Type.GetTypeFromProgID("mts.MtsGrp");
            object oObj = Activator.CreateInstance(oType);
            Grps = (MtsGrp)oObj;

            // Variables used for enumerating Packages

            object oMTSPackage = null;
            COMEvents oPack = null;

            for (int i = 0; i < Grps.Count; i++)
            {
                // Get a package from the Packages Collection

                Grps.Item(i, out oMTSPackage);

                // Get a MTSPackage object

                oPack = (COMEvents)oMTSPackage;

                // The loop doesn't stop at a match, so if several packages report this PID, the
                // last one's name is returned.
                if (oPack.GetProcessID() == intPid)
                {
                    strDllName = oPack.PackageName;
                }

                // Free oMTSPackage object
                Marshal.ReleaseComObject(oMTSPackage);
                // Both references to the package are released inside the loop rather than waiting
                // for garbage collection to free the COM objects.
                oMTSPackage = null;

                // Free MTSPackage object
                Marshal.ReleaseComObject(oPack);
                oPack = null;
            }

            // Free MTSPackages object

            Marshal.ReleaseComObject(oObj);
            oObj = null;

            return strDllName;
        }

        private void FillProcInfo(ref ModInfo info)
		{
            // Decides, for a new record or one with a pending visibility change, whether it is a
            // known program, whether it runs from the expected folder, whether it is shown, and
            // what name, lookup name, description and ProgramType it gets. For svchost and
            // dllhost, the service or COM+ package check replaces the program-level result.
            KnownSystemType knownType;
			bool alwaysShow;

			// Add information by type 
			info.IsKnown = IsKnownType(ref _knownTypes, info.Proc.ProcessName, KnownTypeEnum.Program, out knownType, out alwaysShow);

            if (info.IsKnown)
            {
                // If the module path can't be read, the empty catch leaves WrongLocation as it
                // was, which is false for a new record.
                try
                {
                    // determine if it's in the right location
                    string dirName = Path.GetDirectoryName(info.Proc.MainModule.FileName);
                    // Lower-cased to match the stored paths; the "\??\" and "\\?\" prefixes, four
                    // characters each, are stripped, so "\??\c:\windows\system32" becomes
                    // "c:\windows\system32".
                    dirName = dirName.ToLower();
                    if (dirName.StartsWith("\\??\\"))
                    {
                        dirName = dirName.Substring(4);
                    }
                    else if (dirName.StartsWith("\\\\?\\"))
                    {
                        dirName = dirName.Substring(4);
                    }

                    // The comparisons are exact string matches, so LocationExt has to be stored in
                    // lower case without a trailing separator: with system directory
                    // "c:\windows\system32" and LocationExt "drivers", only
                    // "c:\windows\system32\drivers" counts as the right folder.
                    if (knownType.InSystemFolder)
                    {
                        // see if it's in the wrong folder
                        if (KnownSystemType.LocationEnum.SystemExt == knownType.LocationType)
                        {
                            info.WrongLocation = (Path.Combine(_systemPath, knownType.LocationExt) != dirName);
                        }
                        else
                        {
                            info.WrongLocation = (_systemPath != dirName);
                        }
                    }
                    else if (knownType.InWindowsFolder)
                    {
                        // see if it's in the wrong folder
                        if (KnownSystemType.LocationEnum.WindowsExt == knownType.LocationType)
                        {
                            info.WrongLocation = (Path.Combine(_windowsPath, knownType.LocationExt) != dirName);
                        }
                        else
                        {
                            info.WrongLocation = (_windowsPath != dirName);
                        }
                    }
                    else if (KnownSystemType.LocationEnum.Absolute == knownType.LocationType)
                    {
                        info.WrongLocation = (knownType.LocationExt != dirName);
                    }
                }
                catch
                {
                }
            }

            // If no services or known types were found, hide the process if the 
            // user asked not to see system processes.
			info.Show = alwaysShow || (_hideSystemProcs == false) || (info.IsKnown == false) || info.WrongLocation;
			info.AlwaysShow = alwaysShow || info.WrongLocation;
			// A known program in the wrong folder stays shown even when system programs are
			// hidden. Records that end up hidden skip the WMI queries and naming below.
			if( info.Show == true )
			{
				// The known description goes in first; the process's or service's own description
				// may replace it further on.
				if (info.IsKnown && knownType.Description.Length > 0)
				{
					info.Description  = knownType.Description;
				}

				// some processes don't play nice so make sure we're not in one of them 
				if ("Idle" != info.Proc.ProcessName)
				{
					// check to see if it's a service (need to have information about the package)
					if ("svchost" == info.Proc.ProcessName)
					{
                        // Lists the services hosted by this svchost instance.
                        ObjectQuery objectQuery = new ObjectQuery("select Name, Description from Win32_Service where ProcessId=" + info.Proc.Id.ToString());
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher(_oms, objectQuery);

                        ManagementObjectCollection serviceInfo = searcher.Get();
						info.ProgramType = KnownTypeEnum.Service;
						
						try
						{
							// IsKnown and Show are re-decided for each service, so the last
							// service sets them, and each shown service overwrites Name. For
							// example, service A (known, hidden) followed by service B (unknown)
							// leaves the record shown as "B - svchost" with B's description. The
							// folder check doesn't count here, and with no services the
							// program-level result stands.
							foreach (ManagementObject service in serviceInfo)
							{
								string serviceName;

								// service name
								if (null  != service["Name"])
								{
									serviceName = service["Name"].ToString();
								}
								else
								{
									serviceName = "<unknown>";
								}

								// Check services in known types table
								info.IsKnown = IsKnownType(ref _knownTypes, serviceName, KnownTypeEnum.Service, out knownType, out alwaysShow);
								info.Show = alwaysShow || (_hideSystemProcs == false) || (info.IsKnown == false);
								info.AlwaysShow = alwaysShow;
								if (info.Show)
								{
							
									// service description
									if (null != service["Description"])
									{
										info.Description = service["Description"].ToString();
									}
									else
									{
										info.Description = "<unknown>";
									}
                                    info.Name = serviceName + " - " + info.Proc.ProcessName;
                                    // LookupName joins the parts with a space where Name uses " -
                                    // ", e.g. "B svchost".
                                    info.LookupName = serviceName + " " + info.Proc.ProcessName;
								}
							}
						}
						catch
						{
							// Shown if reading or enumerating the WMI results throws.
							MessageBox.Show("fillProcInfo:svchost param missing",
											"Debug",
											MessageBoxButtons.OK,
											MessageBoxIcon.Error);
						}
						serviceInfo.Dispose();
						searcher.Dispose();
					}
					else
					{
                        ObjectQuery objectQuery = new ObjectQuery("select Description from Win32_Process where ProcessId=" + info.Proc.Id.ToString());
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher(_oms, objectQuery);

                        ManagementObjectCollection processInfo = searcher.Get();

                        try
                        {
                            // The file name with extension, e.g. "dllhost.exe", or ProcessName
                            // without it when the module can't be read.
                            info.LookupName = Path.GetFileName(info.Proc.MainModule.FileName);
                        }
                        catch
                        {
                            info.LookupName = info.Proc.ProcessName;
                        }

                        info.ProgramType = KnownTypeEnum.Program;
						try
						{
							foreach (ManagementObject prog in processInfo)
							{
								string sDescription = prog["Description"].ToString();

                                // Prefer the known type description over the process' description if
                                // they're the same.  This allows us to be smart around things like
                                // WinVNC.exe and other processes that are not descriptive.
                                if (!info.IsKnown || (0 == knownType.Description.Length) || (sDescription.ToLower() != info.LookupName.ToLower()))
                                {
                                    // For example, a known "app.exe" whose own description is also
                                    // "app.exe" keeps the known description; any other description
                                    // replaces it.
                                    info.Description = sDescription;
                                }
							}
						}
						catch
						{
							MessageBox.Show("fillProcInfo:normal descript missing",
                                            "Debug",
                                            MessageBoxButtons.OK,
										    MessageBoxIcon.Error);
						}
						processInfo.Dispose();
						searcher.Dispose();

						// check to see if it's RunDLL32
						if ("rundll32" == info.Proc.ProcessName)
						{
							info.Name = info.LookupName + " " + info.Proc.StartInfo.Arguments;
						}
						// see if it's dllhost
						else if ("dllhost" == info.Proc.ProcessName)
						{
							// get the name of the dll
							string dllName = GetDllHostNameByPid(info.Proc.Id);
							// dllName is empty when no package runs in this process, and the empty
							// name is then looked up like any other.
							info.ProgramType = KnownTypeEnum.DLLHost;

							// Check dlls in known types table
							info.IsKnown = IsKnownType(ref _knownTypes, dllName, KnownTypeEnum.DLLHost, out knownType, out alwaysShow);
							// The COM+ package check replaces the program-level IsKnown and Show
							// and, like the service check, ignores the folder.
							info.Show = alwaysShow || (_hideSystemProcs == false) || (info.IsKnown == false);
							info.AlwaysShow = alwaysShow;
							if (info.Show)
							{
                                // The known description replaces the current one only when that
                                // still equals the lookup name, that is, when the program offered
                                // nothing more telling than its file name.
                                if (info.IsKnown && (0 < knownType.Description.Length) && (info.LookupName.ToLower() == info.Description.ToLower()))
                                {
                                    info.Description  = knownType.Description;
                                }
								// A new record for package P in dllhost.exe becomes "P -
								// dllhost.exe", with lookup name "P dllhost.exe".
								info.Name = dllName + " - " + info.LookupName;
                                info.LookupName = dllName + " " + info.LookupName;
							}
						}

                        // The warning is added only on this non-service path; a svchost record
                        // never gets it.
                        if (info.WrongLocation)
                        {
                            // prepend about being in the wrong location in the description.
                            info.Description = "Program is not in expected location.  " + info.Description;
                        }			 
					}
                    }
				else
				{
					// The Idle process is never shown.
					info.Show = false;	// don't show idle process 
				}
			}
            }

        /// <summary>
        /// Replaces the record's name with its main window's title, for shown records that have a
        /// main window, by walking ProgramWindows until an entry's handle matches; with no match
        /// the name is left as it was. This can override a service or package name built by
        /// FillProcInfo.
        /// </summary>
        private void FixUpWindow(ref ModInfo info)
        {
            // Check to see if this process has a main window handle and if it does
            // get the title from the enumerated list of windows.  This allows us to
            // track down some programs that are just on the edge of being Windows,
            // but not quite there.
            if (info.Show && (IntPtr.Zero != info.Proc.MainWindowHandle))
            {
                ProgramWindows windowList = new ProgramWindows();
                windowList.Reset();
                while (windowList.MoveNext())
                {
                    Window currentWindow = (Window)windowList.Current;
                    if (info.Proc.MainWindowHandle == currentWindow.wndHandle)
                    {
                        // The titles are reported more reliably in the window list 
                        // from EnumWindows so we'll override the Process.MainWindowTitle here.
                        info.Name = currentWindow.Title;
                        break;
                    }
                }
            }
        }

        // Member Variables
        private ArrayList _curProcList;
		private ArrayList _knownTypes;
        private bool _hideSystemProcs;
        /// <summary>
        /// Set by Stop and checked by InfoThreadProc between passes, so stopping waits for the
        /// current pass and its pause to finish.
        /// </summary>
        private bool _quit;
        private string _systemPath;
        private string _windowsPath;
        /// <summary>
        /// The WMI scope used for the svchost service query and the process description query.
        /// </summary>
        private ManagementScope _oms;
	}
}
