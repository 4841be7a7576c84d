/*
 * Shows a ContinuityRun's joins in a filterable, sortable details list, with a colour swatch per
 * join class, and turns row clicks into FocusJoin and ZoomJoin events carrying a zero-based join
 * index. SetRun stores the run and calls Fill. The filter combo, column clicks and Rejudged also
 * call Fill, and these three keep the selected join if it is still listed. Fill filters by the
 * Show choice and orders rows by severity or by a column value, with the join index breaking ties.
 * It then rebuilds the rows and the status line. UI handlers run through Guard, and WndProc
 * catches exceptions too, so failures are logged instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
  /// <summary>
  /// The "Continuity Check" page: the measured joins as a sortable list. Clicking a row raises
  /// <see cref="FocusJoin"/>; double-clicking raises <see cref="ZoomJoin"/>; the colour square on
  /// each row shows the join's class.
  /// </summary>
  sealed class ContinuityPanel : UserControl
  {
    /// <summary>
    /// Paired with Widths by index; the constructor reads Widths[i] for every column, so Widths
    /// needs at least as many entries.
    /// </summary>
    static readonly string[] Columns = { "#", "Verdict", "Length (mm)", "Gap (mm)", "Angle (°)", "Jump (1/m)", "Share (%)" };
    static readonly int[] Widths = { 36, 82, 80, 72, 64, 80, 66 };

    /// <summary>
    /// Values match the filter combo's item order, because Fill casts SelectedIndex to Show:
    /// Problems hides G2 and sharp joins, AllButSharp hides only sharp joins.
    /// </summary>
    public enum Show { Problems, AllButSharp, All }

    readonly ListView _list;
    readonly ToolStripComboBox _filter;
    readonly StatusChips _status;
    readonly ImageList _swatches;
    ContinuityRun _run;
    /// <summary>
    /// -1 means no column has been clicked, so Fill orders by severity, worst first.
    /// </summary>
    int _sortColumn = -1;
    bool _sortDown;
    /// <summary>
    /// Set while Fill rebuilds the list, so selection changes made by the rebuild don't raise
    /// FocusJoin.
    /// </summary>
    bool _filling;

    public event Action<int> FocusJoin;
    public event Action<int> ZoomJoin;

    public ContinuityPanel()
    {
      Size = new Size(460, 560);
      BackColor = SystemColors.Window;

      var bar = PanelChrome.Bar();
      bar.Items.Add(new ToolStripLabel("Show"));
      _filter = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 190,
        ToolTipText = "Which joins the list shows (the drawing follows Show sharp edges on the page)" };
      _filter.Items.AddRange(new object[] { "Problems (G1, kink, gap)", "All but sharp edges", "All joins" });
      _filter.SelectedIndex = (int)Show.AllButSharp;
      _filter.SelectedIndexChanged += (_, __) => Guard(() => Fill(true));
      bar.Items.Add(_filter);

      _swatches = new ImageList { ImageSize = new Size(12, 12), ColorDepth = ColorDepth.Depth32Bit };
      // One swatch per JoinClass value, stored under its ToString name, which is the image key
      // Fill gives each row.
      foreach (JoinClass c in Enum.GetValues(typeof(JoinClass)))
      {
        var bmp = new Bitmap(12, 12);
        using (var g = Graphics.FromImage(bmp))
        using (var fill = new SolidBrush(Swatch(c)))
        using (var edge = new Pen(Color.FromArgb(90, 0, 0, 0)))
        {
          g.Clear(Color.Transparent);
          g.FillRectangle(fill, 1, 1, 10, 10);
          g.DrawRectangle(edge, 1, 1, 10, 10);
        }
        _swatches.Images.Add(c.ToString(), bmp);
      }

      _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
        HideSelection = false, MultiSelect = false, GridLines = true,
        SmallImageList = _swatches, HeaderStyle = ColumnHeaderStyle.Clickable };
      for (int i = 0; i < Columns.Length; i++)
        _list.Columns.Add(Columns[i], Widths[i], i == 1 ? HorizontalAlignment.Left : HorizontalAlignment.Right);
      _list.SelectedIndexChanged += (_, __) => Guard(() => { if (!_filling) FocusJoin?.Invoke(SelectedJoin); });
      _list.DoubleClick += (_, __) => Guard(() => { if (SelectedJoin >= 0) ZoomJoin?.Invoke(SelectedJoin); });
      _list.ColumnClick += (_, e) => Guard(() =>
      {
        // Clicking the same column flips direction. A new column starts with _sortDown true for
        // columns 2 and up, false for # and Verdict. Fill inverts the flag for Verdict, so its
        // first click still lists the worst joins first.
        if (_sortColumn == e.Column) _sortDown = !_sortDown;
        else { _sortColumn = e.Column; _sortDown = e.Column >= 2; } // numeric measures start with the largest value
        Fill(true);
      });

      _status = new StatusChips { Text = "Nothing measured yet." };
      var head = new PanelHeader(12, "Continuity Check", "continuity-check",
        string.Join(Environment.NewLine,
        "Click a join: see it in detail (hairs on the model)",
        "Double-click a join: zoom to it",
        "Click a column: sort by it"));
      Controls.Add(_list);
      Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
      Controls.Add(_status);
      Controls.Add(bar);
      Controls.Add(head);
    }

    static Color Swatch(JoinClass c)
    {
      switch (c)
      {
        case JoinClass.G2: return Color.FromArgb(0, 180, 0);   // green
        case JoinClass.G1: return Color.FromArgb(255, 200, 0); // yellow-orange
        case JoinClass.G0: return Color.FromArgb(230, 0, 0);   // red
        case JoinClass.Gap: return Color.FromArgb(230, 0, 230); // magenta
        case JoinClass.Sharp: return Color.FromArgb(128, 128, 128);
        default: return Color.White;
      }
    }

    /// <summary>The run's results to show.</summary>
    public void SetRun(ContinuityRun run)
    {
      _run = run;
      Fill(false);
    }

    public void Rejudged() { Fill(true); }

    /// <summary>The selected row's join, or -1.</summary>
    public int SelectedJoin => _list.SelectedItems.Count > 0 && _list.SelectedItems[0].Tag is int i ? i : -1;

    /// <summary>
    /// A join with a Note counts as unmeasured whatever class its result holds.
    /// </summary>
    static bool Measured(ContinuityJoin j) { return j.Note == null && j.Result.Class != JoinClass.Unmeasured; }
    static JoinClass ClassOf(ContinuityJoin j) { return Measured(j) ? j.Result.Class : JoinClass.Unmeasured; }

    /// <summary>A severity rank for sorting: the worse the join, the higher.</summary>
    static double Severity(ContinuityJoin j)
    {
      var r = j.Result;
      switch (ClassOf(j))
      {
        // The class gives the integer band and the measure adds a fraction capped at 0.99, so no
        // join outranks a worse class. For example, a 0.5 mm gap gives 5.5, a G0 at 45° gives 4.5,
        // and a G0 at 120° is capped at 4.99.
        case JoinClass.Gap: return 5 + Math.Min(0.99, r.MaxGap * 1000);             // mm up to a point
        case JoinClass.G0: return 4 + Math.Min(0.99, r.MaxAngleDeg / 90);
        case JoinClass.Unmeasured: return 3;
        case JoinClass.G1: return 2 + Math.Min(0.99, r.MaxShare / 10);
        case JoinClass.G2: return 1 + Math.Min(0.99, r.MaxShare);
        default: return 0;                                                          // sharp edges last
      }
    }

    /// <summary>
    /// Column 0 returns the join index, so # sorts by join order. Verdict and any other column fall
    /// back to severity.
    /// </summary>
    static double Value(ContinuityJoin j, int column, int index)
    {
      var r = j.Result;
      switch (column)
      {
        case 0: return index;
        case 2: return j.LengthM;
        case 3: return r.MaxGap;
        case 4: return r.MaxAngleDeg;
        case 5: return r.MaxJump;
        case 6: return r.MaxShare;
        default: return Severity(j); // the Verdict column sorts by severity
      }
    }

    void Fill(bool keepFocus)
    {
      if (_run == null) return;
      // Read before the list is cleared, since clearing drops the selection.
      int focus = keepFocus ? SelectedJoin : -1;
      // Max guards against SelectedIndex being -1 when nothing is selected.
      Show show = (Show)Math.Max(0, _filter.SelectedIndex);
      var rows = Enumerable.Range(0, _run.Joins.Count)
        .Where(i => show == Show.All || (ClassOf(_run.Joins[i]) != JoinClass.Sharp && (show == Show.AllButSharp || ClassOf(_run.Joins[i]) != JoinClass.G2)))
        .ToList();
      if (_sortColumn < 0)
        rows = rows.OrderByDescending(i => Severity(_run.Joins[i])).ThenBy(i => i).ToList();
      else if (_sortColumn == 1)
        rows = (_sortDown ? rows.OrderBy(i => Severity(_run.Joins[i])) : rows.OrderByDescending(i => Severity(_run.Joins[i]))).ThenBy(i => i).ToList();
      else
        rows = (_sortDown ? rows.OrderByDescending(i => Value(_run.Joins[i], _sortColumn, i)) : rows.OrderBy(i => Value(_run.Joins[i], _sortColumn, i))).ThenBy(i => i).ToList();

      // The flag is cleared in the finally block, so an exception during the rebuild can't leave
      // FocusJoin muted.
      _filling = true;
      _list.BeginUpdate();
      try
      {
      _list.Items.Clear();
      foreach (int i in rows)
      {
        var j = _run.Joins[i];
        var r = j.Result;
        var c = ClassOf(j);
        bool g12 = c == JoinClass.G1 || c == JoinClass.G2;
        bool sharp = c == JoinClass.Sharp;
        // Tag keeps the zero-based join index that events and tests use; the # text shows it
        // one-based.
        var item = new ListViewItem((i + 1).ToString(), c.ToString()) { Tag = i };
        item.SubItems.Add(Measured(j) ? ContinuityMeasure.Name(c) + (j.Separate ? " (2 bodies)" : "") : "not measured");
        item.SubItems.Add((j.LengthM * 1000).ToString("0.##"));
        // Gap is blank for unmeasured and sharp joins. Jump and share appear only for G1 and G2,
        // with share shown as a percentage: 0.034 becomes 3.4.
        item.SubItems.Add(Measured(j) && !sharp ? (r.MaxGap * 1000).ToString("0.######") : "");
        item.SubItems.Add(Measured(j) ? r.MaxAngleDeg.ToString(sharp ? "0.#" : "0.####") : "");
        item.SubItems.Add(g12 ? r.MaxJump.ToString("0.###") : "");
        item.SubItems.Add(g12 ? (100 * r.MaxShare).ToString("0.##") : "");
        if (j.Note != null) item.ToolTipText = j.Note;
        _list.Items.Add(item);
      }
      _list.ShowItemToolTips = true;
      // Reselects the previously focused join if the new filter and sort still list it.
      if (focus >= 0) foreach (ListViewItem row in _list.Items)
          if (row.Tag is int i && i == focus) { row.Selected = true; row.Focused = true; row.EnsureVisible(); break; }
      }
      finally { _list.EndUpdate(); _filling = false; }

      var measured = _run.Joins.Where(Measured).ToList();
      // With 40 joins and 12 listed, the status reads "40 join(s), 12 shown: ..."; the suffix is
      // left out when every join is listed.
      string hidden = rows.Count < _run.Joins.Count ? string.Format(", {0} shown", rows.Count) : "";
      string counts = ContinuityMeasure.Summary(measured.Select(x => x.Result.Class));
      _status.Text = string.Format("{0} join(s){1}: {2}. ", _run.Joins.Count, hidden, counts)
        + "Click a join to see it in detail (hairs), double-click to zoom to it; click a column to sort.";
      // The previously focused join is no longer listed: clear the focus.
      if (focus >= 0 && SelectedJoin < 0) FocusJoin?.Invoke(-1);
    }

    // For tests: the rows the panel shows, in the order it shows them, and the user's actions.
    internal int Rows => _list.Items.Count;
    internal int JoinAt(int row) { return _list.Items[row].Tag is int i ? i : -1; }
    internal string TextAt(int row, int column) { return _list.Items[row].SubItems[column].Text; }
    internal void SetFilterForTest(Show s) { _filter.SelectedIndex = (int)s; }
    /// <summary>
    /// Clears the selection first; a row of -1 leaves nothing selected.
    /// </summary>
    internal void SelectRowForTest(int row) { _list.SelectedItems.Clear(); if (row >= 0) _list.Items[row].Selected = true; }
    /// <summary>
    /// Same check and event as the DoubleClick handler, without needing a real mouse event.
    /// </summary>
    internal void DoubleClickForTest() { if (SelectedJoin >= 0) ZoomJoin?.Invoke(SelectedJoin); }

    /// <summary>
    /// Logs the exception and returns, so a failing handler leaves the panel usable.
    /// </summary>
    void Guard(Action a) { try { a(); } catch (Exception ex) { Log.Error("Continuity Check", "list", ex); } }

    /// <summary>
    /// Exceptions raised while the base class processes messages are logged here instead of
    /// propagating.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      try { base.WndProc(ref m); }
      catch (Exception ex) { Log.Error("Continuity Check", "list", ex); }
    }

    protected override void Dispose(bool disposing)
    {
      // The image list is created by this panel's constructor, so the panel disposes it here.
      if (disposing) _swatches.Dispose();
      base.Dispose(disposing);
    }
  }
}
