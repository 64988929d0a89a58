/*
 * Keeps a local SQLite copy of profiles, classes, monitoring sheets and assessments so the app can
 * read and write without a network. Alongside that copy it holds a queue of pending remote writes,
 * a cache of password checks and refresh tokens, and a generic JSON mirror of rows from other
 * tables. The constructor picks the file location, creates the folder if needed and runs schema
 * setup and migrations before any other call can work. Methods that touch the database open their
 * own short-lived connection, run parameterised SQL and map rows to model objects, so they share
 * nothing but the file. Enqueueing, and a period switch that clears data, raise QueueChanged.
 */
using System.Data;
using System.IO;
using SolleDex.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;

namespace SolleDex.Services;

/// <summary>
/// Instance state is only the file path, the connection string, the QueueOwner delegate and the
/// QueueChanged event; no connection stays open between calls.
/// </summary>
public class OfflineDatabaseService
{
    /// <summary>
    /// Built once in the constructor as a bare Data Source pointing at the file, with no other
    /// options; every method creates a fresh SqliteConnection from it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Full path of the database file under DataRoot, used to create its folder and to build the
    /// connection string.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Used by EnqueueAsync for every payload that is not already a string. Null properties are
    /// written out explicitly rather than dropped, and dates use ISO format. It is internal and
    /// static so other code in the assembly can serialize payloads the same way.
    /// </summary>
    internal static readonly JsonSerializerSettings ColumnOnlySettings = new()
    {
        ContractResolver = new ColumnOnlyResolver(),
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        NullValueHandling = NullValueHandling.Include
    };
    /// <summary>
    /// The order here fixes the column indexes that MapProfile reads: id 0, full_name 1, role 2,
    /// phone 3, nisn 4, email 5, created_at 6, updated_at 7, avatar_url 8. Email sits before the
    /// dates here even though the table stores it after them. Reordering or inserting a name means
    /// updating MapProfile to match.
    /// </summary>
    private const string ProfileColumns = "id, full_name, role, phone, nisn, email, created_at, updated_at, avatar_url";

    /// <summary>
    /// Raised after each row EnqueueAsync adds, and after ApplySchoolPeriodAsync clears period
    /// data. It is not raised when items are marked synced or failed, so a listener showing
    /// PendingCountAsync must refresh by other means after those calls. Handlers run synchronously
    /// inside the raising method once its write has finished.
    /// </summary>
    public event Action? QueueChanged;

    /// <summary>User pemilik antrean (summaries/changes). Null = tampilkan semua.</summary>
    public Func<System.Guid?>? QueueOwner { get; set; }

