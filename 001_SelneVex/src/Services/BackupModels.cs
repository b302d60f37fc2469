/*
 * Plain data holders: a backup target that defaults to the Files type with optional database
 * connection details, request totals with top pages and IPs, and result records for Git connection
 * tests and ACME requests.
 */
namespace SelneVex.Services
{
    public class BackupTarget
    {
        public string Type { get; set; } = "Files";
        public string Path { get; set; } = string.Empty;
        public string? DatabaseName { get; set; }
        public string? InstanceId { get; set; }
        public string? DbUser { get; set; }
        public string? DbPasswordEncrypted { get; set; }
        public string? ConnectionString { get; set; }
    }

    public class LogSummary
    {
        public int TotalRequests { get; set; }
        public List<(string page, int count)> TopPages { get; set; } = [];
        public List<(string ip, int count)> TopIps { get; set; } = [];
    }
}

namespace SelneVex.Services
{
    public record GitTestConnectionResult(bool Success, string Message);
    public record AcmeResult(bool Success, string? ErrorMessage = null)
    {
        public string? Thumbprint { get; init; }
        /// <summary>
        /// Ok sets the thumbprint through its init accessor and leaves ErrorMessage null, while
        /// Fail sets Success false and carries the error text.
        /// </summary>
        public static AcmeResult Ok(string? thumbprint = null) => new(true) { Thumbprint = thumbprint };
        public static AcmeResult Fail(string error) => new(false, error);
    }
}
