/*
 * Tests the node installer by running its built DLL through dotnet as a child process. Each test
 * runs against a fresh package folder that the constructor builds with a shell script and Dispose
 * deletes. Run sets the working directory and puts the repository's powershell folder first on
 * PATH, so PowerShell calls made by the installer resolve there. Tests then change the package or
 * the options and check the exit code (0 success, 1 refused run, 2 failed validation) and the
 * status lines printed.
 */
using System.Diagnostics;
using Xunit;

namespace Installer.Tests;

/// <summary>
/// Runs the built installer the way the README does: from stubs/windows, with the PowerShell
/// stand-in first on PATH, against a package made by stubs/package/new-package.sh.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Found once per test process by walking up from the build output.
    /// </summary>
    private static readonly string Repo = FindRepo();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder. The "N" format
    /// is 32 hex digits without hyphens.
    /// </summary>
    private readonly string package = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));

    public InstallerTests()
    {
        // A nonzero exit from the package script fails the constructor, with the script's output
        // as the message.
        var made = Run("bash", Path.Combine(Repo, "stubs", "package", "new-package.sh"), package);
        Assert.True(made.Code == 0, made.Output);
    }

    public void Dispose() => Directory.Delete(package, recursive: true);

    [Fact]
    public void HelpPrintsUsage()
    {
        var (code, output) = Installer("--help");
        Assert.Equal(0, code);
        Assert.StartsWith("PelnoNix-NodeInstaller.exe [options]", output);
        Assert.Contains("--validate-only", output);
    }

    [Fact]
    public void ValidatePassesAndParsesEveryScript()
    {
        var (code, output) = Installer("--validate-only", "--package-root", package);
        Assert.Equal(0, code);
        Assert.DoesNotContain("[MISSING]", output);
        Assert.Contains("[OK] Agent version: 1.9.9.17", output);
        Assert.Contains("[OK] Manager version: 1.3.46.0", output);
        Assert.Contains("[OK] PowerShell syntax: Invoke-ZenriZaProvisioning.ps1", output);
        Assert.Contains("[OK] PowerShell syntax: Install-PelnoNixNode.ps1", output);
        // The expected text ends with "\n", so the summary must be the last line printed.
        Assert.EndsWith("ValidateOnly: OK. No installation was performed.\n", output);
    }

    [Fact]
    public void PackageWithoutTrafficGuardIsValid()
    {
        // Removing the bandwidth driver folder must still pass validation, with only an INFO line.
        Directory.Delete(Path.Combine(package, "TrafficGuard"), recursive: true);
        var (code, output) = Installer("--validate-only", "--package-root", package);
        Assert.Equal(0, code);
        Assert.DoesNotContain("[MISSING]", output);
        Assert.Contains("[INFO] TrafficGuard\\ not present. Bandwidth driver installation will be skipped.", output);
    }

    [Fact]
    public void ScriptWithSyntaxErrorIsInvalid()
    {
        File.WriteAllText(Path.Combine(package, "Install", "Repair-AcmeOnly.ps1"), "function Repair( {\n");
        var (code, output) = Installer("--validate-only", "--package-root", package);
        // A parse error gives exit 2, yet the other scripts are still checked and reported OK.
        Assert.Equal(2, code);
        Assert.Contains("[INVALID] PowerShell syntax: Repair-AcmeOnly.ps1 Missing ')' in function parameter list.", output);
        Assert.Contains("[OK] PowerShell syntax: Test-PelnoNixNode.ps1", output);
    }

    [Fact]
    public void DryRunPrintsTheInstallCommandWithoutTheLicenceKey()
    {
        var (code, output) = Installer("--dry-run", "--package-root", package, "--license-key", "KEY-SHOULD-NOT-SHOW",
            "--allowed-remote-cidr", "10.0.0.0/8", "--allowed-remote-cidr", "192.0.2.0/24", "--install-trafficguard",
            "--skip-hyperv-install", "--install-root", @"E:\Agent\");
        Assert.Equal(0, code);
        // The command is the last non-empty line of the output.
        var command = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)[^1];
        // The install root E:\Agent\ appears as "E:\Agent\\" in the command. The trailing
        // backslash is doubled so it doesn't escape the closing quote.
        Assert.StartsWith("System32/WindowsPowerShell/v1.0/powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"" + package + "/Install/Install-PelnoNixNode.ps1\" -InstallRoot \"E:\\Agent\\\\\"", command);
        Assert.Contains("-AllowedRemoteCidrs \"10.0.0.0/8\",\"192.0.2.0/24\"", command);
        Assert.EndsWith("-InstallTrafficGuard -TrafficGuardSwitchName \"zenriza_extranet_vmswitch\"", command);
        Assert.DoesNotContain("-InstallHyperV", command);
        // The licence key must be absent from the whole output, not only from the command line.
        Assert.DoesNotContain("KEY-SHOULD-NOT-SHOW", output);
    }

    [Fact]
    public void InstallStopsAtTheElevationCheck()
    {
        var (code, output) = Installer("--package-root", package);
        Assert.Equal(1, code);
        // Without Windows principal support the elevation check fails, the run exits with 1, and
        // the install script never starts.
        Assert.StartsWith("ERROR: Windows Principal functionality is not supported on this platform.", output);
        Assert.DoesNotContain("Starting installer script", output);
    }

    /// <summary>
    /// A missing option value, contradictory switches and an unknown option must all exit with 1
    /// before PackageRoot is printed.
    /// </summary>
    [Theory]
    [InlineData("--package-root")]
    [InlineData("--install-trafficguard", "--skip-trafficguard")]
    [InlineData("--no-such-option")]
    public void BadOptionsAreRefused(params string[] args)
    {
        var (code, output) = Installer(args);
        Assert.Equal(1, code);
        Assert.StartsWith("ERROR: ", output);
        Assert.DoesNotContain("PackageRoot:", output);
    }

    [Fact]
    public void RemovedOrEmptyFileIsMissing()
    {
        File.Delete(Path.Combine(package, "Install", "Repair-PelnoNixNode.ps1"));
        // An empty file counts as missing, like a deleted one. With files missing, the PowerShell
        // syntax check doesn't run.
        File.WriteAllText(Path.Combine(package, "Acme", "lego.exe"), string.Empty);
        var (code, output) = Installer("--validate-only", "--package-root", package);
        Assert.Equal(2, code);
        Assert.Contains("[MISSING] Install/Repair-PelnoNixNode.ps1", output);
        Assert.Contains("[MISSING] Acme/lego.exe", output);
        Assert.Contains("[OK] Install/Install-PelnoNixNode.ps1", output);
        Assert.DoesNotContain("PowerShell syntax", output);
    }

    [Fact]
    public void SecretAndRuntimeFilesAreForbidden()
    {
        File.WriteAllText(Path.Combine(package, "Docs", "node.pfx"), "x");
        File.WriteAllText(Path.Combine(package, "Agent", "appsettings.Production.json"), "{}");
        Directory.CreateDirectory(Path.Combine(package, "Agent", "data"));
        File.WriteAllText(Path.Combine(package, "Agent", "data", "agent.db"), "x");
        var (code, output) = Installer("--validate-only", "--package-root", package);
        Assert.Equal(2, code);
        Assert.Contains("[FORBIDDEN] Secret or runtime data file: Docs/node.pfx", output);
        Assert.Contains("[FORBIDDEN] Runtime or secret-bearing file must not be packaged: Agent/appsettings.Production.json", output);
        Assert.Contains("[FORBIDDEN] Runtime or secret-bearing file must not be packaged: Agent/data/agent.db", output);
        // agent.db breaks two rules, so two FORBIDDEN lines are expected for it.
        Assert.Contains("[FORBIDDEN] Secret or runtime data file: Agent/data/agent.db", output);
    }

    [Theory]
    [InlineData("""{ "Agent": { "ApiSecret": "configured-secret" } }""", "Template must not contain configured ApiSecret.")]
    [InlineData("""{ "Agent": { "ApiKeyId": "GENERATED_DURING_INSTALL", "License": { "LicenseKey": "KEY-1" } } }""", "Template must not contain a configured LicenseKey.")]
    [InlineData("""{ "Other": {} }""", "The given key was not present in the dictionary.")]
    public void TemplateWithConfiguredCredentialsIsInvalid(string template, string reason)
    {
        File.WriteAllText(Path.Combine(package, "Install", "appsettings.template.json"), template);
        var (code, output) = Installer("--validate-only", "--package-root", package);
        Assert.Equal(2, code);
        Assert.Contains("[INVALID] JSON syntax: appsettings.template.json " + reason, output);
    }

    [Fact]
    public void OverlongPackagePathIsInvalid()
    {
        // The relative path "Docs/" plus 60 characters, "/", 60 characters and ".md" is 5 + 60 + 1
        // + 60 + 3 = 129 characters, which is reported.
        var folder = Path.Combine(package, "Docs", new string('d', 60));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, new string('f', 60) + ".md"), "x");
        var (code, output) = Installer("--validate-only", "--package-root", package);
        Assert.Equal(2, code);
        Assert.Contains("[INVALID] Internal package path is too long (129): Docs/", output);
    }

    private static (int Code, string Output) Installer(params string[] args)
    {
        // The installer DLL is expected next to the test assembly in the output folder.
        var dll = Path.Combine(AppContext.BaseDirectory, "PelnoNix-NodeInstaller.dll");
        return Run("dotnet", [dll, .. args]);
    }

    private static (int Code, string Output) Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file)
        {
            WorkingDirectory = Path.Combine(Repo, "stubs", "windows"),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true
        };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        // Putting the powershell folder first on PATH makes it win over any PowerShell installed
        // on the machine.
        start.Environment["PATH"] = Path.Combine(Repo, "stubs", "powershell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(start)!;
        // stderr is read asynchronously while stdout is read in full, so neither pipe can fill and
        // stall the child. stderr text comes first in the combined output.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Result + output);
    }

    private static string FindRepo()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // If no ancestor holds the solution file, Parent becomes null past the root and the next
        // check throws.
        while (!File.Exists(Path.Combine(directory.FullName, "ZenriZaHyperV.slnx")))
        {
            directory = directory.Parent!;
        }
        return directory.FullName;
    }
}
