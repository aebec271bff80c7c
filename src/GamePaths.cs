/*
 * Locates the game's install folder and swaps a fixed set of menu package files in its
 * cooked-content folder for copies embedded as assembly resources, keeping the first-seen
 * originals in a Documents backup folder. Locate uses a user-saved path when one exists and
 * otherwise searches the Steam library folders. Install always runs Backup before overwriting
 * anything. Restore and HasBackup rely on the marker file that Backup writes. IsLoaded compares
 * the installed files against the embedded payloads so the UI can show whether the replacement is
 * in place.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SilverRL;

internal static class GamePaths
{
    /// <summary>
    /// Each name is both a file in the cooked folder and the suffix of a "payload." manifest
    /// resource, so adding a name here needs a matching embedded file.
    /// </summary>
    internal static readonly string[] PayloadNames =
    [
        "GFX_MainMenu_SF.upk",
        "GFX_MidGameMenu_SF.upk",
        "GFX_SettingsMenu_SF.upk",
        "TAGame.upk",
        "GFxShell_SF.upk",
        "GFX_Hud_SF.upk",
        "GFX_EndGameMenu_SF.upk",
        "GFX_SeasonMenu_SF.upk",
        "GFX_SpectatorHud_SF.upk",
        "GFX_TeamSelect_SF.upk",
        "GFx_ReplayHud_SF.upk",
    ];

    /// <summary>
    /// Process names are matched without the ".exe" extension.
    /// </summary>
    internal static bool GameRunning() => Process.GetProcessesByName("RocketLeague").Length > 0;

    internal static string BackupDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "SilverRL_backup"
    );

    private static string PathFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "SilverRL_path.txt"
    );

    /// <summary>
    /// A missing or unreadable path file gives "", which callers treat as "no custom path".
    /// </summary>
    internal static string ReadCustomPath()
    {
        try
        {
            return File.Exists(PathFile) ? File.ReadAllText(PathFile).Trim() : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Surrounding quotes, as pasted from a shell, are stripped. An empty value deletes the file so
    /// that Locate falls back to automatic detection.
    /// </summary>
    internal static void WriteCustomPath(string value)
    {
        var trimmed = (value ?? "").Trim().Trim('"');
        if (trimmed.Length == 0)
        {
            if (File.Exists(PathFile)) File.Delete(PathFile);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
        File.WriteAllText(PathFile, trimmed);
    }

    /// <summary>
    /// Invalid is true only when a custom path is saved but does not resolve. With no saved path
    /// the automatic search runs and Invalid stays false even if nothing is found.
    /// </summary>
    internal static LocateResult Locate()
    {
        var custom = ReadCustomPath();
        if (custom.Length > 0)
        {
            var resolved = Resolve(custom);
            return new LocateResult(custom, resolved, resolved is null);
        }
        return new LocateResult("", FindRocketLeague(), false);
    }

    /// <summary>
    /// Accepts the exe or any folder on the way down to the cooked folder. For example,
    /// "C:\Games\rocketleague\Binaries\Win64\RocketLeague.exe" climbs three levels to
    /// "C:\Games\rocketleague".
    /// </summary>
    internal static GameDir? Resolve(string input)
    {
        var p = input.Trim().Trim('"');
        if (p.Length == 0 || !Path.Exists(p)) return null;
        if (File.Exists(p))
        {
            if (Path.GetFileName(p).Equals("RocketLeague.exe", StringComparison.OrdinalIgnoreCase))
                return CookedFrom(Path.GetFullPath(Path.Combine(p, "..", "..", "..")));
            return null;
        }
        // Trailing separators are trimmed first, otherwise GetFileName of "...\TAGame\" would be
        // empty and no folder name would match, and GetDirectoryName would only drop the separator.
        var trimmed = p.TrimEnd('\\', '/');
        var name = Path.GetFileName(trimmed);
        if (name.Equals("CookedPCConsole", StringComparison.OrdinalIgnoreCase))
            return CookedFrom(Path.GetFullPath(Path.Combine(p, "..", "..")));
        if (name.Equals("TAGame", StringComparison.OrdinalIgnoreCase))
            return CookedFrom(Path.GetDirectoryName(trimmed)!);
        if (name.Equals("Win64", StringComparison.OrdinalIgnoreCase))
            return CookedFrom(Path.GetFullPath(Path.Combine(p, "..", "..")));
        if (name.Equals("Binaries", StringComparison.OrdinalIgnoreCase))
            return CookedFrom(Path.GetDirectoryName(trimmed)!);
        // Any other folder is tried as the game root, then as a parent containing "rocketleague",
        // then as a library root.
        return CookedFrom(p)
            ?? CookedFrom(Path.Combine(p, "rocketleague"))
            ?? CookedFrom(Path.Combine(p, "steamapps", "common", "rocketleague"));
    }

    /// <summary>
    /// The check costs at most one length comparison per file. Only the settings-menu file also
    /// gets a SHA-256 comparison, and any missing file or resource reports not loaded.
    /// </summary>
    internal static bool IsLoaded(string cooked)
    {
        foreach (var name in PayloadNames)
        {
            var dest = Path.Combine(cooked, name);
            if (!File.Exists(dest)) return false;
            using var payload = OpenPayload(name);
            if (payload is null) return false;
            if (new FileInfo(dest).Length != payload.Length) return false;
            if (name == "GFX_SettingsMenu_SF.upk" &&
                Sha256(payload) != Sha256(File.OpenRead(dest)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// If a resource is missing, the exception ends the loop, and files copied before it stay
    /// replaced.
    /// </summary>
    internal static int Install(GameDir game)
    {
        Backup(game.Cooked);
        var count = 0;
        foreach (var name in PayloadNames)
        {
            using var source = OpenPayload(name) ?? throw new InvalidOperationException("Missing " + name);
            using var output = File.Create(Path.Combine(game.Cooked, name));
            source.CopyTo(output);
            count++;
        }
        return count;
    }

    /// <summary>
    /// The marker, not the presence of .upk files, decides whether there is anything to restore.
    /// Every .upk in the backup folder is copied over the game's file.
    /// </summary>
    internal static void Restore(GameDir game)
    {
        if (!File.Exists(Path.Combine(BackupDir, "ok.txt")))
            throw new InvalidOperationException("Nothing to uninstall.");
        foreach (var src in Directory.EnumerateFiles(BackupDir, "*.upk"))
            File.Copy(src, Path.Combine(game.Cooked, Path.GetFileName(src)), true);
    }

    internal static bool HasBackup() => File.Exists(Path.Combine(BackupDir, "ok.txt"));

    internal static Stream? OpenPayload(string name)
    {
        return typeof(GamePaths).Assembly.GetManifestResourceStream("payload." + name);
    }

    /// <summary>
    /// Existing backups are never overwritten, so the first original seen is kept across repeated
    /// installs. A current file whose length equals the payload's is taken to be the payload
    /// already and is not backed up.
    /// </summary>
    private static void Backup(string cooked)
    {
        Directory.CreateDirectory(BackupDir);
        foreach (var name in PayloadNames)
        {
            var backup = Path.Combine(BackupDir, name);
            if (File.Exists(backup)) continue;
            var current = Path.Combine(cooked, name);
            if (!File.Exists(current)) continue;
            using var payload = OpenPayload(name);
            if (payload is not null && new FileInfo(current).Length == payload.Length) continue;
            File.Copy(current, backup, false);
        }
        var marker = Path.Combine(BackupDir, "ok.txt");
        // The marker is written once, after the loop, even when no file needed copying.
        if (!File.Exists(marker)) File.WriteAllText(marker, DateTime.Now.ToString("o"));
    }

    /// <summary>
    /// The first library that holds a valid game folder wins. If none does, a fixed library path is
    /// tried last.
    /// </summary>
    private static GameDir? FindRocketLeague()
    {
        foreach (var root in SteamRoots())
        {
            foreach (var lib in Libraries(root))
            {
                var game = CookedFrom(Path.Combine(lib, "steamapps", "common", "rocketleague"));
                if (game is not null) return game;
            }
        }
        return CookedFrom(@"D:\SteamLibrary\steamapps\common\rocketleague");
    }

    /// <summary>
    /// A folder counts as a game folder only if the cooked folder exists and holds either the exe
    /// or at least one .upk file.
    /// </summary>
    private static GameDir? CookedFrom(string game)
    {
        var cooked = Path.Combine(game, "TAGame", "CookedPCConsole");
        var exe = Path.Combine(game, "Binaries", "Win64", "RocketLeague.exe");
        if (!Directory.Exists(cooked)) return null;
        bool hasUpk = Directory.EnumerateFiles(cooked, "*.upk").Any();
        if (!File.Exists(exe) && !hasUpk) return null;
        return new GameDir(game, cooked, exe);
    }

    /// <summary>
    /// The current-user SteamPath is preferred, and the machine-wide InstallPath is read only when
    /// the first is absent. The case-insensitive set drops duplicates such as the registry path
    /// matching a common folder.
    /// </summary>
    private static IEnumerable<string> SteamRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reg = ReadReg(Registry.CurrentUser, @"SOFTWARE\Valve\Steam", "SteamPath")
               ?? ReadReg(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        if (!string.IsNullOrWhiteSpace(reg)) seen.Add(reg.Replace('/', '\\'));
        foreach (var common in new[]
        {
            @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam",
            @"D:\SteamLibrary", @"D:\Steam", @"E:\SteamLibrary"
        })
            if (Directory.Exists(common)) seen.Add(common);
        return seen;
    }

    /// <summary>
    /// The root itself is yielded first. The library list is pulled from libraryfolders.vdf by
    /// regex, so a line like "path" "D:\\SteamLibrary" yields "D:\SteamLibrary" once the escaped
    /// backslashes collapse.
    /// </summary>
    private static IEnumerable<string> Libraries(string steamRoot)
    {
        yield return steamRoot;
        var vdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) yield break;
        var text = File.ReadAllText(vdf);
        foreach (Match m in Regex.Matches(text, "\"path\"\\s+\"([^\"]+)\""))
            yield return m.Groups[1].Value.Replace("\\\\", "\\");
    }

    /// <summary>
    /// A missing key or a value that is not a string gives null, and access errors are swallowed
    /// the same way.
    /// </summary>
    private static string? ReadReg(RegistryKey hive, string key, string name)
    {
        try
        {
            using var subKey = hive.OpenSubKey(key);
            return subKey?.GetValue(name) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The stream passed in is disposed here, so callers can pass File.OpenRead directly.
    /// </summary>
    private static string Sha256(Stream stream)
    {
        using (stream)
        {
            return Convert.ToHexString(SHA256.HashData(stream));
        }
    }
}

internal sealed record GameDir(string Game, string Cooked, string Exe);
internal sealed record LocateResult(string Custom, GameDir? Game, bool Invalid);
