/*
 * Packs the app's configuration and icon files into a zip archive, restores such an archive over
 * the live configuration, and checks a releases web API for a newer app version. Export saves the
 * config first, then zips config.json, the icons folder and any external image icons that bins and
 * items point to, sharing one name set so each icon file name goes in once. Import parses
 * config.json before writing anything, extracts Icons/ entries, writes the archive's raw config
 * bytes, reloads, and repoints missing icon paths to the extracted copies before saving. The
 * update check runs on a worker thread, tries the latest-release endpoint and then the tags list,
 * and compares versions padded to four parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WinBins.Models;

namespace WinBins.Services
{
    public static class BackupSyncService
    {
        public const string WebsiteUrl = "https://app.zenrelio.example/bins";
        /// <summary>
        /// Serves as the default release page link and as the base for tag links built from the
        /// tags endpoint.
        /// </summary>
        public const string GitHubRepoUrl = "https://github.com/zenrelio/Bins";
        // WINBINS_RELEASES_API_URL, when set, points the update check at another releases server
        // (e.g. the stand-in in stubs/); it is read on each check.
        private static string ReleasesApiUrl => Environment.GetEnvironmentVariable("WINBINS_RELEASES_API_URL") ?? "https://api.github.com/repos/zenrelio/Bins";
        private static string LatestReleaseApiUrl => ReleasesApiUrl + "/releases/latest";
        private static string TagsApiUrl => ReleasesApiUrl + "/tags";

        /// <summary>
        /// Returns true with error left null on success; returns false with a message on bad
        /// arguments, a failed config save or any exception while writing the archive.
        /// </summary>
        public static bool ExportBackupArchive(ConfigService configService, string destinationBinsFilePath, out string error)
        {
            error = null;
            if (configService == null || string.IsNullOrWhiteSpace(destinationBinsFilePath))
            {
                error = "Invalid backup path.";
                return false;
            }

            try
            {
                // The configuration is flushed first so config.json matches the settings in
                // memory; no auto-backup snapshot is made for an export, and none is written when
                // the flush fails.
                if (!configService.Save(createAutoBackupSnapshot: false))
                {
                    error = "Could not save the configuration to " + configService.ConfigFilePath + ".";
                    return false;
                }
                // A destination given as a bare file name has no parent directory, so nothing is
                // created for it.
                string parent = Path.GetDirectoryName(destinationBinsFilePath);
                if (!string.IsNullOrEmpty(parent))
                    Directory.CreateDirectory(parent);

                if (File.Exists(destinationBinsFilePath))
                    File.Delete(destinationBinsFilePath);

                // The zip central directory is written when the archive is disposed at the end of
                // this block, so a failure there is still caught and reported before true is
                // returned.
                using (var fs = new FileStream(destinationBinsFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    // When no config file exists even after the save, the archive gets no
                    // config.json, and ImportBackupArchive will reject it.
                    if (File.Exists(configService.ConfigFilePath))
                        zip.CreateEntryFromFile(configService.ConfigFilePath, "config.json", CompressionLevel.Optimal);

                    // Names are compared without regard to case and the set is shared with
                    // TryBundleExternalIcon. The first file with a given name wins, so an
                    // icons-folder file beats an external icon of the same name.
                    var bundledNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (Directory.Exists(configService.IconsFolder))
                    {
                        foreach (var file in Directory.GetFiles(configService.IconsFolder))
                        {
                            string name = Path.GetFileName(file);
                            if (string.IsNullOrEmpty(name)) continue;
                            // Files named bin_*.ico, in any case, are left out. Only the top level
                            // of the icons folder is read, because GetFiles is called without a
                            // recursive search option.
                            if (name.StartsWith("bin_", StringComparison.OrdinalIgnoreCase) &&
                                name.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                                continue;
                            zip.CreateEntryFromFile(file, "Icons/" + name, CompressionLevel.Optimal);
                            bundledNames.Add(name);
                        }
                    }

                    if (configService.Current?.Bins != null)
                    {
                        foreach (var bin in configService.Current.Bins)
                        {
                            // Only custom icon paths whose icon index is 0 are offered for
                            // bundling; paths with any other index are left out of the archive.
                            if (!string.IsNullOrWhiteSpace(bin.CustomIconPath) && bin.CustomIconIndex == 0)
                                TryBundleExternalIcon(zip, bin.CustomIconPath, bundledNames);
                            if (bin.Items == null) continue;
                            foreach (var item in bin.Items)
                            {
                                if (!string.IsNullOrWhiteSpace(item.CustomIconPath) && item.CustomIconIndex == 0)
                                    TryBundleExternalIcon(zip, item.CustomIconPath, bundledNames);
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Trims whitespace and surrounding quotes, then expands environment variables, so a path
        /// such as "%USERPROFILE%\pics\a.png" resolves to a real file. It zips only existing .png,
        /// .ico, .jpg, .jpeg or .bmp files whose name isn't already bundled. Any exception is
        /// swallowed, so one bad path never fails the whole export.
        /// </summary>
        private static void TryBundleExternalIcon(ZipArchive zip, string rawPath, HashSet<string> bundledNames)
        {
            try
            {
                string expanded = Environment.ExpandEnvironmentVariables(rawPath.Trim().Trim('"'));
                string ext = Path.GetExtension(expanded)?.ToLowerInvariant() ?? string.Empty;
                if (ext != ".png" && ext != ".ico" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp")
                    return;
                if (!File.Exists(expanded))
                    return;
                string fileName = Path.GetFileName(expanded);
                if (string.IsNullOrEmpty(fileName)) return;
                if (!bundledNames.Add(fileName))
                    return;
                zip.CreateEntryFromFile(expanded, "Icons/" + fileName, CompressionLevel.Optimal);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Validates and parses the archive's config.json before anything on disk changes.
        /// Malformed JSON makes the serializer throw, and that exception's message is returned as
        /// the error.
        /// </summary>
        public static bool ImportBackupArchive(ConfigService configService, string sourceBinsFilePath, out string error)
        {
            error = null;
            if (configService == null || string.IsNullOrWhiteSpace(sourceBinsFilePath) || !File.Exists(sourceBinsFilePath))
            {
                error = "Backup file was not found.";
                return false;
            }

            try
            {
                using (var fs = new FileStream(sourceBinsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry configEntry = zip.GetEntry("config.json");
                    if (configEntry == null)
                    {
                        error = "This .bins archive does not contain a valid config.json.";
                        return false;
                    }

                    AppConfig restored;
                    byte[] configBytes;
                    // The entry is read fully into a byte array so the same bytes can be both
                    // deserialized here and later written verbatim as the new config file.
                    using (Stream stream = configEntry.Open())
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        configBytes = ms.ToArray();
                    }

                    using (var ms = new MemoryStream(configBytes))
                        restored = new DataContractJsonSerializer(typeof(AppConfig)).ReadObject(ms) as AppConfig;

                    if (restored == null)
                    {
                        error = "Could not parse configuration inside the .bins backup.";
                        return false;
                    }

                    // Icons are extracted before the config is replaced and overwrite same-named
                    // files. If a later step throws, these extracted files stay in place.
                    Directory.CreateDirectory(configService.IconsFolder);
                    foreach (var entry in zip.Entries)
                    {
                        if (!entry.FullName.StartsWith("Icons/", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Directory entries such as "Icons/" have an empty Name. GetFileName drops
                        // any folder part, so "Icons/sub/x.png" lands directly in the icons folder
                        // as x.png.
                        if (string.IsNullOrEmpty(entry.Name))
                            continue;
                        string safeName = Path.GetFileName(entry.Name);
                        if (string.IsNullOrEmpty(safeName)) continue;
                        string destinationPath = Path.Combine(configService.IconsFolder, safeName);
                        entry.ExtractToFile(destinationPath, true);
                    }

                    restored.EnsureDefaults();
                    foreach (var bin in restored.Bins)
                    {
                        bin.CustomIconPath = RemapBundledIconIfMissing(bin.CustomIconPath, configService.IconsFolder);
                        if (bin.Items == null) continue;
                        foreach (var item in bin.Items)
                            item.CustomIconPath = RemapBundledIconIfMissing(item.CustomIconPath, configService.IconsFolder);
                    }

                    // A forced auto-backup snapshot is requested before config.json is overwritten
                    // with the archive's bytes; Load then reads those bytes back into Current.
                    configService.CreateAutoBackupSnapshot(force: true);
                    File.WriteAllBytes(configService.ConfigFilePath, configBytes);
                    configService.Load();

                    // Icon paths are remapped on the freshly loaded configuration and saved, so
                    // paths that only exist on the exporting machine point at the extracted copies
                    // from now on.
                    if (configService.Current != null)
                    {
                        foreach (var bin in configService.Current.Bins)
                        {
                            bin.CustomIconPath = RemapBundledIconIfMissing(bin.CustomIconPath, configService.IconsFolder);
                            if (bin.Items == null) continue;
                            foreach (var item in bin.Items)
                                item.CustomIconPath = RemapBundledIconIfMissing(item.CustomIconPath, configService.IconsFolder);
                        }
                        configService.Save(createAutoBackupSnapshot: true);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Keeps the stored path unchanged when it still resolves to a file; otherwise it looks for
        /// the same file name in the icons folder. For example, a missing "D:\old\star.png" becomes
        /// "&lt;icons folder&gt;\star.png" if star.png was extracted there. If there is no such
        /// file, the original path is returned, and null or blank input is returned as is.
        /// </summary>
        private static string RemapBundledIconIfMissing(string customPath, string iconsFolder)
        {
            if (string.IsNullOrWhiteSpace(customPath))
                return customPath;
            string expanded = Environment.ExpandEnvironmentVariables(customPath.Trim().Trim('"'));
            if (File.Exists(expanded))
                return customPath;
            string name = Path.GetFileName(expanded);
            if (string.IsNullOrEmpty(name))
                return customPath;
            string bundled = Path.Combine(iconsFolder, name);
            return File.Exists(bundled) ? bundled : customPath;
        }

        public static Task<UpdateCheckResult> CheckGitHubLatestReleaseAsync()
        {
            // The synchronous check blocks on web requests, so it runs on a thread-pool thread to
            // keep the caller free.
            return Task.Run(() => CheckGitHubLatestReleaseSync());
        }

        private static UpdateCheckResult CheckGitHubLatestReleaseSync()
        {
            // Starts with the current version and the generic releases page; later steps overwrite
            // these fields as data arrives.
            var result = new UpdateCheckResult
            {
                CurrentVersion = AppVersion.Current,
                ReleaseUrl = GitHubRepoUrl + "/releases"
            };

            try
            {
                // OR-ing adds TLS 1.2 to the process-wide protocol set without disabling protocols
                // that were already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                bool anyResponse = false;
                string latestTag = null;
                string htmlUrl = null;

                string latestJson = DownloadGitHubJson(LatestReleaseApiUrl, out string latestDownloadError);
                if (latestJson != null)
                {
                    anyResponse = true;
                    latestTag = ExtractJsonStringField(latestJson, "tag_name");
                    htmlUrl = ExtractJsonStringField(latestJson, "html_url");
                }

                string tagsDownloadError = null;
                // The tags endpoint is queried only when the latest-release call failed or
                // returned no tag_name. The first "name" field in the tags list is taken as the
                // newest tag, and its page link is built from the repository URL.
                if (string.IsNullOrWhiteSpace(latestTag))
                {
                    string tagsJson = DownloadGitHubJson(TagsApiUrl, out tagsDownloadError);
                    if (tagsJson != null)
                    {
                        anyResponse = true;
                        latestTag = ExtractJsonStringField(tagsJson, "name");
                        if (!string.IsNullOrWhiteSpace(latestTag))
                            htmlUrl = GitHubRepoUrl + "/releases/tag/" + latestTag;
                    }
                }

                // Both requests failed. The latest-release error is preferred, then the tags
                // error, then a generic message.
                if (!anyResponse)
                {
                    result.Success = false;
                    result.ErrorMessage = string.IsNullOrWhiteSpace(latestDownloadError)
                        ? (tagsDownloadError ?? "Unable to reach GitHub.")
                        : latestDownloadError;
                    return result;
                }

                // A reachable server with no tag counts as a successful check with no update
                // available.
                if (string.IsNullOrWhiteSpace(latestTag))
                {
                    result.Success = true;
                    result.LatestVersion = AppVersion.Current;
                    result.IsUpdateAvailable = false;
                    return result;
                }

                string remoteNormalized = NormalizeVersionString(latestTag);
                result.LatestVersion = remoteNormalized;
                if (!string.IsNullOrWhiteSpace(htmlUrl))
                    result.ReleaseUrl = htmlUrl;

                Version remoteVersion;
                Version currentVersion;
                if (Version.TryParse(NormalizeToFourPartVersion(remoteNormalized), out remoteVersion) &&
                    Version.TryParse(NormalizeToFourPartVersion(AppVersion.Current), out currentVersion))
                {
                    result.IsUpdateAvailable = remoteVersion > currentVersion;
                }
                else
                {
                    result.IsUpdateAvailable = !string.Equals(
                        remoteNormalized,
                        AppVersion.Current,
                        StringComparison.OrdinalIgnoreCase);
                }

                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Returns the response body, or null with the exception message. GetResponse throws for
        /// non-success HTTP statuses, so those also arrive here as errors. Both timeouts are 6000
        /// ms, and the User-Agent carries the app version.
        /// </summary>
        private static string DownloadGitHubJson(string url, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.UserAgent = "WinBins/" + AppVersion.Current;
                request.Accept = "application/vnd.github+json";
                request.Timeout = 6000;
                request.ReadWriteTimeout = 6000;

                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream == null)
                        return null;
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Finds the first occurrence of the field anywhere in the text, nested objects included,
        /// and returns its string value trimmed. For example, "tag_name": "v2.0.1" gives "v2.0.1".
        /// Empty values, non-string values and absent fields give null.
        /// </summary>
        private static string ExtractJsonStringField(string json, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(fieldName))
                return null;

            var match = Regex.Match(
                json,
                "\"" + Regex.Escape(fieldName) + "\"\\s*:\\s*\"([^\"]+)\"");
            if (!match.Success)
                return null;

            return match.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Strips a leading "v" and everything from the first dash onward, so "v2.0.1-rc1" gives
        /// "2.0.1". A dash at position 0 is kept because the cut requires an index above 0. Blank
        /// input yields the current version.
        /// </summary>
        private static string NormalizeVersionString(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return AppVersion.Current;
            string cleaned = raw.Trim();
            if (cleaned.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned.Substring(1).Trim();
            int dash = cleaned.IndexOf('-');
            if (dash > 0)
                cleaned = cleaned.Substring(0, dash);
            return cleaned;
        }

        private static string NormalizeToFourPartVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return "0.0.0.0";
            string[] parts = version.Split('.');
            var normalized = new List<string>(4);
            for (int i = 0; i < 4; i++)
            {
                int n;
                if (i < parts.Length && int.TryParse(parts[i], out n))
                    normalized.Add(n.ToString());
                else
                    normalized.Add("0");
            }

            return string.Join(".", normalized);
        }
    }
}
