using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Account tests, run as a player would through the host against the server and the web API stand-in.</summary>
    [Collection("game")]
    public class AccountTests
    {
        /// <summary>
        /// Scene object paths. The quoted forms in commands keep the space in "Menu principal"
        /// inside a single argument.
        /// </summary>
        const string Menu = "/Menu principal", Form = "/Menu principal/Inscription";
        readonly GameServer game;
        /// <summary>
        /// xUnit passes in the collection's shared GameServer, so a server stopped here affects
        /// every other test in the collection.
        /// </summary>
        public AccountTests(GameServer game) { this.game = game; }

        [Fact]
        public void BackToTheLoginScreenAfterRetourOrAServerDropReconnectsOneHandler()
        {
            using Proc c = game.Client();
            string name = c.NewAccount();
            c.Login(name, "secret12");
            c.WaitFor("scene: selection du personnage");
            c.Send("click /Selection/UI/Retour");
            c.WaitFor("scene: connexion au jeu");
            c.Shows(Menu + "/Statut", "Connecté au serveur");
            c.Login(name, "secret12");
            c.WaitFor("scene: selection du personnage");
            try
            {
                // With the server stopped, the client must drop back to the login screen, and
                // Connexion must refuse with an error.
                game.StopServer();
                c.WaitFor("scene: connexion au jeu");
                c.Shows(Menu + "/Statut", "Serveur injoignable");
                c.Send("click \"" + Menu + "/Connexion\"");
                c.Shows(Menu + "/Erreur", "Le serveur n'est pas accessible");
            }
            finally { if (game.Server.Exited) game.StartServer(); }
            // The client reconnects on its own once the server is back.
            c.Shows(Menu + "/Statut", "Connecté au serveur");
            c.Send("list Untagged");
            string objects = c.WaitFor("Untagged:");
            // After two returns to the login scene there must still be exactly one NetworkHandler
            // object among the untagged ones, and the Son object must still be present.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(objects, @"\bNetworkHandler \("));
            Assert.Contains("Son (", objects);
            c.Login(name, "secret12");
            c.WaitFor("scene: selection du personnage");
        }

        [Fact]
        public void RegisterChecksEachFieldThenRefusesTheSameNameTwice()
        {
            using Proc c = game.Client();
            string name = GameServer.NewName();
            c.Send("click \"" + Menu + "/BoutonPlus\"");
            c.Send("click \"" + Menu + "/Plus/BoutonInscription\"");
            // Each Fill breaks one rule in turn: a 2-character name, an email without a dot after
            // the @, a 3-character password, then a mismatched confirmation. Each failure shows
            // its own error.
            c.Fill("ab", name + "@example.org", "secret12", "secret12");
            c.Shows(Form + "/Erreur", "Identifiant incorrect (3 char. min)");
            c.Fill(name, name + "@example", "secret12", "secret12");
            c.Shows(Form + "/Erreur", "Format de l'adresse email incorrect");
            c.Fill(name, name + "@example.org", "abc", "abc");
            c.Shows(Form + "/Erreur", "Mot de passe incorrect (6 char. min)");
            c.Fill(name, name + "@example.org", "secret12", "secret13");
            c.Shows(Form + "/Erreur", "Les mots de passe ne correspondent pas");
            c.Fill(name, name + "@example.org", "secret12", "secret12");
            c.Shows(Form, "Inscription réussie.");
            c.Send("wait 1.5");
            // Same name with another email: the refusal must come from the existing user, not from
            // the email.
            c.Register(name, name + "2@example.org", "secret12", "secret12");
            c.Shows(Form + "/Erreur", "L'utilisateur existe déjà.");
        }

        [Fact]
        public void LogInRefusesAWrongPasswordAndRemembersTheFields()
        {
            string name;
            string data;
            using (Proc c = game.Client())
            {
                name = c.NewAccount();
                c.Login(name, "wrong12");
                c.Shows(Menu, "Identifiants incorrects");
                c.Send("click \"" + Menu + "/SeSouvenir\"");
                c.Login(name, "secret12");
                c.WaitFor("scene: selection du personnage");
                // The data folder outlives the first client, so a second client can start on the
                // same preferences.
                data = c.DataFolder;
            }
            using Proc again = Proc.Host("client", "isServer=false\n", data);
            again.WaitFor("scene: connexion au jeu");
            again.Shows(Menu + "/Identifiant", "[" + name + "]");
            again.Shows(Menu + "/MotDePasse", "[secret12]");
            // "(x)" is how the ticked SeSouvenir box is shown.
            again.Shows(Menu + "/SeSouvenir", "(x)");
            string prefs = Path.Combine(data, "prefs.xml");
            // The remembered password is not kept in plain text in prefs.xml.
            Assert.DoesNotContain("secret12", File.ReadAllText(prefs));
            // Unticked, the fields are no longer kept
            again.Send("click \"" + Menu + "/SeSouvenir\"");
            again.Login(name, "secret12");
            again.WaitFor("scene: selection du personnage");
            // After unticking, even the name is gone from prefs.xml.
            Assert.DoesNotContain(name, File.ReadAllText(prefs));
        }

        [Fact]
        public void CharactersAreListedAndBrowsed()
        {
            using Proc c = game.Client();
            c.Login(c.NewAccount(), "secret12");
            c.WaitFor("scene: selection du personnage");
            string a = GameServer.NewName(), b = GameServer.NewName();
            c.Create(a);
            c.Create(b);
            c.Shows("/Selection/UI/Nom", a);
            // Suivant wraps around from the last character back to the first, so b is followed by
            // a. Precedent from a goes back to b.
            c.Send("click /Selection/UI/Suivant");
            c.Shows("/Selection/UI/Nom", b);
            c.Send("click /Selection/UI/Suivant");
            c.Shows("/Selection/UI/Nom", a);
            c.Send("click /Selection/UI/Precedent");
            c.Shows("/Selection/UI/Nom", b);
        }

        [Fact]
        public void ACreatedCharacterKeepsItsGenderHairAndColours()
        {
            using Proc c = game.Client();
            c.Login(c.NewAccount(), "secret12");
            c.WaitFor("scene: selection du personnage");
            string name = GameServer.NewName();
            c.Send("click /Selection/UI/Creer");
            c.WaitFor("scene: creation du personnage");
            c.Send("click /Creation/UI/Femme");
            c.Send("click /Creation/UI/BoutonPeau");
            c.Send("click /Creation/UI/Peau/Female/Foncee");
            c.Send("click /Creation/UI/BoutonCheveux");
            c.Send("click /Creation/UI/Cheveux/Female/Tresses");
            c.Send("click /Creation/UI/Cheveux/Female/Roux");
            // With the web API down the creation fails, and it can be validated again once the web API is back
            game.WithoutWeb(() =>
            {
                c.Send("type /Creation/UI/Nom " + name);
                c.Send("click /Creation/UI/Valider");
                c.WaitFor("Erreur à la création du personnage.");
            });
            // open is false because the creation screen is still up after the failed attempt.
            c.Create(name, false);
            c.Shows("/Selection/UI/Nom", name);
            XElement stored = game.Stored(name);
            Assert.Equal("Female", (string)stored.Attribute("gender"));
            Assert.Equal("Tresses", (string)stored.Attribute("hair"));
            // Colours are stored as Unity Color text with three decimals per channel.
            Assert.Equal("RGBA(0.450, 0.290, 0.180, 1.000)", (string)stored.Attribute("skin_color"));
            Assert.Equal("RGBA(0.650, 0.230, 0.080, 1.000)", (string)stored.Attribute("hair_color"));
        }

        [Fact]
        public void ACharacterIsDeletedOnlyAfterTypingSUPPRIMER()
        {
            using Proc c = game.Client();
            c.Login(c.NewAccount(), "secret12");
            c.WaitFor("scene: selection du personnage");
            string keep = GameServer.NewName(), gone = GameServer.NewName();
            c.Create(keep);
            c.Create(gone);
            c.Shows("/Selection/UI/Nom", keep);
            c.Send("click /Selection/UI/Suivant");
            c.Shows("/Selection/UI/Nom", gone);
            c.Send("click /Selection/UI/Supprimer");
            c.Send("type /Selection/UI/Suppression/Confirmation supprimer");
            c.Send("click /Selection/UI/Suppression/Supprimer");
            // Lowercase "supprimer" must not delete. After half a second the character is still
            // shown and its file still exists.
            c.Send("wait 0.5");
            c.Shows("/Selection/UI/Nom", gone);
            Assert.NotNull(game.Stored(gone));
            c.Send("type /Selection/UI/Suppression/Confirmation SUPPRIMER");
            c.Send("click /Selection/UI/Suppression/Supprimer");
            c.Shows("/Selection/UI/Nom", keep);
            c.Send("click /Selection/UI/Suivant");
            // With only keep left, Suivant stays on it.
            c.Shows("/Selection/UI/Nom", keep);
            Assert.Null(game.Stored(gone));
        }

        [Fact]
        public void PlayingACharacterSpawnsItWhereSavedWithItsBelongings()
        {
            string name = GameServer.NewName();
            string x;
            // Player starts a client already playing the named character. The account it uses is
            // logged into later as "u" plus that name.
            using (Proc c = game.Player(name))
            {
                game.Server.WaitFor("registering player");
                c.Send("axis Horizontal 1");
                c.Send("wait 0.5");
                // Half a second of walking right must leave a saved x other than 25.
                c.Send("axis Horizontal 0");
                c.Send("quit");
                x = game.SavedAfterQuit(name);
                Assert.NotEqual("25", x);
                game.Server.WaitFor("name=\"" + name + "\"");
            }
            string file = game.StoredPath(name);
            string xml = File.ReadAllText(file)
                .Replace("<items />", "<items><item name=\"Dague\" qty=\"1\" equiped=\"0\" obtainedAt=\"\" /></items>")
                .Replace("<skills />", "<skills><skill name=\"Frappe\" level=\"2\" xp=\"5\" barIndex=\"-1\" /></skills>")
                .Replace("<quests />", "<quests><quest name=\"Cueillette\" step=\"0\" /></quests>");
            File.WriteAllText(file, xml);
            // Snapshot after the edit, used to compare with what the server loads.
            XElement stored = game.Stored(name);

            using (Proc c = game.Client())
            {
                c.Login("u" + name, "secret12");
                c.WaitFor("scene: selection du personnage");
                c.Shows("/Selection/UI/Nom", name);
                c.Send("click /Selection/UI/Jouer");
                c.WaitFor("scene: carte du jeu");
                string loaded = game.Server.WaitFor("name=\"" + name + "\"");
                foreach (string a in new[] { "gender", "skin_color", "hair", "hair_color", "x", "y" })
                    Assert.Contains(a + "=\"" + (string)stored.Attribute(a) + "\"", loaded);
                c.Shows("/Canvas/HUD/Nom", name);
                c.Send("click /Canvas/HUD/Inventaire");
                // Weight 1 comes from the added Dague, the skill level from the edited Frappe, and
                // the title from the Cueillette quest.
                c.Shows("/Canvas/Inventaire/Poids", "Poids : 1 / ");
                c.Send("click /Canvas/HUD/Competences");
                c.Shows("/Canvas/Competences", "Niveau actuel : 2");
                c.Send("click /Canvas/HUD/Quetes");
                c.Shows("/Canvas/Quetes/Titre", "La cueillette");
                c.Send("quit");
                // Quitting without moving must save the same x as before.
                Assert.Equal(x, game.SavedAfterQuit(name));
            }
        }
    }

    /// <summary>
    /// Extension steps shared by the tests above, on Proc and GameServer.
    /// </summary>
    static class AccountSteps
    {
        /// <summary>Registers a new account (password secret12) and waits for the answer; returns its name.</summary>
        public static string NewAccount(this Proc c)
        {
            string name = GameServer.NewName();
            c.Register(name, name + "@example.org", "secret12", "secret12");
            // Blocks until the registration succeeds, so callers can log in straight away.
            c.WaitFor("Utilisateur inscrit avec succès");
            return name;
        }

        /// <summary>Fills the open register form and validates it.</summary>
        public static void Fill(this Proc c, string user, string email, string pw, string conf)
        {
            const string f = "/Menu principal/Inscription/";
            // Quotes keep the path and the typed value as single arguments.
            c.Send("type \"" + f + "Identifiant\" \"" + user + "\"");
            c.Send("type \"" + f + "Email\" \"" + email + "\"");
            c.Send("type \"" + f + "MotDePasse\" \"" + pw + "\"");
            c.Send("type \"" + f + "Confirmation\" \"" + conf + "\"");
            c.Send("click \"" + f + "Valider\"");
        }

        /// <summary>From the selection screen (or, open false, the creation screen), creates a character.</summary>
        public static void Create(this Proc c, string name, bool open = true)
        {
            if (open)
            {
                c.Send("click /Selection/UI/Creer");
                c.WaitFor("scene: creation du personnage");
            }
            c.Send("type /Creation/UI/Nom " + name);
            c.Send("click /Creation/UI/Valider");
            // Waits for the selection scene, so a creation that fails leaves the caller blocked
            // here.
            c.WaitFor("scene: selection du personnage");
        }

        /// <summary>The file where the web API stand-in keeps the named character (null when there is none).</summary>
        public static string StoredPath(this GameServer game, string name)
        {
            // Reads the whole web API log and takes the first line that names the data folder.
            string line = game.Web.Tail(int.MaxValue).Split('\n').First(l => l.Contains("with data in "));
            // 13 is the length of "with data in ". Trim drops the line ending.
            string folder = Path.Combine(line.Substring(line.IndexOf("with data in ") + 13).Trim(), "characters");
            // Scans every character file for the one whose root name matches. FirstOrDefault gives
            // null when none does.
            return Directory.GetFiles(folder, "*.xml")
                .FirstOrDefault(f => (string)XDocument.Load(f).Root.Attribute("name") == name);
        }

        public static XElement Stored(this GameServer game, string name)
        {
            string file = game.StoredPath(name);
            return file == null ? null : XDocument.Load(file).Root;
        }

        /// <summary>Waits for the server to save the named character after its player left; returns the saved x.</summary>
        public static string SavedAfterQuit(this GameServer game, string name)
        {
            string id = (string)game.Stored(name).Attribute("id");
            // Skips saves of other characters until a save_character.php line ends with this
            // character's cid. Only then is the file read back for x.
            while (!game.Web.WaitFor("save_character.php").EndsWith(" cid=" + id)) { }
            return (string)game.Stored(name).Attribute("x");
        }
    }
}
