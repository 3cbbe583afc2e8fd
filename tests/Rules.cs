// The rules and error paths that the jobs rest on, through the first commit's own classes, in this
// test process, whose registry and %SystemRoot% are the stand-in host that stubs/windows started it on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class Rules : IDisposable {
    const string Keyboard = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E96B-E325-11CE-BFC1-08002BE10318}";
    const string Mouse = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E96F-E325-11CE-BFC1-08002BE10318}";
    const string Read = "InterceptorReadClass", Other = "InterceptorKeyboardMouseReadClass";
    readonly string payload = Path.Combine(Path.GetTempPath(), "payload-" + Guid.NewGuid().ToString("N"));
    readonly List<string> log = new List<string>();

    public Rules() {
        foreach (string key in new[] { @"SYSTEM\CurrentControlSet\Services", @"SYSTEM\CurrentControlSet\Enum", @"SOFTWARE\TelteVia" }) Registry.LocalMachine.DeleteSubKeyTree(key, false);
        Filters(Keyboard, new[] { "kbdclass" }, null);
        Filters(Mouse, new[] { "mouclass" }, null);
        foreach (string file in Directory.GetFiles(Path.Combine(Jobs.Repo, "payload"), "*", SearchOption.AllDirectories)) {
            string target = payload + file.Substring(Path.Combine(Jobs.Repo, "payload").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }
    public void Dispose() { Directory.Delete(payload, true); }

    static void Filters(string path, string[] upper, string[] lower) {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            foreach (var value in new[] { ("UpperFilters", upper), ("LowerFilters", lower) })
                if (value.Item2 == null) key.DeleteValue(value.Item1, false); else key.SetValue(value.Item1, value.Item2, RegistryValueKind.MultiString);
    }
    static string[] Value(string path, string name) { return (string[])Registry.LocalMachine.GetValueAt(path, name); }
    static void Set(string path, string name, object value) { using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path)) key.SetValue(name, value); }
    static T Refused<T>(Action action) where T : Exception { return Assert.Throws<T>(() => action()); }
    ReadInstaller Installer() { return new ReadInstaller(payload, log.Add); }
    string PayloadFile(string name) { return Path.Combine(payload, "Driver", name); }

    [Fact]
    public void PackageCheckRefusesWhatIsNotTheSignedPackage() {
        File.WriteAllText(PayloadFile("InterceptorControl.cat"), "no signature");
        Assert.Contains("0x800B0100", Refused<InvalidDataException>(() => Installer().VerifyPackage()).Message);
        File.Copy(Path.Combine(Jobs.Repo, "payload", "Driver", "InterceptorControl.cat"), PayloadFile("InterceptorControl.cat"), true);
        var openssl = Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -subj /CN=Other -days 1") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        File.WriteAllText(PayloadFile(Read + ".sys"), openssl.StandardOutput.ReadToEnd());
        Assert.Contains("Compatibility Publisher signature", Refused<InvalidDataException>(() => Installer().VerifyPackage()).Message);
        string inf = File.ReadAllText(PayloadFile("InterceptorControl.inf"));
        foreach (string changed in new[] { inf + "HID\\Other\r\n", inf.Replace(",1.0.0.0", ",1.0.0.1") }) {
            File.WriteAllText(PayloadFile("InterceptorControl.inf"), changed);
            Assert.Contains("root control endpoint", Refused<InvalidDataException>(() => Installer().VerifyPackage()).Message);
        }
        string manifest = Path.Combine(payload, "NativeRead.json");
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"Interceptor\"", "\"Mapper\""));
        Assert.Equal("Unexpected READ package identity.", Refused<InvalidDataException>(() => Installer()).Message);
    }
}
