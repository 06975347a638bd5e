/*
 * Saves an opaque JSON state string to a main file with a backup copy, and tracks the highest
 * revision seen so that older saves are skipped. Calling Load first lets latestRevision reflect
 * what is already on disk.
 */
using System.Text.Json;
using System.IO;
namespace Rastro.Windows;

internal sealed class StateStore
{
    private readonly string directory;
    private readonly string statePath;
    private readonly string backupPath;
    private readonly SemaphoreSlim gate = new(1, 1);
    private long latestRevision;

    public StateStore()
    {
        directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rastro");
        statePath = Path.Combine(directory, "state-v1.json");
        backupPath = Path.Combine(directory, "state-v1.backup.json");
    }

    public string? Load()
    {
        // The main file is tried first, then the backup. A missing or unparsable file falls
        // through to the next one.
        foreach (var path in new[] { statePath, backupPath })
        {
            try
            {
                if (!File.Exists(path)) continue;
                var raw = File.ReadAllText(path);
                using var document = JsonDocument.Parse(raw);
                if (document.RootElement.TryGetProperty("revision", out var revision))
                    latestRevision = Math.Max(latestRevision, revision.GetInt64());
                return raw;
            }
            catch { }
        }
        return null;
    }

    public async Task<bool> SaveAsync(string raw, long revision)
    {
        await gate.WaitAsync();
        try
        {
            using var document = JsonDocument.Parse(raw);
            // Malformed JSON makes the parse throw, so SaveAsync returns false. A revision older
            // than the latest one is skipped but still reports true.
            if (revision < latestRevision) return true;
            Directory.CreateDirectory(directory);
            var temporary = statePath + ".tmp";
            await File.WriteAllTextAsync(temporary, raw);
            // The new state goes to a temporary file first. The current file is then copied to the
            // backup, and the temporary file replaces the main one.
            if (File.Exists(statePath)) File.Copy(statePath, backupPath, true);
            File.Move(temporary, statePath, true);
            latestRevision = Math.Max(latestRevision, revision);
            return true;
        }
        catch { return false; }
        finally { gate.Release(); }
    }
}
