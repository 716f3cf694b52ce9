// Stand-in for the game's PHP web API: the nine endpoints and the XML files they keep
// (accounts.xml, characters/<id>.xml, world.xml, counters.xml; optional settings.ini for new characters).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;

namespace WebApi
{
    /// <summary>
    /// The endpoints of the game's web API, working on the XML files of one data folder.
    /// </summary>
    public class Api
    {
        // Keys the game passes to Util.encrypt.
        private const string KeyPlaceholder = "ENCRYPTION_KEY_PLACEHOLDER"; // login password, player uid, server passwords
        private const string KeyPasswordSalt = "YOUR_PASSWORD_SALT";        // register password
        private const string KeyEncryption = "YOUR_ENCRYPTION_KEY";         // save_character uid from NetworkHandler

        // Where a new character starts: an area of the game's map document and a point inside it
        // (areas sit on a 50-unit grid with their origin at the lower-left corner). settings.ini may override any of these.
        private const string NewMap = "Village";
        private const string NewX = "25";
        private const string NewY = "25";
        private const string NewZ = "0";

        /// <summary>
        /// The attributes of a new character after id, uid, id_user, name and appearance, with their first values
        /// (the game's own field defaults: Entity life 25, mana 20, stats 1; Player hunger and thirst 100).
        /// </summary>
        private static readonly string[][] NewCharacterValues = {
            new[] { "money", "0" }, new[] { "hunger", "100" }, new[] { "thirst", "100" },
            new[] { "life", "25" }, new[] { "lifeMax", "25" }, new[] { "mana", "20" }, new[] { "manaMax", "20" },
            new[] { "karma", "0" }, new[] { "strength", "1" }, new[] { "mind", "1" }, new[] { "stamina", "1" },
            new[] { "agility", "1" }, new[] { "instanceId", "0" },
            new[] { "map", NewMap }, new[] { "x", NewX }, new[] { "y", NewY }, new[] { "z", NewZ },
        };

        /// <summary>Containers the game appends to (through GetElementsByTagName(...)[0]) or reads.</summary>
        private static readonly string[] Containers = { "vars", "items", "skills", "quests", "buildings" };

