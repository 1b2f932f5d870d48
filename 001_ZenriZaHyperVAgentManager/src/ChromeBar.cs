namespace ZenriZa.HyperV.Agent.Manager;

/// <summary>
/// The frame CreateInputChrome puts around an input: a border-coloured panel whose 1-pixel padding
/// shows as the border, glyph buttons docked at its right edge, and a primary-coloured border while
/// the input has focus.
/// </summary>
internal sealed class ChromeBar
{
    public Panel chrome = null!;

    public void AddButton(string? glyph, Action action)
    {
        var text = glyph ?? string.Empty;
        var button = new Button
        {
            Text = text,
            Dock = DockStyle.Right,
            // Word glyphs such as "复制" need more room than a single symbol.
            Width = text.Length > 1 ? 56 : 38,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = UiTheme.Primary,
            Font = new Font("Microsoft YaHei UI", 9F),
            Cursor = Cursors.Hand,
            TabStop = false,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = UiTheme.HoverBackground;
        button.Click += (_, _) => action();
        // Added after the inner Fill panel, so it docks first and keeps its place at the right.
        chrome.Controls.Add(button);
    }

    public void OnChromeEnter(object? sender, EventArgs eventArgs) => chrome.BackColor = UiTheme.Primary;

    public void OnChromeLeave(object? sender, EventArgs eventArgs) => chrome.BackColor = UiTheme.Border;
}
