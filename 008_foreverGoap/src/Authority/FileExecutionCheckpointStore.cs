/*
 * Persists one execution checkpoint as indented JSON at a single file path. SaveAsync writes
 * through AtomicCheckpointFile, which builds the whole file beside the target and then swaps it
 * in, so the target is only replaced by a fully written, flushed file. Load reads that file back
 * into a checkpoint, or returns null when none has been saved.
 */
using forever.Goap.Execution;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Authority;

public sealed class FileExecutionCheckpointStore : IExecutionCheckpointStore
{
    private readonly string path;

    public FileExecutionCheckpointStore(string path)
    {
        // The path is resolved once here, so a relative path is fixed against the current
        // directory at construction time.
        this.path = Path.GetFullPath(path);
    }

    public ExecutionCheckpoint? Load()
    {
        // A missing file means no checkpoint exists yet, while a file holding JSON null throws
        // instead.
        if (!File.Exists(path)) return null;
        var value = JsonConvert.DeserializeObject<CheckpointData>(File.ReadAllText(path)) ??
            throw new InvalidDataException("Checkpoint is empty.");
        return new(
            value.DefinitionVersion,
            value.ActionIds,
            value.Cursor,
            value.PendingRequest);
    }

    public Task SaveAsync(ExecutionCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        // Writes synchronously and returns an already finished task, and the token is only checked
        // before the write starts.
        AtomicCheckpointFile.Write(path, checkpoint, cancellationToken);
        return Task.CompletedTask;
    }

    private sealed class CheckpointData
    {
        /// <summary>
        /// Required.Always makes a missing or null version, action list or cursor fail
        /// deserialization, while PendingRequest may be absent.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public string DefinitionVersion { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public List<string> ActionIds { get; set; } = new();
        [JsonProperty(Required = Required.Always)] public int Cursor { get; set; }
        public ActionRequest? PendingRequest { get; set; }
    }
}

internal static class AtomicCheckpointFile
{
    public static void Write(string path, object value, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var directory = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Checkpoint directory is missing.");
        Directory.CreateDirectory(directory);
        // A fresh GUID suffix in the same directory keeps concurrent writers' temporary files
        // apart, and CreateNew refuses to overwrite an existing one.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Formatting.Indented));
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the swap, so the file moved into
                // place is complete.
                stream.Flush(true);
            }
            // File.Replace needs an existing target, so the first save moves the temporary file
            // into place instead.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally
        {
            // This also runs after a failed replace or move, removing the leftover temporary file;
            // after a success the file no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
