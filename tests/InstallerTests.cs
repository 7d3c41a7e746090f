/*
 * Runs FENRATRAInstall's Install and Uninstall the way an installer host would, with the
 * parameters set directly in a new InstallContext. It then checks the settings file kept under the
 * common application data folder. Entries flattens that file's AppInfo nodes to
 * "progid=filepath|appname;" so that one assert compares every entry and their order at once.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Xml;
using BriroVo;
using Xunit;

/// <summary>
/// FENRATRAInstall as the installer host runs it; its paths use '\', so these need MONO_IOMAP=all.
/// </summary>
public class InstallerTests
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalteNex Software");
    static readonly string SettingsFile = Path.Combine(Folder, "FENRATRAAppLocation.xml");

    static void Run(bool install, string progid, string filename, string appname)
    {
        FENRATRAInstall installer = new FENRATRAInstall();
        installer.Context = new InstallContext();
        // The expected filepath, for example C:\Apps\Sleuth2\Sleuth2.exe, is this DLL's folder
        // plus filename and ".exe", so the asserts check that both parameters are used.
        installer.Context.Parameters["assemblypath"] = @"C:\Apps\" + filename + @"\BriroVo.dll";
        installer.Context.Parameters["filename"] = filename;
        installer.Context.Parameters["progid"] = progid;
        installer.Context.Parameters["appname"] = appname;
        installer.Context.Parameters["addlauncher"] = "0";
        if (install)
            installer.Install(new Hashtable());
        else
            installer.Uninstall(new Hashtable());
    }

    /// <summary>
    /// Loads the file afresh on each call; it is called only while entries remain, since the last
    /// uninstall is expected to remove the file.
    /// </summary>
    static string Entries()
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(SettingsFile);
        string entries = "";
        foreach (XmlNode node in doc.SelectNodes("/AppLocation/AppInfo"))
            entries += node.Attributes["progid"].Value + "=" + node["filepath"].InnerText + "|" + node["appname"].InnerText + ";";
        return entries;
    }

    [Fact]
    public void InstallRecordsEachAppAndUninstallRemovesTheLastOne()
    {
        Run(true, "BravaLor.Sleuth", "ProgramSleuth", "Program Sleuth");
        // A second progid is expected after the first, in install order.
        Run(true, "Other.App", "Other", "Other App");
        Assert.Equal(@"BravaLor.Sleuth=C:\Apps\ProgramSleuth\ProgramSleuth.exe|Program Sleuth;Other.App=C:\Apps\Other\Other.exe|Other App;", Entries());

        // Installing an existing progid again is expected to replace its entry in place, keeping
        // it first.
        Run(true, "BravaLor.Sleuth", "Sleuth2", "Program Sleuth 2");
        Assert.Equal(@"BravaLor.Sleuth=C:\Apps\Sleuth2\Sleuth2.exe|Program Sleuth 2;Other.App=C:\Apps\Other\Other.exe|Other App;", Entries());

        Run(false, "BravaLor.Sleuth", "Sleuth2", "Program Sleuth 2");
        Assert.Equal(@"Other.App=C:\Apps\Other\Other.exe|Other App;", Entries());

        // Removing the last entry is expected to delete the file and its folder as well.
        Run(false, "Other.App", "Other", "Other App");
        Assert.False(File.Exists(SettingsFile));
        Assert.False(Directory.Exists(Folder));
    }
}
