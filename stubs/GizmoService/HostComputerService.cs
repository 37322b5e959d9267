// Stand-in for the host's remote file and process channel to client PCs
// (Gizmo.Server.Services.Repositories.IHostComputerService). Client PC N is the folder
// <root>/N: Windows paths map into it, files are handled for real and programs run as local
// processes with the PC's folders as their environment.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Gizmo.Web.Api.Models;

namespace Gizmo.Server.Services.Repositories
{
    public interface IHostComputerService { }

    public sealed partial class HostComputerService(string root, HostConnections connections) : IHostComputerService
    {
        /// <summary>Windows environment folders and the folder each maps to under the PC's root.</summary>
        private static readonly Dictionary<string, string> Folders = new(StringComparer.OrdinalIgnoreCase)
        {
            ["TEMP"] = "Temp", ["TMP"] = "Temp", ["WINDIR"] = "Windows", ["SystemRoot"] = "Windows",
            ["ProgramData"] = "ProgramData", ["ProgramFiles"] = "Program Files", ["APPDATA"] = "AppData/Roaming",
            ["LOCALAPPDATA"] = "AppData/Local", ["USERPROFILE"] = "User", ["SystemDrive"] = "C",
        };

        private readonly ConcurrentDictionary<(int HostId, int ProcessId), (Process Process, string FileName)> _processes = new();

        public string HostRoot(int hostId) => Path.Combine(root, hostId.ToString());

        /// <summary>Expands %VARIABLES% and drive letters into the PC's folder, with / for \.</summary>
        public string MapPath(int hostId, string path)
        {
            var expanded = Variable().Replace(path, match => Folders.TryGetValue(match.Groups[1].Value, out var folder)
                ? Path.Combine(HostRoot(hostId), folder) : match.Value).Replace('\\', '/');
            expanded = Drive().Replace(expanded, match => Path.Combine(HostRoot(hostId), match.Groups[1].Value.ToUpperInvariant()) + "/");
            return Path.GetFullPath(expanded);
        }

        private string Connected(int hostId, string path)
        {
            if (!connections.IsConnected(hostId)) throw new IOException($"Host {hostId} is not connected.");
            return MapPath(hostId, path);
        }

        public Task FileSystemCreateDirectoryAsync(int hostId, string path, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Connected(hostId, path));
            return Task.CompletedTask;
        }

        public async Task FileSystemWriteAsync(int hostId, FileSystemOpenModel file, Stream content, CancellationToken cancellationToken)
        {
            var path = Connected(hostId, file.Path);
            await using var output = new FileStream(path, file.Mode, FileAccess.Write, file.Share);
            await content.CopyToAsync(output, cancellationToken);
        }

        public Task<(Stream Content, string Path, long Length)> FileSystemOpenReadAsync(int hostId, FileSystemOpenModel file, CancellationToken cancellationToken)
        {
            var path = Connected(hostId, file.Path);
            Stream stream = new FileStream(path, file.Mode, FileAccess.Read, file.Share);
            return Task.FromResult((stream, file.Path, stream.Length));
        }

        public Task<bool> FileSystemExistsAsync(int hostId, string path, CancellationToken cancellationToken)
        {
            var local = Connected(hostId, path);
            return Task.FromResult(File.Exists(local) || Directory.Exists(local));
        }

        public Task FileSystemDeleteAsync(int hostId, string path, bool recursive, CancellationToken cancellationToken)
        {
            var local = Connected(hostId, path);
            if (Directory.Exists(local)) Directory.Delete(local, recursive);
            else File.Delete(local);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the program as a local process: powershell.exe runs under pwsh, and a file that
        /// starts with #! under its interpreter. WaitTimeout is in seconds; ExitCode stays null
        /// when the process outlives it.
        /// </summary>
        public async Task<SystemProcessCreateResultModel> ProcessCreateAsync(int hostId, SystemProcessCreateModel model, CancellationToken cancellationToken)
        {
            var fileName = Connected(hostId, model.FileName);
            var arguments = Variable().Replace(model.Arguments ?? "", match => Folders.TryGetValue(match.Groups[1].Value, out _)
                ? MapPath(hostId, match.Value) : match.Value).Replace('\\', '/');
            var start = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true };
            if (Path.GetFileName(fileName).Equals("powershell.exe", StringComparison.OrdinalIgnoreCase))
            {
                start.FileName = "pwsh";
                start.Arguments = arguments;
            }
            else if (Interpreter(fileName) is { } interpreter)
            {
                var parts = interpreter.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                start.FileName = parts[0];
                start.Arguments = (parts.Length > 1 ? parts[1] + " " : "") + "\"" + fileName + "\" " + arguments;
            }
            else
            {
                start.FileName = fileName;
                start.Arguments = arguments;
            }
            start.WorkingDirectory = model.WorkingDirectory is { Length: > 0 } directory ? Connected(hostId, directory) : HostRoot(hostId);
            foreach (var (variable, folder) in Folders)
            {
                var local = Path.Combine(HostRoot(hostId), folder);
                Directory.CreateDirectory(local);
                start.Environment[variable] = local;
            }
            var process = Process.Start(start) ?? throw new IOException("The process did not start.");
            _processes[(hostId, process.Id)] = (process, fileName);
            int? exitCode = null;
            if (model.WaitForExit)
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                wait.CancelAfter(TimeSpan.FromSeconds(Math.Max(0, model.WaitTimeout)));
                try
                {
                    await process.WaitForExitAsync(wait.Token);
                    exitCode = process.ExitCode;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
            }
            return new SystemProcessCreateResultModel { ProcessId = process.Id, ExitCode = exitCode };
        }

        public Task<SystemProcessModuleModel> ProcessesModuleAsync(int hostId, int processId, CancellationToken cancellationToken)
            => Task.FromResult(new SystemProcessModuleModel
            {
                FileName = _processes.TryGetValue((hostId, processId), out var entry) && !entry.Process.HasExited ? entry.FileName : null,
            });

        public Task ProcessTerminateAsync(int hostId, int processId, TerminateProcessParameters parameters, CancellationToken cancellationToken)
        {
            if (_processes.TryRemove((hostId, processId), out var entry) && !entry.Process.HasExited)
                entry.Process.Kill(parameters.Tree);
            return Task.CompletedTask;
        }

        private static string? Interpreter(string fileName)
        {
            if (!File.Exists(fileName)) return null;
            using var reader = new StreamReader(fileName);
            var first = reader.ReadLine();
            return first is not null && first.StartsWith("#!", StringComparison.Ordinal) ? first[2..].Trim() : null;
        }

        [GeneratedRegex("%([A-Za-z]+)%")]
        private static partial Regex Variable();

        [GeneratedRegex("^([A-Za-z]):/")]
        private static partial Regex Drive();
    }
}