    /// <summary>
    /// Evaluated on every access, not cached. A non-blank environment variable overrides the
    /// default folder under the roaming ApplicationData directory. The period archive folder is
    /// also built from this value, so changing the variable after construction moves archives but
    /// not the already chosen database file.
    /// </summary>
    public static string DataRoot
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable("SOLVOVEL_OFFLINE_DIR");
            if (!string.IsNullOrWhiteSpace(custom))
            {
                return custom;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EldeZa");
        }
    }

    /// <summary>
    /// Does blocking disk work, including every migration, before returning. It throws if the
    /// folder cannot be created or the file cannot be opened.
    /// </summary>
    public OfflineDatabaseService()
    {
        _dbPath = Path.Combine(DataRoot, "offline.db");
        var dbDir = Path.GetDirectoryName(_dbPath);
        // GetDirectoryName returns null only for a root path. CreateDirectory also creates any
        // missing parent folders.
        if (dbDir != null && !Directory.Exists(dbDir))
        {
            Directory.CreateDirectory(dbDir);
        }
        _connectionString = $"Data Source={_dbPath}";
        // Must complete before any other method runs, because every query assumes the tables and
        // the migrated columns exist.
        InitializeDatabase();
    }

    private void InitializeDatabase()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            // WAL mode is stored in the file itself and lets readers continue while one writer
            // commits. NORMAL synchronous mode makes fewer disk flushes than FULL.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            pragma.ExecuteNonQuery();
        }

        var command = connection.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing table exactly as it is, so a file made
        // with fewer columns keeps that shape and the ALTER list below adds the rest. Some columns
        // exist only through those ALTERs: sync_queue owner_id, status and dirty_primary_key, and
        // class_members roll_number. Rows inserted without is_synced default to 1, meaning synced.
        // mirror_rows is keyed by the pair (table_name, id), so the same id may appear under
        // different table names.
        command.CommandText = @"
            CREATE TABLE IF NOT EXISTS profiles (
                id TEXT PRIMARY KEY,
                full_name TEXT NOT NULL,
                role TEXT NOT NULL,
                phone TEXT,
                nisn TEXT,
                created_at TEXT,
                updated_at TEXT,
                email TEXT
            );

            CREATE TABLE IF NOT EXISTS class_rooms (
                id TEXT PRIMARY KEY,
                school_id TEXT,
                academic_year_id TEXT,
                name TEXT NOT NULL,
                grade_level TEXT,
                homeroom_teacher_id TEXT,
                assistant_teacher_id TEXT,
                created_at TEXT
            );

            CREATE TABLE IF NOT EXISTS class_members (
                id TEXT PRIMARY KEY,
                class_room_id TEXT,
                student_id TEXT,
                created_at TEXT
            );

            CREATE TABLE IF NOT EXISTS monitoring_indicators (
                id TEXT PRIMARY KEY,
                type TEXT NOT NULL,
                name TEXT NOT NULL,
                sort_order INTEGER,
                is_active INTEGER,
                created_at TEXT
            );

            CREATE TABLE IF NOT EXISTS monitoring_records (
                id TEXT PRIMARY KEY,
                student_id TEXT NOT NULL,
                class_room_id TEXT NOT NULL,
                academic_year_id TEXT NOT NULL,
                type TEXT NOT NULL,
                week_number INTEGER,
                month INTEGER,
                year INTEGER,
                notes TEXT,
                noted_by TEXT,
                paraf_teacher INTEGER,
                paraf_parent INTEGER,
                created_at TEXT,
                updated_at TEXT,
                is_synced INTEGER DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS monitoring_entries (
                id TEXT PRIMARY KEY,
                monitoring_record_id TEXT NOT NULL,
                indicator_id TEXT NOT NULL,
                senin INTEGER,
                selasa INTEGER,
                rabu INTEGER,
                kamis INTEGER,
                jumat INTEGER,
                sabtu INTEGER,
                ahad INTEGER,
                created_at TEXT,
                updated_at TEXT,
                is_synced INTEGER DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS assessments (
                id TEXT PRIMARY KEY,
                teacher_id TEXT NOT NULL,
                class_room_id TEXT,
                academic_year_id TEXT,
                title TEXT NOT NULL,
                description TEXT,
                subject TEXT,
                duration_minutes INTEGER,
                passing_score INTEGER,
                is_active INTEGER,
                starts_at TEXT,
                ends_at TEXT,
                assessment_type TEXT,
                semester_id TEXT,
                created_at TEXT,
                updated_at TEXT,
                is_synced INTEGER DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS assessment_questions (
                id TEXT PRIMARY KEY,
                assessment_id TEXT NOT NULL,
                question TEXT NOT NULL,
                question_type TEXT NOT NULL,
                option_a TEXT,
                option_b TEXT,
                option_c TEXT,
                option_d TEXT,
                option_a_image TEXT,
                option_b_image TEXT,
                option_c_image TEXT,
                option_d_image TEXT,
                correct_answer TEXT,
                correct_answers TEXT,
                pairs TEXT,
                statements TEXT,
                score REAL,
                sort_order INTEGER,
                image_url TEXT,
                custom_instruction TEXT,
                stimulus_id TEXT,
                created_at TEXT,
                updated_at TEXT,
                is_synced INTEGER DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS sync_queue (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                table_name TEXT NOT NULL,
                operation TEXT NOT NULL,
                payload TEXT NOT NULL,
                created_at TEXT NOT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                last_error TEXT,
                synced_at TEXT
            );

            CREATE TABLE IF NOT EXISTS auth_cache (
                email TEXT PRIMARY KEY,
                profile_id TEXT NOT NULL,
                password_hash TEXT NOT NULL,
                salt TEXT NOT NULL,
                cached_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS session_cache (
                email TEXT PRIMARY KEY,
                refresh_token TEXT NOT NULL,
                saved_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS mirror_rows (
                table_name TEXT NOT NULL,
                id TEXT NOT NULL,
                json TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                PRIMARY KEY (table_name, id)
            );
        ";
        // Microsoft.Data.Sqlite runs each statement in the text in turn, so this single call
        // creates every missing table.
        command.ExecuteNonQuery();

        // Migration: tambah kolom baru (no-op jika sudah ada)
        foreach (var alterSql in new[] { "ALTER TABLE assessment_questions ADD COLUMN correct_answers TEXT",
            "ALTER TABLE assessment_questions ADD COLUMN pairs TEXT",
            "ALTER TABLE assessment_questions ADD COLUMN statements TEXT",
            "ALTER TABLE assessment_questions ADD COLUMN option_a_image TEXT",
            "ALTER TABLE assessment_questions ADD COLUMN option_b_image TEXT",
            "ALTER TABLE assessment_questions ADD COLUMN option_c_image TEXT",
            "ALTER TABLE assessment_questions ADD COLUMN option_d_image TEXT", "ALTER TABLE profiles ADD COLUMN email TEXT", "ALTER TABLE profiles ADD COLUMN avatar_url TEXT", "ALTER TABLE sync_queue ADD COLUMN owner_id TEXT", "ALTER TABLE sync_queue ADD COLUMN status TEXT", "ALTER TABLE sync_queue ADD COLUMN dirty_primary_key TEXT", "ALTER TABLE class_members ADD COLUMN roll_number INTEGER" })
        {
            // Each ALTER runs on its own. When the column already exists SQLite raises an error,
            // which is swallowed so the next ALTER still runs. On a fresh file most of these
            // columns come from CREATE TABLE, so those ALTERs fail quietly; the sync_queue and
            // class_members additions succeed on the first start. Every other SqliteException is
            // ignored the same way.
            try { var cmd = connection.CreateCommand(); cmd.CommandText = alterSql; cmd.ExecuteNonQuery(); }
            catch (SqliteException) { }
        }

        // Migration: assessments.class_room_id jadi opsional (memungkinkan ulangan global tanpa kelas)
        var hasNotNullClassId = false;
        var infoCmd = connection.CreateCommand();
        infoCmd.CommandText = "PRAGMA table_info(assessments)";
        using (var infoReader = infoCmd.ExecuteReader())
        {
            while (infoReader.Read())
            {
                // The comparison ignores case because SQLite treats identifiers
                // case-insensitively.
                if (string.Equals(infoReader.GetString(1), "class_room_id", StringComparison.OrdinalIgnoreCase) && infoReader.GetInt32(3) == 1)
                {
                    hasNotNullClassId = true;
                }
            }
        }
        // SQLite's ALTER TABLE cannot drop a NOT NULL constraint, so the table is recreated
        // instead. Once rebuilt, the notnull flag reads 0 and this branch is skipped on later
        // starts.
        if (hasNotNullClassId)
        {
            var rebuildCmd = connection.CreateCommand();
            // The SELECT names every column explicitly so values land in the new table's column
            // order whatever order the old table used. The copy needs the old table to have every
            // listed column. is_synced is copied as well, so unsynced local edits survive the
            // rebuild.
            rebuildCmd.CommandText = @"
                CREATE TABLE assessments_new (
                    id TEXT PRIMARY KEY,
                    teacher_id TEXT NOT NULL,
                    class_room_id TEXT,
                    academic_year_id TEXT,
                    title TEXT NOT NULL,
                    description TEXT,
                    subject TEXT,
                    duration_minutes INTEGER,
                    passing_score INTEGER,
                    is_active INTEGER,
                    starts_at TEXT,
                    ends_at TEXT,
                    assessment_type TEXT,
                    semester_id TEXT,
                    created_at TEXT,
                    updated_at TEXT,
                    is_synced INTEGER DEFAULT 1
                );
                INSERT INTO assessments_new SELECT id, teacher_id, class_room_id, academic_year_id, title, description, subject, duration_minutes, passing_score, is_active, starts_at, ends_at, assessment_type, semester_id, created_at, updated_at, is_synced FROM assessments;
                DROP TABLE assessments;
                ALTER TABLE assessments_new RENAME TO assessments;
            ";
            rebuildCmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// An upsert by id. INSERT OR REPLACE deletes any conflicting row and inserts a fresh one, so
    /// every column takes its value from the given profile. Role is stored as the enum name, and
    /// dates are stored as round-trip "o" text, which ParseDate reads back.
    /// </summary>
    public async Task SaveProfileAsync(Profile profile)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO profiles (id, full_name, role, phone, nisn, created_at, updated_at, email, avatar_url)
            VALUES ($id, $full_name, $role, $phone, $nisn, $created_at, $updated_at, $email, $avatar_url)
        ";
        command.Parameters.AddWithValue("$id", profile.Id.ToString());
        command.Parameters.AddWithValue("$full_name", profile.FullName);
        command.Parameters.AddWithValue("$role", profile.Role.ToString());
        // The cast to object lets ?? pick DBNull.Value for a null phone. Without it the two
        // operands would have no common type.
        command.Parameters.AddWithValue("$phone", (object?)profile.Phone ?? DBNull.Value);
        command.Parameters.AddWithValue("$nisn", (object?)profile.Nisn ?? DBNull.Value);
        command.Parameters.AddWithValue("$created_at", profile.CreatedAt.ToString("o"));
        command.Parameters.AddWithValue("$updated_at", profile.UpdatedAt.ToString("o"));
        command.Parameters.AddWithValue("$email", (object?)profile.Email ?? DBNull.Value);
        command.Parameters.AddWithValue("$avatar_url", (object?)profile.AvatarUrl ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Expects a reader on a row selected with ProfileColumns. Role text is parsed ignoring case,
    /// so "teacher" and "Teacher" both map, but unknown text throws. Both date columns must be
    /// non-NULL strings. The FieldCount check lets a reader with only eight columns map, leaving
    /// AvatarUrl null.
    /// </summary>
    private static Profile MapProfile(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString(0)),
        FullName = reader.GetString(1),
        Role = Enum.Parse<UserRole>(reader.GetString(2), ignoreCase: true),
        Phone = reader.IsDBNull(3) ? null : reader.GetString(3),
        Nisn = reader.IsDBNull(4) ? null : reader.GetString(4),
        Email = reader.IsDBNull(5) ? null : reader.GetString(5),
        CreatedAt = ParseDate(reader.GetString(6)),
        UpdatedAt = ParseDate(reader.GetString(7)),
        AvatarUrl = reader.FieldCount > 8 && !reader.IsDBNull(8) ? reader.GetString(8) : null
    };

    /// <summary>
    /// id is the primary key, so at most one row matches. No row gives null.
    /// </summary>
    public async Task<Profile?> GetProfileAsync(Guid id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = $"SELECT {ProfileColumns} FROM profiles WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? MapProfile(reader) : null;
    }

    /// <summary>
    /// Sorted by full_name with SQLite's default BINARY collation, so names are compared by code
    /// point and every uppercase initial sorts before any lowercase one.
    /// </summary>
    public async Task<List<Profile>> GetAllProfilesLocalAsync()
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = $"SELECT {ProfileColumns} FROM profiles ORDER BY full_name";
        var result = new List<Profile>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(MapProfile(reader));
        }
        return result;
    }

    /// <summary>
    /// isSynced false stores 0 in is_synced to mark the row as a local change; the default true
    /// stores 1. The two paraf flags are stored as 1 or 0 and read back as true only for 1. Because
    /// of INSERT OR REPLACE, the whole row is replaced by id.
    /// </summary>
    public async Task SaveMonitoringRecordAsync(MonitoringRecord record, bool isSynced = true)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO monitoring_records (id, student_id, class_room_id, academic_year_id, type, week_number, month, year, notes, noted_by, paraf_teacher, paraf_parent, created_at, updated_at, is_synced)
            VALUES ($id, $student_id, $class_room_id, $academic_year_id, $type, $week_number, $month, $year, $notes, $noted_by, $paraf_teacher, $paraf_parent, $created_at, $updated_at, $is_synced)
        ";
        command.Parameters.AddWithValue("$id", record.Id.ToString());
        command.Parameters.AddWithValue("$student_id", record.StudentId.ToString());
        command.Parameters.AddWithValue("$class_room_id", record.ClassRoomId.ToString());
        command.Parameters.AddWithValue("$academic_year_id", record.AcademicYearId.ToString());
        command.Parameters.AddWithValue("$type", record.Type.ToString());
        command.Parameters.AddWithValue("$week_number", record.WeekNumber);
        command.Parameters.AddWithValue("$month", record.Month);
        command.Parameters.AddWithValue("$year", record.Year);
        command.Parameters.AddWithValue("$notes", (object?)record.Notes ?? DBNull.Value);
        // NotedBy?.ToString() yields a string or null. The object cast lets ?? substitute
        // DBNull.Value.
        command.Parameters.AddWithValue("$noted_by", record.NotedBy?.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$paraf_teacher", record.ParafTeacher ? 1 : 0);
        command.Parameters.AddWithValue("$paraf_parent", record.ParafParent ? 1 : 0);
        command.Parameters.AddWithValue("$created_at", record.CreatedAt.ToString("o"));
        command.Parameters.AddWithValue("$updated_at", record.UpdatedAt.ToString("o"));
        command.Parameters.AddWithValue("$is_synced", isSynced ? 1 : 0);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A string payload is stored verbatim, so callers can queue JSON they built themselves; any
    /// other object is serialized with ColumnOnlySettings. New rows start with attempts 0 and
    /// synced_at NULL, which puts them in GetPendingAsync and PendingCountAsync. status and
    /// dirty_primary_key are left NULL.
    /// </summary>
    public async Task EnqueueAsync(string table, string operation, object payload)
    {
        var json = payload as string ?? JsonConvert.SerializeObject(payload, ColumnOnlySettings);
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT INTO sync_queue (table_name, operation, payload, created_at, owner_id)
            VALUES ($t, $o, $p, $c, $owner)";
        // owner_id is NULL when QueueOwner is unset or returns null.
        command.Parameters.AddWithValue("$owner", (object?)QueueOwner?.Invoke()?.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$t", table);
        command.Parameters.AddWithValue("$o", operation);
        command.Parameters.AddWithValue("$p", json);
        command.Parameters.AddWithValue("$c", DateTime.UtcNow.ToString("o"));
        await command.ExecuteNonQueryAsync();
        // Fired only after the insert finishes; if the insert throws, no event is raised.
        QueueChanged?.Invoke();
    }

    /// <summary>
    /// Returns the oldest unsynced items first by their autoincrement id, at most 100 per call.
    /// With 250 pending rows, a call returns the 100 lowest ids, and the next call returns later
    /// ones only after earlier rows are marked synced. Rows that failed before are returned again
    /// whatever their attempts count, and rows of every owner are included.
    /// </summary>
    public async Task<List<SyncQueueItem>> GetPendingAsync()
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT id, table_name, operation, payload, attempts, owner_id FROM sync_queue
            WHERE synced_at IS NULL ORDER BY id LIMIT 100";
        var result = new List<SyncQueueItem>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new SyncQueueItem
            {
                Id = reader.GetInt64(0),
                Table = reader.GetString(1),
                Operation = reader.GetString(2),
                Payload = reader.GetString(3),
                Attempts = reader.GetInt32(4),
                OwnerId = reader.IsDBNull(5) ? null : reader.GetString(5)
            });
        }
        return result;
    }

    /// <summary>
    /// Stamps synced_at with the current UTC time instead of deleting the row. That removes it from
    /// GetPendingAsync and PendingCountAsync but keeps it in the table. An unknown id updates
    /// nothing.
    /// </summary>
    public async Task MarkSyncedAsync(long id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE sync_queue SET synced_at = $now WHERE id = $id";
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Adds one to attempts and overwrites last_error with the latest message. synced_at is left
    /// untouched, so the item stays pending and the next GetPendingAsync returns it again; an item
    /// at attempts 2 comes back with Attempts 3.
    /// </summary>
    public async Task MarkFailedAsync(long id, string error)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE sync_queue SET attempts = attempts + 1, last_error = $err WHERE id = $id";
        command.Parameters.AddWithValue("$err", error);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// SQLite returns COUNT(*) as a 64-bit integer, which the pattern unboxes before narrowing to
    /// int; any other result gives 0. The count covers all pending rows, not the 100-row page or a
    /// single owner.
    /// </summary>
    public async Task<int> PendingCountAsync()
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sync_queue WHERE synced_at IS NULL";
        var result = await command.ExecuteScalarAsync();
        return result is long count ? (int)count : 0;
    }

    /// <summary>
    /// Each save draws a new 16-byte random salt and derives a 32-byte PBKDF2 key with HMAC-SHA256
    /// and 100,000 iterations. Only the derived key and the salt are written, both as base64. One
    /// row is kept per lowercased email, so the latest save wins and its cached_at restarts the
    /// 30-day window that TryOfflineLoginAsync checks.
    /// </summary>
    public async Task SaveAuthCacheAsync(string email, Guid profileId, string password)
    {
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password, salt, 100000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO auth_cache (email, profile_id, password_hash, salt, cached_at)
            VALUES ($email, $pid, $hash, $salt, $now)";
        // The key is lowercased here but not trimmed.
        command.Parameters.AddWithValue("$email", email.ToLowerInvariant());
        command.Parameters.AddWithValue("$pid", profileId.ToString());
        command.Parameters.AddWithValue("$hash", Convert.ToBase64String(hash));
        command.Parameters.AddWithValue("$salt", Convert.ToBase64String(salt));
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the cached profile only when a row exists for the trimmed, lowercased email, the row
    /// is at most 30 days old, and the derived key matches. The salt, iteration count, hash
    /// algorithm and output length must stay identical to SaveAuthCacheAsync, or no stored password
    /// can ever match. A match still returns null if the profile row itself is not cached.
    /// </summary>
    public async Task<Profile?> TryOfflineLoginAsync(string email, string password)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT profile_id, password_hash, salt, cached_at FROM auth_cache WHERE email = $email";
        command.Parameters.AddWithValue("$email", email.Trim().ToLowerInvariant());
        // The four values are copied out so the reader is closed before the key derivation and the
        // second connection that GetProfileAsync opens.
        string? profileId = null, storedHash = null, saltBase64 = null, cachedAt = null;
        using (var reader = await command.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                profileId = reader.GetString(0);
                storedHash = reader.GetString(1);
                saltBase64 = reader.GetString(2);
                cachedAt = reader.GetString(3);
            }
        }
        if (profileId is null || storedHash is null || saltBase64 is null || cachedAt is null) return null;
        // cached_at was written as UTC round-trip text, and ToUniversalTime yields that instant. A
        // row cached 31 days ago exceeds 30 days and returns null; one cached 29 days ago goes on
        // to the password check.
        if (DateTime.UtcNow - DateTime.Parse(cachedAt).ToUniversalTime() > TimeSpan.FromDays(30)) return null;

        var salt = Convert.FromBase64String(saltBase64);
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password, salt, 100000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        var stored = Convert.FromBase64String(storedHash);
        // FixedTimeEquals takes the same time wherever the arrays first differ, and returns false
        // when their lengths differ.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash, stored)) return null;

        // Guid.Parse throws if the stored profile_id is not a GUID.
        return await GetProfileAsync(Guid.Parse(profileId));
    }

    /// <summary>
    /// Simpan refresh_token Supabase untuk offline session (hanya di mesin ini).
    /// </summary>
    public async Task SaveSessionAsync(string email, string refreshToken)
    {
        // A blank email or token returns without writing anything.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(refreshToken)) return;
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO session_cache (email, refresh_token, saved_at)
            VALUES ($email, $rt, $now)";
        // One refresh token is kept per lowercased email; saving again replaces it and refreshes
        // saved_at.
        command.Parameters.AddWithValue("$email", email.ToLowerInvariant());
        command.Parameters.AddWithValue("$rt", refreshToken);
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Kembalikan (email, refresh_token) untuk startup offline, atau null kalau belum ada.
    /// </summary>
    public async Task<(string email, string refreshToken)?> GetSessionAsync(string? email = null)
    {
        // Without an email, the newest row by saved_at wins; the values are UTC round-trip text,
        // so sorting the strings sorts by time. With an email, only an exact match on the
        // lowercased address counts. No row gives null.
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(email))
        {
            command.CommandText = "SELECT email, refresh_token FROM session_cache ORDER BY saved_at DESC LIMIT 1";
        }
        else
        {
            command.CommandText = "SELECT email, refresh_token FROM session_cache WHERE email = $email";
            command.Parameters.AddWithValue("$email", email.ToLowerInvariant());
        }
        using var reader = await command.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return (reader.GetString(0), reader.GetString(1));
        }
        return null;
    }

    /// <summary>
    /// A null or blank email deletes every cached session; otherwise only that address's row goes.
    /// auth_cache is not touched, so an offline password login still works after this call.
    /// </summary>
    public async Task ClearSessionAsync(string? email = null)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = string.IsNullOrWhiteSpace(email)
            ? "DELETE FROM session_cache"
            : "DELETE FROM session_cache WHERE email = $email";
        if (!string.IsNullOrWhiteSpace(email))
        {
            command.Parameters.AddWithValue("$email", email.ToLowerInvariant());
        }
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A generic store holding one JSON document per (table, id). Strings are stored as given, and
    /// other objects are serialized with Newtonsoft's default settings, not ColumnOnlySettings.
    /// Each save replaces the document and resets updated_at to now.
    /// </summary>
    public async Task SaveMirrorRowAsync(string table, string id, object entity)
    {
        var json = entity as string ?? JsonConvert.SerializeObject(entity);
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO mirror_rows (table_name, id, json, updated_at)
            VALUES ($t, $id, $json, $now)";
        command.Parameters.AddWithValue("$t", table);
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$json", json);
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes one document. A missing pair deletes nothing.
    /// </summary>
    public async Task DeleteMirrorRowAsync(string table, string id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM mirror_rows WHERE table_name = $t AND id = $id";
        command.Parameters.AddWithValue("$t", table);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns one table's documents in order of their last write, oldest first. A document that
    /// fails to deserialize into T is logged and skipped, so one bad row never empties the list. A
    /// stored JSON null deserializes to null and is skipped too. Newtonsoft's reader and
    /// serialization errors both derive from JsonException, so both are caught.
    /// </summary>
    public async Task<List<T>> GetMirrorRowsAsync<T>(string table) where T : class
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM mirror_rows WHERE table_name = $t ORDER BY updated_at";
        command.Parameters.AddWithValue("$t", table);
        var result = new List<T>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            try
            {
                var item = JsonConvert.DeserializeObject<T>(reader.GetString(0));
                if (item != null) result.Add(item);
            }
            catch (JsonException ex)
            {
                Log.Warning(ex, "Baris mirror {Table} gagal dibaca", table);
            }
        }
        return result;
    }

    /// <summary>
    /// ExecuteScalarAsync yields null when no row matches, which fails the string pattern and
    /// returns null. Unreadable JSON is logged and also returns null, so callers cannot tell a
    /// missing row from a bad one.
    /// </summary>
    public async Task<T?> GetMirrorRowAsync<T>(string table, string id) where T : class
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM mirror_rows WHERE table_name = $t AND id = $id";
        command.Parameters.AddWithValue("$t", table);
        command.Parameters.AddWithValue("$id", id);
        if (await command.ExecuteScalarAsync() is not string json) return null;
        try
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (JsonException ex)
        {
            Log.Warning(ex, "Baris mirror {Table}/{Id} gagal dibaca", table, id);
            return null;
        }
    }

    // ============ CRUD untuk sinkronisasi ============

    public async Task DeleteProfileLocalAsync(Guid id)
    {
        // Removes only the profile row. Class membership rows for the student remain and appear
        // with a null Student in GetClassMembersLocalAsync.
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM profiles WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A read-modify-write through GetProfileAsync and SaveProfileAsync, each on its own
    /// connection. Email, avatar and created_at keep their stored values. A missing profile makes
    /// the call return quietly. Role text is parsed ignoring case, and unknown text throws before
    /// anything is saved. UpdatedAt becomes the current UTC time.
    /// </summary>
    public async Task ApplyProfileEditLocalAsync(Guid id, string fullName, string? phone, string? nisn, string role)
    {
        var profile = await GetProfileAsync(id);
        if (profile is null) return;
        profile.FullName = fullName;
        profile.Phone = phone;
        profile.Nisn = nisn;
        profile.Role = Enum.Parse<UserRole>(role, ignoreCase: true);
        profile.UpdatedAt = DateTime.UtcNow;
        await SaveProfileAsync(profile);
    }

    /// <summary>
    /// Removes only the class row. Its members and monitoring records remain;
    /// GetClassRoomsByStudentLocalAsync's inner join then skips the class, while
    /// GetClassMembersLocalAsync still lists members by its id.
    /// </summary>
    public async Task DeleteClassRoomLocalAsync(Guid id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM class_rooms WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The seven day columns hold nullable integers, so an unset day is stored as NULL and read
    /// back as null, distinct from 0. The row is replaced whole by id, and isSynced works as in
    /// SaveMonitoringRecordAsync.
    /// </summary>
    public async Task SaveMonitoringEntryAsync(MonitoringEntry entry, bool isSynced = true)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO monitoring_entries (id, monitoring_record_id, indicator_id, senin, selasa, rabu, kamis, jumat, sabtu, ahad, created_at, updated_at, is_synced)
            VALUES ($id, $rid, $iid, $senin, $selasa, $rabu, $kamis, $jumat, $sabtu, $ahad, $created_at, $updated_at, $is_synced)";
        command.Parameters.AddWithValue("$id", entry.Id.ToString());
        command.Parameters.AddWithValue("$rid", entry.MonitoringRecordId.ToString());
        command.Parameters.AddWithValue("$iid", entry.IndicatorId.ToString());
        command.Parameters.AddWithValue("$senin", (object?)entry.Senin ?? DBNull.Value);
        command.Parameters.AddWithValue("$selasa", (object?)entry.Selasa ?? DBNull.Value);
        command.Parameters.AddWithValue("$rabu", (object?)entry.Rabu ?? DBNull.Value);
        command.Parameters.AddWithValue("$kamis", (object?)entry.Kamis ?? DBNull.Value);
        command.Parameters.AddWithValue("$jumat", (object?)entry.Jumat ?? DBNull.Value);
        command.Parameters.AddWithValue("$sabtu", (object?)entry.Sabtu ?? DBNull.Value);
        command.Parameters.AddWithValue("$ahad", (object?)entry.Ahad ?? DBNull.Value);
        command.Parameters.AddWithValue("$created_at", entry.CreatedAt.ToString("o"));
        command.Parameters.AddWithValue("$updated_at", entry.UpdatedAt.ToString("o"));
        command.Parameters.AddWithValue("$is_synced", isSynced ? 1 : 0);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// class_room_id may be NULL, which the migration above permits. Nullable ids and dates become
    /// NULL, and every other value is written as given.
    /// </summary>
    public async Task SaveAssessmentLocalAsync(Assessment a, bool isSynced = true)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO assessments (id, teacher_id, class_room_id, academic_year_id, title, description, subject, duration_minutes, passing_score, is_active, starts_at, ends_at, assessment_type, semester_id, created_at, updated_at, is_synced)
            VALUES ($id, $tid, $cid, $ayid, $title, $desc, $subj, $dur, $pass, $active, $starts, $ends, $type, $sem, $created_at, $updated_at, $is_synced)";
        command.Parameters.AddWithValue("$id", a.Id.ToString());
        command.Parameters.AddWithValue("$tid", a.TeacherId.ToString());
        command.Parameters.AddWithValue("$cid", (object?)a.ClassRoomId?.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$ayid", (object?)a.AcademicYearId?.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$title", a.Title);
        command.Parameters.AddWithValue("$desc", (object?)a.Description ?? DBNull.Value);
        command.Parameters.AddWithValue("$subj", (object?)a.Subject ?? DBNull.Value);
        command.Parameters.AddWithValue("$dur", (object?)a.DurationMinutes ?? DBNull.Value);
        // A fractional score such as 72.5 stays REAL in this INTEGER-affinity column, while a
        // whole score such as 75 is stored as an integer; both read back through GetDouble.
        command.Parameters.AddWithValue("$pass", (object?)a.PassingScore ?? DBNull.Value);
        command.Parameters.AddWithValue("$active", a.IsActive ? 1 : 0);
        command.Parameters.AddWithValue("$starts", a.StartsAt?.ToString("o") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$ends", a.EndsAt?.ToString("o") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$type", a.AssessmentType);
        command.Parameters.AddWithValue("$sem", a.SemesterId?.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$created_at", a.CreatedAt.ToString("o"));
        command.Parameters.AddWithValue("$updated_at", a.UpdatedAt.ToString("o"));
        command.Parameters.AddWithValue("$is_synced", isSynced ? 1 : 0);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The three list-valued fields are stored as JSON text with default Newtonsoft settings. A
    /// null list becomes NULL, and an empty list becomes "[]", which reads back as an empty list
    /// rather than null.
    /// </summary>
    public async Task SaveQuestionLocalAsync(AssessmentQuestion q, bool isSynced = true)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO assessment_questions (id, assessment_id, question, question_type, option_a, option_b, option_c, option_d, option_a_image, option_b_image, option_c_image, option_d_image, correct_answer, correct_answers, pairs, statements, score, sort_order, image_url, custom_instruction, stimulus_id, created_at, updated_at, is_synced)
            VALUES ($id, $aid, $q, $qt, $oa, $ob, $oc, $od, $oai, $obi, $oci, $odi, $ca, $cas, $pairs, $stmts, $score, $sort, $img, $ci, $stim, $created_at, $updated_at, $is_synced)";
        command.Parameters.AddWithValue("$id", q.Id.ToString());
        command.Parameters.AddWithValue("$aid", q.AssessmentId.ToString());
        command.Parameters.AddWithValue("$q", q.Question);
        command.Parameters.AddWithValue("$qt", q.QuestionType);
        command.Parameters.AddWithValue("$oa", (object?)q.OptionA ?? DBNull.Value);
        command.Parameters.AddWithValue("$ob", (object?)q.OptionB ?? DBNull.Value);
        command.Parameters.AddWithValue("$oc", (object?)q.OptionC ?? DBNull.Value);
        command.Parameters.AddWithValue("$od", (object?)q.OptionD ?? DBNull.Value);
        command.Parameters.AddWithValue("$oai", (object?)q.OptionAImage ?? DBNull.Value);
        command.Parameters.AddWithValue("$obi", (object?)q.OptionBImage ?? DBNull.Value);
        command.Parameters.AddWithValue("$oci", (object?)q.OptionCImage ?? DBNull.Value);
        command.Parameters.AddWithValue("$odi", (object?)q.OptionDImage ?? DBNull.Value);
        command.Parameters.AddWithValue("$ca", (object?)q.CorrectAnswer ?? DBNull.Value);
        command.Parameters.AddWithValue("$cas", q.CorrectAnswers != null ? JsonConvert.SerializeObject(q.CorrectAnswers) : (object)DBNull.Value);
        command.Parameters.AddWithValue("$pairs", q.Pairs != null ? JsonConvert.SerializeObject(q.Pairs) : (object)DBNull.Value);
        command.Parameters.AddWithValue("$stmts", q.Statements != null ? JsonConvert.SerializeObject(q.Statements) : (object)DBNull.Value);
        command.Parameters.AddWithValue("$score", q.Score);
        command.Parameters.AddWithValue("$sort", q.SortOrder);
        command.Parameters.AddWithValue("$img", (object?)q.ImageUrl ?? DBNull.Value);
        command.Parameters.AddWithValue("$ci", (object?)q.CustomInstruction ?? DBNull.Value);
        command.Parameters.AddWithValue("$stim", (object?)q.StimulusId?.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$created_at", q.CreatedAt.ToString("o"));
        command.Parameters.AddWithValue("$updated_at", q.UpdatedAt.ToString("o"));
        command.Parameters.AddWithValue("$is_synced", isSynced ? 1 : 0);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// This table has no is_synced column. The upsert replaces the whole row by id.
    /// </summary>
    public async Task SaveClassRoomLocalAsync(ClassRoom c)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO class_rooms (id, school_id, academic_year_id, name, grade_level, homeroom_teacher_id, assistant_teacher_id, created_at)
            VALUES ($id, $sid, $ayid, $name, $grade, $ht, $at, $created_at)";
        command.Parameters.AddWithValue("$id", c.Id.ToString());
        command.Parameters.AddWithValue("$sid", c.SchoolId.ToString());
        command.Parameters.AddWithValue("$ayid", c.AcademicYearId.ToString());
        command.Parameters.AddWithValue("$name", c.Name);
        command.Parameters.AddWithValue("$grade", (object?)c.GradeLevel ?? DBNull.Value);
        command.Parameters.AddWithValue("$ht", c.HomeroomTeacherId?.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$at", c.AssistantTeacherId?.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$created_at", c.CreatedAt.ToString("o"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// roll_number exists only through the migration in InitializeDatabase. A null roll number
    /// stays NULL, and GetClassMembersLocalAsync sorts such rows last.
    /// </summary>
    public async Task SaveClassMemberLocalAsync(ClassMember m)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO class_members (id, class_room_id, student_id, created_at, roll_number)
            VALUES ($id, $cid, $sid, $created_at, $roll_number)";
        command.Parameters.AddWithValue("$id", m.Id.ToString());
        command.Parameters.AddWithValue("$cid", m.ClassRoomId.ToString());
        command.Parameters.AddWithValue("$sid", m.StudentId.ToString());
        command.Parameters.AddWithValue("$created_at", m.CreatedAt.ToString("o"));
        command.Parameters.AddWithValue("$roll_number", (object?)m.RollNumber ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// type is stored as the enum name. GetIndicatorsLocalAsync matches it with type.ToString()
    /// under SQLite's case-sensitive =, so the stored text has to be written by this method or
    /// match it exactly.
    /// </summary>
    public async Task SaveIndicatorLocalAsync(MonitoringIndicator i)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO monitoring_indicators (id, type, name, sort_order, is_active, created_at)
            VALUES ($id, $type, $name, $sort, $active, $created_at)";
        command.Parameters.AddWithValue("$id", i.Id.ToString());
        command.Parameters.AddWithValue("$type", i.Type.ToString());
        command.Parameters.AddWithValue("$name", i.Name);
        command.Parameters.AddWithValue("$sort", i.SortOrder);
        command.Parameters.AddWithValue("$active", i.IsActive ? 1 : 0);
        command.Parameters.AddWithValue("$created_at", i.CreatedAt.ToString("o"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes only the assessment row. Its questions remain and GetQuestionsByAssessmentLocalAsync
    /// still returns them for the old id.
    /// </summary>
    public async Task DeleteAssessmentLocalAsync(Guid id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM assessments WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteQuestionLocalAsync(Guid id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM assessment_questions WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// RoundtripKind keeps the kind the "o" format wrote: a value ending in Z parses as Utc, one
    /// with an offset as Local, and one with neither as Unspecified.
    /// </summary>
    private static DateTime ParseDate(string value) => DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);

    /// <summary>
    /// A week, month or year of zero or less drops that filter. For example, week 0, month 3 and
    /// year 0 yield WHERE class_room_id = $cid AND month = $month. The filter text is assembled
    /// from fixed fragments, with values always bound as parameters. There is no ORDER BY, and
    /// is_synced is not read back.
    /// </summary>
    public async Task<List<MonitoringRecord>> GetMonitoringRecordsLocalAsync(Guid classRoomId, int week, int month, int year)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        string filter = "WHERE class_room_id = $cid";
        if (week > 0) filter += " AND week_number = $week";
        if (month > 0) filter += " AND month = $month";
        if (year > 0) filter += " AND year = $year";
        command.CommandText = $@"
            SELECT id, student_id, class_room_id, academic_year_id, type, week_number, month, year, notes, noted_by, paraf_teacher, paraf_parent, created_at, updated_at
            FROM monitoring_records
            {filter}";
        command.Parameters.AddWithValue("$cid", classRoomId.ToString());
        if (week > 0) command.Parameters.AddWithValue("$week", week);
        if (month > 0) command.Parameters.AddWithValue("$month", month);
        if (year > 0) command.Parameters.AddWithValue("$year", year);
        var result = new List<MonitoringRecord>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new MonitoringRecord
            {
                Id = Guid.Parse(reader.GetString(0)),
                StudentId = Guid.Parse(reader.GetString(1)),
                ClassRoomId = Guid.Parse(reader.GetString(2)),
                AcademicYearId = Guid.Parse(reader.GetString(3)),
                Type = Enum.Parse<MonitoringType>(reader.GetString(4), true),
                WeekNumber = reader.GetInt32(5),
                Month = reader.GetInt32(6),
                Year = reader.GetInt32(7),
                Notes = reader.IsDBNull(8) ? null : reader.GetString(8),
                NotedBy = reader.IsDBNull(9) ? null : Guid.Parse(reader.GetString(9)),
                ParafTeacher = !reader.IsDBNull(10) && reader.GetInt32(10) == 1,
                ParafParent = !reader.IsDBNull(11) && reader.GetInt32(11) == 1,
                CreatedAt = ParseDate(reader.GetString(12)),
                UpdatedAt = ParseDate(reader.GetString(13))
            });
        }
        return result;
    }

    /// <summary>
    /// Returns every entry of one record in no defined order.
    /// </summary>
    public async Task<List<MonitoringEntry>> GetMonitoringEntriesLocalAsync(Guid recordId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT id, monitoring_record_id, indicator_id, senin, selasa, rabu, kamis, jumat, sabtu, ahad, created_at, updated_at
            FROM monitoring_entries WHERE monitoring_record_id = $rid";
        command.Parameters.AddWithValue("$rid", recordId.ToString());
        var result = new List<MonitoringEntry>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new MonitoringEntry
            {
                Id = Guid.Parse(reader.GetString(0)),
                MonitoringRecordId = Guid.Parse(reader.GetString(1)),
                IndicatorId = Guid.Parse(reader.GetString(2)),
                Senin = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                Selasa = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                Rabu = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                Kamis = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                Jumat = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                Sabtu = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                Ahad = reader.IsDBNull(9) ? null : reader.GetInt32(9),
                CreatedAt = ParseDate(reader.GetString(10)),
                UpdatedAt = ParseDate(reader.GetString(11))
            });
        }
        return result;
    }

    /// <summary>
    /// Inactive indicators are included; IsActive tells them apart. Rows are sorted by sort_order.
    /// </summary>
    public async Task<List<MonitoringIndicator>> GetIndicatorsLocalAsync(MonitoringType type)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT id, type, name, sort_order, is_active, created_at FROM monitoring_indicators
            WHERE type = $type ORDER BY sort_order";
        command.Parameters.AddWithValue("$type", type.ToString());
        var result = new List<MonitoringIndicator>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new MonitoringIndicator
            {
                Id = Guid.Parse(reader.GetString(0)),
                Type = Enum.Parse<MonitoringType>(reader.GetString(1), true),
                Name = reader.GetString(2),
                SortOrder = reader.GetInt32(3),
                IsActive = !reader.IsDBNull(4) && reader.GetInt32(4) == 1,
                CreatedAt = ParseDate(reader.GetString(5))
            });
        }
        return result;
    }

    /// <summary>
    /// Both wrappers share one query; a null teacher id lists assessments of every teacher.
    /// </summary>
    public Task<List<Assessment>> GetAssessmentsByTeacherLocalAsync(Guid teacherId) => GetAssessmentsLocalAsync(teacherId);
    public Task<List<Assessment>> GetAllAssessmentsLocalAsync() => GetAssessmentsLocalAsync(null);

    /// <summary>
    /// The trailing space in the WHERE fragment keeps it apart from ORDER BY when the fragment is
    /// used. Newest first by created_at text, which sorts chronologically for UTC round-trip
    /// values. A NULL assessment_type reads as "ulangan_harian".
    /// </summary>
    private async Task<List<Assessment>> GetAssessmentsLocalAsync(Guid? teacherId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        string where = teacherId.HasValue ? "WHERE teacher_id = $tid " : "";
        command.CommandText = $@"
            SELECT id, teacher_id, class_room_id, academic_year_id, title, description, subject, duration_minutes, passing_score, is_active, starts_at, ends_at, assessment_type, semester_id, created_at, updated_at
            FROM assessments {where}ORDER BY created_at DESC";
        if (teacherId.HasValue) command.Parameters.AddWithValue("$tid", teacherId.Value.ToString());
        var result = new List<Assessment>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new Assessment
            {
                Id = Guid.Parse(reader.GetString(0)),
                TeacherId = Guid.Parse(reader.GetString(1)),
                ClassRoomId = reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
                AcademicYearId = reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3)),
                Title = reader.GetString(4),
                Description = reader.IsDBNull(5) ? null : reader.GetString(5),
                Subject = reader.IsDBNull(6) ? null : reader.GetString(6),
                DurationMinutes = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                PassingScore = reader.IsDBNull(8) ? null : reader.GetDouble(8),
                IsActive = !reader.IsDBNull(9) && reader.GetInt32(9) == 1,
                StartsAt = reader.IsDBNull(10) ? null : ParseDate(reader.GetString(10)),
                EndsAt = reader.IsDBNull(11) ? null : ParseDate(reader.GetString(11)),
                AssessmentType = reader.IsDBNull(12) ? "ulangan_harian" : reader.GetString(12),
                SemesterId = reader.IsDBNull(13) ? null : Guid.Parse(reader.GetString(13)),
                CreatedAt = ParseDate(reader.GetString(14)),
                UpdatedAt = ParseDate(reader.GetString(15))
            });
        }
        return result;
    }

    /// <summary>
    /// The SELECT lists the four option image columns last, at indexes 19 to 22, unlike the table
    /// order, so the reader indexes below follow this list. A NULL score reads as 1, a NULL
    /// sort_order as 0, and a NULL question_type as "pilihan_ganda". JSON errors in the list
    /// columns are not caught here, so one malformed row makes the whole call throw.
    /// </summary>
    public async Task<List<AssessmentQuestion>> GetQuestionsByAssessmentLocalAsync(Guid assessmentId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT id, assessment_id, question, question_type, option_a, option_b, option_c, option_d, correct_answer, correct_answers, pairs, statements, score, sort_order, image_url, custom_instruction, stimulus_id, created_at, updated_at, option_a_image, option_b_image, option_c_image, option_d_image
            FROM assessment_questions WHERE assessment_id = $aid ORDER BY sort_order";
        command.Parameters.AddWithValue("$aid", assessmentId.ToString());
        var result = new List<AssessmentQuestion>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new AssessmentQuestion
            {
                Id = Guid.Parse(reader.GetString(0)),
                AssessmentId = Guid.Parse(reader.GetString(1)),
                Question = reader.GetString(2),
                QuestionType = reader.IsDBNull(3) ? "pilihan_ganda" : reader.GetString(3),
                OptionA = reader.IsDBNull(4) ? null : reader.GetString(4),
                OptionB = reader.IsDBNull(5) ? null : reader.GetString(5),
                OptionC = reader.IsDBNull(6) ? null : reader.GetString(6),
                OptionD = reader.IsDBNull(7) ? null : reader.GetString(7),
                CorrectAnswer = reader.IsDBNull(8) ? null : reader.GetString(8),
                CorrectAnswers = reader.IsDBNull(9) ? null : JsonConvert.DeserializeObject<List<string>>(reader.GetString(9)),
                Pairs = reader.IsDBNull(10) ? null : JsonConvert.DeserializeObject<List<MatchPair>>(reader.GetString(10)),
                Statements = reader.IsDBNull(11) ? null : JsonConvert.DeserializeObject<List<TfStatement>>(reader.GetString(11)),
                Score = reader.IsDBNull(12) ? 1 : reader.GetDouble(12),
                SortOrder = reader.IsDBNull(13) ? 0 : reader.GetInt32(13),
                ImageUrl = reader.IsDBNull(14) ? null : reader.GetString(14),
                CustomInstruction = reader.IsDBNull(15) ? null : reader.GetString(15),
                StimulusId = reader.IsDBNull(16) ? null : Guid.Parse(reader.GetString(16)),
                CreatedAt = ParseDate(reader.GetString(17)),
                UpdatedAt = ParseDate(reader.GetString(18)),
                OptionAImage = reader.IsDBNull(19) ? null : reader.GetString(19),
                OptionBImage = reader.IsDBNull(20) ? null : reader.GetString(20),
                OptionCImage = reader.IsDBNull(21) ? null : reader.GetString(21),
                OptionDImage = reader.IsDBNull(22) ? null : reader.GetString(22)
            });
        }
        return result;
    }

    /// <summary>
    /// $tid is bound once and used twice. A class where the teacher is both homeroom and assistant
    /// is still one row, so it appears once.
    /// </summary>
    public async Task<List<ClassRoom>> GetClassRoomsForTeacherLocalAsync(Guid teacherId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT id, school_id, academic_year_id, name, grade_level, homeroom_teacher_id, assistant_teacher_id, created_at
            FROM class_rooms WHERE homeroom_teacher_id = $tid OR assistant_teacher_id = $tid ORDER BY name";
        command.Parameters.AddWithValue("$tid", teacherId.ToString());
        var result = new List<ClassRoom>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new ClassRoom
            {
                Id = Guid.Parse(reader.GetString(0)),
                SchoolId = Guid.Parse(reader.GetString(1)),
                AcademicYearId = Guid.Parse(reader.GetString(2)),
                Name = reader.GetString(3),
                GradeLevel = reader.IsDBNull(4) ? null : reader.GetString(4),
                HomeroomTeacherId = reader.IsDBNull(5) ? null : Guid.Parse(reader.GetString(5)),
                AssistantTeacherId = reader.IsDBNull(6) ? null : Guid.Parse(reader.GetString(6)),
                CreatedAt = ParseDate(reader.GetString(7))
            });
        }
        return result;
    }

    /// <summary>
    /// The LEFT JOIN keeps members whose profile is not cached; for them full_name at index 4 is
    /// NULL and Student stays null. COALESCE maps a NULL roll number to int.MaxValue so those
    /// members sort after numbered ones, with ties broken by created_at, then id. Roll numbers 2,
    /// NULL and 1 come out as 1, 2, NULL.
    /// </summary>
    public async Task<List<ClassMember>> GetClassMembersLocalAsync(Guid classRoomId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT cm.id, cm.class_room_id, cm.student_id, cm.created_at, p.full_name, p.role, p.phone, p.nisn, cm.roll_number
            FROM class_members cm LEFT JOIN profiles p ON p.id = cm.student_id
            WHERE cm.class_room_id = $cid ORDER BY COALESCE(cm.roll_number, 2147483647), cm.created_at, cm.id";
        command.Parameters.AddWithValue("$cid", classRoomId.ToString());
        var result = new List<ClassMember>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var member = new ClassMember
            {
                Id = Guid.Parse(reader.GetString(0)),
                ClassRoomId = Guid.Parse(reader.GetString(1)),
                StudentId = Guid.Parse(reader.GetString(2)),
                CreatedAt = ParseDate(reader.GetString(3)),
                RollNumber = reader.IsDBNull(8) ? null : reader.GetInt32(8)
            };
            if (!reader.IsDBNull(4))
            {
                // A partial profile: email, avatar and both dates keep their defaults because the
                // join selects only these columns.
                member.Student = new Profile
                {
                    Id = member.StudentId,
                    FullName = reader.GetString(4),
                    Role = Enum.Parse<UserRole>(reader.GetString(5), true),
                    Phone = reader.IsDBNull(6) ? null : reader.GetString(6),
                    Nisn = reader.IsDBNull(7) ? null : reader.GetString(7)
                };
            }
            result.Add(member);
        }
        return result;
    }

    /// <summary>
    /// The inner join drops memberships whose class row is not cached. Each remaining membership
    /// row yields one class.
    /// </summary>
    public async Task<List<ClassRoom>> GetClassRoomsByStudentLocalAsync(Guid studentId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT cr.id, cr.school_id, cr.academic_year_id, cr.name, cr.grade_level, cr.homeroom_teacher_id, cr.assistant_teacher_id, cr.created_at
            FROM class_members cm
            JOIN class_rooms cr ON cr.id = cm.class_room_id
            WHERE cm.student_id = $sid
            ORDER BY cr.name";
        command.Parameters.AddWithValue("$sid", studentId.ToString());
        var result = new List<ClassRoom>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new ClassRoom
            {
                Id = Guid.Parse(reader.GetString(0)),
                SchoolId = Guid.Parse(reader.GetString(1)),
                AcademicYearId = Guid.Parse(reader.GetString(2)),
                Name = reader.GetString(3),
                GradeLevel = reader.IsDBNull(4) ? null : reader.GetString(4),
                HomeroomTeacherId = reader.IsDBNull(5) ? null : Guid.Parse(reader.GetString(5)),
                AssistantTeacherId = reader.IsDBNull(6) ? null : Guid.Parse(reader.GetString(6)),
                CreatedAt = ParseDate(reader.GetString(7))
            });
        }
        return result;
    }

    /// <summary>
    /// Returns every cached class sorted by name.
    /// </summary>
    public async Task<List<ClassRoom>> GetAllClassRoomsLocalAsync()
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT id, school_id, academic_year_id, name, grade_level, homeroom_teacher_id, assistant_teacher_id, created_at
            FROM class_rooms ORDER BY name";
        var result = new List<ClassRoom>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new ClassRoom
            {
                Id = Guid.Parse(reader.GetString(0)),
                SchoolId = Guid.Parse(reader.GetString(1)),
                AcademicYearId = Guid.Parse(reader.GetString(2)),
                Name = reader.GetString(3),
                GradeLevel = reader.IsDBNull(4) ? null : reader.GetString(4),
                HomeroomTeacherId = reader.IsDBNull(5) ? null : Guid.Parse(reader.GetString(5)),
                AssistantTeacherId = reader.IsDBNull(6) ? null : Guid.Parse(reader.GetString(6)),
                CreatedAt = ParseDate(reader.GetString(7))
            });
        }
        return result;
    }

    /// <summary>
    /// Matches the stored text against the exact enum name; there is no ORDER BY.
    /// </summary>
    public async Task<List<Profile>> GetProfilesByRoleLocalAsync(UserRole role)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = $"SELECT {ProfileColumns} FROM profiles WHERE role = $role";
        command.Parameters.AddWithValue("$role", role.ToString());
        var result = new List<Profile>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(MapProfile(reader));
        }
        return result;
    }
    /// <summary>
    /// Jaga konsistensi snapshot offline dengan periode sekolah aktif.
    /// Perubahan periode membuat cadangan isi cache SEBELUM mengosongkan tabel mirror/queue.
    /// </summary>
    public async Task<bool> ApplySchoolPeriodAsync(string epoch, bool hasArchives)
    {
        // The epoch must parse as a GUID, otherwise the call throws before any database work.
        if (!Guid.TryParse(epoch, out _)) throw new ArgumentException("Identitas periode tidak valid.", nameof(epoch));
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        using (var schema = connection.CreateCommand())
        {
            // The CHECK on id limits this table to a single row. It is created here, outside the
            // transaction below, rather than in InitializeDatabase.
            schema.CommandText = "CREATE TABLE IF NOT EXISTS school_period_cache (id INTEGER PRIMARY KEY CHECK(id=1), epoch TEXT NOT NULL)";
            await schema.ExecuteNonQueryAsync();
        }
        string? previous;
        using (var read = connection.CreateCommand())
        {
            read.CommandText = "SELECT epoch FROM school_period_cache WHERE id=1";
            previous = await read.ExecuteScalarAsync() as string;
        }
        // An unchanged epoch returns false and touches nothing else.
        if (previous == epoch) return false;
        // Data is cleared when an earlier epoch was recorded, or when hasArchives is set even if
        // none was. With no earlier epoch and hasArchives false, the call only records the epoch
        // and returns false. Going from one recorded epoch to another backs up, clears and returns
        // true.
        var changed = previous != null || hasArchives;
        if (changed)
        {
            var archiveDir = Path.Combine(DataRoot, "period-archives");
            Directory.CreateDirectory(archiveDir);
            // The file name combines the UTC time to the millisecond with the previous epoch, or
            // "legacy" when none was recorded. Stored epochs passed the GUID check, so the name
            // holds only hex digits and hyphens.
            var backupPath = Path.Combine(archiveDir, $"offline-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{previous ?? "legacy"}.db");
            using var backup = new SqliteConnection($"Data Source={backupPath}");
            await backup.OpenAsync();
            // BackupDatabase copies the entire database into the new file before anything is
            // deleted, so the cleared rows can still be found in the archive.
            connection.BackupDatabase(backup);
        }
        // Archiving, every deletion and the epoch update commit together. If a statement throws
        // before Commit, disposing the transaction rolls it back and the old epoch stays, so a
        // later call repeats the work, including a new backup.
        using var transaction = connection.BeginTransaction();
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        if (changed)
        {
            // Builds "$p0,$p1,…" with one placeholder per name, 20 in all. The same bound list is
            // reused in all three IN clauses below.
            var inputParameters = string.Join(",", PeriodInputTables.Select((_, index) => "$p" + index));
            for (var i = 0; i < PeriodInputTables.Length; i++) update.Parameters.AddWithValue("$p" + i, PeriodInputTables[i]);
            update.Parameters.AddWithValue("$oldEpoch", previous ?? "legacy");
            // Copies pending queue rows of the listed tables into an archive table labelled with
            // the old epoch, then deletes them from the queue. It also deletes those tables'
            // mirror rows and empties monitoring_entries and monitoring_records completely.
            // archived_at comes from SQLite's datetime('now'), which is UTC text in "YYYY-MM-DD
            // HH:MM:SS" form rather than the round-trip format used elsewhere. Synced queue rows
            // and rows for other tables are left alone.
            update.CommandText = "CREATE TABLE IF NOT EXISTS period_queue_archives(source_id INTEGER,owner_id TEXT,table_name TEXT,operation TEXT,payload TEXT,created_at TEXT,period_epoch TEXT,archived_at TEXT); " +
                                 $"INSERT INTO period_queue_archives SELECT id,owner_id,table_name,operation,payload,created_at,$oldEpoch,datetime('now') FROM sync_queue WHERE synced_at IS NULL AND table_name IN ({inputParameters}); " +
                                 $"DELETE FROM sync_queue WHERE synced_at IS NULL AND table_name IN ({inputParameters}); DELETE FROM mirror_rows WHERE table_name IN ({inputParameters}); DELETE FROM monitoring_entries; DELETE FROM monitoring_records;";
            await update.ExecuteNonQueryAsync();
            // Clears the bound placeholders because the command is reused, so the upsert below
            // runs with only $epoch bound.
            update.Parameters.Clear();
        }
        // The ON CONFLICT upsert keeps the single row and overwrites its epoch.
        update.CommandText = "INSERT INTO school_period_cache(id,epoch) VALUES(1,$epoch) ON CONFLICT(id) DO UPDATE SET epoch=excluded.epoch";
        update.Parameters.AddWithValue("$epoch", epoch);
        await update.ExecuteNonQueryAsync();
        transaction.Commit();
        // Raised after the commit, and only when data was cleared, so queue listeners can recount.
        if (changed) QueueChanged?.Invoke();
        return changed;
    }

    /// <summary>
    /// These names are compared against table_name in sync_queue and mirror_rows. Entries therefore
    /// act as labels used by the queue and mirror, and need not be tables in this file.
    /// monitoring_entries and monitoring_records also appear in this list, and they are emptied
    /// directly as well.
    /// </summary>
    public static readonly string[] PeriodInputTables = ["scores", "class_learning_objective_sets", "grades", "submissions", "assignments", "assessment_answers", "assessment_attempts", "assessment_reset_login_requests", "monitoring_entries", "monitoring_records", "attendance", "teacher_attendance", "teacher_leave_requests", "teacher_fingerprint_punches", "student_fingerprint_punches", "rpm_grades", "rpm_submissions", "score_matrix", "rpc/save_monitoring_patch", "rpm-files"];

    /// <summary>
    /// Runs one statement against the local database with its values bound as parameters.
    /// </summary>
    public async Task ExecuteAsync(string sql, SqliteParameter[] parameters)
    {
        // Runs caller-supplied SQL on its own connection without a transaction. Parameter names in
        // the text must match the supplied parameters.
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddRange(parameters);
        await command.ExecuteNonQueryAsync();
    }
}
