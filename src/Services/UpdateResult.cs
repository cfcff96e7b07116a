/*
 * Carries the outcome of a client update: whether it succeeded, whether anything changed, the
 * resulting version, and how many files were updated or deleted.
 */
namespace DorsaTia.Services;
public sealed record UpdateResult
{
    public bool Success { get; init; }
    public bool Updated { get; init; }
    public string Version { get; init; } = "";
    public int UpdatedFilesCount { get; init; }
    public int DeletedFilesCount { get; init; }
    /// <summary>
    /// Properties stay init-settable, so an object initializer can override the values set here.
    /// </summary>
    public UpdateResult(bool Success, bool Updated, string Version, int UpdatedFilesCount, int DeletedFilesCount)
    {
        this.Success = Success;
        this.Updated = Updated;
        this.Version = Version;
        this.UpdatedFilesCount = UpdatedFilesCount;
        this.DeletedFilesCount = DeletedFilesCount;
    }
}
