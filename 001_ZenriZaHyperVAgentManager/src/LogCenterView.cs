/*
 * A WinForms control that loads log entries through LogCenterReader on a worker thread and keeps
 * the latest batch in entries. It then shows a filtered view of that batch in a grid, with a
 * detail pane for the selected row. A one-second timer reloads while the view is active and not
 * paused, and reloadGate lets only one reload run at a time. Each changed reload, filter change or
 * debounced search calls ApplyFilters, which rebuilds every row and tags it with its entry.
 * Formatting, detail, copy and export all read that Tag. Exception messages are passed through
 * LogSanitizer.Sanitize before they reach the summary label.
 */
using System.Diagnostics;
using System.Globalization;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed class LogCenterView : UserControl
{
    /// <summary>
    /// Sets how many entries LogCenterReader.Load is asked for, and also caps how many filtered
    /// rows ApplyFilters puts in the grid.
    /// </summary>
    private const int MaximumEntries = 1_200;
    /// <summary>
    /// Called on each reload and each folder open, and its result is trimmed, so path changes take
    /// effect without rebuilding the view.
    /// </summary>
    private readonly Func<string> configPathProvider;
    /// <summary>
    /// ApplyFilters compares each selected item's text with entry.Source, entry.Category and
    /// entry.Level exactly. So apart from the leading "all" item, the item strings must match the
    /// values the reader produces.
    /// </summary>
    private readonly ComboBox sourceFilter = NewFilter();
    private readonly ComboBox categoryFilter = NewFilter();
    private readonly ComboBox levelFilter = NewFilter();
    private readonly ComboBox timeFilter = NewFilter();
    private readonly TextBox searchBox = new()
    {
        BorderStyle = BorderStyle.FixedSingle,
        PlaceholderText = "搜索 orderId / taskId / vmId / 错误码",
        Font = new Font("Microsoft YaHei UI", 9F)
    };
    /// <summary>
    /// While checked, each rebuild selects row 0, which raises SelectionChanged and so refills the
    /// detail box.
    /// </summary>
    private readonly CheckBox followLatest = new()
    {
        Text = "实时跟随",
        Checked = true,
        AutoSize = true,
        ForeColor = UiTheme.TextSecondary,
        Padding = new Padding(4, 8, 0, 0)
    };
    /// <summary>
    /// Assigned in the constructor because TogglePause changes its text and BuildLayout places it
    /// in the action bar.
    /// </summary>
    private readonly Button pauseButton;
    private readonly BufferedDataGridView grid = new();
    /// <summary>
    /// The view owns this font, shares it across all Level cells, and disposes it in Dispose.
    /// </summary>
    private readonly Font levelFont = new("Microsoft YaHei UI", 8.5F, FontStyle.Bold);
    private readonly TextBox detailBox = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        BorderStyle = BorderStyle.None,
        BackColor = Color.White,
        ForeColor = UiTheme.TextPrimary,
        Font = new Font("Consolas", 9F)
    };
    private readonly Label summaryLabel = new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = UiTheme.TextSecondary,
        Font = new Font("Microsoft YaHei UI", 8.5F)
    };
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 1_000 };
    /// <summary>
    /// Debounce timer: every keystroke restarts it, so filtering runs once, 300 ms after typing
    /// stops.
    /// </summary>
    private readonly System.Windows.Forms.Timer searchTimer = new() { Interval = 300 };
    /// <summary>
    /// Holds a single slot. ReloadAsync tries it with a zero timeout, so a tick that overlaps a
    /// running reload returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim reloadGate = new(1, 1);
    /// <summary>
    /// The last loaded batch, replaced as a whole and never changed in place; it stays empty until
    /// the first load succeeds.
    /// </summary>
    private IReadOnlyList<LogCenterEntry> entries = [];
    private bool active;
    private bool paused;
    /// <summary>
    /// Set first thing in Dispose and checked after each await, so late continuations leave the
    /// controls alone.
    /// </summary>
    private bool disposed;

    public LogCenterView(Func<string> configPathProvider)
    {
        this.configPathProvider = configPathProvider;
        BackColor = UiTheme.PageBackground;
        DoubleBuffered = true;

        // The "all" item comes first in each list, so index 0 turns that filter off.
        sourceFilter.Items.AddRange(["全部来源", "Agent", "Manager"]);
        categoryFilter.Items.AddRange([
            "全部分类", "Manager 操作", "Agent 运行", "API 与认证", "VM 自动化任务",
            "网络与安全组", "Windows/Linux 初始化", "性能与限速", "错误与警告"
        ]);
        levelFilter.Items.AddRange(["全部级别", "Error", "Warning", "Information"]);
        timeFilter.Items.AddRange(["最近 1 小时", "今天", "最近 24 小时", "最近 7 天", "全部时间"]);
        sourceFilter.SelectedIndex = 0;
        categoryFilter.SelectedIndex = 0;
        levelFilter.SelectedIndex = 0;
        // Index 2 starts the view on the 24-hour window.
        timeFilter.SelectedIndex = 2;

        // Created before BuildLayout, because BuildLayout adds pauseButton to the action bar.
        pauseButton = CreateActionButton("暂停", (_, _) => TogglePause());
        BuildLayout();
        ConfigureGrid();

        // A filter change only re-filters the loaded batch; no reload happens.
        sourceFilter.SelectedIndexChanged += (_, _) => ApplyFilters();
        categoryFilter.SelectedIndexChanged += (_, _) => ApplyFilters();
        levelFilter.SelectedIndexChanged += (_, _) => ApplyFilters();
        timeFilter.SelectedIndexChanged += (_, _) => ApplyFilters();
        searchBox.TextChanged += (_, _) =>
        {
            searchTimer.Stop();
            searchTimer.Start();
        };
        searchTimer.Tick += (_, _) =>
        {
            searchTimer.Stop();
            ApplyFilters();
        };
        // ConfigureAwait(true) keeps the continuation on the UI thread, which ApplyFilters and the
        // summary label need.
        refreshTimer.Tick += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        grid.SelectionChanged += (_, _) => ShowSelectedDetail();
    }

    /// <summary>
    /// Activation forces an immediate reload rather than waiting a full second. The call is not
    /// awaited, and ReloadAsync catches its own errors. Deactivation stops the timer but keeps the
    /// loaded entries.
    /// </summary>
    public void SetActive(bool value)
    {
        active = value;
        if (active && !paused)
        {
            refreshTimer.Start();
            _ = ReloadAsync(force: true);
        }
        else
            refreshTimer.Stop();
    }

    /// <summary>
    /// Only the timers and levelFont are released explicitly here. Setting disposed before them
    /// makes an in-flight reload return once its await completes.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        disposed = true;
        if (disposing)
        {
            refreshTimer.Stop();
            searchTimer.Stop();
            refreshTimer.Dispose();
            searchTimer.Dispose();
            levelFont.Dispose();
        }
        base.Dispose(disposing);
    }

    private void BuildLayout()
    {
        var root = new RoundedPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            BorderColor = UiTheme.Border,
            CornerRadius = 12,
            Padding = new Padding(18)
        };

        var filters = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 86,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        // 42 + 40 = 82 px of rows inside the 86 px panel: the filters on top, the summary and
        // actions below.
        filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));

        var filterGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // The four combos take 132 + 164 + 126 + 142 = 564 px, and the search box fills whatever
        // width remains.
        filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
        filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 164F));
        filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126F));
        filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142F));
        filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        AddFilter(filterGrid, sourceFilter, 0);
        AddFilter(filterGrid, categoryFilter, 1);
        AddFilter(filterGrid, levelFilter, 2);
        AddFilter(filterGrid, timeFilter, 3);
        searchBox.Dock = DockStyle.Fill;
        searchBox.Margin = new Padding(6, 4, 0, 5);
        filterGrid.Controls.Add(searchBox, 4, 0);

        var statusBar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The action buttons size to their content, and the summary label takes the rest of the
        // row.
        statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        statusBar.Controls.Add(summaryLabel, 0, 0);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        actions.Controls.Add(followLatest);
        // A forced reload still returns early when the view is inactive or paused, or when another
        // reload holds the gate.
        actions.Controls.Add(CreateActionButton("刷新", async (_, _) => await ReloadAsync(force: true)));
        actions.Controls.Add(pauseButton);
        actions.Controls.Add(CreateActionButton("复制详情", (_, _) => CopySelected()));
        actions.Controls.Add(CreateActionButton("脱敏导出", (_, _) => ExportVisible()));
        actions.Controls.Add(CreateActionButton("打开目录", (_, _) => OpenSelectedLogFolders()));
        statusBar.Controls.Add(actions, 1, 0);

        filters.Controls.Add(filterGrid, 0, 0);
        filters.Controls.Add(statusBar, 0, 1);

        // The 34 px top padding leaves space above detailBox for the heading label docked at the
        // top.
        var detailPanel = new RoundedPanel
        {
            Dock = DockStyle.Bottom,
            Height = 138,
            BackColor = Color.White,
            BorderColor = UiTheme.Border,
            CornerRadius = 8,
            Padding = new Padding(12, 34, 12, 10)
        };
        detailPanel.Controls.Add(detailBox);
        detailPanel.Controls.Add(new Label
        {
            Text = "日志详情（已自动脱敏）",
            Dock = DockStyle.Top,
            Height = 25,
            Location = new Point(12, 7),
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        });

        // WinForms docks the last-added control first. So filters (top) and detailPanel (bottom)
        // are placed before grid, which fills the space between them.
        root.Controls.Add(grid);
        root.Controls.Add(detailPanel);
        root.Controls.Add(filters);
        Controls.Add(root);
    }

    /// <summary>
    /// Columns are defined by hand, and ApplyFilters adds cell values by position. Its argument
    /// order must stay Time, Source, Level, Category, Message.
    /// </summary>
    private void ConfigureGrid()
    {
        grid.Dock = DockStyle.Fill;
        grid.Margin = new Padding(0, 6, 0, 10);
        grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = UiTheme.Border;
        grid.RowHeadersVisible = false;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.ReadOnly = true;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AutoGenerateColumns = false;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersHeight = 36;
        grid.RowTemplate.Height = 31;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = UiTheme.SelectionBackground,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 8.8F, FontStyle.Bold),
            SelectionBackColor = UiTheme.SelectionBackground,
            Alignment = DataGridViewContentAlignment.MiddleLeft
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White,
            ForeColor = UiTheme.TextPrimary,
            SelectionBackColor = Color.FromArgb(226, 238, 255),
            SelectionForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 8.7F),
            Padding = new Padding(4, 0, 4, 0)
        };
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 252, 255);

        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Time", HeaderText = "时间", Width = 174 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Source", HeaderText = "来源", Width = 78 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Level", HeaderText = "级别", Width = 90 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "分类", Width = 136 });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Message",
            HeaderText = "内容",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 240
        });
        // Rows without a LogCenterEntry tag and header cells are skipped. Error is red and Warning
        // is amber; every other level, including unknown ones, gets the success colour.
        grid.CellFormatting += (_, args) =>
        {
            if (args.RowIndex < 0 || grid.Rows[args.RowIndex].Tag is not LogCenterEntry entry)
                return;
            if (args.ColumnIndex == grid.Columns["Level"]?.Index)
            {
                args.CellStyle.ForeColor = entry.Level switch
                {
                    "Error" => Color.Firebrick,
                    "Warning" => Color.FromArgb(194, 111, 0),
                    _ => UiTheme.Success
                };
                // Every formatted Level cell shares the one bold font of the view.
                args.CellStyle.Font = levelFont;
            }
        };
    }

    /// <summary>
    /// The guard returns before the try block when the gate is not taken, so the finally block
    /// releases it only after a successful WaitAsync. The config path is read on the UI thread, and
    /// only Load runs on the thread pool.
    /// </summary>
    private async Task ReloadAsync(bool force = false)
    {
        if (!active || paused || disposed || !await reloadGate.WaitAsync(0).ConfigureAwait(true))
            return;
        try
        {
            if (force || entries.Count == 0)
                summaryLabel.Text = "正在读取日志…";
            var configPath = configPathProvider().Trim();
            var result = await Task.Run(() => LogCenterReader.Load(configPath, MaximumEntries))
                .ConfigureAwait(true);
            // The view may have been disposed or deactivated during the load. Returning here still
            // releases the gate through finally.
            if (disposed || !active)
                return;
            // A timed refresh is skipped when the count and the first entry's timestamp and detail
            // are unchanged. For example, a batch that stays at the 1,200 cap but has a new first
            // entry is re-filtered. A skipped refresh also leaves the relative time cutoff where
            // the last ApplyFilters set it.
            if (!force && entries.Count == result.Entries.Count)
            {
                var oldFirst = entries.FirstOrDefault();
                var newFirst = result.Entries.FirstOrDefault();
                if (oldFirst?.Timestamp == newFirst?.Timestamp &&
                    string.Equals(oldFirst?.Detail, newFirst?.Detail, StringComparison.Ordinal))
                {
                    return;
                }
            }
            entries = result.Entries;
            ApplyFilters();
        }
        catch (Exception exception)
        {
            // After disposal, the label may no longer be usable, so the error is dropped.
            if (!disposed)
                summaryLabel.Text = "读取失败：" + LogSanitizer.Sanitize(exception.Message);
        }
        finally
        {
            reloadGate.Release();
        }
    }

    /// <summary>
    /// A null selection falls back to "all". All filters must match, and the search is a
    /// case-insensitive substring test on Message, Detail and Category only, not on Source or
    /// Level.
    /// </summary>
    private void ApplyFilters()
    {
        if (disposed)
            return;

        var source = Convert.ToString(sourceFilter.SelectedItem, CultureInfo.InvariantCulture) ?? "全部来源";
        var category = Convert.ToString(categoryFilter.SelectedItem, CultureInfo.InvariantCulture) ?? "全部分类";
        var level = Convert.ToString(levelFilter.SelectedItem, CultureInfo.InvariantCulture) ?? "全部级别";
        var query = searchBox.Text.Trim();
        var cutoff = GetCutoff();

        var visible = entries
            .Where(entry => source == "全部来源" || entry.Source == source)
            .Where(entry => category == "全部分类" || entry.Category == category)
            .Where(entry => level == "全部级别" || entry.Level == level)
            .Where(entry => cutoff is null || entry.Timestamp >= cutoff)
            .Where(entry => query.Length == 0 ||
                            entry.Message.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            entry.Detail.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            entry.Category.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(MaximumEntries)
            .ToList();

        // Layout is suspended so that clearing and re-adding up to 1,200 rows relayouts once. The
        // try/finally resumes it even if a row add throws.
        grid.SuspendLayout();
        try
        {
            grid.Rows.Clear();
            foreach (var entry in visible)
            {
                // Timestamps are converted to local time and shown in invariant 24-hour form.
                var rowIndex = grid.Rows.Add(
                    entry.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    entry.Source,
                    entry.Level,
                    entry.Category,
                    entry.Message);
                // The Tag is the link that formatting, detail, copy and export use to get back to
                // the entry.
                grid.Rows[rowIndex].Tag = entry;
            }
            if (followLatest.Checked && grid.Rows.Count > 0)
            {
                grid.ClearSelection();
                grid.Rows[0].Selected = true;
                grid.CurrentCell = grid.Rows[0].Cells[0];
            }
            else if (grid.Rows.Count == 0)
            {
                detailBox.Clear();
            }
        }
        finally
        {
            grid.ResumeLayout();
        }

        // N0 uses the current culture's group separator; in en-US, 1200 shows as 1,200.
        summaryLabel.Text = $"显示 {visible.Count:N0} 条 / 已读取 {entries.Count:N0} 条";
    }

    /// <summary>
    /// Relative windows are computed from the current time at each call. At 15:30, "last hour"
    /// gives 14:30, and "today" gives local midnight with the current offset. "All time" and any
    /// unknown item return null, which disables the time filter.
    /// </summary>
    private DateTimeOffset? GetCutoff()
    {
        var now = DateTimeOffset.Now;
        return Convert.ToString(timeFilter.SelectedItem, CultureInfo.InvariantCulture) switch
        {
            "最近 1 小时" => now.AddHours(-1),
            "今天" => new DateTimeOffset(now.Date, now.Offset),
            "最近 24 小时" => now.AddHours(-24),
            "最近 7 天" => now.AddDays(-7),
            _ => null
        };
    }

    /// <summary>
    /// Reads the first selected row's Tag, then moves the caret to the start so long details open
    /// at their first line.
    /// </summary>
    private void ShowSelectedDetail()
    {
        detailBox.Text = grid.SelectedRows.Count > 0 && grid.SelectedRows[0].Tag is LogCenterEntry entry
            ? entry.Detail
            : string.Empty;
        detailBox.SelectionStart = 0;
        detailBox.ScrollToCaret();
    }

    /// <summary>
    /// Pausing stops only the timer; entries stay, so filtering, copy and export still work.
    /// Resuming while active forces a reload. While inactive, only the flag and labels change.
    /// </summary>
    private void TogglePause()
    {
        paused = !paused;
        pauseButton.Text = paused ? "继续" : "暂停";
        if (active && !paused)
        {
            refreshTimer.Start();
            _ = ReloadAsync(force: true);
        }
        else
            refreshTimer.Stop();
        summaryLabel.Text = paused ? "实时刷新已暂停，当前日志仍可筛选和导出。" : "实时刷新已恢复。";
    }

    /// <summary>
    /// Copies the full Detail text, not the grid's Message column. Clipboard errors are shown in
    /// the summary instead of being thrown.
    /// </summary>
    private void CopySelected()
    {
        if (grid.SelectedRows.Count == 0 || grid.SelectedRows[0].Tag is not LogCenterEntry entry)
            return;
        try
        {
            Clipboard.SetText(entry.Detail);
        }
        catch (Exception exception)
        {
            summaryLabel.Text = "复制失败：" + LogSanitizer.Sanitize(exception.Message);
        }
    }

    /// <summary>
    /// Exports the Detail of each row that is currently visible, in grid order. Lines are joined
    /// with the platform newline and written as UTF-8 without a BOM.
    /// </summary>
    private void ExportVisible()
    {
        if (grid.Rows.Count == 0)
        {
            summaryLabel.Text = "当前筛选结果为空，没有可导出的日志。";
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = "导出脱敏日志",
            Filter = "日志文件 (*.log)|*.log|文本文件 (*.txt)|*.txt",
            FileName = "ZenriZa-Sanitized-Logs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            var lines = grid.Rows.Cast<DataGridViewRow>()
                .Select(row => row.Tag as LogCenterEntry)
                .Where(entry => entry is not null)
                .Select(entry => entry!.Detail);
            File.WriteAllText(dialog.FileName, string.Join(Environment.NewLine, lines), new System.Text.UTF8Encoding(false));
            summaryLabel.Text = "已导出脱敏日志：" + dialog.FileName;
        }
        catch (Exception exception)
        {
            summaryLabel.Text = "导出失败：" + LogSanitizer.Sanitize(exception.Message);
        }
    }

    /// <summary>
    /// The source filter decides which folders open. "All" opens both the Agent and Manager roots,
    /// and a specific source opens only its own root.
    /// </summary>
    private void OpenSelectedLogFolders()
    {
        try
        {
            var roots = LogCenterReader.ResolveLogRoots(configPathProvider().Trim());
            var source = Convert.ToString(sourceFilter.SelectedItem, CultureInfo.InvariantCulture);
            if (source is "全部来源" or "Agent")
                OpenDirectory(roots.AgentRoot);
            if (source is "全部来源" or "Manager")
                OpenDirectory(roots.ManagerRoot);
        }
        catch (Exception exception)
        {
            summaryLabel.Text = "打开目录失败：" + LogSanitizer.Sanitize(exception.Message);
        }
    }

    /// <summary>
    /// Creating the directory first means Explorer opens a real folder even before any log exists
    /// there.
    /// </summary>
    private static void OpenDirectory(string path)
    {
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
    }

    private static ComboBox NewFilter()
    {
        return new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft YaHei UI", 8.7F),
            IntegralHeight = false,
            DropDownHeight = 260,
        };
    }

    /// <summary>
    /// Only the first column has no left margin, so the combos line up with the panel edge and are
    /// 6 px apart.
    /// </summary>
    private static void AddFilter(TableLayoutPanel layout, ComboBox filter, int column)
    {
        filter.Dock = DockStyle.Fill;
        filter.Margin = new Padding(column == 0 ? 0 : 6, 4, 0, 5);
        layout.Controls.Add(filter, column, 0);
    }

    /// <summary>
    /// Labels longer than four characters get 84 px, and shorter ones get 68 px. A four-character
    /// label such as 复制详情 therefore gets 68 px.
    /// </summary>
    private static Button CreateActionButton(string text, EventHandler click)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = false,
            Width = text.Length > 4 ? 84 : 68,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 8.5F),
            Margin = new Padding(6, 2, 0, 2),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderColor = UiTheme.Border;
        button.FlatAppearance.BorderSize = 1;
        button.Click += click;
        button.MouseEnter += (_, _) => button.BackColor = UiTheme.HoverBackground;
        button.MouseLeave += (_, _) => button.BackColor = Color.White;
        return button;
    }
}
