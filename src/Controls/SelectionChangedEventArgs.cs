using System;

namespace Launcher.Controls;

/// <summary>The selection of a <see cref="RoundedComboBox"/> before and after a pick.</summary>
public class SelectionChangedEventArgs : EventArgs
{
    public SelectionChangedEventArgs(string oldItem, string newItem, int oldIndex, int newIndex)
    {
        OldItem = oldItem;
        NewItem = newItem;
        OldIndex = oldIndex;
        NewIndex = newIndex;
    }

    public string OldItem { get; }
    public string NewItem { get; }
    public int OldIndex { get; }
    public int NewIndex { get; }
}
