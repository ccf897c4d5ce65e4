/*
 * Exercises the built program end to end. Each test starts it under `script` with its own HOME,
 * waits for its German prompts in the captured output and writes answers to its input, then checks
 * what it prints and which client processes are running. The fixture builds a temporary root
 * holding the home folder, a copy of the client and the client's log folder. Every run is kept in
 * a list so that Dispose can kill it, then kill the clients started from this root and delete the
 * root. Clients are matched by process name and by a command line read from /proc, so the tests
 * need Linux.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

// The program finds and kills the client by its process name on the whole machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TsAutoRestart.Tests
{
    // Runs the built program as a user does: in a terminal given by `script`, with a HOME of its
    // own and the client stand-in from stubs/ copied into a folder of its own.
    public sealed class ProgramTests : IDisposable
    {
        const string Server = "srv.test", Nickname = "Tester";
        const string Link = "ts3server://" + Server + "?port=9987&nickname=" + Nickname;
        readonly string root = Directory.CreateTempSubdirectory("tsautorestart").FullName;
        readonly List<Run> runs = new();
        /// <summary>
        /// Not constant because the theory renames the client file; Client and Clients both read
        /// it, so it has to be set before the file is copied or started.
        /// </summary>
        string name = "ts3client_win64";
        string Client => Path.Combine(root, "client", name);
        string Logs => Path.Combine(root, "client", "config", "logs");

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "home", ".local", "share"));
            Directory.CreateDirectory(Logs);
            // The copy sits under this test's root, which lets Clients tell it apart from other
            // processes with the same name.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ts3client_win64"), Client);
            // Started once, as a user does, so that its log exists.
            StartClient().Kill();
        }

        [Fact]
        public void FirstStartAsksAndStartsTheClient()
        {
            var run = Start();
            // A path to a missing file makes the program complain; the run is then killed because
            // no further prompts are answered.
            run.Answer("Gib den pfad zu deinem ts an", Path.Combine(root, "nowhere", "ts3client_win64"));
            run.WaitFor("Die datei ts3client_win64.exe wurde in diesem Pfad nicht gefunden!");
            run.Kill();

            run = Start();
            Setup(run);
            Assert.Contains("die verbindung zu " + Server + " wird Hergestellt!", run.Output);
            WaitForClient();
            run.WaitFor("Not running Going to restart...");
        }

        [Fact]
        public void LaterStartLoadsTheSettings()
        {
            Setup(Start());
            // The answers saved under the shared HOME by this run are what the next run has to
            // load without asking again.
            runs[0].Kill();

            var run = Start();
            run.WaitFor("Einstellungen geladen!");
            Assert.Contains("die verbindung zu " + Server + " wird Hergestellt!", run.Output);
            Assert.DoesNotContain("Gib den pfad", run.Output);
            run.WaitFor("Not running Going to restart...");
        }

        [Fact]
        public void OnlyAnOlderClientEndsTheProgram()
        {
            // Version 3.5.5 is below the minimum the program reports, so it has to exit on its
            // own.
            File.WriteAllText(Path.Combine(Logs, "old.log"), "TeamSpeak Client 3.5.5\nconnected\n");
            var run = Start();
            Setup(run);
            run.WaitFor("min ts version : TeamSpeak Client 3.5.6");
            run.WaitFor("Bitte update dein teamspeak");
            Assert.True(run.Script.WaitForExit(5000));

            File.WriteAllText(Path.Combine(Logs, "new.log"), "TeamSpeak Client 3.10.0\nconnected\n");
            Start().WaitFor("Einstellungen geladen!");
        }

        [Fact]
        public void ACrashedClientIsStartedAgain()
        {
            Setup(Start());
            int first = WaitForClient();
            // A different id carrying the link then shows that the program noticed the missing
            // client and started a new one.
            Process.GetProcessById(first).Kill();
            WaitForClient(first);
        }

        [Theory]
        [InlineData("ts3client_win64")]
        [InlineData("teamspeak")] // the program finds the client by the file name it was given
        public void ADisconnectedClientIsKilledAndStartedAgain(string file)
        {
            name = file;
            // Overwrite is needed when the name is unchanged, because the constructor already
            // copied the file under the default name.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ts3client_win64"), Client, true);
            // Started before the program, so this client must be found by the program and then
            // killed.
            var old = StartClient();
            var run = Start();
            Setup(run);
            // Logs are named by time, so the greatest name is the newest log, the one the running
            // client writes.
            File.AppendAllText(Directory.GetFiles(Logs).Max()!, "Connect status: Disconnected\n");

            run.WaitFor("Terminate process!");
            int restarted = WaitForClient(old.Id);
            Assert.True(old.WaitForExit(5000));
            run.WaitFor("Connected: True");
            Assert.Contains(restarted, Clients().Keys);
        }

        [Fact]
        public void AKeyPressEndsTheProgram()
        {
            var run = Start();
            Setup(run);
            // A single character with no newline; `script -e` passes on the program's own exit
            // code, which must be 0.
            run.Script.StandardInput.Write("x");
            Assert.True(run.Script.WaitForExit(5000));
            Assert.Equal(0, run.Script.ExitCode);
        }

        Run Start()
        {
            runs.Add(new Run(Path.Combine(root, "home")));
            return runs[^1];
        }

        void Setup(Run run)
        {
            run.Answer("Gib den pfad zu deinem ts an", Client);
            run.Answer("Gib die ts ip ein", Server);
            run.Answer("Gib den pfad zu deinen TS logs an", Logs);
            run.Answer("Gib deinen ts namen ein", Nickname);
            run.WaitFor("Einstellungen abgeschlossen!");
        }

        // Starts the stand-in and waits until it has written its log, named by the time.
        Process StartClient()
        {
            // The count taken before the start makes the loop wait for a new file, and then for
            // that file to be fully written.
            int logs = Directory.GetFiles(Logs).Length;
            var client = Process.Start(Client);
            while (Directory.GetFiles(Logs).Length == logs
                || !File.ReadAllText(Directory.GetFiles(Logs).Max()!).EndsWith("connected\n")) Thread.Sleep(50);
            return client;
        }

        // The running stand-ins started from this test's folder, by id, with their command lines.
        Dictionary<int, string> Clients()
        {
            var clients = new Dictionary<int, string>();
            foreach (var process in Process.GetProcessesByName(name))
            {
                // The /proc command line separates arguments with NUL bytes, yet the path and the
                // link each sit inside one argument, so Contains still finds them.
                try { clients[process.Id] = File.ReadAllText($"/proc/{process.Id}/cmdline"); }
                catch (IOException) { } // it ended meanwhile
            }
            return clients.Where(c => c.Value.Contains(Client)).ToDictionary();
        }

        // Waits for a stand-in other than the given one, started with the link for the answers.
        int WaitForClient(int other = 0)
        {
            var until = DateTime.Now.AddSeconds(30);
            int id;
            // FirstOrDefault on no match gives a pair with Key 0, so 0 means none yet; the default
            // `other` of 0 excludes no real process.
            while ((id = Clients().FirstOrDefault(c => c.Key != other && c.Value.Contains(Link)).Key) == 0)
            {
                Assert.True(DateTime.Now < until, "no client was started with " + Link);
                Thread.Sleep(200);
            }
            return id;
        }

        public void Dispose()
        {
            // The runs go first so that the program cannot start a new client after the clients
            // below are killed.
            runs.ForEach(run => run.Kill());
            foreach (int id in Clients().Keys)
            {
                try { Process.GetProcessById(id).Kill(); }
                catch (ArgumentException) { } // it ended meanwhile
            }
            Directory.Delete(root, true);
        }

        sealed class Run
        {
            public readonly Process Script;
            readonly StringBuilder output = new();

            public Run(string home)
            {
                string program = Path.Combine(AppContext.BaseDirectory, "TsAutoRestart.dll");
                // -q drops script's own messages, -e returns the child's exit code, -c names the
                // command, and /dev/null discards the typescript.
                var start = new ProcessStartInfo("script", new[] { "-qec", $"dotnet '{program}'", "/dev/null" })
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                start.Environment["HOME"] = home;
                Script = Process.Start(start)!;
                // The handler runs on another thread while Output reads, hence the lock.
                Script.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
                Script.BeginOutputReadLine();
            }

            public string Output { get { lock (output) return output.ToString(); } }

            public void WaitFor(string text)
            {
                var until = DateTime.Now.AddSeconds(30);
                while (!Output.Contains(text))
                {
                    // Fails after 30 seconds and shows the whole output seen so far.
                    Assert.True(DateTime.Now < until, $"no \"{text}\" in:\n{Output}");
                    Thread.Sleep(100);
                }
            }

            public void Answer(string question, string answer)
            {
                WaitFor(question);
                Script.StandardInput.WriteLine(answer);
            }

            public void Kill()
            {
                // Killing the whole tree also ends the dotnet process under script, and waiting
                // makes sure it is gone before anything else uses the same HOME.
                Script.Kill(true);
                Script.WaitForExit();
            }
        }
    }
}
