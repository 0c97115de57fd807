/*
 * A custom drop-down that shows the chosen string in a clickable header and, when clicked, opens a
 * popup with one hand-built row per entry in Items. Callers fill Items and then call RefreshItems,
 * which rebuilds the rows, wires their pointer handlers and picks the first entry when nothing is
 * chosen yet. Pressing a row updates the selection, closes the popup and raises SelectionChanged
 * with the old and new values. The selection fields, the popup-open flag and the row backgrounds
 * are kept in step through the SelectedItem setter and UpdateSelectionVisuals.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Launcher.Controls;

public partial class RoundedComboBox : UserControl
{
    //HELPERS
    private static readonly Avalonia.Media.IBrush HoverBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#1f2028"));

    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

    public ObservableCollection<string> Items { get; private set; }

    private string? _selectedItem;
    /// <summary>
    /// Found by IndexOf on the text, so it is -1 when the text is not in Items, and a duplicated
    /// string resolves to its first position.
    /// </summary>
    private int _selectedItemIndex;


    /// <summary>
    /// Set and cleared by the popup's Opened and Closed handlers. The click handlers open the popup
    /// only when both this flag and IsOpen are false, and otherwise set IsOpen to false.
    /// </summary>
    private bool _popupOpened = false;

    public int SelectedItemIndex
    {
        get => _selectedItemIndex;
    }

    public string? SelectedItem
    {
        get => _selectedItem;
        set
        {
            _selectedItem = value;
            SelectedText.Content = value;
            // Assigning a string that is absent from Items still shows it in the header, but
            // leaves the index at -1.
            _selectedItemIndex = Items.IndexOf(value);
            UpdateSelectionVisuals();
        }
    }

    private static Avalonia.Media.IBrush? s_selectedBrush;
    private static Avalonia.Media.IBrush SelectedBrush
    {
        get
        {
            // Built on first use and then shared by every instance, because the field is static.
            if (s_selectedBrush == null)
                s_selectedBrush = new ImageBrush(new Bitmap(AssetLoader.Open(new Uri("avares://Launcher/Resources/selector.png")))) { Stretch = Stretch.Fill };
            return s_selectedBrush;
        }
    }

    public RoundedComboBox()
    {
        InitializeComponent();

        if (OS.IsWindows && !OS.IsWindows8OrNewer)
            PopupList.ShouldUseOverlayLayer = true;

        Items = new ObservableCollection<string>();
        DropButton.Click += DropButton_Click;
        SelectedText.Click += SelectedText_Click;
        PopupList.Opened += PopupList_Opened;
        PopupList.Closed += PopupList_Closed;

        RenderOptions.SetTextRenderingMode(ItemsScrollViewer, Avalonia.Media.TextRenderingMode.Antialias);
    }
    
    private void SelectedText_Click(object? sender, RoutedEventArgs e)
    {
        PopupList.IsOpen = !PopupList.IsOpen && !_popupOpened;
    }

    private void DropButton_Click(object? sender, RoutedEventArgs e)
    {
        PopupList.IsOpen = !PopupList.IsOpen && !_popupOpened;
    }


    private void PopupList_Opened(object? sender, EventArgs e)
    {
        //negate the arrow
        ArrowIcon.RenderTransform = new Avalonia.Media.RotateTransform(180);
        _popupOpened = true;
    }

    private void PopupList_Closed(object? sender, EventArgs e)
    {
        ArrowIcon.RenderTransform = null;
        _popupOpened = false;
    }

    //Should be called after update of Items collection
    public void RefreshItems()
    {
        ItemsPanel.Children.Clear();

        foreach (var item in Items)
        {
            var row = new Border
            {
                Padding = new Thickness(35, 6, 10, 6),
                Background = Avalonia.Media.Brushes.Transparent
            };

            var tb = new TextBlock
            {
                Text = item,
                Foreground = Avalonia.Media.Brushes.White
            };
            row.Child = tb;

            // The hover handlers skip the selected row, so its SelectedBrush background is not
            // replaced by the hover colour.
            row.PointerEntered += (s, e) =>
            {
                if (tb.Text != SelectedItem)
                    row.Background = HoverBrush;
            };

            row.PointerExited += (s, e) =>
            {
                if (tb.Text != SelectedItem)
                    row.Background = Avalonia.Media.Brushes.Transparent;
            };

            row.PointerPressed += (s, e) =>
            {
                // Only left-button presses select; any other button returns and leaves the event
                // unhandled.
                if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
                    return;

                e.Handled = true;

                // These are captured before the setter overwrites the fields, so the event can
                // report both the old and the new state.
                var oldItem = SelectedItem;
                var oldIndex = _selectedItemIndex;
                // update model
                SelectedItem = tb.Text;
                SelectedText.Content = tb.Text;
                UpdateSelectionVisuals();

                // close popup
                PopupList.IsOpen = false;

                // For example, with Items A, X, B and A selected, pressing B raises the event with
                // A, B, 0 and 2.
                SelectionChanged?.Invoke(this,
                    new SelectionChangedEventArgs(
                        oldItem,
                        SelectedItem,
                        oldIndex,
                        _selectedItemIndex));
            };

            ItemsPanel.Children.Add(row);
        }

        // With nothing selected, the first entry is picked without raising SelectionChanged; an
        // empty list leaves the selection null. A kept selection is looked up again, since the
        // entries may have moved (-1 when it is gone).
        if (SelectedItem == null && Items.Count > 0)
        {
            SelectedItem = Items[0];
            SelectedText.Content = SelectedItem;
            UpdateSelectionVisuals();
        }
        else if (SelectedItem != null)
            _selectedItemIndex = Items.IndexOf(SelectedItem);

        // allow scrolling when many items
        if (Items.Count > 10)
        {
            // With eleven or more rows, the list is capped at 320 and scrolls; with ten or fewer,
            // it grows to fit its rows.
            ItemsScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            ItemsScrollViewer.MaxHeight = 320;
        }
        else
        {
            ItemsScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            ItemsScrollViewer.MaxHeight = double.PositiveInfinity;
        }
    }

    /// <summary>
    /// Renames one entry in place. An out-of-range index, or text equal to the current entry,
    /// returns without changing anything.
    /// </summary>
    public void SetItemText(int index, string text)
    {
        if (index < 0 || index >= Items.Count) return;
        if (Items[index] == text) return;

        // Checked before the entry is replaced, since the stored index still refers to the old
        // text.
        bool wasSelected = (_selectedItem != null && index == _selectedItemIndex);

        Items[index] = text;

        // If currently selected, update selected display too
        if (wasSelected)
        {
            // The field is written directly, so the index stays the same and IndexOf is not run
            // again.
            _selectedItem = text;
            SelectedText.Content = text;
        }

        // Try update the corresponding TextBlock child in ItemsPanel
        TextBlock? tb = null;
        // Rows match Items one-to-one only when the counts are equal; otherwise the whole list is
        // rebuilt.
        if (ItemsPanel.Children.Count == Items.Count)
        {
            var border = ItemsPanel.Children[index] as Border;
            tb = border?.Child as TextBlock;
        }

        if (tb != null)
        {
            tb.Text = text;
        }
        else
        {
            RefreshItems();
            UpdateSelectionVisuals();
        }
    }

    // highlight currently selected in popup list
    private void UpdateSelectionVisuals()
    {
        // Matching is by text, so every row holding the selected string is highlighted.
        foreach (var child in ItemsPanel.Children)
        {
            if (child is Border b)
            {
                if (b.Child is TextBlock tb)
                {
                    if (tb.Text == SelectedItem)
                        b.Background = SelectedBrush;
                    else
                        b.Background = Avalonia.Media.Brushes.Transparent;
                }
            }
        }
    }
}
