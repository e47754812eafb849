/*
 * Checks TokenStore against a folder private to each test. A saved bundle must not show the access
 * token in the bytes at ProtectedPath, must load back intact through a second store over the same
 * folder, and must be gone after Clear. A plain tokens.json is read once and replaced by the
 * protected file, and a protected file that cannot be read loads as null.
 */
using System.IO;
using System.Text;
using MelnoRia.Core.Auth;
using Xunit;

namespace MelnoRia.Tests;

public sealed class TokenStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own GUID-named folder,
    /// which Dispose removes with its contents.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "melnoria-tokens-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Save_protects_the_bundle_and_load_and_clear_round_trip()
    {
        var store = new TokenStore(_dir);
        store.Save(new TokenBundle { AccessToken = "acc-123", RefreshToken = "ref-456", Environment = "dev", MandateId = "m1" });

        Assert.DoesNotContain("acc-123", Encoding.UTF8.GetString(File.ReadAllBytes(store.ProtectedPath)));
        var loaded = new TokenStore(_dir).Load();
        Assert.Equal(("acc-123", "ref-456", "dev", "m1"), (loaded!.AccessToken, loaded.RefreshToken, loaded.Environment, loaded.MandateId));

        store.Clear();
        Assert.Null(store.Load());
    }

    [Fact]
    public void Legacy_plain_file_is_read_once_and_moved_to_the_protected_file()
    {
        var plain = Path.Combine(_dir, "tokens.json");
        // The store is built before tokens.json is written into _dir, so that write relies on the
        // constructor having created the folder.
        var store = new TokenStore(_dir);
        File.WriteAllText(plain, "{\"AccessToken\":\"old\",\"RefreshToken\":\"r\",\"Environment\":\"int\"}");

        Assert.Equal("old", store.Load()!.AccessToken);
        Assert.False(File.Exists(plain));
        Assert.Equal("int", new TokenStore(_dir).Load()!.Environment);
    }

    [Fact]
    public void Unreadable_protected_file_means_signed_out()
    {
        var store = new TokenStore(_dir);
        File.WriteAllBytes(store.ProtectedPath, new byte[] { 1, 2, 3, 4 });
        Assert.Null(store.Load());
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
