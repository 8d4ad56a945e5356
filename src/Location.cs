using System.Windows;
using System.Windows.Input;
using Windows.Devices.Geolocation;
using ObroZo.Core;

namespace ObroZo;

/// <summary>
/// The device's own position, from Windows location services.
/// </summary>
public static class PlatformLocation
{
    public static async Task<BasicGeoposition> Current(CancellationToken cancellation)
    {
        if (await Geolocator.RequestAccessAsync().AsTask(cancellation) != GeolocationAccessStatus.Allowed)
            throw new InvalidOperationException("No location is available. Allow location access in Windows settings.");
        Geoposition position = await new Geolocator().GetGeopositionAsync().AsTask(cancellation);
        return position.Coordinate.Point.Position;
    }
}

public sealed partial class MapView : IDisposable
{
    private bool chosen;

    /// <summary>
    /// The point under the marker, in the whole degrees the location picker carries. Until the
    /// map is moved or Select is called nothing is chosen, and the latitude is out of range.
    /// </summary>
    public (sbyte Latitude, int Longitude) Selection => chosen
        ? ((sbyte)Math.Round(Center.Latitude), Geo.Coordinate(Center.Longitude))
        : (sbyte.MinValue, 0);

    /// <summary>
    /// Hooked once the view joins a window: from then on every move of the centre, by dragging,
    /// keys or Select, makes it the selection.
    /// </summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        PositionChanged += () => chosen = true;
    }

    public void Select(sbyte latitude, int longitude)
    {
        SetCenter(new GeoPoint(latitude, longitude));
        chosen = true;
    }

    /// <summary>
    /// While busy the map takes no input.
    /// </summary>
    public void Busy(bool on)
    {
        IsEnabled = !on;
        Cursor = on ? Cursors.Wait : Cursors.Hand;
    }

    public void Dispose()
    {
        lifetime.Cancel();
        refresh.Stop();
    }
}
