namespace DalraVan
{
	/// <summary>
	/// Request body for an auth request.
	/// </summary>
    internal sealed record AuthApiRequest(string Username, string Password, string LanguageCode, string? Email = null);

	/// <summary>
	/// Request body for a refresh request.
	/// </summary>
    internal sealed record RefreshApiRequest(string RefreshToken);

    /// <summary>
    /// Request body for a game language request.
    /// </summary>
    internal sealed record GameLanguageApiRequest(string LanguageCode);

    /// <summary>
    /// Result of a game status retrieval.
    /// </summary>
    internal sealed record GameStatusCallResult(bool Success, int StatusCode, string Message, GameAccessStatus? Status = null, string? ErrorCode = null);

    /// <summary>
    /// Result of a game language update.
    /// </summary>
    internal sealed record GameLanguageCallResult(bool Success, int StatusCode, string? LanguageCode = null, string? ErrorCode = null);

    /// <summary>
    /// Class for a game access status.
    /// </summary>
    internal sealed class GameAccessStatus
    {
        /// <summary>
        /// Every field is nullable, so a value the server omitted stays null. It can then be told
        /// apart from false or an empty string.
        /// </summary>
        public string? OyunKodu { get; set; }
        public string? OyunAdi { get; set; }
        public bool? Aktif { get; set; }
        public string? GuncelVersiyon { get; set; }
        public bool? ZorunluGuncelleme { get; set; }
        public string? GuncellemeNotu { get; set; }
        public string? KuruluVersiyon { get; set; }
        public string? DilKodu { get; set; }
        public bool? GuncellemeGerekli { get; set; }
        public bool? OyunaGirisIzni { get; set; }
    }

    /// <summary>
    /// Result of an account call. StatusCode 0 means no HTTP answer arrived; Message then holds the
    /// transport error.
    /// </summary>
    internal sealed record ApiCallResult(
        bool Success,
        int StatusCode,
        string? Code,
        string? Message,
        string? AccessToken = null,
        string? RefreshToken = null,
        int ExpiresIn = 0,
        string? Username = null)
    {
        public bool HasSessionTokens => !string.IsNullOrWhiteSpace(AccessToken) && !string.IsNullOrWhiteSpace(RefreshToken);
    }
}
