/*
 * Gives a sprite its own outline-capable material and turns the outline on when the object is
 * targeted. Start builds the material from a statically cached shader and the sprite's current
 * material; SetOutline writes the _Outline flag and its colour.
 */
using UnityEngine;

public class Targetable : MonoBehaviour
{
    public bool targetable = true;

    private SpriteRenderer spriteRenderer;
    private Material outlineMat;
    public static Shader outlineShader = null;


    void Start()
	{

		spriteRenderer = GetComponentInChildren<SpriteRenderer>();

		if (spriteRenderer) {
			
			if (outlineShader == null) {
				outlineShader = Shader.Find("Sprites/SpriteDlight");
			}
			
			Material[] mats = new Material[1];
			outlineMat = new Material(outlineShader);
			outlineMat.CopyPropertiesFromMaterial(spriteRenderer.sharedMaterial);
			SetOutline(false, Color.clear);
			mats[0] = outlineMat;
			spriteRenderer.materials = mats;

		}

		// A non-targetable object keeps its material, but the component is disabled.
		this.enabled = targetable;
	}

	public void SetOutline(bool outline, Color color) {

		if (!spriteRenderer)
			return;		

        spriteRenderer.sharedMaterial.SetFloat("_Outline", outline ? 1f : 0f);
        spriteRenderer.sharedMaterial.SetColor("_OutlineColor", color);
	}

    public void OnTargeted()
    {
        if (targetable)
        {
            Creature creat = GetComponent<Creature>();

            // Creatures are outlined in red; anything else in green.
            SetOutline(true, creat != null ? Color.red : Color.green);
        }
    }

    public void OnUntargeted()
    {
        if (targetable)
        {
            SetOutline(false, Color.clear);
        }
    }
}
