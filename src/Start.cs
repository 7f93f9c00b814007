using System.Text;

// The Thai code page must be registered before ThaiIdCardReader's static initializer runs.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
if (!BridgeInstall.Prepare())
    return;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:17845");
builder.Services.AddHttpClient();
builder.Services.AddCors();
// Made at the start, so that a first start carries its configuration over into settings.json.
builder.Services.AddSingleton(new BridgeSettings(builder.Configuration));
builder.Services.AddSingleton<BridgePairing>();
builder.Services.AddSingleton<CardMonitor>();
builder.Services.AddHostedService(services => services.GetRequiredService<CardMonitor>());

var app = builder.Build();
app.UseCors(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());
app.MapGet("/health", (CardMonitor monitor) => monitor.Health);
app.MapGet("/card/event", (CardMonitor monitor) => monitor.LatestEvent);
app.MapGet("/card", (CardMonitor monitor) =>
{
    try { return Results.Ok(monitor.ReadNow()); }
    catch (SmartCardException ex) { return Results.Json(new { message = ex.Message }, statusCode: StatusCodes.Status503ServiceUnavailable); }
});
app.MapPost("/pair", (PairRequest request, BridgePairing pairing, CancellationToken cancellationToken) =>
    pairing.Pair(request.ServerUrl, request.Code, cancellationToken));
app.Run();
