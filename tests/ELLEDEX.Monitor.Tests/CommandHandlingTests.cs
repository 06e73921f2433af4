/*
 * Drives each agent command and every GetVariable action type through the container
 * TestEnvironment builds, either as a one-shot ICommandHandler found by TryGetHandler or as a
 * TrackableCommand found by TryGetTrackableCommand and then run. Handlers report through the
 * shared RecordingCommandService. The GetVariable helpers expect its Statuses list to hold exactly
 * one entry, so a test that calls GetVariable twice clears the list in between. Each test instance
 * gets its own temporary folder and its own HKLM subkey name, and Dispose removes both. The last
 * tests subclass ExecuteShell to shorten its process timeout and check how long captured output is
 * trimmed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using ELLEDEX.Monitor.CommandHandlers.Automation;
using ELLEDEX.Monitor.CommandHandlers.Automation.Handlers;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.CommandHandlers.Commands;
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation.AgentActionStatus;
using ELLEDEX.Monitor.Types.Automation.Enums;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELLEDEX.Monitor.Tests
{
    /// <summary>
    /// Each command through the container the start builds and CommandHandler's lookups.
    /// </summary>
    public class CommandHandlingTests : IDisposable
    {
        /// <summary>
        /// Every Handle call in a test reports here, and GetVariableStatus reads its Statuses list,
        /// which keeps growing across calls until a test clears it.
        /// </summary>
        private readonly RecordingCommandService service = new RecordingCommandService();
        private readonly IContainer container;
        /// <summary>
        /// Named with a fresh GUID when the test instance is built, so test instances do not share
        /// files.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Only a name: the key is created by the tests that need it, which is why Dispose deletes
        /// it with throwOnMissingSubKey set to false.
        /// </summary>
        private readonly string registryPath = @"Software\ElledexTests\" + Guid.NewGuid();

        public CommandHandlingTests()
        {
            // Built once per test instance, so each test resolves handlers from its own container.
            container = TestEnvironment.BuildContainer(service);
        }

        public void Dispose()
        {
            container.Dispose();
            // Recursive, because tests leave files and an extracted zip tree in the folder.
            Directory.Delete(folder, true);
            Registry.LocalMachine.DeleteSubKeyTree(registryPath, false);
        }

        /// <summary>
        /// Arguments travel as a JSON string inside the Request, so the property names of the
        /// anonymous objects passed here are the names the handlers deserialize.
        /// </summary>
        private static Request NewRequest(Command command, object arguments) =>
            new Request { Command = command, Arguments = JsonConvert.SerializeObject(arguments) };

        /// <summary>
        /// GetVariable nests a second JSON layer: its own Parameters field is itself serialized, so
        /// the action's parameters are JSON inside JSON. The answer arrives as a status rather than
        /// a return value, and exactly one status with the identifier action1 is expected.
        /// </summary>
        private SetAgentActionStatusParameters GetVariableStatus(GetVariableActionType actionType, object parameters)
        {
            Handle(Command.GetVariable, new { ActionType = actionType, Identifier = "action1", Parameters = JsonConvert.SerializeObject(parameters) });
            var status = Assert.Single(service.Statuses);
            Assert.Equal("action1", status.Identifier);
            return status;
        }

        /// <summary>
        /// A successful status carries a JSON object in Result, and the action's answer is its
        /// Value property, for example 5 for FileSize on a five-byte file. Result is also the
        /// assertion message, so a failure shows the handler's error text.
        /// </summary>
        private JToken GetVariable(GetVariableActionType actionType, object parameters = null)
        {
            // Null parameters become an empty object, so action types without inputs still send a
            // Parameters field.
            var status = GetVariableStatus(actionType, parameters ?? new { });
            Assert.True(status.Outcome, status.Result);
            return JObject.Parse(status.Result)["Value"];
        }

        /// <summary>
        /// Failures are statuses with Outcome false; nothing is thrown to the test.
        /// </summary>
        private void AssertGetVariableFails(GetVariableActionType actionType, object parameters)
        {
            Assert.False(GetVariableStatus(actionType, parameters).Outcome);
        }

        /// <summary>
        /// Takes the one-shot handler path and asserts that a handler exists first, so a missing
        /// mapping fails here instead of as a null reference.
        /// </summary>
        private void Handle(Command command, object arguments)
        {
            var request = NewRequest(command, arguments);
            Assert.True(container.TryGetHandler(request, out ICommandHandler handler));
            handler.Handle(request, service);
        }

        /// <summary>
        /// Takes the trackable path: the command gets a fresh Guid id and runs synchronously, then
        /// it is returned so the test can read Outcome and Output.
        /// </summary>
        private TrackableCommand Run(Command command, object arguments)
        {
            Assert.True(container.TryGetTrackableCommand(NewRequest(command, arguments), Guid.NewGuid(), out TrackableCommand trackableCommand));
            trackableCommand.Run();
            return trackableCommand;
        }

        private string CreateFile(string name, string content)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        // GetVariable, one action type a test.

        [Fact]
        public void CheckProcessRunning_FindsARunningProcessAndNotAMissingOne()
        {
            // The process is started as sleep but searched for as sleep.exe, so a match shows the
            // handler accepts the name with the extension.
            using (var process = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                try
                {
                    Assert.True((bool)GetVariable(GetVariableActionType.CheckProcessRunning, new { AppNames = new[] { "no-such-process", "sleep.exe" } }));
                }
                finally
                {
                    // Killed in finally, so a failed assertion does not leave the 30-second
                    // process running.
                    process.Kill();
                }
            }

            // Clears the first status, because GetVariableStatus requires exactly one.
            service.Statuses.Clear();
            Assert.False((bool)GetVariable(GetVariableActionType.CheckProcessRunning, new { AppNames = new[] { "no-such-process" } }));
        }

        [Fact]
        public void CheckRegistryKeys_FindsAValueOrAKey()
        {
            // Only the value Present is created; nothing named Missing ever exists under the key.
            using (var key = Registry.LocalMachine.CreateSubKey(registryPath))
                key.SetValue("Present", "1");

            // The last path segment is tried as a value name: Missing fails and Present matches,
            // and one hit is enough for true.
            Assert.True((bool)GetVariable(GetVariableActionType.CheckRegistryKeys, new { RegistryKeys = new[] { @"HKLM\" + registryPath + @"\Missing", @"HKLM\" + registryPath + @"\Present" } }));
            service.Statuses.Clear();
            // The bare key path, with no value segment, is found as a key.
            Assert.True((bool)GetVariable(GetVariableActionType.CheckRegistryKeys, new { RegistryKeys = new[] { @"HKLM\" + registryPath } }));
            service.Statuses.Clear();
            // An absent value that is only checked as a value still lets the later entries be checked.
            Assert.True((bool)GetVariable(GetVariableActionType.CheckRegistryKeys, new { RegistryKeys = new[] { @"HKLM\" + registryPath + @"\Missing" + ResourceStringDecoder.GetString(-735861901), @"HKLM\" + registryPath + @"\Present" } }));
            service.Statuses.Clear();
            // When only absent entries are given, the result is a successful false, not a failed
            // status.
            Assert.False((bool)GetVariable(GetVariableActionType.CheckRegistryKeys, new { RegistryKeys = new[] { @"HKLM\" + registryPath + @"\Missing" } }));
        }

        [Fact]
        public void CheckServiceRunning_KnownRunningServiceIsFoundAndUnknownIsNot()
        {
            // TestEnvironment.RunningService names a service that must be running on the test
            // machine for this to pass.
            Assert.True((bool)GetVariable(GetVariableActionType.CheckServiceRunning, new { AppNames = new[] { "no-such-service", TestEnvironment.RunningService } }));
            service.Statuses.Clear();
            Assert.False((bool)GetVariable(GetVariableActionType.CheckServiceRunning, new { AppNames = new[] { "no-such-service" } }));
        }

        [Fact]
        public void FileContains_FindsASubstringOnAnyLine()
        {
            // The needle is on the second line, so the search covers more than the first line.
            var path = CreateFile("log.txt", "first line\nsecond needle line\n");
            Assert.True((bool)GetVariable(GetVariableActionType.FileContains, new { FilePath = path, Substrings = new[] { "absent", "needle" } }));
            service.Statuses.Clear();
            Assert.False((bool)GetVariable(GetVariableActionType.FileContains, new { FilePath = path, Substrings = new[] { "absent" } }));
        }

        [Fact]
        public void FileExists_IsTrueWhenAnyNameExistsInTheFolder()
        {
            CreateFile("present.txt", "x");
            // Each name is looked up in DirectoryName, and one present name is enough.
            Assert.True((bool)GetVariable(GetVariableActionType.FileExists, new { DirectoryName = folder, FileNames = new[] { "absent.txt", "present.txt" } }));
            service.Statuses.Clear();
            Assert.False((bool)GetVariable(GetVariableActionType.FileExists, new { DirectoryName = folder, FileNames = new[] { "absent.txt" } }));
        }

        [Fact]
        public void FileSize_GivesTheLengthAndZeroForAMissingFile()
        {
            // The path below uses %NAME% syntax, so the size is only read if the handler expands
            // environment variables first.
            Environment.SetEnvironmentVariable("ELLEDEX_TEST_FOLDER", folder);
            CreateFile("five.txt", "12345");
            Assert.Equal(5, (long)GetVariable(GetVariableActionType.FileSize, new { FilePath = "%ELLEDEX_TEST_FOLDER%/five.txt" }));
            service.Statuses.Clear();
            // A missing file gives a successful 0, where FileContents and FileTimestamp report a
            // failure.
            Assert.Equal(0, (long)GetVariable(GetVariableActionType.FileSize, new { FilePath = Path.Combine(folder, "absent.txt") }));
        }

        [Fact]
        public void FileTimestamp_GivesTheLastWriteTimeInUtc()
        {
            var path = CreateFile("stamped.txt", "x");
            // Written in UTC and expected back in UTC in the yyyy-MM-dd HH:mm:ss layout, so the
            // local time zone must not shift it.
            File.SetLastWriteTimeUtc(path, new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc));
            Assert.Equal("2026-03-04 05:06:07", (string)GetVariable(GetVariableActionType.FileTimestamp, new { FilePath = path }));
        }

        [Fact]
        public void FileVersion_GivesTheFourVersionParts()
        {
            // A bare file name with no folder; the expected four-part string is that executable's
            // version.
            Assert.Equal("1.0.0.0", (string)GetVariable(GetVariableActionType.FileVersion, new { FilePath = "ELLEDEX.Monitor.exe" }));
        }

        [Fact]
        public void GetCpuArchitecture_MapsTheProcessorArchitecture()
        {
            // The architecture comes back as the text X64, which ties this test to a 64-bit host.
            Assert.Equal("X64", (string)GetVariable(GetVariableActionType.GetCpuArchitecture));
        }

        [Fact]
        public void IsUserLoggedIn_SeesTheSessionInUtmp()
        {
            // Passes only when the test run itself has a logged-in session.
            Assert.True((bool)GetVariable(GetVariableActionType.IsUserLoggedIn));
        }

        [Fact]
        public void IsUserActive_SeesTheSessionActive()
        {
            // Passes only when that session is also active.
            Assert.True((bool)GetVariable(GetVariableActionType.IsUserActive));
        }

        [Fact]
        public void GetRegistryValue_GivesTheValueAsText()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(registryPath))
            {
                // One value each of the DWORD, binary and multi-string kinds, whose text forms
                // differ.
                key.SetValue("Count", 42, RegistryValueKind.DWord);
                key.SetValue("Bytes", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);
                key.SetValue("Lines", new[] { "a", "b" }, RegistryValueKind.MultiString);
            }

            Assert.Equal("42", (string)GetVariable(GetVariableActionType.GetRegistryValue, new { RegistryValue = @"HKLM\" + registryPath + @"\Count" }));
            service.Statuses.Clear();
            // Bytes 1, 2, 3 come back as the Base64 text AQID, and the long hive name
            // HKEY_LOCAL_MACHINE is accepted as well as HKLM.
            Assert.Equal("AQID", (string)GetVariable(GetVariableActionType.GetRegistryValue, new { RegistryValue = @"HKEY_LOCAL_MACHINE\" + registryPath + @"\Bytes" }));
            service.Statuses.Clear();
            // The entries of a multi-string are joined with a newline.
            Assert.Equal("a\nb", (string)GetVariable(GetVariableActionType.GetRegistryValue, new { RegistryValue = @"HKLM\" + registryPath + @"\Lines" }));
            service.Statuses.Clear();
            // A missing value is a successful status whose Value is JSON null, not a failure.
            Assert.Equal(JTokenType.Null, GetVariable(GetVariableActionType.GetRegistryValue, new { RegistryValue = @"HKLM\" + registryPath + @"\Missing" }).Type);
        }

        [Fact]
        public void Is64BitOs_AnswersForThisMachine()
        {
            Assert.Equal(Environment.Is64BitOperatingSystem, (bool)GetVariable(GetVariableActionType.Is64BitOs));
        }

        [Fact]
        public void FileContents_GivesAtMost2048Characters()
        {
            // 3000 characters are written and 2048 are expected back: the contents are cut at
            // 2048, not rejected.
            var path = CreateFile("long.txt", new string('a', 3000));
            Assert.Equal(new string('a', 2048), (string)GetVariable(GetVariableActionType.FileContents, new { FilePath = path }));
        }

        [Fact]
        public void AgentWorkingDir_IsTheAgentFolderWithASeparator()
        {
            // Any trailing slash is trimmed from the base directory and exactly one is added back,
            // so the handler's result must end in a single separator.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/", (string)GetVariable(GetVariableActionType.AgentWorkingDir));
        }

        // GetVariable's error paths are reported as failed statuses.

        [Fact]
        public void GetVariable_ReportsHandlerErrorsAsFailedStatuses()
        {
            // An empty name list is an error, not a plain false.
            AssertGetVariableFails(GetVariableActionType.CheckProcessRunning, new { AppNames = new string[0] });
            service.Statuses.Clear();
            AssertGetVariableFails(GetVariableActionType.CheckServiceRunning, new { AppNames = new string[0] });
            service.Statuses.Clear();
            // A missing file fails here, unlike FileSize, which answers 0.
            AssertGetVariableFails(GetVariableActionType.FileContents, new { FilePath = Path.Combine(folder, "absent.txt") });
            service.Statuses.Clear();
            AssertGetVariableFails(GetVariableActionType.FileTimestamp, new { FilePath = Path.Combine(folder, "absent.txt") });
            service.Statuses.Clear();
            // An HKCU path fails here, just as the registry commands refuse that hive.
            AssertGetVariableFails(GetVariableActionType.GetRegistryValue, new { RegistryValue = @"HKCU\Software\Value" });
            service.Statuses.Clear();
            // An action type outside the enum's defined values becomes a failed status rather than
            // an exception.
            AssertGetVariableFails((GetVariableActionType)999, new { });
        }

        // The eight commands.

        [Fact]
        public void DeleteFile_DeletesAPathRelativeToTheWorkingFolder()
        {
            var name = Guid.NewGuid() + ".tmp";
            // The file is created in WorkingDir.FullPath and named without a folder, so the delete
            // only works if a relative FilePath is resolved against that folder.
            var path = Path.Combine(WorkingDir.FullPath, name);
            File.WriteAllText(path, "x");
            Handle(Command.DeleteFile, new { FilePath = name });
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void SetRegistry_SetsAValueOfTheGivenKind()
        {
            // The value arrives as text; with ValueKind DWord, the text 7 must be stored as the
            // number 7.
            Handle(Command.SetRegistry, new { RegistryPath = @"HKLM\" + registryPath + @"\Count", Value = "7", ValueKind = RegistryValueKind.DWord });
            // Without a ValueKind, the value is read back below as the string agent.
            Handle(Command.SetRegistry, new { RegistryPath = @"HKLM\" + registryPath + @"\Name", Value = "agent", Is32Bit = true });

            using (var key = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                Assert.Equal(7, key.GetValue("Count"));
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Count"));
                Assert.Equal("agent", key.GetValue("Name"));
            }
        }

        [Fact]
        public void DeleteRegistry_DeletesAValueOrAWholeKey()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(registryPath))
            {
                key.SetValue("Gone", "1");
                key.SetValue("Kept", "1");
                key.CreateSubKey("Child").Dispose();
            }

            // A path ending in a value name deletes only that value, leaving Kept.
            Handle(Command.DeleteRegistry, new { RegistryPath = @"HKLM\" + registryPath + @"\Gone" });
            using (var key = Registry.LocalMachine.OpenSubKey(registryPath))
                Assert.Equal(new[] { "Kept" }, key.GetValueNames());

            // A trailing backslash leaves an empty last segment, and the whole key goes, subkey
            // Child included.
            Handle(Command.DeleteRegistry, new { RegistryPath = @"HKLM\" + registryPath + @"\" });
            Assert.Null(Registry.LocalMachine.OpenSubKey(registryPath));
        }

        [Fact]
        public void RegistryCommands_RefuseTheCurrentUserHive()
        {
            // The short form HKCU and the long form HKEY_CURRENT_USER both throw ArgumentException
            // straight out of Handle.
            Assert.Throws<ArgumentException>(() => Handle(Command.SetRegistry, new { RegistryPath = @"HKCU\Software\Value", Value = "1" }));
            Assert.Throws<ArgumentException>(() => Handle(Command.DeleteRegistry, new { RegistryPath = @"HKEY_CURRENT_USER\Software\Value" }));
        }

        [Fact]
        public void ExecuteFile_RunsTheFileWithArgumentsInItsFolder()
        {
            // pwd prints the folder, which shows WorkingDirectory is applied; the captured output
            // keeps its trailing newline.
            var command = Run(Command.ExecuteFile, new { FilePath = "/bin/sh", Arguments = "-c pwd", WorkingDirectory = folder, CaptureOutput = true, ExecuteAsSystem = true });
            Assert.True(command.Outcome);
            Assert.Equal(folder + "\n", command.Output);
        }

        [Fact]
        public void ExecuteShell_RunsTheLineThroughCmd()
        {
            // Both echoes appear, so the whole line, && included, is run by a shell.
            var command = Run(Command.ExecuteShell, new { CommandLine = "echo one && echo two", CaptureOutput = true });
            Assert.True(command.Outcome);
            Assert.Equal("one\ntwo\n", command.Output);
        }

        [Fact]
        public void ExecuteShell_WithoutCaptureGivesNoOutput()
        {
            // Without CaptureOutput, Output stays null rather than empty.
            var command = Run(Command.ExecuteShell, new { CommandLine = "echo one" });
            Assert.True(command.Outcome);
            Assert.Null(command.Output);

            // More output than a pipe holds does not block the process.
            var running = Task.Run(() => Run(Command.ExecuteShell, new { CommandLine = "head -c 200000 /dev/zero" }));
            // The 30-second limit turns a blocked write into a test failure instead of a hung
            // test.
            Assert.True(running.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(running.Result.Outcome);
        }

        [Fact]
        public void ExecutePowershell_RunsTheScript()
        {
            // The doubled single quote and the $(...) subexpression come through intact only if
            // the script reaches PowerShell unchanged, giving "it's 3".
            var command = Run(Command.ExecutePowershell, new { Script = "$a = 'it''s'; Write-Output \"$a $(1 + 2)\"", CaptureOutput = true });
            Assert.True(command.Outcome, command.Output);
            Assert.Equal("it's 3\n", command.Output);
        }

        [Fact]
        public async Task GetUrl_DownloadsToTheFileItNames()
        {
            // A free local port for an HttpListener that answers one request with a body naming
            // the requested path.
            var port = TestEnvironment.FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var serve = Task.Run(() =>
                {
                    // GetContext blocks until the command's single request arrives, and the serve
                    // task ends after one response.
                    var context = listener.GetContext();
                    var body = Encoding.UTF8.GetBytes("payload for " + context.Request.Url.AbsolutePath);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                var path = Path.Combine(folder, "download.txt");
                var command = Run(Command.GetUrl, new { Url = $"http://127.0.0.1:{port}/file.txt", FilePath = path });

                Assert.True(command.Outcome, command.Output);
                // On success, Output is the destination path, not the downloaded text.
                Assert.Equal(path, command.Output);
                Assert.Equal("payload for /file.txt", File.ReadAllText(path));
                // Awaited last, so an exception in the listener task still fails the test.
                await serve;
            }
        }

        [Fact]
        public void UnzipFile_ExtractsIntoTheFolder()
        {
            var zipPath = Path.Combine(folder, "archive.zip");
            // One entry under a subfolder; the archive is disposed and written out before the
            // command opens it.
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("inner/readme.txt").Open()))
                writer.Write("zipped");

            var destination = Path.Combine(folder, "out");
            var command = Run(Command.UnzipFile, new { ZipFilePath = zipPath, DestinationFolder = destination });

            Assert.True(command.Outcome, command.Output);
            // Output is the destination folder, and the nested inner/readme.txt shows that folders
            // in entry names are recreated.
            Assert.Equal(destination, command.Output);
            Assert.Equal("zipped", File.ReadAllText(Path.Combine(destination, "inner", "readme.txt")));
        }

        [Fact]
        public void TrackableCommand_RecordsAFailureAsItsOutcome()
        {
            // A missing zip does not throw out of Run; the failure shows as Outcome false with an
            // Output that names the file.
            var command = Run(Command.UnzipFile, new { ZipFilePath = Path.Combine(folder, "absent.zip"), DestinationFolder = folder });
            Assert.False(command.Outcome);
            Assert.Contains("absent.zip", command.Output);
        }

        [Fact]
        public void CommandAboveTheKnownMaximum_IsAMissingCommandRecordedAsFailed()
        {
            // 99 is past the last defined Command value.
            var request = new Request { Command = (Command)99 };
            // TryGetTrackableCommand still returns true, with a command already marked failed,
            // while TryGetHandler returns false for the same request; running the command leaves
            // Outcome false.
            Assert.True(container.TryGetTrackableCommand(request, Guid.NewGuid(), out TrackableCommand command));
            Assert.False(command.Outcome);
            Assert.False(container.TryGetHandler(request, out ICommandHandler _));
            command.Run();
            Assert.False(command.Outcome);
        }

        // The process rules the three Execute commands rest on.

        private sealed class ShortTimeoutShell : ExecuteShell
        {
            /// <summary>
            /// Passes a fresh Guid and the container's own services into ExecuteShell's
            /// constructor, so only the timeout differs from the registered command.
            /// </summary>
            public ShortTimeoutShell(Request request, IContainer container)
                : base(request, Guid.NewGuid(), container.Resolve<IUserServer>(), container.Resolve<IRuntimeSettings>(), container.Resolve<IProcessService>(), container.Resolve<IWorkingDir>())
            {
            }

            /// <summary>
            /// The test below needs this value to end a 5-second sleep well under 4 seconds.
            /// </summary>
            protected override int ProcessTimeout => 500;
        }

        [Fact]
        public void ExecuteShell_FailsWhenTheProcessOutlivesItsTimeout()
        {
            var watch = Stopwatch.StartNew();
            // Built directly rather than resolved from the container, so the timeout override
            // takes effect.
            var command = new ShortTimeoutShell(NewRequest(Command.ExecuteShell, new { CommandLine = "sleep 5", ExecuteAsSystem = true }), container).TrackableCommandState;
            command.Run();

            Assert.False(command.Outcome);
            // Finishing under 4 seconds shows the process was stopped at the timeout, not waited
            // out.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));
        }

        [Fact]
        public void ExecuteShell_OutputLongerThanTheBufferKeepsItsEnd()
        {
            // About 1.1 million characters of a, then END, which is more than the 1 MiB capture
            // buffer.
            var command = Run(Command.ExecuteShell, new { CommandLine = "head -c 1100000 /dev/zero | tr '\\\\000' a; echo END", CaptureOutput = true });

            Assert.True(command.Outcome);
            // Exactly 1048576 characters are kept and the text ends with END, so the oldest output
            // is dropped and the end survives.
            Assert.Equal(1024 * 1024, command.Output.Length);
            Assert.EndsWith("aEND\n", command.Output);
        }
    }
}
