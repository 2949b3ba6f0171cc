/*
 * Wraps the account service's HTTP routes: login, registration, token refresh and revoke, plus
 * per-game membership, status, language, installed-version and last-played calls. Every public
 * method ends in SendAsync. SendAsync resolves the route against the slash-terminated base,
 * attaches a JSON body and a Bearer header when given, and turns a transport failure or the
 * client's own timeout into status 0 with error text. The auth calls go through CallAsync, which
 * maps the reply body onto ApiCallResult, while the game calls build their own result shapes. Read
 * parses reply bodies leniently, so a blank or malformed body gives null fields rather than an
 * exception.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DalraVan;

/// <summary>
/// Client of the account and game-access service under one game's API base. Every call returns
/// a result; a transport failure comes back with StatusCode 0 and the error text.
/// </summary>
internal sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, both for request
    /// bodies and for parsing replies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Uri _baseUri;
    /// <summary>
    /// One HttpClient lives as long as this object. Its 30 second timeout reaches SendAsync as a
    /// TaskCanceledException the caller did not request.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Without the slash, a base ending in /tdm resolves auth/login by replacing tdm. With it,
    /// auth/login is appended after tdm/.
    /// </summary>
    public ApiClient(Uri baseUri)
    {
        // The trailing slash keeps the game segment (tdm/, race/) when routes are resolved.
        _baseUri = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
    }

    public Task<ApiCallResult> LoginAsync(string username, string password, string languageCode)
        => CallAsync(HttpMethod.Post, "auth/login", new AuthApiRequest(username, password, languageCode), null);

    public Task<ApiCallResult> RegisterAsync(string username, string password, string languageCode, string? email)
        => CallAsync(HttpMethod.Post, "auth/register", new AuthApiRequest(username, password, languageCode, email), null);

    public Task<ApiCallResult> RefreshAsync(string refreshToken)
        => CallAsync(HttpMethod.Post, "auth/refresh", new RefreshApiRequest(refreshToken), null);

    public Task<ApiCallResult> RevokeAsync(string refreshToken)
        => CallAsync(HttpMethod.Post, "auth/revoke", new RefreshApiRequest(refreshToken), null);

    /// <summary>
    /// The language goes in the body and the access token as Bearer; a null or blank token sends no
    /// Authorization header.
    /// </summary>
    public Task<ApiCallResult> JoinGameMembershipAsync(string gameCode, string languageCode, string? accessToken)
        => CallAsync(HttpMethod.Post, GamePath(gameCode, "membership"), new GameLanguageApiRequest(languageCode), accessToken);

    public async Task<GameStatusCallResult> GetGameStatusAsync(string gameCode, string? accessToken)
    {
        var (statusCode, body, error) = await SendAsync(HttpMethod.Get, GamePath(gameCode, "status"), null, accessToken, default)
            .ConfigureAwait(false);
        // A non-null error means no status was received, so the empty body is not parsed.
        if (error is not null)
            return new GameStatusCallResult(false, 0, error);

        if (IsSuccess(statusCode))
        {
            // A 2xx whose body is blank or unreadable as GameAccessStatus still reports failure,
            // keeps the real status code, and gives the text Invalid status response.
            var status = Read<GameAccessStatus>(body);
            return new GameStatusCallResult(status is not null, statusCode, status is null ? "Invalid status response." : "OK", status);
        }

        // On a non-2xx status the body is read as the common reply so the service's code and
        // message reach the caller; an unreadable body gives an empty message and a null code.
        var reply = Read<ApiReply>(body);
        return new GameStatusCallResult(false, statusCode, reply?.Message ?? string.Empty, null, reply?.Code);
    }

    public async Task<GameLanguageCallResult> UpdateGameLanguageAsync(string gameCode, string languageCode, string? accessToken)
    {
        var result = await SendAsync(HttpMethod.Put, GamePath(gameCode, "language"), new GameLanguageApiRequest(languageCode), accessToken, default)
            .ConfigureAwait(false);
        // Only the status decides success; the language code comes from the reply body and is null
        // when the body has none.
        var reply = Read<ApiReply>(result.Body);
        return new GameLanguageCallResult(IsSuccess(result.StatusCode), result.StatusCode, reply?.LanguageCode, reply?.Code);
    }

    public async Task<InstalledVersionReportResult> ReportInstalledVersionAsync(
        string gameCode,
        string version,
        string? accessToken,
        CancellationToken cancellationToken)
    {
        // The caller's token is passed through, so a requested cancellation ends this call with
        // OperationCanceledException instead of a result.
        var result = await SendAsync(HttpMethod.Put, GamePath(gameCode, "installed-version"), new InstalledVersionApiRequest(version), accessToken, cancellationToken)
            .ConfigureAwait(false);
        return new InstalledVersionReportResult(IsSuccess(result.StatusCode), result.StatusCode, Read<ApiReply>(result.Body)?.Code);
    }

    public async Task<(bool Success, int StatusCode, string? ErrorCode)> ReportLastPlayedAsync(
        string gameCode,
        string? accessToken,
        CancellationToken cancellationToken)
    {
        // Posted with no body, so the request carries no Content.
        var result = await SendAsync(HttpMethod.Post, GamePath(gameCode, "last-played"), null, accessToken, cancellationToken)
            .ConfigureAwait(false);
        return (IsSuccess(result.StatusCode), result.StatusCode, Read<ApiReply>(result.Body)?.Code);
    }

    private async Task<ApiCallResult> CallAsync(HttpMethod method, string path, object body, string? accessToken)
    {
        // After a transport error the body is empty, so reply is null and the result has status 0,
        // the error text as message and ExpiresIn 0.
        var (statusCode, text, error) = await SendAsync(method, path, body, accessToken, default).ConfigureAwait(false);
        var reply = Read<ApiReply>(text);
        // The error text takes precedence over the reply's message, and a missing reply gives
        // ExpiresIn 0.
        return new ApiCallResult(
            IsSuccess(statusCode),
            statusCode,
            reply?.Code,
            error ?? reply?.Message,
            reply?.AccessToken,
            reply?.RefreshToken,
            reply?.ExpiresIn ?? 0,
            reply?.Username);
    }

    /// <summary>
    /// A caller's cancellation propagates; a transport failure or the client's own timeout comes
    /// back as StatusCode 0 with its text.
    /// </summary>
    private async Task<(int StatusCode, string Body, string? Error)> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        string? accessToken,
        CancellationToken cancellationToken)
    {
        // The relative path keeps the game segment because the base ends with a slash; the request
        // is disposed when the method returns.
        using var request = new HttpRequestMessage(method, new Uri(_baseUri, path));
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        // A null, empty or whitespace token is left off rather than sent as an empty Bearer value.
        if (!string.IsNullOrWhiteSpace(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Every status, 4xx and 5xx included, comes back with its body; only a thrown
            // exception takes the error path.
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null);
        }
        catch (HttpRequestException exception)
        {
            // Connection and other transport failures arrive here as HttpRequestException.
            return (0, string.Empty, exception.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (0, string.Empty, "The request to the account service timed out.");
        }
    }

    /// <summary>
    /// The game code is percent-escaped so a slash in it cannot add route segments; tdm and
    /// membership give games/tdm/membership.
    /// </summary>
    private static string GamePath(string gameCode, string action) => $"games/{Uri.EscapeDataString(gameCode)}/{action}";

    /// <summary>
    /// Status 0 from a transport failure falls outside 200 to 299 and counts as failure.
    /// </summary>
    private static bool IsSuccess(int statusCode) => statusCode is >= 200 and < 300;

    private static T? Read<T>(string body) where T : class
    {
        try
        {
            // A blank body skips the parser and malformed JSON is caught below, so callers see
            // null in both cases.
            return string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<T>(body, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// The service's answer body; each route fills the fields it has.
    /// </summary>
    private sealed record ApiReply(
        string? Code,
        string? Message,
        string? AccessToken,
        string? RefreshToken,
        int ExpiresIn,
        string? Username,
        string? LanguageCode);
}
