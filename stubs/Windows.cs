// Stand-in for Windows itself on this host: `init` lays out %SystemRoot% (INF, the Driver Store,
// System32/pnputil.exe, bootstat.dat) and the keyboard and mouse class keys; `restart` rewrites
// bootstat.dat, whose last write time the stand-in WMI reports as the last boot.
using System;
using System.IO;
using Microsoft.Win32;

static class Windows {
    static int Main(string[] args) {
        string root = Environment.GetEnvironmentVariable("SystemRoot"), boot = Path.Combine(root, "bootstat.dat");
        if (args.Length == 1 && args[0] == "init") {
            Directory.CreateDirectory(Path.Combine(root, "INF"));
            Directory.CreateDirectory(Path.Combine(root, "System32", "DriverStore", "FileRepository"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pnputil.exe"), Path.Combine(root, "System32", "pnputil.exe"), true);
            string[,] classes = { { "{4D36E96B-E325-11CE-BFC1-08002BE10318}", "kbdclass" }, { "{4D36E96F-E325-11CE-BFC1-08002BE10318}", "mouclass" } };
            for (int i = 0; i < classes.GetLength(0); i++)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + classes[i, 0]))
                    key.SetValue("UpperFilters", new[] { classes[i, 1] }, RegistryValueKind.MultiString);
        } else if (args.Length != 1 || args[0] != "restart") {
            Console.Error.WriteLine("usage: Windows.exe init|restart");
            return 1;
        }
        File.WriteAllText(boot, DateTime.UtcNow.ToString("o"));
        return 0;
    }
}
