/*
 * Builds the first database schema with Entity Framework Core: nine tables for audit events,
 * connection groups, licences, shared credentials, users, connections, API sessions, licence
 * assignments and user-to-connection assignments, plus their keys and indexes. Up first creates
 * the five tables that reference nothing, then the four that hold foreign keys, so every principal
 * table exists before a constraint points at it. Down drops dependents before the tables they
 * reference, so a remaining reference never blocks a drop. Deleting a user, licence or connection
 * removes its dependent rows through cascades, but a shared credential that a connection still
 * uses cannot be deleted.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Cynovik.RemoteManager.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AuditEvents has no foreign key to Users. UserId and UserEmail are plain nullable
            // copies, so deleting a user neither removes nor blocks an event row, and an event can
            // be written with no user at all. No Guid key in this migration has a database
            // default, so the inserting code must supply every Id.
            migrationBuilder.CreateTable(
                name: "AuditEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    UserEmail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Action = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    EntityType = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Details = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditEvents", x => x.Id);
                });

            // Groups carries a rowversion column, which SQL Server rewrites on every update of the
            // row. Comparing it on save lets a stale edit be detected instead of silently
            // overwriting a newer one.
            migrationBuilder.CreateTable(
                name: "Groups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Groups", x => x.Id);
                });

            // Licenses references nothing. The signed payload, its signature and a hash of up to
            // 128 characters are stored as text beside the parsed fields. Every column except Id,
            // Name, CreatedUtc, Source and TotalSeats may be null.
            migrationBuilder.CreateTable(
                name: "Licenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Source = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    TotalSeats = table.Column<int>(type: "int", nullable: false),
                    CustomerId = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Plan = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ExpiresUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IssuedUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastVerifiedUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PayloadJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Signature = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PayloadHash = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Licenses", x => x.Id);
                });

            // Every sealed part here is NOT NULL, unlike a connection's own credential columns. A
            // shared credential row cannot exist without its ciphertext, nonce and tag, which must
            // stay together. It also needs the key version recorded when they were sealed.
            migrationBuilder.CreateTable(
                name: "SharedCredentials",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Domain = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CredentialCiphertext = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CredentialNonce = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CredentialTag = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CredentialKeyVersion = table.Column<int>(type: "int", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ModifiedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SharedCredentials", x => x.Id);
                });

            // Role is stored as an int, so changing the numeric values of the role enum would
            // change the meaning of existing rows. PasswordHash and PasswordSalt are required
            // binary columns. MustChangePassword and TemporaryPasswordExpiresUtc hold the
            // temporary-password state, and the unique index created below keeps Email from
            // repeating.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Email = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Role = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastLoginUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PasswordHash = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    PasswordSalt = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    TotpSecret = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    MustChangePassword = table.Column<bool>(type: "bit", nullable: false),
                    TemporaryPasswordExpiresUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PasswordChangedUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Connections is created after Groups and SharedCredentials because both foreign keys
            // below point at them. A connection can reference a shared credential through
            // SharedCredentialId and can carry its own sealed credential in the Credential
            // columns. The schema requires neither, since all of these columns and Port are
            // nullable.
            migrationBuilder.CreateTable(
                name: "Connections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SharedCredentialId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    GroupId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Host = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Domain = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CredentialRef = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CredentialCiphertext = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    CredentialNonce = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    CredentialTag = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    CredentialKeyVersion = table.Column<int>(type: "int", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ModifiedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Port = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Connections", x => x.Id);
                    // Deleting a group sets GroupId to null on its connections instead of deleting
                    // them.
                    table.ForeignKey(
                        name: "FK_Connections_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Restrict makes the database refuse to delete a shared credential while any
                    // connection still references it. Those connections must be moved off it or
                    // deleted first.
                    table.ForeignKey(
                        name: "FK_Connections_SharedCredentials_SharedCredentialId",
                        column: x => x.SharedCredentialId,
                        principalTable: "SharedCredentials",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Sessions store only hashes of the access and refresh tokens, each up to 128
            // characters, with separate expiry times. Revocation has its own nullable RevokedUtc
            // and RevokedReason columns.
            migrationBuilder.CreateTable(
                name: "ApiSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserEmail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    AccessTokenHash = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    RefreshTokenHash = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    AccessExpiresUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RefreshExpiresUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RevokedUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RevokedReason = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiSessions", x => x.Id);
                    // Deleting a user deletes all of that user's sessions.
                    table.ForeignKey(
                        name: "FK_ApiSessions_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LicenseAssignments links a licence to a user. With the unique index on UserId
            // created below, a user can hold at most one assignment, while a licence can have
            // many.
            migrationBuilder.CreateTable(
                name: "LicenseAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LicenseId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AssignedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseAssignments", x => x.Id);
                    // Removing a licence removes its assignments; the user rows stay.
                    table.ForeignKey(
                        name: "FK_LicenseAssignments_Licenses_LicenseId",
                        column: x => x.LicenseId,
                        principalTable: "Licenses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Removing a user also removes that user's licence assignment.
                    table.ForeignKey(
                        name: "FK_LicenseAssignments_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConnectionAssignments is created last because it references Connections, which
            // itself depends on Groups and SharedCredentials. CanEdit is stored for each user and
            // connection pair.
            migrationBuilder.CreateTable(
                name: "ConnectionAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ConnectionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AssignedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CanEdit = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConnectionAssignments", x => x.Id);
                    // Deleting a connection deletes its assignments, and the Users key below does
                    // the same when a user is deleted.
                    table.ForeignKey(
                        name: "FK_ConnectionAssignments_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ConnectionAssignments_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Foreign-key columns get their own indexes so that joins and cascading deletes can
            // find dependent rows without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_ApiSessions_UserId",
                table: "ApiSessions",
                column: "UserId");

            // Audit events are indexed only by CreatedUtc, so time-ordered and date-range reads
            // are the queries this index serves.
            migrationBuilder.CreateIndex(
                name: "IX_AuditEvents_CreatedUtc",
                table: "AuditEvents",
                column: "CreatedUtc");

            migrationBuilder.CreateIndex(
                name: "IX_ConnectionAssignments_ConnectionId",
                table: "ConnectionAssignments",
                column: "ConnectionId");

            // The unique pair blocks assigning the same connection to the same user twice. Because
            // UserId leads this index, it also serves lookups by user, so only ConnectionId needs
            // the separate index above.
            migrationBuilder.CreateIndex(
                name: "IX_ConnectionAssignments_UserId_ConnectionId",
                table: "ConnectionAssignments",
                columns: new[] { "UserId", "ConnectionId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Connections_GroupId",
                table: "Connections",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_Connections_SharedCredentialId",
                table: "Connections",
                column: "SharedCredentialId");

            migrationBuilder.CreateIndex(
                name: "IX_LicenseAssignments_LicenseId",
                table: "LicenseAssignments",
                column: "LicenseId");

            // Because this index is unique, inserting a second LicenseAssignments row for the same
            // user fails in the database.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseAssignments_UserId",
                table: "LicenseAssignments",
                column: "UserId",
                unique: true);

            // Email must be unique across users. Comparison follows the column's collation, so
            // whether a difference only in letter case counts as a duplicate depends on the
            // database settings.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Email",
                table: "Users",
                column: "Email",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the assignment and session tables first, then Connections, and only
            // then the tables they point at: Licenses, Users, Groups and SharedCredentials.
            migrationBuilder.DropTable(
                name: "ApiSessions");

            migrationBuilder.DropTable(
                name: "AuditEvents");

            migrationBuilder.DropTable(
                name: "ConnectionAssignments");

            migrationBuilder.DropTable(
                name: "LicenseAssignments");

            // Connections goes after ConnectionAssignments, which references it, and before Groups
            // and SharedCredentials, which it references.
            migrationBuilder.DropTable(
                name: "Connections");

            migrationBuilder.DropTable(
                name: "Licenses");

            // Users is dropped only after ApiSessions, LicenseAssignments and
            // ConnectionAssignments, all of which point at it.
            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "Groups");

            migrationBuilder.DropTable(
                name: "SharedCredentials");
        }
    }
}
