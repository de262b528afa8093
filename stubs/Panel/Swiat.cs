// Stand-in world and ghosts: riders of data/world.json on the ride's route, the account's saved rides as ghosts.
using System.Text.Json.Nodes;

namespace Panel;

sealed partial class Store
{
    /// <summary>Świat: zawodnicy z world.json na trasie jazdy, każdy jedzie swoim tempem od swojego miejsca startu.</summary>
    public JsonObject Swiat(Jazda j)
    {
        var jadacy = (Czytaj("world.json") as JsonArray)?.OfType<JsonObject>().Where(r => r["route"]?.ToString() == j.Str("routeId") && (int)r["userId"] != uid)
            .Select(r => (JsonNode)new JsonObject
            {
                ["id"] = (int)r["id"], ["userId"] = (int)r["userId"], ["name"] = r["name"]?.ToString(), ["sport"] = r["sport"]?.ToString() ?? "bike",
                ["d"] = Math.Round(N(r, "startM") + N(r, "kmh") / 3.6 * (DateTime.UtcNow - j.Start).TotalSeconds, 1), ["v"] = Math.Round(N(r, "kmh") / 3.6, 2),
                ["power"] = N(r, "power"), ["wkg"] = N(r, "wkg"), ["cadence"] = N(r, "cadence"), ["cda"] = N(r, "cda"),
            }).ToArray() ?? Array.Empty<JsonNode>();
        return new JsonObject { ["type"] = "world", ["riders"] = new JsonArray(jadacy) };
    }

    /// <summary>Duszek: zapisane jazdy konta na trasie (/ride/ghosts?route=) i przebieg jednej z nich (/ride/ghost/{id}).</summary>
    (int, string)? Duch(string p, string q)
    {
        if (uid == 0 && (p == "ride/ghosts" || p.StartsWith("ride/ghost/"))) return (401, "{\"code\":\"not_logged\"}");
        var jazdy = Directory.Exists(P(U("rides"))) ? Directory.GetFiles(P(U("rides")), "*.json").OrderDescending().Select(f => Czytaj(Path.GetRelativePath(Dir, f)) as JsonObject)
            .Where(r => r?["samples"] is JsonArray).ToList() : new List<JsonObject>();
        if (p == "ride/ghosts")
        {
            string trasa = q.StartsWith("route=") ? q[6..] : "";
            var l = jazdy.Where(r => r["routeId"]?.ToString() == trasa).Select(r => (JsonNode)new JsonObject
            {
                ["id"] = r["rideId"]?.ToString(), ["date"] = r["date"]?.ToString(), ["km"] = Math.Round(N(r, "distanceM") / 1000, 2), ["time_s"] = (int)N(r, "timeSec"),
                ["kmh"] = N(r, "timeSec") > 0 ? Math.Round(N(r, "distanceM") / N(r, "timeSec") * 3.6, 1) : 0, ["w"] = (int)N(r, "avgW"), ["start_m"] = N(r, "startM"),
            }).ToArray();
            return (200, new JsonObject { ["ok"] = true, ["route"] = trasa, ["rides"] = new JsonArray(l) }.ToJsonString(Zwarty));
        }
        if (!p.StartsWith("ride/ghost/")) return null;
        var j = jazdy.FirstOrDefault(r => r["rideId"]?.ToString() == p[11..]);
        if (j == null) return (404, "{\"code\":\"no_ride\"}");
        var s = ((JsonArray)j["samples"]).OfType<JsonArray>().ToList();
        JsonArray Kol(int i) => new JsonArray(s.Select(x => (JsonNode)(double)x[i]).ToArray());
        return (200, new JsonObject { ["ok"] = true, ["id"] = p[11..], ["date"] = j["date"]?.ToString(), ["t"] = Kol(0), ["d"] = Kol(5), ["p"] = Kol(1), ["kg"] = N(j, "kg"), ["start_m"] = N(j, "startM") }.ToJsonString(Zwarty));
    }
}
