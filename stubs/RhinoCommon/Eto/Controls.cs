// Stand-in for the Eto.Forms control handlers of the platform Rhino gives a plug-in: just the
// controls DalnoRel builds (Panel and DynamicLayout, TabControl, TableLayout, Scrollable, GroupBox,
// Label, Button, CheckBox, TextBox, DropDown, GridView). They hold their state and draw nothing;
// a change of Text, Checked or SelectedIndex raises the widget's event as a native control would,
// so a test drives a control by setting it (a Button by Button.PerformClick()).
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI.EtoStandIn;

/// <summary>The state every control and container keeps.</summary>
public abstract class ControlHandler<TWidget, TCallback> : WidgetHandler<object, TWidget, TCallback>, Control.IHandler
    where TWidget : Control where TCallback : Control.ICallback
{
    public Color BackgroundColor { get; set; }
    public Size Size { get; set; }
    public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
    public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Always false in this stub, and Focus below does nothing, whereas a native Eto control
    /// reports whether it holds keyboard focus.
    /// </summary>
    public bool HasFocus => false;
    public bool Visible { get; set; } = true;
    public IEnumerable<string> SupportedPlatformCommands => [];
    /// <summary>
    /// Always the origin in this stub, whereas Eto gives the control's position within its parent.
    /// </summary>
    public Point Location => Point.Empty;
    public string ToolTip { get; set; }
    public Cursor Cursor { get; set; }
    public int TabIndex { get; set; }
    public bool TabStop { get; set; } = true;
    public virtual IEnumerable<Control> VisualControls => (Widget as Container)?.Controls ?? [];
    public bool AllowDrop { get; set; }
    public bool IsMouseCaptured => false;
    public ContextMenu ContextMenu { get; set; }

    // Shared by several handler interfaces (containers, text controls, group boxes).
    public Size ClientSize { get => Size; set => Size = value; }
    public bool RecurseToChildren => true;
    public Padding Padding { get; set; }
    public Size MinimumSize { get; set; }
    public Font Font { get; set; }
    public Color TextColor { get; set; }

    // Nothing is drawn or laid out.
    public void Invalidate(bool invalidateChildren) { }
    public void Invalidate(Rectangle rect, bool invalidateChildren) { }
    public void SuspendLayout() { }
    public void ResumeLayout() { }
    public void UpdateLayout() { }
    public void Focus() { }
    public void OnPreLoad(EventArgs e) { }
    public void OnLoad(EventArgs e) { }
    public void OnLoadComplete(EventArgs e) { }
    public void OnUnLoad(EventArgs e) { }
    public void SetParent(Container oldParent, Container newParent) { }
    public void MapPlatformCommand(string systemCommand, Command command) { }
    /// <summary>
    /// Always null here, whereas Eto returns the window that holds the control.
    /// </summary>
    public Window? GetNativeParentWindow() => null;
    public PointF PointFromScreen(PointF point) => throw Unsupported.Member();
    public PointF PointToScreen(PointF point) => throw Unsupported.Member();
    public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) => throw Unsupported.Member();
    /// <summary>
    /// Throws in this stub, whereas Eto measures the control's preferred size.
    /// </summary>
    public SizeF GetPreferredSize(SizeF availableSize) => throw Unsupported.Member();
    public bool CaptureMouse() => throw Unsupported.Member();
    public void ReleaseMouseCapture() => throw Unsupported.Member();
    public void AddGesture(Gesture item) => throw Unsupported.Member();
    public void ClearGestures() => throw Unsupported.Member();
    public void RemoveGesture(Gesture item) => throw Unsupported.Member();

    // Events are raised through the widget callback whether or not the widget asked for them.
    public override void AttachEvent(string id) { }
}

public abstract class PanelHandler<TWidget> : ControlHandler<TWidget, Control.ICallback>, Panel.IHandler where TWidget : Panel
{
    public Control Content { get; set; }
}

/// <summary>Panel, and DynamicLayout, which is a Panel holding the TableLayouts it builds.</summary>
public sealed class PanelHandler : PanelHandler<Panel> { }

public sealed class TabPageHandler : PanelHandler<TabPage>, TabPage.IHandler
{
    public string Text { get; set; }
    public Image Image { get; set; }
}

