namespace JalmeTia.App.Infrastructure;

using JalmeTia.Core.Security;
using JalmeTia.Data.Sqlite;

/// <summary>
/// The register key stopping this store's database from opening: the keyring, the stores, the path and the words to say.
/// </summary>
internal sealed record RegisterKeyStop(RegisterKeyring Keyring, SqliteStores Stores, string Path, string Words);
