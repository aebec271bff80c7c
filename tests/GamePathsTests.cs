/*
 * Tests for installing payload files into a game folder, restoring the backed-up originals,
 * checking whether the payload is in place, and locating the game from a saved custom path or a
 * Steam library list. Each test gets a fresh temp root: the constructor points HOME and the
 * current folder into it, and Dispose puts both back and deletes the root. MakeGame builds the
 * expected game layout there, with an original file for each payload name. The tests then check
 * results through GamePaths' backup folder, its embedded payload streams and its locate result.
 */
using SilverRL;
using Xunit;

// Every test points HOME (and so Documents) and some the current folder at their own temp
// folders, which are process-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public sealed class GamePathsTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the real HOME and current folder are
    /// captured before being replaced.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string _cwd = Directory.GetCurrentDirectory();

    public GamePathsTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "home", "Documents"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_root, "home"));
        Directory.SetCurrentDirectory(_root);
    }

    public void Dispose()
    {
        // The current folder is moved back first, so the process no longer sits inside the root
        // when it is deleted.
        Directory.SetCurrentDirectory(_cwd);
        Environment.SetEnvironmentVariable("HOME", _home);
        Directory.Delete(_root, true);
    }

    /// <summary>A stand-in game folder whose originals are larger than any placeholder.</summary>
    private static GameDir MakeGame(string game)
    {
        var cooked = Path.Combine(game, "TAGame", "CookedPCConsole");
        var exe = Path.Combine(game, "Binaries", "Win64", "RocketLeague.exe");
        Directory.CreateDirectory(cooked);
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "exe");
        foreach (var name in GamePaths.PayloadNames)
            File.WriteAllText(Path.Combine(cooked, name), Original(name));
        return new GameDir(game, cooked, exe);
    }

    /// <summary>
    /// Each original holds its own name plus 200 'x' characters, so every original has distinct
    /// content.
    /// </summary>
    private static string Original(string name) => "original " + name + new string('x', 200);

    private static byte[] Payload(string name)
    {
        // The null-forgiving operator assumes every name passed here has an embedded payload.
        using var stream = GamePaths.OpenPayload(name)!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public void InstallCopiesPayloadAfterBackingUpOriginalsOnce()
    {
        var game = MakeGame(Path.Combine(_root, "rocketleague"));

        // Install reports one copied file per payload name.
        Assert.Equal(GamePaths.PayloadNames.Length, GamePaths.Install(game));

        foreach (var name in GamePaths.PayloadNames)
        {
            Assert.Equal(Payload(name), File.ReadAllBytes(Path.Combine(game.Cooked, name)));
            Assert.Equal(Original(name), File.ReadAllText(Path.Combine(GamePaths.BackupDir, name)));
        }
        Assert.True(GamePaths.HasBackup());
        Assert.True(GamePaths.IsLoaded(game.Cooked));

        // A second install must not overwrite the backups with payload bytes, so the backups still
        // hold the originals.
        GamePaths.Install(game);
        foreach (var name in GamePaths.PayloadNames)
            Assert.Equal(Original(name), File.ReadAllText(Path.Combine(GamePaths.BackupDir, name)));
    }

    [Fact]
    public void RestorePutsOriginalsBackAndNeedsTheMarker()
    {
        var game = MakeGame(Path.Combine(_root, "rocketleague"));
        var added = Path.Combine(game.Cooked, "GFX_Hud_SF.upk");

        // Restore refuses to run before any install has happened.
        Assert.Equal("Nothing to uninstall.",
            Assert.Throws<InvalidOperationException>(() => GamePaths.Restore(game)).Message);

        // Removing this file before installing means it has no original to back up, so after the
        // restore it keeps the payload bytes.
        File.Delete(added);
        GamePaths.Install(game);
        GamePaths.Restore(game);

        foreach (var name in GamePaths.PayloadNames.Where(name => name != "GFX_Hud_SF.upk"))
            Assert.Equal(Original(name), File.ReadAllText(Path.Combine(game.Cooked, name)));
        Assert.Equal(Payload("GFX_Hud_SF.upk"), File.ReadAllBytes(added));
        Assert.False(GamePaths.IsLoaded(game.Cooked));
    }

    [Fact]
    public void IsLoadedRejectsMissingResizedAndAlteredSettingsMenu()
    {
        var game = MakeGame(Path.Combine(_root, "rocketleague"));
        GamePaths.Install(game);
        var main = Path.Combine(game.Cooked, "GFX_MainMenu_SF.upk");
        var settings = Path.Combine(game.Cooked, "GFX_SettingsMenu_SF.upk");

        File.Delete(main);
        Assert.False(GamePaths.IsLoaded(game.Cooked));

        // A single trailing zero byte changes only the size, which must already fail the check.
        File.WriteAllBytes(main, [.. Payload("GFX_MainMenu_SF.upk"), 0]);
        Assert.False(GamePaths.IsLoaded(game.Cooked));

        File.WriteAllBytes(main, Payload("GFX_MainMenu_SF.upk"));
        var altered = Payload("GFX_SettingsMenu_SF.upk");
        // Flipping the lowest bit of the first byte keeps the size the same, so the check must
        // compare content and not just length.
        altered[0] ^= 1;
        File.WriteAllBytes(settings, altered);
        Assert.False(GamePaths.IsLoaded(game.Cooked));
    }

    [Fact]
    public void CustomPathIsSavedAndResolvesEveryAcceptedForm()
    {
        var library = Path.Combine(_root, "library");
        var game = MakeGame(Path.Combine(library, "steamapps", "common", "rocketleague"));
        var sep = Path.DirectorySeparatorChar;

        // Surrounding spaces and quotes are stripped before saving, so the read-back value is the
        // bare folder.
        GamePaths.WriteCustomPath("  \"" + game.Game + "\"  ");
        Assert.Equal(game.Game, GamePaths.ReadCustomPath());

        foreach (var form in new[]
        {
            game.Exe, game.Cooked, game.Cooked + sep,
            Path.Combine(game.Game, "TAGame"), Path.Combine(game.Game, "TAGame") + sep,
            Path.Combine(game.Game, "Binaries"), Path.Combine(game.Game, "Binaries") + sep,
            Path.GetDirectoryName(game.Exe)!, game.Game, Path.GetDirectoryName(game.Game)!, library,
        })
        {
            GamePaths.WriteCustomPath(form);
            var found = GamePaths.Locate();
            Assert.False(found.Invalid, form);
            // The path is normalized because the found path may keep a trailing separator from the
            // saved form.
            Assert.Equal(game.Cooked, Path.GetFullPath(found.Game!.Cooked));
        }

        // Both a folder that does not exist and the temp root itself must be rejected with no
        // game.
        foreach (var wrong in new[] { Path.Combine(_root, "missing"), _root })
        {
            GamePaths.WriteCustomPath(wrong);
            var found = GamePaths.Locate();
            Assert.True(found.Invalid, wrong);
            Assert.Null(found.Game);
        }

        // The fixed candidate D:\SteamLibrary is a plain folder name here, inside the temp folder.
        MakeGame(Path.Combine(@"D:\SteamLibrary", "steamapps", "common", "rocketleague"));
        // Writing an empty path clears the custom setting and leaves no file in Documents.
        GamePaths.WriteCustomPath("");
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "home", "Documents")));
        var automatic = GamePaths.Locate();
        // An empty Custom value with a found game means the automatic search succeeded.
        Assert.Equal("", automatic.Custom);
        Assert.False(automatic.Invalid);
        Assert.NotNull(automatic.Game);
    }

    [Fact]
    public void LocateFindsTheGameInALibraryListedBySteam()
    {
        var library = Path.Combine(_root, "other library");
        var game = MakeGame(Path.Combine(library, "steamapps", "common", "rocketleague"));
        // The listed library path contains a space, so it must be read from its quoted value in
        // libraryfolders.vdf.
        Directory.CreateDirectory(Path.Combine(@"D:\SteamLibrary", "steamapps"));
        File.WriteAllText(Path.Combine(@"D:\SteamLibrary", "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");

        var found = GamePaths.Locate();

        Assert.False(found.Invalid);
        Assert.Equal(game.Cooked, found.Game!.Cooked);
    }
}
