using System;
using System.IO;
using System.Runtime.Serialization;

namespace WinBins.Models
{
    /// <summary>
    /// One tile of a bin. TargetPath holds a file or folder path, a URL, a shell:AppsFolder entry,
    /// or one of the markers below for the kinds that have no path: system actions ("sys:lock",
    /// "ps:" for a PowerShell command), snippets and links to another bin.
    /// </summary>
    public class BinItem
    {
        private const string SystemPrefix = "sys:";
        private const string PowerShellPrefix = "ps:";
        private const string SnippetMarker = "snippet:";
        private const string SubBinPrefix = "subbin:";
        private const string PackagedAppPrefix = @"shell:AppsFolder\";

        public string Id { get; set; } = BinGroup.NewId();
        public string Name { get; set; } = string.Empty;
        public string TargetPath { get; set; } = string.Empty;
        // Command-line arguments; for a snippet the text it copies, for a PowerShell tile the command.
        public string Arguments { get; set; } = string.Empty;
        // Blank means the target's own folder.
        public string WorkingDirectory { get; set; } = string.Empty;
        // Blank means the General section.
        public string Section { get; set; } = string.Empty;
        public BinItemKind Kind { get; set; }
        public BinWindowStyle WindowStyle { get; set; } = BinWindowStyle.Normal;
        public bool RunAsAdmin { get; set; }
        public bool IncludeInOpenAll { get; set; } = true;
        public int OpenAllDelayMs { get; set; }
        public string CustomIconPath { get; set; } = string.Empty;
        public int CustomIconIndex { get; set; }

        // Set only on the rows a live folder lists at run time; they are never saved.
        [IgnoreDataMember]
        public bool IsLiveFolderItem { get; set; }

        public static BinItem FromPath(string path)
        {
            return new BinItem
            {
                Name = DeriveDisplayName(path),
                TargetPath = path ?? string.Empty,
                Kind = DetectKind(path)
            };
        }

        public static BinItem FromUrl(string url, string displayName = null, string customIconPath = null, int customIconIndex = 0)
        {
            return new BinItem
            {
                Name = string.IsNullOrWhiteSpace(displayName) ? DeriveDisplayName(url) : displayName,
                TargetPath = url ?? string.Empty,
                Kind = BinItemKind.WebUrl,
                CustomIconPath = customIconPath ?? string.Empty,
                CustomIconIndex = customIconIndex
            };
        }

        /// <summary>
        /// appsFolderPath is "shell:AppsFolder\" followed by the app's AppUserModelID.
        /// </summary>
        public static BinItem FromPackagedApp(string appsFolderPath, string name)
        {
            return new BinItem
            {
                Name = name ?? string.Empty,
                TargetPath = appsFolderPath ?? string.Empty,
                Kind = BinItemKind.PackagedApp
            };
        }

        public static BinItem FromSnippet(string label, string content)
        {
            return new BinItem
            {
                Name = label ?? string.Empty,
                TargetPath = SnippetMarker,
                Arguments = content ?? string.Empty,
                Kind = BinItemKind.Snippet
            };
        }

        public static BinItem FromSubBin(string binId, string binName)
        {
            return new BinItem
            {
                Name = binName ?? string.Empty,
                TargetPath = SubBinPrefix + binId,
                Kind = BinItemKind.SubBin
            };
        }

        /// <summary>
        /// command is "sys:" plus an action key, or "ps:" plus a PowerShell command; the command
        /// moves to Arguments, where the launcher runs it and the properties dialog edits it.
        /// </summary>
        public static BinItem FromSystemCommand(string command, string displayName)
        {
            var item = new BinItem
            {
                Name = displayName ?? string.Empty,
                TargetPath = command ?? string.Empty,
                Kind = BinItemKind.SystemCommand
            };
            if (item.TargetPath.StartsWith(PowerShellPrefix, StringComparison.OrdinalIgnoreCase))
            {
                item.Arguments = item.TargetPath.Substring(PowerShellPrefix.Length);
                item.TargetPath = PowerShellPrefix;
            }
            return item;
        }

        public static BinItemKind DetectKind(string path)
        {
            string trimmedPath = (path ?? string.Empty).Trim();
            if (IsSystemCommand(trimmedPath)) return BinItemKind.SystemCommand;
            if (IsSnippet(trimmedPath)) return BinItemKind.Snippet;
            if (IsSubBin(trimmedPath)) return BinItemKind.SubBin;
            if (IsWebUrl(trimmedPath)) return BinItemKind.WebUrl;
            if (IsPackagedApp(trimmedPath)) return BinItemKind.PackagedApp;
            try
            {
                if (trimmedPath.Length > 0 && Directory.Exists(Environment.ExpandEnvironmentVariables(trimmedPath.Trim('"'))))
                {
                    return BinItemKind.Folder;
                }
            }
            catch
            {
            }
            return BinItemKind.File;
        }

        /// <summary>
        /// The name FromPath gives: a file's name without extension, a folder's name, a drive's
        /// root, or a URL's host. Blank for the marker kinds, which have no name in their target.
        /// </summary>
        public static string DeriveDisplayName(string path)
        {
            string unquotedPath = (path ?? string.Empty).Trim().Trim('"');
            if (unquotedPath.Length == 0 || IsSystemCommand(unquotedPath) || IsSnippet(unquotedPath) || IsSubBin(unquotedPath) || IsPackagedApp(unquotedPath))
            {
                return string.Empty;
            }

            if (IsWebUrl(unquotedPath))
            {
                string host = new Uri(unquotedPath).Host;
                return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host;
            }

            try
            {
                string trimmed = unquotedPath.TrimEnd('\\', '/');
                if (trimmed.Length == 0 || trimmed.EndsWith(":"))
                {
                    return unquotedPath;
                }
                string expanded = Environment.ExpandEnvironmentVariables(trimmed);
                string name = Directory.Exists(expanded)
                    ? Path.GetFileName(trimmed)
                    : Path.GetFileNameWithoutExtension(trimmed);
                return string.IsNullOrWhiteSpace(name) ? unquotedPath : name;
            }
            catch
            {
                return unquotedPath;
            }
        }

        public static bool IsSystemCommand(string path)
        {
            return HasPrefix(path, SystemPrefix) || HasPrefix(path, PowerShellPrefix);
        }

        public static bool IsWebUrl(string path)
        {
            return Uri.TryCreate((path ?? string.Empty).Trim(), UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static bool IsPackagedApp(string path)
        {
            return HasPrefix(path, PackagedAppPrefix);
        }

        public static bool IsSnippet(string path)
        {
            return HasPrefix(path, SnippetMarker);
        }

        public static bool IsSubBin(string path)
        {
            return HasPrefix(path, SubBinPrefix);
        }

        public static string GetSubBinId(string path)
        {
            return IsSubBin(path) ? path.Trim().Substring(SubBinPrefix.Length).Trim() : string.Empty;
        }

        /// <summary>
        /// The lowercase action key the launcher switches on ("lock", "powershell", ...), or null
        /// when the target is no system action.
        /// </summary>
        public static string GetSystemActionKey(string path)
        {
            if (HasPrefix(path, PowerShellPrefix))
            {
                return "powershell";
            }
            return HasPrefix(path, SystemPrefix)
                ? path.Trim().Substring(SystemPrefix.Length).Trim().ToLowerInvariant()
                : null;
        }

        private static bool HasPrefix(string path, string prefix)
        {
            return path != null && path.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
