/*
 * Drives item, money, trade, crafting, gathering and fishing scenarios through host clients of the
 * shared GameServer fixture, by sending the host's text commands (click, drag, type, key, axis,
 * wait) with Proc.Send. Results are read back three ways: Shows repeats a show until a line
 * appears, Block captures one show's full output between random markers, and Field polls a
 * component member until it ends with a value. The Playing helpers build on each other: Enter
 * opens the inventory that later checks read, TakeQuest and FinishQuest supply the flask, dagger
 * and 40 Cornes most tests spend, and OpenShop needs the quest taken.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Item and trade tests, played through the host against the server and the web API stand-in.</summary>
    [Collection("game")]
    public class ItemTests
    {
        /// <summary>
        /// Path of the inventory window; every check on it needs the window open, which Enter does
        /// right after entering the map.
        /// </summary>
        const string Inv = "/Canvas/Inventaire";
        readonly GameServer game;
        /// <summary>
        /// xUnit hands every test here the one GameServer of the "game" collection, so all tests
        /// share a server and web stub and use NewName to keep accounts and characters apart.
        /// </summary>
        public ItemTests(GameServer game) { this.game = game; }

        [Fact]
        public void InventoryShowsItemsMoneyAndWeightAndLoadsOnEntering()
        {
            string name = GameServer.NewName();
            using (Proc c = game.Enter(name))
            {
                // A new character starts empty: 0 of 225 kg here, and 0 Cornes in the Block
                // checked next.
                c.Shows(Inv, "Poids : 0 / 225 kg");
                Assert.Contains("/Inventaire/Cornes: 0", c.Block(Inv));
                c.TakeQuest();
                // The quest flask is the first item; its 0.3 kg shows up in the weight line.
                c.Shows(Inv, "Objets/Gourde/Text: 1");
                c.Shows(Inv, "Poids : 0.3 / 225 kg");
                // Quitting makes the server save the character; waiting for the web stub's
                // save_character.php line makes sure the save landed before a second client loads
                // it.
                c.Send("quit");
                game.Web.WaitFor("save_character.php");
            }
            using Proc again = game.Client();
            // The account name is "u" plus the character name and the password is the one Player
            // registered with.
            again.Login("u" + name, "secret12");
            again.WaitFor("scene: selection du personnage");
            again.Shows("/Selection/UI/Nom", name);
            again.Send("click /Selection/UI/Jouer");
            again.WaitFor("scene: carte du jeu");
            // The map is entered again with the inventory closed, so it is opened before being
            // read.
            again.Send("click /Canvas/HUD/Inventaire");
            again.Shows(Inv, "Objets/Gourde/Text: 1");
        }

        [Fact]
        public void DroppedItemLiesForItsOwnerAndIsPickedUpOnlyNearEnough()
        {
            using Proc c = game.Enter(GameServer.NewName());
            c.TakeQuest();
            // Dragging an item onto the map opens the drop window, whose amount field starts at 1.
            c.Send("drag /Canvas/Inventaire/Objets/Gourde /World/Maps/Village");
            c.Shows("/Canvas/Deposer", "InputField [1]");
            // The newline lets one Send carry two commands; text that is no number leaves the
            // amount at 0, as the next Shows checks.
            c.Send("type /Canvas/Deposer/Fenetre/InputField abc\nkey Return");
            c.Shows("/Canvas/Deposer", "InputField [0]");
            c.Send("type /Canvas/Deposer/Fenetre/InputField 1\nkey Return");
            c.Send("click /Canvas/Deposer/Fenetre/OkBtn");
            // With amount 1 the drop goes through and a ground object appears whose
            // AreaItem.itemPrefab names the flask.
            c.Field("/ObjetAuSol(Clone)", "AreaItem.itemPrefab", "Gourde (EdibleItem)");
            Assert.DoesNotContain("Gourde", c.Block(Inv));
            // Walking down 1.5 s puts the player too far away, so the click and wait leave the
            // inventory without the flask; walking back up the same time makes the next click pick
            // it up.
            c.Move("Vertical", -1, 1.5);
            c.Send("click \"/ObjetAuSol(Clone)\"");
            c.Send("wait 0.5");
            Assert.DoesNotContain("Gourde", c.Block(Inv));
            c.Move("Vertical", 1, 1.5);
            c.Send("click \"/ObjetAuSol(Clone)\"");
            c.Shows(Inv, "Objets/Gourde/Text: 1");
        }

        [Fact]
        public void EquippedWeaponIsEveryonesCurrentWeapon()
        {
            string name = GameServer.NewName();
            using Proc c = game.Enter(name);
            c.FinishQuest();
            using Proc other = game.Enter(GameServer.NewName(), "other");
            // Right-clicking the dagger equips it; the other client checks its own copy of the
            // player object, whose path is the character name.
            c.Send("click /Canvas/Inventaire/Objets/Dague right");
            other.Field("/" + name, "Player.currentWeapon", "Dague");
            c.Send("click /Canvas/Inventaire/Objets/Dague right");
            // A second right-click takes the dagger off; an empty value makes Field accept a line
            // ending in " = ".
            other.Field("/" + name, "Player.currentWeapon", "");
        }

        [Fact]
        public void EatingAndTheFlaskFilledAtTheWellThenDrunk()
        {
            string name = GameServer.NewName();
            using Proc c = game.Enter(name);
            c.TakeQuest();
            c.Move("Horizontal", 1, 1.5);
            c.Move("Vertical", -1, 2);
            // GatherBerries returns the count held, which can be more than 1, so the eating check
            // compares against that count minus one.
            int berries = c.GatherBerries(1);
            c.Send("click /Canvas/Inventaire/Objets/Baies right");
            // The loop body is empty on purpose: each condition check calls Block, a full round
            // trip to the host, so this polls up to 40 times for the count to drop.
            for (int i = 0; i < 40 && Playing.Berries(c.Block(Inv)) != berries - 1; i++) { }
            Assert.Equal(berries - 1, Playing.Berries(c.Block(Inv)));
            // Walking left 4 s ends at the well, where right-clicking the empty flask fills it
            // into "Gourde (eau)"; right-clicking that drinks it and gives the empty flask back.
            c.Move("Horizontal", -1, 4);
            c.Send("click /Canvas/Inventaire/Objets/Gourde right");
            c.Shows(Inv, "Objets/Gourde (eau)/Text: 1");
            c.Send("click \"/Canvas/Inventaire/Objets/Gourde (eau)\" right");
            c.Shows(Inv, "Objets/Gourde/Text: 1");
            c.Send("hover /Canvas/Inventaire/Objets/Gourde");
            c.Shows("/Canvas/InfoObjet", "Nom: Gourde");
        }

        [Fact]
        public void BuyingAndSellingAtTheInnkeepersStock()
        {
            using Proc c = game.Enter(GameServer.NewName());
            // FinishQuest leaves 40 Cornes and the dagger; two breads take the money to 30, so
            // each costs 5.
            c.FinishQuest();
            c.OpenShop();
            c.Send("type /Canvas/Marchand/Stock/Pain/Quantite 2");
            c.Send("click /Canvas/Marchand/Stock/Pain/Acheter");
            c.Shows(Inv, "Objets/Pain/Text: 2");
            c.Shows(Inv, "Cornes: 30");
            // With 30 Cornes this purchase changes nothing: money stays 30 and only the quest
            // dagger is held. Nothing is awaited, so a fixed wait precedes the check.
            c.Send("click /Canvas/Marchand/Stock/Dague/Acheter");
            c.Send("wait 0.5");
            string inv = c.Block(Inv);
            Assert.Contains("Cornes: 30", inv);
            Assert.Contains("Objets/Dague/Text: 1", inv);
            // Vendre lists the player's own items with their selling prices; the flask fetches 7,
            // so 30 + 7 = 37.
            c.Send("click /Canvas/Marchand/Vendre");
            c.Shows("/Canvas/Marchand/Stock/Gourde", "Cornes: 7");
            c.Send("click /Canvas/Marchand/Stock/Gourde/Vendre");
            c.Shows(Inv, "Cornes: 37");
            Assert.DoesNotContain("Gourde", c.Block(Inv));
            // A worn item sold is taken off and given up
            c.Send("click /Canvas/Inventaire/Objets/Dague right");
            c.Send("click /Canvas/Marchand/Stock/Dague/Vendre");
            // The dagger sells for 25: 37 + 25 = 62.
            c.Shows(Inv, "Cornes: 62");
            Assert.DoesNotContain("Dague", c.Block(Inv));
            c.Send("click /Canvas/Marchand/Fermer");
            c.Send("click /Canvas/HUD/Competences");
            c.Shows("/Canvas/Competences", "Commerce");
        }

        [Fact]
        public void BuyingAtABuildingsStockPaysItsOnlineOwner()
        {
            // Reset so that no building left by other tests can be clicked in place of the new
            // cabin.
            game.FreshWorld();
            using Proc c = game.Player(GameServer.NewName());
            c.DoQuest();
            // Three berries: one goes to the repair step and two are stocked below.
            c.Gather(3, 1.0);
            c.Move("Horizontal", -1, 1.0);
            c.BuildCabin(640);
            c.Send("click /Canvas/HUD/Inventaire");
            c.Move("Horizontal", -1, 1.0);
            c.Move("Vertical", -1, 0.8);
            c.Menu("Réparer");
            c.Shows("/Canvas/Notifications", "Construction");
            c.Menu("Ouvrir l'inventaire");
            c.Send("drag /Canvas/Inventaire/Objets/Gourde /Canvas/Batiment");
            c.Send("click /Canvas/Deposer/Fenetre/OkBtn");
            // A stocked item starts at 15 Cornes; selecting it, typing 25 and pressing Return sets
            // the new price.
            c.Shows("/Canvas/Batiment/Objets", "/Gourde/Prix: 15 Cornes");
            c.Send("click /Canvas/Batiment/Objets/Gourde");
            c.Send("type /Canvas/Batiment/Prix 25");
            c.Send("key Return");
            c.Shows("/Canvas/Batiment/Objets", "/Gourde/Prix: 25 Cornes");
            c.Send("drag /Canvas/Inventaire/Objets/Baies /Canvas/Batiment");
            c.Send("type /Canvas/Deposer/Fenetre/InputField 2");
            c.Send("click /Canvas/Deposer/Fenetre/OkBtn");
            c.Shows("/Canvas/Batiment/Objets", "/Baies/Prix: 2 Cornes");
            // After the quest's 40 Cornes and the scheme bought in BuildCabin, the owner holds 10.
            c.Shows(Inv, "/Inventaire/Cornes: 10");
            using Proc buyer = game.Player(GameServer.NewName(), "buyer");
            buyer.DoQuest();
            buyer.Move("Horizontal", -1, 1.4);
            buyer.Move("Vertical", -1, 0.5);
            buyer.Menu("Mode marchand");
            buyer.Send("click /Canvas/Marchand/Stock/Gourde/Acheter");
            // The buyer pays 25 of the quest's 40, leaving 15, and the online owner is paid at
            // once: 10 + 25 = 35.
            buyer.Shows(Inv, "/Inventaire/Cornes: 15");
            c.Shows(Inv, "/Inventaire/Cornes: 35");
            // Several units cost the price of one times their number
            buyer.Send("type /Canvas/Marchand/Stock/Baies/Quantite 2");
            buyer.Send("click /Canvas/Marchand/Stock/Baies/Acheter");
            // Two berries at 2 cost 4: buyer 15 − 4 = 11, owner 35 + 4 = 39.
            buyer.Shows(Inv, "/Inventaire/Cornes: 11");
            c.Shows(Inv, "/Inventaire/Cornes: 39");
        }

        [Fact]
        public void PlayersTradeOnceBothAccept()
        {
            string bob = GameServer.NewName();
            using Proc other = game.Enter(bob, "other");
            // Bob steps left so the second player, stepping left a little less, ends beside him;
            // clicking the path named after bob targets him.
            other.Move("Horizontal", -1, 0.6);
            using Proc c = game.Enter(GameServer.NewName());
            c.TakeQuest();
            c.Move("Horizontal", -1, 0.5);
            c.Send("click /" + bob);
            c.Menu("Échanger des objets");
            // MesCornes showing in the other's window proves the trade request opened it on his
            // side too.
            other.Shows("/Canvas/Echange", "MesCornes");
            c.Send("drag /Canvas/Inventaire/Objets/Gourde /Canvas/Echange/MesObjets");
            c.Send("click /Canvas/Deposer/Fenetre/OkBtn");
            // The dragged flask goes through the drop window with its default amount and appears
            // as one entry under the other's SesObjets.
            other.Shows("/Canvas/Echange", "SesObjets/ObjetEchange(Clone)/Quantity: 1");
            // The offer changed after the other accepted asks his acceptance again. An entry that is no number offers
            // 0 Cornes, and so does one over the money held (none here).
            other.Send("click /Canvas/Echange/Echanger");
            c.Send("wait 0.5");
            c.Send("type /Canvas/Echange/MesCornes abc\nkey Return");
            c.Shows("/Canvas/Echange", "MesCornes [0]");
            c.Send("type /Canvas/Echange/MesCornes 150\nkey Return");
            c.Shows("/Canvas/Echange", "MesCornes [0]");
            c.Send("click /Canvas/Echange/Echanger");
            other.Send("wait 0.5");
            // Because the offer changed after bob accepted, c's acceptance alone does not complete
            // the trade.
            Assert.DoesNotContain("Gourde", other.Block(Inv));
            // Bob's renewed acceptance completes it: the flask moves from c to bob.
            other.Send("click /Canvas/Echange/Echanger");
            other.Shows(Inv, "Objets/Gourde/Text: 1");
            c.Send("wait 0.5");
            Assert.DoesNotContain("Gourde", c.Block(Inv));
        }

        [Fact]
        public void CraftingTakesTheIngredientsAndGivesTheSoup()
        {
            using Proc c = game.Enter(GameServer.NewName());
            c.FinishQuest();
            c.Move("Vertical", 1, 2);
            c.Move("Horizontal", -1, 3.7);
            c.Menu("Cuisiner");
            c.Send("click \"/Canvas/Artisanat/Recettes/Recette(Clone)\"");
            // Quantite 0/1 marks a missing ingredient, so Fabriquer gives no soup even after 4 s.
            c.Shows("/Canvas/Artisanat", "Quantite: 0/1");
            c.Send("click /Canvas/Artisanat/Fabriquer");
            c.Send("wait 4");
            Assert.DoesNotContain("Soupe/Text", c.Block(Inv));
            // Retraces the path back to the innkeeper to buy one fish and two berries.
            c.Move("Horizontal", 1, 3.7);
            c.Move("Vertical", -1, 2);
            c.OpenShop();
            c.Send("click /Canvas/Marchand/Stock/Poisson/Acheter");
            c.Send("type /Canvas/Marchand/Stock/Baies/Quantite 2");
            c.Send("click /Canvas/Marchand/Stock/Baies/Acheter");
            c.Shows(Inv, "Objets/Poisson/Text: 1");
            c.Send("click /Canvas/Marchand/Fermer");
            c.Move("Vertical", 1, 2);
            c.Move("Horizontal", -1, 3.7);
            c.Menu("Cuisiner");
            c.Send("click \"/Canvas/Artisanat/Recettes/Recette(Clone)\"");
            c.Send("click /Canvas/Artisanat/Fabriquer");
            c.Shows(Inv, "Objets/Soupe/Text: 1");
            // Crafting uses up the fish, so the recipe reads 0/1 again.
            Assert.DoesNotContain("Poisson", c.Block(Inv));
            c.Shows("/Canvas/Artisanat", "Quantite: 0/1");
        }

        [Fact]
        public void GatheringGivesBerriesUnlessMovedAwayAndTheWellQuenchesThirst()
        {
            string name = GameServer.NewName();
            using Proc c = game.Enter(name);
            c.Move("Horizontal", 1, 2);
            c.Move("Vertical", -1, 2);
            // Starting to gather and walking away for 1 s cancels it: after 2.5 s no berries are
            // held.
            c.Menu("Cueillir des baies");
            c.Move("Vertical", 1, 1);
            c.Send("wait 2.5");
            Assert.DoesNotContain("Baies", c.Block(Inv));
            c.Move("Vertical", -1, 1);
            c.GatherBerries(1);
            c.Move("Horizontal", -1, 4);
            // Thirst falls by itself; Field waits up to 40 s for 99, then drinking at the well
            // brings it to 100.
            c.Field("/Player(Clone)", "Player.thirst", "99", 40);
            c.Menu("Boire");
            c.Field("/Player(Clone)", "Player.thirst", "100");
        }

        [Fact]
        public void FishingLandsTheCatchOnlyWhenAnsweredInTime()
        {
            using Proc c = game.Enter(GameServer.NewName());
            c.FinishQuest();
            c.OpenShop();
            c.Send("click /Canvas/Marchand/Stock/Gaule/Acheter");
            c.Send("click /Canvas/Marchand/Stock/Ver/Acheter");
            c.Shows(Inv, "Objets/Ver/Text: 1");
            c.Send("click /Canvas/Marchand/Fermer");
            c.Move("Horizontal", 1, 2.4);
            c.Move("Vertical", 1, 3.4);
            c.Menu("Pêcher");
            // Rod and bait go into the fishing window's Canne and Appat slots before casting.
            c.Send("drag /Canvas/Inventaire/Objets/Gaule /Canvas/Peche/Canne");
            c.Send("drag /Canvas/Inventaire/Objets/Ver /Canvas/Peche/Appat");
            c.Send("click /Canvas/Peche/Pecher");
            // The host line is matched as printed, spelling included; a cast must be answered soon
            // after it.
            c.WaitFor("fish appared");
            // Pulling only after 2.5 s answers too late, so no fish is added.
            c.Send("wait 2.5");
            c.Move("Vertical", -1, 0.2);
            c.Move("Vertical", 1, 0.2);
            Assert.DoesNotContain("Poisson", c.Block(Inv));
            // Facing the water upwards, a sideways pull lands nothing
            c.Send("click /Canvas/Peche/Pecher");
            c.WaitFor("fish appared");
            c.Send("axis Horizontal -1\nwait 0.2\naxis Horizontal 0\nwait 2.5");
            Assert.DoesNotContain("Poisson", c.Block(Inv));
            c.Send("click /Canvas/Peche/Pecher");
            c.WaitFor("fish appared");
            // Answered at once with a downward pull held 0.2 s, the catch lands and the worm is
            // used up.
            c.Send("axis Vertical -1");
            c.Send("wait 0.2");
            c.Send("axis Vertical 0");
            c.Shows(Inv, "Objets/Poisson/Text: 1");
            Assert.DoesNotContain("Ver/Text", c.Block(Inv));
        }
    }

    static class Playing
    {
        /// <summary>
        /// Opens the context menu with its button, gives it 0.3 s to appear, clicks the action by
        /// its label as path name, then waits 0.5 s; nothing checks that the click did anything.
        /// </summary>
        public static void Menu(this Proc c, string action)
        {
            c.Send("button ContextualMenu");
            c.Send("wait 0.3");
            c.Send("click \"/Canvas/MenuContextuel/" + action + "\"");
            c.Send("wait 0.5");
        }

        /// <summary>Lines shown under a path, once the host has printed them.</summary>
        public static string Block(this Proc c, string path)
        {
            // A random marker tells this call's list output apart from any other. Waiting for
            // "mark:" ensures the show output sent before it is printed; the result runs from the
            // last echo of the show command up to the echo of the list. If that echo is not among
            // the last 300 lines, LastIndexOf gives -1 and Skip keeps every line.
            string mark = "M" + Guid.NewGuid().ToString("N").Substring(0, 8);
            c.Send("show \"" + path + "\"");
            c.Send("list " + mark);
            c.WaitFor(mark + ":");
            string[] t = c.Tail(300).Split('\n');
            int i = Array.LastIndexOf(t, "> show \"" + path + "\"");
            return string.Join("\n", t.Skip(i).TakeWhile(l => !l.StartsWith("> list " + mark)));
        }

        /// <summary>Asks the host for a component's member until it ends with the value; returns the line.</summary>
        public static string Field(this Proc c, string path, string member, string value, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string line = "";
            do
            {
                // Dots become spaces in the command: "Player.thirst" is sent as field
                // "/Player(Clone)" Player thirst, while the reply is matched as "Player.thirst =
                // ". A reply missed within 0.5 s keeps the previous line and the loop asks again
                // until the time runs out; the Assert then reports the last line.
                c.Send("field \"" + path + "\" " + member.Replace('.', ' '));
                try { line = c.WaitFor(member + " = ", 0.5); }
                catch (Xunit.Sdk.XunitException) { }
            } while (!line.EndsWith(" = " + value) && DateTime.UtcNow < until);
            Assert.EndsWith(" = " + value, line);
            return line;
        }

        /// <summary>Plays a new character with the inventory open.</summary>
        public static Proc Enter(this GameServer game, string name, string client = "client")
        {
            Proc c = game.Player(name, client);
            // Opening the inventory here is what lets later Shows and Block calls read it.
            c.Send("click /Canvas/HUD/Inventaire");
            return c;
        }

        /// <summary>Next to the innkeeper, takes his berry quest: a flask.</summary>
        public static void TakeQuest(this Proc c)
        {
            // Steps right 0.5 s to stand by the innkeeper; the first choice is clicked twice,
            // first to ask for work, then to accept the flask.
            c.Move("Horizontal", 1, 0.5);
            c.Menu("Discuter");
            c.Shows("/Canvas/Discussion", "Avez-vous du travail");
            c.Send("click \"/Canvas/Discussion/Contenu/ChoixDiscussion(Clone)\"");
            c.Shows("/Canvas/Discussion", "J'y vais.");
            c.Send("click \"/Canvas/Discussion/Contenu/ChoixDiscussion(Clone)\"");
        }

        /// <summary>At the bush, gathers until the player holds at least n berries.</summary>
        public static int GatherBerries(this Proc c, int n)
        {
            // Up to 10 rounds of gathering with 2.4 s each to finish; the count is re-read after
            // every round.
            for (int i = 0; i < 10; i++)
            {
                c.Menu("Cueillir des baies");
                c.Send("wait 2.4");
                int has = Berries(c.Block("/Canvas/Inventaire"));
                if (has >= n) return has;
            }
            throw new Xunit.Sdk.XunitException("no berries");
        }

        public static int Berries(string inventory)
        {
            // For example "…/Objets/Baies/Text: 3" gives 3; with no berry line the result is 0.
            Match m = Regex.Match(inventory, @"Baies/Text: (\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        /// <summary>Takes the quest, gathers three berries and brings them back: a dagger, 40 Cornes and skills.</summary>
        public static void FinishQuest(this Proc c)
        {
            c.TakeQuest();
            // Walks to the bush, then back by a shorter left step to stand by the innkeeper again.
            c.Move("Horizontal", 1, 1.5);
            c.Move("Vertical", -1, 2);
            c.GatherBerries(3);
            c.Move("Vertical", 1, 2);
            c.Move("Horizontal", -1, 0.8);
            c.Menu("Discuter");
            c.Shows("/Canvas/Discussion", "Voici vos trois baies.");
            c.Send("click \"/Canvas/Discussion/Contenu/ChoixDiscussion(Clone)\"");
            // The reward is checked before the last choice closes the dialog.
            c.Shows("/Canvas/Inventaire", "Cornes: 40");
            c.Send("click \"/Canvas/Discussion/Contenu/ChoixDiscussion(Clone)\"");
        }

        /// <summary>Next to the innkeeper (quest taken), opens his stock.</summary>
        public static void OpenShop(this Proc c)
        {
            c.Menu("Discuter");
            c.Shows("/Canvas/Discussion", "Voir vos marchandises");
            c.Send("click \"/Canvas/Discussion/Contenu/ChoixDiscussion(Clone)\"");
            // The bread title shows the stock has loaded before callers click in it.
            c.Shows("/Canvas/Marchand", "Stock/Pain/Titre: Pain");
        }
    }
}
