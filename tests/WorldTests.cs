using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Server and world jobs, run through the host against the server and the web API stand-in.</summary>
    [Collection("game")]
    public class WorldTests
    {
        readonly GameServer game;
        public WorldTests(GameServer game) { this.game = game; }

        [Fact]
        public void ServerLoadsTheWorldSpawnsCreaturesAndSavesOnQuit()
        {
            File.WriteAllText(Path.Combine(game.WebFolder(), "world.xml"), "<world><groups><group players=\"99\"/></groups><buildings>"
                + "<building name=\"Cabane\" id=\"900\" cid=\"99\" x=\"26.5\" y=\"27.5\" structure=\"50\" instanceId=\"0\">"
                + "<buildingItem id=\"1\" name=\"Pain\" qty=\"3\" equiped=\"0\" sellPrice=\"4\"/>"
                + "<buildingItem id=\"2\" name=\"Dague\" qty=\"1\" equiped=\"1\" sellPrice=\"0\"/></building></buildings></world>");
            game.StopServer();
            game.StartServer();
            game.Server.Send("list Building");
            game.Server.WaitFor("Cabane(Clone) (26.5, 27.5)");
            game.Server.Send("list Entity");
            Assert.Matches(@"Entity: 2 \[Loup \(.*, [5-9]\d\.\d\), Loup", game.Server.WaitFor("Entity:"));
            game.StopServer();
            game.Web.WaitFor("save_world.php -> 200 1 building(s)");
            string saved = File.ReadAllText(Path.Combine(game.WebFolder(), "world.xml"));
            Assert.Contains("name=\"Pain\" qty=\"3\"", saved);
            Assert.Contains("name=\"Dague\" qty=\"1\" equiped=\"1\"", saved);
            game.StartServer();
            game.Server.Send("list Building");
            game.Server.WaitFor("Cabane(Clone) (26.5, 27.5)");
        }

        [Fact]
        public void CharacterComesBackWhereItLeft()
        {
            string name = GameServer.NewName();
            string at, uid;
            using (Proc c = game.Player(name))
            {
                c.Move("Vertical", 1, 1);
                at = c.Position(name);
                uid = System.Text.RegularExpressions.Regex.Match(c.First("uid=\""), "uid=\"(\\d+)\"").Groups[1].Value;
            }
            game.Web.WaitFor("save_character.php -> 200 uid=" + uid + " ");
            using Proc again = game.Client();
            again.Login("u" + name, "secret12");
            again.WaitFor("scene: selection du personnage");
            again.Shows("/Selection/UI/Nom", name);
            again.Send("click /Selection/UI/Jouer");
            again.WaitFor("scene: carte du jeu");
            Assert.NotEqual("(25.0, 25.0)", at);
            Assert.Equal(at, again.Position(name));
        }

        [Fact]
        public void MovesReachTheOtherClientsAndADoubleClickFollowsAPath()
        {
            string n1 = GameServer.NewName(), n2 = GameServer.NewName();
            using Proc p1 = game.Player(n1, "p1");
            p1.Send("mouse 630 350");
            p1.Send("click /Player(Clone) double");
            p1.Send("wait 1");
            Assert.Equal("(24.5, 24.5)", p1.Position(n1));
            using Proc p2 = game.Player(n2, "p2");
            p1.Move("Horizontal", -1, 1);
            string at = p1.Position(n1);
            Assert.StartsWith("(22.", at);
            p2.Send("list Player");
            Assert.Contains(n1 + " " + at, p2.WaitFor("Player:"));
        }

        [Fact]
        public void EnteringTheForestShowsItsTitle()
        {
            using Proc c = game.Player(GameServer.NewName());
            c.Shows("/Canvas/HUD/Zone", "Village de Bourg-Clair");
            Assert.Contains("Getting audio clip", c.Tail());
            c.Move("Vertical", 1, 10.5);
            c.Shows("/Canvas/HUD/Zone", "Forêt des loups");
            c.Send("list Area");
            c.WaitFor("Area: 3 [Village (0.0, 0.0), Foret (0.0, 50.0), Sanctuaire (50.0, 0.0)]");
        }

        [Fact]
        public void ChatLineReachesTheOthersMaskedAndEmptyLinesAreNotSent()
        {
            string n1 = GameServer.NewName();
            using Proc p1 = game.Player(n1, "p1");
            using Proc p2 = game.Player(GameServer.NewName(), "p2");
            p1.Send("type /Canvas/Tchat/Saisie \"\"");
            p1.Send("key Return");
            p1.Send("type /Canvas/Tchat/Saisie \"bonjour espèce d'idiot\"");
            p1.Send("key Return");
            Assert.EndsWith("Texte: <color=green>" + n1 + "</color> : bonjour espèce d'*****",
                p2.Shows("/Canvas/Tchat/Zone/Texte", n1 + "</color> : bonjour espèce d'*****"));
        }

        [Fact]
        public void SwitchTargetThenContextMenuListsThePlayersActions()
        {
            using Proc p1 = game.Player(GameServer.NewName(), "p1");
            using Proc p2 = game.Player(GameServer.NewName(), "p2");
            for (int i = 0; i < 2; i++)
                foreach (string line in new[] { "axis SwitchTarget 1", "wait 0.2", "axis SwitchTarget 0", "wait 0.2" }) p1.Send(line);
            p1.Send("button ContextualMenu");
            p1.Shows("/Canvas/MenuContextuel", "Rejoindre le groupe");
            p1.Shows("/Canvas/MenuContextuel", "Échanger des objets");
        }
    }

    public static class WorldTyping
    {
        /// <summary>The web API stand-in's data folder, from its first line.</summary>
        public static string WebFolder(this GameServer game) =>
            Regex.Match(game.Web.Tail(int.MaxValue), "with data in (.+)").Groups[1].Value.Trim();

        /// <summary>Holds an axis for some seconds, then lets go.</summary>
        public static void Move(this Proc c, string axis, int value, double seconds)
        {
            c.Send("axis " + axis + " " + value);
            c.Send("wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            c.Send("axis " + axis + " 0");
            c.Send("wait 0.5");
        }

        /// <summary>Where the local player stands, as the host lists it.</summary>
        public static string Position(this Proc c, string name)
        {
            c.Send("list Player");
            return Regex.Match(c.WaitFor("Player:"), @"(?:Player\(Clone\)|" + name + @") (\([^)]*\))").Groups[1].Value;
        }
    }
}
