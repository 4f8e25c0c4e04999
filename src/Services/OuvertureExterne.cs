/*
 * Opens a file, a folder or a link with the desktop's default program. On Windows the shell does
 * it (UseShellExecute). Under Mono on Linux the shell execution never reaches xdg-open and fails
 * with "Cannot find the specified file", so the target is handed to xdg-open directly. Errors are
 * left to the callers, which already report them.
 */
using System.Diagnostics;

namespace FacturationDZ.Services;

/// <summary>Ouverture d'un document, d'un dossier ou d'un lien par le programme par défaut.</summary>
public static class OuvertureExterne
{
    public static void Ouvrir(string cible)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            Process.Start(new ProcessStartInfo("xdg-open", "\"" + cible + "\"") { UseShellExecute = false });
        else
            Process.Start(new ProcessStartInfo { FileName = cible, UseShellExecute = true });
    }
}
