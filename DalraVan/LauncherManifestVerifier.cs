/*
 * Checks a signed launcher update manifest and turns it into a LauncherManifest. Verify first
 * bounds both inputs. It then has ParseAndVerifySignature check an RSA-PSS SHA-256 signature over
 * the exact manifest bytes before any of their content is read. Only after that does it decode
 * strict UTF-8 JSON and check each top-level field and each file entry. The GetRequired helpers,
 * ValidatePackageUrl and ValidateManifestPath throw on the first rule broken, so a returned
 * manifest has passed every check here. Envelope and signature failures mostly surface as
 * CryptographicException and content failures mostly as InvalidDataException, while the regexes
 * and JSON options are shared read-only static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalraVan;

internal static class LauncherManifestVerifier
{
    private static readonly Regex VersionPattern = new(
        "^[0-9]+(?:\\.[0-9]+){1,3}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly 64 lowercase hex digits. An uppercase digest is rejected rather than normalized, so
    /// manifest hashes must already be lowercase. The field is internal so other code can apply the
    /// same rule.
    /// </summary>
    internal static readonly Regex LowerSha256Pattern = new(
        "^[0-9a-f]{64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a segment whose name before any extension is a Windows device name, ignoring case:
    /// "nul", "Com1" and "con.txt" match, while "CONSOLE" and "COM0" do not.
    /// </summary>
    private static readonly Regex ReservedDeviceNamePattern = new(
        "^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\..*)?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Shared strict parse settings: trailing commas or comments make parsing throw, and input
    /// nested more than 16 levels deep fails to parse.
    /// </summary>
    internal static readonly JsonDocumentOptions StrictJsonOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 16
    };

    /// <summary>
    /// 2 MiB (2,097,152 bytes); the error text divides by 1024*1024 to print it as 2 MB.
    /// </summary>
    private const int MaximumManifestBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 16 KiB (16,384 bytes) for the signature envelope JSON; the error text prints it as 16 KB.
    /// </summary>
    private const int MaximumSignatureEnvelopeBytes = 16 * 1024;
    /// <summary>
    /// A manifest must list between 1 and this many files, inclusive.
    /// </summary>
    private const int MaximumFileCount = 5000;
    /// <summary>
    /// Upper bound on a relativePath in UTF-16 chars, checked before any other path rule.
    /// </summary>
    private const int MaximumPathLength = 1024;

    /// <summary>
    /// Returns the parsed manifest only when every check passes, and throws otherwise. The optional
    /// key and key ID go straight to ParseAndVerifySignature, where null selects the built-in
    /// values.
    /// </summary>
    public static LauncherManifest Verify(
        ReadOnlySpan<byte> manifestBytes,
        ReadOnlySpan<byte> signatureEnvelopeBytes,
        string? customPublicKeySpkiBase64 = null,
        string? customExpectedKeyId = null)
    {
        if (manifestBytes.IsEmpty || manifestBytes.Length > MaximumManifestBytes)
        {
            throw new InvalidDataException($"Manifest boyutu bos veya {MaximumManifestBytes / (1024 * 1024)} MB sinirini asiyor.");
        }

        if (signatureEnvelopeBytes.IsEmpty || signatureEnvelopeBytes.Length > MaximumSignatureEnvelopeBytes)
        {
            throw new InvalidDataException($"Imza zarfi bos veya {MaximumSignatureEnvelopeBytes / 1024} KB sinirini asiyor.");
        }

        // The signature is checked over the raw bytes before any BOM, UTF-8 or JSON check, so no
        // content of an unsigned manifest is interpreted. A signed file re-saved with different
        // bytes fails here even if its JSON is unchanged.
        ParseAndVerifySignature(manifestBytes, signatureEnvelopeBytes, customPublicKeySpkiBase64, customExpectedKeyId);

        // A UTF-8 BOM is rejected with its own message; GetString below would otherwise keep it as
        // a U+FEFF character in front of the JSON.
        if (manifestBytes.Length >= 3 && manifestBytes[0] == 0xEF && manifestBytes[1] == 0xBB && manifestBytes[2] == 0xBF)
        {
            throw new InvalidDataException("Manifest BOM (Byte Order Mark) iceremez; saf UTF-8 olmalidir.");
        }

        string json;
        try
        {
            // throwOnInvalidBytes is true, so malformed sequences raise DecoderFallbackException
            // instead of becoming U+FFFD, and no byte of the signed manifest is silently replaced.
            var strictUtf8 = new UTF8Encoding(false, true);
            json = strictUtf8.GetString(manifestBytes);
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidDataException("Manifest gecerli bir UTF-8 metni degil.", ex);
        }

        // Malformed JSON makes Parse throw a JsonException, which is not translated and reaches
        // the caller as is.
        using var doc = JsonDocument.Parse(json, StrictJsonOptions);
        var root = doc.RootElement;

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Manifest kok elemani bir JSON nesnesi olmalidir.");
        }

        // Each field is read through a helper that rejects missing, wrongly typed or blank values,
        // then checked against its own rule in the order listed.
        var productCode = GetRequiredString(root, "productCode");
        if (!string.Equals(productCode, LauncherManifest.ExpectedProductCode, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Gecersiz ProductCode: '{productCode}'. Beklenen: '{LauncherManifest.ExpectedProductCode}'.");
        }

        var version = GetRequiredString(root, "version");
        if (!VersionPattern.IsMatch(version))
        {
            throw new InvalidDataException($"Gecersiz surum formati: '{version}'. Sayisal noktali format beklenir (orn: 0.2.0).");
        }

        var minimumSupportedVersion = GetRequiredString(root, "minimumSupportedVersion");
        if (!VersionPattern.IsMatch(minimumSupportedVersion))
        {
            throw new InvalidDataException($"Gecersiz minimumSupportedVersion formati: '{minimumSupportedVersion}'.");
        }

        var releaseDateStr = GetRequiredString(root, "releaseDate");
        if (!DateTimeOffset.TryParse(releaseDateStr, out var releaseDate))
        {
            throw new InvalidDataException($"Gecersiz releaseDate: '{releaseDateStr}'. ISO 8601 formati beklenir.");
        }

        var mandatoryUpdate = GetRequiredBoolean(root, "mandatoryUpdate");
        var packageUrl = GetRequiredString(root, "packageUrl");
        ValidatePackageUrl(packageUrl);

        // Zero is accepted; only negatives are rejected here. Fractions and values outside the
        // long range already failed in GetRequiredInt64.
        var packageSize = GetRequiredInt64(root, "packageSize");
        if (packageSize < 0)
        {
            throw new InvalidDataException("packageSize negatif olamaz.");
        }

        // The envelope's algorithm was already matched, but this check requires the signed
        // manifest content itself to name the same algorithm.
        var signatureAlgorithm = GetRequiredString(root, "signatureAlgorithm");
        if (!string.Equals(signatureAlgorithm, LauncherManifest.ExpectedSignatureAlgorithm, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Desteklenmeyen signatureAlgorithm: '{signatureAlgorithm}'. Beklenen: '{LauncherManifest.ExpectedSignatureAlgorithm}'.");
        }

        if (!root.TryGetProperty("files", out var filesEl) || filesEl.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Manifest 'files' dizisi eksik veya gecersiz.");
        }

        var filesCount = filesEl.GetArrayLength();
        if (filesCount < 1 || filesCount > MaximumFileCount)
        {
            throw new InvalidDataException($"Manifest dosya sayisi 1 ile {MaximumFileCount} arasinda olmalidir (Mevcut: {filesCount}).");
        }

        var files = new List<LauncherManifestFile>(filesCount);
        // Two entries that differ only in letter case, such as "Bin/App.dll" and "bin/app.dll",
        // count as duplicates and fail.
        var pathSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fileEl in filesEl.EnumerateArray())
        {
            var relativePath = GetRequiredString(fileEl, "relativePath");
            // Path rules run before the duplicate check, so only normalized forward-slash paths
            // reach the set.
            ValidateManifestPath(relativePath);

            if (!pathSet.Add(relativePath))
            {
                throw new InvalidDataException($"Manifest icinde yinelenen dosya yolu: {relativePath}");
            }

            var size = GetRequiredInt64(fileEl, "size");
            if (size < 0)
            {
                throw new InvalidDataException($"Gecersiz dosya boyutu ({relativePath}): {size}");
            }

            var sha256 = GetRequiredString(fileEl, "sha256");
            if (!LowerSha256Pattern.IsMatch(sha256))
            {
                throw new InvalidDataException($"Gecersiz SHA-256 hash degeri ({relativePath}): {sha256}");
            }

            files.Add(new LauncherManifestFile(relativePath, size, sha256));
        }

        // The file list is wrapped read-only, so holders of the manifest cannot add or remove
        // entries after verification.
        return new LauncherManifest(
            productCode,
            version,
            minimumSupportedVersion,
            releaseDate,
            mandatoryUpdate,
            packageUrl,
            packageSize,
            files.AsReadOnly(),
            signatureAlgorithm);
    }

    /// <summary>
    /// Throws unless the envelope is a JSON object that names the expected algorithm and key ID and
    /// carries a Base64 signature that verifies against the manifest bytes. It returns nothing on
    /// success.
    /// </summary>
    internal static void ParseAndVerifySignature(
        ReadOnlySpan<byte> manifestBytes,
        ReadOnlySpan<byte> signatureEnvelopeBytes,
        string? customPublicKeySpkiBase64 = null,
        string? customExpectedKeyId = null)
    {
        // Unlike the manifest, the envelope is decoded with replacement: invalid bytes become
        // U+FFFD instead of throwing here.
        // An envelope that is not a JSON object is a signature failure like any other.
        var envelopeJson = Encoding.UTF8.GetString(signatureEnvelopeBytes);
        JsonDocument envelopeDoc;
        try
        {
            // The envelope uses the same strict options, but parse failures are rewrapped as
            // CryptographicException so a bad envelope reads like any other signature failure.
            envelopeDoc = JsonDocument.Parse(envelopeJson, StrictJsonOptions);
        }
        catch (JsonException ex)
        {
            throw new CryptographicException("Imza zarfi JSON olarak cozulemedi.", ex);
        }

        // Declared only to dispose the document on every exit path, since it was assigned inside
        // the try block.
        using var envelopeScope = envelopeDoc;
        var envelopeRoot = envelopeDoc.RootElement;
        if (envelopeRoot.ValueKind != JsonValueKind.Object)
        {
            throw new CryptographicException("Imza zarfi bir JSON nesnesi degil.");
        }

        // Missing or blank envelope fields surface as InvalidDataException from GetRequiredString,
        // not as CryptographicException.
        var algorithm = GetRequiredString(envelopeRoot, "algorithm");
        if (!string.Equals(algorithm, LauncherManifest.ExpectedSignatureAlgorithm, StringComparison.Ordinal))
        {
            throw new CryptographicException($"Gecersiz veya desteklenmeyen imza algoritmasi: {algorithm}");
        }

        var keyId = GetRequiredString(envelopeRoot, "keyId");
        // Null selects the built-in ID and an explicit value replaces it. The comparison ignores
        // letter case, so IDs differing only in case match.
        var expectedKeyId = customExpectedKeyId ?? "0ff9cf31311b1f817f3b2b2618cdb72f301e4d0ffa2ee12ec184a019fdadf1b5";
        if (!string.Equals(keyId, expectedKeyId, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException($"Imza anahtar kimligi uyusmuyor. Alinan: '{keyId}', Beklenen: '{expectedKeyId}'");
        }

        var signatureBase64 = GetRequiredString(envelopeRoot, "signatureBase64");
        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("Imza Base64 cozulemedi.", ex);
        }

        // Null selects the built-in SubjectPublicKeyInfo. The key ID above and this key are chosen
        // independently, so overriding one does not change the other.
        var spkiBase64 = customPublicKeySpkiBase64 ?? "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtufUl43cWR6D4ne1xD0gJlnUmmGoMfiOiPJYzDUZRIWcV9BWRf3qGP6WzUWhUYfz2zM9TzsBcwEraXt4Ywsk1lzXP6UPTMtAG5o3ZHZTGj0XBO35rxWIw5xfqDWGiSgq7PVeE2P54ug8b5LaFDRNHWJP+ByYH3ho4/3g5KxJrjfAUOe3VFjBORRnAGAfZJZtc/3BqMlbna4xCxWjkZe1hov5uIYBHAy3ZBFeQvPMLgkkWCjsM6uAmGRJ/v4TlGhCDKEW1kCM6Asq0s+A8goTLLhNu8+MVAZvb+sc0BUcOvvjEbbzzhv8s1nrWsIsmTk5kXndC/lbbXNZ5ExZ5ziCZuRUIj6jedrTKa4Iwx0o8PWOMlQT7OBC4WrzMSTVrfM3Y1OeE8//oPcYc3RJepozGJjZMST6d+1nwezV31DrDHKfreuKxn04jfRwYTo6s6lNJ4e3qA3YRHXtLUe6GaNU8ioG9sTcNp5Bp0d5V/wwA36gGq5t/w41/j4kzs62nbhhAgMBAAE=";
        var publicKeyBytes = Convert.FromBase64String(spkiBase64);

        using var rsa = RSA.Create();
        // The decoded bytes must be DER SubjectPublicKeyInfo; the count of bytes read is
        // discarded.
        rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);

        // PSS padding with SHA-256 must match how the signature was produced; a PKCS#1 v1.5
        // signature will not verify here.
        var valid = rsa.VerifyData(
            manifestBytes,
            signatureBytes,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);

        if (!valid)
        {
            throw new CryptographicException("Dijital imza dogrulanamadi! Manifest icerigi degistirilmis veya imza sahte olabilir.");
        }
    }

    /// <summary>
    /// Accepts only an absolute HTTPS URL, or plain HTTP to a loopback host, with no user info or
    /// fragment. Query strings and ports are allowed.
    /// </summary>
    internal static void ValidatePackageUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidDataException("packageUrl bos olamaz.");
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new InvalidDataException($"packageUrl mutlak bir URL olmalidir: {url}");
        }

        // HTTP is allowed only for localhost/loopback addresses
        var isLocalhost = System.Net.IPAddress.TryParse(uri.Host, out var ip) && System.Net.IPAddress.IsLoopback(ip)
                          || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);

        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && isLocalhost))
        {
            throw new InvalidDataException($"packageUrl HTTPS protokolunde olmalidir (Guvenlik Ihlali): {url}");
        }

        // Rejects credentials before the host and any '#' fragment. These are checked after the
        // scheme, so a remote HTTP URL is reported as a protocol error first.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException($"packageUrl kullanici bilgisi veya fragment iceremez: {url}");
        }
    }

    /// <summary>
    /// Accepts only a relative path made of '/'-separated segments, such as "bin/app.dll", and
    /// throws on the first rule broken.
    /// </summary>
    internal static void ValidateManifestPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > MaximumPathLength)
        {
            throw new InvalidDataException($"Manifest dosya yolu gecersiz veya {MaximumPathLength} karakterden uzun: {path}");
        }

        // The explicit slash checks catch leading separators on any OS, since Path.IsPathRooted
        // follows the rules of the platform the code runs on.
        if (path.StartsWith('/') || path.StartsWith('\\') || Path.IsPathRooted(path))
        {
            throw new InvalidDataException($"Manifest dosya yolu mutlak veya kok bagimli olamaz: {path}");
        }

        // Backslashes, colons (as in "C:x"), percent signs and question marks are refused
        // outright. This leaves '/' as the only separator and lets no drive prefix or
        // percent-escaped form through.
        if (path.Contains('\\') || path.Contains(':') || path.Contains('%') || path.Contains('?'))
        {
            throw new InvalidDataException($"Manifest dosya yolu gecersiz karakter iceriyor (Yalnizca normalize '/' kullanilmalidir): {path}");
        }

        // Check each path segment
        var segments = path.Split('/');
        // Splitting on '/' yields empty segments for "a//b" or a trailing "bin/", which the
        // whitespace check rejects. Segments ending in '.' or ' ', like "dir." or "dir ", are
        // refused along with "." and "..".
        foreach (var segment in segments)
        {
            if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".." || segment.EndsWith('.') || segment.EndsWith(' '))
            {
                throw new InvalidDataException($"Manifest yolu gecersiz veya dizin asimi iceriyor ('{segment}'): {path}");
            }

            // Checked per segment, so "bin/nul.txt" fails while "bin/nullable.txt" passes.
            if (ReservedDeviceNamePattern.IsMatch(segment))
            {
                throw new InvalidDataException($"Manifest yolunda Windows ayrilmis aygit adi kullanilamaz ('{segment}'): {path}");
            }
        }
    }

    /// <summary>
    /// Returns the string value of a required property. A missing property, a non-string value such
    /// as a number, or an empty or whitespace-only string each throw InvalidDataException.
    /// </summary>
    internal static string GetRequiredString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"Zorunlu alan eksik veya dize degil: '{propertyName}'");
        }

        var value = prop.GetString();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"Zorunlu alan bos olamaz: '{propertyName}'");
        }

        return value;
    }

    /// <summary>
    /// Only JSON true or false is accepted; the string "true" and the number 1 are rejected.
    /// </summary>
    private static bool GetRequiredBoolean(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop) || (prop.ValueKind != JsonValueKind.True && prop.ValueKind != JsonValueKind.False))
        {
            throw new InvalidDataException($"Zorunlu alan eksik veya mantiksal (boolean) degil: '{propertyName}'");
        }

        return prop.GetBoolean();
    }

    /// <summary>
    /// TryGetInt64 fails for fractions such as 1.5 and for integers beyond the long range, so those
    /// are reported as a missing or non-integer field rather than rounded.
    /// </summary>
    internal static long GetRequiredInt64(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.Number || !prop.TryGetInt64(out var value))
        {
            throw new InvalidDataException($"Zorunlu alan eksik veya 64-bit tam sayi degil: '{propertyName}'");
        }

        return value;
    }
}
