/*
 * Checks the gateway's database mode. A Gateway given SqlServerStandIn's connection string answers
 * medication requests and permission checks queued on ApiStandIn from the seeded data and uploads
 * the answers. DatabaseService is also called directly to test connections and to vet query files
 * in its queries directory. Both class fixtures are shared by every test here, so ApiStandIn keeps
 * bodies from earlier tests, and each test picks out its own by fresh UUIDs or check ids. Query
 * files a test writes carry a "test-" prefix and are deleted in a finally block.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using PrescriptionGatewayService.Services;
using static PrescriptionGatewayService.Tests.TestSupport;

namespace PrescriptionGatewayService.Tests;

/// <summary>Database mode: DatabaseService and the background service against the SQL Server stand-in.</summary>
public class DatabaseTests : IClassFixture<SqlServerStandIn>, IClassFixture<ApiStandIn>
{
    private readonly SqlServerStandIn _sql;
    private readonly ApiStandIn _api;
    /// <summary>
    /// Used only for direct calls; its NullLogger discards all log output.
    /// </summary>
    private readonly DatabaseService _database = new(NullLogger<DatabaseService>.Instance);

    public DatabaseTests(SqlServerStandIn sql, ApiStandIn api)
    {
        _sql = sql;
        _api = api;
    }

    /// <summary>
    /// Keeps the medication names in response order, so the equality assertions below also check
    /// the order.
    /// </summary>
    private static string[] Names(System.Text.Json.Nodes.JsonNode response) =>
        response["medications"]!.AsArray().Select(m => (string)m!["medication_name"]!).ToArray();

    [Fact]
    public async Task MedicationRequestsAreAnsweredFromTheDatabase()
    {
        string permanentAndSixMonths = Guid.NewGuid().ToString(), eighteenMonthsOnly = Guid.NewGuid().ToString();
        // Both requests are for patient 1 and differ only in their flags, so the different lists
        // below come from the permanent flag, the month window and the birth-year flag.
        _api.Queue("medication-requests", $$"""
            [{"uuid":"{{permanentAndSixMonths}}","patient_identifier":"1","send_permanent_medication":true,"send_last_x_month_medication":6,"request_birth_year":true},
             {"uuid":"{{eighteenMonthsOnly}}","patient_identifier":"1","send_permanent_medication":false,"send_last_x_month_medication":18,"request_birth_year":false}]
            """);
        await using var gateway = new Gateway(_api.BaseUrl, ApiStandIn.Token, _sql.ConnectionString).Start();

        // Requires exactly two matching responses before reading, because the service uploads them
        // on its own schedule.
        WaitUntil(() => _api.Received("/gateway/medication-responses").Count(r => (string?)r["uuid"] is { } u && (u == permanentAndSixMonths || u == eighteenMonthsOnly)) == 2, "both responses sent");
        var responses = _api.Received("/gateway/medication-responses");
        var first = responses.Single(r => (string?)r["uuid"] == permanentAndSixMonths);
        Assert.Equal(["Ibuprofen 400 mg", "Ramipril 5 mg"], Names(first));
        Assert.All(first["medications"]!.AsArray(), m => Assert.Equal(1984, (int?)m!["patient_birth_year"]));
        Assert.Equal("1-1-1", (string?)first["medications"]![0]!["signature"]);
        var second = responses.Single(r => (string?)r["uuid"] == eighteenMonthsOnly);
        Assert.Equal(["Ibuprofen 400 mg", "Salbe (Rezeptur)"], Names(second));
        // Index 1 is the second name asserted above, so the compound flag is checked on that
        // entry.
        Assert.True((bool?)second["medications"]![1]!["is_compound"]);
        Assert.All(second["medications"]!.AsArray(), m => Assert.Null((int?)m!["patient_birth_year"]));
        // Even in database mode the answer is expected as a file, named after the request UUID, in
        // the .sent archive of the response input folder.
        WaitUntil(() => File.Exists(Path.Combine(gateway.Settings.MedicationResponseInputDir, ".sent", $"{eighteenMonthsOnly}.json")), "response archived");
    }

    [Fact]
    public async Task PermissionChecksAreAnsweredFromTheDatabase()
    {
        string known = "known-" + Guid.NewGuid(), unknown = "unknown-" + Guid.NewGuid();
        _api.Queue("permission-checks", $$"""
            [{"check_id":"{{known}}","patient_identifier":"1"},{"check_id":"{{unknown}}","patient_identifier":"99"}]
            """);
        await using var gateway = new Gateway(_api.BaseUrl, ApiStandIn.Token, _sql.ConnectionString).Start();

        WaitUntil(() => _api.Received("/gateway/permission-check-responses").Any(r => (string?)r["check_id"] == unknown), "responses sent");
        var responses = _api.Received("/gateway/permission-check-responses");
        Assert.Equal("1984-03-07", (string?)responses.Single(r => (string?)r["check_id"] == known)["birthdate"]);
        // Patient 99 still gets a response, with a null birthdate instead of none at all.
        Assert.Null((string?)responses.Single(r => (string?)r["check_id"] == unknown)["birthdate"]);
        // In database mode no permission-check request file is written out.
        Assert.Empty(Directory.GetFiles(gateway.Settings.PermissionCheckRequestOutputDir));
    }

    [Fact]
    public async Task ConnectionTestSucceedsAgainstTheServerAndFailsWhereNothingListens()
    {
        Assert.True(await _database.TestConnectionAsync(_sql.ConnectionString));
        // A failed connection surfaces as a SqlException rather than a false result; the
        // two-second connect timeout keeps the wait short.
        await Assert.ThrowsAsync<SqlException>(() => _database.TestConnectionAsync(
            $"Server=127.0.0.1,{FreePort()};User Id=sa;Password=x;Encrypt=False;Connect Timeout=2"));
    }

    [Theory]
    [InlineData("UPDATE Patients SET LastName = 'x'", "must contain a single SELECT/WITH query")]
    [InlineData("SELECT 1; SELECT 2", "more than one statement")]
    [InlineData("SELECT 1\nGO\nSELECT 2", "more than one statement")]
    [InlineData("SELECT * INTO Copy FROM Patients", "forbidden keyword: 'INTO'")]
    public async Task UnsafeQueryFilesAreRefusedBeforeAnythingReachesTheServer(string sql, string error)
    {
        // The random name keeps parallel leftovers apart, and the "test-" prefix lets the listing
        // check at the end ignore them.
        var file = $"test-{Guid.NewGuid():N}.sql";
        var path = Path.Combine(DatabaseService.GetQueriesDirectory(), file);
        File.WriteAllText(path, sql);
        try
        {
            // No server listens there: only a refusal before connecting gives InvalidOperationException.
            var nowhere = $"Server=127.0.0.1,{FreePort()};User Id=sa;Password=x;Encrypt=False;Connect Timeout=2";
            // Only the file name is passed; the service resolves it inside its queries directory.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _database.GetMedicationsAsync(nowhere, file, 1, true, 6));
            Assert.Contains(error, ex.Message);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("SELECT Name FROM Patients WHERE Name = 'Update' -- DELETE everything")]
    [InlineData("/* DROP TABLE x */ WITH p AS (SELECT [Set] FROM Patients) SELECT * FROM p;")]
    public void QueriesNamingKeywordsOnlyInLiteralsCommentsOrQuotedNamesPass(string sql)
    {
        // ValidateSqlFile throws on refusal, so returning counts as a pass. The second case shows
        // that a single trailing semicolon is not counted as a second statement, unlike "SELECT 1;
        // SELECT 2".
        DatabaseService.ValidateSqlFile(sql);
        DatabaseService.ValidateSqlFile(File.ReadAllText(Path.Combine(DatabaseService.GetQueriesDirectory(), "medications.sql")));
    }

    [Fact]
    public void QueryFileNamesWithAFolderOrAnotherTypeAreRefused()
    {
        // The three names are a folder part, a wrong extension and a blank name.
        foreach (var name in new[] { "../medications.sql", "medications.txt", " " })
        {
            Assert.Throws<InvalidOperationException>(() => DatabaseService.ResolveQueryFilePath(name));
        }

        // A well-formed name for a missing file fails with FileNotFoundException instead.
        Assert.Throws<FileNotFoundException>(() => DatabaseService.ResolveQueryFilePath("absent.sql"));
        Assert.Equal(["medications.sql", "permission_check.sql"], DatabaseService.GetAvailableQueryFiles().Where(f => !f.StartsWith("test-")));
    }
}
