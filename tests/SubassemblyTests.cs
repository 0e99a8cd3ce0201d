/*
 * Checks the proxy behaviour of the subassembly DLL only from the outside, through what the host
 * prints, its exit code and the proxy file on disk. Each test runs the host one or more times
 * against the same folders. Later runs see the proxy or template that earlier runs or the test
 * itself left there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The static constructor runs once a process, so each test lays out the built host, its template and
// the subassembly in folders of its own and runs the host with mono as a child process.
public class SubassemblyTests : IDisposable
{
    const string Dll = "Kabelkanalformstein_zweizuegig_V2021.dll";
    /// <summary>
    /// Each output line is expected to be the member name, this text and then a version.
    /// </summary>
    const string Names = " Kabelkanalformstein_zweizuegig_V2021 ff3009a58cac469f85194748816305d3 ";
    /// <summary>
    /// The folder name is unique, so test instances never share files, and Dispose deletes the
    /// whole tree.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string hostDir, subDir;

    public SubassemblyTests()
    {
        string built = AppDomain.CurrentDomain.BaseDirectory;
        hostDir = Directory.CreateDirectory(Path.Combine(root, "host")).FullName;
        subDir = Directory.CreateDirectory(Path.Combine(root, "sub")).FullName;
        File.Copy(Path.Combine(built, "Host.exe"), Path.Combine(hostDir, "Host.exe"));
        File.Copy(Path.Combine(built, "ProxyDllTemplate.tpl"), Template);
        File.Copy(Path.Combine(built, Dll), Path.Combine(subDir, Dll));
    }

    public void Dispose() => Directory.Delete(root, true);

    string Template => Path.Combine(hostDir, "ProxyDllTemplate.tpl");

    string ProxyFile => Path.Combine(subDir, "ff3009a58cac469f85194748816305d3_Proxy.dll");

    (int code, string output, string error) Run(params string[] members)
    {
        // The member names are joined without quotes, so each name must be a single word.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(hostDir, "Host.exe")}\" \"{Path.Combine(subDir, Dll)}\" {string.Join(" ", members)}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using (Process process = Process.Start(start))
        {
            // Standard error is read asynchronously while standard output is read to its end, so a
            // full error pipe cannot block the child while the test waits on output.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }
    }

    [Fact]
    public void FirstLoadBuildsProxyAndForwardsEachMember()
    {
        string[] members = { "Draw", "GetLogicalNames", "GetInputParameters", "GetOutputParameters" };
        var run = Run(members);
        Assert.Equal(0, run.code);
        Assert.True(File.Exists(ProxyFile));
        // Empty entries are dropped because the output ends with a newline, leaving one line per
        // member in call order.
        Assert.Equal(members.Select(m => m + Names + "13.0.1361.0"), run.output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Theory]
    [InlineData(-60, "changed")]
    [InlineData(0, "13.0.1361.0")]
    public void ProxyIsRebuiltOnlyWhenOlderThanTemplate(int proxyAgeSeconds, string version)
    {
        // A run with no members only creates the subassembly, which is enough to build the proxy
        // file.
        Assert.Equal(0, Run().code);
        File.WriteAllText(Template, File.ReadAllText(Template).Replace("%Version_Proxy%", "changed"));
        var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Template, time);
        // With -60 the proxy is a minute older than the edited template, so "changed" is expected.
        // With 0 the times are equal and the old proxy keeps its version.
        File.SetLastWriteTimeUtc(ProxyFile, time.AddSeconds(proxyAgeSeconds));
        var run = Run("Draw");
        Assert.Equal(0, run.code);
        Assert.Equal("Draw" + Names + version, run.output.Trim());
    }

    [Fact]
    public void ProxyWithoutTemplateIsLoadedAsItIs()
    {
        Assert.Equal(0, Run().code);
        File.Delete(Template);
        var run = Run("Draw");
        Assert.Equal(0, run.code);
        Assert.Equal("Draw" + Names + "13.0.1361.0", run.output.Trim());
    }

    [Fact]
    public void TemplateThatDoesNotCompileFailsTypeInitialization()
    {
        // Nothing has run yet, so there is no proxy and the broken template must be compiled. The
        // host catches nothing, so the failure reaches standard error and the exit code.
        File.WriteAllText(Template, "not C#");
        var run = Run("Draw");
        Assert.NotEqual(0, run.code);
        Assert.Contains("TypeInitializationException", run.error);
        Assert.Contains("Failed to compile assembly from source!", run.error);
    }
}
