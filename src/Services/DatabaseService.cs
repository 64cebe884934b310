using Microsoft.Data.SqlClient;
using PrescriptionGatewayService.Models;
using System.Text.RegularExpressions;

namespace PrescriptionGatewayService.Services;

public sealed class WebSocketHealth
{
    public bool Enabled { get; init; }
    public string State { get; init; } = "None";
    public string PracticeChannel { get; init; } = string.Empty;
    public string GatewayChannel { get; init; } = string.Empty;
    public bool Subscribed { get; init; }
    public DateTime? ConnectedAtUtc { get; init; }
    public DateTime? DisconnectedAtUtc { get; init; }
    public DateTime? LastEventAtUtc { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastErrorAtUtc { get; init; }
    public TimeSpan UnhealthyFor { get; init; }
    public long ReconnectCount { get; init; }
    public long EventCount { get; init; }
    public bool ReconnectLoopActive { get; init; }
}

public class DatabaseService
{
    private const int QueryTimeoutSeconds = 30;
    private static readonly string QueriesDirectory = Path.Combine(AppContext.BaseDirectory, "Queries");

    private readonly ILogger<DatabaseService> _logger;

    // Forbidden keywords that could indicate destructive or non-SELECT operations.
    // Matching is case-insensitive and done on a sanitized copy of the statement
    // (comments, string literals, and quoted identifiers are stripped first) so that
    // legitimate content such as a WHERE clause comparing against the string literal
    // 'Update' is NOT rejected, while a statement hiding a destructive verb behind a
    // comment or literal IS rejected.
    private static readonly Regex ForbiddenKeywords = new(
        @""
        // Destructive / non-SELECT verbs as real keywords.
        + @"(?<!@)\b("
        + @"INSERT|UPDATE|DELETE|DROP|ALTER|TRUNCATE|EXEC|EXECUTE|CREATE|MERGE|GRANT|"
        + @"REVOKE|DENY|INTO|OPENROWSET|OPENQUERY|OPENDATASOURCE|BULK|WAITFOR|"
        + @"SHUTDOWN|KILL|DBCC|BACKUP|RESTORE|RECONFIGURE|UPDATETEXT|WRITETEXT|"
        + @"ENABLE|DISABLE|USE|SET|DECLARE|SETUSER|REVERT|CHECKPOINT|"
        + @"BEGIN|COMMIT|ROLLBACK|SAVE|TRAN|TRANSACTION|RECEIVE|SEND|"
        + @"UPDLOCK|XLOCK|TABLOCKX|HOLDLOCK"
        + @")\b"
        // Service Broker conversation control: END/GET/MOVE CONVERSATION.
        + @"|\b(END|GET|MOVE)\s+CONVERSATION\b"
        // Sequence access: NEXT VALUE FOR.
        + @"|\bNEXT\s+VALUE\s+FOR\b"
        // Extended stored procedures and system stored procedures.
        + @"|(?<!@)\b(xp_|sp_)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // First meaningful keyword in the sanitized statement must be SELECT or WITH.
    private static readonly Regex AllowedStart = new(
        @"^(SELECT|WITH)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public DatabaseService(ILogger<DatabaseService> logger)
    {
        _logger = logger;
    }

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        // Opens a real connection and runs a trivial query; any failure surfaces as an exception,
        // so this never returns false.
        await using SqlConnection connection = new(connectionString);
        await connection.OpenAsync();
        await using SqlCommand command = new("SELECT 1", connection)
        {
            CommandTimeout = QueryTimeoutSeconds
        };
        await command.ExecuteScalarAsync();
        return true;
    }

    /// <summary>Absolute path to the validated .sql query files.</summary>
    public static string GetQueriesDirectory() => QueriesDirectory;

    /// <summary>File names of all .sql files found in the Queries folder.</summary>
    public static List<string> GetAvailableQueryFiles()
    {
        if (!Directory.Exists(QueriesDirectory))
        {
            return new List<string>();
        }

        // Sorted by file name so the list order is stable regardless of the file system's
        // enumeration order. Returns an empty list when the folder is missing.
        return Directory.GetFiles(QueriesDirectory, "*.sql")
            .Select(Path.GetFileName)
            .Where(f => f != null)
            .Cast<string>()
            .OrderBy(f => f)
            .ToList();
    }

    /// <summary>
    /// Validates that a SQL file content is safe: only SELECT/WITH statements allowed.
    /// </summary>
    public static void ValidateSqlFile(string sql)
    {
        // Sanitize first: strip comments, string literals ('...' and N'...'), and quoted
        // identifiers ([...] / "..."). This means a WHERE clause comparing against a string
        // literal like 'Update' is not mistaken for the UPDATE statement, and a forbidden
        // keyword hidden inside a comment is not mistaken for a real keyword.
        string stripped = StripSqlCommentsLiteralsAndIdentifiers(sql);
        string trimmed = stripped.Trim();

        // Strip leading and trailing semicolons (end-of-statement separators, not a
        // multi-statement indicator).
        trimmed = trimmed.TrimStart(';').TrimEnd(';').Trim();

        if (!AllowedStart.IsMatch(trimmed))
        {
            throw new InvalidOperationException(
                "SQL file must contain a single SELECT/WITH query.");
        }

        // After stripping trailing semicolons, any remaining ';' or a
        // standalone GO batch separator means more than one statement.
        if (trimmed.Contains(';') ||
            Regex.IsMatch(trimmed, @"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline))

        {
            throw new InvalidOperationException(
                "SQL file contains more than one statement. Only a single SELECT/WITH query is allowed.");
        }

        // Scanned on the sanitized text: a literal or quoted identifier has become " x ", so its
        // content can never match, and a real keyword outside them always can.
        Match forbidden = ForbiddenKeywords.Match(trimmed);
        if (forbidden.Success)
        {
            throw new InvalidOperationException(
                $"SQL file contains forbidden keyword: '{forbidden.Value}'. Only SELECT/WITH queries are allowed.");
        }
    }

    /// <summary>
    /// Replace comments (<c>-- ...</c> and <c>/* ... */</c>), string literals
    /// (<c>'...'</c> and <c>N'...'</c>), and quoted identifiers (<c>[...]</c> /
    /// <c>"..."</c>) with placeholder spaces. This lets the keyword scan ignore content
    /// such as a WHERE clause comparing against a string literal <c>'Update'</c> or a
    /// destructive verb written only inside a comment.
    /// </summary>
    private static string StripSqlCommentsLiteralsAndIdentifiers(string sql)
    {
        var result = new System.Text.StringBuilder(sql.Length);
        int i = 0;
        int len = sql.Length;

        while (i < len)
        {
            char c = sql[i];
            char next = (i + 1 < len) ? sql[i + 1] : '\0';

            // Line comment: -- ... until end of line.
            if (c == '-' && next == '-')
            {
                // The newline itself is not consumed, so it stays in the result and the GO check
                // still sees line boundaries.
                while (i < len && sql[i] != '\n' && sql[i] != '\r')
                {
                    i++;
                }

                result.Append(' ');
                continue;
            }

            // Block comment: /* ... */  (with potential nesting).
            if (c == '/' && next == '*')
            {
                int depth = 0;
                while (i < len)
                {
                    if (sql[i] == '/' && i + 1 < len && sql[i + 1] == '*')
                    {
                        depth++;
                        i += 2;
                    }
                    else if (sql[i] == '*' && i + 1 < len && sql[i + 1] == '/')
                    {
                        depth--;
                        i += 2;
                        if (depth == 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }

                result.Append(' ');
                continue;
            }

            // String literal: '...' or N'...'.
            if (c == '\'')
            {
                // N'...' needs no own branch: the N is copied as an ordinary character and the
                // quote that follows is handled here.
                char opener = '\'';
                i++;
                while (i < len)
                {
                    if (sql[i] == opener)
                    {
                        // A doubled closer is an escape ('' or ]] or ""), so the literal continues
                        // past it instead of ending.
                        if (i + 1 < len && sql[i + 1] == opener)
                        {
                            // Escaped quote ('') - consume both.
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    i++;
                }

                // Literals and quoted identifiers become " x " rather than nothing, keeping
                // surrounding tokens apart so that, for example, SELECT'a'FROM still splits into
                // separate words. An unterminated literal swallows the rest of the text.
                result.Append(" x ");
                continue;
            }

            // Quoted identifiers: [...] or "...".
            if (c == '[' || c == '"')
            {
                char opener = c;
                char closer = opener == '[' ? ']' : '"';
                i++;
                while (i < len)
                {
                    if (sql[i] == closer)
                    {
                        if (i + 1 < len && sql[i + 1] == closer)
                        {
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    i++;
                }

                result.Append(" x ");
                continue;
            }

            result.Append(c);
            i++;
        }

        return result.ToString();
    }

    /// <summary>
    /// Resolves a query file name to a validated absolute path: only a plain file name
    /// (no directory separators or traversal) ending in .sql is accepted, and the
    /// resolved path must stay inside the Queries folder.
    /// </summary>
    public static string ResolveQueryFilePath(string queryFile)
    {
        // Null, blank, invalid characters, any directory part (Path.GetFileName must return the
        // name unchanged) or a non-.sql extension all fail here, before any path is built.
        if (string.IsNullOrWhiteSpace(queryFile) ||
            queryFile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !string.Equals(Path.GetFileName(queryFile), queryFile, StringComparison.Ordinal) ||
            !queryFile.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Query file '{queryFile}' is not a plain .sql file name from the Queries folder.");
        }

        string fullQueriesDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(QueriesDirectory));
        string fullPath = Path.GetFullPath(Path.Combine(fullQueriesDir, queryFile));

        // Compared case-insensitively, matching Windows paths. Comparing only the parent directory
        // means a file in a subfolder is rejected even if it lies under Queries.
        if (!string.Equals(Path.GetDirectoryName(fullPath), fullQueriesDir, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Query file '{queryFile}' does not resolve to a file inside {fullQueriesDir}.");
        }

        // Reached only after the containment check, so the error message never confirms whether
        // files exist outside the folder.
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"Query file not found: {queryFile}", fullPath);
        }

        return fullPath;
    }

    public async Task<List<MedicationResult>> GetMedicationsAsync(
        string connectionString, string queryFile, int patientId, bool sendPermanentMedication, int months)
    {
        List<MedicationResult> results = new();

        string queryPath = ResolveQueryFilePath(queryFile);

        string sql = await File.ReadAllTextAsync(queryPath);

        // Validate that the SQL file only contains a single SELECT/WITH statement
        // before executing anything against the database.
        ValidateSqlFile(sql);

        _logger.LogDebug(
            "Executing query '{QueryFile}' for patient {PatientId} (SendPermanent={SendPermanent}, Months={Months})",
            queryFile, patientId, sendPermanentMedication, months);

        await using SqlConnection connection = new(connectionString);
        await connection.OpenAsync();

        // Opened before the command so the query runs inside a transaction that is disposed
        // without commit; any side effect is undone when the method leaves this scope, including
        // on exceptions.
        await using SqlTransaction transaction = await BeginRollbackOnlyTransactionAsync(connection);

        await using SqlCommand command = new(sql, connection, transaction)
        {
            CommandTimeout = QueryTimeoutSeconds
        };

        // Parameters the query file may reference: @PatientID (INT),
        // @SendPermanent (BIT as 0/1) and @Months (INT).
        command.Parameters.AddWithValue("@PatientID", patientId);
        // Passed as 0 or 1 rather than a bool so the parameter is typed as INT and the query can
        // compare it numerically.
        command.Parameters.AddWithValue("@SendPermanent", sendPermanentMedication ? 1 : 0);
        command.Parameters.AddWithValue("@Months", months);

        await using SqlDataReader reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            results.Add(new MedicationResult
            {
                MedicationName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                PharmaNr = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                IsCompound = !reader.IsDBNull(2) && AsBool(reader.GetValue(2)),
                IsPermanentMedication = !reader.IsDBNull(3) && AsBool(reader.GetValue(3)),
                PatientBirthYear = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                LastIssuedAt = reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                ShouldLastUntil = reader.FieldCount > 6 && !reader.IsDBNull(6) ? reader.GetDateTime(6) : null,
                Signature = reader.FieldCount > 7 && !reader.IsDBNull(7) ? reader.GetString(7) : null,
                AlternativeSignature = reader.FieldCount > 8 && !reader.IsDBNull(8) ? reader.GetString(8) : null
            });
        }

        _logger.LogInformation(
            "Found {Count} medications for patient {PatientId} using query '{QueryFile}' (SendPermanent={SendPermanent}, Months={Months})",
            results.Count, patientId, queryFile, sendPermanentMedication, months);

        return results;
    }

    /// <summary>
    /// Runs a single-column permission-check query, which returns a single birthdate
    /// row for the patient, and returns it as a 'yyyy-MM-dd' string.
    ///
    /// Returns null when no row is returned or the birthdate is null. Throws when the
    /// query returns more or fewer than one column.
    /// </summary>
    public async Task<string?> GetPatientBirthdateAsync(
        string connectionString, string queryFile, int patientId)
    {
        string queryPath = ResolveQueryFilePath(queryFile);
        string sql = await File.ReadAllTextAsync(queryPath);

        ValidateSqlFile(sql);

        _logger.LogDebug("Executing permission-check query '{QueryFile}' for patient {PatientId}", queryFile, patientId);

        await using SqlConnection connection = new(connectionString);
        await connection.OpenAsync();

        await using SqlTransaction transaction = await BeginRollbackOnlyTransactionAsync(connection);

        await using SqlCommand command = new(sql, connection, transaction)
        {
            CommandTimeout = QueryTimeoutSeconds
        };
        command.Parameters.AddWithValue("@PatientID", patientId);

        await using SqlDataReader reader = await command.ExecuteReaderAsync();
        // Checked before ReadAsync because FieldCount is known from the result metadata even when
        // no rows come back, so a malformed query fails even for an unknown patient.
        if (reader.FieldCount != 1)
        {
            throw new InvalidOperationException(
                $"Permission-check query '{queryFile}' must return a single birthdate column, " +
                $"but returned {reader.FieldCount} columns.");
        }

        // Only the first row is read; further rows are ignored. No row and a NULL value both yield
        // null.
        if (!await reader.ReadAsync() || reader.IsDBNull(0))
        {
            return null;
        }

        object birthdate = reader.GetValue(0);
        // A DATE or DATETIME column comes back as DateTime and is formatted as, for example,
        // 1984-03-07; any other type falls back to its own ToString, so a text column passes
        // through unchanged.
        return birthdate is DateTime dt ? dt.ToString("yyyy-MM-dd") : birthdate.ToString();
    }

    private static async Task<SqlTransaction> BeginRollbackOnlyTransactionAsync(SqlConnection connection)
    {
        // Always ReadCommitted; nothing in this class ever calls Commit, so disposing the
        // transaction at the end of the caller's scope rolls back whatever the statement might
        // have changed. Callers must pass it to every command on the connection, because SqlClient
        // rejects a command without the open transaction.
        return (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Convert a BIT/INT/string SQL column value into a managed bool.
    /// </summary>
    private static bool AsBool(object value) => value switch
    {
        bool b => b,
        string s => s.Trim() switch
        {
            "True" or "true" or "TRUE" or "1" or "yes" or "J" or "Y" => true,
            _ => false
        },
        _ => Convert.ToInt64(value) != 0
    };
}
