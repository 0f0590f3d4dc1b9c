/*
 * Stand-in for the maker's shared registration library, which no registry serves. Brand keeps the
 * product identity that Program configures. LicensingClient stands for the client of a licence
 * server that is not here, so it always refuses: there is no lease, the cache is empty, and the
 * signature, key and refresh calls throw. No key, setting or date makes it grant anything, so the
 * program runs unregistered.
 */
namespace SharedRegistration;

public static class Brand
{
    public static string Id { get; private set; } = "";
    public static string DisplayName { get; private set; } = "";
    public static string Version { get; private set; } = "";

    public static void Configure(string id, string displayName, string version) { Id = id; DisplayName = displayName; Version = version; }
}

/// <summary>A signed licence lease; Kind names a trial or a full licence.</summary>
public sealed record Lease(string Kind);

/// <summary>The locally cached signed lease text and refresh token.</summary>
public sealed record LicenceCache(string? Lease, string RefreshToken);

public static class LicensingClient
{
    const string Refused = "No licence server is available to this build.";

    public static class Configuration
    {
        public static string PublicKeyPem => throw new InvalidOperationException(Refused);
    }

    public static Lease? Current() => null;
    public static bool HasActive() => false;
    public static LicenceCache ReadCache() => new(null, "");
    public static string VerifySignature(string lease, string publicKeyPem) => throw new InvalidOperationException(Refused);
    public static Task Refresh() => throw new InvalidOperationException(Refused);
}
