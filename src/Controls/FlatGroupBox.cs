using Avalonia.Controls.Primitives;

namespace Launcher.Controls;

/// <summary>A frame with a caption in its top edge; App.axaml holds its theme.</summary>
public class FlatGroupBox : HeaderedContentControl
{
}
