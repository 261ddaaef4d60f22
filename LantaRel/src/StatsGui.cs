/*
 * Shows a statistics dialog across three tabs, all filled once when the form loads. The Load
 * handler reads the listened-track count and oldest history date from StatsHelper for the History
 * tab. It then builds the fetch-times table from StatsHelper data and copies ActionManager's
 * add-to-shortlist actions into the bound grid source. The clear buttons on the fetch-times tab
 * share one click handler, which uses the button's Tag to tell clear-all from a single source,
 * asks for confirmation, then calls StatsHelper. Clear-all rebuilds the whole table, while a
 * single clear patches its own row in place.
 */
using System;
using System.Collections.Generic;
using Core;
using Core.ActionTracking;
using System.Windows.Forms;
using System.Drawing;
using APICommon.ActionTracking;

namespace LantaRel
{
  /// <summary>
  /// Read-only statistics dialog: history size and age, per-source last fetch times with clear
  /// buttons, and logged add-to-shortlist actions.
  /// </summary>
  public class StatsGUI : Form
  {
    private System.ComponentModel.IContainer components;
    private Button OkButton;
    private TabControl StatTabs;
    private TabPage HistoryTab;
    private TableLayoutPanel HistoryLayoutTable;
    private Label HistoryTrackCountLabel;
    private Label HistoryAgeLabel;
    private Label TracksInHistory;
    private Label HistoryAge;
    private TabPage LastFetchTab;
    private TableLayoutPanel LastFetchLayoutTable;
    private Label label1;
    private Label LastFetchEntries;
    private Button ClearAllLastFetchTimesButton;
    private TabPage tabPage1;
    private TableLayoutPanel tableLayoutPanel1;
    private DataGridView AddToShortlistActionView;
    /// <summary>
    /// Backing list for the shortlist grid. It is bound in the constructor and only gets rows added
    /// in Load, one per action returned by ActionManager.
    /// </summary>
    private SortableBindingList<ActionAddToShortlist> _addToShortlistActionsDatasource = new SortableBindingList<ActionAddToShortlist>();

    public StatsGUI()
    {
      InitializeComponent();
      // The grid is bound once here. Rows added to the list in Load show up through the binding
      // list.
      AddToShortlistActionView.DataSource = _addToShortlistActionsDatasource;
    }

    private void OkButtonClick(object sender, EventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Fills the tabs in order: the history labels first, then the fetch-times table, then the
    /// shortlist grid rows.
    /// </summary>
    private void StatsGUILoad(object sender, EventArgs e)
    {
      int tracksInHistoryCount = StatsHelper.GetListenedTrackCount();

      // A count of zero or less skips the oldest-date lookup and puts the same message in both
      // labels.
      if (tracksInHistoryCount > 0)
      {
        TracksInHistory.Text = tracksInHistoryCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

        DateTime oldestHistoryTrack = StatsHelper.GetOldestHistoryTrackDate();
        // MinValue means no oldest date was found. The day count is rounded, so a track 10.6 days
        // old shows "11 days".
        HistoryAge.Text = !oldestHistoryTrack.Equals(DateTime.MinValue) ? (oldestHistoryTrack.ToLongDateString() + " (" + Convert.ToInt32((DateTime.Now - oldestHistoryTrack).TotalDays) + " days)") : "Problem getting oldest track data";
      }
      else
      {
        TracksInHistory.Text = "No tracks in history";
        HistoryAge.Text = "No tracks in history";
      }

      DrawLatestFetchTimesTable();

      var addToShortListActionTracking = ActionManager.GetAddToShortlistActions();
      foreach (var actionAdd in addToShortListActionTracking)
      {
        _addToShortlistActionsDatasource.Add(actionAdd);
      }
    }

    private void DrawLatestFetchTimesTable()
    {
      List<LastFetchTimeStatData> lastFetchTimes = StatsHelper.GetLastFetchTimesData();

      // The designer-built table is thrown away and rebuilt on every draw, so clear-all can redraw
      // from a fresh list and the row count and clear-all state always match the stored data.
      LastFetchTab.Controls.Remove(LastFetchLayoutTable);
      // The new table replaces the designer one, so the designer's header label, count label and
      // clear-all button are dropped with it. Clicks reach the handler only from buttons created
      // in this method.
      LastFetchLayoutTable = new TableLayoutPanel
      {
        Dock = DockStyle.Fill,
        ColumnCount = 3,
        AutoScroll = true,
        GrowStyle = TableLayoutPanelGrowStyle.AddRows
      };

      // The first two columns will be used to draw the source names and last fetch dates
      LastFetchLayoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
      LastFetchLayoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));

