// Stand-in for the RENSAVIA account and game-access service, a sign-in and game server that
// can't be had here. It keeps accounts, tokens, memberships and game reports in memory, answers
// the routes the launcher's ApiClient calls under both game segments (/tdm/ and /race/), and
// serves the folder named by --Downloads under /files/ so launcher and game manifests and
// payloads can be hosted on this machine.
//
//   dotnet run --project stubs/AccountService -- --urls http://127.0.0.1:5095 --Downloads ./files
//       --Games:RensaviaTdm:CurrentVersion 1.1.0 --Games:RensaviaTdm:Mandatory true
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.FileProviders;

namespace AccountServiceStub;

public static class AccountServiceApp
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // 5095 is the port the launcher's ApiConnection text names.
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5095");
        var app = builder.Build();

        var downloads = app.Configuration["Downloads"];
        if (!string.IsNullOrWhiteSpace(downloads))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(downloads)),
                RequestPath = "/files",
                ServeUnknownFileTypes = true
            });
        }

        var store = new AccountStore(app.Configuration);
        var api = app.MapGroup("/{segment:regex(^(tdm|race)$)}");
        api.MapPost("/auth/register", (AuthRequest request) => store.Register(request));
        api.MapPost("/auth/login", (AuthRequest request) => store.Login(request));
        api.MapPost("/auth/refresh", (RefreshRequest request) => store.Refresh(request.RefreshToken));
        api.MapPost("/auth/revoke", (RefreshRequest request) => store.Revoke(request.RefreshToken));
        api.MapGet("/games/{gameCode}/status", (HttpRequest http, string gameCode) => store.Status(http, gameCode));
        api.MapPut("/games/{gameCode}/language", (HttpRequest http, string gameCode, LanguageRequest request) => store.SetLanguage(http, gameCode, request.LanguageCode));
        api.MapPost("/games/{gameCode}/membership", (HttpRequest http, string gameCode, LanguageRequest request) => store.Join(http, gameCode, request.LanguageCode));
        api.MapPut("/games/{gameCode}/installed-version", (HttpRequest http, string gameCode, InstalledVersionRequest request) => store.ReportInstalledVersion(http, gameCode, request.InstalledVersion));
        api.MapPost("/games/{gameCode}/last-played", (HttpRequest http, string gameCode) => store.ReportLastPlayed(http, gameCode));
        return app;
    }
}

public sealed record AuthRequest(string? Username, string? Password, string? LanguageCode, string? Email);
public sealed record RefreshRequest(string? RefreshToken);
public sealed record LanguageRequest(string? LanguageCode);
public sealed record InstalledVersionRequest(string? InstalledVersion);

