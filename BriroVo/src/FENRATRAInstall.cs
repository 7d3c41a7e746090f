/*
 * Records, in a shared XML file under the all-users application data folder, where each
 * application identified by a progid is installed, and starts or removes a shared launcher
 * program. Install reads its setup parameters, creates the folder, adds or updates the AppInfo
 * entry for the given progid with the executable path and display name, then either starts the
 * launcher or deletes its startup shortcut. Uninstall rewrites the file keeping only the entries
 * for other progids; when none remain, it stops the launcher, deletes its executable, shortcut and
 * the settings file, and removes the whole folder. Both methods read their inputs from
 * Context.Parameters, which the installer host fills before calling them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Configuration.Install;
using System.Threading;
using System.Xml;

namespace BriroVo
{
    /// <summary>
    /// Summary description for FENRATRAInstall.
    /// </summary>
    [RunInstaller(true)]
    public class FENRATRAInstall : Installer
    {
        public FENRATRAInstall()
        {
        }

        /// <summary>
        /// Runs after the base installer and expects the parameters filename, progid, appname,
        /// assemblypath and addlauncher; any failure is rethrown as an InstallException carrying
        /// the original message and inner exception.
        /// </summary>
        public override void Install(IDictionary savedState)
        {
			base.Install (savedState);

			//GalteNex Software
            try
            {
                string TopLevelFolderName = @"GalteNex Software";
                string AppFileName = this.Context.Parameters["filename"];
                string AppProgID = this.Context.Parameters["progid"];
                string AppName = this.Context.Parameters["appname"];

                //deal with the Path for All Users
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + TopLevelFolderName;
                // CreateDirectory is only called when the folder is missing, so repeated installs
                // of several applications share one folder.
                if (!Directory.Exists(commonAppData))
                {
                    Directory.CreateDirectory(commonAppData);
                }

                string aspath = this.Context.Parameters["assemblypath"];
                // Keeps everything before the last backslash of the installing assembly's path, so
                // "C:\Apps\Tool\setup.dll" gives "C:\Apps\Tool" and, with filename "Tool", an
                // executable path of "C:\Apps\Tool\Tool.exe".
                string installpath = aspath.Substring(0, aspath.LastIndexOf("\\"));
                string appnamefilepath = installpath + @"\" + AppFileName + ".exe";

                string settingsfilepath = commonAppData + @"\" + "FENRATRAAppLocation.xml";
                StreamReader LocationReader = null;
                XmlDocument LocationDoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the settings file are
                // not fetched while it loads.
                LocationDoc.XmlResolver = null;
                // On a first install the file does not exist yet; the FileNotFoundException is
                // ignored and an empty document is filled and written instead.
                try
                {
                    LocationReader = new StreamReader(settingsfilepath);
                    if (LocationReader != null)
                    {
                        try
                        {
                            LocationDoc.Load(LocationReader);
                        }
                        finally
                        {
                            LocationReader.Close();
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    //swallow this exception cause if the file isn't around we'll create it later.
                }

                XmlNode appLocationNode = null;

                // The root element is taken as the document's second child node, so a node such as
                // an XML declaration is expected ahead of it; with fewer than two children a new
                // AppLocation element is appended.
                if (LocationDoc.ChildNodes.Count > 1)
                    appLocationNode = LocationDoc.ChildNodes[1];

                if (appLocationNode == null)
                {
                    appLocationNode = LocationDoc.CreateElement("AppLocation");
                    LocationDoc.AppendChild(appLocationNode);
                }

                //find existing appinfo for this progid
                string appInfoNodeName = "AppInfo";
                XmlNode existingAppInfo = null;
                XmlNodeList AppInfoList = appLocationNode.SelectNodes(appInfoNodeName);
                XmlAttribute tempAttrib;
                // Scans the AppInfo children of the root and stops at the first one whose progid
                // attribute equals this install's progid, so a reinstall updates that entry rather
                // than adding a duplicate.
                foreach (XmlNode anode in AppInfoList)
                {
                    if (anode.Attributes.Count > 0)
                    {
                        tempAttrib = anode.Attributes["progid"];
                        if (tempAttrib != null)
                        {
                            if (tempAttrib.Value == AppProgID)
                            {
                                existingAppInfo = anode;
                                break;
                            }
                        }
                    }
                }
                // No match means this progid is new, so an empty AppInfo carrying only the progid
                // attribute is appended to the root.
                if (existingAppInfo == null)
                {
                    existingAppInfo = LocationDoc.CreateElement(appInfoNodeName);
                    XmlAttribute progidAttribute = LocationDoc.CreateAttribute("progid");
                    progidAttribute.Value = AppProgID;
                    existingAppInfo.Attributes.SetNamedItem(progidAttribute);
                    appLocationNode.AppendChild(existingAppInfo);
                }

                XmlNode filePathNode = null;
                XmlNode appNameNode = null;
                // A fresh entry gets filepath then appname children; an existing one is assumed to
                // hold them in that order, since the first child is treated as the path and the
                // last as the name.
                if (existingAppInfo.ChildNodes.Count == 0)
                {
                    filePathNode = LocationDoc.CreateElement("filepath");
                    existingAppInfo.AppendChild(filePathNode);

                    appNameNode = LocationDoc.CreateElement("appname");
                    existingAppInfo.AppendChild(appNameNode);
                }
                else
                {
                    filePathNode = existingAppInfo.FirstChild;
                    appNameNode = existingAppInfo.LastChild;
                }

                // Both values are overwritten on every install, so moving the application to a new
                // folder updates the stored path.
                filePathNode.InnerText = appnamefilepath;
                appNameNode.InnerText = AppName;

                // The whole document is written back over the settings file before the launcher
                // step, so the entry is saved even if starting the launcher later fails.
                StreamWriter LocationWriter = new StreamWriter(settingsfilepath);
                LocationDoc.Save(LocationWriter);
                LocationWriter.Close();

                //Deal with the launcher file.                    
                bool bReadyForLauncher = false;

                string addlauncher = this.Context.Parameters["addlauncher"];
                // Only the exact string "1" enables the launcher; any other value, or a missing
                // parameter, takes the branch that deletes the startup shortcut.
                bReadyForLauncher = (addlauncher == "1");

                string launcherfilepath = commonAppData + @"\" + "GalteNexLauncher.exe";
                // Both the flag and the launcher executable in the shared folder must be present;
                // otherwise the startup shortcut is deleted.
                if (bReadyForLauncher && (File.Exists(launcherfilepath)))
                {
                    // Looks for running processes by the launcher's name so that a second copy is
                    // not started when one is already running.
                    Process[] launcherProcesses = Process.GetProcessesByName("GalteNexLauncher");
                    bool bLauncherIsRunning = false;
                    if (launcherProcesses.Length > 0)
                    {
                        bLauncherIsRunning = true;
                    }
                    if (!bLauncherIsRunning)
                    {
                        Process.Start(launcherfilepath);
                    }
                }
                else
                {
                    string startuplauncher;
                    startuplauncher = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + @"\" + @"GalteNex Software Launcher.lnk";

                    if (File.Exists(startuplauncher))
                        File.Delete(startuplauncher);
                }
            }
            catch (Exception ex)
            {
                // The installer host rolls the install back and reports why.
                throw new InstallException(ex.Message, ex);
            }
		}

		/// <summary>
		/// Does nothing visible when the settings file is missing, unreadable or malformed, because
		/// every exception in the body is caught and discarded by the empty catch at the end.
		/// </summary>
		public override void Uninstall(System.Collections.IDictionary savedState)
		{
			base.Uninstall(savedState);

            //GalteNex Software            
            string TopLevelFolderName = @"GalteNex Software";
            string AppProgID = this.Context.Parameters["progid"];

            //deal with the Path for All Users
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + TopLevelFolderName;
            string settingsfilepath = commonAppData + @"\" + "FENRATRAAppLocation.xml";
            StreamReader LocationReader = null;
            XmlDocument LocationDoc = new XmlDocument();
            LocationDoc.XmlResolver = null;
			try
			{
                LocationReader = new StreamReader(settingsfilepath);
                if (LocationReader != null)
                {
                    try
                    {
                        LocationDoc.Load(LocationReader);
                    }
                    finally
                    {
                        LocationReader.Close();
                    }
                }
                XmlNode appLocationNode = null;
                // Only acts when the loaded document has at least two child nodes, matching the
                // layout that Install reads with the root as the second child.
                if (LocationDoc.ChildNodes.Count > 1)
                {
                    
                    ArrayList removeNodesArray = new ArrayList();                    
                    appLocationNode = LocationDoc.ChildNodes[1];
                    XmlNodeList AppInfoList = appLocationNode.SelectNodes("AppInfo");
                    // Despite its name, removeNodesArray collects the entries whose progid differs
                    // from the one being uninstalled; these are the applications that stay
                    // installed.
                    foreach (XmlNode anode in AppInfoList)
                    {
                        if (anode.Attributes["progid"].Value != AppProgID)
                        {
                            removeNodesArray.Add(anode);
                        }
                    }
                    // A non-empty list means other applications remain, so the file is rebuilt
                    // with just their entries and the launcher is left alone.
                    if (removeNodesArray.Count > 0)
                    {
                        XmlDocument LocationDocCopy = new XmlDocument();
                        appLocationNode = LocationDocCopy.CreateElement("AppLocation");
                        LocationDocCopy.AppendChild(appLocationNode);
                        // Nodes belonging to the loaded document cannot be appended to another
                        // XmlDocument, so each kept entry is rebuilt in the copy from its progid
                        // and the text of its first and last children.
                        foreach (XmlNode anode in removeNodesArray)
                        {
                            XmlNode newAppInfoNode = LocationDocCopy.CreateElement("AppInfo");
                            XmlAttribute progidAttr = LocationDocCopy.CreateAttribute("progid");
                            progidAttr.Value = anode.Attributes["progid"].Value;
                            newAppInfoNode.Attributes.Append(progidAttr);
                            XmlNode existingPathNode = anode.FirstChild;
                            XmlNode existingNameNode = anode.LastChild;
                            XmlNode newPathNode = LocationDocCopy.CreateElement("filepath");
                            newPathNode.InnerText = existingPathNode.InnerText;
                            newAppInfoNode.AppendChild(newPathNode);
                            XmlNode newNameNode = LocationDocCopy.CreateElement("appname");
                            newNameNode.InnerText = existingNameNode.InnerText;
                            newAppInfoNode.AppendChild(newNameNode);
                            appLocationNode.AppendChild(newAppInfoNode);
                        }
                        if (File.Exists(settingsfilepath))
                        {
                            File.Delete(settingsfilepath);
                        }
                        StreamWriter LocationWriter = new StreamWriter(settingsfilepath);
                        LocationDocCopy.Save(LocationWriter);
                        LocationWriter.Close();                        
                    }
                    else
                    {
                        //kill the launcher as its the last FENRATRA app to be uninstalled
                        Process[] launcherProcesses = Process.GetProcessesByName("GalteNexLauncher");
                        foreach (Process aproc in launcherProcesses)
                        {
                            // Asks the launcher to close its main window first, then kills it; a
                            // process that has already exited makes Kill throw
                            // InvalidOperationException, which is ignored.
                            aproc.CloseMainWindow();
                            try
                            {
                                aproc.Kill();
                            }
                            catch (InvalidOperationException)
                            {
                                // it has already exited after CloseMainWindow
                            }
                            // Polls HasExited up to 50 times at 200 ms intervals, waiting at most
                            // about 10 seconds so the executable is no longer running when it is
                            // deleted below; an error reading the state ends the wait early.
                            for (int i = 0; i < 50; i++)
                            {
                                try
                                {
                                    if (aproc.HasExited)
                                    {
                                        break;
                                    }
                                }
                                catch
                                {
                                    break;
                                }
                                Thread.Sleep(200);
                            }
                        }

                        string launcherfilepath = commonAppData + "\\" + @"GalteNexLauncher.exe";
                        if ( File.Exists(launcherfilepath))
                            File.Delete(launcherfilepath);

                        string startuplauncher;
                        startuplauncher = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + @"\" + @"GalteNex Software Launcher.lnk";

                        if (File.Exists(startuplauncher))
                            File.Delete(startuplauncher);

                        // The settings file is deleted here rather than rewritten because no
                        // entries remain.
                        if (File.Exists(settingsfilepath))
                            File.Delete(settingsfilepath);

                        //delete the directory, cause it shouldn't exist anymore.
                        if (Directory.Exists(commonAppData))
                        {
                            // Recursive delete also removes any other files left in the shared
                            // folder.
                            Directory.Delete(commonAppData, true);
                        }
                    }
                }
			}
            catch
            {
            }
		}
    }
}
