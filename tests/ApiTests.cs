/*
 * Runs the bridge in process through WebApplicationFactory and checks its HTTP routes, pairing and
 * settings file. BridgeFactory gives the unnamed HttpClient a ServerHandler, so the bridge's
 * outgoing calls through that client are answered in memory. Every ApiTests test shares one
 * factory, and so one running bridge with its card monitor. The tests change the card through
 * TestCard and poll the background state with CardTests.Until.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The bridge as its start joins it, with the clinic's server played by ServerHandler.
/// </summary>
public class BridgeFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Clients created through IHttpClientFactory with no name use the empty name, so outgoing
    /// requests made that way reach ServerHandler and no real network.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureServices(services => services.AddHttpClient(string.Empty).ConfigurePrimaryHttpMessageHandler(() => new ServerHandler()));

    sealed class ServerHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The code is read from the JSON body before anything else, so every request must
            // carry a JSON body with a code property.
            var code = (await request.Content!.ReadFromJsonAsync<JsonElement>(cancellationToken)).GetProperty("code").GetString();
            // The gateway.test host answers 502 with an HTML body, so the bridge meets an error
            // reply that is not JSON.
            if (request.RequestUri!.Host == "gateway.test")
                return new(HttpStatusCode.BadGateway) { Content = new StringContent("<html><body>502 Bad Gateway</body></html>") };
            // Only the activate path with code 482913 succeeds, giving token-1 and terminal FD-01.
            // Anything else gets 422, whose errors.code array holds the message the pair test
            // expects back.
            return request.RequestUri.AbsolutePath == "/api/bridge/activate" && code == "482913"
                ? new(HttpStatusCode.OK) { Content = JsonContent.Create(new { access_token = "token-1", terminal = new { code = "FD-01" } }) }
                : new(HttpStatusCode.UnprocessableEntity) { Content = JsonContent.Create(new { message = "invalid", errors = new { code = new[] { "รหัสไม่ถูกต้อง" } } }) };
        }
    }
}

/// <summary>
/// The class fixture starts one bridge for all these tests. The client field starts that bridge,
/// and with it the start's BridgeInstall.Prepare.
/// </summary>
public class ApiTests(BridgeFactory factory) : IClassFixture<BridgeFactory>
{
    static readonly string SettingsFile = Path.Combine(BridgeInstall.DataDirectory, "settings.json");
    readonly HttpClient client = factory.CreateClient();

    [Fact]
    public async Task Card_routes_follow_the_card()
    {
        TestCard.Insert();
        // The monitor sees the card in the background, so the event is polled. The Object check
        // skips the JSON null that is returned before a first event exists.
        var cardEvent = await CardTests.Until(() => client.GetFromJsonAsync<JsonElement>("/card/event").Result, e => e.ValueKind == JsonValueKind.Object && e.GetProperty("cardPresent").GetBoolean());
        Assert.Equal("1234567890121", cardEvent.GetProperty("card").GetProperty("id_card_number").GetString());

        var health = await client.GetFromJsonAsync<JsonElement>("/health");
        Assert.True(health.GetProperty("cardPresent").GetBoolean());
        // Both routes must report the same event counter.
        Assert.Equal(cardEvent.GetProperty("version").GetInt64(), health.GetProperty("eventVersion").GetInt64());

        var card = await client.GetFromJsonAsync<JsonElement>("/card");
        Assert.Equal("นาย สมชาย ใจดี", card.GetProperty("full_name").GetString());
    }

    [Fact]
    public async Task Card_route_gives_the_thai_message_when_no_card()
    {
        TestCard.Insert();
        // After this the reader is plugged in but the card image is gone, so /card hits
        // SmartCardException and answers 503.
        TestCard.Remove();

        var response = await client.GetAsync("/card");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("ไม่พบบัตรประชาชน กรุณาเสียบบัตรให้สุดแล้วลองอีกครั้ง", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Pair_saves_the_token_or_gives_the_server_message()
    {
        // With no settings file, the refused attempt can be shown to write nothing.
        File.Delete(SettingsFile);

        var refused = await client.PostAsJsonAsync("/pair", new PairRequest("http://clinic.test", "000000"));
        Assert.Equal(new PairResult(false, null, "รหัสไม่ถูกต้อง"), await refused.Content.ReadFromJsonAsync<PairResult>());
        Assert.False(File.Exists(SettingsFile));

        var gateway = await client.PostAsJsonAsync("/pair", new PairRequest("http://gateway.test", "482913"));
        // The HTML 502 body is not passed on; the caller gets a general failure message.
        Assert.Equal(new PairResult(false, null, "จับคู่ไม่สำเร็จ กรุณาลองอีกครั้ง"), await gateway.Content.ReadFromJsonAsync<PairResult>());

        var paired = await client.PostAsJsonAsync("/pair", new PairRequest("http://clinic.test", "482913"));
        Assert.Equal(new PairResult(true, "FD-01", null), await paired.Content.ReadFromJsonAsync<PairResult>());
        // Only a successful pair writes the file, with exactly these two keys.
        Assert.Equal("""{"server_url":"http://clinic.test","token":"token-1"}""", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void Second_instance_is_refused_once_the_bridge_runs()
    {
        // The running bridge has already passed Prepare, so a second call returns false.
        Assert.False(BridgeInstall.Prepare());
    }

    [Fact]
    public void Settings_carry_over_configuration_once()
    {
        File.Delete(SettingsFile);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ServerUrl"] = "http://clinic.test/", ["BridgeToken"] = "legacy-token"
        }).Build();

        var first = new BridgeSettings(configuration);
        // The trailing slash is trimmed, and a token from configuration counts as paired.
        Assert.Equal(("http://clinic.test", "legacy-token", true), (first.ServerUrl, first.Token, first.Paired));

        first.Save("http://other.test", "saved-token");
        // Once settings.json exists, it wins over configuration.
        var later = new BridgeSettings(configuration);
        Assert.Equal(("http://other.test", "saved-token"), (later.ServerUrl, later.Token));
    }
}