public sealed class GroupBoxHandler : PanelHandler<GroupBox>, GroupBox.IHandler
{
    public string Text { get; set; }
}

public sealed class ScrollableHandler : PanelHandler<Scrollable>, Scrollable.IHandler
{
    public Point ScrollPosition { get; set; }
    public Size ScrollSize { get; set; }
    public BorderType Border { get; set; } = BorderType.Bezel;
    public Rectangle VisibleRect => new(ScrollPosition, ClientSize);
    public bool ExpandContentWidth { get; set; } = true;
    public bool ExpandContentHeight { get; set; } = true;
    public float MinimumZoom { get; set; } = 1;
    public float MaximumZoom { get; set; } = 1;
    public float Zoom { get; set; } = 1;
    public void UpdateScrollSizes() { }
}

public sealed class TabControlHandler : ControlHandler<TabControl, TabControl.ICallback>, TabControl.IHandler
{
    readonly List<TabPage> _pages = new();
    int _selectedIndex = -1;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (value == _selectedIndex) return;
            _selectedIndex = value;
            Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
        }
    }

    public DockPosition TabPosition { get; set; } = DockPosition.Top;

    public override IEnumerable<Control> VisualControls => _pages;

    public void InsertTab(int index, TabPage page)
    {
        _pages.Insert(index, page);
        // A tab control shows its first page as soon as it has one.
        if (_selectedIndex < 0) SelectedIndex = 0;
    }

    public void RemoveTab(int index, TabPage page)
    {
        _pages.RemoveAt(index);
        if (_selectedIndex >= _pages.Count) SelectedIndex = _pages.Count - 1;
    }

    public void ClearTabs()
    {
        _pages.Clear();
        SelectedIndex = -1;
    }
}

public sealed class TableLayoutHandler : ControlHandler<TableLayout, Control.ICallback>, TableLayout.IHandler
{
    Control?[,] _cells = new Control?[0, 0];
    bool[] _columnScale = [];
    bool[] _rowScale = [];

    public Size Spacing { get; set; }

    public override IEnumerable<Control> VisualControls => _cells.OfType<Control>();

    public void CreateControl(int columns, int rows)
    {
        _cells = new Control?[columns, rows];
        _columnScale = new bool[columns];
        _rowScale = new bool[rows];
    }

    public bool GetColumnScale(int column) => _columnScale[column];
    public void SetColumnScale(int column, bool scale) => _columnScale[column] = scale;
    public bool GetRowScale(int row) => _rowScale[row];
    public void SetRowScale(int row, bool scale) => _rowScale[row] = scale;

    public void Add(Control control, int x, int y) => _cells[x, y] = control;

    public void Move(Control control, int x, int y)
    {
        Remove(control);
        Add(control, x, y);
    }

    public void Remove(Control control)
    {
        for (int x = 0; x < _cells.GetLength(0); x++)
            for (int y = 0; y < _cells.GetLength(1); y++)
                if (ReferenceEquals(_cells[x, y], control)) _cells[x, y] = null;
    }

    public void Update() { }
}

/// <summary>Text controls: setting Text raises TextChanged when it changes.</summary>
public abstract class TextHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>
    where TWidget : TextControl where TCallback : TextControl.ICallback
{
    string _text = "";

    public string Text
    {
        get => _text;
        set
        {
            if (_text == (value ?? "")) return;
            _text = value ?? "";
            Callback.OnTextChanged(Widget, EventArgs.Empty);
        }
    }

    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public bool UseMnemonic { get; set; }
    public bool AlwaysShowMnemonic { get; set; }
}

public sealed class LabelHandler : TextHandler<Label, TextControl.ICallback>, Label.IHandler
{
    public WrapMode Wrap { get; set; } = WrapMode.Word;
    public TextTrimming Trimming { get; set; }
}

public sealed class ButtonHandler : TextHandler<Button, Button.ICallback>, Button.IHandler
{
    public Image Image { get; set; }
    public ButtonImagePosition ImagePosition { get; set; }
    public bool ImageNextToText { get; set; }
}

public sealed class CheckBoxHandler : TextHandler<CheckBox, CheckBox.ICallback>, CheckBox.IHandler
{
    bool? _checked = false;

