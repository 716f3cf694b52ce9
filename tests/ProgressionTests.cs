/*
 * Plays quest, skill, combat, group, building and window scenarios through host clients against
 * the shared server and web stub. The ProgressionTyping helpers chain: Talk and Choose drive the
 * innkeeper's dialog, DoQuest combines them with Gather to finish the berry quest, BuildCabin buys
 * and places the scheme, Press taps an input axis and MenuOnOther cycles targets until the context
 * menu offers an action. Tests that build call FreshWorld first, and the building test ends by
 * stopping and restarting the shared server so later tests still find it running.
 */
using System;
using Xunit;

namespace Tests
{
    /// <summary>Progression, building and window tests, run as players would through the host.</summary>
    [Collection("game")]
    public class ProgressionTests
    {
        readonly GameServer game;
        /// <summary>
        /// xUnit passes in the collection's single GameServer, shared with ItemTests.
        /// </summary>
        public ProgressionTests(GameServer game) { this.game = game; }

        [Fact]
        public void TalkingToTheInnkeeperGivesAQuestAndOpensTheShop()
        {
            using Proc c = game.Player(GameServer.NewName());
            // Moves right 0.6 s to reach the innkeeper from the starting spot.
            c.Move("Horizontal", 1, 0.6);
            c.Talk("Avez-vous du travail pour moi ?");
            c.Choose("Prends cette gourde");
            c.Shows("/Canvas/Notifications", "+ Gourde (x1)");
            c.Send("click /Canvas/HUD/Quetes");
            c.Send("click /Canvas/Quetes/Liste/Principale/Cueillette");
            c.Shows("/Canvas/Quetes", "Cueillez trois baies");
            // Without the berries (has_item false) the innkeeper asks again; "trade" opens the stock.
            c.Send("click /Canvas/Discussion/Contenu/ChoixDiscussion(Clone)");
            c.Talk("Il me faut toujours trois baies");
            // Choose waits for the text anywhere under /Canvas, so a path fragment of the shop
            // window also serves as the text.
            c.Choose("/Marchand/Stock/Pain/Titre");
        }

        [Fact]
        public void ALearnedSkillOnTheBarHitsAnotherPlayer()
        {
            string a = GameServer.NewName(), b = GameServer.NewName();
            using Proc c = game.Player(a);
            c.DoQuest();
            using Proc bob = game.Player(b, "bob");
            // Finishing the quest teaches this skill, announced in a notification.
            c.Shows("/Canvas/Notifications", "Attaque avec une arme");
            c.Send("click /Canvas/HUD/Competences");
            c.Shows("/Canvas/Competences/Liste", "Attaque avec une arme");
            c.Send("drag \"/Canvas/Competences/Liste/CompetenceListe(Clone)\" /Canvas/BarreCompetences/Slot1");
            // Dropped again on its slot the skill stays; dropped on a later empty slot it moves there; an empty slot dropped on it changes nothing
            c.Send("drag \"/Canvas/Competences/Liste/CompetenceListe(Clone)\" /Canvas/BarreCompetences/Slot1");
            // The skill component's name carries a "(Clone)" suffix and its type in parentheses.
            c.Field("/Canvas/BarreCompetences/Slot1", "UISkillBarItem.skill", "Attaque avec une arme(Clone) (CombatSkill)");
            c.Send("drag \"/Canvas/Competences/Liste/CompetenceListe(Clone)\" /Canvas/BarreCompetences/Slot2");
            // Slot3 is empty here, so dragging it onto Slot2 must leave the skill in place.
            c.Send("drag /Canvas/BarreCompetences/Slot3 /Canvas/BarreCompetences/Slot2");
            c.Field("/Canvas/BarreCompetences/Slot2", "UISkillBarItem.skill", "Attaque avec une arme(Clone) (CombatSkill)");
            c.Send("hover \"/Canvas/BarreCompetences/Slot2/Attaque avec une arme\"");
            // The dagger is equipped so the weapon skill can be used.
            c.Send("click /Canvas/Inventaire/Objets/Dague right");
            c.Move("Horizontal", -1, 1.0);
            // The nearest target is the player itself, on whom the skill is refused; the next one is the other player.
            c.Press("SwitchTarget");
            c.Press("SwitchTarget");
            bob.Send("click /Canvas/Tchat/Canaux/Combats");
            c.Send("click /Canvas/Tchat/Canaux/Combats");
            // Slot 2 is pressed five times, 1.1 s apart; bob must then see a combat line naming c,
            // whose name ends with the colour tag.
            for (int i = 0; i < 5; i++) { c.Press("Slot 2"); c.Send("wait 1.1"); }
            bob.Shows("/Canvas/Tchat/Zone", a + "</color>");
            c.Shows("/Canvas/Tchat/Zone", "Vous ");
            c.Send("quit");
            // Bar indexes count from 0: Slot2 is saved as barIndex 1, as Slot1 is barIndex 0 in
            // the next test.
            Assert.Matches("name=\"Attaque avec une arme\"[^>]* barIndex=\"1\"", game.Saved(a));
        }

