/*
 * Removes a leftover per-user RigCheck install once the app runs from its Program Files copy
 * without elevation. Every path is first checked for reparse points, and any failure, including a
 * rejected link, is logged and ends the cleanup. Old files are deleted only if the old executable
 * is an older RigCheck build that is not running. Then the uninstall registry entry is removed if
 * it points at the same folder, shortcuts are removed if they target the old executable, and the
 * folder is removed if empty.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace RigCheck;

internal static class LegacyInstallMigration
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalbefenStudios.RigCheck";

    internal static void TryCleanup()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Elevated runs are skipped, so the cleanup only touches the current user's profile
            // and registry hive.
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return;
            var runningExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zalbefen Studios", "RigCheck", "RigCheck.exe");
            // Only the Program Files copy may remove the per-user copy, so the per-user copy never
            // deletes itself.
            if (!string.Equals(Environment.ProcessPath, runningExe, StringComparison.OrdinalIgnoreCase)) return;

            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbefen Studios", "RigCheck");
            RejectLinks(root);
            var oldExe = Path.Combine(root, "RigCheck.exe");
            var oldFiles = new[] { oldExe, Path.Combine(root, "Uninstall.exe"), Path.Combine(root, "Uninstall-RigCheck.ps1") };
            foreach (var file in oldFiles) RejectLinks(file);

            if (File.Exists(oldExe))
            {
                var info = FileVersionInfo.GetVersionInfo(oldExe);
                if (!IsOlderRigCheck(info.CompanyName, info.ProductName, info.FileVersion, UpdateChecker.CurrentVersion)) return;
                // If a running RigCheck's module can't be read, it might be the old copy, so
                // cleanup stops; a process that has already exited is ignored.
                foreach (var process in Process.GetProcessesByName("RigCheck"))
                    using (process)
                        try
                        {
                            if (string.Equals(process.MainModule?.FileName, oldExe, StringComparison.OrdinalIgnoreCase)) return;
                        }
                        catch (Win32Exception) { return; }
                        catch (InvalidOperationException) { }
                foreach (var file in oldFiles) File.Delete(file);
            }

            // The key is removed only when both InstallLocation and Publisher match the legacy
            // folder, so a key owned by another install stays.
            using (var key = Registry.CurrentUser.OpenSubKey(Key))
                if (key is not null
                    && key.GetValue("InstallLocation") is string installed
                    && string.Equals(Path.GetFullPath(installed), root, StringComparison.OrdinalIgnoreCase)
                    && key.GetValue("Publisher") as string == "Zalbefen Studios")
                {
                    // The handle is closed before the delete; passing false means a missing key
                    // does not throw.
                    key.Close();
                    Registry.CurrentUser.DeleteSubKeyTree(Key, false);
                }

            RemoveOldShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RigCheck.lnk"), oldExe);
            RemoveOldShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Zalbefen Studios", "RigCheck.lnk"), oldExe);
            // The non-recursive delete runs only on an empty folder, so unrelated files are never
            // removed.
            if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root, false);
        }
        catch (Exception exception) { AppLogger.Error("Legacy installation cleanup skipped", exception); }
    }

    internal static bool IsOlderRigCheck(string? company, string? product, string? oldVersion, Version current) =>
        company == "Zalbefen Studios" && (product == "Rig Check" || product == "RigCheck")
        && Version.TryParse(oldVersion, out var old)
        && new Version(old.Major, old.Minor, Math.Max(old.Build, 0), Math.Max(old.Revision, 0))
            < new Version(current.Major, current.Minor, Math.Max(current.Build, 0), Math.Max(current.Revision, 0));

    /// <summary>
    /// Walks from the full path up to the drive root. Any existing node that is a reparse point
    /// throws, while missing nodes are skipped.
    /// </summary>
    private static void RejectLinks(string path)
    {
        for (var node = Path.GetFullPath(path); !string.IsNullOrEmpty(node); node = Path.GetDirectoryName(node))
            try
            { if ((File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked legacy path skipped."); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
    }

    private static void RemoveOldShortcut(string path, string oldExe)
    {
        RejectLinks(path);
        if (!File.Exists(path)) return;
        // WScript.Shell reads the .lnk target. Both COM objects are released in finally even if
        // reading or deleting fails.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")!;
        var shell = Activator.CreateInstance(shellType)!;
        dynamic? link = null;
        try
        {
            dynamic dynamicShell = shell;
            link = dynamicShell.CreateShortcut(path);
            if (string.Equals((string)link!.TargetPath, oldExe, StringComparison.OrdinalIgnoreCase)) File.Delete(path);
        }
        finally
        {
            if (link is not null) Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
