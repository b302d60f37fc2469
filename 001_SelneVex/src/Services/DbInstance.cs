namespace SelneVex.Services;

/// <summary>
/// Represents a single data-service instance discovered on the host.
/// </summary>
public record DbInstance(
    string Id,
    string DbType,
    string DisplayName,
    string ServiceName,
    string ServerAddress,
    int Port,
    bool IsRunning,
    string? Version = null);
