/*
 * Stores string values by key; Load returns a nullable string.
 */
namespace DalnoRel.Server;

internal interface ICredentialStore
{
    string? Load(string key);
    void Save(string key, string value);
    void Delete(string key);
}
