/*
 * Runs the built launcher_update helper through dotnet in a fresh temporary root and checks its
 * exit codes, its stdout lines and the files it leaves behind. Patch mode takes the patch path,
 * the target folder, the patch version, a language and optionally the running launcher's path. It
 * extracts a rar patch or merges DAT pairs and writes Launcher/PatchVersion.txt on success. The
 * --replace-launcher mode takes a request file inside a self-update stage and records its answer
 * in result.json beside it.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using EvdeVia.Patching.LauncherUpdates;

namespace EvdeVia.Tests;

/// <summary>Runs the built launcher_update as the launcher does: a separate process whose stdout carries
/// PROGRESS;; and STATUS;; lines.</summary>
public class LauncherUpdateProgramTests
{
    private static (int ExitCode, string Output) Run(string workingDirectory, params string[] arguments)
    {
        // Both streams are redirected; stdout is read asynchronously while stderr is read to the
        // end, so a full pipe on either side cannot stall the child and the test together.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "launcher_update.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Joins stdout and stderr so assertions and failure messages see both.
        return (process.ExitCode, output.Result + error);
    }

    private static string Root()
    {
        // Each call gets its own folder, with the Launcher subfolder where the helper keeps
        // PatchVersion.txt.
        var root = Directory.CreateTempSubdirectory("evdevia-update-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "Launcher"));
        return root;
    }

    /// <summary>
    /// Builds a reference index with one line per entry: name, tab, offset, tab, length, where
    /// offsets are running UTF-8 byte counts. For "mine" then "old map" the lines carry 0 4 and 4
    /// 7.
    /// </summary>
    private static byte[] Pack(params (string Name, string Text)[] entries)
    {
        var reference = new StringBuilder();
        long offset = 0;
        foreach (var (name, text) in entries)
        {
            reference.Append($"{name}\t{offset}\t{Encoding.UTF8.GetByteCount(text)}\n");
            offset += Encoding.UTF8.GetByteCount(text);
        }
        return Encoding.UTF8.GetBytes(reference.ToString());
    }

    /// <summary>
    /// Concatenates the texts in the same order, so each Pack offset lands on its entry.
    /// </summary>
    private static byte[] Data(params (string Name, string Text)[] entries) => Encoding.UTF8.GetBytes(string.Concat(entries.Select(e => e.Text)));

    [Fact]
    public void A_rar_patch_is_extracted_and_the_patch_version_saved_while_launcher_files_are_preserved()
    {
        var root = Root();
        var patch = Path.Combine(root, "patch.rar");
        // Stands for the running launcher, which the patch also carries.
        File.WriteAllText(Path.Combine(root, "EvdeVia.exe"), "running launcher");
        RarWriter.Write(patch, ("Game/Data/readme.txt", "new text"u8.ToArray()), ("EvdeVia.exe", "replaced"u8.ToArray()),
            ("Launcher/launcher_update.exe", "helper"u8.ToArray()), ("EvdeVia.Patching.dll", "library"u8.ToArray()));

        // Arguments: patch, target root, version 42, language de and the running launcher's path.
        var (exitCode, output) = Run(root, patch, root, "42", "de", Path.Combine(root, "EvdeVia.exe"));
        Assert.True(exitCode == 0, output);
        Assert.Contains("PROGRESS;;100.00", output);
        Assert.Contains("STATUS;;Extracted Game", output);
        Assert.Equal("new text", File.ReadAllText(Path.Combine(root, "Game", "Data", "readme.txt")));
        // The launcher's own files are kept or skipped: the running exe keeps its content, and the
        // helper and library from the patch are not written.
        Assert.Equal("running launcher", File.ReadAllText(Path.Combine(root, "EvdeVia.exe")));
        Assert.False(File.Exists(Path.Combine(root, "Launcher", "launcher_update.exe")));
        Assert.False(File.Exists(Path.Combine(root, "EvdeVia.Patching.dll")));
        Assert.Equal("42", File.ReadAllText(Path.Combine(root, "Launcher", "PatchVersion.txt")));
    }

    [Fact]
    public void A_bad_patch_entry_a_missing_patch_and_too_few_arguments_fail()
    {
        var root = Root();
        var patch = Path.Combine(root, "patch.rar");
        // An entry that climbs out of the target folder.
        RarWriter.Write(patch, ("../outside.txt", "x"u8.ToArray()));
        var escaping = Run(root, patch, Path.Combine(root, "Game"), "3", "en");
        Assert.NotEqual(0, escaping.ExitCode);
        Assert.Contains("STATUS;;Error: The patch contains a parent-directory file path.", escaping.Output);
        // The failing entry is not written outside the target.
        Assert.False(File.Exists(Path.Combine(root, "outside.txt")));

        var missing = Run(root, Path.Combine(root, "none.rar"), root, "3", "en");
        Assert.NotEqual(0, missing.ExitCode);
        Assert.Contains("STATUS;;Error: Unable to locate patch file", missing.Output);
        // Only two arguments are passed to the helper.
        var tooFew = Run(root, patch, root);
        Assert.NotEqual(0, tooFew.ExitCode);
        Assert.Contains("STATUS;;Invalid arguments", tooFew.Output);
        // None of the failures wrote the patch version.
        Assert.False(File.Exists(Path.Combine(root, "Launcher", "PatchVersion.txt")));
    }

    [Fact]
    public void A_dat_pair_updates_the_packed_data_and_a_malformed_pair_changes_nothing()
    {
        var root = Root();
        // Local data: account options "mine" (4 bytes), Map.ini "old map" (7) and Items.ini
        // "items" (5).
        var local = new[] { ("AgcmUIOPTIONSOFAccount.ini", "mine"), ("Map.ini", "old map"), ("Items.ini", "items") };
        var folder = Path.Combine(root, "Game", "Ini");
        TestSite.Write(folder, "Reference.datx", Pack(local));
        TestSite.Write(folder, "Data.datx", Data(local));
        // The patch replaces Map.ini, brings default account options and adds Quest.ini.
        var changes = new[] { ("Map.ini", "new map"), ("AgcmUIOPTIONSOFAccount.ini", "default"), ("Quest.ini", "quests") };
        var patch = Path.Combine(root, "patch.rar");
        RarWriter.Write(patch, ("Ini/Reference.datx", Pack(changes)), ("Ini/Data.datx", Data(changes)));

        var (exitCode, output) = Run(root, patch, Path.Combine(root, "Game"), "7", "en");
        Assert.True(exitCode == 0, output);
        // Merged result: local account options are kept, Map.ini takes "new map" at its old offset
        // 4 with the same length 7, Items.ini stays at 11 and Quest.ini is appended at 16 with 6
        // bytes.
        Assert.Equal("AgcmUIOPTIONSOFAccount.ini\t0\t4\nMap.ini\t4\t7\nItems.ini\t11\t5\nQuest.ini\t16\t6\n", File.ReadAllText(Path.Combine(folder, "Reference.datx")));
        Assert.Equal("minenew mapitemsquests", File.ReadAllText(Path.Combine(folder, "Data.datx")));
        Assert.Equal("7", File.ReadAllText(Path.Combine(root, "Launcher", "PatchVersion.txt")));

        // The reference claims 999 bytes of Map.ini, but the data holds five.
        RarWriter.Write(patch, ("Ini/Reference.datx", "Map.ini\t0\t999\n"u8.ToArray()), ("Ini/Data.datx", "short"u8.ToArray()));
        // The target is given as the relative path Game, resolved against the working directory
        // root.
        var malformed = Run(root, patch, "Game", "8", "en");
        Assert.NotEqual(0, malformed.ExitCode);
        Assert.Contains("STATUS;;Error: DAT update failed", malformed.Output);
        // A failed merge leaves the data, the saved version and the folder's file list as they
        // were, with no extra file left.
        Assert.Equal("minenew mapitemsquests", File.ReadAllText(Path.Combine(folder, "Data.datx")));
        Assert.Equal("7", File.ReadAllText(Path.Combine(root, "Launcher", "PatchVersion.txt")));
        Assert.Equal(["Data.datx", "Reference.datx"], Directory.GetFiles(folder).Select(f => Path.GetFileName(f)!).Order().ToArray());
    }

    [Fact]
    public void Replace_launcher_validates_its_stage_and_records_the_platform_refusal()
    {
        var root = Root();
        var stage = Directory.CreateDirectory(Path.Combine(root, "Launcher", "SelfUpdate", Guid.NewGuid().ToString("N"))).FullName;
        var payload = LauncherServiceTests.Amd64Executable();
        File.WriteAllBytes(Path.Combine(stage, "payload.exe"), payload);
        File.WriteAllText(Path.Combine(root, "EvdeVia.exe"), "old");
        // The request names the staged payload with its hash and size, the target exe, the working
        // root and this test process as the parent.
        var request = new LauncherReplacementRequest
        {
            ChannelId = "stable", Version = "2.0", TargetPath = Path.Combine(root, "EvdeVia.exe"), StagedPath = Path.Combine(stage, "payload.exe"),
            Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)), Size = payload.Length,
            OriginalSha256 = new string('0', 64), ParentProcessId = Environment.ProcessId, ParentStartTimeUtcTicks = DateTime.UtcNow.Ticks,
            WorkingDirectory = root,
        };
        var requestPath = Path.Combine(stage, "request.json");
        File.WriteAllText(requestPath, JsonSerializer.Serialize(request, LauncherUpdateProtocol.JsonOptions));

        // The test expects the helper to refuse the replacement on platform grounds, exit with 1,
        // record the refusal in result.json inside the stage and leave the old exe untouched.
        var (exitCode, output) = Run(root, "--replace-launcher", requestPath);
        Assert.Equal(1, exitCode);
        var result = JsonSerializer.Deserialize<LauncherReplacementResult>(File.ReadAllText(Path.Combine(stage, "result.json")), LauncherUpdateProtocol.JsonOptions)!;
        Assert.False(result.Success);
        Assert.Contains("requires Windows", result.Message);
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "EvdeVia.exe")));

        // The same request copied outside any SelfUpdate stage: the helper exits with 1, writes no
        // result.json there and prints the layout it expects.
        var outside = Directory.CreateDirectory(Path.Combine(root, "elsewhere")).FullName;
        File.Copy(requestPath, Path.Combine(outside, "request.json"));
        Assert.Equal(1, Run(root, "--replace-launcher", Path.Combine(outside, "request.json")).ExitCode);
        Assert.False(File.Exists(Path.Combine(outside, "result.json")));
        Assert.Contains("ROOT/Launcher/SelfUpdate/GUID", Run(root, "--replace-launcher", Path.Combine(outside, "request.json")).Output);
    }
}
