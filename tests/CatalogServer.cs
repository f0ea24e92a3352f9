/*
 * An in-memory HTTP handler serves release files from a dictionary keyed by path under /r/, with
 * support for one byte range. It also has helpers to publish JSON with a detached ECDSA signature
 * and to hash and encode test data. Before runs ahead of every request so a test can observe or
 * delay it, and Down makes each request throw. TempRoot gives a test LauncherPaths over a unique
 * temp folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HLauncher.Core;

namespace HLauncher.Tests;

/// <summary>An in-test release host: files by path, with ranges; Down makes every request fail.</summary>
sealed class CatalogServer : HttpMessageHandler
{
    public const string Root = "http://releases.test/r/";
    public readonly Dictionary<string, byte[]> Files = [];
    public bool Down;
    public Func<HttpRequestMessage, Task>? Before;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath[3..];
        if (Before is not null) await Before(request);
        if (Down) throw new HttpRequestException("down");
        if (!Files.TryGetValue(path, out var bytes)) return new HttpResponseMessage(HttpStatusCode.NotFound);
        // Without a Range header the whole file is returned with 200.
        if (request.Headers.Range?.Ranges.First() is not { } r) return new HttpResponseMessage { Content = new ByteArrayContent(bytes) };
        var from = (int)r.From!.Value;
        // Only the first range is served, clamped to the last byte: a 10-byte file with "bytes=4-"
        // returns bytes 4 to 9 with Content-Range "bytes 4-9/10".
        var to = (int)Math.Min(r.To ?? long.MaxValue, bytes.Length - 1);
        var part = new ByteArrayContent(bytes[from..(to + 1)]);
        part.Headers.ContentRange = new ContentRangeHeaderValue(from, to, bytes.Length);
        return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = part };
    }

    public HttpClient Client() => new(this);

    /// <summary>Puts name.json and its detached signature by <paramref name="key"/>.</summary>
    public void Publish(string name, object doc, ECDsa key)
    {
        // Web defaults give camelCase property names; the signature covers these exact bytes.
        var json = JsonSerializer.SerializeToUtf8Bytes(doc, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Files[name + ".json"] = json;
        Files[name + ".sig"] = Sign(json, key);
    }

    /// <summary>
    /// Signature document: kid from the key's SubjectPublicKeyInfo and a base64 ECDSA SHA-256
    /// signature in fixed-width IEEE P1363 form.
    /// </summary>
    public static byte[] Sign(byte[] json, ECDsa key) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        kid = TrustStore.Kid(key.ExportSubjectPublicKeyInfo()),
        sig = Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)),
    });

    public static string Public(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public static ReleaseKey Vouched(ECDsa key) => new(TrustStore.Kid(key.ExportSubjectPublicKeyInfo()), Public(key));

    /// <summary>
    /// Lowercase hex of the SHA-256 of the data.
    /// </summary>
    public static string Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);
}

/// <summary>A temporary user root, removed afterwards.</summary>
public class TempRoot : IDisposable
{
    /// <summary>
    /// Unique per instance; Dispose deletes it only if something created it.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "hl-" + Guid.NewGuid().ToString("N"));
    public readonly LauncherPaths Paths;

    public TempRoot() => Paths = new LauncherPaths(Dir);

    public void Dispose()
    {
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }
}
