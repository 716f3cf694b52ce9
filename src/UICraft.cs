/*
 * Drives a crafting window. Load lists every recipe that the player's Artisanat level allows for
 * the given tool, and a click on a recipe fills the ingredient panel. DoCraft sends a craft
 * request and runs a local progress bar. On the server, ServerCraftItem waits out the craft time,
 * swaps the ingredients for one product in the player's inventory, grants skill experience and
 * echoes the request back. OnClientCraftItem then rebuilds both lists so owned counts are current.
 * Client and server derive the same duration from the recipe time and the skill level.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.SceneManagement;


public class UICraft : MonoBehaviour
{
    /// <summary>
    /// One message type carries both the client's craft request and the server's echoed reply.
    /// </summary>
    private const short CraftItemMsgType = 2040;

    public static UICraft instance = null;

    public Text titleText = null;
    public Button btnCraft = null;
    public UIProgressBar craftBar = null;

    public Transform recipesList = null;
    public Transform ingredientsList = null;

    public GameObject recipePrefab = null;
    public GameObject craftItemPrefab = null;

    /// <summary>
    /// Recipe whose ingredients are shown; Craft, DoCraft and RefreshRecipe all act on it, so a
    /// recipe must be clicked first.
    /// </summary>
    public Recipe selectedRecipe = null;

    private bool crafting = false;
    private float craftTimer = 0f;

    /// <summary>
    /// Total seconds of the current craft; DoCraft overwrites it for each craft, and Update divides
    /// by it to fill the bar.
    /// </summary>
    public float craftEndTimer = 3f;

    /// <summary>
    /// Runs when Unity creates the component and publishes it as the shared instance that other
    /// code reaches through UICraft.instance.
    /// </summary>
    UICraft()
    {
        instance = this;
    }

    public void OnRecipeClicked(Recipe recipe)
    {
        selectedRecipe = recipe;

        // Remove previous
        foreach (var uICraftItem in ingredientsList.GetComponentsInChildren<UICraftItem>())
        {
            // Immediate destruction removes the old rows before the new ones are added in this
            // same call.
            DestroyImmediate(uICraftItem.gameObject);
        }

        // Fill ingredients panel
        int index = 0;
        // ingredients and quantities are parallel: the n-th quantity is the amount of the n-th
        // ingredient, so index advances once per row.
        foreach (Item ingredient in recipe.ingredients)
        {
            var ocraftItem = Instantiate(craftItemPrefab);
            ocraftItem.transform.SetParent(ingredientsList, false);
            ocraftItem.GetComponent<UICraftItem>().Init(ingredient, recipe.quantities[index++]);
        }
    }

    public void RefreshRecipe()
    {
        OnRecipeClicked(selectedRecipe);
    }

    public void Load(string craftTitle, string btnText)
    {
        titleText.text = craftTitle;
        btnCraft.transform.Find("Text").GetComponent<Text>().text = btnText;

        // Remove products
        foreach (var product in GetComponentsInChildren<UICraftProductItem>())
        {
            DestroyImmediate(product.gameObject);
        }


        var artisanatSkill = UISkill.instance.GetSkill("Artisanat");
        // A player without the Artisanat skill counts as level 1.
        int artisanatLevel = artisanatSkill == null ? 1 : artisanatSkill.level;
        // Fill products from recipes
        foreach (Recipe recipe in Game.instance.recipes)
        {
            if (recipe.level <= artisanatLevel)
            {
                // A recipe gets one button per entry in requiredTools that equals the window
                // title, so a title listed twice yields two buttons.
                foreach (string tool in recipe.requiredTools)
                {
                    if (tool == craftTitle)
                    {
                        var orecipe = Instantiate(recipePrefab);
                        orecipe.transform.SetParent(recipesList, false);

                        orecipe.transform.Find("Text").GetComponent<Text>().text = recipe.product.title;
                        orecipe.GetComponent<UICraftProductItem>().Init(recipe.product);
                        // The lambda captures this iteration's recipe, so each button selects its
                        // own recipe.
                        orecipe.GetComponent<Button>().onClick.AddListener(() => OnRecipeClicked(recipe));
                    }
                }
            }
        }

        gameObject.SetActive(true);
        // Moves the window to the end of its parent's children so it draws above its siblings.
        transform.SetAsLastSibling();
    }

    /// <summary>
    /// Rebuilds the recipe list with the current title and button text; OnClientCraftItem uses it
    /// after a craft completes.
    /// </summary>
    public void Load()
    {
        this.Load(titleText.text, btnCraft.transform.Find("Text").GetComponent<Text>().text);
    }

    // Update is called once per frame
    void Update()
    {
        // The bar goes from 0 to 1 as craftTimer approaches craftEndTimer; it is set before the
        // timer advances, so it shows the previous frame's progress.
        craftBar.value = craftTimer / craftEndTimer;

        if (crafting)
        {
            this.craftTimer += Time.deltaTime;
            // When the time is up the timer resets to 0, which empties the bar on the next frame,
            // and the craft button reappears.
            if (this.craftTimer > this.craftEndTimer)
            {
                this.craftTimer = 0;
                this.crafting = false;
                this.btnCraft.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// The button stays hidden while the bar runs, so no second local timer starts; the inventory
    /// result comes from the server.
    /// </summary>
    public void DoCraft()
    {
        // Trigger craft
        if (Craft())
        {
            var artisanatSkill = UISkill.instance.GetSkill("Artisanat");

            // Adjust craft duration based on the recipe duration and current artisanat level
            float duration = selectedRecipe.time;
            if (artisanatSkill)
            {
                // Worked example: a time of 10 at level 3 gives 10 − 4·ln 3 ≈ 5.6 s; at level 1,
                // ln 1 is 0, so there is no reduction; at level 20 the result is negative and is
                // clamped to 1 s below.
                duration -= 4f * Mathf.Log(artisanatSkill.level);
            }
            if (duration < 1)
            {
                duration = 1;
            }

            this.crafting = true;
            this.craftEndTimer = duration;
            this.craftTimer = 0;
            this.btnCraft.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns false at the first ingredient the inventory lacks in the needed quantity; a recipe
    /// with no ingredients always passes.
    /// </summary>
    public bool HasIngredients(Recipe recipe)
    {
        int index = 0;
        foreach (var ingredient in recipe.ingredients)
        {
            if (!UIInventory.instance.HasItem(ingredient, recipe.quantities[index]))
            {
                return false;
            }
            index++;
        }

        return true;
    }

    /// <summary>
    /// Server-side coroutine for one craft request; the inventory changes happen only after the
    /// wait ends.
    /// </summary>
    public static IEnumerator ServerCraftItem(NetworkConnection conn, PlayerCraftMessage msg, Recipe recipe)
    {
        // Check artisanat level
        var useSkillMsg = new UseSkillMessage() { user = msg.player, target = msg.player, title = "Artisanat" };
        Skill craftSkill = UISkill.ServerGetSkill(useSkillMsg.title, useSkillMsg.user);
        // A player without the skill is given it before its level is read.
        if (!craftSkill)
        {
            UISkill.ServerAddSkillToPlayer(conn, useSkillMsg.title);
            craftSkill = UISkill.ServerGetSkill(useSkillMsg.title, useSkillMsg.user);
        }

        // Character of the crafting player (Game.characterId is the server's own, not his)
        uint cid = conn.playerControllers[0].gameObject.GetComponent<Player>().cid;

        // Wait for craft time (based on recipe and artisanat level)
        float duration = Mathf.Max(1, recipe.time - 4f * Mathf.Log(craftSkill.level));
        yield return new WaitForSeconds(duration);

        // Remove ingredients from inventory
        var rItems = new RemoveItemsFromPlayerMessage();
        // Builds parallel name and quantity arrays from the recipe for a single removal message.
        List<string> names = new List<string>();
        List<int> quantities = new List<int>();

        int index = 0;
        foreach (Item ingredient in recipe.ingredients)
        {
            names.Add(ingredient.name);
            quantities.Add(recipe.quantities[index++]);
        }

        rItems.cid = cid;
        rItems.items = names.ToArray();
        rItems.qties = quantities.ToArray();
        UIInventory.RemoveItemsFromPlayer(conn, rItems);

        // Add crafted item in inventory
        var aItems = new AddItemsToPlayerMessage()
        {
            cid = cid,
            items = new string[] { recipe.product.name },
            qties = new int[] { 1 },
            equiped = new bool[1]
        };
        UIInventory.AddItemsToPlayer(conn, aItems);

        // Add xp
        UISkill.ServerUseSkill(useSkillMsg, craftSkill);

        // Send message back to client to notify it
        NetworkServer.SendToClient(conn.connectionId, CraftItemMsgType, msg);
    }

    public void OnClientCraftItem(NetworkMessage netMsg)
    {
        // Reloads first, since Load clears the product entries, then redraws the ingredients so
        // owned counts reflect the new inventory.
        Load();
        OnRecipeClicked(selectedRecipe);
    }

    /// <summary>
    /// Returns true as soon as the request is sent, without waiting for the server; the recipe is
    /// identified by its product name.
    /// </summary>
    public bool Craft()
    {
        if (!HasIngredients(selectedRecipe))
        {
            return false;
        }

        var msg = new PlayerCraftMessage()
        {
            player = Player.current.netId,
            recipe = selectedRecipe.product.name
        };

        NetworkHandler.instance.client.Send(CraftItemMsgType, msg);

        return true;
    }
}
