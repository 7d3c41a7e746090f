/*
 * Does the installer host's part for FENRATRAInstall, as Windows Installer or InstallUtil would:
 *   InstallExample install|uninstall /name=value ...
 * puts the /name=value arguments into a new InstallContext's Parameters and calls Install or
 * Uninstall with an empty saved state.
 */
using System;
using System.Collections;
using System.Configuration.Install;

namespace BriroVo
{
    class InstallExample
    {
        static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.Error.WriteLine("usage: InstallExample install|uninstall /filename=... /progid=... /appname=... /addlauncher=0|1 /assemblypath=...");
                return 1;
            }

            FENRATRAInstall installer = new FENRATRAInstall();
            installer.Context = new InstallContext();
            for (int i = 1; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                installer.Context.Parameters[args[i].Substring(1, equals - 1)] = args[i].Substring(equals + 1);
            }

            if (args[0] == "install")
            {
                installer.Install(new Hashtable());
            }
            else
            {
                installer.Uninstall(new Hashtable());
            }
            return 0;
        }
    }
}
