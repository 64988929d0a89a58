using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SolvoVelData.Migrations
{
    /// <summary>
    /// v1.3.95: Tambah role 'wakasek' setelah 'tata_usaha'.
    /// SQLite tidak support DROP/ALTER CONSTRAINT — rebuild tabel pengguna.
    /// </summary>
    public partial class AddWakasekRole : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Must come before the DROP TABLE below, so that dropping and renaming Pengguna are
            // not checked against foreign keys.
            migrationBuilder.Sql("PRAGMA foreign_keys=OFF;", suppressTransaction: true);

            // Columns and foreign keys mirror the existing table, so the copy below keeps the same
            // shape. Only the role list in the CHECK constraint differs.
            migrationBuilder.Sql(@"
CREATE TABLE IF NOT EXISTS ""__new_Pengguna"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_Pengguna"" PRIMARY KEY AUTOINCREMENT,
    ""Username"" TEXT NOT NULL,
    ""PasswordHash"" TEXT,
    ""Peran"" TEXT NOT NULL,
    ""TipePengguna"" TEXT,
    ""AsatidzId"" INTEGER,
    ""SiswaId"" INTEGER,
    ""WalisantriId"" INTEGER,
    ""RefId"" TEXT,
    ""IsActive"" INTEGER NOT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_Pengguna_Asatidz_AsatidzId"" FOREIGN KEY (""AsatidzId"") REFERENCES ""Asatidz"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_Pengguna_Siswa_SiswaId"" FOREIGN KEY (""SiswaId"") REFERENCES ""Siswa"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_Pengguna_Walisantri_WalisantriId"" FOREIGN KEY (""WalisantriId"") REFERENCES ""Walisantri"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""CHK_Pengguna_Peran"" CHECK (""Peran"" IN ('operator_guru','guru','kepala_tahfizh','bendahara','tata_usaha','wakasek','admin','wali','siswa'))
);
");

            // Ids are copied explicitly so that rows in other tables that refer to a Pengguna Id
            // still match. A row whose Peran is not one of the nine listed values makes this
            // insert fail on the CHECK constraint.
            migrationBuilder.Sql(@"
INSERT INTO ""__new_Pengguna"" (
    ""Id"", ""Username"", ""PasswordHash"", ""Peran"", ""TipePengguna"",
    ""AsatidzId"", ""SiswaId"", ""WalisantriId"", ""RefId"",
    ""IsActive"", ""CreatedAt"", ""UpdatedAt""
)
SELECT
    ""Id"", ""Username"", ""PasswordHash"", ""Peran"", ""TipePengguna"",
    ""AsatidzId"", ""SiswaId"", ""WalisantriId"", ""RefId"",
    ""IsActive"", ""CreatedAt"", ""UpdatedAt""
FROM ""Pengguna"";
");

            // The old table must be dropped first so its name is free for the rename. Its indexes
            // are dropped with it, which is why they are recreated below.
            migrationBuilder.Sql(@"DROP TABLE ""Pengguna"";");
            migrationBuilder.Sql(@"ALTER TABLE ""__new_Pengguna"" RENAME TO ""Pengguna"";");

            // Restores uniqueness of Username. The other three indexes cover the foreign-key
            // columns.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Pengguna_Username"" ON ""Pengguna"" (""Username"");");
            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ""IX_Pengguna_AsatidzId"" ON ""Pengguna"" (""AsatidzId"");");
            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ""IX_Pengguna_SiswaId"" ON ""Pengguna"" (""SiswaId"");");
            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ""IX_Pengguna_WalisantriId"" ON ""Pengguna"" (""WalisantriId"");");

            // SQLite does not re-validate existing rows when enforcement is turned back on.
            migrationBuilder.Sql("PRAGMA foreign_keys=ON;", suppressTransaction: true);
        }

        /// <summary>
        /// Reverses Up with the same rebuild steps, but the CHECK constraint omits 'wakasek'.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback: kembalikan constraint tanpa 'wakasek'
            migrationBuilder.Sql("PRAGMA foreign_keys=OFF;", suppressTransaction: true);

            migrationBuilder.Sql(@"
CREATE TABLE IF NOT EXISTS ""__new_Pengguna"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_Pengguna"" PRIMARY KEY AUTOINCREMENT,
    ""Username"" TEXT NOT NULL,
    ""PasswordHash"" TEXT,
    ""Peran"" TEXT NOT NULL,
    ""TipePengguna"" TEXT,
    ""AsatidzId"" INTEGER,
    ""SiswaId"" INTEGER,
    ""WalisantriId"" INTEGER,
    ""RefId"" TEXT,
    ""IsActive"" INTEGER NOT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_Pengguna_Asatidz_AsatidzId"" FOREIGN KEY (""AsatidzId"") REFERENCES ""Asatidz"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_Pengguna_Siswa_SiswaId"" FOREIGN KEY (""SiswaId"") REFERENCES ""Siswa"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_Pengguna_Walisantri_WalisantriId"" FOREIGN KEY (""WalisantriId"") REFERENCES ""Walisantri"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""CHK_Pengguna_Peran"" CHECK (""Peran"" IN ('operator_guru','guru','kepala_tahfizh','bendahara','tata_usaha','admin','wali','siswa'))
);
");

            // Rows with Peran 'wakasek' are filtered out because they would fail the narrower
            // CHECK. Those accounts are lost on rollback, so a user given that role no longer
            // exists after Down runs.
            migrationBuilder.Sql(@"
INSERT INTO ""__new_Pengguna"" (
    ""Id"", ""Username"", ""PasswordHash"", ""Peran"", ""TipePengguna"",
    ""AsatidzId"", ""SiswaId"", ""WalisantriId"", ""RefId"",
    ""IsActive"", ""CreatedAt"", ""UpdatedAt""
)
SELECT
    ""Id"", ""Username"", ""PasswordHash"", ""Peran"", ""TipePengguna"",
    ""AsatidzId"", ""SiswaId"", ""WalisantriId"", ""RefId"",
    ""IsActive"", ""CreatedAt"", ""UpdatedAt""
FROM ""Pengguna""
WHERE ""Peran"" != 'wakasek';
");

            migrationBuilder.Sql(@"DROP TABLE ""Pengguna"";");
            migrationBuilder.Sql(@"ALTER TABLE ""__new_Pengguna"" RENAME TO ""Pengguna"";");

            // Same index set as in Up, rebuilt for the new table.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Pengguna_Username"" ON ""Pengguna"" (""Username"");");
            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ""IX_Pengguna_AsatidzId"" ON ""Pengguna"" (""AsatidzId"");");
            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ""IX_Pengguna_SiswaId"" ON ""Pengguna"" (""SiswaId"");");
            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ""IX_Pengguna_WalisantriId"" ON ""Pengguna"" (""WalisantriId"");");

            // Turns enforcement back on only after the rename and index creation have finished.
            migrationBuilder.Sql("PRAGMA foreign_keys=ON;", suppressTransaction: true);
        }
    }
}
