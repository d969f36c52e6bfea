/*
 * Hosts a scene editor window that edits a TerrainConfig in memory: scene components, ambient
 * sound ranges and per-location terrain settings, with the SceneCanvas as the visual surface.
 * Canvas events flow into ChangeItem and RemoveSelection, which rewrite document.elements, push
 * undo snapshots and call view.ApplyChanges so the canvas redraws from the document. The shared
 * `updating` flag marks programmatic control writes, so that their change events do not echo back
 * as user edits. The integer `mode` (0 scene, 1 sound, 2 terrain) decides which inspector, fields
 * and component kinds are shown. Verify runs the window headless as a self-test and saves
 * screenshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JalriNia {
  /// <summary>
  /// The window owns the document for its lifetime. Every edit goes through document.elements, and
  /// the canvas is refreshed with ApplyChanges after each change.
  /// </summary>
  sealed class EditorWindow : Form {
    internal static readonly Color Background = Color.FromArgb(20, 30, 27);
    internal static readonly Color Surface = Color.FromArgb(30, 44, 38);
    internal static readonly Color Border = Color.FromArgb(65, 87, 74);
    internal static readonly Color TextColor = Color.FromArgb(235, 228, 209);
    internal static readonly Color Dim = Color.FromArgb(163, 183, 169);
    internal static readonly Color Amber = Color.FromArgb(223, 186, 121);
    readonly TerrainConfig document;
    readonly SceneCanvas view;
    readonly ComboBox places = ChoiceBox();
    readonly ComboBox types = ChoiceBox();
    readonly Button sceneMode;
    readonly Button soundMode;
    readonly Button terrainMode;
    readonly Button saveButton;
    readonly Button undoButton;
    readonly Button placeButton;
    readonly Button resetButton;
    readonly Button deleteButton;
    readonly Button listenButton;
    readonly Button mergeButton;
    readonly ListBox objects = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
    readonly WorldViewBar scroll = new WorldViewBar { Dock = DockStyle.Bottom };
    readonly Label status = TextLabel("", Dim), coordinates = TextLabel("", Dim), selectedName = TextLabel("未选择", TextColor);
    readonly NumericUpDown xField = Number(0, 276479, 0), yField = Number(0, 94, 0), scaleField = Number(25, 400, 0, 5);
    readonly NumericUpDown endField = Number(0, 276479, 1), widthField = Number(SceneElement.MinSoundWidth, SceneElement.MaxSoundWidth, 1, 16), volumeField = Number(0, 200, 0, 5);
    readonly Label measureLabel = TextLabel("大小 %", Dim), xLabel = TextLabel("横坐标 X", Dim), yLabel = TextLabel("高度坐标 Y", Dim), volumeLabel = TextLabel("音量 %", Dim);
    readonly Panel inspector = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14), BackColor = Surface };
    readonly Panel elementPanel = new Panel { Dock = DockStyle.Fill };
    readonly Panel terrainPanel = new Panel { Dock = DockStyle.Fill };
    readonly System.Media.SoundPlayer audio = new System.Media.SoundPlayer();
    readonly Icon windowIcon = Program.LoadAppIcon(SystemInformation.IconSize);
    /// <summary>
    /// Each entry is one undo group: the snapshots taken before a single user action. A merge
    /// pushes several snapshots at once so that one Undo restores all of them.
    /// </summary>
    readonly Stack<IEnumerable<UndoStep>> history = new Stack<IEnumerable<UndoStep>>();
    readonly TextBox locationName = new TextBox { Dock = DockStyle.Top };
    readonly NumericUpDown water = Number(0, 100, 0), foliage = Number(0, 200, 0, 5), relief = Number(50, 200, 0, 5);
    readonly ComboBox landmark = ChoiceBox();
    ActionEditor actionEditor;
    readonly Action<bool> showActions;
    /// <summary>
    /// Holds the bytes of the current preview so the SoundPlayer can read them. It is disposed and
    /// replaced on each Listen call.
    /// </summary>
    MemoryStream playback;
    /// <summary>
    /// `updating` suppresses change handlers while code fills controls. `dirty` drives the unsaved
    /// marker and the close prompt. `verification` skips that prompt during the self-test.
    /// </summary>
    bool updating, dirty, verification;
    int mode;
    /// <summary>
    /// lastEdited and lastEditTime let Remember merge rapid repeated edits of one element into a
    /// single undo step.
    /// </summary>
    string lastEdited;
    int lastEditTime;
    Button pathColor;
    /// <summary>
    /// The config is handed to WorldTerrain before the canvas is built, so place names and sections
    /// read from this document. `start` is the canvas's initial center X.
    /// </summary>
    public EditorWindow(TerrainConfig document, double start, AnimalKind animal = AnimalKind.Fox) {
      this.document = document; WorldTerrain.SetConfig(document); Font = new Font("Microsoft YaHei UI", 10F, GraphicsUnit.Point); Text = "Take A Walk · 场景编辑器"; Icon = windowIcon; BackColor = Background; ForeColor = TextColor;
      AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1180, 740); MinimumSize = new Size(900, 640); KeyPreview = true;
      view = new SceneCanvas(start) { Dock = DockStyle.Fill };
      TableLayoutPanel baseLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(16, 10, 16, 12) }; baseLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 53)); baseLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 51)); baseLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); baseLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 33)); Controls.Add(baseLayout);
      TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty }; header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124)); header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      Label title = TextLabel("Take A Walk · 场景编辑器", TextColor); title.Font = new Font(Font, FontStyle.Bold); title.Dock = DockStyle.Fill; header.Controls.Add(title, 0, 0); saveButton = Button("保存并应用", delegate { Save(); }, true); saveButton.AutoSize = false; saveButton.Dock = DockStyle.Fill; header.Controls.Add(saveButton, 2, 0); baseLayout.Controls.Add(header, 0, 0);
      FlowLayoutPanel toolbar = Horizontal(); sceneMode = Button("场景组件", delegate { ChangeMode(0); }); soundMode = Button("环境音轨", delegate { ChangeMode(1); }); terrainMode = Button("地貌参数", delegate { ChangeMode(2); }); toolbar.Controls.AddRange(new Control[] { sceneMode, soundMode, terrainMode });
      places.Width = 160; toolbar.Controls.Add(places); toolbar.Controls.Add(Button("－", delegate { view.SetZoom(view.Zoom / 1.25); })); toolbar.Controls.Add(Button("＋", delegate { view.SetZoom(view.Zoom * 1.25); }));
      // Each of the four time entries maps by index to the SkyTime value at the same position in
      // the array.
      ComboBox time = ChoiceBox(); time.Width = 106; time.Items.AddRange(new object[] { "白天", "清晨", "黄昏", "夜晚" }); time.SelectedIndex = 0; time.SelectedIndexChanged += delegate { view.SkyTime = new[] { 360, 207, 516, 30 }[time.SelectedIndex]; }; toolbar.Controls.Add(time);
      undoButton = Button("撤销", delegate { Undo(); }); baseLayout.Controls.Add(toolbar, 0, 1);
      TableLayoutPanel main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty }; main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
      Panel canvasFrame = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), BackColor = Background };
      Panel footer = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Surface }; coordinates.Dock = DockStyle.Fill; coordinates.Padding = new Padding(12, 0, 0, 0); footer.Controls.Add(coordinates);
      scroll.CenterRequested += view.MoveCenter;
      canvasFrame.Controls.Add(view); canvasFrame.Controls.Add(scroll); canvasFrame.Controls.Add(footer);
      main.Controls.Add(canvasFrame, 0, 0); main.Controls.Add(inspector, 1, 0);
      Panel moduleFrame = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
      moduleFrame.Controls.Add(main);
      baseLayout.Controls.Add(moduleFrame, 0, 2);
      status.Dock = DockStyle.Fill; baseLayout.Controls.Add(status, 0, 3);
      FlowLayoutPanel sideMode = Horizontal(); Button environment = Button("环境", null); Button motions = Button("动作", null); environment.BackColor = Border; sideMode.Controls.AddRange(new Control[] { environment, motions }); header.Controls.Add(sideMode, 1, 0);
      // Switches between the environment editor and the action editor. The ActionEditor is created
      // only the first time it is shown and is kept afterwards. Hiding it pauses it, and any
      // ambient preview is stopped. Setting the toolbar and status row heights to 0 collapses them
      // while actions are shown.
      showActions = delegate(bool active) {
        audio.Stop();
        if (active && actionEditor == null) {
          actionEditor = new ActionEditor(animal);
          moduleFrame.Controls.Add(actionEditor);
        }
        if (actionEditor != null) {
          actionEditor.Visible = active;
          if (!active) actionEditor.Pause();
        }
        main.Visible = toolbar.Visible = status.Visible = !active;
        baseLayout.RowStyles[1].Height = active ? 0 : 51;
        baseLayout.RowStyles[3].Height = active ? 0 : 33;
        environment.BackColor = active ? Surface : Border;
        motions.BackColor = active ? Border : Surface;
      };
      environment.Click += delegate { showActions(false); };
      motions.Click += delegate { showActions(true); };
      placeButton = Button("在画布添加", delegate { BeginPlacement(); }, true); listenButton = Button("试听", delegate { Listen(); }); mergeButton = Button("合并同类", delegate { MergeSounds(); }); deleteButton = Button("删除", delegate { RemoveSelection(false); }); resetButton = Button("恢复原组件", delegate { RemoveSelection(true); });
      BuildElementInspector(); BuildTerrainInspector(); inspector.Controls.Add(terrainPanel); inspector.Controls.Add(elementPanel);
      // A canvas drag reports the element it changed. Sound items pass refreshList true so the
      // object list is rebuilt.
      view.ViewChanged += SyncView; view.SelectionChanged += delegate { SyncItem(); }; view.Edited += delegate(SceneElement item) { ChangeItem(item, item.IsSound); };
      // The `updating` check keeps SyncView's reselection of the row from feeding back into the
      // canvas selection.
      objects.SelectedIndexChanged += delegate { ItemRow choice = objects.SelectedItem as ItemRow; if (!updating && choice != null) view.SelectItem(choice.Item); };
      places.SelectedIndexChanged += delegate { if (!updating && places.SelectedIndex >= 0) view.MoveCenter(WorldTerrain.PlaceCenter(places.SelectedIndex)); };
      // Each numeric field routes through UpdateFields, which tells the fields apart by reference.
      foreach (NumericUpDown field in new NumericUpDown[] { xField, yField, scaleField, endField, widthField, volumeField }) field.ValueChanged += delegate { UpdateFields(field); };
      // ChangeMode runs last because it fills the type list and calls SyncItem and SyncTerrain,
      // which need every control created above.
      RebuildPlaces(); ChangeMode(0); SyncView();
    }
    void BuildElementInspector() {
      // Six fixed-height rows followed by the object list, which takes the remaining height.
      TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 }; foreach (int h in new[] { 29, 39, 45, 32, 128, 43 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      layout.Controls.Add(TextLabel("添加组件", Dim), 0, 0); types.Dock = DockStyle.Fill; layout.Controls.Add(types, 0, 1);
      FlowLayoutPanel actions = Horizontal(); actions.Controls.AddRange(new Control[] { placeButton, listenButton, mergeButton }); layout.Controls.Add(actions, 0, 2);
      selectedName.Dock = DockStyle.Fill; layout.Controls.Add(selectedName, 0, 3);
      TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
      fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 51));
      foreach (int h in new[] { 29, 29, 29, 29 }) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
      fields.Controls.Add(xLabel, 0, 0); fields.Controls.Add(yLabel, 0, 1); fields.Controls.Add(measureLabel, 0, 2); fields.Controls.Add(volumeLabel, 0, 3);
      // yField and endField share one cell, and so do scaleField and widthField. ChangeMode shows
      // only one of each pair, depending on whether sound mode is active.
      fields.Controls.Add(xField, 1, 0); Panel vertical = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty }; vertical.Controls.Add(yField); vertical.Controls.Add(endField); fields.Controls.Add(vertical, 1, 1);
      Panel sizeField = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty }; sizeField.Controls.Add(scaleField); sizeField.Controls.Add(widthField); fields.Controls.Add(sizeField, 1, 2); fields.Controls.Add(volumeField, 1, 3); layout.Controls.Add(fields, 0, 4);
      FlowLayoutPanel removal = Horizontal(); removal.Controls.AddRange(new Control[] { deleteButton, resetButton, undoButton }); layout.Controls.Add(removal, 0, 5);
      objects.BackColor = Background; objects.ForeColor = TextColor; layout.Controls.Add(objects, 0, 6); elementPanel.Controls.Add(layout);
    }
    void BuildTerrainInspector() {
      TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Top, Height = 287, ColumnCount = 2, RowCount = 7 }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57)); for (int i = 0; i < 7; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 39));
      layout.Controls.Add(TextLabel("地点设置", TextColor), 0, 0); locationName.BackColor = Background; locationName.ForeColor = TextColor; locationName.MaxLength = 12;
      // Edits the path color of the location under the canvas center. The stored color is opaque,
      // so alpha is forced to FF for the dialog. The result is masked back to 24 bits and also
      // written as "#RRGGBB" text.
      foreach (string name in new[] { "栈桥", "石拱", "风车", "瞭望塔", "谷仓", "小屋", "围栏", "水磨坊", "无地标" }) landmark.Items.Add(name); landmark.Dock = DockStyle.Top; pathColor = Button("选择颜色", delegate {
        TerrainLocation here = document.locations[WorldTerrain.SectionAt(view.Center)];
        using (ColorDialog dialog = new ColorDialog { Color = Color.FromArgb(here.PathRgb | unchecked((int)0xFF000000)) }) if (dialog.ShowDialog(this) == DialogResult.OK) { here.PathRgb = dialog.Color.ToArgb() & 0xFFFFFF; here.pathColor = "#" + here.PathRgb.ToString("X6"); DirtyTerrain(); SyncTerrain(); }
      }, false);      Control[] controls = { locationName, water, foliage, relief, pathColor, landmark };
      string[] labels = { "地点名称", "水岸 %", "植被 %", "远景起伏 %", "步道颜色", "默认地标" };
      for (int i = 0; i < controls.Length; i++) { layout.Controls.Add(TextLabel(labels[i], Dim), 0, i + 1); layout.Controls.Add(controls[i], 1, i + 1); }
      // The name is written on Validated, not on every keystroke. The other fields write
      // immediately. WriteTerrain ignores all of these while `updating` is set.
      locationName.Validated += delegate { WriteTerrain(); }; water.ValueChanged += delegate { WriteTerrain(); }; foliage.ValueChanged += delegate { WriteTerrain(); }; relief.ValueChanged += delegate { WriteTerrain(); }; landmark.SelectedIndexChanged += delegate { WriteTerrain(); }; terrainPanel.Controls.Add(layout);
    }
    /// <summary>
    /// Mode 0 is scene components, 1 is sound ranges and 2 is terrain. A mode change cancels any
    /// pending placement and stops the preview.
    /// </summary>
    void ChangeMode(int value) {
      audio.Stop(); mode = value; view.Placing = null; view.ObjectEditing = mode != 2; view.Cursor = Cursors.Default; elementPanel.Visible = mode != 2; terrainPanel.Visible = mode == 2; view.ShowSounds = mode == 1;
      sceneMode.BackColor = mode == 0 ? Border : Surface; soundMode.BackColor = mode == 1 ? Border : Surface; terrainMode.BackColor = mode == 2 ? Border : Surface; types.Items.Clear();
      // Sound mode lists kinds 15 to 18. The other modes list kinds 0 to 14 and 22, so kinds 19 to
      // 21 never appear here.
      for (int i = 0; i <= 22; i++) if (mode == 1 ? i >= 15 && i <= 18 : i < 15 || i > 21) types.Items.Add(new KindRow((ElementKind)i));
      // Scene mode also offers one landmark row per biome and variant. Style holds the biome's
      // first place index (biome × PlacesPerBiome), and KindRow.ToString divides it back to find
      // the landmark name.
      if (mode == 0) { types.Items.Add(new KindRow(ElementKind.Foreground)); for (int landmark = 0; landmark < Biomes.Count; landmark++) for (int variant = 0; variant < 4; variant++) types.Items.Add(new KindRow(ElementKind.Signature, landmark * Biomes.PlacesPerBiome, variant)); }
      if (types.Items.Count > 0) types.SelectedIndex = 0;
      // The maximum is set to 276479.9 so the sound start and end can use one decimal place. The
      // constructor's integer maximum of 276479 would block that.
      listenButton.Visible = mergeButton.Visible = mode == 1; placeButton.Text = mode == 1 ? "添加区间" : "在画布添加"; xField.DecimalPlaces = mode == 1 ? 1 : 0; xField.Maximum = endField.Maximum = 276479.9M; xLabel.Text = mode == 1 ? "起点 X" : "横坐标 X"; yLabel.Text = mode == 1 ? "终点 X" : "高度坐标 Y"; endField.Visible = mode == 1; yField.Visible = mode != 1; widthField.Visible = volumeField.Visible = volumeLabel.Visible = mode == 1; scaleField.Visible = mode != 1; measureLabel.Text = mode == 1 ? "区间宽度" : "大小 %";
      SyncItem(); SyncTerrain(); Hint();
    }
    /// <summary>
    /// The unsaved-changes notice takes priority over the mode's usage hint. The undo button is
    /// enabled only while history has entries.
    /// </summary>
    void Hint() { status.Text = dirty ? "有未保存的修改 · Ctrl+S 保存并应用" : mode == 1 ? "拖动区间移动 · 拉动两端调整范围 · 合并同类区间" : "左键选择或拖动组件  ·  右键或中键拖动画布  ·  滚轮以鼠标位置为中心缩放"; saveButton.Text = dirty ? "保存并应用 *" : "保存并应用"; undoButton.Enabled = history.Count > 0; }
    /// <summary>
    /// Returns at once if already updating, because setting places.SelectedIndex below would
    /// otherwise trigger recentering. The object list is rebuilt from the visible items, and the
    /// selected element's row is reselected by id.
    /// </summary>
    void SyncView() {
      if (updating) return; updating = true; int index = WorldTerrain.SectionAt(view.Center); places.SelectedIndex = index; coordinates.Text = WorldTerrain.PlaceName(index) + "    X " + ((int)view.Center).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "    " + view.Zoom.ToString("0.0#") + "×"; scroll.SetView(view.LeftEdge, view.ViewWidth); objects.BeginUpdate(); objects.Items.Clear();
      foreach (SceneElement item in view.VisibleItems()) { int row = objects.Items.Add(new ItemRow(item)); if (view.Selected != null && view.Selected.id == item.id) objects.SelectedIndex = row; }
      // In terrain mode the center may have crossed into another location, so the terrain fields
      // are reloaded.
      objects.EndUpdate(); updating = false; if (mode == 2) SyncTerrain();
    }
    /// <summary>
    /// Called again after terrain edits so a renamed location shows its new name in the place list.
    /// </summary>
    void RebuildPlaces() { updating = true; places.BeginUpdate(); places.Items.Clear(); for (int i = 0; i < TerrainConfig.LocationCount; i++) places.Items.Add(WorldTerrain.PlaceName(i)); places.SelectedIndex = WorldTerrain.SectionAt(view.Center); places.EndUpdate(); updating = false; }
    void SyncTerrain() {
      // The pathColor check covers calls that arrive before the terrain inspector exists. Stored
      // fractions are shown as rounded percentages, for example 0.37 shows as 37.
      if (updating || pathColor == null) return;
      updating = true; TerrainLocation here = document.locations[WorldTerrain.SectionAt(view.Center)]; locationName.Text = here.name; water.Value = (decimal)Math.Round(here.water * 100); foliage.Value = (decimal)Math.Round(here.foliage * 100); relief.Value = (decimal)Math.Round(here.relief * 100); landmark.SelectedIndex = here.landmark; pathColor.Text = here.pathColor; updating = false;
    }
    void WriteTerrain() {
      // Writes only in terrain mode and only when a landmark is chosen. A blank or all-space name
      // keeps the old name. Percentages go back to fractions, so 150 becomes 1.5.
      if (updating || mode != 2 || landmark.SelectedIndex < 0) return; TerrainLocation here = document.locations[WorldTerrain.SectionAt(view.Center)]; string name = locationName.Text.Trim(); if (name.Length > 0) here.name = name; here.water = (double)water.Value / 100; here.foliage = (double)foliage.Value / 100; here.relief = (double)relief.Value / 100; here.landmark = landmark.SelectedIndex; DirtyTerrain();
    }
    /// <summary>
    /// A terrain change reapplies the whole document to the canvas and refreshes place names.
    /// </summary>
    void DirtyTerrain() { dirty = true; RebuildPlaces(); view.ApplyChanges(document, true); Hint(); }
    /// <summary>
    /// Only arms the canvas for placement. The canvas does the actual add when clicked, and Escape
    /// in ProcessCmdKey disarms it.
    /// </summary>
    void BeginPlacement() { if (types.SelectedItem == null || mode == 2) return; KindRow choice = (KindRow)types.SelectedItem; view.Placing = choice.Kind; view.PlacementStyle = choice.Style; view.PlacementVariant = choice.Variant; view.Cursor = Cursors.Cross; status.Text = (mode == 1 ? "点击「" : "在画布上点击放置「") + choice + (mode == 1 ? "」轨道放置区间。Esc 取消。" : "」。Esc 取消。"); view.Focus(); }
    void SyncItem() {
      // `updating` stays set while the fields are filled, so their ValueChanged handlers do
      // nothing.
      SceneElement element = view.Selected; updating = true; selectedName.Text = element == null ? "未选择" : element.Label;
      // Reset is offered only for default elements that already have an entry in
      // document.elements, because only those differ from the default.
      bool any = element != null; xField.Enabled = yField.Enabled = endField.Enabled = scaleField.Enabled = widthField.Enabled = volumeField.Enabled = any; deleteButton.Enabled = any; listenButton.Enabled = mergeButton.Enabled = any && element.IsSound; resetButton.Enabled = any && element.IsDefault && document.elements.Exists(item => item.id == element.id);
      if (element != null) {
        // Sound ranges show start, end, width and volume. Volume is stored as a fraction and shown
        // as a percentage.
        if (element.IsSound) { xField.Value = FieldCoordinate(element.SoundStart); endField.Value = FieldCoordinate(element.SoundEnd); volumeField.Value = (decimal)Math.Round(element.volume * 100); widthField.Value = (decimal)Math.Round(element.width, 1); }
        else { xField.Value = (decimal)Math.Min(276479, Math.Round(element.x)); yField.Value = (decimal)Math.Round(element.y); scaleField.Value = (decimal)Math.Round(element.scale * 100); }
      }
      updating = false;
    }
    /// <summary>
    /// Wraps the value, rounds it to one decimal and wraps again, so a value that rounding pushes
    /// to the edge of the range is wrapped a second time.
    /// </summary>
    static decimal FieldCoordinate(double x) { return (decimal)Route.Wrap(Math.Round(Route.Wrap(x), 1)); }
    /// <summary>
    /// Builds an edited copy of the selection from the changed field and commits it with
    /// ChangeItem. The canvas's element is never changed directly.
    /// </summary>
    void UpdateFields(NumericUpDown field) {
      if (updating || view.Selected == null) return;
      SceneElement edited = view.Selected.Copy();
      if (edited.IsSound) {
        double start = field == xField ? (double)xField.Value : edited.SoundStart;
        double end = field == endField ? (double)endField.Value : edited.SoundEnd;
        // When start or end changes, the width is recomputed from the pair. For start 100 and end
        // 340 the difference is 240 before wrapping. A width outside the allowed bounds only shows
        // a message and leaves the document unchanged.
        if (field == xField || field == endField) { edited.width = Route.Wrap(end - start); if (edited.width < SceneElement.MinSoundWidth || edited.width > SceneElement.MaxSoundWidth) { status.Text = "起点到终点的长度应介于 " + SceneElement.MinSoundWidth + " 和 " + SceneElement.MaxSoundWidth + "。"; return; } }
        if (field == widthField) edited.width = (double)widthField.Value;
        // The sound's x is the wrapped midpoint, start + width / 2. A volume change keeps both
        // position and width.
        if (field != volumeField) edited.x = Route.Wrap(start + edited.width / 2);
        if (field == volumeField) edited.volume = (double)volumeField.Value / 100;
        // Marks the sound as a user-set interval.
        edited.interval = true;
      } else {
        edited.x = (double)xField.Value; edited.y = (double)yField.Value; edited.scale = (double)scaleField.Value / 100;
      }
      view.SelectItem(edited); ChangeItem(edited, true);
    }
    /// <summary>
    /// Asks TerrainEdits to merge the selected range with matching ranges. If no merge is possible,
    /// the reason is shown and nothing changes.
    /// </summary>
    void MergeSounds() {
      SceneElement selected = view.Selected;
      if (selected == null || !selected.IsSound) return;
      List<SceneElement> members; string reason; SceneElement merged = TerrainEdits.MergeSound(document, selected, out members, out reason);
      if (merged == null) { status.Text = reason; return; }
      // Every member is snapshotted before ApplyMerge, and all snapshots are pushed as one undo
      // group. Clearing lastEdited keeps the next edit from joining this group.
      List<UndoStep> originals = members.ConvertAll(item => Snapshot(item.id));
      TerrainEdits.ApplyMerge(document, merged, members);
      history.Push(originals); lastEdited = null; view.SelectItem(merged); view.ApplyChanges(document, true); dirty = true; Hint(); status.Text = "已合并 " + members.Count + " 个同类区间。";
    }
    /// <summary>
    /// Adds or replaces the document entry with the element's id. Remember runs before the write so
    /// the snapshot holds the previous state.
    /// </summary>
    void ChangeItem(SceneElement item, bool refreshList) {
      int index = document.elements.FindIndex(entry => entry.id == item.id);
      // The 4096 cap applies only to new entries. Replacing an existing entry is always accepted.
      if (index < 0 && document.elements.Count >= 4096) { status.Text = "单个世界最多保存 4096 处组件修改。"; return; }
      Remember(item.id, false); if (index < 0) document.elements.Add(item); else document.elements[index] = item; dirty = true; view.ApplyChanges(document, refreshList); SyncItem(); Hint();
    }
    /// <summary>
    /// reset true drops the entry so the element returns to its default. reset false on a default
    /// element leaves a copy flagged removed, which hides it. Non-default elements are simply
    /// deleted.
    /// </summary>
    void RemoveSelection(bool reset) {
      SceneElement current = view.Selected; if (current == null) return; Remember(current.id, true); document.elements.RemoveAll(item => item.id == current.id);
      if (!reset && current.IsDefault) { SceneElement removedDefault = current.Copy(); removedDefault.removed = true; document.elements.Add(removedDefault); }
      view.SelectItem(null); view.ApplyChanges(document, true); dirty = true; Hint();
    }
    /// <summary>
    /// Pushes a snapshot unless the same id was last edited under 500 ms ago. lastEditTime updates
    /// on every call, so a drag with edits at 0, 200 and 600 ms pushes only once. A forced call
    /// always pushes and clears lastEdited.
    /// </summary>
    void Remember(string id, bool force) {
      int now = Environment.TickCount; if (force || lastEdited != id || now - lastEditTime > 500) history.Push(new[] { Snapshot(id) }); lastEditTime = now; lastEdited = force ? null : id;
    }
    /// <summary>
    /// A null Before records that the id had no entry at the time.
    /// </summary>
    UndoStep Snapshot(string id) { SceneElement before = document.elements.Find(item => item.id == id); return new UndoStep(id, before == null ? null : before.Copy()); }
    void Undo() {
      if (history.Count == 0) return;
      // Each step removes the current entries for its id and restores the saved copy, if any. A
      // step with null Before therefore removes an element that was added after it.
      foreach (UndoStep previous in history.Pop()) { document.elements.RemoveAll(item => item.id == previous.Id); if (previous.Before != null) document.elements.Add(previous.Before); }
      // The selection is cleared and the document stays dirty, because undoing is itself an
      // unsaved change.
      lastEdited = null; view.SelectItem(null); view.ApplyChanges(document, true); dirty = true; Hint();
    }
    void Save() {
      // Only these three exception types are caught and reported in the status bar. dirty is
      // cleared only after SaveUser returns.
      try { document.SaveUser(); dirty = false; Hint(); status.Text = "已保存。运行中的桌宠会自动刷新场景和声源。"; }
      catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is FormatException) { status.Text = "保存失败  " + exception.Message; }
    }
    /// <summary>
    /// Cue sounds are not previewed. The previous stream is disposed before a new one is built from
    /// PreviewAmbience.
    /// </summary>
    void Listen() { SceneElement item = view.Selected; if (item == null || !item.IsSound || item.IsCue) return; audio.Stop(); if (playback != null) playback.Dispose(); playback = new MemoryStream(Soundscape.PreviewAmbience(item)); audio.Stream = playback; try { audio.Play(); } catch (InvalidOperationException exception) { status.Text = exception.Message; } }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      if (keyData == (Keys.S | Keys.Control)) { Save(); return true; }
      // Undo and Delete act only while the canvas or object list has focus, so these keys still
      // work normally in text and number fields.
      if (keyData == (Keys.Z | Keys.Control) && (view.Focused || objects.Focused)) { Undo(); return true; }
      if (keyData == Keys.Delete && (view.Focused || objects.Focused)) { RemoveSelection(false); return true; }
      if (keyData == Keys.Escape && view.Placing != null) { view.Placing = null; view.Cursor = Cursors.Default; Hint(); return true; }
      return base.ProcessCmdKey(ref msg, keyData);
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
      base.OnFormClosing(e);
      // No prompt when nothing changed, during the self-test, when another handler already
      // cancelled, or during Windows shutdown.
      if (!dirty || verification || e.Cancel || e.CloseReason == CloseReason.WindowsShutDown) return;
      DialogResult answer = MessageBox.Show(this, "保存这次场景修改后再退出？", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
      // After Yes, closing is cancelled if Save failed, because dirty is still set.
      if (answer == DialogResult.Yes) { Save(); e.Cancel = dirty; } else if (answer == DialogResult.Cancel) e.Cancel = true;
    }
    protected override void Dispose(bool disposing) { if (disposing) { audio.Dispose(); if (playback != null) playback.Dispose(); windowIcon.Dispose(); } base.Dispose(disposing); }
    static string ElementKindName(ElementKind kind) {
      return SceneElement.Name(kind);
    }
    /// <summary>
    /// Shared button style used by other windows as well. A primary button gets the amber fill and
    /// dark text.
    /// </summary>
    internal static Button Button(string label, EventHandler action, bool primary = false) {
      Button button = new Button {
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Text = label, BackColor = primary ? Amber : Surface, ForeColor = primary ? Background : TextColor, FlatStyle = FlatStyle.Flat,
        Margin = new Padding(0, 3, 7, 5), Padding = new Padding(8, 2, 8, 2), Height = 33
      }; button.FlatAppearance.BorderColor = Border; button.Click += action; return button;
    }
    internal static Label TextLabel(string text, Color color) { return new Label { Text = text, ForeColor = color, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }; }
    internal static FlowLayoutPanel Horizontal() { return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty }; }
    internal static ComboBox ChoiceBox() {
      // Owner-drawn so the drop-down list uses the dark palette instead of system colors.
      ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Background, ForeColor = TextColor, FlatStyle = FlatStyle.Flat, DrawMode = DrawMode.OwnerDrawFixed, Margin = new Padding(0, 6, 12, 0) };
      box.DrawItem += delegate(object sender, DrawItemEventArgs e) {
        if (e.Index < 0) return;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (SolidBrush fill = new SolidBrush(selected ? Border : Background)) e.Graphics.FillRectangle(fill, e.Bounds);
        Rectangle text = new Rectangle(e.Bounds.X + 5, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, box.GetItemText(box.Items[e.Index]), box.Font, text, TextColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
      };
      return box;
    }
    sealed class KindRow {
      public readonly ElementKind Kind; public readonly int Style; public readonly int Variant;
      public KindRow(ElementKind kind, int style = -1, int variant = 0) { Kind = kind; Style = style; Variant = variant; }
      /// <summary>
      /// Landmark rows are named from the Biomes table by biome index and variant. All other rows
      /// use the kind's name.
      /// </summary>
      public override string ToString() { return Kind != ElementKind.Signature ? ElementKindName(Kind) : Biomes.Landmarks[Style / Biomes.PlacesPerBiome, Variant]; }
    }
    sealed class UndoStep {
      public readonly string Id; public readonly SceneElement Before;
      public UndoStep(string id, SceneElement before) { Id = id; Before = before; }
    }
    /// <summary>
    /// Shown in the object list as the label plus X, or as start → end for sound ranges.
    /// </summary>
    sealed class ItemRow { public readonly SceneElement Item; public ItemRow(SceneElement item) { Item = item; } public override string ToString() { return Item.Label + "  ·  X " + (Item.IsSound ? FieldCoordinate(Item.SoundStart).ToString("0.#") + " → " + FieldCoordinate(Item.SoundEnd).ToString("0.#") : Math.Round(Item.x).ToString("0")); } }
    static NumericUpDown Number(int minimum, int maximum, int decimals, int step = 1) {
      return new NumericUpDown { Minimum = minimum, Maximum = maximum, DecimalPlaces = decimals, Increment = step, BackColor = Background, ForeColor = TextColor, Dock = DockStyle.Top, Margin = new Padding(1), BorderStyle = BorderStyle.FixedSingle };
    }
    /// <summary>
    /// Self-test that drives a real window through a fixed sequence and throws
    /// InvalidOperationException at the first broken expectation. Screenshots go to `output` and to
    /// a "-action.png" file next to it.
    /// </summary>
    internal static void Verify(string output) {
      ActionTimeline.Verify(); Soundscape.VerifyEditorAudio(); TerrainConfig sample = WorldTerrain.Defaults(); EditorWindow window = new EditorWindow(sample, Route.StartX, AnimalKind.Fox) { verification = true };
      try {
        window.Show(); Application.DoEvents(); window.view.MoveCenter(Biomes.LandmarkX(4, 1)); window.view.SetZoom(5);
        // Moves to a landmark location and checks that a default landmark appears among the
        // editable items.
        SceneElement landmark = window.view.VisibleItems().Find(item => item.kind == ElementKind.Signature); if (landmark == null) throw new InvalidOperationException("Default landmarks are editable.");
        SceneElement edited = landmark.Copy(); edited.x = Route.Wrap(edited.x + 65); edited.y = 57; edited.scale = 1.4; window.view.SelectItem(edited); window.ChangeItem(edited, true);
        // Adds a water sound and checks that the mixer hears it at its x but only faintly 120
        // units away, so width and volume affect playback.
        List<SceneElement> sources = WorldTerrain.SoundSources(edited.x - 60, edited.x + 60); SceneElement checkedSound = SceneElement.Make("+check", ElementKind.WaterSound, edited.x, 42, 24, 7, 1, 192, 1.85); window.ChangeItem(checkedSound, true);
        Acoustics wide = WorldTerrain.Listen(checkedSound.x, new Route(), null);
        const int waterChannel = 4; if (wide.Left[waterChannel] < 1.8 || WorldTerrain.Listen(checkedSound.x + 120, new Route(), null).Left[waterChannel] > 0.2) throw new InvalidOperationException("Sound width and volume affect the game mixer.");
        if (sources.Count == 0 || !WorldTerrain.Visuals(edited.x - 15, edited.x + 15, true).Exists(item => item.id == edited.id && item.x == edited.x && item.scale == 1.4)) throw new InvalidOperationException("Scene components follow edits.");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        // After the landmark edit and the added sound, the round-tripped config must hold exactly
        // these two entries.
        if (TerrainConfig.Parse(serializer.Serialize(sample)).elements.Count != 2) throw new InvalidOperationException("Scene modifications round trip.");
        window.VerifySoundTracks(sample, serializer);
        Application.DoEvents(); using (Bitmap bmp = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size)); bmp.Save(output); }
        // A step sound is added to the config to confirm that cue sounds stay hidden from the
        // environment view.
        SceneElement envelope = SceneElement.Make("+sound-check", ElementKind.StepSound, window.view.Center, 0, 0, 0, 1, 180, 1); sample.elements.Add(envelope); window.view.ApplyChanges(sample, true);
        if (window.view.VisibleItems().Exists(item => item.IsCue)) throw new InvalidOperationException("Environment tracks must hide action cues.");
        window.showActions(true); window.actionEditor.VerifyTrack(); Application.DoEvents();
        using (Bitmap bmp = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size)); bmp.Save(Path.ChangeExtension(output, null) + "-action.png"); }
        window.Close();
      } finally { window.Dispose(); }
    }
    /// <summary>
    /// Checks sound-track grouping, save replacement, undo, merging across the world seam and the
    /// scroll bar's wrapped view.
    /// </summary>
    void VerifySoundTracks(TerrainConfig config, JavaScriptSerializer serializer) {
      // Looks at 1800 units on each side of place 8's center and expects there a group of at least
      // four water sources forming one track.
      double pocket = WorldTerrain.PlaceCenter(8), leftEdge = pocket - 1800, rightEdge = pocket + 1800;
      List<SceneElement> members = WorldTerrain.SoundSources(leftEdge, rightEdge), tracks = WorldTerrain.SoundTracks(leftEdge, rightEdge, false);
      SceneElement group = tracks.Find(item => item.replaces != null && item.replaces.Length >= 4 && item.kind == ElementKind.WaterSound);
      if (group == null || tracks.Count >= members.Count / 2) throw new InvalidOperationException("Overlapping procedural sources should form substantially fewer editable tracks.");
      ChangeMode(1); view.MoveCenter(group.x); view.SetZoom(.2);
      const int waterChannel = 4; double originalMix = WorldTerrain.Listen(group.x, new Route(), null).Left[waterChannel];
      // Saving is simulated by serializing and reparsing the config and loading it into
      // WorldTerrain. The group's members must then be gone and the group itself present.
      view.SelectItem(group); ChangeItem(group, true); TerrainConfig published = TerrainConfig.Parse(serializer.Serialize(config)); WorldTerrain.SetConfig(published);
      if (WorldTerrain.SoundSources(group.SoundStart, group.SoundEnd).Exists(item => Array.IndexOf(group.replaces, item.id) >= 0) || !WorldTerrain.SoundSources(group.SoundStart, group.SoundEnd).Exists(item => item.id == group.id)) throw new InvalidOperationException("An edited range must replace its procedural members after saving.");
      // Undo must restore the exact water-channel level measured before the edit.
      Undo(); if (WorldTerrain.Listen(group.x, new Route(), null).Left[waterChannel] != originalMix) throw new InvalidOperationException("Undo must restore the original mix.");
      // One range sits near the start of the world and the other near its end, so merging them
      // crosses the seam.
      SceneElement seamA = SceneElement.Make("+seam-a", ElementKind.MotorSound, 60, 0, 0, 1, 1, 160, .6), seamB = SceneElement.Make("+seam-b", ElementKind.MotorSound, 276450, 0, 0, 2, 1, 140, 1.1);
      ChangeItem(seamA, true); ChangeItem(seamB, true); view.MoveCenter(0); view.SetZoom(1); view.SelectItem(seamA); MergeSounds();
      SceneElement merged = view.Selected;
      // The merged range must keep the combined width, the louder volume and the interval flag,
      // remove seamB's entry and cover the far side of the seam.
      if (merged.width != 240 || merged.volume != 1.1 || !merged.interval || config.elements.Exists(item => item.id == seamB.id) || !WorldTerrain.SoundTracks(276381, 276382, false).Exists(item => item.id == merged.id)) throw new InvalidOperationException("Merging clips across the seam must retain the union and greatest volume.");
      view.VerifySoundGestures(merged); if (scroll.Start != view.LeftEdge || scroll.Span != view.ViewWidth || scroll.Start + scroll.Span <= Route.WorldWidth) throw new InvalidOperationException("The navigation thumb must reflect the wrapped overview viewport.");
      // Ends by returning to the pocket with a water track selected, so the saved screenshot shows
      // that state.
      scroll.VerifyDrag(); view.MoveCenter(pocket); view.SelectItem(WorldTerrain.SoundTracks(pocket, pocket, false).Find(item => item.kind == ElementKind.WaterSound));
    }
  }
}
