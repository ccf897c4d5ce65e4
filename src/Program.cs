/*
 * Watches a TeamSpeak client process and restarts it when it has stopped or when its newest log
 * line reports a disconnect. On first run, Main reads the client path, server address, log folder
 * and nickname from the console and saves them through Settings. On later runs it loads them once
 * all four are set. It then checks the newest log for a minimum client version before starting a
 * ten-second timer. On each tick OnTimedEvent looks for a process named after the configured
 * executable and launches one with a connect link if none exists. Otherwise it reads the newest
 * log and kills and relaunches the client when a new last line contains a known error phrase.
 */
using System;
using System.Collections;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;

namespace TsAutoRestart
{
    class Program
    {
        static string minTsClient = "TeamSpeak Client 3.5.6";
        static String path = "";
        static String ip = "";
        static String name = "";
        static String logFile = "";
        /// <summary>
        /// The interval is 10000 ms, so a check runs every ten seconds once Start is called;
        /// Elapsed handlers run on thread-pool threads rather than on the Main thread.
        /// </summary>
        static System.Timers.Timer timer = new System.Timers.Timer(10000);
        static ArrayList logFileArray = new ArrayList();
        /// <summary>
        /// These phrases are searched for as plain, case-sensitive substrings of the newest log
        /// line; a match on any one of them counts as not connected.
        /// </summary>
        static String[] errors = new string[] { "Disconnected or forced to leave", "Connect status: Disconnected", "No TSDNS found" };
        static TsAutoRestart.Properties.Settings settings = new TsAutoRestart.Properties.Settings();
        /// <summary>
        /// Holds the last line that checkIfTSconnected saw on the previous tick and starts empty,
        /// so the first read reports whatever line is last in the log.
        /// </summary>
        static String latestLine = string.Empty;

        static void Main(string[] args)
        {

           
            // The handler is attached before either branch, so both paths only need to call
            // timer.Start.
            timer.Elapsed += OnTimedEvent;
            if (!checkConfigExists())
            {
                Console.WriteLine("Gib den pfad zu deinem ts an. zb: C:\\Program Files (x86)\\teamspeak\\ts3client_win64.exe");
                path = Console.ReadLine();
                if(checkIfPathHasTsexe(path) == true)
                {
                    Console.WriteLine("Gib die ts ip ein von dem server wozu die Verbindung hergestellt werden soll zb. ts.voiceserver.example");
                    ip = Console.ReadLine();
                    Console.WriteLine("Gib den pfad zu deinen TS logs an zb. C:\\Program Files (x86)\\teamspeak\\config\\logs");
                    logFile = Console.ReadLine();
                    Console.WriteLine("Gib deinen ts namen ein");
                    name = Console.ReadLine();
                    // The timer handler reads the saved settings, not these static fields, so the
                    // values must be saved before the timer starts.
                    saveInfo(ip,path,name,logFile);
                    Console.WriteLine("Einstellungen abgeschlossen! Sobald dein teamspeak abstürzt wird es nun automatisch neugestartet und die verbindung zu " + ip + " wird Hergestellt!");
                    // The version check reads the newest file in the log folder just entered, so
                    // that folder needs at least one file.
                    if (!checkTSversion())
                    {
                        Console.WriteLine("min ts version : "+minTsClient+"\n\nBitte update dein teamspeak oder melde dich bei dem ersteller des Programs für Hilfe!");
                        return;
                    }
                    timer.Start();
                }
                else
                {
                    Console.WriteLine("Die datei ts3client_win64.exe wurde in diesem Pfad nicht gefunden!");
                }
            }
            else
            {
               
                if (!checkTSversion())
                {
                    Console.WriteLine("min ts version : " + minTsClient + "\n\nBitte update dein teamspeak oder melde dich bei dem ersteller des Programs für Hilfe!");
                    return;
                }
                Console.WriteLine("Einstellungen geladen! Sobald dein teamspeak abstürzt wird es nun automatisch neugestartet und die verbindung zu " + settings.tsIp + " wird Hergestellt!");
                timer.Start();
            }
            // ReadKey keeps Main alive while the timer fires in the background; a key press lets
            // Main return and ends the program.
            Console.ReadKey();
        }

        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
           

            if (!getProcessRunning())
            {
                

                Console.WriteLine("Not running Going to restart...");
                // The client is started with a ts3server link carrying the server, a fixed port
                // 9987 and the nickname, encoded for the link, so it connects on launch.
                Process.Start(settings.path, " ts3server://" + settings.tsIp + "?port=9987&nickname=" + Uri.EscapeDataString(settings.tsName));
                
            }
            else
            {
                Console.WriteLine("ts already running");
                // When the last log line has not changed since the previous tick,
                // checkIfTSconnected returns "", which contains no error phrase and so counts as
                // connected.
                bool connected = checkIfConnectedSuccess(checkIfTSconnected());
                if(connected == false)
                {
                    Console.WriteLine("Terminate process!");
                    // Every process with the configured name is killed before the relaunch below.
                    stopTs3Process();
                    Process.Start(settings.path, " ts3server://" + settings.tsIp + "?port=9987&nickname=" + Uri.EscapeDataString(settings.tsName));

                }
                else
                {
                    Console.WriteLine("Connected: "+connected);
                }
            }
        }

