using System.Diagnostics;

// The Visual Studio host pieces that CliWebApiTransport calls, for the tests: the back end is the program beside the tests,
// in the test's BRANENIA_HOME with the app-only credentials of BackendProcess, and the proxy is the stand-in's.
namespace BraneNia
{
    internal static class CliBackendClient
    {
        internal static string Home { get; set; } = "";

        internal static ProcessStartInfo CreateBundledStartInfo(string arguments)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "branenia"), arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.Environment["BRANENIA_HOME"] = Home;
            start.Environment["DEV_CLIENT_ID"] = Tests.BackendProcess.AppClient;
            start.Environment["DEV_TENANT_ID"] = Tests.BackendProcess.Tenant;
            start.Environment["DEV_CLIENT_SECRET"] = "s3cret";
            return start;
        }

        internal static void ConfigureHostEnvironment(ProcessStartInfo startInfo, string proxy)
        {
            startInfo.Environment["BRANENIA_VS_HOST"] = "1";
            startInfo.Environment["BRANENIA_VS_PROXY"] = proxy;
        }
    }
}

namespace BraneNia.Options
{
    internal sealed class GeneralOptions
    {
        internal static GeneralOptions Instance { get; } = new();

        internal string? Proxy => Environment.GetEnvironmentVariable("HTTPS_PROXY");

        internal bool UseWindowsAccountManager => false;
    }
}