        /// <summary>The e-mail check of UIRegister.</summary>
        private static readonly Regex EmailRegex = new Regex(@"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
        private static readonly Regex NameRegex = new Regex(@"^[\p{L}\p{N}_.\- ]{3,32}$");
        private static readonly Regex CommaNumber = new Regex(@"^-?\d+,\d+$");

        public readonly string DataFolder;

        /// <summary>What an endpoint answers: HTTP status, XML body and a note for the log line.</summary>
        public class Result
        {
            public int Status; public string Body; public string Log;
            public Result(int status, string body, string log) { Status = status; Body = body; Log = log; }
        }

        public Api(string dataFolder)
        {
            DataFolder = dataFolder;
            Directory.CreateDirectory(Path.Combine(DataFolder, "characters"));
        }

        public Result Handle(string name, NameValueCollection f)
        {
            switch (name)
            {
                case "register.php": return Register(f);
                case "login.php": return Login(f);
                case "list_characters.php": return ListCharacters(f);
                case "create_character.php": return CreateCharacter(f);
                case "delete_character.php": return DeleteCharacter(f);
                case "select_character.php": return SelectCharacter(f);
                case "save_character.php": return SaveCharacter(f);
                case "save_world.php": return SaveWorld(f);
                case "load_world.php": return LoadWorld();
                default: return new Result(404, "<response res=\"0\" msg=\"unknown endpoint\"/>", "unknown endpoint");
            }
        }

        // ---- accounts ----

        private Result Register(NameValueCollection f)
        {
            string username = (f["username"] ?? "").Trim();
            string email = (f["email"] ?? "").Trim();
            string password = Program.Decrypt(f["password"], f["ivs"], KeyPasswordSalt);
            string code = null;
            if (!NameRegex.IsMatch(username) || password == null || password.Length < 6) code = "ERROR_INVALID_DATA";
            else if (!EmailRegex.IsMatch(email)) code = "ERROR_INVALID_EMAIL";
            XmlDocument accounts = LoadAccounts();
            if (code == null && accounts.DocumentElement.ChildNodes.Cast<XmlNode>().Any(a =>
                    Same(Program.Get(a, "name"), username) || Same(Program.Get(a, "email"), email)))
                code = "ERROR_ALREADY_CREATED";
            if (code != null)
                return Answer("<response res=\"0\" resMsg=\"" + code + "\"/>", "user=" + username + " " + code);
            int id = NextId("account", i => accounts.DocumentElement.ChildNodes.Cast<XmlNode>().Any(a => Program.Get(a, "id") == i.ToString()));
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            XmlElement account = accounts.CreateElement("account");
            account.SetAttribute("id", id.ToString());
            account.SetAttribute("name", username);
            account.SetAttribute("email", email);
            account.SetAttribute("salt", Convert.ToBase64String(salt));
            account.SetAttribute("hash", Program.HashPassword(password, salt));
            account.SetAttribute("created", DateTime.UtcNow.ToString("s"));
            accounts.DocumentElement.AppendChild(account);
            Program.SaveFile(AccountsPath, accounts);
            return Answer("<response res=\"1\" resMsg=\"OK\"/>", "user=" + username + " created uid=" + id);
        }

        private Result Login(NameValueCollection f)
        {
            string username = (f["username"] ?? "").Trim();
            string password = Program.Decrypt(f["password"], f["ivs"], KeyPlaceholder);
            XmlNode account = LoadAccounts().DocumentElement.ChildNodes.Cast<XmlNode>().FirstOrDefault(a => Same(Program.Get(a, "name"), username));
            if (account != null && password != null)
            {
                byte[] salt = Convert.FromBase64String(Program.Get(account, "salt"));
                byte[] expected = Convert.FromBase64String(Program.Get(account, "hash"));
                byte[] given = Convert.FromBase64String(Program.HashPassword(password, salt));
                if (CryptographicOperations.FixedTimeEquals(expected, given))
                    return Answer("<response res=\"1\" uid=\"" + Program.Get(account, "id") + "\"/>", "user=" + username + " ok");
            }
            return Answer("<response res=\"0\"/>", "user=" + username + (account == null ? " unknown" : " bad password"));
        }

        /// <summary>
        /// The account id behind an encrypted uid (Game.playerId = encrypt(login uid, KeyPlaceholder)), or null.
        /// </summary>
        private string UserFromUid(NameValueCollection f, params string[] keys)
        {
            XmlDocument accounts = LoadAccounts();
            foreach (string key in keys.Length > 0 ? keys : new[] { KeyPlaceholder })
            {
                string uid = Program.Decrypt(f["uid"], f["ivs"], key);
                if (uid != null && accounts.DocumentElement.ChildNodes.Cast<XmlNode>().Any(a => Program.Get(a, "id") == uid))
                    return uid;
            }
            return null;
        }

        // ---- characters ----

        private Result ListCharacters(NameValueCollection f)
        {
            string user = UserFromUid(f);
            // The characters are the direct children of the root's last child: the game server removes the ones in
            // play with doc.LastChild.LastChild.RemoveChild (doc.LastChild is the root, with or without a declaration).
            XmlDocument answer = Program.ParseXml("<response res=\"" + (user == null ? 0 : 1) + "\"><characters/></response>");
            int n = 0;
            if (user != null)
            {
                foreach (XmlDocument c in Characters().Where(c => Program.Get(c.DocumentElement, "id_user") == user))
                {
                    answer.DocumentElement.LastChild.AppendChild(answer.ImportNode(c.DocumentElement, true));
                    n++;
                }
            }
            return Answer(answer.OuterXml, user == null ? "bad uid" : "uid=" + user + " " + n + " character(s)");
        }

        private Result CreateCharacter(NameValueCollection f)
        {
            string user = UserFromUid(f);
            string name = (f["name"] ?? "").Trim();
            string gender = (f["gender"] ?? "").Trim();
            string why = user == null ? "bad uid"
                : !NameRegex.IsMatch(name) ? "bad name"
                : gender.Length == 0 ? "no gender"
                : Characters().Any(c => Same(Program.Get(c.DocumentElement, "name"), name)) ? "name taken" : null;
            if (why != null)
                return Answer("<response res=\"0\" msg=\"" + why + "\"/>", "name=" + name + " " + why);
            int id = NextId("character", i => File.Exists(CharacterPath(i.ToString())));
            XmlDocument doc = new XmlDocument();
            XmlElement character = doc.CreateElement("character");
            doc.AppendChild(character);
            character.SetAttribute("id", id.ToString());
            character.SetAttribute("uid", user);
            character.SetAttribute("id_user", user);
            character.SetAttribute("name", name);
            character.SetAttribute("gender", gender);
            character.SetAttribute("skin_color", f["skin_color"] ?? "");
            character.SetAttribute("hair", f["hair"] ?? "");
            character.SetAttribute("hair_color", f["hair_color"] ?? "");
            Dictionary<string, string> settings = ReadSettings();
            foreach (string[] kv in NewCharacterValues)
                character.SetAttribute(kv[0], settings.TryGetValue(kv[0], out string v) ? v : kv[1]);
            EnsureContainers(character);
            Program.SaveFile(CharacterPath(id.ToString()), doc);
            return Answer("<response res=\"1\" cid=\"" + id + "\"/>", "uid=" + user + " name=" + name + " cid=" + id);
        }

        private Result DeleteCharacter(NameValueCollection f)
        {
            string user = UserFromUid(f);
            string name = f["cName"] ?? "";
            XmlDocument c = user == null ? null : Characters().FirstOrDefault(d =>
                Program.Get(d.DocumentElement, "id_user") == user && Program.Get(d.DocumentElement, "name") == name);
            if (c == null)
                return Answer("<response res=\"0\"/>", "cName=" + name + (user == null ? " bad uid" : " not found"));
            string id = Program.Get(c.DocumentElement, "id");
            File.Delete(CharacterPath(id));
            // Read through downloadHandler.text: no BOM is ever written.
            return Answer("<response res=\"1\"/>", "uid=" + user + " cName=" + name + " cid=" + id + " deleted");
        }

        private Result SelectCharacter(NameValueCollection f)
        {
            string cid = f["cid"] ?? "";
            XmlDocument c = LoadCharacter(cid);
            if (f["password"] != null)
            {
                // The game server loading a character that is not in play (World.LoadPlayer).
                if (Program.Decrypt(f["password"], f["ivs"], KeyPlaceholder) != "savePlayer")
                    return new Result(403, "<response res=\"0\"/>", "cid=" + cid + " bad server password");
                if (c == null)
                    return new Result(404, "<response res=\"0\"/>", "cid=" + cid + " not found (server)");
                return Answer(c.DocumentElement.OuterXml, "cid=" + cid + " (server)");
            }
            string user = UserFromUid(f);
            // A failed selection answers an HTTP error, so the game server does not store a document without character.
            if (user == null)
                return new Result(403, "<response res=\"0\"/>", "cid=" + cid + " bad uid");
            if (c == null || Program.Get(c.DocumentElement, "id_user") != user)
                return new Result(404, "<response res=\"0\"/>", "cid=" + cid + " not a character of uid=" + user);
            return Answer(c.DocumentElement.OuterXml, "uid=" + user + " cid=" + cid);
        }

        private Result SaveCharacter(NameValueCollection f)
        {
            XmlDocument posted;
            try { posted = Program.ParseXml(f["playerData"] ?? ""); }
            catch (XmlException e) { return Answer("<response res=\"0\" msg=\"bad playerData\"/>", "bad playerData: " + e.Message); }
            XmlNode c = posted.DocumentElement.Name == "character" ? posted.DocumentElement : posted.GetElementsByTagName("character").Item(0);
            string cid = c == null ? "" : Program.Get(c, "id") ?? "";
            XmlDocument stored = LoadCharacter(cid);
            if (stored == null)
                return Answer("<response res=\"0\" msg=\"unknown character\"/>", "cid=" + cid + " unknown character");
            string owner = Program.Get(stored.DocumentElement, "id_user");
            // NetworkHandler encrypts with KeyEncryption, World.SaveWorld with KeyPlaceholder.
            string user = UserFromUid(f, KeyEncryption, KeyPlaceholder);
            if (user == null || user != owner)
                return Answer("<response res=\"0\" msg=\"bad uid\"/>", "cid=" + cid + " bad uid");
            XmlDocument doc = new XmlDocument();
            XmlNode character = doc.AppendChild(doc.ImportNode(c, true));
            // Identity stays what the account made.
            foreach (string a in new[] { "id", "uid", "id_user", "name" })
                Program.Set(character, a, Program.Get(stored.DocumentElement, a));
            EnsureContainers(character);
            NormalizeNumbers(character);
            foreach (XmlNode b in Container(character, "buildings").ChildNodes) NormalizeNumbers(b);
            Program.SaveFile(CharacterPath(cid), doc);
            return Answer("<response res=\"1\"/>", "uid=" + user + " cid=" + cid);
        }

        // ---- world ----

        private Result SaveWorld(NameValueCollection f)
        {
            if (Program.Decrypt(f["password"], f["ivs"], KeyPlaceholder) != "saveWorld")
                return Answer("<response res=\"0\" msg=\"bad password\"/>", "bad server password");
            XmlDocument posted;
            try { posted = Program.ParseXml(f["saveData"] ?? ""); }
            catch (XmlException e) { return Answer("<response res=\"0\" msg=\"bad saveData\"/>", "bad saveData: " + e.Message); }
            if (posted.DocumentElement.Name != "world")
                return Answer("<response res=\"0\" msg=\"bad saveData\"/>", "saveData root is not <world>");
            XmlNode buildings = Container(posted.DocumentElement, "buildings");
            Container(posted.DocumentElement, "groups");
            foreach (XmlNode b in buildings.ChildNodes) NormalizeNumbers(b);
            Program.SaveFile(WorldPath, posted);
            return Answer("<response res=\"1\"/>", buildings.ChildNodes.Count + " building(s), "
                + posted.GetElementsByTagName("group").Count + " group(s)");
        }

        private Result LoadWorld()
        {
            XmlDocument world = LoadWorldFile();
            return Answer(world.DocumentElement.OuterXml, world.GetElementsByTagName("building").Count + " building(s), " + world.GetElementsByTagName("group").Count + " group(s)");
        }

        /// <summary>
        /// The saved world, or an empty one: &lt;world&gt;&lt;groups/&gt;&lt;buildings/&gt;&lt;/world&gt;.
        /// </summary>
        private XmlDocument LoadWorldFile()
        {
            XmlDocument world = Program.LoadFile(WorldPath) ?? Program.ParseXml("<world/>");
            Container(world.DocumentElement, "groups");
            Container(world.DocumentElement, "buildings");
            return world;
        }

        // ---- files ----

        private string AccountsPath => Path.Combine(DataFolder, "accounts.xml");
        private string WorldPath => Path.Combine(DataFolder, "world.xml");
        private string CountersPath => Path.Combine(DataFolder, "counters.xml");
        private string CharacterPath(string id) => Path.Combine(DataFolder, "characters", id + ".xml");

        private XmlDocument LoadAccounts()
        {
            return Program.LoadFile(AccountsPath) ?? Program.ParseXml("<accounts/>");
        }

        private XmlDocument LoadCharacter(string id)
        {
            uint n;
            return uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? Program.LoadFile(CharacterPath(n.ToString())) : null;
        }

        private IEnumerable<XmlDocument> Characters()
        {
            return Directory.GetFiles(Path.Combine(DataFolder, "characters"), "*.xml")
                .Select(p => Program.LoadFile(p)).Where(d => d != null)
                .OrderBy(d => long.Parse(Program.Get(d.DocumentElement, "id") ?? "0", CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// The next id of a kind from counters.xml (ids are never given twice, even after a deletion), skipping used ones.
        /// </summary>
        private int NextId(string kind, Func<int, bool> used)
        {
            XmlDocument counters = Program.LoadFile(CountersPath) ?? Program.ParseXml("<counters/>");
            int id = int.Parse(Program.Get(counters.DocumentElement, kind) ?? "0", CultureInfo.InvariantCulture) + 1;
            while (used(id)) id++;
            counters.DocumentElement.SetAttribute(kind, id.ToString());
            Program.SaveFile(CountersPath, counters);
            return id;
        }

        /// <summary>
        /// settings.ini in the data folder: "key=value" lines overriding a new character's attributes (map, x, y, z, life...).
        /// </summary>
        private Dictionary<string, string> ReadSettings()
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            string path = Path.Combine(DataFolder, "settings.ini");
            if (!File.Exists(path)) return settings;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith("#") && !line.TrimStart().StartsWith(";"))
                    settings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return settings;
        }

        // ---- helpers ----

        private static Result Answer(string xml, string log) => new Result(200, xml, log);

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The first child element of that name, appended if missing.
        /// </summary>
        private static XmlNode Container(XmlNode parent, string name)
        {
            XmlNode node = parent.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.Name == name);
            return node ?? parent.AppendChild(parent.OwnerDocument.CreateElement(name));
        }

        private static void EnsureContainers(XmlNode character)
        {
            foreach (string name in Containers)
                if (character.OwnerDocument.GetElementsByTagName(name).Count == 0)
                    Container(character, name);
        }

        /// <summary>
        /// Numbers are stored with '.': a game writing float.ToString() under a comma culture sends "12,5".
        /// </summary>
        private static void NormalizeNumbers(XmlNode node)
        {
            foreach (XmlAttribute a in node.Attributes)
                if (CommaNumber.IsMatch(a.Value)) a.Value = a.Value.Replace(',', '.');
        }
    }
}
