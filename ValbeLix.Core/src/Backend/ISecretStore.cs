namespace ValbeLix.Core.Backend;

/// <summary>Key/value store for secrets such as the persisted session.</summary>
public interface ISecretStore
{
    /// <summary>
    /// Get returns a non-nullable string, so each implementation decides how a missing key is
    /// reported.
    /// </summary>
    string Get(string key);
    void Set(string key, string value);
    void Delete(string key);
}
