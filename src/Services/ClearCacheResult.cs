/*
 * What IconCacheRepair.ClearIconCache did: the files it found, removed and could not remove.
 */
namespace IconDoctor.Services;

/// <summary>Outcome of one icon cache clear.</summary>
public sealed class ClearCacheResult
{
    public int TotalCount { get; init; }

    public int RemovedCount { get; set; }

    public long BytesRemoved { get; set; }

    public List<string> FailedFiles { get; } = [];
}
