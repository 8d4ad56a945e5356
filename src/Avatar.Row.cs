using System.Text.Json.Nodes;
using System.Windows.Media;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class Avatar
{
    /// <summary>
    /// The picture of a person or conversation row: its display name and its avatar_url.
    /// </summary>
    public Avatar(JsonObject row) : this(Json.Name(row), Json.Text(row, "avatar_url"), new SolidColorBrush(Color.FromRgb(10, 132, 255))) { }
}