internal sealed class AccountStore(IConfiguration configuration)
{
    private const string TdmCode = "RensaviaTdm";
    private static readonly string[] GameCodes = [TdmCode, "RensaviaRace"];

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Account Account, DateTimeOffset ExpiresAt)> _accessTokens = new();
    private readonly Dictionary<string, Account> _refreshTokens = new();
    private readonly int _accessTokenSeconds = configuration.GetValue("AccessTokenSeconds", 900);

    public IResult Register(AuthRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password) || string.IsNullOrWhiteSpace(request.Email))
            return Error(400, "MISSING_FIELDS", "Username, email and password are required.");

        lock (_gate)
        {
            if (_accounts.TryGetValue(request.Username.Trim(), out var existing))
            {
                // The owner registering again with the right password is signed in.
                return existing.PasswordHash == Hash(request.Password)
                    ? IssueSession(existing, "EXISTING_ACCOUNT_TDM_READY", 200)
                    : Error(409, "USERNAME_EXISTS", "This username is already taken.");
            }

            var account = new Account(request.Username.Trim(), Hash(request.Password));
            account.Games[TdmCode] = new Membership { Language = NormalizeLanguage(request.LanguageCode) ?? "tr" };
            _accounts[account.Username] = account;
            return IssueSession(account, "ACCOUNT_CREATED", 201);
        }
    }

    public IResult Login(AuthRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
            return Error(400, "MISSING_FIELDS", "Username and password are required.");

        lock (_gate)
        {
            if (!_accounts.TryGetValue(request.Username.Trim(), out var account))
                return Error(404, "USER_NOT_FOUND", "No account has this username.");
            if (account.PasswordHash != Hash(request.Password))
                return Error(401, "INVALID_CREDENTIALS", "The password is wrong.");
            return IssueSession(account, "SIGNED_IN", 200);
        }
    }

    /// <summary>A refresh token is used once: it is replaced by the new one it buys.</summary>
    public IResult Refresh(string? refreshToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
            return Error(400, "MISSING_FIELDS", "A refresh token is required.");

        lock (_gate)
        {
            if (!_refreshTokens.Remove(refreshToken, out var account))
                return Error(401, "INVALID_REFRESH_TOKEN", "The refresh token is unknown, used or revoked.");
            return IssueSession(account, "SESSION_REFRESHED", 200);
        }
    }

    public IResult Revoke(string? refreshToken)
    {
        lock (_gate)
        {
            return !string.IsNullOrWhiteSpace(refreshToken) && _refreshTokens.Remove(refreshToken)
                ? Results.Ok(new { code = "REVOKED" })
                : Error(401, "INVALID_REFRESH_TOKEN", "The refresh token is unknown, used or revoked.");
        }
    }

    public IResult Status(HttpRequest http, string gameCode)
        => WithMembership(http, gameCode, membership =>
        {
            var current = configuration[$"Games:{gameCode}:CurrentVersion"] ?? "1.0.0";
            var mandatory = configuration.GetValue($"Games:{gameCode}:Mandatory", false);
            var updateNeeded = !(Version.TryParse(membership.InstalledVersion, out var installed) &&
                                 Version.TryParse(current, out var currentVersion) &&
                                 installed >= currentVersion);
            return Results.Ok(new
            {
                oyunKodu = gameCode,
                oyunAdi = configuration[$"Games:{gameCode}:Name"] ?? gameCode,
                aktif = true,
                guncelVersiyon = current,
                zorunluGuncelleme = mandatory,
                guncellemeNotu = (string?)null,
                kuruluVersiyon = membership.InstalledVersion,
                dilKodu = membership.Language,
                guncellemeGerekli = updateNeeded,
                oyunaGirisIzni = !(mandatory && updateNeeded)
            });
        });

    public IResult SetLanguage(HttpRequest http, string gameCode, string? languageCode)
        => WithMembership(http, gameCode, membership =>
        {
            var language = NormalizeLanguage(languageCode);
            if (language is null)
                return Error(400, "LANGUAGE_NOT_SUPPORTED", "Only tr and en are supported.");
            membership.Language = language;
            return Results.Ok(new { languageCode = language });
        });

    public IResult Join(HttpRequest http, string gameCode, string? languageCode)
        => WithAccount(http, gameCode, account =>
        {
            if (!account.Games.ContainsKey(gameCode))
                account.Games[gameCode] = new Membership { Language = NormalizeLanguage(languageCode) ?? "tr" };
            return Results.Ok(new { code = "MEMBERSHIP_ACTIVE" });
        });

    public IResult ReportInstalledVersion(HttpRequest http, string gameCode, string? installedVersion)
        => WithMembership(http, gameCode, membership =>
        {
            if (string.IsNullOrWhiteSpace(installedVersion))
                return Error(400, "MISSING_FIELDS", "The installed version is required.");
            membership.InstalledVersion = installedVersion.Trim();
            return Results.Ok(new { code = "INSTALLED_VERSION_SAVED" });
        });

    public IResult ReportLastPlayed(HttpRequest http, string gameCode)
        => WithMembership(http, gameCode, membership =>
        {
            membership.LastPlayedAt = DateTimeOffset.UtcNow;
            return Results.Ok(new { code = "LAST_PLAYED_SAVED" });
        });

    private IResult WithAccount(HttpRequest http, string gameCode, Func<Account, IResult> action)
    {
        lock (_gate)
        {
            var account = Authenticate(http);
            if (account is null)
                return Error(401, "UNAUTHORIZED", "The access token is missing, unknown or expired.");
            return GameCodes.Contains(gameCode) ? action(account) : Error(404, "GAME_NOT_FOUND", "Unknown game.");
        }
    }

    private IResult WithMembership(HttpRequest http, string gameCode, Func<Membership, IResult> action)
        => WithAccount(http, gameCode, account => account.Games.TryGetValue(gameCode, out var membership)
            ? action(membership)
            : Error(403, "USER_GAME_NOT_FOUND", "This account is not a member of the game."));

    private Account? Authenticate(HttpRequest http)
    {
        var header = http.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
            !_accessTokens.TryGetValue(header["Bearer ".Length..], out var entry))
            return null;
        return entry.ExpiresAt > DateTimeOffset.UtcNow ? entry.Account : null;
    }

    private IResult IssueSession(Account account, string code, int statusCode)
    {
        var accessToken = NewToken();
        var refreshToken = NewToken();
        _accessTokens[accessToken] = (account, DateTimeOffset.UtcNow.AddSeconds(_accessTokenSeconds));
        _refreshTokens[refreshToken] = account;
        return Results.Json(new
        {
            code,
            accessToken,
            refreshToken,
            expiresIn = _accessTokenSeconds,
            username = account.Username
        }, statusCode: statusCode);
    }

    private static IResult Error(int statusCode, string code, string message)
        => Results.Json(new { code, message }, statusCode: statusCode);

    private static string? NormalizeLanguage(string? languageCode)
    {
        var language = languageCode?.Trim().ToLowerInvariant();
        return language is "tr" or "en" ? language : null;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private sealed record Account(string Username, string PasswordHash)
    {
        public Dictionary<string, Membership> Games { get; } = new(StringComparer.Ordinal);
    }

    private sealed class Membership
    {
        public string Language { get; set; } = "tr";
        public string? InstalledVersion { get; set; }
        public DateTimeOffset? LastPlayedAt { get; set; }
    }
}
