namespace Alrefen.Bridge.Core.Secrets;

/// <summary>Named secrets kept by the operating system for the current user.</summary>
public interface ISecretStore
{
    void Save(string name, byte[] value);

    /// <summary>The secret, or null when none is stored under that name.</summary>
    byte[]? Load(string name);

    /// <summary>
    /// Deleting a name that is not stored is not an error in either shown store.
    /// </summary>
    void Delete(string name);
}
