/*
 * Keeps move plans and the outcome of each of their moves in two SQLite tables, one row per plan
 * and one per move keyed by plan id and sequence. The constructor makes the folder and tables, and
 * every method then opens its own short-lived connection, so calls share no connection state.
 * SaveMovePlanAsync writes a plan and all its moves together; LoadMovePlanAsync reads them back,
 * and the two Set methods update single rows while a plan runs. Enums are stored by name and times
 * as round-trip text, and both are parsed back on load.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using QualaLio.Core.Plans;

namespace QualaLio.Core.Storage;

/// <summary>
/// The app's SQLite database (<see cref="AppPaths.DatabasePath"/>): saved move plans and the
/// outcome of every move.
/// </summary>
public sealed class SnapshotStore
{
    /// <summary>
    /// The primary key (plan_id, sequence) allows each sequence number only once per plan, so a
    /// plan holding two moves with the same sequence fails on insert. IF NOT EXISTS leaves tables
    /// and rows that are already there untouched. Only error and completed_utc may be NULL.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS move_plans (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            agent_id TEXT NOT NULL,
            snapshot_id INTEGER NOT NULL,
            name TEXT NOT NULL,
            created_utc TEXT NOT NULL,
            status TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS planned_moves (
            plan_id INTEGER NOT NULL REFERENCES move_plans (id),
            sequence INTEGER NOT NULL,
            kind TEXT NOT NULL,
            object_id TEXT NOT NULL,
            name TEXT NOT NULL,
            from_folder_id TEXT NOT NULL,
            to_folder_id TEXT NOT NULL,
            status TEXT NOT NULL,
            error TEXT,
            completed_utc TEXT,
            PRIMARY KEY (plan_id, sequence));
        """;

    /// <summary>
    /// Built once in the constructor; each call to Open makes a fresh connection from it.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>Opens the database at <paramref name="databasePath"/>, making its folder and tables when they are missing.</summary>
    public SnapshotStore(string databasePath)
    {
        // GetFullPath makes a bare file name such as "app.db" resolve against the current
        // directory, so its folder is known. GetDirectoryName gives null for a root path, which
        // the check below skips.
        var folder = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        // Both CREATE statements in Schema go through one command on a connection that is disposed
        // at the end of the constructor.
        using var connection = Open();
        Command(connection, Schema).ExecuteNonQuery();
    }

    /// <summary>Saves the plan and its moves in one transaction; returns the plan with its new Id.</summary>
    public async Task<MovePlan> SaveMovePlanAsync(MovePlan plan, CancellationToken ct)
    {
        await using var connection = Open();
        await using var transaction = connection.BeginTransaction();

        // The INSERT returns no rows, so the scalar is the SELECT's value, the new row id. SQLite
        // hands integers back as a boxed long, which is why the cast is to long. The incoming
        // plan's Id is not written.
        var id = (long)(await Command(connection, """
            INSERT INTO move_plans (agent_id, snapshot_id, name, created_utc, status)
            VALUES ($agent, $snapshot, $name, $created, $status);
            SELECT last_insert_rowid();
            """,
            ("$agent", plan.AgentId), ("$snapshot", plan.SnapshotId), ("$name", plan.Name),
            ("$created", Time(plan.CreatedUtc)), ("$status", plan.Status.ToString())).ExecuteScalarAsync(ct))!;

        // Each move is stored with its own Sequence, not renumbered, so the plan's sequences must
        // already be unique.
        foreach (var move in plan.Moves)
        {
            await Command(connection, """
                INSERT INTO planned_moves (plan_id, sequence, kind, object_id, name, from_folder_id,
                    to_folder_id, status, error, completed_utc)
                VALUES ($plan, $sequence, $kind, $object, $name, $from, $to, $status, $error, $completed);
                """,
                ("$plan", id), ("$sequence", move.Sequence), ("$kind", move.Kind.ToString()),
                ("$object", move.ObjectId), ("$name", move.Name), ("$from", move.FromFolderId),
                ("$to", move.ToFolderId), ("$status", move.Status.ToString()), ("$error", move.Error),
                ("$completed", move.CompletedUtc is { } completed ? Time(completed) : null)).ExecuteNonQueryAsync(ct);
        }

        // Nothing is committed before this point. If any insert or the cancellation token throws
        // first, the transaction is disposed uncommitted and neither the plan row nor any of its
        // moves is kept.
        await transaction.CommitAsync(ct);
        // The returned copy differs from the input only in Id; its Moves list is the caller's own.
        return plan with { Id = id };
    }

    /// <summary>The plan with its moves in sequence order; throws when no plan has that id.</summary>
    public async Task<MovePlan> LoadMovePlanAsync(long planId, CancellationToken ct)
    {
        await using var connection = Open();

        MovePlan plan;
        // This reader sits in its own block so it is disposed before the second command runs on
        // the same connection.
        await using (var reader = await Command(connection, """
            SELECT agent_id, snapshot_id, name, created_utc, status FROM move_plans WHERE id = $plan;
            """, ("$plan", planId)).ExecuteReaderAsync(ct))
        {
            if (!await reader.ReadAsync(ct))
            {
                // An unknown id throws here rather than returning null; callers must hold an id
                // that SaveMovePlanAsync returned.
                throw new KeyNotFoundException($"There is no move plan {planId}.");
            }

            // The plan starts with an empty move list and gets the real one at the end. Enum.Parse
            // throws when a stored status name matches no PlanStatus member.
            plan = new MovePlan(planId, reader.GetGuid(0), reader.GetInt64(1), reader.GetString(2),
                ParseTime(reader.GetString(3)), Enum.Parse<PlanStatus>(reader.GetString(4)), []);
        }

        var moves = new List<PlannedMove>();
        await using var moveReader = await Command(connection, """
            SELECT sequence, kind, object_id, name, from_folder_id, to_folder_id, status, error, completed_utc
            FROM planned_moves WHERE plan_id = $plan ORDER BY sequence;
            """, ("$plan", planId)).ExecuteReaderAsync(ct);
        // Rows arrive in sequence order, so moves[0] is the step with the lowest sequence. A plan
        // with no stored moves comes back with an empty list.
        while (await moveReader.ReadAsync(ct))
        {
            moves.Add(new PlannedMove(
                moveReader.GetInt32(0), Enum.Parse<MoveKind>(moveReader.GetString(1)), moveReader.GetGuid(2),
                moveReader.GetString(3), moveReader.GetGuid(4), moveReader.GetGuid(5),
                Enum.Parse<MoveStatus>(moveReader.GetString(6)),
                moveReader.IsDBNull(7) ? null : moveReader.GetString(7),
                moveReader.IsDBNull(8) ? null : ParseTime(moveReader.GetString(8))));
        }

        return plan with { Moves = moves };
    }

    /// <summary>
    /// Replaces only the plan's status. An id with no row changes nothing and raises no error.
    /// </summary>
    public async Task SetPlanStatusAsync(long planId, PlanStatus status, CancellationToken ct)
    {
        await using var connection = Open();
        await Command(connection, "UPDATE move_plans SET status = $status WHERE id = $plan;",
            ("$status", status.ToString()), ("$plan", planId)).ExecuteNonQueryAsync(ct);
    }

    /// <summary>Records a move's status and message; a move that is Done is stamped with the time.</summary>
    public async Task SetMoveStatusAsync(long planId, int sequence, MoveStatus status, string? error, CancellationToken ct)
    {
        await using var connection = Open();
        // For any status other than Done, $completed is NULL and COALESCE keeps the old
        // completed_utc. A move set to Done and later to Undone therefore keeps its Done time,
        // while its error is replaced every time, and is cleared when the caller passes null.
        await Command(connection, """
            UPDATE planned_moves SET status = $status, error = $error,
                completed_utc = COALESCE($completed, completed_utc)
            WHERE plan_id = $plan AND sequence = $sequence;
            """,
            ("$status", status.ToString()), ("$error", error),
            ("$completed", status == MoveStatus.Done ? Time(DateTime.UtcNow) : null),
            ("$plan", planId), ("$sequence", sequence)).ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The caller owns the opened connection and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Null values are bound as DBNull, so a null Error or completion time is stored as SQL NULL.
    /// Parameter types follow the CLR type of each value.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>UTC times are stored in the round-trip format, so they come back to the tick.</summary>
    private static string Time(DateTime utc) => utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind reads the "Z" that Time writes, so loaded values come back with Kind Utc.
    /// </summary>
    private static DateTime ParseTime(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
