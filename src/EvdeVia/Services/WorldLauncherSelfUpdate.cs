/*
 * Checks for a newer launcher build, skips any release already recorded as failed, and otherwise
 * downloads it into a fresh staging folder. It then extracts an embedded replacement helper and
 * passes the swap to that helper through a request.json file. TryApplyAsync returns true only
 * after the helper reports ready and the apply flag is written. Every other path returns false and
 * the current launcher keeps running. Unless the work was handed off, the staging folder is
 * removed on the way out, and unexpected errors are logged under local application data.
 */
using EvdeVia.Patching;
using EvdeVia.Patching.LauncherUpdates;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvdeVia.View;

namespace EvdeVia.Services;

internal static class WorldLauncherSelfUpdate
{
	public static async Task<bool> TryApplyAsync(string[] arguments)
	{
		LauncherUpdateWindow? window = null;
		string? stage = null;
		var handedOff = false;
		try
		{
			var target = Environment.ProcessPath
				?? throw new IOException("The launcher executable path is unavailable.");
			// All later staging paths resolve under the folder that holds the running executable.
			var root = PathPolicy.NormalizeRoot(Path.GetDirectoryName(target), true);
			PathPolicy.RejectReparsePoints(root, target);

			using var configurationStream = typeof(App).Assembly.GetManifestResourceStream(
				"EvdeVia.ZallavexLauncherUpdates.json")
				?? throw new InvalidDataException("Launcher update configuration is missing.");
			var configuration = JsonSerializer.Deserialize<LauncherUpdateConfiguration>(
				configurationStream,
				LauncherUpdateProtocol.JsonOptions)
				?? throw new InvalidDataException("Launcher update configuration is empty.");
			// The version read from the embedded configuration is replaced by this fixed string
			// before the check.
			configuration.Version = "2026.12.2.2";

			// Redirects are not followed, and the client has no timeout of its own; separate
			// tokens bound each phase, four seconds for the check and fifteen minutes for download
			// and staging.
			using var handler = new HttpClientHandler { AllowAutoRedirect = false };
			using var httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
			var client = new LauncherUpdateClient(httpClient);
			using var checkCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(4));
			var manifest = await client.CheckAsync(configuration, checkCancellation.Token);
			// A null manifest means there is no update to apply.
			if (manifest is null)
				return false;

			// A release recorded as failed is skipped when its parsed version and its SHA-256 both
			// match the manifest; a record over 64 KB or with invalid JSON is ignored and the
			// update goes ahead.
			var failedPath = PathPolicy.Resolve(root, "Launcher/SelfUpdate/failed-release.json");
			if (File.Exists(failedPath))
			{
				try
				{
					using FileStream failedFile = new(
						failedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
					if (failedFile.Length <= 64 * 1024)
					{
						var failed = JsonSerializer.Deserialize<FailedLauncherRelease>(
							failedFile, LauncherUpdateProtocol.JsonOptions);
						if (failed is not null &&
							LauncherUpdateValidator.ParseVersion(failed.Version) ==
							LauncherUpdateValidator.ParseVersion(manifest.Version) &&
							string.Equals(failed.Sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
						{
							return false;
						}
					}
				}
				catch (JsonException)
				{
				}
				catch (InvalidDataException)
				{
				}
			}

			// Each attempt gets a uniquely named folder, so leftovers from earlier attempts cannot
			// collide with this one.
			stage = PathPolicy.Resolve(root, $"Launcher/SelfUpdate/{Guid.NewGuid():N}");
			Directory.CreateDirectory(stage);
			using var transferCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(15));
			window = new LauncherUpdateWindow(transferCancellation);
			window.Show();
			// Progress is created here so reports post to the synchronization context captured at
			// construction, which lets the window update from the download.
			var progress = new Progress<LauncherUpdateProgress>(window.Report);
			var payload = await client.DownloadAsync(
				manifest, stage, progress, transferCancellation.Token);
			// Rechecks the token in case cancellation arrived just as the download completed.
			transferCancellation.Token.ThrowIfCancellationRequested();

			var helperPath = PathPolicy.Resolve(stage, "replacement-helper.exe");
			// CreateNew makes this fail if a helper file already exists in the stage.
			using (Stream helperStream = typeof(App).Assembly.GetManifestResourceStream(
				"EvdeVia.Resources.launcher_update.exe")
				?? throw new InvalidDataException("Launcher replacement helper is missing."))
			using (FileStream output = new(
				helperPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				await helperStream.CopyToAsync(output, transferCancellation.Token);
			}

			using var parent = Process.GetCurrentProcess();
			using FileStream original = new(
				target, FileMode.Open, FileAccess.Read, FileShare.Read);
			// Uppercase hex SHA-256 of the executable as it is now, sent to the helper with the
			// process id and start time that identify this process.
			var originalHash = Convert.ToHexString(
				await SHA256.HashDataAsync(original, transferCancellation.Token));
			var request = new LauncherReplacementRequest
			{
				ChannelId = configuration.ChannelId,
				Version = manifest.Version,
				TargetPath = target,
				StagedPath = payload,
				Sha256 = manifest.Sha256,
				Size = manifest.Size,
				OriginalSha256 = originalHash,
				ParentProcessId = parent.Id,
				ParentStartTimeUtcTicks = parent.StartTime.ToUniversalTime().Ticks,
				Arguments = arguments,
				WorkingDirectory = root,
			};
			var requestPath = PathPolicy.Resolve(stage, "request.json");
			await File.WriteAllTextAsync(
				requestPath,
				JsonSerializer.Serialize(request, LauncherUpdateProtocol.JsonOptions),
				transferCancellation.Token);
			transferCancellation.Token.ThrowIfCancellationRequested();

			var start = new ProcessStartInfo(helperPath)
			{
				WorkingDirectory = root,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			start.ArgumentList.Add("--replace-launcher");
			start.ArgumentList.Add(requestPath);
			using var helper = Process.Start(start)
				?? throw new IOException("Could not start the launcher replacement helper.");
			window.PreparingRestart();
			var readyPath = PathPolicy.Resolve(stage, "ready.flag");
			var readyDeadline = Stopwatch.StartNew();
			// Polls every 50 ms for the helper's ready.flag, and fails if the helper exits first
			// or ten seconds pass.
			while (!File.Exists(readyPath))
			{
				if (helper.HasExited)
					throw new IOException($"Launcher replacement helper exited with code {helper.ExitCode}.");
				if (readyDeadline.Elapsed > TimeSpan.FromSeconds(10))
					throw new IOException("The launcher replacement helper did not become ready.");
				await Task.Delay(50);
			}

			var applyPath = PathPolicy.Resolve(stage, "apply.flag");
			// Writing apply.flag is the last step; after handedOff is set, the staging folder
			// belongs to the helper and is not deleted.
			await File.WriteAllTextAsync(applyPath, "apply");
			handedOff = true;
			return true;
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			try
			{
				// Each failure overwrites the previous log with a UTC timestamp and the exception;
				// I/O or access errors while logging are ignored, and the result stays false.
				var local = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"Zallavex",
					"Launcher");
				Directory.CreateDirectory(local);
				File.WriteAllText(
					Path.Combine(local, "self-update-last-error.log"),
					$"{DateTime.UtcNow:O}\n{exception}\n");
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			return false;
		}
		finally
		{
			window?.Dismiss();
			// Deletes the payload files first, then the whole stage, and ignores errors at each
			// step so that cleanup never changes the result.
			if (!handedOff && stage is not null)
			{
				foreach (var name in new[] { "payload.exe", "payload.part" })
				{
					try { File.Delete(PathPolicy.Resolve(stage, name)); }
					catch (IOException) { }
					catch (UnauthorizedAccessException) { }
					catch (InvalidDataException) { }
				}
				try { Directory.Delete(stage, recursive: true); }
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
		}
	}
}
