/*
 * Drives ApiClient against the account service stub, which StubServer starts over a temporary
 * downloads folder, and checks sign-up, sign-in, game status, game reports, token refresh and
 * revocation, and how failures come back. Each test starts its own server, so accounts and tokens
 * never carry from one test to the next. The last test uses no server at all and checks that a
 * connection that cannot be made comes back as status 0 with a message.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DalraVan.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task AccountSessionAndGameReportsGoThroughTheService()
    {
        using var downloads = new TempDir();
        // Current version 1.1.0 made mandatory means a new member with no installed version needs
        // an update and is refused entry until 1.1.0 is reported.
        await using var server = await StubServer.StartAsync(downloads.Path, "--Games:RensaviaTdm:CurrentVersion", "1.1.0",
            "--Games:RensaviaTdm:Mandatory", "true");
        using var api = new ApiClient(new Uri(server.BaseUrl + "tdm/"));

        var registered = await api.RegisterAsync("deniz", "secret", "tr", "deniz@example.com");
        Assert.True(registered.Success && registered.HasSessionTokens);
        // 900 is the access-token lifetime in seconds when no AccessTokenSeconds option is passed.
        Assert.Equal(("ACCOUNT_CREATED", "deniz", 900), (registered.Code, registered.Username, registered.ExpiresIn));
        // Registering again with the same password signs the owner in; a different password for
        // the same name gets 409.
        var again = await api.RegisterAsync("deniz", "secret", "tr", "deniz@example.com");
        Assert.Equal("EXISTING_ACCOUNT_TDM_READY", again.Code);
        Assert.Equal(409, (await api.RegisterAsync("deniz", "other", "tr", "deniz@example.com")).StatusCode);

        var login = await api.LoginAsync("deniz", "secret", "tr");
        Assert.True(login.HasSessionTokens);
        var status = await api.GetGameStatusAsync("RensaviaTdm", login.AccessToken);
        Assert.True(status.Success);
        Assert.Equal(("1.1.0", true, true, false, "tr"), (status.Status!.GuncelVersiyon, status.Status.ZorunluGuncelleme,
            status.Status.GuncellemeGerekli, status.Status.OyunaGirisIzni, status.Status.DilKodu));

        var language = await api.UpdateGameLanguageAsync("RensaviaTdm", "en", login.AccessToken);
        Assert.Equal((true, "en"), (language.Success, language.LanguageCode));
        Assert.True((await api.ReportInstalledVersionAsync("RensaviaTdm", "1.1.0", login.AccessToken, default)).Success);
        Assert.True((await api.ReportLastPlayedAsync("RensaviaTdm", login.AccessToken, default)).Success);
        // Once 1.1.0 is reported, installed >= current, so no update is needed and entry is
        // allowed; the language switched to en is what status now shows.
        status = await api.GetGameStatusAsync("RensaviaTdm", login.AccessToken);
        Assert.Equal(("1.1.0", false, true, "en"), (status.Status!.KuruluVersiyon, status.Status.GuncellemeGerekli,
            status.Status.OyunaGirisIzni, status.Status.DilKodu));

        // A refresh token is spent when used, so the original is refused with 401 the second time,
        // while the new access token still works.
        var refreshed = await api.RefreshAsync(login.RefreshToken!);
        Assert.True(refreshed.HasSessionTokens);
        Assert.Equal(401, (await api.RefreshAsync(login.RefreshToken!)).StatusCode);
        // The access token from the refresh also works for status calls.
        Assert.True((await api.GetGameStatusAsync("RensaviaTdm", refreshed.AccessToken)).Success);

        // Revoking the new refresh token removes it, so a refresh with it afterwards is refused
        // with 401 as well.
        Assert.True((await api.RevokeAsync(refreshed.RefreshToken!)).Success);
        Assert.Equal(401, (await api.RefreshAsync(refreshed.RefreshToken!)).StatusCode);
    }

    [Fact]
    public async Task FailuresComeBackAsTheirStatusCodes()
    {
        using var downloads = new TempDir();
        // AccessTokenSeconds 1 makes every access token in this test expire after one second.
        await using var server = await StubServer.StartAsync(downloads.Path, "--AccessTokenSeconds", "1");
        using var api = new ApiClient(new Uri(server.BaseUrl + "tdm/"));
        var session = await api.RegisterAsync("ayla", "secret", "en", "ayla@example.com");

        var unknown = await api.LoginAsync("nobody", "secret", "tr");
        Assert.Equal((404, "USER_NOT_FOUND"), (unknown.StatusCode, unknown.Code));
        var wrong = await api.LoginAsync("ayla", "wrong", "tr");
        Assert.Equal((401, "INVALID_CREDENTIALS"), (wrong.StatusCode, wrong.Code));
        // A blank username and a register call with an empty email both fail as missing fields
        // with 400.
        Assert.Equal(400, (await api.LoginAsync(" ", "secret", "tr")).StatusCode);
        Assert.Equal(400, (await api.RegisterAsync("new", "secret", "tr", "")).StatusCode);

        // Waiting past the one-second lifetime makes the session's token expired, which gives the
        // same 401 as a token the service never issued.
        await Task.Delay(TimeSpan.FromSeconds(1.2));
        Assert.Equal(401, (await api.GetGameStatusAsync("RensaviaTdm", session.AccessToken)).StatusCode);
        Assert.Equal(401, (await api.GetGameStatusAsync("RensaviaTdm", "unknown-token")).StatusCode);
    }

    [Fact]
    public async Task RaceStatusNeedsTheMembershipCall()
    {
        using var downloads = new TempDir();
        await using var server = await StubServer.StartAsync(downloads.Path, "--Games:RensaviaRace:CurrentVersion", "2.0.0");
        using var tdm = new ApiClient(new Uri(server.BaseUrl + "tdm/"));
        using var race = new ApiClient(new Uri(server.BaseUrl + "race/"));
        // Both clients reach the same service, so an account registered through tdm can sign in
        // through race; registration only makes it a TDM member.
        await tdm.RegisterAsync("mert", "secret", "tr", "mert@example.com");
        var session = await race.LoginAsync("mert", "secret", "tr");

        var before = await race.GetGameStatusAsync("RensaviaRace", session.AccessToken);
        // Without RensaviaRace membership the status call is refused with 403 and the service's
        // error code.
        Assert.Equal((false, 403, "USER_GAME_NOT_FOUND"), (before.Success, before.StatusCode, before.ErrorCode));
        Assert.True((await race.JoinGameMembershipAsync("RensaviaRace", "en", session.AccessToken)).Success);
        var after = await race.GetGameStatusAsync("RensaviaRace", session.AccessToken);
        // Version 2.0.0 is not mandatory here, so entry is allowed even though nothing is
        // installed.
        Assert.Equal((true, "2.0.0", "en", true), (after.Success, after.Status!.GuncelVersiyon, after.Status.DilKodu, after.Status.OyunaGirisIzni));
    }

    [Fact]
    public async Task RefusedConnectionGivesStatusZero()
    {
        // A port that was free a moment ago refuses the connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 picks a free port, and stopping the listener releases it again.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var api = new ApiClient(new Uri($"http://127.0.0.1:{port}/tdm/"));

        var login = await api.LoginAsync("deniz", "secret", "tr");
        var status = await api.GetGameStatusAsync("RensaviaTdm", "token");

        // With no HTTP response there is no status, so the client reports 0 and puts the failure
        // text in Message.
        Assert.Equal((false, 0), (login.Success, login.StatusCode));
        Assert.False(string.IsNullOrWhiteSpace(login.Message));
        Assert.Equal((false, 0), (status.Success, status.StatusCode));
    }
}