        private static bool checkConfigExists()
        {
            bool configExists;
            
            // All four values must be non-empty; their defaults are "", so a first run always
            // takes the setup branch.
            if(settings.tsIp != "" && settings.path != "" && settings.tsName != "" && settings.logFile != "" )
            {
                configExists = true;
            }
            else
            {
                configExists = false;
            }
            return configExists;
        }

        private static bool checkIfConnectedSuccess(string info)
        {
            bool connected;
            
            if (errors.Any(c => info.Contains(c)))
            {
                connected = false;
            }
            else
            {
                connected = true;
            }
            return connected;
        }

        /// <summary>
        /// Returns the newest log line if it differs from the one seen on the previous call,
        /// otherwise "", and updates latestLine either way. FileShare.ReadWrite lets the file be
        /// read while the client still has it open for writing.
        /// </summary>
        private static string checkIfTSconnected()
        {
            string info = string.Empty;
            var file = new FileStream(getNewestLogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            string line;
            logFileArray.Clear();
            using (var sr = new StreamReader(file))
            {
                while ((line = sr.ReadLine()) != null)
                {
                 
                    // logFileArray holds the lines of this read alone; its last element is the
                    // newest line.
                    logFileArray.Add(line);
                }
              
            }

            String newestLine = logFileArray[logFileArray.Count - 1].ToString();
            
            if(newestLine != latestLine)
            {
               
                info = newestLine;
            }
            else
            {
                info = "";
            }
            latestLine = newestLine;
            return info;
        }

        private static bool checkTSversion()
        {
            bool versionOk = false;
            // Takes the text after the last space of minTsClient, here "3.5.6", and parses it as a
            // Version.
            var minVersion = Version.Parse(minTsClient.Substring(minTsClient.LastIndexOf(' ') + 1));
            var file = new FileStream(getNewestLogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            string line;
            using (var sr = new StreamReader(file))
            {
                while ((line = sr.ReadLine()) != null)
                {
                    // The version check passes if the newest log names this version or a newer one.
                    var version = Regex.Match(line, @"TeamSpeak Client (\d+(?:\.\d+){1,3})");
                    // Version compares field by field, so 3.5.10 counts as newer than 3.5.6; the
                    // loop stops at the first line that qualifies, and the result stays false if
                    // none does.
                    if(version.Success && Version.Parse(version.Groups[1].Value) >= minVersion)
                    {
                        versionOk = true;
                        break;
                    }
                }
            }
            

            return versionOk;
        }
        
        /// <summary>
        /// Returns true as soon as one process name matches; because of the break, the counter
        /// never goes above 1.
        /// </summary>
        private static bool getProcessRunning()
        {
            int i = 0;
            bool running ;
            string exe = System.IO.Path.GetFileNameWithoutExtension(settings.path);
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                // Matching is by the file name taken from settings.path, without its extension.
                if (process.ProcessName == exe)
                {
                    i++;
                    break;
                }
            }
            if(i > 0)
            {
                running = true;
            }
            else
            {
                running = false;
            }
            return running;
        }

        private static void stopTs3Process()
        {
            string exe = System.IO.Path.GetFileNameWithoutExtension(settings.path);
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if(process.ProcessName == exe)
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Picks the file in settings.logFile with the latest LastWriteTime; subfolders are not
        /// searched, and the folder must hold at least one file.
        /// </summary>
        private static string getNewestLogFile()
        {
           
            var directory = new DirectoryInfo(settings.logFile);

            var newest = directory.GetFiles().OrderByDescending(f => f.LastWriteTime).First();
            
            return newest.FullName;
        }

        /// <summary>
        /// Writes all four values to the user-scoped settings and persists them with Save, so the
        /// next start finds them and skips the setup prompts.
        /// </summary>
        private static void saveInfo(String tsIp, String pfad,String name,String logFile)
        {
            settings.path = pfad;
            settings.tsIp = tsIp;
            settings.tsName = name;
            settings.logFile = logFile;
            settings.Save();
        }

        /// <summary>
        /// Only checks that some file exists at the path; its name is not compared with the
        /// expected executable.
        /// </summary>
        private static bool checkIfPathHasTsexe(String path)
        {
            bool exists;
            if (File.Exists(path))
            {
                exists = true;
            }
            else
            {
                exists = false;
            }
            return exists;
        }

        
      


    }
}
