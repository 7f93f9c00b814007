// Stand-in for the clinic's server: only the one call the bridge makes, activation by one-time code.
// Started as `dotnet run --project stubs/server -- PORT CODE=TERMINAL ...`, it listens on 127.0.0.1 and
// hands each code's terminal a fresh access token once.
using System.Security.Cryptography;

var codes = args.Skip(1).Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{args[0]}");
app.MapPost("/api/bridge/activate", (ActivateRequest request) =>
{
    lock (codes)
    {
        if (request.Code is not null && codes.Remove(request.Code, out var terminal))
            return Results.Ok(new { access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), terminal = new { code = terminal } });
    }
    var message = string.IsNullOrWhiteSpace(request.Code) ? "กรุณากรอกรหัสจับคู่" : "รหัสจับคู่ไม่ถูกต้องหรือถูกใช้ไปแล้ว";
    return Results.Json(new { message, errors = new { code = new[] { message } } }, statusCode: StatusCodes.Status422UnprocessableEntity);
});
app.Run();

record ActivateRequest(string? Code);
