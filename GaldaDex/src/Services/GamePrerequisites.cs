/*
 * Checks the components the game client needs, the Visual C++ 14 runtimes (x64 and x86) and the
 * DirectX libraries, and installs the missing ones from the client's Addons folder, downloading an
 * absent installer from Microsoft first.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;

namespace GaldaDex.Services;

public static class GamePrerequisites
{
    public const string X64Problem = "Microsoft Visual C++ v14 x64";
    public const string X86Problem = "Microsoft Visual C++ v14 x86";
    public const string DirectXProblem = "DirectX";

    private const string RuntimesKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\";
    private const string DirectXLibrary = "d3dx9_43.dll";

    private static readonly HttpClient Http = new();

    /// <summary>
    /// Installers in the order they run: problem text, file name in Addons, download URL and
    /// silent switches.
    /// </summary>
    private static readonly (string Problem, string FileName, string Url, string Arguments)[] Installers =
    [
        (X64Problem, "vc_redist.x64.exe", "https://aka.ms/vs/17/release/vc_redist.x64.exe", "/install /quiet /norestart"),
        (X86Problem, "vc_redist.x86.exe", "https://aka.ms/vs/17/release/vc_redist.x86.exe", "/install /quiet /norestart"),
        (DirectXProblem, "dxwebsetup.exe",
            "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe", "/Q")
    ];

    /// <summary>
    /// The runtime versions found (null where missing) and whether the DirectX libraries are
    /// there; Problems names each missing part.
    /// </summary>
    public sealed class State
    {
        public State(Version? x64, Version? x86, bool directX)
        {
            X64 = x64;
            X86 = x86;
            DirectX = directX;
            var problems = new List<string>();
            if (x64 == null) problems.Add(X64Problem);
            if (x86 == null) problems.Add(X86Problem);
            if (!directX) problems.Add(DirectXProblem);
            Problems = problems.ToArray();
        }

        public bool Healthy => Problems.Length == 0;
        public string[] Problems { get; }
        public Version? X64 { get; }
        public Version? X86 { get; }
        public bool DirectX { get; }
    }

    public static State Check()
    {
        // The 32-bit library must be present for a 32-bit client and the native one for a 64-bit
        // client; on 32-bit Windows both folders are the same.
        var directX = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), DirectXLibrary)) &&
                      File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), DirectXLibrary));
        return new State(
            ReadRuntime(RegistryView.Registry64, "x64"),
            ReadRuntime(RegistryView.Registry32, "x86"),
            directX);
    }

    /// <summary>
    /// Runs the installer of every part that state lacks, elevated and silent, one after another,
    /// then checks again. An installer missing from Addons is downloaded there first.
    /// </summary>
    public static async Task<State> InstallMissingAsync(string gameRoot, State state, CancellationToken ct)
    {
        var addons = AddonsPathService.Resolve(gameRoot);
        foreach (var installer in Installers)
        {
            if (Array.IndexOf(state.Problems, installer.Problem) < 0)
            {
                continue;
            }

            var path = Path.Combine(addons, installer.FileName);
            if (!File.Exists(path))
            {
                await DownloadAsync(installer.Url, path, ct);
            }

            using var process = Process.Start(new ProcessStartInfo(path, installer.Arguments)
            {
                WorkingDirectory = addons,
                UseShellExecute = true,
                Verb = "runas"
            });
            if (process != null)
            {
                await process.WaitForExitAsync(ct);
            }
        }

        return Check();
    }

    private static async Task DownloadAsync(string url, string path, CancellationToken ct)
    {
        var part = path + ".part";
        using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
            await response.Content.CopyToAsync(file, ct);
        }

        File.Move(part, path, true);
    }

    private static Version? ReadRuntime(RegistryView view, string architecture)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var key = machine.OpenSubKey(RuntimesKey + architecture);
        if (key?.GetValue("Installed") is not int installed || installed != 1)
        {
            return null;
        }

        return key.GetValue("Major") is int major && key.GetValue("Minor") is int minor &&
               key.GetValue("Bld") is int build
            ? new Version(major, minor, build)
            : null;
    }
}
