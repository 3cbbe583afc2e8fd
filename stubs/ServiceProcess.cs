// Stand-in for Windows' service manager, as System.ServiceProcess.dll: a kernel driver service
// runs while a device under Enum\ROOT names it or a keyboard or mouse class lists it in
// UpperFilters. Only the members Setup.exe and the stand-in helper call.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

[assembly: AssemblyVersion("4.0.0.0")]
namespace System.ServiceProcess {
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }
    public class ServiceController : IDisposable {
        readonly string name;
        public ServiceController(string name) { this.name = name; }
        public ServiceControllerStatus Status {
            get {
                using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
                    if (service == null) throw new InvalidOperationException("Cannot open " + name + " service on computer '.'.", new Win32Exception(1060));
                // Status here is only Running or Stopped and is derived from registry entries; the
                // library asks the service control manager, which can also report pending and
                // paused states.
                return NamedByDevice() || ListedAsClassFilter() ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }
        bool NamedByDevice() {
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\ROOT"))
                return root != null && root.GetSubKeyNames().Any(device => {
                    using (RegistryKey key = root.OpenSubKey(device))
                        return key.GetSubKeyNames().Any(instance => {
                            using (RegistryKey entry = key.OpenSubKey(instance)) return string.Equals(entry.GetValue("Service") as string, name, StringComparison.OrdinalIgnoreCase);
                        });
                });
        }
        bool ListedAsClassFilter() {
            foreach (string guid in new[] { "{4D36E96B-E325-11CE-BFC1-08002BE10318}", "{4D36E96F-E325-11CE-BFC1-08002BE10318}" })
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + guid)) {
                    var filters = key == null ? null : key.GetValue("UpperFilters") as string[];
                    if (filters != null && filters.Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
                }
            return false;
        }
        public void Dispose() { }
    }
}
