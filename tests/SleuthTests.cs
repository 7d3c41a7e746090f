/*
 * Drives Program Sleuth's own classes against real child processes (sleep, tail, cat) and against
 * settings written under a temporary XDG_CONFIG_HOME. xUnit makes a new instance per test, so
 * Dispose kills just that test's children. ProcessInfo's passes run on a thread the test starts,
 * and records show up only after a pass, so the tests poll ProcList. Stop followed by Join ends
 * that thread.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using BravaLor.Sleuth;
using Xunit;

// The tests share the user's settings folder, DelegateHandler and the display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What Program Sleuth does, through its own classes, with child processes to find.
/// </summary>
public class SleuthTests : IDisposable
{
    /// <summary>
    /// A fresh folder name for each run keeps one run's saved settings from reaching the next.
    /// </summary>
    static SleuthTests()
    {
        // Under Mono, ApplicationData follows XDG_CONFIG_HOME: the user's ProgSleuthPrograms.xml
        // goes to a folder of the tests' own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "sleuth-tests-" + Guid.NewGuid().ToString("N")));
    }

    ArrayList _children = new ArrayList();

    Process Start(string file, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments);
        start.UseShellExecute = false;
        // cat started with no arguments reads standard input, so a redirected pipe keeps it
        // waiting and running instead of reading the terminal.
        start.RedirectStandardInput = true;
        Process child = Process.Start(start);
        _children.Add(child);
        return child;
    }

    public void Dispose()
    {
        foreach (Process child in _children)
            if (!child.HasExited)
                child.Kill();
    }

    /// <summary>
    /// Tries up to 100 times at 100 ms, about 10 s, and returns null if the child never appears;
    /// each try walks a ToArray copy of the current list and matches by process ID.
    /// </summary>
    static ModInfo Record(ProcessInfo info, Process child)
    {
        for (int i = 0; i < 100; i++)
        {
            foreach (ModInfo record in info.ProcList.ToArray())
                if (record.ID == child.Id)
                    return record;
            Thread.Sleep(100);
        }
        return null;
    }

    static KnownSystemType Known(string name, KnownSystemType.LocationEnum location, string folder, bool showOnDefault)
    {
        KnownSystemType known = new KnownSystemType(name);
        known.KnownType = KnownTypeEnum.Program;
        known.LocationType = location;
        known.LocationExt = folder;
        known.ShowOnDefault = showOnDefault;
        return known;
    }

    [Fact]
    public void MainWindowListsRunningPrograms()
    {
        Process child = Start("sleep", "60");
        using (MainForm form = new MainForm())
        {
            form.Show();
            ListView list = (ListView)form.Controls[0];
            ListViewItem found = null;
            for (int i = 0; i < 100 && null == found; i++)
            {
                // Nothing else pumps messages here, so DoEvents is what lets the FillList calls
                // queued by BeginInvoke run and fill the list.
                Application.DoEvents();
                Thread.Sleep(100);
                foreach (ListViewItem item in list.Items)
                    if (((ModInfo)item.Tag).ID == child.Id)
                        found = item;
            }
            form.Close();

            Assert.NotNull(found);
            Assert.Equal("sleep", found.Text);
            Assert.Equal("sleep", found.SubItems[3].Text);
        }
    }

    [Fact]
    public void KnownProgramsAreHiddenUnlessShownOnDefaultOrElsewhere()
    {
        Process hidden = Start("sleep", "60");
        Process shownOnDefault = Start("tail", "-f /dev/null");
        Process elsewhere = Start("cat", "");
        ArrayList knownTypes = new ArrayList();
        // With HideSystemProcs on, sleep is expected to be hidden: a known program that is not
        // ShowOnDefault and is found where expected.
        knownTypes.Add(Known("sleep", KnownSystemType.LocationEnum.Absolute, "/usr/bin", false));
        knownTypes.Add(Known("tail", KnownSystemType.LocationEnum.None, "", true));
        // cat is known but expected in another folder, so it is shown, and its description says
        // so.
        knownTypes.Add(Known("cat", KnownSystemType.LocationEnum.Absolute, "/opt/elsewhere", false));
        ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
        ProcessInfo info = new ProcessInfo(knownTypes, true, ref scope);
        Thread passes = new Thread(new ThreadStart(info.InfoThreadProc));
        passes.Start();
        try
        {
            ModInfo hiddenRecord = Record(info, hidden);
            Assert.False(hiddenRecord.Show);
            Assert.True(Record(info, shownOnDefault).Show);
            ModInfo elsewhereRecord = Record(info, elsewhere);
            Assert.True(elsewhereRecord.Show);
            Assert.StartsWith("Program is not in expected location.", elsewhereRecord.Description);

            // Nothing has changed, so the next passes leave these records as they are.
            Record(info, shownOnDefault).Description = "kept";
            elsewhereRecord.Description = "kept";
            // Each pass replaces ProcList, so waiting for the reference to change twice means two
            // passes have run; "kept" surviving them shows that unchanged records are reused
            // rather than rebuilt.
            for (int pass = 0; pass < 2; pass++)
            {
                ArrayList list = info.ProcList;
                while (list == info.ProcList)
                    Thread.Sleep(50);
            }
            Assert.Equal("kept", Record(info, shownOnDefault).Description);
            Assert.Equal("kept", elsewhereRecord.Description);

            // Turning the setting off is expected to flip Show on the same record object, polled
            // for up to 5 s.
            info.HideSystemProcs = false;
            for (int i = 0; i < 50 && !hiddenRecord.Show; i++)
                Thread.Sleep(100);
            Assert.True(hiddenRecord.Show);
        }
        finally
        {
            // Runs even when an assert fails, so the pass thread never outlives the test.
            info.Stop();
            passes.Join();
        }
    }

    [Fact]
    public void AddToHiddenListKeepsOneUserEntryPerName()
    {
        KnownSystemType known = Known("sleuthtest", KnownSystemType.LocationEnum.Unknown, "", false);
        known.Description = "first";
        // The same name is written twice, so the file should end with one entry holding the later
        // values.
        XmlHandler.UpdateKnown(known);
        known.Description = "second";
        XmlHandler.UpdateKnown(known);

        ArrayList knownTypes = new ArrayList();
        XmlHandler.AddCustomPrograms(ref knownTypes);
        KnownSystemType loaded = null;
        foreach (KnownSystemType k in knownTypes)
            if (k.Name == "sleuthtest")
            {
                // Fails on a second match, proving that only one entry was kept.
                Assert.Null(loaded);
                loaded = k;
            }
        Assert.Equal("second", loaded.Description);
        Assert.True(loaded.UserAdded);
    }

    [Fact]
    public void SplashSettingIsKept()
    {
        string dataFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BravaLor"), "ProgSleuthPrograms.xml");
        File.Delete(dataFile);

        // Writing false and then true checks that each value is really stored, not just read back
        // as a default.
        XmlHandler.SetSplashOnStart(false);
        Assert.False(XmlHandler.ShowSplashOnStart());
        XmlHandler.SetSplashOnStart(true);
        Assert.True(XmlHandler.ShowSplashOnStart());
    }

    [Fact]
    public void EndProgramEndsIt()
    {
        Process child = Start("sleep", "60");
        new WindowHandler().KillProcess(child);
        // WaitForExit returns true only if the child ended within 5 s.
        Assert.True(child.WaitForExit(5000));
    }
}
