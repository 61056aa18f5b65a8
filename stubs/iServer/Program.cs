// Replacement for the iServer REST map service: the status of the maps in maps.json, and planar measures on them in the map's unit.
using System.Text.Json.Nodes;

public static class Server
{
    public static WebApplication Create(params string[] args)
    {
        WebApplication app = WebApplication.Create(args);
        JsonNode maps = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "maps.json")));
        app.MapGet("/iserver/services/{service}/rest/maps/{map}.json", (string service, string map) =>
            maps[service + "/" + map] is JsonNode status ? Results.Text(status.ToJsonString(), "application/json") : Results.NotFound());
        app.MapGet("/iserver/services/{service}/rest/maps/{map}/{measure}.json", (string service, string map, string measure, string point2Ds) =>
        {
            JsonNode status = maps[service + "/" + map];
            bool area = measure == "area";
            if (status == null || !area && measure != "distance")
                return Results.NotFound();
            double[][] p = JsonNode.Parse(point2Ds).AsArray().Select(n => new[] { (double)n["x"], (double)n["y"] }).ToArray();
            if (p.Length < (area ? 3 : 2))
                return Results.BadRequest();
            // The line's length, and the shoelace area of the ring, closed or not.
            double length = p.Skip(1).Select((q, i) => double.Hypot(q[0] - p[i][0], q[1] - p[i][1])).Sum();
            double twice = p.Select((q, i) => q[0] * p[(i + 1) % p.Length][1] - p[(i + 1) % p.Length][0] * q[1]).Sum();
            return Results.Json(new { distance = area ? -1 : length, area = area ? Math.Abs(twice) / 2 : -1, unit = (string)status["coordUnit"] });
        });
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
