/*
 * Builds the initial schema of six tables. Up creates the parent tables before the tables whose
 * foreign keys point at them, then adds one index per foreign-key column. Down drops them in
 * reverse dependency order. Guids are stored as "uuid", strings as TEXT, and ints, enums and bools
 * as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenneTo.DownloadManager.Repository.EntityFramework.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Root table: DownloadTask and PackageSource refer to its ApplicationID. ProcessId is
            // a required integer, while the text columns may be null.
            migrationBuilder.CreateTable(
                name: "Application",
                columns: table => new
                {
                    ApplicationID = table.Column<Guid>(type: "uuid", nullable: false),
                    PublicApplicationId = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    FsTracking = table.Column<string>(type: "TEXT", nullable: true),
                    ProcessId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Application", x => x.ApplicationID);
                });

            // One Data text column besides the key. AppSettingRepository reads the first row's
            // Data as the configuration.
            migrationBuilder.CreateTable(
                name: "AppSetting",
                columns: table => new
                {
                    AppSettingID = table.Column<Guid>(type: "uuid", nullable: false),
                    Data = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppSetting", x => x.AppSettingID);
                });

            // Has no foreign key. It names its application only by the PublicApplicationId text,
            // so rows here are untouched when an application is deleted.
            migrationBuilder.CreateTable(
                name: "Package",
                columns: table => new
                {
                    PackageID = table.Column<Guid>(type: "uuid", nullable: false),
                    PublicPackageId = table.Column<string>(type: "TEXT", nullable: true),
                    PublicApplicationId = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<string>(type: "TEXT", nullable: true),
                    PackageType = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Package", x => x.PackageID);
                });

            // ApplicationId is required, so every task belongs to an application.
            // RestartAfterInstall is nullable and so has three states, while IsPaused must always
            // hold a value.
            migrationBuilder.CreateTable(
                name: "DownloadTask",
                columns: table => new
                {
                    DownloadTaskID = table.Column<Guid>(type: "uuid", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "uuid", nullable: false),
                    PackageType = table.Column<int>(type: "INTEGER", nullable: false),
                    PublicPackageId = table.Column<string>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<string>(type: "TEXT", nullable: true),
                    CurrentState = table.Column<int>(type: "INTEGER", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    Url = table.Column<string>(type: "TEXT", nullable: true),
                    TargetPath = table.Column<string>(type: "TEXT", nullable: true),
                    FolderPathToInstallPackage = table.Column<string>(type: "TEXT", nullable: true),
                    IsPaused = table.Column<bool>(type: "INTEGER", nullable: false),
                    RestartAfterInstall = table.Column<bool>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DownloadTask", x => x.DownloadTaskID);
                    // Cascade: deleting an application row deletes its download tasks, and through
                    // the history key below also their history rows.
                    table.ForeignKey(
                        name: "FK_DownloadTask_Application_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "Application",
                        principalColumn: "ApplicationID",
                        onDelete: ReferentialAction.Cascade);
                });

            // ApplicationId is nullable here, so a package source can exist without an
            // application.
            migrationBuilder.CreateTable(
                name: "PackageSource",
                columns: table => new
                {
                    PackageSourceID = table.Column<Guid>(type: "uuid", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "uuid", nullable: true),
                    PackageType = table.Column<int>(type: "INTEGER", nullable: false),
                    PublicPackageSourceId = table.Column<string>(type: "TEXT", nullable: true),
                    Data = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PackageSource", x => x.PackageSourceID);
                    // Without an onDelete argument, the action is NoAction. While the constraint
                    // is enforced, an application that package sources still reference cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_PackageSource_Application_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "Application",
                        principalColumn: "ApplicationID");
                });

            // ChangedAt is required, so every history row must carry a time.
            migrationBuilder.CreateTable(
                name: "DownloadTaskHistory",
                columns: table => new
                {
                    DownloadTaskHistoryID = table.Column<Guid>(type: "uuid", nullable: false),
                    DownloadTaskId = table.Column<Guid>(type: "uuid", nullable: false),
                    OldState = table.Column<int>(type: "INTEGER", nullable: false),
                    NewState = table.Column<int>(type: "INTEGER", nullable: false),
                    ChangedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DownloadTaskHistory", x => x.DownloadTaskHistoryID);
                    // Cascade: deleting a task removes its history.
                    table.ForeignKey(
                        name: "FK_DownloadTaskHistory_DownloadTask_DownloadTaskId",
                        column: x => x.DownloadTaskId,
                        principalTable: "DownloadTask",
                        principalColumn: "DownloadTaskID",
                        onDelete: ReferentialAction.Cascade);
                });

            // The indexes on each foreign-key column let lookups by parent and cascaded deletes
            // find child rows without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_DownloadTask_ApplicationId",
                table: "DownloadTask",
                column: "ApplicationId");

            migrationBuilder.CreateIndex(
                name: "IX_DownloadTaskHistory_DownloadTaskId",
                table: "DownloadTaskHistory",
                column: "DownloadTaskId");

            migrationBuilder.CreateIndex(
                name: "IX_PackageSource_ApplicationId",
                table: "PackageSource",
                column: "ApplicationId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AppSetting and Package have no keys to or from other tables, so their place in the
            // drop order does not matter.
            migrationBuilder.DropTable(
                name: "AppSetting");

            // History goes before DownloadTask because its key points at that table.
            migrationBuilder.DropTable(
                name: "DownloadTaskHistory");

            migrationBuilder.DropTable(
                name: "Package");

            migrationBuilder.DropTable(
                name: "PackageSource");

            migrationBuilder.DropTable(
                name: "DownloadTask");

            // Dropped last because DownloadTask and PackageSource, both already gone, referenced
            // it.
            migrationBuilder.DropTable(
                name: "Application");
        }
    }
}
