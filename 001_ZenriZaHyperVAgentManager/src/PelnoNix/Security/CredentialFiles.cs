using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PelnoNix.Security;

// REPARSE POINTS ARE REJECTED WITH A LINK COUNT OF EXACTLY ONE.
// WINDOWS ACLS ARE SET: SYSTEM/ADMIN FULL, ONE CANONICAL SID READ ONLY.
// TEMPORARY BACKUP FILES GET FRESH PROTECTED ACLS AFTER CREATION.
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
        // SKIPPING THE DRIVE PREFIX, ANY FURTHER COLON NAMES AN ALTERNATE DATA STREAM.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.Substring(2).Contains(":"))
            throw new IOException("Remote paths and alternate streams are not allowed for credentials.");
        // EVERY ANCESTOR IS CHECKED UP TO THE ROOT, NOT ONLY THE LEAF, SO A JUNCTIONED PARENT IS
        // ALSO REFUSED.
        for (var p = full; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p))
                && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Credential paths must not traverse reparse points.");
        return full;
    }
    static string ValidateReader(string sidText)
    {
        // SYSTEM ALREADY HAS FULL ACCESS, SO IT MAPS TO NO EXTRA READER ACE.
        if (string.IsNullOrEmpty(sidText) || sidText == "S-1-5-18") return "";
        var sid = new SecurityIdentifier(sidText);
        // A SID THAT ROUND-TRIPS TO DIFFERENT TEXT IS REJECTED SO THE SDDL STRING ONLY EVER EMBEDS
        // CANONICAL FORM.
        if (sid.Value != sidText) throw new IOException("Noncanonical service SID.");
        if (sidText == "S-1-5-19" || sidText == "S-1-5-20" || sidText.StartsWith("S-1-5-80-", StringComparison.Ordinal)) return sidText;
        var raw = new byte[sid.BinaryLength];
        sid.GetBinaryForm(raw, 0);
        uint nameLength = 0, domainLength = 0;
        // THE FIRST CALL ONLY SIZES THE BUFFERS; A ZERO NAME LENGTH MEANS THE SID DID NOT RESOLVE.
        LookupAccountSid(null, raw, null, ref nameLength, null, ref domainLength, out _);
        if (nameLength == 0) throw new IOException("Service SID could not be resolved.");
        // ONLY SID USE 1 (USER) OR 9 (COMPUTER) IS ACCEPTED, SO GROUPS AND ALIASES CANNOT BECOME
        // THE READER.
        if (!LookupAccountSid(null, raw, new System.Text.StringBuilder((int)nameLength), ref nameLength,
                new System.Text.StringBuilder((int)domainLength), ref domainLength, out var use)
            || (use != 1 && use != 9))
            throw new IOException("Service reader must be a specific user or service identity, not a group.");
        return sidText;
    }
    static IntPtr Descriptor(string reader, bool directory)
    {
        // INHERITANCE IS INTENTIONALLY ALLOWED ON DIRECTORIES SO BACKUP SUBTREES
        // REMAIN PROTECTED BEFORE WRITEPRIVATE APPLIES FILE-SPECIFIC ACLS.
        var inherit = directory ? "OICI" : "";
        reader = ValidateReader(reader);
        var sddl = "O:BAG:BAD:P(A;" + inherit + ";FA;;;SY)(A;" + inherit + ";FA;;;BA)";
        // THE READER ACE IS ADDED ONLY FOR A NONEMPTY VALIDATED SID, SO SYSTEM OR AN EMPTY READER
        // YIELDS A SYSTEM/ADMIN-ONLY DESCRIPTOR.
        if (reader.Length > 0) sddl += "(A;" + inherit + ";FR;;;" + reader + ")";
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out var descriptor, out _))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Credential security descriptor failed.");
        return descriptor;
    }
    static void CheckHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        if (handle.IsInvalid) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Credential file could not be opened safely.");
        FileInfoNative info;
        if (!GetFileInformationByHandle(handle, out info)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // 0x10 IS THE DIRECTORY ATTRIBUTE; A LINK COUNT ABOVE ONE WOULD LET ANOTHER NAME SHARE THE
        // PROTECTED CONTENT.
        if ((info.Attributes & (ReparsePoint | 0x10)) != 0 || info.Links != 1) throw new IOException("Credential files must be regular single-link files.");
    }
    public static void ProtectExisting(string path, string serviceReadSid)
    {
        path = CheckedPath(path);
        var descriptor = Descriptor(serviceReadSid, false);
        try {
            var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
            // SHARE MODE ZERO AND DISPOSITION 3 OPEN ONLY AN EXISTING FILE, EXCLUSIVELY, WITHOUT
            // FOLLOWING A REPARSE POINT.
            using (var handle = CreateFile(path, ReadControl | WriteDac | WriteOwner | 0x80,
                0, ref attributes, 3, OpenReparsePoint, IntPtr.Zero)) {
                CheckHandle(handle);
                // 0x80000005 SETS OWNER AND DACL AND MARKS THE DACL PROTECTED, SO INHERITED
                // ENTRIES ARE DROPPED.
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
            // CREATEDIRECTORY FAILS ON AN EXISTING PATH, SO A PRE-PLANTED DIRECTORY WITH WEAKER
            // ACLS IS NEVER REUSED.
            if (!CreateDirectory(path, ref attributes))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Private backup directory must be new and securely created.");
        } finally { LocalFree(descriptor); }
    }
    public static void CopyPrivateTree(string source, string destination)
    {
        source = CheckedPath(source);
        destination = CheckedPath(destination);
        // THE SEPARATOR SUFFIX STOPS A SIBLING LIKE C:\A2 FROM MATCHING SOURCE C:\A.
        if (destination.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Backup must not be inside its source.");
        CreatePrivateDirectory(destination);
        foreach (var file in Directory.GetFiles(source)) {
            var checkedFile = CheckedPath(file);
            var child = Path.Combine(destination, Path.GetFileName(file));
            var descriptor = Descriptor("", false);
            try {
                var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                using (var sourceHandle = CreateFile(checkedFile, unchecked((uint)0x80000080), 1, ref attributes, 3, OpenReparsePoint, IntPtr.Zero))
                using (var destinationHandle = CreateFile(child, unchecked((uint)0xc0000000), 0, ref attributes, 1, OpenReparsePoint, IntPtr.Zero)) {
                    CheckHandle(sourceHandle);
                    CheckHandle(destinationHandle);
                    using (var input = new FileStream(sourceHandle, FileAccess.Read))
                    using (var output = new FileStream(destinationHandle, FileAccess.ReadWrite)) {
                        input.CopyTo(output);
                        // FLUSH(TRUE) FORCES THE COPY TO DISK BEFORE THE HANDLE CLOSES.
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
            // CREATE-NEW WITH NO SHARING; AN EXISTING TARGET MAKES THIS FAIL INSTEAD OF BEING
            // OVERWRITTEN.
            using (var handle = CreateFile(path, unchecked((uint)0xc0000000), 0, ref attributes, 1, OpenReparsePoint, IntPtr.Zero)) {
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
            // WITHOUT A NAME EVERY SERVICE IS SCANNED; WITH ONE, A MISMATCH THROWS INSTEAD OF
            // BEING SKIPPED.
            var names = string.IsNullOrEmpty(serviceName) ? services.GetSubKeyNames() : new[] { serviceName };
            foreach (var candidate in names) {
                if (candidate.Contains(@"\") || candidate.Contains("/")) throw new IOException("Invalid service name.");
                using (var key = services.OpenSubKey(candidate)) {
                    if (key == null) continue;
                    var imagePath = Environment.ExpandEnvironmentVariables(Convert.ToString(key.GetValue("ImagePath")) ?? "").Trim();
                    var extension = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (extension < 0) continue;
                    // THE PATH IS CUT AFTER THE FIRST ".EXE", SO ARGUMENTS AND QUOTES AROUND A
                    // SPACED PATH ARE DROPPED.
                    var executable = imagePath.Substring(0, extension + 4).Trim('"');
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
                        // ".\NAME" MEANS A LOCAL ACCOUNT AND IS REWRITTEN TO MACHINE\NAME SO
                        // NTACCOUNT CAN TRANSLATE IT.
                        if (account.StartsWith(@".\", StringComparison.Ordinal)) account = Environment.MachineName + account.Substring(1);
                        sid = ValidateReader((((SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier))).Value));
                    }
                    // SEVERAL SERVICES MAY MATCH ONLY IF THEY SHARE ONE IDENTITY; NO MATCH RETURNS
                    // THE EMPTY READER.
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
        // TIMESTAMP PLUS GUID KEEPS BACKUP NAMES UNIQUE, WHICH CREATE-NEW IN WRITEPRIVATE
        // REQUIRES.
        var backup = path + ".bak-" + backupTag + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N");
        var owner = ResolveServiceReadSid(path, serviceName);
        // SIBLINGS ARE PROTECTED FIRST SO THE BACKUP IS TAKEN ONLY FROM A FILE ALREADY UNDER
        // RESTRICTED ACLS.
        ProtectFamily(path, owner);
        if (!File.Exists(path)) throw new FileNotFoundException("Existing configuration required.");
        WritePrivate(backup, File.ReadAllBytes(path), "");
        WriteConfiguration(path, text, owner);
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
        // OLD ALERTABLE CONFIGURATION TEMPORARY FILES MAY CONTAIN ACCOUNT/PROXY
        // SECRETS AND MAY NOT BE CLEANED BEFORE A CREDENTIAL TEMP PATH CHANGES.
        ProtectFamily(path, serviceReadSid);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        var pending = false;
        try {
            WritePrivate(temporary, bytes, serviceReadSid);
            pending = true;
            // 0x9 IS REPLACE-EXISTING PLUS WRITE-THROUGH, SO THE SWAP IS ONE RENAME FLUSHED TO
            // DISK.
            if (!MoveFileEx(temporary, path, 0x9))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Atomic protected configuration replacement failed.");
            pending = false;
        } finally { if (pending && File.Exists(temporary)) { CheckedPath(temporary); File.Delete(temporary); } }
    }
}
