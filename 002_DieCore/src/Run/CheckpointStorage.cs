namespace Die.Core.Run;

/// <summary>
/// Checkpoint files on disk. A checkpoint is written only if it validates, through a temporary
/// file, and copied to a backup (path + ".bak"); reading falls back to the backup when the
/// primary is missing or invalid.
/// </summary>
public static class CheckpointStorage
{
    public static string BackupPath(string path) => path + ".bak";

    public static void Write(string path, string json, Func<string, bool> validate)
    {
        if (!validate(json)) throw new InvalidDataException("The checkpoint is not valid and was not written.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, json);
        File.Move(temporary, path, true);
        File.Copy(path, BackupPath(path), true);
    }

    /// <summary>The first valid checkpoint of the primary and the backup, or null.</summary>
    public static string? Read(string path, Func<string, bool> validate)
    {
        foreach (var candidate in new[] { path, BackupPath(path) })
        {
            if (!File.Exists(candidate)) continue;
            var json = File.ReadAllText(candidate);
            if (validate(json)) return json;
        }
        return null;
    }

}
