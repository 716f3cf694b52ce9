using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One program of the game (the web API stand-in or the host) run as its own process, with its output kept.
    /// </summary>
    public sealed class Proc : IDisposable
    {
        public static readonly string Root = FindRoot();
        static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        readonly Process process;
        readonly List<string> output = new List<string>();
        int seen;
        public readonly string Name;

        Proc(string name, string dll, string args)
        {
            Name = name;
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = Root,
            };
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        static string FindRoot()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Game.slnx"))) return d.FullName;
            throw new InvalidOperationException("Game.slnx not found");
        }

        static string Built(string project, string dll) => Path.Combine(Root, project, "bin", Config, "net10.0", dll);

        /// <summary>Starts the web API stand-in on a free port, keeping its files in a new folder.</summary>
        public static Proc WebApi(out int port)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return WebApi(port, NewFolder());
        }

        /// <summary>Starts the web API stand-in on this port, keeping its files in this folder.</summary>
        public static Proc WebApi(int port, string folder)
        {
            Proc p = new Proc("web", Built("stubs/WebApi", "WebApi.dll"), port + " \"" + folder + "\"");
            p.WaitFor("127.0.0.1:" + port);
            return p;
        }

        /// <summary>Starts the host with a new data folder holding this config.ini.</summary>
        public static Proc Host(string name, string config, string dataFolder = null)
        {
            string data = dataFolder ?? NewFolder();
            File.WriteAllText(Path.Combine(data, "config.ini"), config);
            return new Proc(name, Built("example", "Host.dll"), "--data \"" + data + "\" --root \"" + Root + "\"") { DataFolder = data };
        }

        public string DataFolder { get; private set; }

        public static string NewFolder()
        {
            string d = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Types one line into the host.</summary>
        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Waits for an output line (after the ones already matched) holding the text; returns it.</summary>
        public string WaitFor(string text, double seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                lock (output)
                    for (int i = seen; i < output.Count; i++)
                        if (output[i].Contains(text)) { seen = i + 1; return output[i]; }
                if (process.HasExited) break;
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException(Name + ": no line with \"" + text + "\". Last lines:\n" + Tail());
        }

        /// <summary>True when a line after the ones already matched holds the text, within the time.</summary>
        public bool Sees(string text, double seconds)
        {
            try { WaitFor(text, seconds); return true; }
            catch (Xunit.Sdk.XunitException) { return false; }
        }

        /// <summary>Lines printed so far are not matched any more.</summary>
        public void SkipSeen()
        {
            lock (output) seen = output.Count;
        }

        /// <summary>The first output line holding the text, matched or not (null if none).</summary>
        public string First(string text)
        {
            lock (output) return output.FirstOrDefault(l => l.Contains(text));
        }

        public string Tail(int n = 40)
        {
            lock (output) return string.Join("\n", output.Skip(Math.Max(0, output.Count - n)));
        }

        public bool Exited => process.HasExited;

        public void Dispose()
        {
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(5000); } }
            catch (InvalidOperationException) { }
        }
    }
}

namespace Tests
{
    /// <summary>
    /// The web API stand-in and the game server, started once for all tests (the server keeps port 1616).
    /// </summary>
    public sealed class GameServer : IDisposable
    {
        public Proc Web { get; private set; }
        public readonly int WebPort;
        public Proc Server { get; private set; }

        public GameServer()
        {
            Web = Proc.WebApi(out WebPort);
            StartServer();
        }

        public void StartServer()
        {
            Web.SkipSeen();
            Server = Proc.Host("server", "isServer=true\nweb_domain=http://127.0.0.1:" + WebPort + "\n");
            Server.WaitFor("scene: carte du jeu");
            Web.WaitFor("load_world.php");
            Server.Send("wait 0.5");
        }

        /// <summary>Runs the steps while the web API stand-in is down, then starts it again on its port and folder.</summary>
        public void WithoutWeb(Action steps)
        {
            string folder = this.WebFolder();
            Web.Dispose();
            try { steps(); }
            finally { Web = Proc.WebApi(WebPort, folder); }
        }

        /// <summary>Quits the server as its operator would.</summary>
        public void StopServer()
        {
            Server.Send("quit");
            for (int i = 0; i < 100 && !Server.Exited; i++) Thread.Sleep(100);
            Server.Dispose();
        }

        /// <summary>A client showing the login screen, connected.</summary>
        public Proc Client(string name = "client")
        {
            Proc c = Proc.Host(name, "isServer=false\n");
            c.WaitFor("scene: connexion au jeu");
            c.Shows("/Menu principal/Statut", "Connecté au serveur");
            return c;
        }

        /// <summary>Registers an account, logs in, creates a character and plays it; returns at "carte du jeu", once the
        /// client lists its player.</summary>
        public Proc Player(string character, string clientName = "client")
        {
            Proc c = Client(clientName);
            string account = "u" + character;
            c.Register(account, account + "@example.org", "secret12", "secret12");
            c.WaitFor("Utilisateur inscrit avec succès");
            c.Login(account, "secret12");
            c.WaitFor("scene: selection du personnage");
            c.Send("click /Selection/UI/Creer");
            c.WaitFor("scene: creation du personnage");
            c.Send("type /Creation/UI/Nom " + character);
            c.Send("click /Creation/UI/Valider");
            c.WaitFor("scene: selection du personnage");
            c.Shows("/Selection/UI/Nom", character);
            c.Send("click /Selection/UI/Jouer");
            c.WaitFor("scene: carte du jeu");
            c.Shows("/Canvas/HUD/Nom", character);
            c.Position(character);
            return c;
        }

        public void Dispose()
        {
            Server?.Dispose();
            Web.Dispose();
        }

        public static string NewName() => "P" + Guid.NewGuid().ToString("N").Substring(0, 7);
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameServer> { }

    public static class Typing
    {
        public static void Register(this Proc c, string user, string email, string pw, string conf)
        {
            c.Send("click \"/Menu principal/BoutonPlus\"");
            c.Send("click \"/Menu principal/Plus/BoutonInscription\"");
            c.Send("type \"/Menu principal/Inscription/Identifiant\" \"" + user + "\"");
            c.Send("type \"/Menu principal/Inscription/Email\" \"" + email + "\"");
            c.Send("type \"/Menu principal/Inscription/MotDePasse\" \"" + pw + "\"");
            c.Send("type \"/Menu principal/Inscription/Confirmation\" \"" + conf + "\"");
            c.Send("click \"/Menu principal/Inscription/Valider\"");
        }

        public static void Login(this Proc c, string user, string pw)
        {
            c.Send("type \"/Menu principal/Identifiant\" \"" + user + "\"");
            c.Send("type \"/Menu principal/MotDePasse\" \"" + pw + "\"");
            c.Send("click \"/Menu principal/Connexion\"");
        }

        /// <summary>Asks the host to show an object until a line holds the text. One show at a time, each read after
        /// its echo: shows queued while the host is busy would print the same lines again, which a later wait for
        /// the same text would take for new ones.</summary>
        public static string Shows(this Proc c, string path, string text, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                c.Send("show \"" + path + "\"");
                try
                {
                    c.WaitFor("> show \"" + path + "\"", Math.Max(0.3, (until - DateTime.UtcNow).TotalSeconds));
                    return c.WaitFor(text, 0.3);
                }
                catch (Xunit.Sdk.XunitException) when (DateTime.UtcNow < until) { }
            }
        }
    }
}
