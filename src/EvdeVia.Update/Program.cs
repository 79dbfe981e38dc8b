/*
 * Applies a RAR patch archive to a destination folder and reports its progress on standard output
 * as "PROGRESS;;" and "STATUS;;" lines. Main reads the arguments and opens the archive, retrying
 * if the file is busy. It then makes three passes over the entries: it resolves every target
 * through LauncherPayloadPolicy and notes the preserved files, it stops running programs whose
 * executables will be replaced, and it extracts the rest. Reference.datx/Data.datx pairs go to
 * DatController.Update instead of normal extraction. The static Progress, CurrentSize and
 * TotalSize fields carry progress between these steps, and success restarts the stopped programs
 * and saves EndPatchVersion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using EvdeVia.Patching;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using SharpCompress.Common.Rar;
using SharpCompress.Readers;

namespace EvdeVia.Update
{
	public class Program
	{
		/// <summary>
		/// Patch Version to write after success
		/// </summary>
		public static int EndPatchVersion = 0;

		/// <summary>
		/// Holds the last percentage passed to UpdateProgress(float, string); Main requires it to
		/// reach 100 before it treats the run as a success.
		/// </summary>
		public static float Progress { get; set; }
		public static string SourceFile { get; set; }
		public static string DestinationFolder { get; set; }
		public static long CurrentSize { get; set; }
		public static long TotalSize { get; set; }

		/// <summary>
		/// The percentage is formatted with the invariant culture, so 50 prints "PROGRESS;;50.00"
		/// whatever culture args[3] selects. Each line is flushed at once so a process reading
		/// stdout sees it immediately.
		/// </summary>
		private static void UpdateProgress(float val, string data)
		{
			Progress = val;
			Console.Out.WriteLine(FormattableString.Invariant($"PROGRESS;;{val:F2}"));
			Console.Out.Flush();
			Console.Out.WriteLine("STATUS;;" + data);
			Console.Out.Flush();
		}

		/// <summary>
		/// Sends only a status line and leaves Progress unchanged.
		/// </summary>
		private static void UpdateProgress(string data)
		{
			Console.Out.WriteLine("STATUS;;" + data);
			Console.Out.Flush();
		}

		public static void Main(string[] args)
		{
			// Launcher-replacement mode skips patching: the exit code comes from
			// LauncherReplacement.Run when there are exactly two arguments, otherwise it is 1.
			if (args != null
				&& args.Length > 0
				&& args[0].Equals("--replace-launcher", StringComparison.Ordinal))
			{
				Environment.ExitCode = args.Length == 2
					? LauncherReplacement.Run(args[1])
					: 1;
				return;
			}

			// The expected arguments are the source archive, the destination folder, the end patch
			// version and a culture name, plus an optional fifth that is passed to
			// LauncherPayloadPolicy.
			if (args == null || args.Length < 4)
			{
				UpdateProgress("Invalid arguments: " + string.Join(" ", args ?? Array.Empty<string>()));
				ExitWithFailureAfter();
				return;
			}

			Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(args[3]);
			Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(args[3]);

			SourceFile = args[0];
			DestinationFolder = args[1];
			int.TryParse(args[2], out EndPatchVersion);

			if (!File.Exists(SourceFile))
			{
				UpdateProgress(100, "Error: Unable to locate patch file " + SourceFile + ".");
				ExitWithFailureAfter();
				return;
			}

			FileStream fs = null;
			int Retries = 0;
			List<string> ProcessToStartAfter = new List<string>();
			// Tries the open up to five times, 500 ms apart: failures 1 to 4 sleep, and the fifth
			// failure exits with -1.
			while (fs == null)
			{
				try
				{
					fs = File.OpenRead(SourceFile);
				}
				catch
				{
					Retries++;
					UpdateProgress($"Error: Unable to open patch file, retrying, attempt: {Retries}.");
					if (Retries >= 5)
					{
						UpdateProgress("Error: Unable to open patch file, another process is using it.");
						ExitWithFailureAfter();
						return;
					}
					else
					{
						Thread.Sleep(500);
					}
				}
			}

			if (fs == null)
			{
				UpdateProgress("Error: Unable to open patch file.");
				ExitWithFailureAfter();
				return;
			}

			// Creates the destination folder if it isn't there
			if (!Directory.Exists(DestinationFolder))
			{
				Directory.CreateDirectory(DestinationFolder);
			}

			// LeaveStreamOpen keeps fs open when the archive is disposed.
			using (var archive = RarArchive.Open(fs, new ReaderOptions { LeaveStreamOpen = true }))
			{
				CurrentSize = 0;
				// The sum of uncompressed sizes, used as the denominator for every progress
				// percentage.
				TotalSize = archive.TotalUncompressSize;
				var launcherPolicy = new LauncherPayloadPolicy(
					DestinationFolder,
					args.Length > 4 ? args[4] : null,
					Environment.ProcessPath);
				var preservedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// Every entry is resolved before anything is stopped or written, so if the policy
				// throws for any entry the run exits with the folder untouched.
				try
				{
					foreach (var entry in archive.Entries)
					{
						launcherPolicy.ResolveTarget(entry.Key);
						// Only file entries can be preserved; they are skipped in the later passes
						// but still counted toward progress.
						if (!entry.IsDirectory && launcherPolicy.ShouldPreserve(entry.Key))
							preservedEntries.Add(entry.Key);
					}
				}
				catch (Exception ex)
				{
					UpdateProgress("Error: " + ex.Message);
					ExitWithFailureAfter();
					return;
				}
				// Process kill check, prevents files from being in use
				foreach (var entry in archive.Entries.Where(x =>
					!x.IsDirectory
					&& !preservedEntries.Contains(x.Key)
					&& Path.GetExtension(x.Key).Equals(".exe", StringComparison.OrdinalIgnoreCase)))
				{
					var targetPath = launcherPolicy.ResolveTarget(entry.Key);
					var processName = Path.GetFileNameWithoutExtension(targetPath);
					Process[] processesByName = Process.GetProcessesByName(processName);
					foreach (Process process in processesByName)
					{
						// Never kill this process
						if (process.Id != Process.GetCurrentProcess().Id)
						{
							try
							{
								// If reading the module or killing the process fails, the catch
								// only reports a status line and the loop moves on to the next
								// process.
								var processPath = process.MainModule?.FileName;
								if (string.IsNullOrEmpty(processPath)
									|| !Path.GetFullPath(processPath).Equals(targetPath, StringComparison.OrdinalIgnoreCase))
								{
									continue;
								}

								// Stop process
								process.Kill();
								// Waiting for exit releases the executable's file handle before
								// extraction overwrites it.
								process.WaitForExit();

								// Remember the process so it is started again after the patch
								if (!ProcessToStartAfter.Contains(processPath, StringComparer.OrdinalIgnoreCase))
									ProcessToStartAfter.Add(processPath);
								UpdateProgress("Killed " + processPath);
							}
							catch
							{
								UpdateProgress("Error: Unable to open patch file. Exiting in 5 seconds.");
							}
						}
					}
				}
				// Extract files
				foreach (var entry in archive.Entries)
				{
					// Directory entries are created at their resolved target. Each file entry is
					// either preserved, fed to DatController.Update, skipped as Data.datx, or
					// extracted.
					if (!entry.IsDirectory)
					{
						if (preservedEntries.Contains(entry.Key))
						{
							CurrentSize += entry.Size;
							// Example: CurrentSize 250 of TotalSize 1000 gives 25.00; an archive
							// with TotalSize 0 reports 100.
							UpdateProgress(TotalSize > 0
								? (float)CurrentSize / TotalSize * 100
								: 100,
								"Preserving launcher file " + entry.Key + ".");
							continue;
						}

						var file = new FileInfo(entry.Key);
						if (file != null)
						{
							var extractionTarget = launcherPolicy.ResolveTarget(entry.Key);
							var extractionDirectory = Path.GetDirectoryName(extractionTarget);
							if (!string.IsNullOrEmpty(extractionDirectory))
								Directory.CreateDirectory(extractionDirectory);
							UpdateProgress("Extracting " + entry.Key + ".");
							try
							{
								// For example, "Data/Reference.datx" gives folder "Data/", and the
								// partner must have the key "Data/Data.datx" exactly, since that
								// lookup is case-sensitive. A false result throws, so the run
								// exits and the patch version is not saved.
								if (file.Name.Equals("Reference.datx", StringComparison.OrdinalIgnoreCase))
								{
									string folder = entry.Key.Replace("Reference.datx", "", StringComparison.OrdinalIgnoreCase);
									RarArchiveEntry dataEntry = archive.Entries.FirstOrDefault(x => x.Key.Equals(folder + "Data.datx")) ?? throw new NullReferenceException("Missing Data.datx");
									if (!DatController.Update(entry.OpenEntryStream(), dataEntry.OpenEntryStream(), extractionDirectory, null, null, "AgcmUIOPTIONSOFA", "AgcmCharactersOf"))
										throw new InvalidDataException("DAT update failed. Patch version was not advanced.");
								}
								else
								{
									// Data.datx is skipped here because its Reference.datx entry
									// consumes it. Other files are written under DestinationFolder
									// at their full archive path, overwriting what is there.
									if (!file.Name.Equals("Data.datx", StringComparison.OrdinalIgnoreCase))
										entry.WriteToDirectory(DestinationFolder ?? "", new ExtractionOptions()
										{
											ExtractFullPath = true,
											Overwrite = true
										});

								}
							}
							catch (Exception ee)
							{
								UpdateProgress("Error: " + ee.Message + ".");
								ExitWithFailureAfter();
								return;
							}
							// The size is added only after the entry is handled without error, and
							// skipped Data.datx entries count too.
							CurrentSize += entry.Size;
							UpdateProgress(TotalSize > 0
								? (float)CurrentSize / TotalSize * 100
								: 100,
								"Extracted " + entry.Key + ".");
						}
						else
						{
							UpdateProgress("Error: Could not determine FileInfo for " + entry.Key + ".");
							ExitWithFailureAfter();
							return;
						}
					}
					else
					{
						Directory.CreateDirectory(launcherPolicy.ResolveTarget(entry.Key));
					}
				}

				// Setting 100 here is what lets the check below pass once every entry has been
				// processed.
				UpdateProgress(100, "Game archive processed.");
			}

			if (Progress < 100)
			{
				UpdateProgress("Error! Finished early.");
				ExitWithFailureAfter();
			}
			else
			{
				UpdateProgress("Succesfully finished patching.");
				// Killed programs are restarted only after a successful patch. A failed start is
				// reported but does not stop the others or change the exit code.
				foreach (var start in ProcessToStartAfter)
				{
					try
					{
						UpdateProgress("Starting " + start);
						Process.Start(start);
					}
					catch (Exception)
					{
						UpdateProgress("Error starting " + start + "!");
					}
				}

				ExitWithSuccess();
			}
		}

		/// <summary>
		/// Reads from a path relative to the current working directory and returns -1 when the file
		/// is missing, unreadable or not an integer.
		/// </summary>
		public static int GetPatchVersion()
		{
			try
			{
				int ver;
				if (int.TryParse(File.ReadAllText("Launcher/PatchVersion.txt"), out ver))
				{
					return ver;
				}

				return -1;
			}
			catch
			{
				return -1;
			}
		}

		/// <summary>
		/// Writes the number as text to the same relative path and returns false on any exception
		/// so the caller can report it.
		/// </summary>
		public static bool SavePatchVersion(int ver)
		{
			try
			{
				File.WriteAllText("Launcher/PatchVersion.txt", ver.ToString());
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Ends the process at once with exit code -1.
		/// </summary>
		private static void ExitWithFailureAfter(int ms = 0)
		{
			Environment.Exit(-1);
		}

		private static void ExitWithSuccess()
		{
			if (EndPatchVersion > 0)
			{
				// A failed save ends the run with -1, so a patch whose version could not be
				// recorded is not reported as a success.
				if (!SavePatchVersion(EndPatchVersion))
				{
					UpdateProgress("Error: Unable to save patch version.");
					ExitWithFailureAfter(5000);
					return;
				}
			}

			Environment.Exit(0);
		}

		/// <summary>
		/// Creates a relative path from one file or folder to another.
		/// </summary>
		/// <param name="fromPath">Contains the directory that defines the start of the relative path.</param>
		/// <param name="toPath">Contains the path that defines the endpoint of the relative path.</param>
		/// <description>
		/// Example:
		/// string folder = @"C:\Folder\SubFolder";
		/// string file = @"C:\Folder\file.txt";
		/// string relPath = GetRelativePath(folder, file); // relPath will be "..\file.txt"
		///
		/// Another example:
		/// string folder = @"C:\Folder\SubFolder\";
		/// string file = @"C:\Folder\file.txt";
		/// string relPath = GetRelativePath(folder, file); // relPath will be "..\file.txt"
		/// </description>
		/// <returns>The relative path from the start directory to the end path.</returns>
		/// <exception cref="ArgumentNullException"></exception>
		public static String GetRelativePath(String fromPath, String toPath)
		{
			if (String.IsNullOrEmpty(fromPath))
			{
				throw new ArgumentNullException("fromPath");
			}

			if (String.IsNullOrEmpty(toPath))
			{
				throw new ArgumentNullException("toPath");
			}

			// A trailing separator is added to either path that has no extension, so
			// MakeRelativeUri treats it as a directory; this gives "..\file.txt" in both
			// documented examples.
			Uri fromUri = new Uri(AppendDirectorySeparatorChar(fromPath));
			Uri toUri = new Uri(AppendDirectorySeparatorChar(toPath));

			// Paths with different URI schemes have no relative form, so toPath comes back
			// unchanged.
			if (fromUri.Scheme != toUri.Scheme)
			{
				return toPath;
			}

			Uri relativeUri = fromUri.MakeRelativeUri(toUri);
			// Unescaping turns sequences such as %20 back into characters, and file URIs use '/',
			// which is swapped for the platform separator.
			string relativePath = Uri.UnescapeDataString(relativeUri.ToString());

			if (String.Equals(toUri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
			{
				relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			}

			return relativePath;
		}

		private static string AppendDirectorySeparatorChar(string path)
		{
			// Append a slash only if the path is a directory and does not have a slash.
			if (!Path.HasExtension(path) &&
				!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				return path + Path.DirectorySeparatorChar;
			}

			return path;
		}
	}
}
