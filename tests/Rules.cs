// The rules and error paths that the jobs rest on, through the first commit's own classes, in this
// test process, whose registry and %SystemRoot% are the stand-in host that stubs/windows started it on.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class Rules : IDisposable {
    const string Keyboard = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E96B-E325-11CE-BFC1-08002BE10318}";
    const string Mouse = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E96F-E325-11CE-BFC1-08002BE10318}";
    /// <summary>
    /// Other counts as a READ registration but blocks installing Read, as
    /// EitherEditionCountsAndTheOtherBlocksInstallOnly checks.
    /// </summary>
    const string Read = "InterceptorReadClass", Other = "InterceptorKeyboardMouseReadClass";
    static readonly string Repository = Path.Combine(ReadInstaller.Windows, "System32", "DriverStore", "FileRepository");
    readonly string payload = Path.Combine(Path.GetTempPath(), "payload-" + Guid.NewGuid().ToString("N"));

    public Rules() {
        // Passing false makes a missing key no error, so the first test on a new host does not
        // throw.
        foreach (string key in new[] { @"SYSTEM\CurrentControlSet\Services", @"SYSTEM\CurrentControlSet\Enum", @"SOFTWARE\TelteVia" }) Registry.LocalMachine.DeleteSubKeyTree(key, false);
        // Each class starts with only its class driver in UpperFilters and no LowerFilters, as
        // Windows.exe init leaves it.
        Filters(Keyboard, new[] { "kbdclass" }, null);
        Filters(Mouse, new[] { "mouclass" }, null);
        // Directory.Delete throws on a missing folder, so this relies on the host already having
        // INF and the Driver Store.
        foreach (string folder in new[] { Path.Combine(ReadInstaller.Windows, "INF"), Repository }) { Directory.Delete(folder, true); Directory.CreateDirectory(folder); }
        foreach (string file in Directory.GetFiles(Path.Combine(Jobs.Repo, "payload"), "*", SearchOption.AllDirectories)) {
            // The part of the path below the repository's payload folder is kept, so
            // payload\Driver\X in the repository becomes Driver\X under the copy.
            string target = payload + file.Substring(Path.Combine(Jobs.Repo, "payload").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }
    public void Dispose() { Directory.Delete(payload, true); }

    /// <summary>
    /// A null list deletes that value, with no error if it is absent; otherwise the list is written
    /// as REG_MULTI_SZ.
    /// </summary>
    static void Filters(string path, string[] upper, string[] lower) {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            foreach (var value in new[] { ("UpperFilters", upper), ("LowerFilters", lower) })
                if (value.Item2 == null) key.DeleteValue(value.Item1, false); else key.SetValue(value.Item1, value.Item2, RegistryValueKind.MultiString);
    }
    static string[] Value(string path, string name) { return (string[])Registry.LocalMachine.GetValueAt(path, name); }
    static void Set(string path, string name, object value) { using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path)) key.SetValue(name, value); }
    /// <summary>
    /// The callback given to the installer ignores its argument.
    /// </summary>
    ReadInstaller Installer() { return new ReadInstaller(payload, _ => { }); }
    string PayloadFile(string name) { return Path.Combine(payload, "Driver", name); }

    [Fact]
    public void PackageCheckRefusesWhatIsNotTheSignedPackage() {
        // A catalog that is not a signed file is refused, and the message carries the error code
        // checked here.
        File.WriteAllText(PayloadFile("InterceptorControl.cat"), "no signature");
        Assert.Contains("0x800B0100", Assert.Throws<InvalidDataException>(() => Installer().VerifyPackage()).Message);
        // The real catalog is put back so the check reaches the driver binary, which is then
        // replaced by a fresh self-signed PEM certificate for CN=Other.
        File.Copy(Path.Combine(Jobs.Repo, "payload", "Driver", "InterceptorControl.cat"), PayloadFile("InterceptorControl.cat"), true);
        using (var openssl = Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -subj /CN=Other -days 1") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            File.WriteAllText(PayloadFile(Read + ".sys"), openssl.StandardOutput.ReadToEnd());
        Assert.Contains("Compatibility Publisher signature", Assert.Throws<InvalidDataException>(() => Installer().VerifyPackage()).Message);
        string inf = File.ReadAllText(PayloadFile("InterceptorControl.inf"));
        foreach (string changed in new[] { inf + "HID\\Other\r\n", inf.Replace(",1.0.0.0", ",1.0.0.1") }) {
            File.WriteAllText(PayloadFile("InterceptorControl.inf"), changed);
            Assert.Contains("root control endpoint", Assert.Throws<InvalidDataException>(() => Installer().VerifyPackage()).Message);
        }
        string manifest = Path.Combine(payload, "NativeRead.json");
        // Changing the identity in NativeRead.json makes the constructor itself throw, before
        // VerifyPackage could run.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"Interceptor\"", "\"Mapper\""));
        Assert.Equal("Unexpected READ package identity.", Assert.Throws<InvalidDataException>(() => Installer()).Message);
    }

    [Fact]
    public void InstallPlanPutsTheServiceLastInUpperFiltersOnly() {
        // Keyboard Upper {Read, kbdclass, x} and Lower {Read} become Upper {kbdclass, x, Read}
        // with LowerFilters deleted, and the mouse class gains Read after mouclass.
        Filters(Keyboard, new[] { Read, "kbdclass", "x" }, new[] { Read });
        using (var filters = new ReadClassFilters(Read)) {
            Assert.False(filters.IsConfigured());
            Assert.True(filters.Apply(false));
            Assert.True(filters.IsConfigured());
        }
        Assert.Equal(new[] { "kbdclass", "x", Read }, Value(Keyboard, "UpperFilters"));
        Assert.Null(Value(Keyboard, "LowerFilters"));
        Assert.Equal(new[] { "mouclass", Read }, Value(Mouse, "UpperFilters"));
    }

    [Fact]
    public void RemovalDropsEveryCopyAndDeletesEmptiedValues() {
        // Matching ignores case, so both lower-case and mixed-case copies leave UpperFilters, and
        // the upper-case one empties LowerFilters, which is then deleted rather than left empty.
        Filters(Keyboard, new[] { "kbdclass", "interceptorreadclass", Read }, new[] { "INTERCEPTORREADCLASS" });
        using (var filters = new ReadClassFilters(Read)) Assert.True(filters.Apply(true));
        Assert.Equal(new[] { "kbdclass" }, Value(Keyboard, "UpperFilters"));
        Assert.Null(Value(Keyboard, "LowerFilters"));
    }

    [Fact]
    public void EitherEditionCountsAndTheOtherBlocksInstallOnly() {
        // Other in the mouse LowerFilters refuses an install naming it, yet removal goes ahead,
        // and either name alone still counts as a registration.
        Filters(Mouse, new[] { "mouclass", Read }, new[] { Other });
        using (var filters = new ReadClassFilters(Read)) {
            Assert.Contains(Other, Assert.Throws<InvalidOperationException>(() => filters.Apply(false)).Message);
            Assert.True(filters.Apply(true));
            Assert.True(filters.HasReadRegistration());
            Filters(Mouse, new[] { "mouclass", Read }, null);
            Assert.True(filters.HasReadRegistration());
            Filters(Mouse, new[] { "mouclass" }, null);
            Assert.False(filters.HasReadRegistration());
        }
    }

    [Fact]
    public void AClassWithoutItsClassDriverStopsEveryEdit() {
        // The mouse class lacks mouclass, so Apply refuses in both directions, names the missing
        // driver, and leaves the keyboard list as it was.
        Filters(Mouse, new[] { Read }, null);
        using (var filters = new ReadClassFilters(Read)) {
            Assert.Contains("mouclass", Assert.Throws<InvalidDataException>(() => filters.Apply(false)).Message);
            Assert.Throws<InvalidDataException>(() => filters.Apply(true));
        }
        Assert.Equal(new[] { "kbdclass" }, Value(Keyboard, "UpperFilters"));
    }

    [Fact]
    public void ApplyRestoresTheFirstClassWhenTheSecondChangedMeanwhile() {
        using (var filters = new ReadClassFilters(Read))
            Assert.Throws<InvalidOperationException>(() => filters.Apply(false, () => Filters(Mouse, new[] { "mouclass", "x" }, null)));
        Assert.Equal(new[] { "kbdclass" }, Value(Keyboard, "UpperFilters"));
        Assert.Equal(new[] { "mouclass", "x" }, Value(Mouse, "UpperFilters"));
    }

    [Fact]
    public void RunRefusesWhileAMapperOrARemovalIsInTheWay() {
        // Services ends with a separator, so a service name is appended directly.
        string mapper = ReadInstaller.Services + "InterceptorKeyboardMouse";
        // A mapper service key blocks install; once it carries DeleteFlag, even uninstall stops
        // with 3017.
        Set(mapper, "Start", 3);
        Assert.Contains("previous input mapper (InterceptorKeyboardMouse)", Assert.Throws<InvalidOperationException>(() => Installer().Run(false)).Message);
        Set(mapper, "DeleteFlag", 1);
        Assert.Equal(3017, Assert.Throws<InstallerFailure>(() => Installer().Run(true)).ExitCode);
        Registry.LocalMachine.DeleteSubKeyTree(mapper);
        // Read's own DeleteFlag gives install 3017 but uninstall 3010, and a RemovalPending value
        // under the package's SOFTWARE key gives install 3017.
        Set(ReadInstaller.Services + Read, "DeleteFlag", 1);
        Assert.Equal(3017, Assert.Throws<InstallerFailure>(() => Installer().Run(false)).ExitCode);
        Assert.Equal(3010, Assert.Throws<InstallerFailure>(() => Installer().Run(true)).ExitCode);
        Registry.LocalMachine.DeleteSubKeyTree(ReadInstaller.Services + Read);
        Set(@"SOFTWARE\TelteVia\NativeRead\Interceptor", "RemovalPending", 1);
        Assert.Equal(3017, Assert.Throws<InstallerFailure>(() => Installer().Run(false)).ExitCode);
    }

    [Fact]
    public void RunRefusesAnInstalledNewerPackage() {
        string staged = Path.Combine(Repository, "interceptorcontrol.inf_newer");
        Directory.CreateDirectory(staged);
        File.WriteAllText(Path.Combine(staged, "InterceptorControl.inf"), File.ReadAllText(PayloadFile("InterceptorControl.inf")).Replace(",1.0.0.0", ",2.0.0.0"));
        Set(ReadInstaller.Services + Read, "ImagePath", @"\SystemRoot\System32\DriverStore\FileRepository\interceptorcontrol.inf_newer\" + Read + ".sys");
        Assert.Contains("Use the installer matching the installed READ version (2.0.0.0)", Assert.Throws<InvalidOperationException>(() => Installer().Run(false)).Message);
    }

    [Fact]
    public void RunReportsContentionForTheFilterMutex() {
        using (var held = new ManualResetEvent(false)) using (var done = new ManualResetEvent(false)) {
            // The thread takes the installer's global mutex and signals held, and Run is called
            // only after that; done is set in finally so the thread releases the mutex and ends
            // even if the assert fails.
            var holder = new Thread(() => { using (var mutex = new Mutex(false, @"Global\InterceptorReadClassInstall")) { mutex.WaitOne(); held.Set(); done.WaitOne(); mutex.ReleaseMutex(); } });
            holder.Start();
            held.WaitOne();
            try { Assert.Equal(1618, Assert.Throws<InstallerFailure>(() => Installer().Run(false)).ExitCode); }
            finally { done.Set(); holder.Join(); }
        }
    }

    [Fact]
    public void PublishedPackagesMatchByNameVersionAndContent() {
        string inf = PayloadFile("InterceptorControl.inf"), text = File.ReadAllText(inf);
        // oem1 has another file name and oem2 another version, so only oem0 matches.
        Publish(0, "InterceptorControl.inf", text);
        Publish(1, "OtherControl.inf", text);
        Publish(2, "InterceptorControl.inf", text.Replace(",1.0.0.0", ",0.9.0.0"));
        Assert.Equal(new[] { "oem0.inf" }, WindowsDriverPackage.FindPublishedPackages("InterceptorControl.inf", new Version(1, 0, 0, 0), inf));
        // oem3 has the same name and version as the payload but different content, which throws
        // and names it rather than being skipped.
        Publish(3, "InterceptorControl.inf", text + "; changed\r\n");
        Assert.Contains("oem3.inf", Assert.Throws<InvalidDataException>(() => WindowsDriverPackage.FindPublishedPackages("InterceptorControl.inf", new Version(1, 0, 0, 0), inf)).Message);
    }

    /// <summary>Publishes content as oemN.inf the way pnputil does: a staged copy, and oemN.pnf naming it.</summary>
    static void Publish(int number, string name, string content) {
        // The staged folder uses the number where pnputil uses a hash prefix; only the .pnf path
        // links the staged copy to oemN.
        string staged = Path.Combine(Repository, name.ToLowerInvariant() + "_" + number);
        Directory.CreateDirectory(staged);
        File.WriteAllText(Path.Combine(staged, name), content);
        File.WriteAllText(Path.Combine(ReadInstaller.Windows, "INF", "oem" + number + ".inf"), content);
        File.WriteAllText(Path.Combine(ReadInstaller.Windows, "INF", "oem" + number + ".pnf"), Path.Combine(staged, name));
    }
}
