using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PelnoNix.Security;

// Reparse points are rejected with a link count of exactly one.
// Windows ACLs are set: SYSTEM/admin full, one canonical SID read only.
// Temporary backup files get fresh protected ACLs after creation.
public static class CredentialFiles
{
    [StructLayout(LayoutKind.Sequential)]
    struct SecurityAttributes
    {
        public int Length;
        public IntPtr Descriptor;
        public int Inherit;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct FileInfoNative
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    const uint ReadControl = 0x00020000, WriteDac = 0x00040000, WriteOwner = 0x00080000, OpenReparsePoint = 0x00200000, ReparsePoint = 0x00000400;
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision, out IntPtr descriptor, out uint size);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool SetKernelObjectSecurity(Microsoft.Win32.SafeHandles.SafeFileHandle handle, uint information, IntPtr descriptor);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool LookupAccountSid(string system, byte[] sid, System.Text.StringBuilder name, ref uint nameLength,
        System.Text.StringBuilder domain, ref uint domainLength, out int use);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share,
        ref SecurityAttributes security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateDirectory(string path, ref SecurityAttributes security);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out FileInfoNative info);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string from, string to, uint flags);
    static string CheckedPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new IOException("Absolute credential path required.");
        var full = Path.GetFullPath(path);
        // Skipping the drive prefix, any further colon names an alternate data stream.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.Substring(2).Contains(":"))
            throw new IOException("Remote paths and alternate streams are not allowed for credentials.");
        // Every ancestor is checked up to the root, not only the leaf, so a junctioned parent is
        // also refused.
        for (var p = full; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p))
                && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Credential paths must not traverse reparse points.");
        return full;
    }
    static string ValidateReader(string sidText)
    {
        // SYSTEM already has full access, so it maps to no extra reader ACE.
        if (string.IsNullOrEmpty(sidText) || sidText == "S-1-5-18") return "";
        var sid = new SecurityIdentifier(sidText);
        // A SID that round-trips to different text is rejected so the SDDL string only ever embeds
        // canonical form.
        if (sid.Value != sidText) throw new IOException("Noncanonical service SID.");
        if (sidText == "S-1-5-19" || sidText == "S-1-5-20" || sidText.StartsWith("S-1-5-80-", StringComparison.Ordinal)) return sidText;
        var raw = new byte[sid.BinaryLength];
        sid.GetBinaryForm(raw, 0);
        uint nameLength = 0, domainLength = 0;
        // The first call only sizes the buffers; a zero name length means the SID did not resolve.
        LookupAccountSid(null, raw, null, ref nameLength, null, ref domainLength, out _);
        if (nameLength == 0) throw new IOException("Service SID could not be resolved.");
        // Only SID use 1 (user) or 9 (computer) is accepted, so groups and aliases cannot become
        // the reader.
        if (!LookupAccountSid(null, raw, new System.Text.StringBuilder((int)nameLength), ref nameLength,
                new System.Text.StringBuilder((int)domainLength), ref domainLength, out var use)
            || (use != 1 && use != 9))
            throw new IOException("Service reader must be a specific user or service identity, not a group.");
        return sidText;
    }
    static IntPtr Descriptor(string reader, bool directory)
    {
        // Inheritance is intentionally allowed on directories so backup subtrees
        // remain protected before WritePrivate applies file-specific ACLs.
        var inherit = directory ? "OICI" : "";
        reader = ValidateReader(reader);
        var sddl = "O:BAG:BAD:P(A;" + inherit + ";FA;;;SY)(A;" + inherit + ";FA;;;BA)";
        // The reader ACE is added only for a nonempty validated SID, so SYSTEM or an empty reader
        // yields a SYSTEM/admin-only descriptor.
        if (reader.Length > 0) sddl += "(A;" + inherit + ";FR;;;" + reader + ")";
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out var descriptor, out _))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Credential security descriptor failed.");
        return descriptor;
    }
    static void CheckHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        if (handle.IsInvalid) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Credential file could not be opened safely.");
        if (!GetFileInformationByHandle(handle, out var info)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // 0x10 is the directory attribute; a link count above one would let another name share the
        // protected content.
        if ((info.Attributes & (ReparsePoint | 0x10)) != 0 || info.Links != 1) throw new IOException("Credential files must be regular single-link files.");
    }
    public static void ProtectExisting(string path, string serviceReadSid)
    {
        path = CheckedPath(path);
        var descriptor = Descriptor(serviceReadSid, false);
        try {
            var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
            // Share mode zero and disposition 3 open only an existing file, exclusively, without
            // following a reparse point.
            using (var handle = CreateFile(path, ReadControl | WriteDac | WriteOwner | 0x80,
                0, ref attributes, 3, OpenReparsePoint, IntPtr.Zero)) {
                CheckHandle(handle);
                // 0x80000005 sets owner and DACL and marks the DACL protected, so inherited
                // entries are dropped.
                if (!SetKernelObjectSecurity(handle, 0x80000005, descriptor))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Credential file ACL could not be protected.");
            }
        } finally { LocalFree(descriptor); }
    }
    public static void ProtectFamily(string path, string serviceReadSid)
    {
        path = CheckedPath(path);
        if (File.Exists(path)) ProtectExisting(path, serviceReadSid);
        var directory = Path.GetDirectoryName(path);
        var leaf = Path.GetFileName(path);
        if (!Directory.Exists(directory)) return;
        foreach (var child in Directory.GetFiles(directory)) {
            var name = Path.GetFileName(child);
            if (name.Equals(leaf + ".tmp", StringComparison.OrdinalIgnoreCase)
                || name.Equals(leaf + ".rollback.tmp", StringComparison.OrdinalIgnoreCase)
                || name.Equals(leaf + ".certificate-activation.tmp", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(leaf + ".tmp-", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(leaf + ".bak-", StringComparison.OrdinalIgnoreCase))
                ProtectExisting(child, "");
        }
    }
    public static void CreatePrivateDirectory(string path)
    {
        path = CheckedPath(path);
        if (!Directory.Exists(Path.GetDirectoryName(path))) throw new IOException("Private directory parent must already exist.");
        var descriptor = Descriptor("", true);
        try {
            var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
            // CreateDirectory fails on an existing path, so a pre-planted directory with weaker
            // ACLs is never reused.
            if (!CreateDirectory(path, ref attributes))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Private backup directory must be new and securely created.");
        } finally { LocalFree(descriptor); }
    }
    public static void CopyPrivateTree(string source, string destination)
    {
        source = CheckedPath(source);
        destination = CheckedPath(destination);
        // The separator suffix stops a sibling like C:\A2 from matching source C:\A.
        if (destination.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Backup must not be inside its source.");
        CreatePrivateDirectory(destination);
        foreach (var file in Directory.GetFiles(source)) {
            var checkedFile = CheckedPath(file);
            var child = Path.Combine(destination, Path.GetFileName(file));
            var descriptor = Descriptor("", false);
            try {
                var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                using (var sourceHandle = CreateFile(checkedFile, 0x80000080, 1, ref attributes, 3, OpenReparsePoint, IntPtr.Zero))
                using (var destinationHandle = CreateFile(child, 0xc0000000, 0, ref attributes, 1, OpenReparsePoint, IntPtr.Zero)) {
                    CheckHandle(sourceHandle);
                    CheckHandle(destinationHandle);
                    using (var input = new FileStream(sourceHandle, FileAccess.Read))
                    using (var output = new FileStream(destinationHandle, FileAccess.ReadWrite)) {
                        input.CopyTo(output);
                        // Flush(true) forces the copy to disk before the handle closes.
                        output.Flush(true);
                    }
                }
            } finally { LocalFree(descriptor); }
        }
        foreach (var child in Directory.GetDirectories(source))
            CopyPrivateTree(child, Path.Combine(destination, Path.GetFileName(child)));
    }
    static void WritePrivate(string path, byte[] bytes, string reader)
    {
        path = CheckedPath(path);
        var descriptor = Descriptor(reader, false);
        try {
            var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
            // Create-new with no sharing; an existing target makes this fail instead of being
            // overwritten.
            using (var handle = CreateFile(path, 0xc0000000, 0, ref attributes, 1, OpenReparsePoint, IntPtr.Zero)) {
                CheckHandle(handle);
                using (var stream = new FileStream(handle, FileAccess.ReadWrite)) {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
            }
        } finally { LocalFree(descriptor); }
    }
    public static string ResolveServiceReadSid(string configPath, string serviceName)
    {
        var expected = Path.Combine(Path.GetDirectoryName(CheckedPath(configPath)), "ZenriZa-HyperV-Agent.exe");
        string matched = "";
        bool found = false;
        using (var services = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")) {
            if (services == null) throw new IOException("Windows service registry unavailable.");
            // Without a name every service is scanned; with one, a mismatch throws instead of
            // being skipped.
            var names = string.IsNullOrEmpty(serviceName) ? services.GetSubKeyNames() : new[] { serviceName };
            foreach (var candidate in names) {
                if (candidate.Contains(@"\") || candidate.Contains("/")) throw new IOException("Invalid service name.");
                using (var key = services.OpenSubKey(candidate)) {
                    if (key == null) continue;
                    var imagePath = Environment.ExpandEnvironmentVariables(Convert.ToString(key.GetValue("ImagePath")) ?? "").Trim();
                    var exeIndex = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (exeIndex < 0) continue;
                    // The path is cut after the first ".exe", so arguments and quotes around a
                    // spaced path are dropped.
                    var executable = imagePath.Substring(0, exeIndex + 4).Trim('"');
                    var matches = false;
                    try { matches = string.Equals(Path.GetFullPath(executable), expected, StringComparison.OrdinalIgnoreCase); }
                    catch (ArgumentException) when (string.IsNullOrEmpty(serviceName)) { continue; }
                    if (!matches) {
                        if (!string.IsNullOrEmpty(serviceName)) throw new IOException("Existing service executable does not match the configuration directory.");
                        continue;
                    }
                    var account = Convert.ToString(key.GetValue("ObjectName")) ?? "";
                    if (string.IsNullOrEmpty(account)) throw new IOException("Existing service identity is unknown.");
                    string sid = "";
                    if (!account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) && !account.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase)) {
                        // ".\name" means a local account and is rewritten to machine\name so
                        // NTAccount can translate it.
                        if (account.StartsWith(@".\", StringComparison.Ordinal)) account = Environment.MachineName + account.Substring(1);
                        sid = ValidateReader(((SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier))).Value);
                    }
                    // Several services may match only if they share one identity; no match returns
                    // the empty reader.
                    if (found && matched != sid) throw new IOException("Multiple different service identities match this configuration; explicit selection required.");
                    found = true;
                    matched = sid;
                }
            }
        }
        return matched;
    }
    public static string SaveWithBackup(string path, string text, string backupTag, string serviceName)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(backupTag ?? "", "^[A-Za-z0-9_-]{1,40}$"))
            throw new IOException("Invalid backup tag.");
        path = CheckedPath(path);
        // Timestamp plus GUID keeps backup names unique, which create-new in WritePrivate
        // requires.
        var backup = path + ".bak-" + backupTag + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N");
        var serviceReadSid = ResolveServiceReadSid(path, serviceName);
        // Siblings are protected first so the backup is taken only from a file already under
        // restricted ACLs.
        ProtectFamily(path, serviceReadSid);
        if (!File.Exists(path)) throw new FileNotFoundException("Existing configuration required.");
        WritePrivate(backup, File.ReadAllBytes(path), "");
        WriteConfiguration(path, text, serviceReadSid);
        return backup;
    }
    public static void CopyPrivateFile(string source, string destination, string serviceReadSid)
    {
        source = CheckedPath(source);
        destination = CheckedPath(destination);
        ProtectExisting(source, serviceReadSid);
        WritePrivate(destination, File.ReadAllBytes(source), "");
    }
    public static void WriteConfiguration(string path, string text, string serviceReadSid)
    {
        WriteBytes(path, System.Text.Encoding.UTF8.GetBytes(text), serviceReadSid);
    }
    public static void WriteBytes(string path, byte[] bytes, string serviceReadSid)
    {
        path = CheckedPath(path);
        serviceReadSid = ValidateReader(serviceReadSid);
        // Old alertable configuration temporary files may contain account/proxy
        // secrets and may not be cleaned before a credential temp path changes.
        ProtectFamily(path, serviceReadSid);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        var pending = false;
        try {
            WritePrivate(temporary, bytes, serviceReadSid);
            pending = true;
            // 0x9 is replace-existing plus write-through, so the swap is one rename flushed to
            // disk.
            if (!MoveFileEx(temporary, path, 0x9))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Atomic protected configuration replacement failed.");
            pending = false;
        } finally { if (pending && File.Exists(temporary)) { CheckedPath(temporary); File.Delete(temporary); } }
    }
}
