// Stand-in for the installer host (Windows Installer or InstallUtil), which this machine lacks.
// Usage: InstallerHost.exe [/u] INSTALLER.dll [/Name=value ...]
// Loads the assembly, creates its [RunInstaller(true)] classes, hands each a context with the
// /Name=value parameters, and runs Install then Commit, or Uninstall with /u.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

static class InstallerHost
{
    static int Main(string[] args)
    {
        try
        {
            bool uninstall = args.Contains("/u");
            Assembly assembly = Assembly.LoadFrom(args.First(a => !a.StartsWith("/")));
            string[] parameters = args.Where(a => a.StartsWith("/") && a != "/u").ToArray();
            foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false)
                .Cast<RunInstallerAttribute>().Any(a => a.RunInstaller)))
            {
                Installer installer = (Installer)Activator.CreateInstance(type);
                // Mono's InstallContext(log, commandLine) keeps the '/' in each name and lowercases the values: the host parses them itself.
                installer.Context = new InstallContext();
                foreach (string parameter in parameters.Where(p => p.Contains("=")))
                {
                    installer.Context.Parameters[parameter.Substring(1, parameter.IndexOf('=') - 1)] = parameter.Substring(parameter.IndexOf('=') + 1);
                }
                Hashtable state = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(state);
                }
                else
                {
                    installer.Install(state);
                    installer.Commit(state);
                }
                Console.WriteLine("{0}: {1} done", type.FullName, uninstall ? "Uninstall" : "Install and Commit");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.GetBaseException().Message);
            return 1;
        }
    }
}
