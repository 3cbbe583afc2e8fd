/*
 * Confirms that a driver file carries a Microsoft hardware compatibility signature, then lists the
 * published copies of a driver package already in the local driver store. VerifyPublisher asks
 * WinTrust to verify the file and keeps the verification state open so it can read the signing
 * certificate. FindPublishedPackages walks the published oem INF files in the Windows INF folder
 * and resolves each one to its driver store path. It keeps those whose stored file name and INF
 * version match the package, and throws when a match has content different from the packaged INF.
 */
using System; using System.Collections.Generic; using System.Web.Script.Serialization;
using Microsoft.Win32; using System.IO;
using System.IO.Compression; using System.Linq; using System.Runtime.InteropServices;
using System.Text; using System.Security.Cryptography; using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel; using System.ServiceProcess; using System.Management;
using System.Net; using System.Threading;

internal static class WindowsDriverPackage {
 const string HardwarePublisher="Microsoft Windows Hardware Compatibility Publisher";
 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct TrustFile {
  internal uint Size; [MarshalAs(UnmanagedType.LPWStr)] internal string Path;
  internal IntPtr File; internal IntPtr Subject;
 }
 [StructLayout(LayoutKind.Sequential)] struct TrustData {
  internal uint Size; internal IntPtr Policy; internal IntPtr Client; internal uint Ui;
  internal uint Revocation; internal uint Choice; internal IntPtr File; internal uint StateAction;
  internal IntPtr StateData; internal IntPtr Url; internal uint Flags; internal uint UiContext;
  internal IntPtr SignatureSettings;
 }
 [StructLayout(LayoutKind.Sequential)] struct ProviderCert { internal uint Size; internal IntPtr Context; }
 [StructLayout(LayoutKind.Sequential)] struct CertContext { internal uint EncodingType; internal IntPtr Encoded; internal uint Length; }
 [DllImport("wintrust.dll", CallingConvention=CallingConvention.StdCall)]
 static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data);
 [DllImport("wintrust.dll")] static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);
 [DllImport("wintrust.dll")]
 static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr data,uint signer,[MarshalAs(UnmanagedType.Bool)]bool counterSigner,uint index);
 [DllImport("wintrust.dll")] static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer,uint index);
 [DllImport("setupapi.dll",CharSet=CharSet.Unicode,SetLastError=true)]
 static extern bool SetupGetInfDriverStoreLocation
  (string filename,IntPtr platform,string locale,StringBuilder store,int size,out int required);

 /// <summary>
 /// Throws on any nonzero WinVerifyTrust status; it returns normally only when the first signer's
 /// first certificate has a simple name ordinally equal to HardwarePublisher, and every other
 /// outcome throws.
 /// </summary>
 internal static void VerifyPublisher(string path) {
  Guid action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
  var file=new TrustFile{Size=(uint)Marshal.SizeOf(typeof(TrustFile)),Path=path};
  // TrustData refers to the file info by pointer, so the struct is copied into unmanaged memory;
  // the finally block frees it after DestroyStructure releases the marshalled path string.
  IntPtr ptr=Marshal.AllocHGlobal((int)file.Size); Marshal.StructureToPtr(file,ptr,false);
  // Choice=1 selects the file info, and StateAction=1 keeps the verification state so the signer
  // chain can still be read after the call returns.
  var data=new TrustData{Size=(uint)Marshal.SizeOf(typeof(TrustData)),Ui=2,
   Choice=1,File=ptr,StateAction=1};
  try {
   int status=WinVerifyTrust(new IntPtr(-1),ref action,ref data);
   if(status!=0) throw new InvalidDataException("Windows could not verify the signature of "
    +Path.GetFileName(path)+" (0x"+status.ToString("X8")+").");
   IntPtr provider=WTHelperProvDataFromStateData(data.StateData);
   // Each lookup runs only when the previous one returned a pointer, so a missing provider, signer
   // or certificate falls through to the exception below.
   IntPtr signer=provider==IntPtr.Zero?IntPtr.Zero:WTHelperGetProvSignerFromChain(provider,0,false,0);
   IntPtr certPtr=signer==IntPtr.Zero?IntPtr.Zero:WTHelperGetProvCertFromChain(signer,0);
   if(certPtr!=IntPtr.Zero) {
    var providerCert=(ProviderCert)Marshal.PtrToStructure(certPtr,typeof(ProviderCert));
    // The certificate is built from the CERT_CONTEXT's encoded bytes, the same certificate that
    // the native handle wraps.
    var context=(CertContext)Marshal.PtrToStructure(providerCert.Context,typeof(CertContext));
    var encoded=new byte[context.Length]; Marshal.Copy(context.Encoded,encoded,0,encoded.Length);
    using(var cert=new X509Certificate2(encoded))
     if(string.Equals(cert.GetNameInfo(X509NameType.SimpleName,false),
      HardwarePublisher,StringComparison.Ordinal)) return;
   }
   throw new InvalidDataException("The driver package requires a Microsoft Windows Hardware"
    +" Compatibility Publisher signature: "+Path.GetFileName(path));
  } finally {
   // StateAction=2 releases the retained state after success, failure or the early return, and
   // this runs before ptr is freed because data.File still points to it.
   data.StateAction=2; WinVerifyTrust(new IntPtr(-1),ref action,ref data);
   Marshal.DestroyStructure(ptr,typeof(TrustFile)); Marshal.FreeHGlobal(ptr);
  }
 }

 /// <summary>
 /// Returns published names such as oem12.inf, or an empty list when no copy matches originalName
 /// and version.
 /// </summary>
 internal static IList<string> FindPublishedPackages
  (string originalName,Version version,string packagedInf) {
  var result=new List<string>();
  string folder=Path.Combine(ReadInstaller.Windows,"INF");
  foreach(string candidate in Directory.EnumerateFiles(folder,"oem*.inf")) {
   string observed=Path.GetFileName(candidate);
   // The wildcard also accepts names like oemabc.inf; the anchored pattern keeps only oem, digits
   // and .inf.
   if(!System.Text.RegularExpressions.Regex.IsMatch
    (observed,@"\Aoem[0-9]+\.inf\z",
     System.Text.RegularExpressions.RegexOptions.IgnoreCase |
     System.Text.RegularExpressions.RegexOptions.CultureInvariant)) continue;
   // The capacity of 32768 characters leaves room for long driver store paths.
   var store=new StringBuilder(32768); int required;
   if(!SetupGetInfDriverStoreLocation(candidate,IntPtr.Zero,null,store,store.Capacity,out required)) {
    int err=Marshal.GetLastWin32Error();
    // A lookup failure skips unrelated INFs but is fatal when the failing INF is the packaged one,
    // as judged by SameFile.
    if(ReadInstaller.SameFile(candidate,packagedInf))
     throw new Win32Exception(err,"Could not resolve the Driver Store path for "+observed);
    continue;
   }
   string repository=store.ToString();
   if(!string.Equals(Path.GetFileName(repository),originalName,StringComparison.OrdinalIgnoreCase))
    continue;
   if(ReadInstaller.InfVersion(File.ReadAllText(repository))!=version) continue;
   // A copy that matches by name and version but not by content stops the whole search instead of
   // being skipped.
   if(!ReadInstaller.SameFile(repository,packagedInf))
    throw new InvalidDataException("The Driver Store INF differs from this READ package: "+observed);
   result.Add(observed);
  }
  return result;
 }
}
