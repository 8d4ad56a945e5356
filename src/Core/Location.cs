using System.Text.Json.Nodes;

namespace ObroZo.Core;

/// <summary>
/// A point on the Web-Mercator map of 256-pixel tiles, where the world is 256 × 2^zoom pixels
/// wide. The projection stops at ±85.0511° latitude, where the map becomes square.
/// </summary>
public readonly record struct GeoPoint(double Latitude, double Longitude)
{
    private const double Limit = 85.05112878;
    public bool IsValid => double.IsFinite(Latitude) && double.IsFinite(Longitude) && Math.Abs(Latitude) <= 90 && Math.Abs(Longitude) <= 180;
    public (double X, double Y) ToPixel(int zoom)
    {
        double size = 256 * Math.Pow(2, zoom), latitude = Math.Clamp(Latitude, -Limit, Limit) * Math.PI / 180;
        return ((Longitude + 180) / 360 * size, (1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2 * size);
    }
    /// <summary>
    /// The inverse of ToPixel. The longitude wraps, so panning across the date line continues on
    /// the other side; the latitude stops at the projection's limit.
    /// </summary>
    public static GeoPoint FromPixel(double x, double y, int zoom)
    {
        double size = 256 * Math.Pow(2, zoom);
        double latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / size))) * 180 / Math.PI;
        return new(Math.Clamp(latitude, -Limit, Limit), ((x / size * 360) % 360 + 360) % 360 - 180);
    }
}

public static class Geo
{
    /// <summary>
    /// A longitude in whole degrees, wrapped into -180..180, as the location picker carries it.
    /// </summary>
    public static int Coordinate(double longitude) => (int)Math.Round(((longitude + 180) % 360 + 360) % 360 - 180);
}

/// <summary>
/// A location chosen in a chat but not sent, kept in that chat's local history.
/// </summary>
public sealed record LocationDraft(string ClientId, sbyte Latitude, int Longitude);

/// <summary>
/// Location sharing in one conversation, on behalf of the Store it is given.
/// </summary>
public sealed class Chat(Store store)
{
    /// <summary>
    /// Sends the point as "uzloc1:" text, which the message list draws as a map, and drops the
    /// conversation's location draft once the send is accepted. The outbox keys the send by its
    /// text, so the client id is not sent.
    /// </summary>
    public async Task<bool> SendLocation(int conversation, string clientId, sbyte latitude, int longitude)
    {
        bool sent = false;
        await store.Send("", () => sent = true, "uzloc1:" + new JsonObject { ["lat"] = (int)latitude, ["lon"] = longitude }.ToJsonString(), targetConversation: conversation);
        if (sent) store.KeepLocationDraft(conversation, null);
        return sent;
    }
    /// <summary>
    /// Saves at once, on the calling thread: the picker's Closed handler blocks on the result.
    /// </summary>
    public Task<bool> DraftLocation(int conversation, string clientId, sbyte latitude, int longitude) =>
        Task.FromResult(store.KeepLocationDraft(conversation, new LocationDraft(clientId, latitude, longitude)));
}
