/*
 * Grants or revokes privileges for a MySQL account on every table of one database. Each method
 * first checks the username and database name. It then asks _owner to confirm that both the
 * database and the user@host account on the instance belong to the caller. Only after that does it
 * open a connection and run one command that also flushes privileges. The two records are plain
 * data shapes declared alongside the class.
 */
using System.Text.RegularExpressions;
using MySqlConnector;
using SelneVex.Models;

namespace SelneVex.Services;

public record MySqlDatabase(string Name, double SizeMb, string Charset);
public record MySqlUser(string Username, string Host, List<string> Grants);

public partial class MySqlService : IMySqlService
{
    public async Task GrantPrivilegesAsync(string instanceId, string username, string dbName, string host = "%", string privileges = "ALL", string? connectionString = null)
    {
        if (!_validation.IsValidUsername(username) || !_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid username or database name.");
        // Only letters, spaces and commas pass, as in "SELECT, INSERT". Null or empty fails
        // because the pattern needs at least one character. This is the only check on the list
        // before it is placed into the SQL text.
        if (!Regex.IsMatch(privileges ?? "", @"^[A-Za-z ,]+$"))
            throw new ArgumentException("Invalid privileges.");
        await _owner.AssertOwnershipAsync("MySql", instanceId, dbName);
        await _owner.AssertUserOwnershipAsync("MySql", instanceId, username, host);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            $"GRANT {privileges} ON `{EscapeIdentifier(dbName)}`.* TO @user@@host; FLUSH PRIVILEGES", conn);
        cmd.Parameters.AddWithValue("@user", username);
        cmd.Parameters.AddWithValue("@host", host);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// This always removes all privileges on the database; there is no list to narrow it. Host
    /// defaults to "%", as in GrantPrivilegesAsync.
    /// </summary>
    public async Task RevokePrivilegesAsync(string instanceId, string username, string dbName, string host = "%", string? connectionString = null)
    {
        if (!_validation.IsValidUsername(username) || !_validation.IsValidDatabaseName(dbName))
            throw new ArgumentException("Invalid username or database name.");
        await _owner.AssertOwnershipAsync("MySql", instanceId, dbName);
        await _owner.AssertUserOwnershipAsync("MySql", instanceId, username, host);
        await using var conn = Open(connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            $"REVOKE ALL PRIVILEGES ON `{EscapeIdentifier(dbName)}`.* FROM @user@@host; FLUSH PRIVILEGES", conn);
        cmd.Parameters.AddWithValue("@user", username);
        cmd.Parameters.AddWithValue("@host", host);
        await cmd.ExecuteNonQueryAsync();
    }
}
