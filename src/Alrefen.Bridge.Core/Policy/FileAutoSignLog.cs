/*
 * Keeps an audit trail of auto-signed writes as one JSON object per line in a local file, by
 * default under the user's local application data folder. Append and ReadRecent take the same
 * lock, so within one instance a read never interleaves with a write. ReadRecent returns entries
 * newest first.
 */
namespace Alrefen.Bridge.Core.Policy;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Append-only JSONL audit under LocalApplicationData\Alrefen\Bridge\auto-signed.jsonl
/// (local per machine; multi-workstation means one file per laptop, not shared).
/// </summary>
public sealed class FileAutoSignLog : IAutoSignLog
{
    private static readonly JsonSerializerOptions Json = new();
    private readonly string _path;
    private readonly object _gate = new();

    public FileAutoSignLog(string? path = null)
    {
        _path = path
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Alrefen", "Bridge", "auto-signed.jsonl");
    }

    public void Append(AutoSignLogEntry entry)
    {
        lock (_gate)
        {
            var dir = Path.GetDirectoryName(_path);
            // A bare file name gives an empty directory, which means the current directory, so
            // there is nothing to create.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.AppendAllText(_path, JsonSerializer.Serialize(entry, Json) + Environment.NewLine);
        }
    }

    public IReadOnlyList<AutoSignLogEntry> ReadRecent(int max)
    {
        lock (_gate)
        {
            if (!File.Exists(_path))
            {
                return Array.Empty<AutoSignLogEntry>();
            }

            var entries = new List<AutoSignLogEntry>();
            // Reverse loads every line first; corrupt lines still count toward max, so fewer than
            // max entries can return, and a max of zero or less returns none.
            foreach (var line in File.ReadLines(_path).Reverse().Take(max))
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<AutoSignLogEntry>(line, Json);
                    if (entry is not null)
                    {
                        entries.Add(entry);
                    }
                }
                catch (JsonException)
                {
                    // skip a corrupt line rather than fail the whole view
                }
            }

            return entries;
        }
    }
}
