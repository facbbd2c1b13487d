/*
 * Reduces raw error text, which may be PowerShell CLIXML, to one short message for the user.
 * CleanTechnical extracts the first line of the real message. Friendly then tests phrase groups in
 * a fixed order and returns the first match, so a reordering changes which message wins.
 */
using System.Text.RegularExpressions;

namespace QuasaLia;

internal static class ErrorMessages
{
    /// <summary>
    /// Returns an empty string for null or whitespace input.
    /// </summary>
    public static string CleanTechnical(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) { return string.Empty; }
        // The non-greedy match takes only the first Error element, and Singleline lets it span
        // line breaks.
        var clixml = Regex.Match(raw, @"<S S=""Error"">(?<message>.*?)</S>", RegexOptions.Singleline);
        if (clixml.Success)
        {
            // HtmlDecode restores entities such as "&lt;", and the CLIXML escapes for CR and LF
            // become spaces so the message stays on one line.
            raw = System.Net.WebUtility.HtmlDecode(clixml.Groups["message"].Value)
                .Replace("_x000D_", " ", StringComparison.Ordinal)
                .Replace("_x000A_", " ", StringComparison.Ordinal)
                .Trim();
        }
        // Keeps only the first trimmed line; an empty result becomes string.Empty.
        return raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim())
            .FirstOrDefault() ?? string.Empty;
    }

    public static string Friendly(string? raw)
    {
        string text = CleanTechnical(raw);
        if (string.IsNullOrWhiteSpace(text)) { return "Something went wrong. Try again."; }
        // Must precede the next check, since "VALMELIX_INSTALL_CANCELLED" also contains
        // "cancelled" and would otherwise get the "Nothing was changed" message.
        if (ContainsAny(text, "valmelix_install_cancelled")) { return "Cancelled, but Windows couldn't confirm the cleanup. Open the recovery journal for details."; }
        if (ContainsAny(text, "cancelled", "canceled", "operation was cancelled")) { return "Cancelled. Nothing was changed."; }
        if (ContainsAny(text, "access is denied", "access denied", "administrator access", "elevation", "error: 740", "win32 5")) { return "Windows blocked the app. Reopen it as administrator."; }
        if (ContainsAny(text, "bitlocker", "encrypted", "encryption state", "protection is active")) { return "BitLocker is blocking this drive. Turn it off and try again."; }
        if (ContainsAny(text, "not enough free space", "not enough space", "needs more room", "needs at least", "no longer has enough", "size is larger")) { return "There isn't enough space on this drive."; }
        if (ContainsAny(text, "iso changed", "selected iso changed", "staged windows image changed", "image metadata does not match")) { return "The ISO changed. Pick it again."; }
        if (ContainsAny(text, "corrupted and unreadable", "verifyintegritychunk", "error 1392", "exit code 1392")) { return "This ISO looks damaged. Rebuild or download it again."; }
        if (ContainsAny(text, "digital signature", "error 577", "exit code 577", "rejected a file embedded")) { return "Windows rejected a file inside this ISO."; }
        if (ContainsAny(text, "not a valid windows", "not a readable udf", "does not list an installable image", "no x64 windows image", "older than windows 10", "not the approved x64", "is not supported")) { return "This ISO isn't supported. Pick a 64-bit Windows ISO."; }
        if (ContainsAny(text, "staging", "temporary windows image", "prepare the iso", "preparing installation files", "image file is missing")) { return "The app couldn't prepare the ISO. Try again."; }
        if (ContainsAny(text, "drive changed", "disk layout changed", "partition identity changed", "different partition", "selected volume changed")) { return "The drive changed. Pick it again."; }
        if (ContainsAny(text, "vhdx file no longer exists", "selected vhdx file no longer exists", "file is already gone")) { return "That OS file is already gone. Refresh the list."; }
        // Placed before the boot-menu check because "remove the boot-menu entry" also contains
        // "boot-menu".
        if (ContainsAny(text, "remove the boot-menu entry", "remove operating system", "remove this os", "deleted boot entry")) { return "Windows couldn't remove this OS."; }
        if (ContainsAny(text, "boot manager", "boot entry", "bcdedit", "bcd store", "boot-menu")) { return "Windows couldn't update the boot menu."; }
        if (ContainsAny(text, "diskpart", "create the valmelix vhdx", "create the os file", "attach it")) { return "Windows couldn't create the OS file on this drive."; }
        if (ContainsAny(text, "timed out", "timeout", "did not finish after", "within 30 seconds", "within 20 seconds")) { return "Windows took too long. Try again."; }
        // Any text that matches none of the groups falls through to this message.
        return "Something went wrong. Open the recovery journal for details.";
    }

    /// <summary>
    /// Ordinal, case-insensitive substring test; true as soon as any one phrase is found.
    /// </summary>
    private static bool ContainsAny(string value, params string[] phrases) =>
        phrases.Any(phrase => value.Contains(phrase, StringComparison.OrdinalIgnoreCase));
}
