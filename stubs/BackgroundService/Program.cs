// A stand-in for the JalnoRia background service: it answers JalnoRiaServiceClient's validate, start,
// stop and status calls on http://127.0.0.1:18080/jalnoria/ and starts no tunnel; the running flag is
// its whole state.
using System.Text.Json;
using JalnoRia.Windows.Models;

var app = WebApplication.CreateBuilder(args).Build();
var version = typeof(Program).Assembly.GetName().Version!.ToString(3);
var running = false;

var service = app.MapGroup("/jalnoria");
service.MapPost("/validate", (ServiceStartRequest request) => new ProfileValidationResponse { Errors = Validate(request.ConfigJson) });
service.MapPost("/start", (ServiceStartRequest request) =>
{
    var errors = Validate(request.ConfigJson);
    if (errors.Count > 0)
    {
        return Results.BadRequest(new ServiceErrorResponse { Error = string.Join(" ", errors) });
    }

    running = true;
    return Results.Ok(Status());
});
service.MapPost("/stop", () =>
{
    running = false;
    return Status();
});
service.MapGet("/status", Status);
app.Run("http://127.0.0.1:18080");

ServiceStatus Status() => new() { IsRunning = running, Version = version };

static List<string> Validate(string configJson)
{
    try
    {
        using var document = JsonDocument.Parse(configJson);
        return document.RootElement.ValueKind == JsonValueKind.Object
            ? []
            : [$"Config root must be a JSON object, not {document.RootElement.ValueKind}."];
    }
    catch (JsonException exception)
    {
        return [$"Config is not valid JSON: {exception.Message}"];
    }
}
