/*
 * Starts the WinForms manager. It first points TEMP and TMP for this process at a per-user folder,
 * then routes both unhandled-exception events to ManagerLog, initializes the application
 * configuration and runs ManagerForm. An exception that escapes the message loop is logged and
 * reported in a dialog showing the log file path.
 */
using System.Globalization;
using System.IO;
using ZenriZa.HyperV.Agent.Manager;

namespace ZenriZa.HyperV.Agent.Manager;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Runs before any other setup, so later temp file use in the process sees the redirected
        // folder.
        ConfigureStableTempDirectory();
        Application.ThreadException += (_, eventArgs) => ManagerLog.Error("未处理的 Windows 窗体异常", eventArgs.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            ManagerLog.Error(
                "未处理的应用程序异常",
                eventArgs.ExceptionObject as Exception ??
                new InvalidOperationException(Convert.ToString(eventArgs.ExceptionObject, CultureInfo.InvariantCulture)));

        ApplicationConfiguration.Initialize();
        ManagerLog.Info("Agent Manager 已启动。");
        try
        {
            Application.Run(new ManagerForm());
        }
        catch (Exception exception)
        {
            ManagerLog.Error("应用程序启动或运行失败", exception);
            MessageBox.Show(
                "Agent Manager 出现未处理异常。\r\n详细日志：" + ManagerLog.CurrentLogPath,
                "ZenriZa Agent Manager",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static void ConfigureStableTempDirectory()
    {
        try
        {
            var tempDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenriZa",
                "AgentManager",
                "temp");
            Directory.CreateDirectory(tempDirectory);
            Environment.SetEnvironmentVariable("TEMP", tempDirectory, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("TMP", tempDirectory, EnvironmentVariableTarget.Process);
        }
        catch
        {
            // If the per-user folder cannot be created or set, the environment stays as it was and
            // the default temp folder is created instead.
            Directory.CreateDirectory(Path.GetTempPath());
        }
    }
}
