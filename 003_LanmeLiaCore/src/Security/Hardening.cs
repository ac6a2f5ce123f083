/*
 * Creates the directory if needed, then narrows its permissions. On Windows it runs icacls with
 * /inheritance:r to drop inherited entries and /grant:r to replace explicit grants with full,
 * inheritable control for the listed SIDs. On other systems it sets the mode to owner read, write
 * and execute only. Every failure becomes a warning, never an exception, so callers carry on with
 * whatever access the directory already had.
 */
using System.Diagnostics;

namespace LanmeLia.Core.Security;

using LanmeLia.Core.Services;

/// <summary>
/// Restrict a directory so only the current user (and on Windows SYSTEM + Administrators) can read it.
/// </summary>
public static class Hardening
{
    public static void RestrictDirectory(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            if (OperatingSystem.IsWindows())
            {
                var args = new List<string> { dir, "/inheritance:r", "/grant:r", "*S-1-5-18:(OI)(CI)F", "*S-1-5-32-544:(OI)(CI)F" };
                var user = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
                // Running as SYSTEM would otherwise add a second identical grant. A null SID
                // simply leaves the two well-known groups.
                if (user != null && user != "S-1-5-18") args.Add("*" + user + ":(OI)(CI)F");

                var psi = new ProcessStartInfo("icacls.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var a in args) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi)!;
                p.StandardOutput.ReadToEnd();
                var err = p.StandardError.ReadToEnd();
                // A timeout or a non-zero exit code is logged with the captured stderr text and is
                // not thrown.
                if (!p.WaitForExit(15000) || p.ExitCode != 0)
                    AppLog.Warn(L.F("Could not restrict access to {0}: {1}", "Không khoá được quyền thư mục {0}: {1}", dir, err.Trim()), "security");
            }
            else
            {
                File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
        }
        catch (Exception e) { AppLog.Warn(L.F("Could not restrict access to {0}: {1}", "Không khoá được quyền thư mục {0}: {1}", dir, e.Message), "security"); }
    }
}
