/*
 * Checks an unpacked node installation package and then runs its PowerShell setup script with
 * settings taken from the command line. Main turns the arguments into InstallerOptions, resolves
 * the package root and decides whether the bandwidth driver is installed. ValidatePackage then
 * gathers one status line per check, ending with a syntax parse of every .ps1 file in a child
 * PowerShell. If validation passes and no validate-only or dry-run flag stops it, Main requires
 * administrator rights, builds the script's argument string through BuildPowerShellArguments and
 * QuoteArgument, and streams the child's output. It returns 2 for a failed package check, 3
 * without admin rights, 10 when a reboot is needed and 1 for any exception.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;

namespace ZenriZa.NodeInstaller;

internal static class Program
{
    /// <summary>
    /// Returns the process exit code. Help, validate-only and dry-run return 0, and a completed
    /// script run passes through the script's own exit code unless a reboot is detected.
    /// </summary>
    private static int Main(string[] args)
    {
        // UTF-8 output lets the Chinese status messages and the UTF-8 decoded child output show
        // correctly in the console.
        Console.OutputEncoding = Encoding.UTF8;
        try
        {
            var options = InstallerOptions.Parse(args);
            if (options.ShowHelp)
            {
                PrintHelp();
                return 0;
            }

            // Without --package-root the executable's folder is used. Trailing separators are
            // trimmed, so "C:\pkg\" becomes "C:\pkg". GetFullPath then resolves a relative
            // --package-root against the current directory.
            var packageRoot = options.PackageRoot ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            packageRoot = Path.GetFullPath(packageRoot);

            Console.WriteLine("PelnoNix Hyper-V Node Installer");
            Console.WriteLine($"PackageRoot: {packageRoot}");
            var trafficGuardPresent = Directory.Exists(Path.Combine(packageRoot, "TrafficGuard"));
            // The driver is installed only when --install-trafficguard was given and the driver
            // directory exists in the package. When the directory exists but the flag is absent,
            // its files are only validated for later manual installation.
            var installTrafficGuard = options.InstallTrafficGuard && trafficGuardPresent && !options.SkipTrafficGuard;
            if (trafficGuardPresent && installTrafficGuard)
            {
                Console.WriteLine("TrafficGuard: present; bandwidth driver will be installed because --install-trafficguard was specified.");
            }
            if (trafficGuardPresent && !installTrafficGuard)
            {
                Console.WriteLine("TrafficGuard: present; files will be copied for manual installation from Manager. Driver will not be installed automatically.");
            }
            if (trafficGuardPresent && options.SkipTrafficGuard)
            {
                Console.WriteLine("TrafficGuard: present; installation skipped because --skip-trafficguard was specified.");
            }

            // The computed install decision, not the raw flag, tells validation whether the driver
            // directory is mandatory.
            var validation = ValidatePackage(packageRoot, installTrafficGuard);
            foreach (var message in validation.Messages)
            {
                Console.WriteLine(message);
            }

            // Exit code 2 comes only after every validation message has been printed, so all
            // package problems are reported in one run.
            if (!validation.Ok)
            {
                return 2;
            }

            // Validate-only returns before the administrator check, so the package can be checked
            // from an unelevated console.
            if (options.ValidateOnly)
            {
                Console.WriteLine("ValidateOnly: OK. No installation was performed.");
                return 0;
            }

            // The script path is the same Install\Install-PelnoNixNode.ps1 whose presence and
            // syntax ValidatePackage has just confirmed.
            var powershell = ResolvePowerShell();
            var scriptPath = Path.Combine(packageRoot, "Install", "Install-PelnoNixNode.ps1");
            var arguments = BuildPowerShellArguments(scriptPath, options, installTrafficGuard);

            // The dry run prints the exact command line that would be started. It also returns
            // before the administrator check.
            if (options.DryRun)
            {
                Console.WriteLine("DryRun: no installation was performed.");
                Console.WriteLine($"{powershell} {arguments}");
                return 0;
            }

            // Elevation is required only for a real run. Exit code 3 tells this case apart from
            // validation failure (2) and exceptions (1).
            if (!IsAdministrator())
            {
                Console.Error.WriteLine("ERROR: Please run this installer as Administrator.");
                return 3;
            }

            Console.WriteLine("Starting installer script...");
            // Both streams are redirected so the installer can echo them live and also scan stdout
            // for the reboot marker after the script exits.
            var startInfo = new ProcessStartInfo
            {
                FileName = powershell,
                Arguments = arguments,
                WorkingDirectory = packageRoot,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // The license key travels in an environment variable rather than in the argument
            // string, so it never appears in the command line the dry run prints.
            if (!string.IsNullOrWhiteSpace(options.LicenseKey))
            {
                startInfo.Environment["PELNONIX_INSTALL_LICENSE_KEY"] = options.LicenseKey;
            }

            // Only stdout is kept, because the reboot marker is looked for only there. The lock is
            // needed because OutputDataReceived handlers run on thread-pool threads.
            var stdoutCapture = new StringBuilder();
            using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) =>
            {
                // A null Data value signals the end of the stream, not an empty line, so it is
                // neither stored nor echoed.
                if (e.Data == null) return;
                lock (stdoutCapture) stdoutCapture.AppendLine(e.Data);
                Console.WriteLine(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                Console.Error.WriteLine(e.Data);
            };
            process.Start();
            // Both streams are read asynchronously once the process has started, so the child
            // cannot stall on a full, unread pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the asynchronous output handlers to
            // drain, so stdoutCapture is complete before it is searched.
            process.WaitForExit();
            // 3010 is the standard Windows "success, reboot required" code. The marker string is a
            // second way for the script to signal the same state through its output.
            if (process.ExitCode == 3010 ||
                stdoutCapture.ToString().Contains("__PELNONIX_REBOOT_REQUIRED__", StringComparison.Ordinal))
            {
                Console.WriteLine();
                // Tells the operator, in Chinese, that Hyper-V was installed but Windows must
                // restart first. Running the installer again then continues with the agent, and no
                // agent service has been registered yet. Exit code 10 marks this case.
                Console.WriteLine("Hyper-V 已安装，但 Windows 必须重启后才能继续。请重启服务器，然后再次运行本安装器；第二次会自动继续安装 Agent。当前未注册 Agent 服务，不会留下半运行状态。");
                return 10;
            }

            Console.WriteLine($"Installer script exited with code {process.ExitCode}.");
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            // Argument errors from InstallerOptions.Parse also land here and give exit code 1,
            // without printing the help text.
            Console.Error.WriteLine($"ERROR: {ex.Message}");
            return 1;
        }
        finally
        {
            // The window is held open only when the program was started with no arguments in an
            // interactive, non-redirected console, as when it is double-clicked. ReadKey is
            // wrapped because it can still throw without a usable console.
            if (args.Length == 0 && Environment.UserInteractive && !Console.IsInputRedirected)
            {
                Console.WriteLine();
                Console.WriteLine("安装器已结束。按任意键关闭窗口。");
                try { Console.ReadKey(intercept: true); } catch { }
            }
        }
    }

    /// <summary>
    /// The defaults printed here are plain text and must be kept in step with the property
    /// initializers in InstallerOptions by hand.
    /// </summary>
    private static void PrintHelp()
    {
        Console.WriteLine("PelnoNix-NodeInstaller.exe [options]");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  --package-root <path>              Package root. Default: EXE directory.");
        Console.WriteLine("  --install-root <path>              Default: D:\\ZenriZa-HyperV-Agent");
        Console.WriteLine("  --manager-root <path>              Default: D:\\ZenriZa-HyperV-Manager");
        Console.WriteLine("  --vm-root <path>                   Default: D:\\Hyper-V\\Orders");
        Console.WriteLine("  --vhd-root <path>                  Default: D:\\VHD\\Orders");
        Console.WriteLine("  --template-root <path>             Default: D:\\Templates");
        Console.WriteLine("  --backup-root <path>               Default: D:\\Backup\\PelnoNix");
        Console.WriteLine("  --bind-url <url>                   Default: http://127.0.0.1:8787");
        Console.WriteLine("  --external-switch-name <name>      Default: zenriza_extranet_vmswitch");
        Console.WriteLine("  --internal-switch-name <name>      Default: zenriza_intranet_vmswitch");
        Console.WriteLine("  --allowed-remote-cidr <cidr>       Optional for HTTPS; required for remote HTTP. Repeatable source CIDR.");
        Console.WriteLine("  --console-media-cidr <cidr>        Repeatable. Explicit browser UDP media source; does not expand API access.");
        Console.WriteLine("  --license-key <key>                Optional.");
        Console.WriteLine("  --license-server-url <url>         Default: https://activation.example/api/v1");
        Console.WriteLine("  --install-hyperv                   Install Hyper-V when missing. This is enabled by default.");
        Console.WriteLine("  --skip-hyperv-install              Advanced: do not install Hyper-V automatically.");
        Console.WriteLine("  --install-trafficguard             Advanced: install and bind TrafficGuard during setup. Default is manual installation in Manager.");
        Console.WriteLine("  --skip-trafficguard                Do not install TrafficGuard during setup.");
        Console.WriteLine("  --trafficguard-switch-name <name>  Default: zenriza_extranet_vmswitch");
        Console.WriteLine("  --reset-configuration              Replace existing Agent configuration and generate new API credentials.");
        Console.WriteLine("  --validate-only                    Validate package and script syntax only.");
        Console.WriteLine("  --dry-run                          Print PowerShell command only; no installation.");
        Console.WriteLine("  --help                             Show this help.");
    }

    /// <summary>
    /// Every check appends a message and clears the shared ok flag on failure rather than stopping,
    /// so the result lists all problems together. The costly script-syntax checks run only if
    /// everything else passed.
    /// </summary>
    private static ValidationResult ValidatePackage(string packageRoot, bool requireTrafficGuard)
    {
        var messages = new List<string>();
        var ok = true;
        // A zero-length file counts as missing, just like an absent one.
        void CheckFile(string relative)
        {
            var path = Path.Combine(packageRoot, relative);
            if (File.Exists(path) && new FileInfo(path).Length > 0)
            {
                messages.Add($"[OK] {relative}");
            }
            else
            {
                messages.Add($"[MISSING] {relative}");
                ok = false;
            }
        }

        // Only existence is checked here. Any contents, including none, are accepted.
        void CheckDirectory(string relative)
        {
            var path = Path.Combine(packageRoot, relative);
            if (Directory.Exists(path))
            {
                messages.Add($"[OK] {relative}{Path.DirectorySeparatorChar}");
            }
            else
            {
                messages.Add($"[MISSING] {relative}{Path.DirectorySeparatorChar}");
                ok = false;
            }
        }

        CheckFile(Path.Combine("Install", "Install-PelnoNixNode.ps1"));
        CheckFile(Path.Combine("Install", "Uninstall-PelnoNixNode.ps1"));
        CheckFile(Path.Combine("Install", "Complete-Uninstall-PelnoNixNode.ps1"));
        CheckFile(Path.Combine("Install", "Diagnose-AgentStartup.ps1"));
        CheckFile(Path.Combine("Install", "Repair-PelnoNixNode.ps1"));
        CheckFile(Path.Combine("Install", "Repair-AcmeOnly.ps1"));
        CheckFile(Path.Combine("Install", "Test-PelnoNixNode.ps1"));
        CheckFile(Path.Combine("Install", "Set-PelnoNixConsoleFirewall.ps1"));
        CheckFile(Path.Combine("Install", "CredentialFileSecurity.cs"));
        CheckFile(Path.Combine("Install", "appsettings.template.json"));
        CheckFile(Path.Combine("Acme", "Renew-ZenriZaIpCertificate.ps1"));
        CheckFile(Path.Combine("Acme", "lego.exe"));
        CheckDirectory("Agent");
        CheckFile(Path.Combine("Agent", "e_sqlite3.dll"));
        CheckFile(Path.Combine("Agent", "console-viewer.html"));
        CheckFile(Path.Combine("Agent", "scripts", "Invoke-ZenriZaProvisioning.ps1"));
        CheckFile(Path.Combine("Agent", "scripts", "HostOperations.ps1"));
        CheckFile(Path.Combine("Agent", "scripts", "Invoke-ZenriZaManagement.ps1"));
        CheckFile(Path.Combine("Agent", "scripts", "Expand-ZenriZaDisk.ps1"));
        CheckFile(Path.Combine("Agent", "scripts", "Resolve-ZenriZaAdapterIdentity.ps1"));
        CheckFile(Path.Combine("Agent", "scripts", "Invoke-ZenriZaIpExpansion.ps1"));
        CheckFile(Path.Combine("Agent", "scripts", "Invoke-ZenriZaLinuxIpExpansion.py"));
        CheckFile(Path.Combine("Agent", "src", "ZenriZa.HyperV.psm1"));
        CheckDirectory("Manager");
        CheckDirectory("ConsoleHost");
        CheckDirectory("Docs");
        CheckFile("README-请先阅读.md");
        CheckFile("README-EXE安装器.md");
        CheckFile("PelnoNix-CompleteUninstall.cmd");
        CheckFile("PelnoNix-DiagnoseAgentStart.cmd");

        var agentExe = Path.Combine(packageRoot, "Agent", "ZenriZa-HyperV-Agent.exe");
        var managerExe = Path.Combine(packageRoot, "Manager", "ZenriZa-HyperV-Agent-Manager.exe");
        // The two executables are checked for existence only, without the non-empty test CheckFile
        // applies.
        if (File.Exists(agentExe))
        {
            messages.Add("[OK] Agent executable");
        }
        else
        {
            messages.Add("[MISSING] Agent\\ZenriZa-HyperV-Agent.exe");
            ok = false;
        }
        if (File.Exists(managerExe))
        {
            messages.Add("[OK] Manager executable");
        }
        else
        {
            messages.Add("[MISSING] Manager\\ZenriZa-HyperV-Agent-Manager.exe");
            ok = false;
        }
        if (File.Exists(agentExe))
        {
            var agentVersion = FileVersionInfo.GetVersionInfo(agentExe).FileVersion ?? string.Empty;
            if (Version.TryParse(agentVersion, out var parsedAgentVersion) && parsedAgentVersion >= new Version(1, 9, 9, 17))
            {
                messages.Add($"[OK] Agent version: {agentVersion}");
            }
            else
            {
                messages.Add($"[INVALID] Agent version is older than 1.9.9.17: {agentVersion}");
                ok = false;
            }
        }
        // Same version gate for the manager, with a minimum of 1.3.46.0.
        if (File.Exists(managerExe))
        {
            var managerVersion = FileVersionInfo.GetVersionInfo(managerExe).FileVersion ?? string.Empty;
            if (Version.TryParse(managerVersion, out var parsedManagerVersion) && parsedManagerVersion >= new Version(1, 3, 46, 0))
            {
                messages.Add($"[OK] Manager version: {managerVersion}");
            }
            else
            {
                messages.Add($"[INVALID] Manager version is older than 1.3.46.0: {managerVersion}");
                ok = false;
            }
        }
        // Each console-host file goes through CheckFile, so an empty copy of any of them fails
        // validation.
        foreach (var consoleFile in new[]
        {
            "ZenriZa-ConsoleHost-Phase3D.exe",
            "ZenriZa-ConsoleGateway-Phase3D.exe",
            "ZenriZa-H264-Phase3D-Consumer.exe",
            "ZenriZa-WebRTC-Phase3D-Lab.exe",
            "viewer.html",
            "datachannel.dll",
            "freerdp3.dll",
            "juice.dll",
            "libcrypto-3-x64.dll",
            "libssl-3-x64.dll",
            "srtp2.dll",
            "winpr3.dll",
            "msvcp140.dll",
            "vcruntime140.dll",
            "vcruntime140_1.dll"
        })
        {
            CheckFile(Path.Combine("ConsoleHost", consoleFile));
        }
        // The zlib runtime may ship under any one of three names. A single non-empty match is
        // enough, and one summary message replaces per-name messages.
        var zlibPresent = new[] { "zlib1.dll", "zlib.dll", "z.dll" }
            .Any(name => File.Exists(Path.Combine(packageRoot, "ConsoleHost", name)) &&
                         new FileInfo(Path.Combine(packageRoot, "ConsoleHost", name)).Length > 0);
        if (!zlibPresent)
        {
            messages.Add("[MISSING] ConsoleHost zlib runtime (zlib1.dll, zlib.dll or z.dll)");
            ok = false;
        }

        // When the driver directory exists, its contents are validated even if the driver will not
        // be installed now, because the files are copied for manual installation.
        if (Directory.Exists(Path.Combine(packageRoot, "TrafficGuard")))
        {
            messages.Add("[OK] TrafficGuard\\");
            CheckFile(Path.Combine("TrafficGuard", "driver", "PelnoNixTrafficGuard.sys"));
            CheckFile(Path.Combine("TrafficGuard", "driver", "PelnoNixTrafficGuard.inf"));
            CheckFile(Path.Combine("TrafficGuard", "driver", "PelnoNixTrafficGuard.cat"));
            CheckFile(Path.Combine("TrafficGuard", "tools", "PelnoNix-TrafficGuard.exe"));
            CheckFile(Path.Combine("TrafficGuard", "release-tools", "Install-PelnoNixTrafficGuard.ps1"));
            CheckFile(Path.Combine("TrafficGuard", "release-tools", "Uninstall-PelnoNixTrafficGuard.ps1"));
            CheckFile(Path.Combine("TrafficGuard", "release-tools", "Test-PelnoNixTrafficGuard.ps1"));
            CheckFile(Path.Combine("TrafficGuard", "release-tools", "Invoke-PelnoNixTrafficGuardUpgrade.ps1"));
            CheckFile(Path.Combine("TrafficGuard", "release-tools", "Invoke-PelnoNixTrafficGuardRollback.ps1"));
            CheckFile(Path.Combine("TrafficGuard", "release-tools", "New-PelnoNixTrafficGuardReleaseManifest.ps1"));
        }
        else if (requireTrafficGuard)
        {
            messages.Add("[MISSING] TrafficGuard\\ is required because --install-trafficguard was specified.");
            ok = false;
        }
        else
        {
            messages.Add("[INFO] TrafficGuard\\ not present. Bandwidth driver installation will be skipped.");
        }

        // sc.exe must exist in the Windows System32 folder, otherwise validation fails.
        var scExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "sc.exe");
        if (File.Exists(scExe))
        {
            messages.Add($"[OK] {scExe}");
        }
        else
        {
            messages.Add($"[MISSING] {scExe}");
            ok = false;
        }

        // If the full Windows PowerShell path is absent, ResolvePowerShell returns the bare name
        // "powershell.exe". File.Exists then looks for it in the current directory, not on PATH.
        var powershell = ResolvePowerShell();
        if (File.Exists(powershell))
        {
            messages.Add($"[OK] {powershell}");
        }
        else
        {
            messages.Add($"[MISSING] {powershell}");
            ok = false;
        }

        // The package must not carry agent runtime state or configuration, so any of these files
        // fails validation.
        foreach (var relative in new[]
        {
            Path.Combine("Agent", "appsettings.Production.json"),
            Path.Combine("Agent", "install-summary.json"),
            Path.Combine("Agent", "data", "agent.db")
        })
        {
            if (File.Exists(Path.Combine(packageRoot, relative)))
            {
                messages.Add($"[FORBIDDEN] Runtime or secret-bearing file must not be packaged: {relative}");
                ok = false;
            }
        }

        // Every file in the package tree is scanned. The extension test ignores case, so
        // "cert.PFX" is caught. A single file can produce both a FORBIDDEN and an INVALID message.
        foreach (var file in Directory.EnumerateFiles(packageRoot, "*", SearchOption.AllDirectories))
        {
            var extension = Path.GetExtension(file);
            if (extension.Equals(".pfx", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".p12", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".key", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".pem", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".pdb", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".sqlite", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".bak", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".db", StringComparison.OrdinalIgnoreCase))
            {
                messages.Add($"[FORBIDDEN] Secret or runtime data file: {Path.GetRelativePath(packageRoot, file)}");
                ok = false;
            }
            var relativePath = Path.GetRelativePath(packageRoot, file);
            // The limit applies to the path relative to the package root. "Agent\scripts\x.ps1" is
            // 19 characters, for example, while anything over 120 fails.
            if (relativePath.Length > 120)
            {
                messages.Add($"[INVALID] Internal package path is too long ({relativePath.Length}): {relativePath}");
                ok = false;
            }
        }

        // Any exception in this block counts as a failure: bad JSON, a missing "Agent" object
        // (GetProperty throws) or a non-string credential value (GetString throws). All of these
        // are reported under the "JSON syntax" message.
        var appSettingsTemplate = Path.Combine(packageRoot, "Install", "appsettings.template.json");
        if (File.Exists(appSettingsTemplate))
        {
            try
            {
                using var json = JsonDocument.Parse(File.ReadAllText(appSettingsTemplate, Encoding.UTF8));
                var agent = json.RootElement.GetProperty("Agent");
                // A credential field may be absent, empty or the literal placeholder
                // "GENERATED_DURING_INSTALL". Any other string value makes the template invalid.
                foreach (var property in new[] { "ApiKeyId", "ApiSecret", "ApiSecretProtected", "TlsCertificateThumbprint" })
                {
                    if (agent.TryGetProperty(property, out var value) &&
                        value.GetString() is { Length: > 0 } text &&
                        text != "GENERATED_DURING_INSTALL")
                    {
                        throw new InvalidOperationException($"Template must not contain configured {property}.");
                    }
                }
                // Any non-empty LicenseKey in the template fails. The key may be supplied only at
                // install time through --license-key.
                if (agent.TryGetProperty("License", out var license) &&
                    license.TryGetProperty("LicenseKey", out var key) &&
                    !string.IsNullOrEmpty(key.GetString()))
                {
                    throw new InvalidOperationException("Template must not contain a configured LicenseKey.");
                }
                messages.Add("[OK] JSON syntax: appsettings.template.json");
            }
            catch (Exception ex)
            {
                messages.Add($"[INVALID] JSON syntax: appsettings.template.json {ex.Message}");
                ok = false;
            }
        }

        // The syntax checks are skipped once anything else has failed. Scripts are checked in
        // sorted path order so the output is repeatable, and each one starts its own PowerShell
        // process.
        if (ok)
        {
            foreach (var script in Directory.EnumerateFiles(packageRoot, "*.ps1", SearchOption.AllDirectories)
                .OrderBy(path => path).ToArray())
            {
                var result = TestPowerShellSyntax(powershell, script, packageRoot);
                messages.Add(result.Message);
                // Later scripts are still checked after a failure, so every broken script is
                // listed.
                ok = ok && result.Ok;
            }
        }

        return new ValidationResult(ok, messages);
    }

    /// <summary>
    /// Parses the script with the PowerShell language parser without running it. The child exits
    /// with 7 and prints the first parse error's message when errors exist, and otherwise exits
    /// with 0.
    /// </summary>
    private static (bool Ok, string Message) TestPowerShellSyntax(string powershell, string script, string workingDirectory)
    {
        // The script path is placed inside a PowerShell single-quoted literal, so embedded
        // apostrophes must be doubled by EscapeSingleQuoted first.
        var command = "$tokens=$null; $errors=$null; [System.Management.Automation.Language.Parser]::ParseFile('" +
            EscapeSingleQuoted(script) + "',[ref]$tokens,[ref]$errors) | Out-Null; if($errors.Count -gt 0){ " +
            "$errors | Select-Object -First 1 -ExpandProperty Message; exit 7 }";
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = powershell,
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command " + QuoteArgument(command),
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        })!;
        // Stdout and stderr are read fully before waiting for exit. Both end up in the failure
        // message.
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        var name = Path.GetFileName(script);
        // Any non-zero exit counts as a syntax failure, including a child that failed for another
        // reason. The trimmed output explains it.
        return process.ExitCode == 0
            ? (true, $"[OK] PowerShell syntax: {name}")
            : (false, $"[INVALID] PowerShell syntax: {name} {(output + error).Trim()}");
    }

    /// <summary>
    /// Produces the full command-line string used both to start the script and to print the dry
    /// run. Every path, name and URL value is quoted, even when it has no spaces.
    /// </summary>
    private static string BuildPowerShellArguments(string script, InstallerOptions options, bool installTrafficGuard)
    {
        var args = new List<string>
        {
            "-NoProfile",
            "-ExecutionPolicy", "Bypass",
            "-File", QuoteArgument(script),
            "-InstallRoot", QuoteArgument(options.InstallRoot),
            "-ManagerRoot", QuoteArgument(options.ManagerRoot),
            "-VmRoot", QuoteArgument(options.VmRoot),
            "-VhdRoot", QuoteArgument(options.VhdRoot),
            "-TemplateRoot", QuoteArgument(options.TemplateRoot),
            "-BackupRoot", QuoteArgument(options.BackupRoot),
            "-BindUrl", QuoteArgument(options.BindUrl),
            "-ExternalSwitchName", QuoteArgument(options.ExternalSwitchName),
            "-InternalSwitchName", QuoteArgument(options.InternalSwitchName),
            "-LicenseServerUrl", QuoteArgument(options.LicenseServerUrl)
        };

        if (options.AllowedRemoteCidrs.Count > 0)
        {
            args.AddRange(["-AllowedRemoteCidrs", string.Join(",", options.AllowedRemoteCidrs.Select(QuoteArgument))]);
        }

        if (options.ConsoleMediaCidrs.Count > 0)
        {
            args.AddRange(["-ConsoleMediaRemoteCidrs", QuoteArgument(string.Join(",", options.ConsoleMediaCidrs))]);
        }

        // InstallHyperV defaults to true, so this switch is added unless --skip-hyperv-install was
        // given.
        if (options.InstallHyperV)
        {
            args.Add("-InstallHyperV");
        }
        if (installTrafficGuard)
        {
            args.Add("-InstallTrafficGuard");
        }
        if (options.SkipTrafficGuard)
        {
            args.Add("-SkipTrafficGuard");
        }
        if (options.ResetConfiguration)
        {
            args.Add("-ResetConfiguration");
        }
        // The switch name is passed only when the driver is actually being installed.
        if (installTrafficGuard && !string.IsNullOrWhiteSpace(options.TrafficGuardSwitchName))
        {
            args.AddRange(["-TrafficGuardSwitchName", QuoteArgument(options.TrafficGuardSwitchName)]);
        }

        return string.Join(" ", args);
    }

    /// <summary>
    /// Returns the standard Windows PowerShell path when it exists. The bare fallback name relies
    /// on the PATH search performed when the process starts.
    /// </summary>
    private static string ResolvePowerShell()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var path = Path.Combine(windows, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        return File.Exists(path) ? path : "powershell.exe";
    }

    /// <summary>
    /// Checks the current process token. Under UAC, an administrator account running unelevated is
    /// reported as not an administrator.
    /// </summary>
    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Quotes a value for the Windows command-line parser. A backslash run before a quote is
    /// doubled and the quote escaped, and a trailing backslash run is doubled so it cannot escape
    /// the closing quote. "C:\a b\" becomes "C:\a b\\", and an empty value becomes "".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        if (value.Length == 0)
        {
            return "\"\"";
        }

        // Example: a\"b matches one backslash plus the quote and becomes a\\\"b. After parsing
        // this gives back one literal backslash followed by a literal quote.
        var escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
        // Only backslashes at the very end are doubled, because only they sit directly before the
        // added closing quote.
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Inside PowerShell single-quoted strings an apostrophe is written as two apostrophes. No
    /// other character needs escaping there.
    /// </summary>
    private static string EscapeSingleQuoted(string value) => value.Replace("'", "''");

    private sealed record ValidationResult(bool Ok, List<string> Messages);

    /// <summary>
    /// Holds the parsed command-line settings. Setters are private, so only Parse changes them, and
    /// unset values keep the defaults below.
    /// </summary>
    private sealed class InstallerOptions
    {
        public bool ShowHelp { get; private set; }
        public bool ValidateOnly { get; private set; }
        public bool DryRun { get; private set; }
        public string? PackageRoot { get; private set; }
        public string InstallRoot { get; private set; } = @"D:\ZenriZa-HyperV-Agent";
        public string ManagerRoot { get; private set; } = @"D:\ZenriZa-HyperV-Manager";
        public string VmRoot { get; private set; } = @"D:\Hyper-V\Orders";
        public string VhdRoot { get; private set; } = @"D:\VHD\Orders";
        public string TemplateRoot { get; private set; } = @"D:\Templates";
        public string BackupRoot { get; private set; } = @"D:\Backup\PelnoNix";
        public string BindUrl { get; private set; } = "http://127.0.0.1:8787";
        public string ExternalSwitchName { get; private set; } = "zenriza_extranet_vmswitch";
        public string InternalSwitchName { get; private set; } = "zenriza_intranet_vmswitch";
        public string LicenseServerUrl { get; private set; } = "https://activation.example/api/v1";
        public string LicenseKey { get; private set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so --install-hyperv changes nothing. When both Hyper-V flags are
        /// given, the later one wins.
        /// </summary>
        public bool InstallHyperV { get; private set; } = true;
        public bool InstallTrafficGuard { get; private set; }
        public bool SkipTrafficGuard { get; private set; }
        public bool ResetConfiguration { get; private set; }
        public string TrafficGuardSwitchName { get; private set; } = "zenriza_extranet_vmswitch";
        /// <summary>
        /// These lists grow with each repeated option, in the order the options were given.
        /// </summary>
        public List<string> AllowedRemoteCidrs { get; } = [];
        public List<string> ConsoleMediaCidrs { get; } = [];

        /// <summary>
        /// Option names are matched case-insensitively, but values are kept exactly as given. A
        /// repeated scalar option overwrites the earlier value, and any unknown argument throws,
        /// which Main turns into exit code 1.
        /// </summary>
        public static InstallerOptions Parse(string[] args)
        {
            var options = new InstallerOptions();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                // Next advances the loop index itself, so a consumed value is not parsed again as
                // an option. Any following argument is taken as the value, even one starting with
                // "--", and a missing value throws.
                string Next()
                {
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException($"Missing value for {arg}");
                    }

                    return args[++i];
                }

                // ToLowerInvariant lets "--DRY-RUN" and "--Dry-Run" both match "--dry-run".
                switch (arg.ToLowerInvariant())
                {
                    case "--help":
                    case "-h":
                    case "/?":
                        options.ShowHelp = true;
                        break;
                    case "--validate-only":
                        options.ValidateOnly = true;
                        break;
                    case "--dry-run":
                        options.DryRun = true;
                        break;
                    case "--package-root":
                        options.PackageRoot = Next();
                        break;
                    case "--install-root":
                        options.InstallRoot = Next();
                        break;
                    case "--manager-root":
                        options.ManagerRoot = Next();
                        break;
                    case "--vm-root":
                        options.VmRoot = Next();
                        break;
                    case "--vhd-root":
                        options.VhdRoot = Next();
                        break;
                    case "--template-root":
                        options.TemplateRoot = Next();
                        break;
                    case "--backup-root":
                        options.BackupRoot = Next();
                        break;
                    case "--bind-url":
                        options.BindUrl = Next();
                        break;
                    case "--external-switch-name":
                        options.ExternalSwitchName = Next();
                        break;
                    case "--internal-switch-name":
                        options.InternalSwitchName = Next();
                        break;
                    case "--allowed-remote-cidr":
                        options.AllowedRemoteCidrs.Add(Next());
                        break;
                    case "--console-media-cidr":
                        options.ConsoleMediaCidrs.Add(Next());
                        break;
                    case "--license-server-url":
                        options.LicenseServerUrl = Next();
                        break;
                    case "--license-key":
                        options.LicenseKey = Next();
                        break;
                    case "--install-hyperv":
                        options.InstallHyperV = true;
                        break;
                    case "--skip-hyperv-install":
                        options.InstallHyperV = false;
                        break;
                    case "--install-trafficguard":
                        options.InstallTrafficGuard = true;
                        break;
                    case "--skip-trafficguard":
                        options.SkipTrafficGuard = true;
                        break;
                    case "--reset-configuration":
                        options.ResetConfiguration = true;
                        break;
                    case "--trafficguard-switch-name":
                        options.TrafficGuardSwitchName = Next();
                        break;
                    default:
                        throw new ArgumentException($"Unknown option: {arg}");
                }
            }

            // This check runs after the whole loop, so the two options conflict whatever their
            // order on the command line.
            if (options.InstallTrafficGuard && options.SkipTrafficGuard)
            {
                throw new ArgumentException("--install-trafficguard and --skip-trafficguard cannot be used together.");
            }

            return options;
        }
    }
}
