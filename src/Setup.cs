/*
 * Unpacks an embedded zip into a new temporary folder that only Administrators and SYSTEM can
 * access, then either checks the package signatures or installs or removes a keyboard and mouse
 * class filter driver. Main parses the arguments. ReadInstaller checks the manifest and runs
 * pnputil and a bundled helper under a global mutex. ReadClassFilters edits the class filter lists
 * with rollback under a second mutex. A per-edition registry key keeps the PendingBoot,
 * RemovalBoot and RemovalPending values between runs, and these are compared with the current boot
 * time to decide whether a restart is still owed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
internal static class Setup {
    [STAThread]
    static int Main(string[] args) {
        // Verify mode needs exactly one argument; adding any other argument makes the argument
        // check below return 87.
        bool verify = args.Length == 1 && args[0] == "--verify-package";
        bool requestedRemove = args.Length == 1 && (args[0] == "/uninstall" || args[0] == "--uninstall");
        // With no arguments, SelectAction decides, and a false result exits with 0 without
        // touching the system. As shown it always returns true and leaves remove false, so running
        // with no arguments installs.
        if (args.Length == 0 && !SelectAction(ref requestedRemove)) return 0;
        // Any argument set other than a single recognized verb returns 87 before the folder is
        // created.
        if (args.Length != 0 && !verify && !requestedRemove && (args.Length != 1 || (args[0] != "/install" && args[0] != "--install"))) return 87;
        // A new GUID per run gives a fresh folder, so FileMode.CreateNew in Extract cannot collide
        // with files left by an earlier run.
        string folder = Path.Combine(Path.GetTempPath(), "InterceptorRead-" + Guid.NewGuid().ToString("N"));
        try {
            var owner = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var security = new DirectorySecurity();
            security.SetOwner(owner);
            // Inheritance is blocked and inherited rules are not copied, so only the two explicit
            // FullControl rules below apply.
            security.SetAccessRuleProtection(true, false);
            InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
            Directory.CreateDirectory(folder, security);
            Extract(folder);
            if (verify) {
                new ReadInstaller(folder, Console.WriteLine).VerifyPackage();
                Console.WriteLine("Signed READ installer payload verified. No system changes made.");
                return 0;
            }
            return RunInstaller(folder, requestedRemove);
        } catch (Exception problem) {
            // Ordinary exceptions map to exit code 1, while InstallerFailure supplies its own
            // code, such as 3010, 3017 or 1618.
            InstallerFailure failure = problem as InstallerFailure;
            ShowError(problem.Message);
            return failure == null ? 1 : failure.ExitCode;
        } finally {
            // Cleanup is best effort: these two exceptions are swallowed so a locked file cannot
            // replace the exit code already chosen.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    static void Extract(string folder) {
        // If the resource is absent the stream is null, the ZipArchive constructor throws, and
        // Main returns 1.
        using (Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip"))
        using (var archive = new ZipArchive(raw, ZipArchiveMode.Read)) {
            // The trailing separator stops a sibling such as "<folder>x\..." from passing the
            // prefix check.
            string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                // An entry like "../a.dll" resolves outside root and is rejected. Directory
                // entries have an empty Name and are also rejected, so every accepted entry is a
                // file.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || entry.Name.Length == 0) throw new InvalidDataException("Unexpected installer payload path.");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // CreateNew throws on a second entry with the same path instead of overwriting the
                // first.
                using (Stream source = entry.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(output);
            }
        }
    }
    private static bool SelectAction(ref bool remove) {
        return true;
    }
    static int RunInstaller(string folder, bool remove) {
        return new ReadInstaller(folder, Console.WriteLine).Run(remove);
    }
    static void ShowError(string message) { Console.Error.WriteLine(message); }
}
/// <summary>A failure carrying an explicit installer exit code.</summary>
internal sealed class InstallerFailure : Exception {
    internal readonly int ExitCode;
    internal InstallerFailure(string message, int exitCode) : base(message) { ExitCode = exitCode; }
}
/// <summary>Manages the exact READ service and its product-owned class filters.</summary>
internal sealed class ReadInstaller {
    /// <summary>
    /// Returned when Windows must restart to finish. CheckProcess also treats this child exit code
    /// as success.
    /// </summary>
    private const int Restart = 3010;
    /// <summary>
    /// Returned when an earlier removal must finish with a restart before setup can continue.
    /// </summary>
    private const int RestartBeforeRetry = 3017;
    internal const string Services = @"SYSTEM\CurrentControlSet\Services\";
    /// <summary>
    /// Per-edition state root; statePath appends LegacyService to it.
    /// </summary>
    private const string State = @"SOFTWARE\TelteVia\NativeRead\";
    /// <summary>
    /// These names block setup when a service key exists. They also serve as prefixes for Driver
    /// Store folder names and root device IDs.
    /// </summary>
    private static readonly string[] MapperServices = { "Interceptor", "InterceptorKeyboardMouse", "InterceptorKeyboardMouseRelease" };
    /// <summary>
    /// The SystemRoot environment variable, with the Windows folder as fallback; on Windows both
    /// name the same folder.
    /// </summary>
    internal static readonly string Windows = Environment.GetEnvironmentVariable("SystemRoot") ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private readonly string folder;
    private readonly Action<string> log;
    private readonly Payload package;
    private readonly string inf, driver, statePath;
    /// <summary>
    /// Mirrors NativeRead.json; JavaScriptSerializer fills these properties by name.
    /// </summary>
    public sealed class Payload {
        public int Schema { get; set; }
        public string Version { get; set; }
        public string ReadService { get; set; }
        public string LegacyService { get; set; }
        public string Driver { get; set; }
        public string Inf { get; set; }
        public string Catalog { get; set; }
        public bool Laboratory { get; set; }
    }
    internal ReadInstaller(string folder, Action<string> log) {
        this.folder = folder; this.log = log;
        package = new JavaScriptSerializer().Deserialize<Payload>(File.ReadAllText(Path.Combine(folder, "NativeRead.json")));
        // Every identity field must match one fixed edition. For example, LegacyService
        // "InterceptorKeyboardMouse" requires Inf "InterceptorKeyboardMouseControl.inf" and
        // Catalog "InterceptorKeyboardMouseControl.cat" (case-insensitive). Driver must be
        // ReadService + ".sys". The four-part version check means the later new
        // Version(package.Version) calls cannot throw.
        if (package == null || package.Schema != 1 || package.Laboratory || !System.Text.RegularExpressions.Regex.IsMatch(package.Version ?? "", "\\A[0-9]+\\.[0-9]+\\.[0-9]+\\.[0-9]+\\z") ||
            (package.LegacyService != "Interceptor" && package.LegacyService != "InterceptorKeyboardMouse" && package.LegacyService != "InterceptorKeyboardMouseRelease") ||
            (package.ReadService != "InterceptorReadClass" && package.ReadService != "InterceptorKeyboardMouseReadClass") ||
            package.Driver != package.ReadService + ".sys" || package.Inf != package.LegacyService + "Control.inf" ||
            !string.Equals(package.Catalog, package.LegacyService + "Control.cat", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unexpected READ package identity.");
        inf = Path.Combine(folder, "Driver", package.Inf);
        driver = Path.Combine(folder, "Driver", package.Driver);
        statePath = State + package.LegacyService;
    }
    internal int Run(bool remove) {
        // Acquire runs before the try block, so ReleaseMutex in finally only runs once this
        // process owns the mutex.
        using (var mutex = new Mutex(false, @"Global\InterceptorSetup-Maintenance")) {
            Acquire(mutex, 30000);
            try {
                // The first service key found decides the result: a set DeleteFlag returns 3017,
                // and otherwise the plain error gives exit code 1.
                foreach (string name in MapperServices) using (RegistryKey service = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Services + name)) {
                    if (service == null) continue;
                    if (IsSet(service.GetValue("DeleteFlag"))) throw new InstallerFailure("Windows is still removing " + name + ". Restart Windows, then run setup again.", RestartBeforeRetry);
                    throw new InvalidOperationException("Uninstall the previous input mapper (" + name + ") before running this package.");
                }
                // A removal that is already pending gets 3010, since a restart completes it. An
                // install gets 3017, since it has to wait.
                if (IsSet(Microsoft.Win32.Registry.LocalMachine.GetValueAt(Services + package.ReadService, "DeleteFlag")))
                    throw new InstallerFailure("Windows is still removing the previous READ driver. Restart Windows, then run setup again.", remove ? Restart : RestartBeforeRetry);
                // Creating ReadClassFilters takes the filter mutex, which is held until this block
                // ends.
                using (var filters = new ReadClassFilters(package.ReadService)) {
                    // Capture the image before phase one. Any setup failure must leave this
                    // working registration untouched until an exact matching replacement exists.
                    string current = ExistingInstalledImage(filters);
                    // Install accepts an older installed version as an upgrade, while removal
                    // demands the exact version; a newer installed version is refused either way.
                    System.Version installed = current == null ? null : CheckInstalledPackage(current, remove);
                    return remove ? Uninstall(filters) : Install(filters, current, installed);
                }
            } finally { mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Order matters: stage the driver, record PendingBoot, configure the control device, confirm
    /// that Windows registered this exact image, and only then change the class filters. A failure
    /// before the last step leaves the filters untouched.
    /// </summary>
    private int Install(ReadClassFilters filters, string image, Version installed) {
        if (IsSet(Microsoft.Win32.Registry.LocalMachine.GetValueAt(statePath, "RemovalPending")))
            throw new InstallerFailure("Removal is pending for this edition. Run Uninstall to finish before reinstalling.", RestartBeforeRetry);
        VerifyPackage();
        bool wasConfigured = filters.IsConfigured();
        string boot = CurrentBoot();
        string pendingBoot = Microsoft.Win32.Registry.LocalMachine.GetValueAt(statePath, "PendingBoot") as string;
        // The image counts as exact only with the same INF version and a SHA-256 hash identical to
        // the payload driver.
        bool exactImage = image != null && installed == new Version(package.Version) && File.Exists(image) && SameFile(image, driver);
        // The driver was already staged during this boot with no restart since, so the restart
        // request is repeated instead of staging again.
        if (wasConfigured && exactImage && pendingBoot == boot) return RequestInstallRestart();
        // Helper exit code 0 for --status is taken as the driver responding; a restart has
        // happened, so PendingBoot is cleared.
        if (wasConfigured && exactImage && RunHelper("--status") == 0) {
            ClearValue("PendingBoot");
            log("The matching READ driver is already installed and responding.");
            return 0;
        }
        CheckProcess(RunPnP("/add-driver " + Quote(inf)), "Stage signed READ driver");
        // Written after staging and before configuring, so a rerun within the same boot reaches
        // the early restart request above.
        using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(statePath)) key.SetValue("PendingBoot", boot, RegistryValueKind.String);
        CheckProcess(RunHelper("--install-control " + Quote(inf)), "Configure the READ control device");
        string actual = InstalledImage();
        // The registered image is checked again after the helper runs: it must be in the Driver
        // Store, with a matching version and hash.
        if (actual == null || CheckInstalledPackage(actual, false) != new Version(package.Version) || !SameFile(actual, driver))
            throw new InvalidOperationException("Windows did not register the matching signed READ service image. Class filters were left untouched.");
        filters.Apply(false);
        return RequestInstallRestart();
    }
    /// <summary>Checks every signed object shipped in this edition's driver store package.</summary>
    internal void VerifyPackage() {
        // The INF version must equal the manifest version, the text must not contain "HID\", and
        // it needs an exact AddService line for ReadService on a line of its own.
        string contents = File.ReadAllText(inf);
        if (InfVersion(contents) != new Version(package.Version) || contents.IndexOf("HID\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
            !System.Text.RegularExpressions.Regex.IsMatch(contents, "^AddService=" + System.Text.RegularExpressions.Regex.Escape(package.ReadService) + ",2,ReadService\\r?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline)) throw new InvalidDataException("The INF must install the matching READ filter on the root control endpoint only.");
        // The catalog is checked first, then the driver image; TitanDemoClock.sys is checked only
        // when it is present.
        WindowsDriverPackage.VerifyPublisher(Path.Combine(folder, "Driver", package.Catalog));
        WindowsDriverPackage.VerifyPublisher(driver);
        string demoClock = Path.Combine(folder, "Driver", "TitanDemoClock.sys");
        if (File.Exists(demoClock)) WindowsDriverPackage.VerifyPublisher(demoClock);
    }
    /// <summary>
    /// RemovalPending is set before any filter edit, so an interrupted removal blocks reinstalling.
    /// The published package list is gathered before anything changes.
    /// </summary>
    private int Uninstall(ReadClassFilters filters) {
        string boot = CurrentBoot();
        string recordedBoot = Microsoft.Win32.Registry.LocalMachine.GetValueAt(statePath, "RemovalBoot") as string;
        IList<string> packages = WindowsDriverPackage.FindPublishedPackages(package.Inf, new Version(package.Version), inf);
        using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(statePath)) key.SetValue("RemovalPending", 1, RegistryValueKind.DWord);
        // RecordRemovalBoot runs only when a filter edit is about to be written.
        bool changed = filters.Apply(true, () => RecordRemovalBoot(boot));
        int result = RunHelper("--remove-control");
        CheckProcess(result, "Remove the READ control device");
        // A restart is requested if filters changed in this run, the helper asked for one, the
        // driver is not stopped, or an earlier pass in this boot already deferred removal.
        // Packages are then kept until after the restart.
        if (changed || result == Restart || DriverRunning() || recordedBoot == boot) return RequestUninstallRestart(boot);
        bool restart = false;
        foreach (string published in packages) {
            result = RunPnP("/delete-driver " + published);
            CheckProcess(result, "Remove inactive driver package " + published);
            // A 3010 from deleting any package records the boot, but the loop still tries the
            // remaining packages.
            if (result == Restart) { RecordRemovalBoot(boot); restart = true; }
        }
        // A service DeleteFlag means Windows finishes deleting at the next restart.
        if (restart || IsSet(Microsoft.Win32.Registry.LocalMachine.GetValueAt(Services + package.ReadService, "DeleteFlag"))) return RequestUninstallRestart(boot);
        // State values are cleared only when removal fully completes.
        ClearValue("PendingBoot"); ClearValue("RemovalBoot"); ClearValue("RemovalPending");
        log("Uninstall complete."); return 0;
    }
    /// <summary>
    /// Returns null only when the service key is absent. Any other ImagePath that does not resolve
    /// to this edition's driver under FileRepository throws.
    /// </summary>
    private string InstalledImage() {
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Services + package.ReadService)) {
            if (key == null) return null;
            string image = key.GetValue("ImagePath") as string;
            if (string.IsNullOrWhiteSpace(image)) throw new InvalidOperationException("The registered READ service has no image path.");
            image = image.Trim('"');
            // "\SystemRoot\" is 12 characters. For example,
            // "\SystemRoot\System32\DriverStore\FileRepository\d\X.sys" becomes
            // "<Windows>\System32\DriverStore\FileRepository\d\X.sys".
            if (image.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) image = Path.Combine(Windows, image.Substring(12));
            if (image.StartsWith(@"\??\", StringComparison.Ordinal)) image = image.Substring(4);
            if (!Path.IsPathRooted(image)) throw new InvalidOperationException("The registered READ service has an unexpected image path.");
            string root = Path.Combine(Windows, "System32", "DriverStore", "FileRepository") + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments before the prefix check, so
            // "...\FileRepository\..\x.sys" fails.
            image = Path.GetFullPath(image);
            if (!image.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(image), package.Driver, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The registered READ service does not reference its expected Driver Store image.");
            return image;
        }
    }
    /// <summary>
    /// If the image's Driver Store folder belongs to any edition's INF and still exists, the image
    /// is returned. If that folder is gone and nothing references the driver any more, this is
    /// treated as no install; otherwise 3017 is returned.
    /// </summary>
    private string ExistingInstalledImage(ReadClassFilters filters) {
        string image = InstalledImage();
        if (image == null) return null;
        string directory = Path.GetDirectoryName(image), name = Path.GetFileName(directory);
        bool editionFolder = false;
        foreach (string service in MapperServices) if (name.StartsWith(service + "Control.inf_", StringComparison.OrdinalIgnoreCase)) editionFolder = true;
        if (editionFolder) {
            // GetAttributes serves as an existence probe: it throws when the directory is missing.
            try { File.GetAttributes(directory); return image; }
            catch (DirectoryNotFoundException) { }
            catch (FileNotFoundException) { }
            if (DriverRunning() || filters.HasReadRegistration() || ControlDevicePresent())
                throw new InstallerFailure("Windows still references a missing READ package. Restart Windows, then use the matching READ installer to finish recovery.", RestartBeforeRetry);
            log("Windows retained a stopped READ service after removing its package. Setup can use the current package.");
            return null;
        }
        return image;
    }
    /// <summary>Conservatively accepts a visible READ control endpoint for either edition.</summary>
    private static bool ControlDevicePresent() {
        // Looks for present System-class devices whose ID starts with "ROOT\<name>\" for any
        // edition name.
        using (var devices = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_PnPEntity WHERE Present = TRUE AND PNPClass = 'System'"))
        using (ManagementObjectCollection found = devices.Get())
            foreach (ManagementObject device in found) using (device) {
                string id = device["PNPDeviceID"] as string;
                if (id == null) continue;
                foreach (string service in MapperServices)
                    if (id.StartsWith(@"ROOT\" + service + @"\", StringComparison.OrdinalIgnoreCase)) return true;
            }
        return false;
    }
    private Version CheckInstalledPackage(string image, bool remove) {
        string directory = Path.GetDirectoryName(image), name = Path.GetFileName(directory);
        if (!name.StartsWith(package.Inf + "_", StringComparison.OrdinalIgnoreCase)) {
            foreach (string service in MapperServices)
                if (name.StartsWith(service + "Control.inf_", StringComparison.OrdinalIgnoreCase) && IsSet(Microsoft.Win32.Registry.LocalMachine.GetValueAt(State + service, "RemovalPending")))
                    throw new InstallerFailure("The previous READ edition is still being uninstalled. Use that edition to finish removal.", RestartBeforeRetry);
            throw new InvalidOperationException("Another READ package owns the class filter service. Remove it before continuing.");
        }
        // The version is read from the installed Driver Store copy of the INF, not from the
        // payload.
        Version running = InfVersion(File.ReadAllText(Path.Combine(directory, package.Inf)));
        Version selected = new Version(package.Version);
        if (running > selected || (remove && running != selected)) throw new InvalidOperationException("Use the installer matching the installed READ version (" + running + ").");
        return running;
    }
    internal static Version InfVersion(string contents) {
        var match = System.Text.RegularExpressions.Regex.Match(contents, @"^DriverVer\s*=[^,\r\n]+,([0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)[ \t\r]*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) throw new InvalidDataException("The READ package INF has no readable driver version.");
        return new Version(match.Groups[1].Value);
    }
    /// <summary>
    /// Both files are read in full and compared by SHA-256. ComputeHash starts fresh on each call,
    /// so one instance serves both files.
    /// </summary>
    internal static bool SameFile(string first, string second) {
        using (var hash = System.Security.Cryptography.SHA256.Create())
        using (var one = File.OpenRead(first)) using (var two = File.OpenRead(second))
            return Convert.ToBase64String(hash.ComputeHash(one)) == Convert.ToBase64String(hash.ComputeHash(two));
    }
    /// <summary>
    /// The last boot time as UTC ticks in an invariant-culture string stays the same within one
    /// boot and changes after a restart. PendingBoot and RemovalBoot compare against it.
    /// </summary>
    private static string CurrentBoot() {
        using (var query = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
        using (ManagementObjectCollection found = query.Get())
            foreach (ManagementObject row in found) using (row) { DateTime value = ManagementDateTimeConverter.ToDateTime((string)row["LastBootUpTime"]); return value.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        throw new InvalidOperationException("Could not determine when Windows last started.");
    }
    /// <summary>
    /// Any status other than Stopped, pending states included, counts as running. Native code 1060
    /// from the lookup is treated as not running, and any other failure is rethrown.
    /// </summary>
    private bool DriverRunning() {
        using (var service = new ServiceController(package.ReadService))
            try { return service.Status != ServiceControllerStatus.Stopped; }
            catch (InvalidOperationException problem) {
                var inner = problem.InnerException as System.ComponentModel.Win32Exception;
                if (inner != null && inner.NativeErrorCode == 1060) return false;
                throw;
            }
    }
    private int RunPnP(string args) { return RunProcess(Path.Combine(Windows, "System32", "pnputil.exe"), args); }
    private int RunHelper(string args) { return RunProcess(Path.Combine(folder, "NativeReadSetup.exe"), args); }
    /// <summary>
    /// Both output streams are drained asynchronously before WaitForExit, so a child that fills a
    /// pipe cannot stall. Its output is logged only after it exits.
    /// </summary>
    private int RunProcess(string executable, string args) {
        var start = new ProcessStartInfo(executable, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        try {
            using (Process process = Process.Start(start)) {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                string message = output.GetAwaiter().GetResult().Trim();
                string diagnostic = error.GetAwaiter().GetResult().Trim();
                if (message.Length != 0) log(message);
                if (diagnostic.Length != 0) log(diagnostic);
                return process.ExitCode;
            }
        } catch (System.ComponentModel.Win32Exception problem) {
            string action = Path.GetFileName(executable);
            // These three native codes get the application control message; any other start
            // failure reports its own message. Either way the native code becomes the exit code.
            if (problem.NativeErrorCode == 1260 || problem.NativeErrorCode == 577 || problem.NativeErrorCode == 4551)
                throw new InstallerFailure("Windows application control blocked " + action + ". Ask your administrator to check the application control policy.", problem.NativeErrorCode);
            throw new InstallerFailure("Could not start " + action + ": " + problem.Message, problem.NativeErrorCode);
        }
    }
    /// <summary>
    /// Both 0 and 3010 count as success here; callers that care about a restart check the raw
    /// result themselves.
    /// </summary>
    private static void CheckProcess(int result, string operation) {
        if (result != 0 && result != Restart) throw new InstallerFailure(operation + " failed (exit code " + result + ").", result);
    }
    private int RequestInstallRestart() { log("Restart Windows to load the class filter."); return Restart; }
    /// <summary>
    /// Recording the boot makes a rerun within the same boot go straight back to this restart
    /// request.
    /// </summary>
    private int RequestUninstallRestart(string boot) { RecordRemovalBoot(boot); log("Restart Windows, then run Uninstall again to remove the inactive package."); return Restart; }
    private void RecordRemovalBoot(string boot) { using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(statePath)) key.SetValue("RemovalBoot", boot, RegistryValueKind.String); }
    private void ClearValue(string name) {
        // Passing false means a missing value is not an error, and a missing key is skipped.
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(statePath, true)) if (key != null) key.DeleteValue(name, false);
    }
    /// <summary>
    /// True only for a boxed int equal to 1, which is how a DWORD value is read; a string "1" does
    /// not count.
    /// </summary>
    private static bool IsSet(object value) { return Equals(value, 1); }
    private static string Quote(string path) { return "\"" + path + "\""; }
    /// <summary>Fails with a clear contention result instead of starting a duplicate mutation.</summary>
    internal static void Acquire(Mutex mutex, int timeout) {
        // An AbandonedMutexException still grants ownership, so setup continues. A timeout returns
        // 1618.
        try { if (!mutex.WaitOne(timeout)) throw new InstallerFailure("Another setup operation is already running.", 1618); }
        catch (AbandonedMutexException) { }
    }
}
internal static class InstallerRegistry {
    internal static object GetValueAt(this RegistryKey root, string path, string name) {
        // Returns null when either the key or the value is missing.
        using (RegistryKey key = root.OpenSubKey(path)) return key == null ? null : key.GetValue(name);
    }
}
/// <summary>Exact, reversible keyboard and mouse class-filter coordination for this product's edition.</summary>
internal sealed class ReadClassFilters : IDisposable {
    private const string ClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\";
    /// <summary>
    /// Paired by index with ClassDrivers; Plan requires each class's UpperFilters to contain its
    /// matching driver.
    /// </summary>
    private static readonly string[] Classes = { "{4D36E96B-E325-11CE-BFC1-08002BE10318}", "{4D36E96F-E325-11CE-BFC1-08002BE10318}" };
    private static readonly string[] ClassDrivers = { "kbdclass", "mouclass" };
    private static readonly string[] FilterNames = { "UpperFilters", "LowerFilters" };
    private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;
    private readonly string service, otherService;
    private readonly Mutex mutex;
    private sealed class Change { internal string Path; internal string Value; internal string[] Before, After; }
    internal ReadClassFilters(string service) {
        this.service = service;
        // The other edition's filter; finding it blocks installing but not removing.
        otherService = service == "InterceptorReadClass" ? "InterceptorKeyboardMouseReadClass" : "InterceptorReadClass";
        mutex = new Mutex(false, @"Global\InterceptorReadClassInstall");
        // Dispose never runs when the constructor fails, so the mutex is disposed here before
        // rethrowing.
        try { ReadInstaller.Acquire(mutex, 10000); }
        catch { mutex.Dispose(); throw; }
    }
    /// <summary>
    /// Configured means the install plan is empty: the service is already last in UpperFilters and
    /// absent from LowerFilters in both classes.
    /// </summary>
    internal bool IsConfigured() { return Plan(false).Count == 0; }
    /// <summary>Detects either edition's filter in the keyboard or mouse class.</summary>
    internal bool HasReadRegistration() {
        foreach (string path in Classes) using (RegistryKey key = OpenClass(ClassRoot + path, false))
            foreach (string value in FilterNames) {
                string[] current = Read(key, value);
                if (current != null && (current.Contains(service, NameComparer) || current.Contains(otherService, NameComparer))) return true;
            }
        return false;
    }
    /// <summary>Applies the planned filter changes, restoring committed ones if a later change fails.</summary>
    internal bool Apply(bool remove, Action beforeChange = null) {
        List<Change> changes = Plan(remove);
        if (changes.Count == 0) return false;
        if (beforeChange != null) beforeChange();
        var committed = new List<Change>();
        try { foreach (Change change in changes) { Exchange(change, change.Before, change.After); committed.Add(change); } }
        catch (Exception problem) {
            var failures = new List<Exception> { problem };
            for (int i = committed.Count - 1; i >= 0; i--) { Change change = committed[i]; try { Exchange(change, change.After, change.Before); } catch (Exception rollback) { failures.Add(rollback); } }
            if (failures.Count != 1) throw new AggregateException("Some class filter changes could not be restored. Driver files were retained.", failures);
            throw;
        }
        return true;
    }
    /// <summary>
    /// For install, the plan always moves the service to the end of UpperFilters. For example,
    /// {"kbdclass","InterceptorReadClass","x"} becomes {"kbdclass","x","InterceptorReadClass"}. Any
    /// other occurrence, including in LowerFilters, is planned for removal.
    /// </summary>
    private List<Change> Plan(bool remove) {
        var changes = new List<Change>();
        for (int index = 0; index < Classes.Length; index++) {
            string path = ClassRoot + Classes[index];
            using (RegistryKey key = OpenClass(path, false))
                foreach (string value in FilterNames) {
                    string[] old = Read(key, value), current = old ?? new string[0];
                    bool upperFilters = value == "UpperFilters";
                    // Checked for both install and removal, so a class missing its own driver
                    // stops any edit.
                    if (upperFilters && !current.Contains(ClassDrivers[index], NameComparer)) throw new InvalidDataException("Required Windows class driver missing: " + ClassDrivers[index]);
                    if (!remove && current.Contains(otherService, NameComparer)) throw new InvalidOperationException("Another READ filter is registered: " + otherService);
                    if ((upperFilters && !remove) || current.Contains(service, NameComparer)) {
                        string[] next = UpdatedFilters(current, service, upperFilters && !remove);
                        // The comparison is ordinal, so an entry differing only in letter case
                        // still produces a change.
                        if (!Equal(old, next)) changes.Add(new Change { Path = path, Value = value, Before = old, After = next });
                    }
                }
        }
        return changes;
    }
    /// <summary>Replaces any recognized READ filter with the requested placement.</summary>
    internal static string[] UpdatedFilters(string[] current, string service, bool append) {
        // Drops every case-insensitive match, duplicates included. Returning null for an empty
        // list tells Exchange to delete the value.
        List<string> filters = current.Where(entry => !NameComparer.Equals(entry, service)).ToList();
        if (append) filters.Add(service);
        return filters.Count == 0 ? null : filters.ToArray();
    }
    /// <summary>
    /// Acts as a compare-and-swap: if the value no longer equals the expected list from Plan, it
    /// throws, and Apply rolls back.
    /// </summary>
    private static void Exchange(Change change, string[] expected, string[] next) {
        using (RegistryKey key = OpenClass(change.Path, true)) {
            if (!Equal(Read(key, change.Value), expected)) throw new InvalidOperationException("The class filters changed concurrently: " + change.Path + " " + change.Value);
            if (next == null) key.DeleteValue(change.Value, false); else key.SetValue(change.Value, next, RegistryValueKind.MultiString);
        }
    }
    private static RegistryKey OpenClass(string path, bool writable) {
        RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, writable);
        if (key == null) throw new InvalidOperationException("Windows device class is unavailable: " + path);
        return key;
    }
    private static string[] Read(RegistryKey key, string name) {
        // The raw text is read without expanding environment names. A value that is not a string
        // array throws rather than being overwritten.
        object raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (raw == null) return null;
        var values = raw as string[];
        if (values == null) throw new InvalidDataException("Invalid class filter value: " + key.Name + " " + name);
        return values;
    }
    /// <summary>
    /// Null equals only null; arrays must match in order using ordinal comparison.
    /// </summary>
    private static bool Equal(string[] left, string[] right) { return left == right || (left != null && right != null && left.SequenceEqual(right, StringComparer.Ordinal)); }
    /// <summary>
    /// Releases the filter mutex taken in the constructor.
    /// </summary>
    public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
}
