/*
 * Hosts a real ManagerForm on one background STA thread that runs a Windows Forms message loop, so
 * every test body runs on that thread through its SynchronizationContext. OnUi posts the body
 * there and blocks the test thread until the body finishes, fails or runs past 90 seconds.
 * WithForm builds on OnUi: it points the form at a configuration file, shows it, and closes and
 * disposes it afterwards. The reflection helpers read private fields and call private methods,
 * while Click, OnNextDialog and Until drive buttons, modal windows and polling from inside a body.
 * The assembly attribute stops tests from running in parallel, so they take turns on the one UI
 * thread and on the process-wide environment variable.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Xunit;
using ZenriZa.HyperV.Agent.Manager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Manager.Tests;

/// <summary>
/// Runs the real ManagerForm on one STA thread with a Windows Forms message loop (under Xvfb), the
/// way Program.Main runs it, and reaches its private fields and handlers by reflection.
/// </summary>
internal static class Harness
{
    /// <summary>
    /// Lazy starts the UI thread only on first use, so every later OnUi call reuses the same thread
    /// and context.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> UiContext = new(StartUiThread);

    /// <summary>
    /// Blocks the caller until the new thread has installed its context. Application.Run with no
    /// form keeps the loop alive for the life of the process, and IsBackground lets the process
    /// exit without stopping it.
    /// </summary>
    private static SynchronizationContext StartUiThread()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            // The result is set before Application.Run because Run does not return while the loop
            // runs; anything posted to the context is queued on this loop.
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        // Windows Forms, the clipboard and the common dialogs need a single-threaded apartment,
        // and the apartment must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    }

    public static void OnUi(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // Each await inside the async lambda resumes on this same context, so done completes only
        // when the whole body has ended, awaited work included.
        UiContext.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception exception) { done.SetException(exception); }
        }, null);
        // The wait blocks the test thread, not the UI thread. GetResult then rethrows the body's
        // own exception instead of an AggregateException.
        if (!done.Task.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("UI work did not finish.");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Opens the window on the given agent configuration, found through ZENRIZA_AGENT_CONFIG.</summary>
    public static void WithForm(string configPath, Func<ManagerForm, Task> body) => OnUi(async () =>
    {
        // This is set before the form is constructed so the form picks up this file; M2 checks
        // that the form shows the path.
        Environment.SetEnvironmentVariable("ZENRIZA_AGENT_CONFIG", configPath);
        var form = new ManagerForm();
        form.Show();
        // The finally block closes and disposes the form even when an assertion fails, so no
        // ManagerForm stays open into the next test.
        try { await body(form); }
        finally { form.Close(); form.Dispose(); }
    });

    public static void WithForm(string configPath, Action<ManagerForm> body) =>
        WithForm(configPath, form => { body(form); return Task.CompletedTask; });

    /// <summary>
    /// Each call parses a fresh copy, so tests can change theirs freely. Both API key fields are
    /// empty here, so tests that validate fill in a key id and a 40-character secret, above the
    /// 32-character minimum.
    /// </summary>
    public static JsonObject BaseConfig() => JsonNode.Parse("""
        {
          "Agent": {
            "BindUrl": "http://127.0.0.1:8790",
            "ApiKeyId": "",
            "ApiSecretProtected": "",
            "AllowedRemoteCidrs": [],
            "PlatformManagementCidrs": [],
            "MaxAttempts": 3, "MaxVmNics": 4, "MaxDataDisks": 8,
            "Networks": [
              { "NetworkId": "extranet", "SwitchName": "zenriza_extranet_vmswitch", "NetworkRole": "external", "VlanId": 0 }
            ],
            "StorageProfiles": [
              { "StorageProfileId": "default", "InstanceRoot": "/srv/vm", "ImageRoot": "/srv/img", "SystemVhdRoot": "/srv/sys", "DataVhdRoot": "/srv/data" }
            ],
            "Templates": [],
            "Console": { "Enabled": false, "AllowedOrigins": [] },
            "License": {}
          }
        }
        """)!.AsObject();

    public static string WriteConfig(JsonObject root)
    {
        // A new GUID-named folder on each call means tests never share or overwrite a
        // configuration file.
        var directory = Path.Combine(Path.GetTempPath(), "manager-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "appsettings.Production.json");
        File.WriteAllText(path, root.ToJsonString());
        return path;
    }

    /// <summary>
    /// Finds only non-public instance fields on the object's own type. A wrong name ends in a
    /// NullReferenceException from the null-forgiving dereference.
    /// </summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// Takes either an instance or a Type; with a Type, the method is invoked with a null target,
    /// which is how static methods are called. Overloads are told apart only by parameter count,
    /// and Single throws if none or several match. Unwrapping TargetInvocationException lets
    /// callers see the method's own exception and message.
    /// </summary>
    public static object? Call(object owner, string name, params object?[] arguments)
    {
        var type = owner as Type ?? owner.GetType();
        var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)
            .Single(candidate => candidate.Name == name && candidate.GetParameters().Length == arguments.Length);
        try { return method.Invoke(owner is Type ? null : owner, arguments); }
        catch (TargetInvocationException exception) { throw exception.InnerException!; }
    }

    public static string Status(ManagerForm form) => Field<TextBox>(form, "status").Text;

    public static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    /// <summary>Shows the page (as its tab does) and clicks the first button with this text on it.</summary>
    public static void Click(ManagerForm form, string page, string text)
    {
        // The page is shown first, as a tab click would. PerformClick raises Click only when the
        // button can be selected, and a hidden button cannot be.
        Call(form, "SelectConfigurationPage", page);
        var pageControl = Field<Dictionary<string, Control>>(form, "configurationPages")[page];
        // A button on the page is used first. Otherwise the first visible button anywhere on the
        // form with that text is used, and First throws if there is none.
        var button = Descendants(pageControl).OfType<Button>().FirstOrDefault(item => item.Text == text)
            ?? Descendants(form).OfType<Button>().First(item => item.Text == text && item.Visible);
        button.PerformClick();
    }

    /// <summary>Hands the next modal window (message box or file dialog) to the handler.</summary>
    public static void OnNextDialog(Action<Form> handle)
    {
        // A timer on the UI thread works here because a modal window runs its own nested message
        // loop, and that loop still dispatches this timer's ticks while the click that opened the
        // window has not returned. Arm it before the click.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item is not ManagerForm && item.Visible);
            if (dialog is null) return;
            // The timer stops before the handler runs, so it handles only one window even if the
            // handler opens another.
            timer.Stop();
            timer.Dispose();
            handle(dialog);
        };
        timer.Start();
    }

    /// <summary>
    /// Waits between checks with Task.Delay, so on the UI thread the message loop keeps running. It
    /// throws TimeoutException after the given number of seconds, 15 by default.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(100);
        }
    }
}
