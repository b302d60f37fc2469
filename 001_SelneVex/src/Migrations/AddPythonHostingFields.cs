/*
 * Extends the HostingEngineConfigs table with four nullable TEXT columns and one integer column
 * for Python hosting settings. Down drops exactly the columns Up adds, so applying and then
 * reverting leaves the original schema.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional — generated code

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SelneVex.Data;

#nullable disable

namespace SelneVex.Migrations
{
    /// <summary>
    /// Adds 5 Python-specific hosting fields to HostingEngineConfigs:
    ///   PythonFramework, PythonEntryPoint, PythonWorkers,
    ///   PythonStartupArgs, PythonExePath.
    /// All columns are nullable / have defaults so existing rows are unaffected.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260609200001_AddPythonHostingFields")]
    public class AddPythonHostingFields : Migration
    {
        /// <summary>
        /// Each text column is nullable, so existing rows simply read NULL and no data backfill is
        /// needed.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "PythonEntryPoint",
                table: "HostingEngineConfigs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PythonExePath",
                table: "HostingEngineConfigs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PythonFramework",
                table: "HostingEngineConfigs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PythonStartupArgs",
                table: "HostingEngineConfigs",
                type: "TEXT",
                nullable: true);

            // Being NOT NULL, this column needs a default to fill rows that already exist when it
            // is added; every existing config therefore reads PythonWorkers = 2 after the
            // migration.
            migrationBuilder.AddColumn<int>(
                name: "PythonWorkers",
                table: "HostingEngineConfigs",
                type: "INTEGER",
                nullable: false,
                defaultValue: 2);
        }

        /// <summary>
        /// Reverting deletes the five columns together with whatever Python settings were stored in
        /// them, so those values cannot be recovered by reapplying Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PythonEntryPoint",
                table: "HostingEngineConfigs");

            migrationBuilder.DropColumn(
                name: "PythonExePath",
                table: "HostingEngineConfigs");

            migrationBuilder.DropColumn(
                name: "PythonFramework",
                table: "HostingEngineConfigs");

            migrationBuilder.DropColumn(
                name: "PythonStartupArgs",
                table: "HostingEngineConfigs");

            // PythonWorkers values are lost as well, and reapplying Up resets every row to 2.
            migrationBuilder.DropColumn(
                name: "PythonWorkers",
                table: "HostingEngineConfigs");
        }
    }
}
