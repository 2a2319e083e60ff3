/*
 * Checks that the started server answers /api/status without any key, reports running in Trial
 * license mode, and has written its start marker to service.log in the data folder.
 */
using Xunit;

namespace DormeLor.Tests;

[Collection("server")]
public class ProgramStartTests
{
    private readonly ServerFixture _s;
    public ProgramStartTests(ServerFixture s) => _s = s;

    [Fact]
    public void Started_program_answers_status_without_login_and_logs_to_the_data_folder()
    {
        var st = _s.Call("GET", "/api/status", key: null);
        Assert.Equal(200, st.Status);
        Assert.Equal("running", st.Json.GetProperty("Status").GetString());
        Assert.Equal("Trial", st.Json.GetProperty("LicenseMode").GetString());
        Assert.Contains("SERVICE START", File.ReadAllText(Path.Combine(_s.DataDir, "service.log")));
    }
}
