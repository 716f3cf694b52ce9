using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Server and world tests, run through the host against the server and the web API stand-in.</summary>
    [Collection("game")]
    public class WorldTests
    {
        readonly GameServer game;
        public WorldTests(GameServer game) { this.game = game; }

        [Fact]
        public void ServerLoadsTheWorldSpawnsCreaturesAndSavesOnQuit()
        {
            string name = GameServer.NewName();
            game.Player(name).Dispose();
            string cid = Regex.Match(game.Saved(name), "<character id=\"(\\d+)\"").Groups[1].Value;
            game.StopServer();
            File.WriteAllText(Path.Combine(game.WebFolder(), "world.xml"), "<world><groups><group players=\"99," + cid + "\"/></groups><buildings>"
                + "<building name=\"Cabane\" id=\"900\" cid=\"99\" x=\"26.5\" y=\"27.5\" structure=\"50\" instanceId=\"0\">"
                + "<buildingItem id=\"1\" name=\"Pain\" qty=\"3\" equiped=\"0\" sellPrice=\"4\"/>"
                + "<buildingItem id=\"2\" name=\"Dague\" qty=\"1\" equiped=\"1\" sellPrice=\"0\"/></building></buildings></world>");
            game.StartServer();
            game.Server.Send("list Building");
            game.Server.WaitFor("Cabane(Clone) (26.5, 27.5)");
            game.Server.Send("list Entity");
            Assert.Matches(@"Entity: 2 \[Loup \(.*, [5-9]\d\.\d\), Loup", game.Server.WaitFor("Entity:"));
            // A character of a saved group joins it again
            using Proc c = game.Replay(name, null, s => s, false);
            c.Send("button ContextualMenu");
            c.Shows("/Canvas/MenuContextuel", "Quitter le groupe");
            game.StopServer();
            game.Web.WaitFor("save_world.php -> 200 1 building(s)");
            string saved = File.ReadAllText(Path.Combine(game.WebFolder(), "world.xml"));
            Assert.Contains("name=\"Pain\" qty=\"3\"", saved);
            Assert.Contains("name=\"Dague\" qty=\"1\" equiped=\"1\"", saved);
            game.StartServer();
            game.Server.Send("list Building");
            game.Server.WaitFor("Cabane(Clone) (26.5, 27.5)");
            game.FreshWorld();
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
            again.Dispose();
            game.Saved(name);
            // Off every map tile the player is still saved, in the area he was last in
            using (game.Replay(name, null, s => Regex.Replace(s, " map=\"[^\"]*\" x=\"[^\"]*\" y=\"[^\"]*\"", " map=\"Village\" x=\"75\" y=\"75\""), false)) { }
            Assert.Contains("map=\"Village\" x=\"75\" y=\"75\"", game.Saved(name));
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
            Assert.True(float.Parse(at.Substring(1, at.IndexOf(',') - 1), System.Globalization.CultureInfo.InvariantCulture) < 24f, at);
            p2.Send("list Player");
            Assert.Contains(n1 + " " + at, p2.WaitFor("Player:"));
        }

        [Fact]
        public void EnteringTheForestShowsItsTitle()
        {
            // The walks wake wolves near the forest's edge, and one put back to sleep in mid-step keeps going, out of the forest.
            try
            {
                using Proc c = game.Player(GameServer.NewName());
                c.Shows("/Canvas/HUD/Zone", "Village de Bourg-Clair");
                Assert.Contains("Getting audio clip", c.Tail());
                // The title is that of the last area entered. Just past the village's edge, the server's next position may put
                // the player's copy on its client back over that edge (the copy runs a little ahead between positions, and a
                // wolf's hit pulls it towards the wolf): it enters the village again, then leaves it without entering the
                // forest anew. So the player walks back out of the forest and in again.
                bool inForest = false;
                for (int i = 0; i < 5 && !inForest; i++)
                {
                    if (i > 0) c.Move("Vertical", -1, 3);
                    c.Move("Vertical", 1, i == 0 ? 10.5 : 3);
                    c.Send("show \"/Canvas/HUD/Zone\"");
                    inForest = c.WaitFor("/Zone:").Contains("Forêt des loups");
                }
                Assert.True(inForest, c.Tail());
                c.Send("list Area");
                c.WaitFor("Area: 3 [Village (0.0, 0.0), Foret (0.0, 50.0), Sanctuaire (50.0, 0.0)]");
            }
            finally { game.RestartForSleepingWolves(); }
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

        [Fact]
        public void WolfAttacksAndDefendsThenDiesAndDropsLootItsKillerSees()
        {
            try
            {
                string name = GameServer.NewName();
                using Proc c = game.Replay(name, "Loup", s => s.Replace("<skills />",
                    "<skills><skill name=\"Frappe\" level=\"20\" xp=\"0\" barIndex=\"0\" /></skills>"));
                c.Send("wait 2");
                c.Send("click /Loup");
                for (int i = 0; i < 4; i++) c.Send("click /Canvas/BarreCompetences/Slot1\nwait 1.6");
                c.Send("click /Canvas/Tchat/Canaux/Combats");
                c.Shows("/Canvas/Tchat/Zone/Texte", "Vous infligez <color=red>3</color> dégâts à <color=red>Loup</color>");
                c.Shows("/Canvas/Tchat/Zone/Texte", "Loup</color> ");
                c.Send("hover \"/ObjetAuSol(Clone)\"");
                c.Shows("/Canvas/Panel/Messages", "TexteAnime(Clone): Cornes");
            }
            finally { game.RestartForSleepingWolves(); }
        }

        [Fact]
        public void HungerAndThirstFallLifeAndManaComeBackAndTheDeadRiseAtTheAltar()
        {
            try
            {
                string name = GameServer.NewName();
                using (Proc c = game.Replay(name, null, s => Regex.Replace(s, "hunger=\"100\" thirst=\"100\" life=\"25\"(.*) mana=\"20\"",
                    "hunger=\"50\" thirst=\"50\" life=\"10\"$1 mana=\"5\"").Replace("map=\"Village\" x=\"25\" y=\"25\"", "map=\"Sanctuaire\" x=\"95\" y=\"5\"")))
                {
                    c.Send("wait 20.5");
                    c.Position(name);
                }
                string saved = game.Saved(name);
                Assert.Contains("hunger=\"49\" thirst=\"49\"", saved);
                Assert.True(float.Parse(Regex.Match(saved, " life=\"([\\d.]+)\"").Groups[1].Value, CultureInfo.InvariantCulture) > 13);
                Assert.True(float.Parse(Regex.Match(saved, " mana=\"([\\d.]+)\"").Groups[1].Value, CultureInfo.InvariantCulture) > 8);

                // A wolf's hit lands at 28 % plus the ratio of its agility to the target's: with its usual agility the player
                // could be missed until the wolf wanders out of the player's reach and falls asleep.
                using Proc d = game.Replay(name, "Loup", s => Regex.Replace(s, "hunger=\"[^\"]*\" thirst=\"[^\"]*\" life=\"[^\"]*\"",
                    "hunger=\"0\" thirst=\"0\" life=\"1\"").Replace("agility=\"1\"", "agility=\"0.01\""), false);
                d.Shows("/Canvas/HUD/Zone", "Sanctuaire des âmes", 40);
                Assert.Matches(@"^\(5\d\.\d, \d\.\d\)$", d.Position(name));
                d.Send("axis Horizontal 1\naxis Vertical 1\nwait 15\naxis Horizontal 0\naxis Vertical 0");
                d.Shows("/Canvas/HUD/Zone", "Village de Bourg-Clair", 30);
            }
            finally { game.RestartForSleepingWolves(); }
        }

        [Fact]
        public void SoupStrengthensForItsDurationWithItsIconAndBreadFeedsWithoutDuration()
        {
            string name = GameServer.NewName();
            game.Server.Send("list Effect");
            int before = int.Parse(Regex.Match(game.Server.WaitFor("Effect:"), @"Effect: (\d+)").Groups[1].Value);
            using (Proc c = game.Replay(name, null, s => s.Replace("hunger=\"100\" thirst=\"100\"", "hunger=\"10\" thirst=\"50\"")
                .Replace("<items />", "<items><item name=\"Soupe\" qty=\"2\" equiped=\"0\" /><item name=\"Pain\" qty=\"1\" equiped=\"0\" /></items>")))
            {
                c.Send("click /Canvas/HUD/Inventaire");
                c.Shows("/Canvas/Inventaire/Objets/Soupe", "Text: 2");
                c.Send("click /Canvas/Inventaire/Objets/Soupe right");
                c.Shows("/Canvas/HUD/Effets", "Titre: Revigoré");
                c.Shows("/Canvas/Inventaire/Objets/Soupe", "Text: 1");
                game.Server.Send("list Effect");
                Assert.Contains("Effect: " + (before + 1) + " [", game.Server.WaitFor("Effect:"));
                c.Send("click /Canvas/Inventaire/Objets/Pain right");
                c.Shows("/Canvas/HUD/Effets", "Titre: Rassasié");
                game.Server.Send("list Effect");
                Assert.Contains("Effect: " + (before + 1) + " [", game.Server.WaitFor("Effect:"));
            }
            string saved = game.Saved(name);
            Assert.Contains("hunger=\"90\" thirst=\"70\"", saved);
            Assert.Contains("strength=\"1\"", saved);
            game.Server.Send("list Effect");
            Assert.Contains("Effect: " + before + " [", game.Server.WaitFor("Effect:"));
        }
    }

    public static class WorldTyping
    {
        static string CharacterFile(GameServer game, string name) =>
            Directory.GetFiles(Path.Combine(game.WebFolder(), "characters")).First(f => File.ReadAllText(f).Contains("name=\"" + name + "\""));

        /// <summary>The character as the web API keeps it, once the server saved it.</summary>
        public static string Saved(this GameServer game, string name)
        {
            string file = CharacterFile(game, name), id = Regex.Match(File.ReadAllText(file), "<character id=\"(\\d+)\"").Groups[1].Value;
            while (!game.Web.WaitFor("save_character.php -> 200").EndsWith(" cid=" + id)) { }
            return File.ReadAllText(file);
        }

        /// <summary>Creates the character (or takes its last save), changes the save, puts it in the forest where the
        /// server lists the entity named at (if given), and plays it again; returns once the client lists its player.</summary>
        public static Proc Replay(this GameServer game, string name, string at, Func<string, string> change, bool create = true)
        {
            if (create) game.Player(name).Dispose();
            string file = CharacterFile(game, name), saved = change(create ? game.Saved(name) : File.ReadAllText(file));
            if (at != null)
            {
                game.Server.Send("list Entity");
                Match m = Regex.Match(game.Server.WaitFor("Entity:"), at + @"(?:\(Clone\))? \(([-\d.]+), ([-\d.]+)\)");
                saved = Regex.Replace(saved, " map=\"[^\"]*\" x=\"[^\"]*\" y=\"[^\"]*\"", " map=\"Foret\" x=\"" + m.Groups[1] + "\" y=\"" + m.Groups[2] + "\"");
            }
            File.WriteAllText(file, saved);
            Proc c = game.Client();
            try
            {
                c.Login("u" + name, "secret12");
                c.Shows("/Selection/UI/Nom", "Nom: " + name);
                c.Send("click /Selection/UI/Jouer");
                c.WaitFor("scene: carte du jeu");
                c.Position(name);
                return c;
            }
            catch { c.Dispose(); throw; }
        }
        /// <summary>The web API stand-in's data folder, from its first line.</summary>
        public static string WebFolder(this GameServer game) =>
            Regex.Match(game.Web.Tail(int.MaxValue), "with data in (.+)").Groups[1].Value.Trim();

        /// <summary>Wolves woken by a test roam as far as the village: the next tests start with a fresh server.</summary>
        public static void RestartForSleepingWolves(this GameServer game)
        {
            game.StopServer();
            game.StartServer();
        }

        /// <summary>A fresh server on an empty world, so buildings of earlier tests are not in the way.</summary>
        public static void FreshWorld(this GameServer game)
        {
            game.StopServer();
            File.WriteAllText(Path.Combine(game.WebFolder(), "world.xml"), "<world><groups/><buildings/></world>");
            game.StartServer();
        }

        /// <summary>Holds an axis for some seconds, then lets go.</summary>
        public static void Move(this Proc c, string axis, int value, double seconds)
        {
            c.Send("axis " + axis + " " + value);
            c.Send("wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            c.Send("axis " + axis + " 0");
            c.Send("wait 0.5");
        }

        /// <summary>Where the local player stands, as the host lists it. Just after "carte du jeu" the server's spawn
        /// of the player may not have reached the client yet: the list is asked again until it holds the player.</summary>
        public static string Position(this Proc c, string name)
        {
            for (var until = DateTime.UtcNow.AddSeconds(10); ; c.Send("wait 0.2"))
            {
                c.Send("list Player");
                string at = Regex.Match(c.WaitFor("Player:"), @"(?:Player\(Clone\)|" + name + @") (\([^)]*\))").Groups[1].Value;
                if (at != "" || DateTime.UtcNow > until) return at;
            }
        }
    }
}
