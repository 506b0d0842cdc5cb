// Stand-in for the Gatsby licence server (the routes GatsbyClient posts to under .../gatsby/api/v3/: requestlicense,
// renewlicense, usagereports). It refuses every request: no licence is ever issued here, so every licence, trial and
// expiry check in the programs stays in force. The refusal is an HTTP 403 whose body the client keeps as ErrorMessage.
namespace DorviLia.StandIns.Licence;

public static class LicenceStandIn
{
    public static void Map(WebApplication app)
    {
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Licence");

        foreach (var route in new[] { "requestlicense", "renewlicense", "usagereports" })
        {
            app.MapPost("/gatsby/api/v3/" + route, (HttpRequest request) =>
            {
                // The client sends its API key in the synskyapikey header; without one the server answers 401.
                if (string.IsNullOrEmpty(request.Headers["synskyapikey"]))
                {
                    log.LogInformation("Refused {Route}: no API key", route);
                    return Results.Text("Missing API key", statusCode: StatusCodes.Status401Unauthorized);
                }

                log.LogInformation("Refused {Route} for API key {Key}", route, request.Headers["synskyapikey"].ToString());
                return Results.Text(route == "usagereports"
                        ? "Usage reports are not accepted: this licence server issues no licences"
                        : "Licence refused: this licence server issues no licences",
                    statusCode: StatusCodes.Status403Forbidden);
            });
        }
    }
}
