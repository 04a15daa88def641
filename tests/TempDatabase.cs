using PelreNix.Storage;

namespace PelreNix.Tests;

/// <summary>
/// A real Database on a file in a fresh temporary folder, removed again on disposal.
/// </summary>
public sealed class TempDatabase : IAsyncDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("pelrenix-").FullName;
    public Database Db { get; private set; } = null!;

    public static async Task<TempDatabase> OpenAsync()
    {
        var temp = new TempDatabase();
        temp.Db = await Database.OpenAsync(Path.Combine(temp.Folder, "test.db"));
        return temp;
    }

    public async ValueTask DisposeAsync()
    {
        await Db.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
