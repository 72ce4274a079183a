/*
 * Snapshot of upload progress with a percentage derived from byte counts.
 */
namespace MIVEMEX.Core.Files;

public sealed record FSUploadProgress(long BytesTransferred = 0, long TotalBytes = 0, int FilesCompleted = 0, int TotalFiles = 0, FSUploadPhase Phase = FSUploadPhase.Reading, bool HasErrors = false)
{
    /// <summary>
    /// 100 needs a clean completion with all counts matched. Otherwise 999 of 1000 bytes floors to
    /// 99.
    /// </summary>
    public int Percent => Phase == FSUploadPhase.Completed && !HasErrors && TotalFiles > 0 && FilesCompleted == TotalFiles && BytesTransferred == TotalBytes
        ? 100
        : TotalBytes <= 0 ? 0 : (int)Math.Clamp(Math.Floor(BytesTransferred * 100d / TotalBytes), 0, 99);
}
