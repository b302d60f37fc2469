namespace SelneVex.Services;

/// <summary>Database summary on a Microsoft SQL Server instance.</summary>
public record MsSqlDatabase(string Name, double SizeMb, string State);

/// <summary>A login declared on the instance.</summary>
public record MsSqlLogin(string Name, string Type);
