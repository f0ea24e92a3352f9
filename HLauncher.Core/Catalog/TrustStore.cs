using System.Security.Cryptography;
using System.Text.Json;

namespace HLauncher.Core;

/// <summary>A release signing key the catalogue vouches for: its id and its base64 SubjectPublicKeyInfo.</summary>
public sealed record ReleaseKey(string Kid, string PublicKey);

/// <summary>
/// What is trusted, kept as JSON under the user's root: the catalogue key, pinned on first use (or handed in as
/// initial trust), and the release keys the trusted catalogue vouches for. Signatures are detached documents
/// {"kid", "sig"}: ECDSA P-256 over SHA-256 of the exact bytes, IEEE P1363, base64.
/// </summary>
public sealed class TrustStore
{
    sealed record State(string? CatalogKey, IReadOnlyList<ReleaseKey> ReleaseKeys);
    sealed record Signature(string Kid, string Sig);

    State state;
    string? file;

    /// <summary>A store that trusts <paramref name="catalogKey"/> (base64 SubjectPublicKeyInfo) from the start.</summary>
    public TrustStore(string? catalogKey = null) => state = new(catalogKey, []);

    /// <summary>The known release key ids; none means a connection is needed first.</summary>
    public IReadOnlyCollection<string> ReleaseKids => state.ReleaseKeys.Select(k => k.Kid).ToList();

    /// <summary>True when <paramref name="sig"/> is a good signature of <paramref name="json"/> by a release key the catalogue vouches for.</summary>
    public bool VerifyRelease(byte[] json, byte[] sig) => state.ReleaseKeys.Any(k => Verify(k.PublicKey, json, sig));

    /// <summary>The file's state when there is one, else the handed-in one, kept in <paramref name="path"/> from now on.</summary>
    internal static TrustStore Open(string path, TrustStore? initial)
    {
        var store = initial ?? new TrustStore();
        if (File.Exists(path))
        {
            try { store.state = JsonSerializer.Deserialize<State>(File.ReadAllBytes(path), LauncherJson.Options) ?? store.state; }
            catch (JsonException) { }
        }
        store.file = path;
        return store;
    }

    /// <summary>Verifies the catalogue against the pinned key, pinning <paramref name="declaredKey"/> when none is.</summary>
    internal bool TrustCatalog(byte[] json, byte[] sig, string? declaredKey)
    {
        var key = state.CatalogKey ?? declaredKey;
        if (key is null || !Verify(key, json, sig)) return false;
        if (state.CatalogKey is null) Save(state with { CatalogKey = key });
        return true;
    }

    internal bool VerifyCatalog(byte[] json, byte[] sig) => state.CatalogKey is { } key && Verify(key, json, sig);

    internal void Vouch(IReadOnlyList<ReleaseKey> keys)
    {
        if (!keys.SequenceEqual(state.ReleaseKeys)) Save(state with { ReleaseKeys = keys });
    }

    internal void Reset() => Save(new(null, []));

    void Save(State next)
    {
        state = next;
        if (file is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, JsonSerializer.SerializeToUtf8Bytes(state, LauncherJson.Options));
    }

    /// <summary>Key id: lowercase hex of the first 8 bytes of SHA-256 of the SubjectPublicKeyInfo.</summary>
    internal static string Kid(byte[] publicKey) => Convert.ToHexStringLower(SHA256.HashData(publicKey)[..8]);

    static bool Verify(string publicKey, byte[] json, byte[] sig)
    {
        try
        {
            var key = Convert.FromBase64String(publicKey);
            if (JsonSerializer.Deserialize<Signature>(sig, LauncherJson.Options) is not { } s || s.Kid != Kid(key)) return false;
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(key, out _);
            return ec.VerifyData(json, Convert.FromBase64String(s.Sig), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is JsonException or FormatException or CryptographicException or ArgumentNullException) { return false; }
    }
}