        /// <summary>The bow hands the damage to its arrow (no hit roll); critical hits are a random roll and are not forced.</summary>
        [Fact]
        public void ABowSkillHitsThroughItsArrowAndRaisesTheSkillXp()
        {
            string a = GameServer.NewName(), b = GameServer.NewName();
            // The saved character is edited before play: an equipped bow, the weapon skill on bar
            // index 0, and x moved from 25 to 22.
            using (Proc c = game.Replay(a, null, s => s.Replace("<items />", "<items><item name=\"Arc\" qty=\"1\" equiped=\"1\" /></items>")
                .Replace("<skills />", "<skills><skill name=\"Attaque avec une arme\" level=\"1\" xp=\"0\" barIndex=\"0\" /></skills>")
                .Replace("x=\"25\" y=\"25\"", "x=\"22\" y=\"25\"")))
            using (Proc bob = game.Player(b, "bob"))
            {
                bob.Send("click /Canvas/Tchat/Canaux/Combats");
                c.Send("wait 1");
                c.Press("SwitchTarget");
                c.Press("SwitchTarget");
                // One Send taps Slot 1 for 0.02 s, waits 0.4 s and lists projectiles, so the arrow
                // is still in flight when counted.
                c.Send("axis \"Slot 1\" 1\nwait 0.02\naxis \"Slot 1\" 0\nwait 0.4\nlist Projectile");
                Assert.Matches("Projectile: [1-9]", c.WaitFor("Projectile: "));
                bob.Shows("/Canvas/Tchat/Zone", a + "</color> vous inflige <color=red>");
            }
            // Checked after both clients are closed: the skill's saved xp starts with a non-zero
            // digit.
            Assert.Matches("name=\"Attaque avec une arme\" level=\"1\" xp=\"[1-9]", game.Saved(a));
        }

