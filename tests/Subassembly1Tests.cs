/*
 * Runs the host program end to end against a subassembly whose proxy dll is built from a template,
 * and checks its output and exit code. Each test works in its own temporary copy of the host
 * directory, launches the host under mono through Run, and reads the combined output. The tests
 * cover the first build, rebuilding only when the template is newer than the proxy, reusing an
 * existing proxy, and a template that does not compile.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

public class Subassembly1Tests : IDisposable
{
    private const string Xaml = "9f8d1670b5534027944e781c64916041";

    /// <summary>
    /// Single throws unless the test assembly carries exactly one HostDir metadata entry.
    /// </summary>
    private static readonly string HostDir = typeof(Subassembly1Tests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "HostDir").Value!;

    // The static constructor runs once a process and the proxy dll stays on disk: each test starts from a fresh copy.
    private readonly string _dir = Directory.CreateTempSubdirectory("CivilHost").FullName;

    public Subassembly1Tests()
    {
        foreach (string file in Directory.GetFiles(HostDir).Where(f => !f.Contains("_Proxy.dll")))
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string Template => Path.Combine(_dir, "ProxyDllTemplate.tpl");

    private string ProxyDll => Path.Combine(_dir, Xaml + "_Proxy.dll");

    private (int ExitCode, string Output) Run()
    {
        var start = new ProcessStartInfo("mono", $"CivilHost.exe {Xaml}.dll Subassembly.Subassembly1")
        {
            WorkingDirectory = _dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(start)!;
        // Reading stderr asynchronously while stdout is read to its end keeps a full pipe on
        // either stream from blocking the child process.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Stdout comes first, then stderr, so any error text lands at the end of the returned
        // output.
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void FirstRunCompilesTheProxyAndForwardsTheFourCallsInTheHostsOrder()
    {
        var (exitCode, output) = Run();

        Assert.Equal(0, exitCode);
        string[] expected = ["GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw"];
        // RemoveEmptyEntries drops the empty entry left by the trailing newline; any extra line,
        // stderr included, fails the comparison.
        Assert.Equal(expected.Select(m => $"{m} {Xaml} 11.0.656.0"), output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.True(File.Exists(ProxyDll));
    }

    [Fact]
    public void ProxyIsCompiledAgainOnlyWhenTheTemplateIsNewer()
    {
        string first = Run().Output;
        // Only a rebuilt proxy shows " changed" after the version.
        File.WriteAllText(Template, File.ReadAllText(Template).Replace("%Version_Proxy%", "%Version_Proxy% changed"));

        // With the template one minute older than the proxy, the output must stay the same as the
        // first run.
        File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyDll).AddMinutes(-1));
        Assert.Equal(first, Run().Output);

        File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyDll).AddMinutes(1));
        Assert.Contains($"Draw {Xaml} 11.0.656.0 changed", Run().Output);
    }

    [Fact]
    public void ExistingProxyIsUsedWhenTheTemplateIsGone()
    {
        string first = Run().Output;
        File.Delete(Template);

        Assert.Equal((0, first), Run());
    }

    [Fact]
    public void TemplateThatDoesNotCompileFailsTheRun()
    {
        File.WriteAllText(Template, "not C#");

        var (exitCode, output) = Run();

        Assert.NotEqual(0, exitCode);
        Assert.Contains("Failed to compile assembly from source!", output);
    }
}
