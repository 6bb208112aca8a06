using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ModSupport;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using SharpBSABA2.BA2Util;

namespace Server76.Logic.ModSupport
{
    /// <summary>
    /// Builds generated sync files from BuildFrom instructions: a mod ships a FilePatch or a recipe and the server patches the original game file and writes the result into the mod folder,
    /// where the normal sync system picks it up like a hand-shipped mod file. Results are cached next to the built file by a hash of the build inputs (file names and contents),
    /// so a restart doesn't rebuild files that are already current.
    /// </summary>
    internal static class ModFileBuilder
    {
        /// <summary>
        /// Stored in each .build.json and compared in IsUpToDate. Raising it forces every generated
        /// file to rebuild once.
        /// </summary>
        private const int BuilderVersion = 2;
        private const string MetaExtension = ".build.json";

        public static void Build(ModEntry mod, string modFolder)
        {
            // Only entries with BuildFrom are built. A null SyncedFiles builds nothing.
            foreach (var file in mod.SyncedFiles ?? new List<ModSyncFileEntry>())
            {
                if (file.BuildFrom == null)
                    continue;
                // A failure affects only this file. It is logged, any earlier output is left as it
                // was, and the remaining files are still built.
                try
                {
                    BuildFile(mod.ModName!, modFolder, file);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Normal, "Mod {0}: cannot build '{1}' - {2}", mod.ModName!, file.FileName!, ex.Message);
                }
            }
        }

