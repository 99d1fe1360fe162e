/*
 * Registers, for the current user only, an Explorer right-click entry on files and folders that
 * opens a submenu with one command per bin. Each command runs this executable with --add-path, the
 * bin id and the clicked path. SyncExplorerContextMenu rebuilds the whole tree from the config on
 * every call and removes it when the feature is off or there are no bins. Registry errors are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;
using WinBins.Models;

namespace WinBins.Services
{
    public static class ShellContextMenuService
    {
        private const string VerbKeyName = "WinBinsAdd";

        /// <summary>
        /// "*" covers every file type and Directory covers folders; both sit under HKCU
        /// Software\Classes, so writing them needs no elevation.
        /// </summary>
        private static readonly string[] TargetRoots = new[]
        {
            @"Software\Classes\*\shell\" + VerbKeyName,
            @"Software\Classes\Directory\shell\" + VerbKeyName,
        };

        public static void SyncExplorerContextMenu(AppConfig config)
        {
            if (config == null || !config.ExplorerContextMenuEnabled || config.Bins == null || config.Bins.Count == 0)
            {
                RemoveExplorerContextMenu();
                return;
            }

            try
            {
                var exePath = Assembly.GetExecutingAssembly().Location;
                // An empty location returns before any registry change, so entries written by an
                // earlier sync are left as they were.
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    return;
                }

                foreach (var root in TargetRoots)
                {
                    try
                    {
                        // Deleting the tree first means that bins removed or renamed since the
                        // last sync do not leave stale entries behind.
                        Registry.CurrentUser.DeleteSubKeyTree(root, false);
                    }
                    catch
                    {
                    }

                    using (var verbKey = Registry.CurrentUser.CreateSubKey(root))
                    {
                        if (verbKey == null)
                        {
                            continue;
                        }

                        verbKey.SetValue("MUIVerb", "Add to Bin");
                        verbKey.SetValue("Icon", "\"" + exePath + "\",0");
                        // An empty SubCommands value together with a "shell" subkey makes Explorer
                        // show this entry as a cascading submenu.
                        verbKey.SetValue("SubCommands", string.Empty);

                        using (var shellKey = verbKey.CreateSubKey("shell"))
                        {
                            if (shellKey == null)
                            {
                                continue;
                            }

                            var index = 0;
                            foreach (var bin in config.Bins)
                            {
                                if (bin == null || string.IsNullOrWhiteSpace(bin.Id))
                                {
                                    continue;
                                }

                                // Explorer orders the submenu by key name, and the two-digit index
                                // keeps it in bin order. For example, index 3 with id "my bin#1"
                                // gives "03_mybin1". The index advances only when a bin key was
                                // created.
                                var keyName = string.Format("{0:D2}_{1}", index, SanitizeKeyName(bin.Id));
                                using (var binKey = shellKey.CreateSubKey(keyName))
                                {
                                    if (binKey == null)
                                    {
                                        continue;
                                    }

                                    var label = string.IsNullOrWhiteSpace(bin.Name)
                                        ? "Bin"
                                        : bin.Name.Replace("&", "&&");
                                    binKey.SetValue("MUIVerb", label);
                                    binKey.SetValue("Icon", "\"" + exePath + "\",0");

                                    using (var commandKey = binKey.CreateSubKey("command"))
                                    {
                                        // Quotes are stripped from the id so it cannot break out
                                        // of its quoted argument; Explorer replaces %1 with the
                                        // clicked file or folder path.
                                        commandKey?.SetValue(string.Empty, "\"" + exePath + "\" --add-path \"" + bin.Id.Replace("\"", string.Empty) + "\" \"%1\"");
                                    }
                                }

                                index++;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public static void RemoveExplorerContextMenu()
        {
            foreach (var root in TargetRoots)
            {
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(root, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Keeps letters, digits, '_' and '-'. An empty input, or one with none of those
        /// characters, becomes "bin".
        /// </summary>
        private static string SanitizeKeyName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "bin";
            }

            var chars = new List<char>(raw.Length);
            foreach (var ch in raw)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')
                {
                    chars.Add(ch);
                }
            }

            return chars.Count > 0 ? new string(chars.ToArray()) : "bin";
        }
    }
}
