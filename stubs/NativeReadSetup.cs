// Stand-in for the bundled helper NativeReadSetup.exe and the READ control device it manages.
// `--install-control INF` registers the service and the root device of the INF's staged Driver
// Store copy; `--remove-control` deletes that device (the INF is named by NativeRead.json beside
// this file); `--status` exits 0 when the device is present and its service runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

static class NativeReadSetup {
    const string Enum = @"SYSTEM\CurrentControlSet\Enum\ROOT\";
    static int Main(string[] args) {
        if (args.Length == 2 && args[0] == "--install-control") return Install(Path.GetFullPath(args[1]));
        string inf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Driver", (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NativeRead.json")))["Inf"]);
        string device = DeviceKey(File.ReadAllText(inf));
        if (args.Length == 1 && args[0] == "--remove-control") {
            Registry.LocalMachine.DeleteSubKeyTree(device, false);
            return 0;
        }
        if (args.Length == 1 && args[0] == "--status") {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(device)) {
                if (key == null) return 1;
                try { return new ServiceController((string)key.GetValue("Service")).Status == ServiceControllerStatus.Running ? 0 : 1; }
                catch (InvalidOperationException) { return 1; }
            }
        }
        Console.Error.WriteLine("usage: NativeReadSetup --install-control INF | --remove-control | --status");
        return 1;
    }
    static int Install(string inf) {
        string repository = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", "DriverStore", "FileRepository");
        byte[] content = File.ReadAllBytes(inf);
        string staged = Directory.GetDirectories(repository).Select(folder => Path.Combine(folder, Path.GetFileName(inf)))
            .FirstOrDefault(copy => File.Exists(copy) && File.ReadAllBytes(copy).SequenceEqual(content));
        if (staged == null) { Console.Error.WriteLine("The control INF is not in the Driver Store."); return 1; }
        string text = File.ReadAllText(staged);
        Match service = Regex.Match(text, @"^AddService\s*=\s*(\w+)\s*,\s*\w+\s*,\s*(\w+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        string section = text.Substring(text.IndexOf("[" + service.Groups[2].Value + "]", StringComparison.OrdinalIgnoreCase));
        string binary = Field(section, @"^ServiceBinary\s*=.*\\([^\\\r\n]+?)\s*$"), name = service.Groups[1].Value;
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + name)) {
            key.SetValue("Type", 1, RegistryValueKind.DWord);
            key.SetValue("Start", 3, RegistryValueKind.DWord);
            key.SetValue("ErrorControl", 1, RegistryValueKind.DWord);
            key.SetValue("ImagePath", @"\SystemRoot\System32\DriverStore\FileRepository\" + Path.GetFileName(Path.GetDirectoryName(staged)) + @"\" + binary, RegistryValueKind.ExpandString);
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DeviceKey(text))) {
            key.SetValue("Class", "System");
            key.SetValue("Service", name);
        }
        Console.WriteLine("READ control device configured.");
        return 0;
    }
    /// <summary>The registry key of the INF's root device, ROOT\X\0000.</summary>
    static string DeviceKey(string text) { return Enum + Field(text, @"ROOT\\(\w+)") + @"\0000"; }
    static string Field(string text, string pattern) {
        Match match = Regex.Match(text, pattern, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (!match.Success) throw new InvalidDataException("The control INF has no " + pattern);
        return match.Groups[1].Value;
    }
}