    public bool? Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            Callback.OnCheckedChanged(Widget, EventArgs.Empty);
        }
    }

    public bool ThreeState { get; set; }
}

public sealed class TextBoxHandler : TextHandler<TextBox, TextBox.ICallback>, TextBox.IHandler
{
    public bool ReadOnly { get; set; }
    public int MaxLength { get; set; }
    public string PlaceholderText { get; set; }
    public int CaretIndex { get; set; }
    public Range<int> Selection { get; set; }
    public bool ShowBorder { get; set; } = true;
    public AutoSelectMode AutoSelectMode { get; set; }
    public bool AlwaysShowSelection { get; set; }
    /// <summary>
    /// Throws in this stub, whereas Eto selects the whole text of the box.
    /// </summary>
    public void SelectAll() => throw Unsupported.Member();
    public int GetCharacterIndex(PointF location) => throw Unsupported.Member();
}

public sealed class DropDownHandler : ControlHandler<DropDown, DropDown.ICallback>, DropDown.IHandler
{
    int _selectedIndex = -1;

    public IEnumerable<object> DataStore { get; set; }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (value == _selectedIndex) return;
            _selectedIndex = value;
            Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
        }
    }

    public IIndirectBinding<string> ItemTextBinding { get; set; }
    public IIndirectBinding<string> ItemKeyBinding { get; set; }
    public bool ShowBorder { get; set; } = true;
}

/// <summary>Holds the rows it is given; the columns stay on the widget (GridView.Columns).</summary>
public sealed class GridViewHandler : ControlHandler<GridView, Grid.ICallback>, GridView.IHandler
{
    public IEnumerable<object> DataStore { get; set; }
    public IEnumerable<object> SelectedItems => SelectedRows.Select(DataStore.ElementAt);
    public IEnumerable<int> SelectedRows { get; set; } = [];
    public bool ShowHeader { get; set; } = true;
    public int RowHeight { get; set; }
    public bool AllowColumnReordering { get; set; }
    public bool AllowMultipleSelection { get; set; }
    public GridLines GridLines { get; set; }
    public BorderType Border { get; set; } = BorderType.Bezel;
    public bool IsEditing => false;
    public bool AllowEmptySelection { get; set; } = true;

    // Rows are read from DataStore when asked for; nothing is drawn, so nothing reloads.
    public void ReloadData(IEnumerable<int> rows) { }
    public void ScrollToRow(int row) { }
    public GridCell GetCellAt(PointF location) => throw Unsupported.Member();
    public GridViewDragInfo GetDragInfo(DragEventArgs args) => throw Unsupported.Member();
    /// <summary>
    /// Throws in this stub, as do the other selection methods below, whereas Eto selects the row; a
    /// test sets SelectedRows instead, and SelectedItems is read from it and DataStore.
    /// </summary>
    public void SelectRow(int row) => throw Unsupported.Member();
    public void UnselectRow(int row) => throw Unsupported.Member();
    public void SelectAll() => throw Unsupported.Member();
    public void UnselectAll() => throw Unsupported.Member();
    public void BeginEdit(int row, int column) => throw Unsupported.Member();
    public bool CommitEdit() => throw Unsupported.Member();
    public bool CancelEdit() => throw Unsupported.Member();
}

public sealed class GridColumnHandler : WidgetHandler<object, GridColumn>, GridColumn.IHandler
{
    public string HeaderText { get; set; }
    public bool Resizable { get; set; } = true;
    public bool Sortable { get; set; }
    public bool AutoSize { get; set; } = true;
    public int Width { get; set; }
    public Cell DataCell { get; set; }
    public bool Editable { get; set; }
    public bool Visible { get; set; } = true;
    public bool Expand { get; set; }
    public TextAlignment HeaderTextAlignment { get; set; }
    public int MinWidth { get; set; }
    public int MaxWidth { get; set; } = int.MaxValue;
    public int DisplayIndex { get; set; }
    public string HeaderToolTip { get; set; }
    public IIndirectBinding<string> CellToolTipBinding { get; set; }
}

public sealed class TextBoxCellHandler : WidgetHandler<object, TextBoxCell>, TextBoxCell.IHandler
{
    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public AutoSelectMode AutoSelectMode { get; set; }
}
