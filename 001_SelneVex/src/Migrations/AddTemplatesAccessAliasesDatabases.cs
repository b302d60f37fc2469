/*
 * Brings the SQLite schema up to the model by adding one nullable column to HostingEngineConfigs
 * and seven tables, and removes them again on rollback. Up adds the column first. It then creates
 * the four tables that have no foreign key, then the three whose foreign keys point at
 * DnsTemplates or at the existing Domains table, and ends by indexing those key columns. Down
 * reverses this: each dependent table is dropped before the table it references, and the column
 * goes last. Both methods only record operations on the MigrationBuilder, and EF Core runs them
 * when the migration is applied or reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SelneVex.Data;

#nullable disable

namespace SelneVex.Migrations
{
    /// <summary>
    /// Adds the tables AppDbContext maps beyond InitialCreate (DNS templates, domain access and
    /// aliases, hosted databases and their users, mail SSL certificates) and
    /// HostingEngineConfigs.PythonVirtualEnvPath.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260610000001_AddTemplatesAccessAliasesDatabases")]
    public class AddTemplatesAccessAliasesDatabases : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so rows already in HostingEngineConfigs get
            // NULL and no data has to be filled in; the model property is a string? to match.
            migrationBuilder.AddColumn<string>(
                name: "PythonVirtualEnvPath",
                table: "HostingEngineConfigs",
                type: "TEXT",
                nullable: true);

            // Column types follow SQLite's storage classes: bool is stored as INTEGER (0 or 1) and
            // DateTime as TEXT. The Sqlite:Autoincrement annotation makes Id an AUTOINCREMENT key.
            // This table must exist before DnsTemplateRecords, whose foreign key refers to it.
            migrationBuilder.CreateTable(
                name: "DnsTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    OwnerId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DnsTemplates", x => x.Id);
                });

            // DomainId is a plain integer column here, with no foreign key or index declared. The
            // database therefore does not check it against Domains or delete these rows along with
            // a domain.
            migrationBuilder.CreateTable(
                name: "DomainAliases",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DomainId = table.Column<int>(type: "INTEGER", nullable: false),
                    AliasName = table.Column<string>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    HasSsl = table.Column<bool>(type: "INTEGER", nullable: false),
                    SslThumbprint = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DomainAliases", x => x.Id);
                });

            // DomainId is nullable and, as in DomainAliases, has no foreign key. Engine,
            // InstanceId and DbName are required, while the owner and reseller ids may be NULL.
            migrationBuilder.CreateTable(
                name: "HostedDatabases",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Engine = table.Column<string>(type: "TEXT", nullable: false),
                    InstanceId = table.Column<string>(type: "TEXT", nullable: false),
                    DbName = table.Column<string>(type: "TEXT", nullable: false),
                    OwnerId = table.Column<string>(type: "TEXT", nullable: true),
                    ResellerId = table.Column<string>(type: "TEXT", nullable: true),
                    DomainId = table.Column<int>(type: "INTEGER", nullable: true),
                    EditorLoginUser = table.Column<string>(type: "TEXT", nullable: true),
                    EditorLoginPasswordEncrypted = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HostedDatabases", x => x.Id);
                });

            // Host is NOT NULL, so a login with no host part is kept as an empty string rather
            // than NULL.
            migrationBuilder.CreateTable(
                name: "HostedDatabaseUsers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Engine = table.Column<string>(type: "TEXT", nullable: false),
                    InstanceId = table.Column<string>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    Host = table.Column<string>(type: "TEXT", nullable: false),
                    OwnerId = table.Column<string>(type: "TEXT", nullable: true),
                    ResellerId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HostedDatabaseUsers", x => x.Id);
                });

            // Created after DnsTemplates so its foreign key has a table to reference. Priority,
            // Weight and Port are nullable because only some record types use them. SortOrder is
            // required, which gives each record a stored position within its template.
            migrationBuilder.CreateTable(
                name: "DnsTemplateRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TemplateId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    Ttl = table.Column<int>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: true),
                    Weight = table.Column<int>(type: "INTEGER", nullable: true),
                    Port = table.Column<int>(type: "INTEGER", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DnsTemplateRecords", x => x.Id);
                    // With Cascade, deleting a template that has three records removes all three
                    // in the same delete.
                    table.ForeignKey(
                        name: "FK_DnsTemplateRecords_DnsTemplates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "DnsTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Maps a user to a domain with one row per grant, so a user given two domains has two
            // rows. UserId is stored as text, with no foreign key declared here.
            migrationBuilder.CreateTable(
                name: "DomainAccesses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    DomainId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DomainAccesses", x => x.Id);
                    // References the Domains table, which must already exist when this runs;
                    // deleting a domain removes every access grant for it.
                    table.ForeignKey(
                        name: "FK_DomainAccesses_Domains_DomainId",
                        column: x => x.DomainId,
                        principalTable: "Domains",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The certificate details (Thumbprint, Issuer, IssuedAt, ExpiresAt, LastError) are
            // nullable, so a row can be stored before any certificate data exists.
            migrationBuilder.CreateTable(
                name: "MailSslCerts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DomainId = table.Column<int>(type: "INTEGER", nullable: false),
                    MailHostname = table.Column<string>(type: "TEXT", nullable: false),
                    IncludeWebmail = table.Column<bool>(type: "INTEGER", nullable: false),
                    WebmailHostname = table.Column<string>(type: "TEXT", nullable: true),
                    ChallengeType = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    AutoRenew = table.Column<bool>(type: "INTEGER", nullable: false),
                    Thumbprint = table.Column<string>(type: "TEXT", nullable: true),
                    Issuer = table.Column<string>(type: "TEXT", nullable: true),
                    IssuedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MailSslCerts", x => x.Id);
                    // Same cascade as DomainAccesses: a domain's mail certificate rows are deleted
                    // with it.
                    table.ForeignKey(
                        name: "FK_MailSslCerts_Domains_DomainId",
                        column: x => x.DomainId,
                        principalTable: "Domains",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The three indexes cover the foreign key columns, so lookups by template or domain
            // and the cascade deletes can find child rows without scanning the whole table. None
            // is unique, so many rows may share a key.
            migrationBuilder.CreateIndex(
                name: "IX_DnsTemplateRecords_TemplateId",
                table: "DnsTemplateRecords",
                column: "TemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_DomainAccesses_DomainId",
                table: "DomainAccesses",
                column: "DomainId");

            migrationBuilder.CreateIndex(
                name: "IX_MailSslCerts_DomainId",
                table: "MailSslCerts",
                column: "DomainId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop order matters only where a foreign key exists, and dropping these tables
            // discards their data.
            migrationBuilder.DropTable(
                name: "DnsTemplateRecords");

            migrationBuilder.DropTable(
                name: "DomainAccesses");

            migrationBuilder.DropTable(
                name: "DomainAliases");

            migrationBuilder.DropTable(
                name: "HostedDatabases");

            migrationBuilder.DropTable(
                name: "HostedDatabaseUsers");

            migrationBuilder.DropTable(
                name: "MailSslCerts");

            // Dropped only after DnsTemplateRecords, the one table here that references it.
            migrationBuilder.DropTable(
                name: "DnsTemplates");

            // Undoes the first step of Up; the values stored in PythonVirtualEnvPath are lost.
            migrationBuilder.DropColumn(
                name: "PythonVirtualEnvPath",
                table: "HostingEngineConfigs");
        }
    }
}