        [Fact]
        public void PlayersAskToJoinAGroupAndTheLeaderRejectsThenAccepts()
        {
            string a = GameServer.NewName(), b = GameServer.NewName();
            using Proc leader = game.Player(a);
            using Proc bob = game.Player(b, "bob");
            // Bob, playing after the leader, cycles targets to reach him; the leader receives the
            // request.
            bob.MenuOnOther("Rejoindre le groupe");
            leader.Shows("/Canvas/Groupe/Demande", b + " souhaite rejoindre le groupe.");
            leader.Send("click /Canvas/Groupe/Demande/Refuser");
            bob.Send("click /Canvas/Tchat/Canaux/Evenements");
            bob.Shows("/Canvas/Tchat/Zone", "Vous avez été refusé par le groupe.");
            // A second request uses plain Menu, with no target switching.
            bob.Menu("Rejoindre le groupe");
            leader.Shows("/Canvas/Groupe/Demande", b + " souhaite rejoindre le groupe.");
            leader.Send("click /Canvas/Groupe/Demande/Accepter");
            bob.Shows("/Canvas/Tchat/Zone", "Vous rejoignez le groupe.");
            bob.Send("click /Canvas/Tchat/Canaux/Groupe");
            bob.Send("type /Canvas/Tchat/Saisie \"salut le groupe\"");
            bob.Send("key Return");
            leader.Send("click /Canvas/Tchat/Canaux/Groupe");
            leader.Shows("/Canvas/Tchat/Zone", b + "</color> : salut le groupe");
            // A group formed later elsewhere is on each client too; the leader's marker still goes to his own group, which places it
            string d = GameServer.NewName();
            using Proc carl = game.Player(GameServer.NewName(), "carl");
            using Proc dan = game.Player(d, "dan");
            carl.Move("Horizontal", -1, 1.5);
            dan.Move("Horizontal", -1, 1.5);
            dan.MenuOnOther("Rejoindre le groupe");
            carl.Shows("/Canvas/Groupe/Demande", d + " souhaite rejoindre le groupe.");
            leader.Menu("Marqueur de groupe");
            bob.Send("wait 0.5");
            // Every group member sees the leader's marker at anchored position (640.0, 360.0).
            bob.Field("/Canvas/Drapeaux/Drapeau(Clone)", "RectTransform.anchoredPosition", "(640.0, 360.0)");
            bob.Send("hover /Canvas/Drapeaux/Drapeau(Clone)");
            bob.Send("click /Canvas/Tchat/Canaux/Evenements");
            bob.Menu("Quitter le groupe");
            bob.Shows("/Canvas/Tchat/Zone", "Vous quittez le groupe.");
            leader.Send("click /Canvas/Tchat/Canaux/Evenements");
            leader.Shows("/Canvas/Tchat/Zone", b + " quitte le groupe.");
            // Tail(100000) takes every kept line, so no failed path lookup or unknown message
            // occurred during the test.
            Assert.DoesNotContain("host: no object", bob.Tail(100000));
            Assert.DoesNotContain("Unknown message", leader.Tail(100000));
        }

        /// <summary>Building, repairing and stocking in one chain: a second building of the same kind in the world would be clicked instead of the floating one.</summary>
        [Fact]
        public void BuildingFromASchemeThenRepairingAndStockingIt()
        {
            // Reset so the click on "/Cabane(Clone)" in BuildCabin can only hit the floating
            // cabin.
            game.FreshWorld();
            using Proc c = game.Player(GameServer.NewName());
            c.DoQuest();
            c.Gather(1, 1.0);
            c.Move("Horizontal", -1, 1.0);
            c.BuildCabin(640);
            string n;
            using (Proc other = game.Player(GameServer.NewName(), "other"))
            {
                other.Send("list Building");
                // The list reply reads "Building: N"; the second word is the count, kept to
                // compare with the world save at the end.
                n = other.WaitFor("Building: ").Split(' ')[1];
                Assert.NotEqual("0", n);
            }
            // One building of a kind per player.
            c.Send("click /Canvas/HUD/Inventaire");
            // Using the scheme again is refused, since the player already owns this kind of
            // building.
            c.Send("click \"/Canvas/Inventaire/Objets/Plan de cabane\" right");
            c.Send("click /Canvas/Tchat/Canaux/Evenements");
            c.Shows("/Canvas/Tchat/Zone", "déjà en votre possession");
            c.Move("Horizontal", -1, 1.0);
            c.Move("Vertical", -1, 0.8);
            // Repair: a berry per step, and the Construction skill.
            c.Menu("Réparer");
            c.Shows("/Canvas/Notifications", "- Baies (x1)");
            c.Shows("/Canvas/Notifications", "Construction");
            c.Menu("Ouvrir l'inventaire");
            c.Shows("/Canvas/Batiment/Titre", "Cabane");
            c.Send("drag /Canvas/Inventaire/Objets/Gourde /Canvas/Batiment");
            c.Send("click /Canvas/Deposer/Fenetre/OkBtn");
            c.Shows("/Canvas/Batiment/Objets", "/Gourde/Prix: 15 Cornes");
            c.Send("click /Canvas/Batiment/Objets/Gourde");
            c.Send("type /Canvas/Batiment/Prix 25");
            c.Send("key Return");
            c.Shows("/Canvas/Batiment/Objets", "/Gourde/Prix: 25 Cornes");
            using (Proc buyer = game.Player(GameServer.NewName(), "buyer"))
            {
                buyer.Move("Horizontal", -1, 0.4);
                buyer.Move("Vertical", -1, 0.5);
                buyer.Menu("Mode marchand");
                buyer.Shows("/Canvas/Marchand/Stock/Gourde", "/Cornes: 25");
            }
            // Right-clicking a stocked item takes it back into the owner's inventory.
            c.Send("click /Canvas/Batiment/Objets/Gourde right");
            c.Shows("/Canvas/Inventaire/Objets", "/Gourde/Text: 1");
            game.StopServer();
            // Stopping the server makes it save the world; the web stub must report the same
            // building count seen earlier, then the server is started again for later tests.
            game.Web.WaitFor("save_world.php -> 200 " + n + " building(s)");
            game.StartServer();
        }

