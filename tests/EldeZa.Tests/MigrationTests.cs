/*
 * Runs the AddWakasekRole migration's SQL by hand against an in-memory SQLite copy of the old
 * Pengguna table, whose CHECK list lacks wakasek. The up step must keep existing rows and their
 * ids while allowing wakasek. The down step must remove the wakasek rows and forbid that role
 * again.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using SolvoVelData.Migrations;

namespace EldeZa.Tests;

public class MigrationTests
{
    /// <summary>
    /// The cast to SqlOperation throws if either direction holds an operation that is not raw SQL,
    /// so this helper works only while both directions are plain SQL.
    /// </summary>
    private sealed class Wakasek : AddWakasekRole
    {
        public void Run(SqliteConnection db, bool up)
        {
            foreach (var op in (up ? UpOperations : DownOperations).Cast<SqlOperation>())
                Exec(db, op.Sql);
        }
    }

    /// <summary>
    /// Microsoft.Data.Sqlite runs every statement in the command text, and the setup relies on this
    /// to create three tables in one call.
    /// </summary>
    private static int Exec(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteNonQuery();
    }

    private static void Insert(SqliteConnection db, string user, string role) => Exec(db,
        $"INSERT INTO Pengguna (Username, Peran, IsActive, CreatedAt, UpdatedAt) VALUES ('{user}', '{role}', 1, '2026-01-01', '2026-01-01')");

    [Fact]
    public void AddWakasekRole_KeepsRowsAndAllowsWakasek_DownDropsThem()
    {
        using var db = new SqliteConnection("Data Source=:memory:");
        db.Open();
        // The side tables only need to exist, so each has just an Id.
        Exec(db, "CREATE TABLE Asatidz (Id INTEGER PRIMARY KEY); CREATE TABLE Siswa (Id INTEGER PRIMARY KEY); CREATE TABLE Walisantri (Id INTEGER PRIMARY KEY);");
        Exec(db, """
            CREATE TABLE Pengguna (Id INTEGER NOT NULL CONSTRAINT PK_Pengguna PRIMARY KEY AUTOINCREMENT,
              Username TEXT NOT NULL, PasswordHash TEXT, Peran TEXT NOT NULL, TipePengguna TEXT,
              AsatidzId INTEGER, SiswaId INTEGER, WalisantriId INTEGER, RefId TEXT, IsActive INTEGER NOT NULL,
              CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL,
              CONSTRAINT CHK_Pengguna_Peran CHECK (Peran IN ('operator_guru','guru','kepala_tahfizh','bendahara','tata_usaha','admin','wali','siswa')))
            """);
        // guru1 takes Id 1 and admin1 Id 2; deleting guru1 leaves a gap, so finding admin1 still
        // at Id 2 after the up step shows ids were carried over, not renumbered.
        Insert(db, "guru1", "guru");
        Insert(db, "admin1", "admin");
        Exec(db, "DELETE FROM Pengguna WHERE Username = 'guru1'");
        // wakasek is missing from the old CHECK list, so this insert fails before the migration.
        Assert.Throws<SqliteException>(() => Insert(db, "wk", "wakasek"));

        var migration = new Wakasek();
        migration.Run(db, up: true);

        using (var read = db.CreateCommand())
        {
            read.CommandText = "SELECT Id FROM Pengguna WHERE Username = 'admin1'";
            Assert.Equal(2L, read.ExecuteScalar());
        }
        Insert(db, "wk", "wakasek");
        // After the up step a second admin1 row is refused, which the old table definition, with
        // no unique column, would accept.
        Assert.Throws<SqliteException>(() => Insert(db, "admin1", "admin"));

        migration.Run(db, up: false);
        using var count = db.CreateCommand();
        // group_concat joins every remaining username, so the single value admin1 shows the down
        // step left one row and dropped the wakasek user.
        count.CommandText = "SELECT group_concat(Username) FROM Pengguna";
        Assert.Equal("admin1", count.ExecuteScalar());
        Assert.Throws<SqliteException>(() => Insert(db, "wk2", "wakasek"));
    }
}
