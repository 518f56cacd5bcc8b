using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace InstallHost
{
    /// <summary>
    /// InstallHost ASSEMBLY: does Windows Installer's part for a custom-action assembly. It creates
    /// the assembly's [RunInstaller(true)] installers, gives each a Context with
    /// /assemblypath=the assembly's full path, and calls Install.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: InstallHost ASSEMBLY");
                return 2;
            }
            string path = Path.GetFullPath(args[0]);
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                // Set as Windows Installer's /assemblypath=... arrives; Mono's command-line parser
                // would keep the slash in the key.
                installer.Context = new InstallContext();
                installer.Context.Parameters["assemblypath"] = path;
                installer.Install(new Hashtable());
                Console.WriteLine(type.FullName + ": installed");
            }
            return 0;
        }
    }
}
