/*
 * Appends timestamped, level-tagged lines to a text file in the user's local application data
 * folder. Info and Error both go through Write, which serializes writers on one lock and swallows
 * every exception.
 */
using System;
using System.IO;

namespace DraveRio.Services;

/// <summary>A plain-text log in the user's data folder: what worked and what didn't, for support.</summary>
internal static class Log
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI Grammatic", "logs");
    public static readonly string FilePath = Path.Combine(Folder, "app.log");

    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message, Exception? e = null) => Write("ERROR", e == null ? message : $"{message}: {e}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                var info = new FileInfo(FilePath);
                // Rotation keeps at most two files. Once the log passes 1,000,000 bytes it
                // replaces any previous .old copy, and the append below starts a fresh file.
                if (info.Exists && info.Length > 1_000_000) File.Move(FilePath, FilePath + ".old", true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never break the app */ }
    }
}