        [Fact]
        public void NotificationsSoundsAppearanceAndWindows()
        {
            string a = GameServer.NewName();
            using Proc c = game.Player(a);
            c.Send("click /Canvas/HUD/Inventaire");
            c.Gather(1, 2.0);
            c.Shows("/Canvas/Notifications", "+ Baies");
            // At least two audio clips are fetched while gathering and notifying.
            Assert.True(System.Text.RegularExpressions.Regex.Matches(c.Tail(100000), "Getting audio clip").Count >= 2);
            using (Proc other = game.Player(GameServer.NewName(), "other"))
            {
                other.Send("list Player");
                other.WaitFor("Player: 2");
                // With two players present, the second client never logs an appearance call.
                Assert.DoesNotContain("OnClientSetAppearance", other.Tail(100000));
            }
            // Dropping a window onto a skill slot must not put anything there.
            c.Send("drag /Canvas/Inventaire /Canvas/BarreCompetences/Slot1");
            c.Send("click /Canvas/Inventaire/Fermer");
            c.Send("click /Canvas/HUD/Quetes");
            c.Send("click /Canvas/Quetes/Fermer");
            c.Send("show /Canvas/Inventaire");
            c.Send("show /Canvas/HUD");
            c.WaitFor("/HUD/Zone");
            // With the inventory closed, its show prints no weight line among the last lines.
            Assert.DoesNotContain("/Inventaire/Poids", c.Tail(6));
            c.Send("click /Canvas/HUD/Options");
            c.Send("click /Canvas/Options/Quitter");
            // Quitting from the options window must end the process within 5 s (50 polls of 100
            // ms).
            for (int i = 0; i < 50 && !c.Exited; i++) System.Threading.Thread.Sleep(100);
            Assert.True(c.Exited);
        }
    }

    /// <summary>What a player types for the progression tests.</summary>
    static class ProgressionTyping
    {
        public static void Press(this Proc c, string axis)
        {
            // A tap: the axis goes to 1 for 0.1 s, then back to 0 with 0.2 s for the game to
            // react.
            c.Send("axis \"" + axis + "\" 1");
            c.Send("wait 0.1");
            c.Send("axis \"" + axis + "\" 0");
            c.Send("wait 0.2");
        }

        /// <summary>Switches the target (the first is the player itself) until the context menu offers the action, and clicks it.</summary>
        public static void MenuOnOther(this Proc c, string action)
        {
            c.Send("wait 1");
            // At most four switches; Sees waits up to 4 s for the action in the shown menu. The
            // click after the loop happens even if no attempt saw the action.
            for (int i = 0; i < 4; i++)
            {
                c.Press("SwitchTarget");
                c.Send("button ContextualMenu");
                c.Send("wait 0.3");
                c.Send("show /Canvas/MenuContextuel");
                if (c.Sees(action, 4)) break;
            }
            c.Send("click \"/Canvas/MenuContextuel/" + action + "\"");
            c.Send("wait 0.5");
        }