      // The third column will be used for the clear source get latest times buttons
      LastFetchLayoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));

      // Only the header row gets a fixed 30-pixel height. Entry rows added through AddRows are
      // given no style here.
      LastFetchLayoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

      // Column Headers
      var entriesHeaderLabel = new Label
      {
        Text = "Entries:",
        Anchor = AnchorStyles.Right
      };
      // Controls are added without cell positions, so they fill the three columns left to right;
      // each row must add exactly three controls in this order.
      LastFetchLayoutTable.Controls.Add(entriesHeaderLabel);

      var lblEntries = new Label
      {
        Text = lastFetchTimes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Anchor = AnchorStyles.Left
      };
      LastFetchLayoutTable.Controls.Add(lblEntries);

      var clearAllButton = new Button { Size = new Size(56, 20) };
      clearAllButton.Font = new Font(clearAllButton.Font.FontFamily, 6);
      clearAllButton.Text = "clear all";
      clearAllButton.Anchor = AnchorStyles.None;
      // With no entries there is nothing to clear, so clear-all stays disabled.
      clearAllButton.Enabled = lastFetchTimes.Count > 0;
      clearAllButton.Click += ClearLastFetchTimesButtonClick;
      // The click handler reads the "ALL" tag as clear-all, and reads any other non-empty tag as
      // one source's raw key.
      clearAllButton.Tag = "ALL";
      LastFetchLayoutTable.Controls.Add(clearAllButton);

      // Each entry adds one row of three controls. For example, with 3 entries the table holds 12
      // controls: the header row plus 3 source rows.
      foreach (var lftd in lastFetchTimes)
      {
        var lblSource = new Label
        {
          Text = lftd.FriendlyKey,
          Anchor = AnchorStyles.Left,
          AutoSize = true
        };
        LastFetchLayoutTable.Controls.Add(lblSource);

        // Only the date label carries the raw key, so clearing a source relabels the date and
        // leaves the source name as it was.
        var lblLastFetchDate = new Label
        {
          Text = lftd.LastFetchDate.ToLongDateString() + " " + lftd.LastFetchDate.ToShortTimeString(),
          Anchor = AnchorStyles.Left,
          AutoSize = true,
          Tag = lftd.RawKey
        };
        LastFetchLayoutTable.Controls.Add(lblLastFetchDate);

        var clearSourceButton = new Button();
        clearSourceButton.Font = new Font(clearSourceButton.Font.FontFamily, 6);
        clearSourceButton.Size = new Size(56, 20);
        clearSourceButton.Anchor = AnchorStyles.None;
        clearSourceButton.Click += ClearLastFetchTimesButtonClick;
        clearSourceButton.Text = "clear";
        clearSourceButton.Tag = lftd.RawKey;
        LastFetchLayoutTable.Controls.Add(clearSourceButton);
      }

      LastFetchTab.Controls.Add(LastFetchLayoutTable);
      // Forces the newly added table to repaint so it shows its new contents.
      LastFetchLayoutTable.Refresh();
    }

    /// <summary>
    /// Only a Button sender with a non-empty string Tag does anything, and only a Yes answer
    /// clears. No or Cancel leaves the stored data and the table as they were.
    /// </summary>
    private void ClearLastFetchTimesButtonClick(object sender, EventArgs e)
    {
      Button clearButton = sender as Button;
      if (clearButton != null)
      {
        string sourceKey = (string) clearButton.Tag;
        if (!String.IsNullOrEmpty(sourceKey))
        {
          if (sourceKey.Equals("ALL"))
          {
            if (GUIHelper.ShowMessageAndGetResponse("Clear Last Get Latest Times", "Are you sure you want to clear ALL last Get Latest times?", Core.MessageType.Question, Core.MessageButtons.YesNoCancel) == Core.MessageResult.Yes)
            {
              StatsHelper.ClearAllLastFetchTimes();
              // Redrawing reads the list again from StatsHelper, so the entries count and the
              // clear-all button's enabled state follow whatever is stored after the clear.
              DrawLatestFetchTimesTable();
            }
          }
          else
          {
            if (GUIHelper.ShowMessageAndGetResponse("Clear Last Get Latest Time", "Are you sure you want to clear this last Get Latest time?", Core.MessageType.Question, Core.MessageButtons.YesNoCancel) == Core.MessageResult.Yes)
            {
              StatsHelper.ClearLastFetchTime(sourceKey);
              // A single clear updates its own row in place instead of redrawing. The "Entries"
              // count is not changed by this.
              clearButton.Enabled = false;
              UpdateLastFetchTimeLabelToCleared(sourceKey);
            }
          }
        }
      }
    }

    /// <summary>
    /// Matches on Tag, which only the date labels carry, so source-name and header labels are left
    /// alone. Buttons fail the Label cast and are skipped. If two rows share a raw key, both of
    /// their date labels show "cleared".
    /// </summary>
    private void UpdateLastFetchTimeLabelToCleared(string key)
    {
      // This walks the current table, which is the rebuilt one after any redraw.
      foreach (object o in LastFetchLayoutTable.Controls)
      {
        Label l = o as Label;
        if (l != null)
        {
          if (l.Tag != null && l.Tag.Equals(key))
          {
            l.Text = "cleared";
          }
        }
      }
    }

    /// <summary>
    /// Releases the component container when disposing from code, then lets the base form dispose
    /// its controls.
    /// </summary>
    protected override void Dispose(Boolean disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the fixed layout: the OK button and three tabs. The fetch-times table built here,
    /// with its own clear-all button tagged ALL, is removed and replaced by
    /// DrawLatestFetchTimesTable when the form loads.
    /// </summary>
    private void InitializeComponent()
    {
      this.OkButton = new System.Windows.Forms.Button();
      this.StatTabs = new System.Windows.Forms.TabControl();
      this.HistoryTab = new System.Windows.Forms.TabPage();
      this.HistoryLayoutTable = new System.Windows.Forms.TableLayoutPanel();
      this.HistoryTrackCountLabel = new System.Windows.Forms.Label();
      this.HistoryAgeLabel = new System.Windows.Forms.Label();
      this.TracksInHistory = new System.Windows.Forms.Label();
      this.HistoryAge = new System.Windows.Forms.Label();
      this.LastFetchTab = new System.Windows.Forms.TabPage();
      this.LastFetchLayoutTable = new System.Windows.Forms.TableLayoutPanel();
      this.label1 = new System.Windows.Forms.Label();
      this.LastFetchEntries = new System.Windows.Forms.Label();
      this.ClearAllLastFetchTimesButton = new System.Windows.Forms.Button();
      this.tabPage1 = new System.Windows.Forms.TabPage();
      this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
      this.AddToShortlistActionView = new System.Windows.Forms.DataGridView();
      this.StatTabs.SuspendLayout();
      this.HistoryTab.SuspendLayout();
      this.HistoryLayoutTable.SuspendLayout();
      this.LastFetchTab.SuspendLayout();
      this.LastFetchLayoutTable.SuspendLayout();
      this.tabPage1.SuspendLayout();
      this.tableLayoutPanel1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.AddToShortlistActionView)).BeginInit();
      this.SuspendLayout();
      // 
      // OkButton
      // 
      this.OkButton.Location = new System.Drawing.Point(777, 253);
      this.OkButton.Name = "OkButton";
      this.OkButton.Size = new System.Drawing.Size(75, 28);
      this.OkButton.TabIndex = 2;
      this.OkButton.Text = "Ok";
      this.OkButton.UseVisualStyleBackColor = true;
      this.OkButton.Click += new System.EventHandler(this.OkButtonClick);
      // 
      // StatTabs
      // 
      this.StatTabs.Controls.Add(this.HistoryTab);
      this.StatTabs.Controls.Add(this.LastFetchTab);
      this.StatTabs.Controls.Add(this.tabPage1);
      this.StatTabs.Location = new System.Drawing.Point(12, 24);
      this.StatTabs.Name = "StatTabs";
      this.StatTabs.SelectedIndex = 0;
      this.StatTabs.Size = new System.Drawing.Size(840, 201);
      this.StatTabs.TabIndex = 3;
      // 
      // HistoryTab
      // 
      this.HistoryTab.Controls.Add(this.HistoryLayoutTable);
      this.HistoryTab.Location = new System.Drawing.Point(4, 25);
      this.HistoryTab.Name = "HistoryTab";
      this.HistoryTab.Padding = new System.Windows.Forms.Padding(3);
      this.HistoryTab.Size = new System.Drawing.Size(832, 172);
      this.HistoryTab.TabIndex = 0;
      this.HistoryTab.Text = "History";
      this.HistoryTab.UseVisualStyleBackColor = true;
      // 
      // HistoryLayoutTable
      // 
      this.HistoryLayoutTable.ColumnCount = 2;
      this.HistoryLayoutTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 45.66713F));
      this.HistoryLayoutTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 54.33287F));
      this.HistoryLayoutTable.Controls.Add(this.HistoryTrackCountLabel, 0, 0);
      this.HistoryLayoutTable.Controls.Add(this.HistoryAgeLabel, 0, 1);
      this.HistoryLayoutTable.Controls.Add(this.TracksInHistory, 1, 0);
      this.HistoryLayoutTable.Controls.Add(this.HistoryAge, 1, 1);
      this.HistoryLayoutTable.Dock = System.Windows.Forms.DockStyle.Fill;
      this.HistoryLayoutTable.Location = new System.Drawing.Point(3, 3);
      this.HistoryLayoutTable.Name = "HistoryLayoutTable";
      this.HistoryLayoutTable.RowCount = 3;
      this.HistoryLayoutTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
      this.HistoryLayoutTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
      this.HistoryLayoutTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
      this.HistoryLayoutTable.Size = new System.Drawing.Size(826, 166);
      this.HistoryLayoutTable.TabIndex = 0;
      // 
      // HistoryTrackCountLabel
      // 
      this.HistoryTrackCountLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
      this.HistoryTrackCountLabel.AutoSize = true;
      this.HistoryTrackCountLabel.Location = new System.Drawing.Point(256, 6);
      this.HistoryTrackCountLabel.Name = "HistoryTrackCountLabel";
      this.HistoryTrackCountLabel.Size = new System.Drawing.Size(118, 17);
      this.HistoryTrackCountLabel.TabIndex = 0;
      this.HistoryTrackCountLabel.Text = "Tracks in History:";
      // 
      // HistoryAgeLabel
      // 
      this.HistoryAgeLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
      this.HistoryAgeLabel.AutoSize = true;
      this.HistoryAgeLabel.Location = new System.Drawing.Point(289, 36);
      this.HistoryAgeLabel.Name = "HistoryAgeLabel";
      this.HistoryAgeLabel.Size = new System.Drawing.Size(85, 17);
      this.HistoryAgeLabel.TabIndex = 1;
      this.HistoryAgeLabel.Text = "History Age:";
      // 
      // TracksInHistory
      // 
      this.TracksInHistory.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.TracksInHistory.AutoSize = true;
      this.TracksInHistory.Location = new System.Drawing.Point(380, 6);
      this.TracksInHistory.Name = "TracksInHistory";
      this.TracksInHistory.Size = new System.Drawing.Size(12, 17);
      this.TracksInHistory.TabIndex = 2;
      this.TracksInHistory.Text = ".";
      // 
      // HistoryAge
      // 
      this.HistoryAge.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.HistoryAge.AutoSize = true;
      this.HistoryAge.Location = new System.Drawing.Point(380, 36);
      this.HistoryAge.Name = "HistoryAge";
      this.HistoryAge.Size = new System.Drawing.Size(12, 17);
      this.HistoryAge.TabIndex = 3;
      this.HistoryAge.Text = ".";
      // 
      // LastFetchTab
      // 
      this.LastFetchTab.Controls.Add(this.LastFetchLayoutTable);
      this.LastFetchTab.Location = new System.Drawing.Point(4, 25);
      this.LastFetchTab.Name = "LastFetchTab";
      this.LastFetchTab.Padding = new System.Windows.Forms.Padding(3);
      this.LastFetchTab.Size = new System.Drawing.Size(832, 172);
      this.LastFetchTab.TabIndex = 1;
      this.LastFetchTab.Text = "Source Get Latest Times";
      this.LastFetchTab.UseVisualStyleBackColor = true;
      // 
      // LastFetchLayoutTable
      // 
      this.LastFetchLayoutTable.AutoScroll = true;
      this.LastFetchLayoutTable.AutoSize = true;
      this.LastFetchLayoutTable.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.LastFetchLayoutTable.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
      this.LastFetchLayoutTable.ColumnCount = 3;
      this.LastFetchLayoutTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 72.72727F));
      this.LastFetchLayoutTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 27.27273F));
      this.LastFetchLayoutTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 72F));
      this.LastFetchLayoutTable.Controls.Add(this.label1, 0, 0);
      this.LastFetchLayoutTable.Controls.Add(this.LastFetchEntries, 1, 0);
      this.LastFetchLayoutTable.Controls.Add(this.ClearAllLastFetchTimesButton, 2, 0);
      this.LastFetchLayoutTable.Dock = System.Windows.Forms.DockStyle.Fill;
      this.LastFetchLayoutTable.Location = new System.Drawing.Point(3, 3);
      this.LastFetchLayoutTable.Name = "LastFetchLayoutTable";
      this.LastFetchLayoutTable.RowCount = 1;
      this.LastFetchLayoutTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 167F));
      this.LastFetchLayoutTable.Size = new System.Drawing.Size(826, 166);
      this.LastFetchLayoutTable.TabIndex = 0;
      // 
      // label1
      // 
      this.label1.Anchor = System.Windows.Forms.AnchorStyles.Right;
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(483, 76);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(56, 17);
      this.label1.TabIndex = 0;
      this.label1.Text = "Entries:";
      // 
      // LastFetchEntries
      // 
      this.LastFetchEntries.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.LastFetchEntries.AutoSize = true;
      this.LastFetchEntries.Location = new System.Drawing.Point(546, 76);
      this.LastFetchEntries.Name = "LastFetchEntries";
      this.LastFetchEntries.Size = new System.Drawing.Size(12, 17);
      this.LastFetchEntries.TabIndex = 1;
      this.LastFetchEntries.Text = ".";
      // 
      // ClearAllLastFetchTimesButton
      // 
      this.ClearAllLastFetchTimesButton.Anchor = System.Windows.Forms.AnchorStyles.None;
      this.ClearAllLastFetchTimesButton.Enabled = false;
      this.ClearAllLastFetchTimesButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.ClearAllLastFetchTimesButton.Location = new System.Drawing.Point(755, 74);
      this.ClearAllLastFetchTimesButton.Name = "ClearAllLastFetchTimesButton";
      this.ClearAllLastFetchTimesButton.Size = new System.Drawing.Size(56, 20);
      this.ClearAllLastFetchTimesButton.TabIndex = 2;
      this.ClearAllLastFetchTimesButton.Tag = "ALL";
      this.ClearAllLastFetchTimesButton.Text = "clear all";
      this.ClearAllLastFetchTimesButton.UseVisualStyleBackColor = true;
      this.ClearAllLastFetchTimesButton.Click += new System.EventHandler(this.ClearLastFetchTimesButtonClick);
      // 
      // tabPage1
      // 
      this.tabPage1.Controls.Add(this.tableLayoutPanel1);
      this.tabPage1.Location = new System.Drawing.Point(4, 25);
      this.tabPage1.Name = "tabPage1";
      this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
      this.tabPage1.Size = new System.Drawing.Size(832, 172);
      this.tabPage1.TabIndex = 2;
      this.tabPage1.Text = "Add To Shortlist";
      this.tabPage1.UseVisualStyleBackColor = true;
      // 
      // tableLayoutPanel1
      // 
      this.tableLayoutPanel1.ColumnCount = 1;
      this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
      this.tableLayoutPanel1.Controls.Add(this.AddToShortlistActionView, 0, 0);
      this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tableLayoutPanel1.Location = new System.Drawing.Point(3, 3);
      this.tableLayoutPanel1.Name = "tableLayoutPanel1";
      this.tableLayoutPanel1.RowCount = 1;
      this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
      this.tableLayoutPanel1.Size = new System.Drawing.Size(826, 166);
      this.tableLayoutPanel1.TabIndex = 0;
      // 
      // AddToShortlistActionView
      // 
      this.AddToShortlistActionView.AllowUserToAddRows = false;
      this.AddToShortlistActionView.AllowUserToDeleteRows = false;
      this.AddToShortlistActionView.AllowUserToOrderColumns = true;
      this.AddToShortlistActionView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.AddToShortlistActionView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.AddToShortlistActionView.Location = new System.Drawing.Point(3, 3);
      this.AddToShortlistActionView.Name = "AddToShortlistActionView";
      this.AddToShortlistActionView.ReadOnly = true;
      this.AddToShortlistActionView.RowTemplate.Height = 24;
      this.AddToShortlistActionView.Size = new System.Drawing.Size(820, 160);
      this.AddToShortlistActionView.TabIndex = 0;
      // 
      // StatsGUI
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(864, 293);
      this.Controls.Add(this.StatTabs);
      this.Controls.Add(this.OkButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "StatsGUI";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Statistics";
      this.Load += new System.EventHandler(this.StatsGUILoad);
      this.StatTabs.ResumeLayout(false);
      this.HistoryTab.ResumeLayout(false);
      this.HistoryLayoutTable.ResumeLayout(false);
      this.HistoryLayoutTable.PerformLayout();
      this.LastFetchTab.ResumeLayout(false);
      this.LastFetchTab.PerformLayout();
      this.LastFetchLayoutTable.ResumeLayout(false);
      this.LastFetchLayoutTable.PerformLayout();
      this.tabPage1.ResumeLayout(false);
      this.tableLayoutPanel1.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.AddToShortlistActionView)).EndInit();
      this.ResumeLayout(false);
    }
  }
}
