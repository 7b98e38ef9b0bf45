using LorreVex.Export;
using LorreVex.Validation;
using Xunit;

namespace LorreVex.Tests;

/// <summary>Grading a recovery from its own counts, and reaching SQL Server.</summary>
public class ValidationTests
{
    private static TableRecoveryResult Table(string name, long recovered, long expected, long failed = 0) =>
        new() { Table = name, RowsRecovered = recovered, ExpectedRows = expected, RowsFailedToLoad = failed };

    private static ValidationReport Decide(params TableRecoveryResult[] results)
    {
        var report = new ValidationReport();
        RecoveryValidator.Decide(report, new RecoveryPlan(), results.ToList());
        return report;
    }

    [Fact]
    public void Decide_grades_clean_partial_and_failed_runs()
    {
        // A table expecting 0 rows and recovering 0 passes.
        var clean = Decide(Table("[dbo].[A]", 4, 4), Table("[dbo].[Empty]", 0, 0));
        Assert.Equal(FinalStatus.Success, clean.Status);
        Assert.All(clean.Checks, c => Assert.True(c.Passed));
        Assert.Empty(clean.Reasons);

        // B is 2 rows short. C has its full count but 1 row failed to load, and that alone fails
        // its check.
        var partial = Decide(Table("[dbo].[A]", 4, 4), Table("[dbo].[B]", 3, 5), Table("[dbo].[C]", 5, 5, failed: 1));
        Assert.Equal(FinalStatus.PartialSuccess, partial.Status);
        Assert.Equal(["[dbo].[B]", "[dbo].[C]"], partial.Checks.Where(c => !c.Passed).Select(c => c.Name));

        Assert.Equal(FinalStatus.Failed, Decide(Table("[dbo].[A]", 0, 4)).Status);
        // A run with no tables at all is Failed, not Success.
        Assert.Equal(FinalStatus.Failed, Decide().Status);
    }

    [Fact]
    public void Windows_authentication_unless_a_login_is_given()
    {
        // With no User set, the connection uses Windows authentication.
        var windows = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(new SqlServerTarget { Instance = @".\SQLEXPRESS" }.ConnectionString("master"));
        Assert.True(windows.IntegratedSecurity);
        Assert.Equal(@".\SQLEXPRESS", windows.DataSource);
        var login = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(new SqlServerTarget { Instance = ".", User = "sa" }.ConnectionString("db"));
        Assert.False(login.IntegratedSecurity);
        Assert.Equal("sa", login.UserID);
        Assert.Equal("db", login.InitialCatalog);
        // A login target also trusts the server certificate.
        Assert.True(login.TrustServerCertificate);
    }
}
