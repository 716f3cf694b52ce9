using UnityEngine;

/// <summary>
/// Recipe class. 
/// It holds all the information needed to serialize a recipe.
/// </summary>
[System.Serializable]
public class Recipe
{
    /// <summary>
    /// Recipe constructor
    /// </summary>
    /// <param name="prod">Produced item.</param>
    /// <param name="ing">Used items.</param>
    /// <param name="qties">Quantities of the ingredients.</param>
    /// <param name="tools">Required tools.</param>
    public Recipe(Item prod, Item[] ing, int[] qties, string[] tools)
    {
        // The arrays are stored as given. Ingredients and quantities are parallel, one quantity
        // per ingredient.
        product = prod;
        ingredients = ing;
        quantities = qties;
        requiredTools = tools;
    }

    public Item product; // Produced item
    /// <summary>
    /// Time and level are not set by the constructor and keep these defaults.
    /// </summary>
    public float time = 5.0f; // Time needed to produce the item
    public int level = 1; // Level required to produce the item
    public Item[] ingredients; // Used items
    public int[] quantities; // Quantities of the ingredients
    public string[] requiredTools; // Required tools
}
