using System.IO.Compression;

namespace Alrefen.Bridge.Core.Logging;

/// <summary>
/// "Export log bundle" — zips the log directory, but every file's text is rewritten through
/// <see cref="LogRedactor"/> first (CONTRACTS.md §2.7, §6.7 — the logs tell an operator what the Bridge is doing
/// but never carry a signature and never carry a secret).
/// </summary>
public static class LogBundle
{
    public static void Create(string logDirectory, string outputZipPath)
    {
        // The old file is deleted first because ZipArchiveMode.Create throws when the file already
        // exists.
        if (File.Exists(outputZipPath))
        {
            File.Delete(outputZipPath);
        }

        using var archive = ZipFile.Open(outputZipPath, ZipArchiveMode.Create);
        // A missing log directory still produces a valid empty zip.
        if (!Directory.Exists(logDirectory))
        {
            return;
        }

        // Only top-level *.log files are included, and each is read whole into memory before
        // redaction.
        foreach (var file in Directory.EnumerateFiles(logDirectory, "*.log"))
        {
            // the running bridge's shared file sink keeps today's log open for writing
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            var sanitized = LogRedactor.Redact(reader.ReadToEnd());
            var entry = archive.CreateEntry(Path.GetFileName(file));
            using var writer = new StreamWriter(entry.Open());
            writer.Write(sanitized);
        }
    }
}
