/*
 * Describes one update progress report: its stage, status text and percentage, with optional file
 * and byte counters that default to zero.
 */
namespace DorsaTia.Models;

public enum UpdateStage
{
    Idle,
    Checking,
    Scanning,
    Downloading,
    Cleaning,
    Completed,
    UpToDate,
    Cancelled,
    Error
}

public sealed record UpdateProgressInfo(
    UpdateStage Stage,
    string StatusText,
    double Percentage,
    int CompletedFiles = 0,
    int TotalFiles = 0,
    long DownloadedBytes = 0,
    long TotalBytes = 0,
    double SpeedBytesPerSec = 0,
    string CurrentFile = "");
