/*
 * Data holders for a panel update's outcome, message and log lines, and for one backup folder's
 * path, creation time and exe flag.
 */
namespace SelneVex.Services;

public class PanelUpdateResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<string> Log { get; set; } = new();
}

public class PanelBackupInfo
{
    public string FolderName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool HasExe { get; set; }
    public string Age { get; set; } = "";
}
