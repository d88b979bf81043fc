using System.Collections.Generic;

namespace ZalreRio.Core;

/// <summary>
/// Outcome of a registration with the registry, and of the update check.
/// </summary>
public class RegistryResult
{
    /// <summary>The registry's id for the charm.</summary>
    public string CharmId { get; set; }

    /// <summary>
    /// installed / update_available / missing / revoked / assetless / unpublished /
    /// rejected / pending — or "" when the registry is unreachable.
    /// </summary>
    public string Status { get; set; }

    /// <summary>True for a first registration.</summary>
    public bool Created { get; set; }

    /// <summary>Registration refusal code (name_taken / invalid_dll / unsafe_dll / unlisted_dll).</summary>
    public string Refusal { get; set; }

    /// <summary>Human text for the latest registration refusal.</summary>
    public string RefusalMessage { get; set; }

    /// <summary>
    /// The scopes the server granted after reading the dll. Null from a registry that predates the field.
    /// </summary>
    public List<string> GrantedScopes { get; set; }
}
