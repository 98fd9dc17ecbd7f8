/*
 * Tests the game-side helpers on private copies of the game folder. GameLocator finds the install
 * by its executable and hashes it, GameCatalog lists mode and map ids, MapFingerprints hashes maps
 * through a JSON cache, and GameResultsWatcher reports results logs. Working on copies lets tests
 * add, rewrite and delete files freely.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZenbeZo.Agent.Core.Game;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Tests;

public class GameTests
{
    [Fact]
    public void The_game_is_found_by_its_executable_in_the_chosen_folder()
    {
        var game = AgentServiceTests.GameCopy();
        var install = GameLocator.Find(game)!;
        Assert.Equal([GameEdition.RogueSpear], install.Editions);
        Assert.Equal(Path.Combine(game, "RogueSpear.exe"), install.Executable);
        // FilesHash is the upper-case hex SHA-256 of the executable's bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(install.Executable))), install.FilesHash);

        File.Delete(install.Executable);
        // Without the executable the folder no longer counts as an install, and Find returns null.
        Assert.Null(GameLocator.Find(game));
    }

    [Fact]
    public void The_catalog_lists_safe_mode_and_map_ids_from_anywhere_in_the_install()
    {
        var game = AgentServiceTests.GameCopy();
        Directory.CreateDirectory(Path.Combine(game, "Mods", "Extra"));
        File.WriteAllText(Path.Combine(game, "Mods", "Extra", "Airport_Night.map"), "map");
        File.WriteAllText(Path.Combine(game, "Mods", "Extra", "embassy.map"), "same id, other case");
        File.WriteAllText(Path.Combine(game, "Mods", "Extra", "bad name.map"), "not an id");

        var catalog = GameCatalog.Load(game);
        Assert.Equal([new GameOption("Team_Survival", "Team Survival")], catalog.Modes);
        // Ids are listed in alphabetical order across subfolders. embassy.map differs from Embassy
        // only by case and adds no second entry, and "bad name.map" contains a space and isn't
        // listed.
        Assert.Equal(["Airport_Night", "Embassy", "Oil_Refinery"], catalog.Maps.Select(m => m.Id));
        // The display name replaces underscores with spaces.
        Assert.Equal("Airport Night", catalog.Maps[0].Name);
    }

    [Fact]
    public void Map_fingerprints_are_file_hashes_cached_until_the_file_changes()
    {
        var game = AgentServiceTests.GameCopy();
        var cache = Path.Combine(AgentServiceTests.TempDirectory(), "map-fingerprints.json");
        var maps = GameCatalog.Load(game).Maps;
        string Hash(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(game, file))));

        var stamped = MapFingerprints.Add(game, maps, cache, CancellationToken.None);
        // Fingerprints follow the catalog's map order, Embassy then Oil_Refinery.
        Assert.Equal([Hash("Embassy.map"), Hash("Oil_Refinery.map")], stamped.Select(m => m.Fingerprint));

        // An entry that still fits the file's size and time is trusted without reading the file.
        var entries = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(cache))!;
        var embassy = entries.Keys.Single(k => k.EndsWith("Embassy.map"));
        // The cached hash for Embassy is rewritten to "CACHED"; since the file's size and time are
        // unchanged, Add returns the cached text without reading the file.
        File.WriteAllText(cache, File.ReadAllText(cache).Replace(Hash("Embassy.map"), "CACHED"));
        Assert.Equal("CACHED", MapFingerprints.Add(game, maps, cache, CancellationToken.None)[0].Fingerprint);

        File.WriteAllText(embassy, "Stand-in map: Embassy, changed");
        // New content changes the file's size and write time, so the entry no longer fits and the
        // hash is recomputed.
        Assert.Equal(Hash("Embassy.map"), MapFingerprints.Add(game, maps, cache, CancellationToken.None)[0].Fingerprint);

        // An already-cancelled token makes Add throw OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => MapFingerprints.Add(game, maps, cache, new CancellationToken(true)));
    }

    [Fact]
    public async Task Results_files_are_reported_once_readable_and_a_failing_report_does_not_stop_the_watch()
    {
        var folder = AgentServiceTests.TempDirectory();
        await using var watcher = new GameResultsWatcher([folder]);
        var reported = new List<string>();
        watcher.ResultsWritten += (name, text, _) =>
        {
            lock (reported) reported.Add(name);
            // Names are collected under a lock because the handler runs on the watcher's side; the
            // handler throws for RSResults2.log, and the later RSResults3.log must still be
            // reported.
            return name == "RSResults2.log" ? throw new IOException("The report couldn't be sent.") : Task.CompletedTask;
        };

        // The game still holds the file for longer than a pass waits.
        using (var game = new FileStream(Path.Combine(folder, "RSResults1.log"), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            game.Write("Round 1"u8);
            game.Flush();
            // While the file is open with FileShare.None the scan can't read it and reports
            // nothing; once it is closed, the next scan reports it.
            await watcher.ScanAsync();
            Assert.Empty(reported);
        }
        await watcher.ScanAsync();
        Assert.Equal(["RSResults1.log"], reported);

        // From here the watcher runs by itself, so the test polls for each file instead of calling
        // ScanAsync.
        watcher.Start();
        File.WriteAllText(Path.Combine(folder, "RSResults2.log"), "Round 2");
        Assert.True(await Wait.UntilAsync(() => { lock (reported) return reported.Contains("RSResults2.log"); }, TimeSpan.FromSeconds(10)));
        File.WriteAllText(Path.Combine(folder, "RSResults3.log"), "Round 3");
        Assert.True(await Wait.UntilAsync(() => { lock (reported) return reported.Contains("RSResults3.log"); }, TimeSpan.FromSeconds(10)));
    }
}