        private static void BuildFile(string modName, string modFolder, ModSyncFileEntry file)
        {
            var spec = file.BuildFrom!;
            if (string.IsNullOrWhiteSpace(spec.SourceArchive) || string.IsNullOrWhiteSpace(spec.SourceEntry))
                throw new InvalidOperationException("BuildFrom.SourceArchive and BuildFrom.SourceEntry are both required");
            bool byRecipe = !string.IsNullOrWhiteSpace(spec.Recipe);
            // True when both or neither of Recipe and Patch are given.
            if (byRecipe == !string.IsNullOrWhiteSpace(spec.Patch))
                throw new InvalidOperationException("BuildFrom needs exactly one of Patch or Recipe");

            // everything that can change the output: the recipe (or FilePatch) and every file it copies from
            SwfPatchRecipe? recipe = null;
            List<string> inputs = new();
            if (byRecipe)
            {
                string recipePath = Require(modFolder, spec.Recipe!, "recipe");
                recipe = Json.Deserialize<SwfPatchRecipe>(File.ReadAllText(recipePath))
                         ?? throw new InvalidDataException($"recipe '{spec.Recipe}' could not be read");
                inputs.Add(recipePath);
                // Each asset must exist inside the mod folder before anything is built. Distinct
                // is case-sensitive.
                inputs.AddRange(recipe.AssetFiles().Distinct().Select(asset => Require(modFolder, asset, "recipe asset")));
            }
            else
            {
                inputs.Add(Require(modFolder, spec.Patch!, "patch"));
            }

            // the output is FileName itself, relative to the mod folder
            string outputPath = InsideModFolder(modFolder, file.FileName!);
            // Only mod-side files and the source/pack names are hashed. A change to the game archive
            // alone does not trigger a rebuild.
            string inputsHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join("\0", HashFiles(inputs), spec.SourceArchive!, spec.SourceEntry!, spec.PackAs ?? ""))));
            if (IsUpToDate(outputPath, inputsHash))
                return;

            Logging.Write(LogLevel.Verbose, "Mod {0}: building '{1}' from {2} ({3}).", modName, file.FileName!, spec.SourceArchive!, spec.SourceEntry!);
            byte[] previousGameFile = ReadGameArchiveEntry(spec.SourceArchive!, spec.SourceEntry!);
            byte[] newGameFile = byRecipe
                ? recipe!.Apply(previousGameFile, asset => File.ReadAllBytes(InsideModFolder(modFolder, asset)))
                : FilePatch.Apply(previousGameFile, File.ReadAllBytes(inputs[0]));

            // pack into a BA2 when the target is one: PackAs (or the source entry) is the path the
            // patched file gets stored under; otherwise the CRC computed for SyncedList would describe
            // something other than what actually ends up in the ba2 file
            byte[] outputBytes = file.FileName!.EndsWith(".ba2", StringComparison.OrdinalIgnoreCase)
                ? BA2Writer.Build(new[] { new BA2WriteEntry(spec.PackAs ?? spec.SourceEntry!, newGameFile) })
                : newGameFile;

            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            // The output is written before its meta. If the meta write fails, the next run finds
            // no matching meta and rebuilds.
            File.WriteAllBytes(outputPath, outputBytes);
            File.WriteAllText(outputPath + MetaExtension, Json.Serialize(new BuildMeta
            {
                BuilderVersion = BuilderVersion,
                InputsHash = inputsHash,
                OutputHash = Convert.ToHexString(SHA256.HashData(outputBytes))
            }));
            Logging.Write(LogLevel.Verbose, "Mod {0}: built '{1}' ({2:N0} bytes).", modName, file.FileName!, outputBytes.Length);
        }

        private static string Require(string modFolder, string relativePath, string what)
        {
            string path = InsideModFolder(modFolder, relativePath);
            if (!File.Exists(path))
                throw new FileNotFoundException($"{what} '{relativePath}' not found in the mod folder");
            return path;
        }

        private static string HashFiles(IEnumerable<string> paths)
        {
            using var sha = SHA256.Create();
            // Sorting makes the hash independent of input order. Only the lowercased file name is
            // hashed, not its folder. For a.json and b.swf it hashes "a.json", then a.json's
            // bytes, then "b.swf", then b.swf's bytes.
            foreach (string path in paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                byte[] name = Encoding.UTF8.GetBytes(Path.GetFileName(path).ToLowerInvariant());
                sha.TransformBlock(name, 0, name.Length, null, 0);
                byte[] data = File.ReadAllBytes(path);
                sha.TransformBlock(data, 0, data.Length, null, 0);
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return Convert.ToHexString(sha.Hash!);
        }

        private static bool IsUpToDate(string outputPath, string inputsHash)
        {
            string metaPath = outputPath + MetaExtension;
            // A missing output or a missing meta file means rebuild.
            if (!File.Exists(outputPath) || !File.Exists(metaPath))
                return false;
            try
            {
                var meta = Json.Deserialize<BuildMeta>(File.ReadAllText(metaPath));
                return meta != null
                    && meta.BuilderVersion == BuilderVersion
                    && string.Equals(meta.InputsHash, inputsHash, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(meta.OutputHash, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(outputPath))), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // An unreadable or malformed meta is treated as stale and rebuilt.
                return false;
            }
        }

        private static byte[] ReadGameArchiveEntry(string archiveName, string entryPath)
        {
            string? dataDir = GameDataDirectory();
            if (string.IsNullOrEmpty(dataDir))
                throw new DirectoryNotFoundException("no game data directory is configured");
            string archivePath = PathHelper.Combine(dataDir, archiveName);
            if (!File.Exists(archivePath))
                throw new FileNotFoundException($"game archive '{archiveName}' not found in {dataDir}");

            var archive = new BA2(archivePath);
            try
            {
                // Both sides are normalised to '/' and compared case-insensitively. The first
                // match wins.
                string wanted = entryPath.Replace('\\', '/');
                var entry = archive.Files.FirstOrDefault(f => string.Equals(f.FullPath?.Replace('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase))
                            ?? throw new FileNotFoundException($"'{entryPath}' is not in '{archiveName}'");
                using var stream = entry.GetDataStream();
                return stream.ToArray();
            }
            finally
            {
                // Runs on the not-found path too, so the archive is always released.
                archive.Close();
            }
        }

        internal static string? GameDataDirectory()
        {
            string? dataDirectory = Settings.Instance.DataDirectory;
            // DataDirectory takes priority; otherwise GameDirectory\Data is used. The result is
            // null when neither is set.
            if (string.IsNullOrEmpty(dataDirectory) && !string.IsNullOrEmpty(Settings.Instance.GameDirectory))
                dataDirectory = Path.Combine(Settings.Instance.GameDirectory, "Data");
            return string.IsNullOrEmpty(dataDirectory) ? null : PathHelper.ResolveCaseInsensitive(dataDirectory);
        }

        /// <summary>Rejects any path (inputs *or* SyncedFiles output) that resolves outside the mod folder
        /// through .. segments or an absolute path - otherwise a mod could read or overwrite arbitrary
        /// files on the server.</summary>
        internal static string InsideModFolder(string modFolder, string relativePath)
        {
            string root = Path.GetFullPath(modFolder);
            string full = Path.GetFullPath(Path.Combine(root, relativePath));
            // The appended separator stops a sibling folder from passing. With root C:\mods\ModA,
            // "..\ModA2\x" resolves to C:\mods\ModA2\x and is rejected. A path that resolves to
            // the root itself, such as "" or ".", is also rejected.
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException($"'{relativePath}' resolves outside the mod folder");
            return full;
        }

        /// <summary>
        /// Stored as JSON beside the output, as FileName plus ".build.json".
        /// </summary>
        public sealed class BuildMeta
        {
            public int BuilderVersion { get; set; }
            public string? InputsHash { get; set; }
            public string? OutputHash { get; set; }
        }
    }
}