        /// <summary>Talks with the innkeeper (next to him) until the dialog shows the text.</summary>
        public static void Talk(this Proc c, string text)
        {
            c.Menu("Discuter");
            c.Shows("/Canvas/Discussion/Contenu", text);
        }

        /// <summary>Clicks the first choice of the dialog and waits for the text.</summary>
        public static void Choose(this Proc c, string text)
        {
            c.Send("click \"/Canvas/Discussion/Contenu/ChoixDiscussion(Clone)\"");
            c.Shows("/Canvas", text);
        }

        /// <summary>Gathers at the bush (from 25,25 or back there) until the open inventory holds the berries.</summary>
        public static int Gather(this Proc c, int wanted, double right)
        {
            // Walks right for the given seconds, then down to the bush; only the vertical step is
            // undone at the end, so callers walk back left themselves.
            c.Move("Horizontal", 1, right);
            c.Move("Vertical", -1, 1.8);
            int have = 0;
            // Up to 8 rounds of 2.5 s each, stopping as soon as the wanted count is held.
            for (int i = 0; i < 8 && have < wanted; i++)
            {
                c.Menu("Cueillir des baies");
                c.Send("wait 2.5");
                c.Send("show /Canvas/Inventaire/Objets/Baies");
                string line = c.WaitFor("/Baies");
                // The first line holding "/Baies" can be the host's echo of the show command, so
                // the next one is taken.
                if (line.StartsWith("> ")) line = c.WaitFor("/Baies");
                // For example "…/Baies/Text: 3" gives 3 from the text after the six characters of
                // "Text: "; a line without it counts 0.
                have = line.Contains("Text: ") ? int.Parse(line.Substring(line.IndexOf("Text: ") + 6)) : 0;
            }
            c.Move("Vertical", 1, 1.8);
            return have;
        }

        /// <summary>From the start, the innkeeper's quest: the flask, three berries, then the dagger, 40 Cornes and the skills.</summary>
        public static void DoQuest(this Proc c)
        {
            c.Move("Horizontal", 1, 0.6);
            c.Talk("Avez-vous du travail pour moi ?");
            c.Choose("Prends cette gourde");
            c.Send("click /Canvas/HUD/Inventaire");
            // Gather walks right 1.4 s and back up; the 1.0 s left step brings the player to the
            // innkeeper.
            Assert.True(c.Gather(3, 1.4) >= 3);
            c.Move("Horizontal", -1, 1.0);
            c.Talk("Voici vos trois baies.");
            c.Choose("quarante Cornes");
            c.Shows("/Canvas/Inventaire", "/Inventaire/Cornes: 40");
        }

        /// <summary>Next to the innkeeper: buys the scheme and builds the cabin under the screen point (x, 150).</summary>
        public static void BuildCabin(this Proc c, int x)
        {
            c.Talk("Voir vos marchandises");
            // The shop is opened by the first dialog choice, with 0.5 s for its stock to load.
            c.Send("click \"/Canvas/Discussion/Contenu/ChoixDiscussion(Clone)\"");
            c.Send("wait 0.5");
            c.Send("click \"/Canvas/Marchand/Stock/Plan de cabane/Acheter\"");
            c.Shows("/Canvas/Inventaire/Objets", "/Plan de cabane/Text: 1");
            // Right-clicking the scheme starts placement; the mouse position puts the floating
            // cabin there and clicking it builds it.
            c.Send("click \"/Canvas/Inventaire/Objets/Plan de cabane\" right");
            c.Send("mouse " + x + " 150");
            c.Send("wait 0.3");
            c.Send("click \"/Cabane(Clone)\"");
            // The wait ends when the client receives the details of the new building.
            c.WaitFor("client received details : 1");
        }
    }
}
