/*
 * Builds this manager form's reusable input rows, styled buttons and API credential actions. Each
 * field builder wraps a title, a control and an optional hint in a one-column auto-sized table and
 * appends it as a new row of the caller's body table. Buttons from the navigation, primary and
 * outlined factories are collected in actionButtons, which RunOperationAsync disables as a group
 * while one async operation runs, guarded by the operationInProgress flag. Only navigation buttons
 * carry a Tag, so selection highlighting touches only them. The credential methods fill the key
 * and secret boxes with random URL-safe tokens, copy them to the clipboard and update the
 * secretStatus label.
 */
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed partial class ManagerForm : Form
{
    /// <summary>
    /// The caller keeps ownership of the display label, but its docking, height, auto-sizing,
    /// alignment and padding are overwritten here, and it is placed between the title and the hint.
    /// </summary>
    private void AddNoticeField(TableLayoutPanel body, string label, string hint, Label display, int height = 52)
    {
        var field = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 1, Margin = new Padding(0, 0, 0, 18) };
        var title = new Label { Text = label, Dock = DockStyle.Top, Height = 24, ForeColor = UiTheme.TextPrimary, Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        var description = new Label { Text = hint, Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(1000, 0), ForeColor = UiTheme.TextSecondary, Font = new Font("Microsoft YaHei UI", 8.4f), Padding = new Padding(0, 6, 0, 0) };
        display.Dock = DockStyle.Top; display.Height = height; display.AutoSize = false; display.TextAlign = ContentAlignment.MiddleLeft; display.Padding = new Padding(12, 0, 12, 0);
        field.Controls.Add(title, 0, 0); field.Controls.Add(display, 0, 1); field.Controls.Add(description, 0, 2);
        // RowCount++ yields the old count as the new row index, so each field lands below the
        // previous one: a body with 3 rows gets the field at row 3 and grows to 4 rows.
        int row = body.RowCount++; body.RowStyles.Add(new RowStyle(SizeType.AutoSize)); body.Controls.Add(field, 0, row);
    }

    /// <summary>
    /// Same row layout as AddNoticeField, but with a caller-built control in the middle; its Dock
    /// and Margin are overwritten.
    /// </summary>
    private void AddActionGroupField(TableLayoutPanel body, string label, string hint, Control actions)
    {
        var field = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 1, Margin = new Padding(0, 0, 0, 18) };
        var title = new Label { Text = label, Dock = DockStyle.Top, Height = 24, ForeColor = UiTheme.TextPrimary, Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        var description = new Label { Text = hint, Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(1000, 0), ForeColor = UiTheme.TextSecondary, Font = new Font("Microsoft YaHei UI", 8.4f), Padding = new Padding(0, 7, 0, 0) };
        actions.Dock = DockStyle.Top; actions.Margin = new Padding(0, 4, 0, 0);
        field.Controls.Add(title, 0, 0); field.Controls.Add(actions, 0, 1); field.Controls.Add(description, 0, 2);
        int row = body.RowCount++; body.RowStyles.Add(new RowStyle(SizeType.AutoSize)); body.Controls.Add(field, 0, row);
    }

    /// <summary>
    /// Reuses the form-level secretStatus label with no hint row. Calling this twice would move
    /// that one label into the second field.
    /// </summary>
    private void AddStatusField(TableLayoutPanel body)
    {
        var field = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 1, Margin = new Padding(0, 0, 0, 18) };
        var title = new Label { Text = "密钥状态", Dock = DockStyle.Top, Height = 24, ForeColor = UiTheme.TextPrimary, Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        secretStatus.Dock = DockStyle.Top; secretStatus.Height = 48; secretStatus.TextAlign = ContentAlignment.MiddleLeft; secretStatus.Padding = new Padding(12, 0, 12, 0);
        field.Controls.Add(title, 0, 0); field.Controls.Add(secretStatus, 0, 1);
        int row = body.RowCount++; body.RowStyles.Add(new RowStyle(SizeType.AutoSize)); body.Controls.Add(field, 0, row);
    }

    /// <summary>
    /// Returns the outer panel. Its Border colour shows through the 1-pixel padding, framing the
    /// white inner panel that holds the input.
    /// </summary>
    private Panel CreateInputChrome(Control input, int height, string? actionGlyph = null, Action? action = null, int inputWidth = 0, string? secondActionGlyph = null, Action? secondAction = null)
    {
        var chromeBar = new ChromeBar();
        // With a positive inputWidth the panel is undocked and keeps that fixed width. Otherwise
        // it docks to the top and stretches, and the width of 0 has no effect.
        chromeBar.chrome = new BufferedPanel { Dock = inputWidth > 0 ? DockStyle.None : DockStyle.Top, Width = inputWidth > 0 ? inputWidth : 0, Height = height, BackColor = UiTheme.Border, Padding = new Padding(1) };
        var inner = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(11, 8, 8, 8) };
        input.Dock = DockStyle.Fill; input.Margin = Padding.Empty;
        if (input is TextBox textBox) { textBox.BorderStyle = BorderStyle.None; textBox.BackColor = Color.White; textBox.ForeColor = UiTheme.TextPrimary; }
        if (input is NumericUpDown numeric) { numeric.BorderStyle = BorderStyle.None; numeric.BackColor = Color.White; numeric.ForeColor = UiTheme.TextPrimary; numeric.TextAlign = HorizontalAlignment.Left; }
        inner.Controls.Add(input); chromeBar.chrome.Controls.Add(inner);
        // A button is added only when its callback is non-null. The second action is registered
        // before the main one.
        if (secondAction is not null) chromeBar.AddButton(secondActionGlyph, secondAction);
        if (action is not null) chromeBar.AddButton(actionGlyph, action);
        // Focus changes on the input are routed to the ChromeBar instance. These handlers are
        // never detached.
        input.Enter += chromeBar.OnChromeEnter;
        input.Leave += chromeBar.OnChromeLeave;
        return chromeBar.chrome;
    }

    /// <summary>
    /// Tag = label marks this as a navigation button. SelectActionButton only restyles buttons with
    /// a non-null Tag.
    /// </summary>
    private Button CreateNavigationButton(string glyph, string label, Func<Task> action)
    {
        var button = new Button
        {
            Text = label,
            Width = 224,
            Height = 48,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 9.5f),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(48, 0, 8, 0),
            Margin = new Padding(0, 0, 0, 6),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            Tag = label
        };
        button.FlatAppearance.BorderSize = 0;
        // Draws a 26-pixel circle at x = 14, centred vertically: for height 48 its top is (48 −
        // 26) / 2 = 11. The glyph is centred inside it, and the 48-pixel left padding keeps the
        // text clear of the circle, which ends at x = 40.
        button.Paint += (_, args) =>
        {
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var circle = new Rectangle(14, (button.Height - 26) / 2, 26, 26);
            using var fill = new SolidBrush(Color.FromArgb(232, 241, 255));
            using var iconBrush = new SolidBrush(UiTheme.Primary);
            args.Graphics.FillEllipse(fill, circle);
            using var iconFont = new Font("Segoe Fluent Icons", 11.0f, FontStyle.Regular, GraphicsUnit.Point);
            TextRenderer.DrawText(args.Graphics, glyph, iconFont, circle, UiTheme.Primary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        };
        // The selected button is found by its SelectionBackground colour, so hovering over it does
        // not overwrite the highlight.
        button.MouseEnter += (_, _) => { if (button != actionButtons.FirstOrDefault(item => item.BackColor == UiTheme.SelectionBackground)) { button.BackColor = UiTheme.HoverBackground; } };
        button.MouseLeave += (_, _) => { if (button != actionButtons.FirstOrDefault(item => item.BackColor == UiTheme.SelectionBackground)) { button.BackColor = Color.White; } };
        // Clicks go through RunOperationAsync, so a second click while any operation runs is
        // ignored.
        button.Click += async (_, _) => await RunOperationAsync(button, label, action);
        actionButtons.Add(button);
        // Auto-selects only when this is the first button of any kind in actionButtons. If a
        // primary or outlined button was added earlier, no navigation button starts selected.
        if (actionButtons.Count == 1) { SelectActionButton(button); }
        return button;
    }

    /// <summary>
    /// Added to actionButtons, so it is disabled during operations, but it has no Tag and is never
    /// highlighted.
    /// </summary>
    private Button CreatePrimaryButton(string text, EventHandler click)
    {
        var button = new Button { Text = text, Width = 116, Height = 38, FlatStyle = FlatStyle.Flat, BackColor = UiTheme.Primary, ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Bold), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderSize = 0; button.Click += click; actionButtons.Add(button); return button;
    }

    private Button CreateOutlinedButton(string text, EventHandler click)
    {
        var button = new Button { Text = text, Width = 116, Height = 38, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = UiTheme.Primary, Font = new Font("Microsoft YaHei UI", 9.0f), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderColor = UiTheme.Primary; button.FlatAppearance.BorderSize = 1; button.Click += click; actionButtons.Add(button); return button;
    }

    /// <summary>
    /// Not added to actionButtons, so it stays enabled while an operation runs. It is 126 pixels
    /// wide when the text is longer than 5 characters, otherwise 96.
    /// </summary>
    private static Button CreateSmallActionButton(string text, EventHandler click)
    {
        var button = new Button { Text = text, Width = text.Length > 5 ? 126 : 96, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = UiTheme.Primary, Font = new Font("Microsoft YaHei UI", 8.8f), Cursor = Cursors.Hand, Margin = new Padding(0, 0, 10, 0), UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderColor = UiTheme.Primary; button.FlatAppearance.BorderSize = 1; button.Click += click; return button;
    }

    private async Task RunOperationAsync(Button? source, string operationName, Func<Task> operation)
    {
        // Re-entry guard: the flag is set before the first await, so a second click on the UI
        // thread returns immediately.
        if (operationInProgress) return;
        operationInProgress = true;
        if (source is not null) { SelectActionButton(source); }
        var originalText = source?.Text;
        // The source button shows progress text until the finally block restores its original
        // text.
        if (source is not null) { source.Text = $"◌    正在{operationName}"; }
        foreach (var candidateButton in actionButtons) { candidateButton.Enabled = false; }
        // The finally block re-enables every button and clears the flag even if the operation
        // throws. The exception still propagates to the awaiting caller.
        try { await operation(); }
        finally
        {
            foreach (var candidateButton in actionButtons) { candidateButton.Enabled = true; }
            if (source is not null) { source.Text = originalText; }
            operationInProgress = false;
        }
    }

    /// <summary>
    /// Only tagged (navigation) buttons are restyled. The active one gets a 3-pixel wider left
    /// padding, 51 instead of 48.
    /// </summary>
    private void SelectActionButton(Button selected)
    {
        foreach (var button in actionButtons.Where(button => button.Tag is not null))
        {
            bool active = button == selected;
            button.BackColor = active ? UiTheme.SelectionBackground : Color.White;
            button.ForeColor = active ? UiTheme.Primary : UiTheme.TextPrimary;
            button.Padding = active ? new Padding(51, 0, 8, 0) : new Padding(48, 0, 8, 0);
        }
    }

    private void BrowseConfigurationFile()
    {
        // Starts from the path currently typed in configPath and only accepts an existing file.
        // Cancelling leaves the text unchanged.
        using var dialog = new OpenFileDialog { Filter = "JSON 配置文件 (*.json)|*.json|所有文件 (*.*)|*.*", FileName = configPath.Text, CheckFileExists = true, Title = "选择 Agent 配置文件" };
        if (dialog.ShowDialog(this) is DialogResult.OK) { configPath.Text = dialog.FileName; }
    }

    private void ShowConfigurationHelp() => MessageBox.Show(this,
        "通过左侧操作执行加载、验证和保存。\r\n\r\n业务系统仅提交逻辑网络、存储方案和模板标识；Hyper-V 交换机、目录和密钥均保留在本机配置中。\r\n\r\n推荐 HTTPS，来源 IP/CIDR 可留空；远程 HTTP 兼容模式仍必须填写白名单。直接跳转节点控制台无需填写财务域名。HMAC、防重放和限流始终保留。",
        "ZenriZa Hyper-V Agent 配置说明", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Confirmation is asked only when either box already has content. If both are blank, new
    /// values are written without a prompt.
    /// </summary>
    private void GenerateApiCredentials()
    {
        if ((!string.IsNullOrWhiteSpace(apiKeyId.Text) || !string.IsNullOrWhiteSpace(apiSecret.Text))
            && MessageBox.Show(this, "生成新凭据会替换当前窗口中尚未保存的 API Key ID 和 Secret。是否继续？", "生成 API 凭据", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // 12 random bytes give a 16-character token, so the key ID is the prefix plus 16
        // characters. The 48-byte secret becomes 64 characters.
        apiKeyId.Text = $"zenriza-{ToUrlSafeToken(12)}".Trim();
        apiSecret.Text = ToUrlSafeToken(48).Trim();
        // The secret is unmasked and selected so the user can see and copy it before saving.
        apiSecret.UseSystemPasswordChar = false;
        apiSecret.SelectAll();
        apiSecret.Focus();
        // The status stays in the warning style because the new values exist only in the window
        // until the configuration is saved.
        secretStatus.BackColor = UiTheme.WarningSoft;
        secretStatus.ForeColor = Color.FromArgb(216, 137, 22);
        secretStatus.Text = "ⓘ  已生成新的 Secret；请复制到业务系统后端安全配置，然后点击“保存配置”进行本机 DPAPI 加密。";
        SetStatus("已生成新的 API Key ID 和 API Secret。尚未写入配置文件。", false);
        ManagerLog.Info("已在 Manager 界面生成新的 API Key ID 和 Secret；尚未保存到配置文件。");
    }

    private void CopyApiKeyId()
    {
        // The trimmed value is written back so the text box and the clipboard hold the same
        // string.
        var value = apiKeyId.Text.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            MessageBox.Show(this, "当前窗口没有可复制的 API Key ID。请先加载配置或生成新的 API 凭据。", "复制 API Key ID", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        apiKeyId.Text = value;
        Clipboard.SetText(value);
        SetStatus("已将 API Key ID 复制到剪贴板。", false);
        ManagerLog.Info("已按用户操作将 API Key ID 复制到剪贴板。");
    }

    private void CopyGeneratedSecret()
    {
        // Same flow as CopyApiKeyId, applied to the secret box.
        var value = apiSecret.Text.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            MessageBox.Show(this, "当前窗口没有可复制的 Secret。请先输入或生成新的 Secret。", "复制 Secret", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        apiSecret.Text = value;
        Clipboard.SetText(value);
        SetStatus("已将当前 Secret 复制到剪贴板。请仅粘贴到业务系统后端的受保护配置中。", false);
        ManagerLog.Info("已按用户操作将当前 Secret 复制到剪贴板。");
    }

    /// <summary>
    /// Base64 of random bytes with '=' padding removed and '+' and '/' mapped to '-' and '_' (the
    /// URL-safe alphabet). A length divisible by 3, such as 12 or 48, never produces padding: 12
    /// bytes give 16 characters.
    /// </summary>
    private static string ToUrlSafeToken(int byteLength)
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(byteLength))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// protectedSecret takes precedence over legacySecret. When neither is set, the label reports
    /// that no secret is configured.
    /// </summary>
    private void UpdateSecretStatusAppearance(bool protectedSecret, bool legacySecret)
    {
        if (protectedSecret) { secretStatus.BackColor = UiTheme.SuccessSoft; secretStatus.ForeColor = UiTheme.Success; secretStatus.Text = "ⓘ  Secret 已安全保存，系统不会显示明文内容。"; return; }
        if (legacySecret) { secretStatus.BackColor = UiTheme.WarningSoft; secretStatus.ForeColor = Color.FromArgb(216, 137, 22); secretStatus.Text = "⚠  检测到旧明文 Secret，请输入新的 Secret 后保存以迁移。"; return; }
        secretStatus.BackColor = UiTheme.WarningSoft;
        secretStatus.ForeColor = Color.FromArgb(216, 137, 22);
        secretStatus.Text = "ⓘ  尚未配置 Secret；保存前必须输入新的 Secret，系统不会显示现有 Secret。";
    }

    /// <summary>
    /// Multiline boxes get a vertical scrollbar; the monospace flag switches to a fixed-width font.
    /// </summary>
    private static TextBox NewTextBox(bool multiline = false, bool secret = false, bool readOnly = false, bool monospace = false) => new()
    {
        Multiline = multiline,
        UseSystemPasswordChar = secret,
        ReadOnly = readOnly,
        ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
        Font = monospace ? new Font("Consolas", 9.0f) : new Font("Microsoft YaHei UI", 9.5f)
    };

    private static CheckBox NewCheckBox(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Checked = false,
        FlatStyle = FlatStyle.Standard,
        ForeColor = UiTheme.TextPrimary,
        BackColor = Color.White,
        Font = new Font("Microsoft YaHei UI", 9.5f),
        Dock = DockStyle.Fill
    };

    private static ComboBox NewModePicker() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Dock = DockStyle.Fill,
        FlatStyle = FlatStyle.Flat,
        Font = new Font("Microsoft YaHei UI", 9.5f)
    };

    private static ComboBox NewAdapterPicker() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        Font = new Font("Microsoft YaHei UI", 9.5f),
        IntegralHeight = false,
        DropDownHeight = 180
    };

    /// <summary>
    /// The initial Value equals minimum, so a new input always starts at the bottom of its range.
    /// </summary>
    private static NumericUpDown NewNumberInput(decimal minimum, decimal maximum) => new()
    {
        Minimum = minimum,
        Maximum = maximum,
        Value = minimum,
        ThousandsSeparator = false,
        Font = new Font("Microsoft YaHei UI", 9.5f)
    };

    /// <summary>
    /// Formats three version components, for example 1.2.0. The literal fallback is used when the
    /// entry assembly or its version is unavailable.
    /// </summary>
    private static string GetApplicationVersion() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.2.0";
}
