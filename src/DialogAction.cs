/*
 * Runs NPC dialogs across the client and server. The client sends a DialogActionMessage with the
 * NPC id and an optional choice. The server finds each DialogAction in the active scene whose
 * actionId matches, runs its XML script for the requesting player, and replies with a generated
 * <dialog> document; the client then renders that document into UITalk. On the server, the script
 * is walked recursively: text and choice nodes are copied after placeholder substitution, cond,
 * random and goto decide which subtree is walked, and var, skill, quest and item nodes change
 * player state. offeredChoices links the two round trips: a later choice is processed only if the
 * previous reply offered it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;

/// <summary>
/// Sent in both directions: requests carry cid, npcId and an optional choice, while server replies
/// carry the same cid and npcId plus the generated XML in res.
/// </summary>
public class DialogActionMessage : MessageBase
{
	public uint cid;
	public string npcId;
	public string res;
	/// <summary>
	/// Tag id picked by the player; left unset on the opening request, which makes the server walk
	/// the script from its root.
	/// </summary>
	public string choice;

	/// <summary>
	/// Parameterless constructor lets the networking layer create an instance before calling
	/// Deserialize.
	/// </summary>
	public DialogActionMessage () {}

	/// <summary>
	/// Fields must be written in the same order that Deserialize reads them; cid uses the packed
	/// variable-length encoding on both sides.
	/// </summary>
	public override void Serialize( NetworkWriter writer )
	{
		writer.WritePackedUInt32( cid );
		writer.Write( npcId );
		writer.Write( res );
		writer.Write( choice );
	}

	public override void Deserialize( NetworkReader reader )
	{
		cid = reader.ReadPackedUInt32();
		npcId = reader.ReadString();
		res = reader.ReadString();
		choice = reader.ReadString();
	}
}
	
/// <summary>
/// Placed on an NPC. On the client it offers a talk entry while the local player is in range; on
/// the server it interprets the script.
/// </summary>
public class DialogAction : MonoBehaviour
{
	[Tooltip("Identifiant unique de l'action sur le réseau")]
	public string actionId;

	[Tooltip("Fichier du script XML")]
	public TextAsset script;

	/// <summary>
	/// Prefix for non-global variable names: with context "Inn", a script var "met" is stored in
	/// the character's vars as "Inn.met".
	/// </summary>
	[Tooltip("Contexte d'exécution du script XML")]
	public string context = "";	

	[Tooltip("Portrait du personnage")]
	public Sprite picture;

	[Tooltip("Intitulé du panneau")]
	public string title;

	/// <summary>
	/// Set only by the local player's collider and read by Update, so other players walking past
	/// never enable the talk entry on this client.
	/// </summary>
	private bool inTrigger = false;
	/// <summary>
	/// Only the server uses this: ServerHandleAction replaces the list before each generation and
	/// GenerateDialogElements fills it. A connection with no key has no choice accepted.
	/// </summary>
	private Dictionary<int, List<string>> offeredChoices = new Dictionary<int, List<string>>(); // choix proposés à chaque connexion (serveur)
	private B83.ExpressionParser.ExpressionParser parser = new B83.ExpressionParser.ExpressionParser();

	void Start() 
	{
		if (string.IsNullOrEmpty(context))
		{
			Debug.LogWarning("Aucun contexte n'a été défini pour ce dialogue. Création d'un contexte à partir du nom du gameObject. Si vous modifiez ce nom par la suite, les variables utilisées ne seront plus synchronisées.");
			context = name;
		}
	}
	
	void OnTriggerEnter2D(Collider2D collision) 
	{
		Player player = collision.GetComponent<Player>();
		
		if (player && player.isLocalPlayer && !inTrigger)
		{
			inTrigger = true;
		}
	}
	
	/// <summary>
	/// Leaving the trigger closes both the talk and trade panels, so neither stays open out of
	/// range.
	/// </summary>
	void OnTriggerExit2D(Collider2D collision) 
	{
		Player player = collision.GetComponent<Player>();
		
		if (player && player.isLocalPlayer && inTrigger)
		{
			inTrigger = false;
			UITalk.instance.gameObject.SetActive ( false );
            UITrade.instance.Close();
		}
	}

	/// <summary>
	/// Client side: title and portrait are set at once, while the text arrives later through
	/// ClientHandleAction. A blank title falls back to Entity.title, and with no Entity the
	/// previous title stays. choice is left null so the server starts from the script root.
	/// </summary>
	public void OpenDialog()
	{
		UIGame.instance.contextMenu.gameObject.SetActive ( false );
		
		if ( string.IsNullOrEmpty( title ) )
		{
			Entity entity = GetComponent<Entity>();
			
			if ( entity )
			{
				UITalk.instance.SetTitle ( entity.title );
			}
		}
		else
		{
			UITalk.instance.SetTitle ( title );
		}
		
		UITalk.instance.SetPicture ( picture );

		DialogActionMessage msg = new DialogActionMessage { npcId = actionId, cid = Game.characterId };

		NetworkHandler.instance.client.Send ( (short)CustomMsgType.DIALOG, msg );		
	}

	void Update ()
	{
		// The server has no local input to read.
		if (NetworkHandler.instance.isServer)
			return; 

		if ( Input.GetButtonUp ( "ContextualMenu" ) && inTrigger && !UIGame.instance.InputHasFocus() )
		{
			// add the talk action to the contextual menu
			UIGame.instance.contextMenu.RemoveAction ( "Discuter" );
			UIGame.instance.contextMenu.AddAction ( "Discuter", OpenDialog );
		}
	}

	/// <summary>
	/// Renders a server reply. Choice ids route to handlers: "trade" opens the shop, an empty or
	/// missing id closes the panel, and any other id is sent back to the server through OnChoose.
	/// </summary>
	private void HandleRequest ( string res )
	{
		UITalk.instance.Clear ();

		XmlDocument xmlDoc = new XmlDocument();
		// With no resolver, external entities and DTDs in the reply are not fetched.
		xmlDoc.XmlResolver = null;
		xmlDoc.LoadXml( res ); 

		foreach ( XmlNode node in xmlDoc.DocumentElement )
		{
			if ( node.Name == "text" )
			{
				UITalk.instance.AddText ( node.InnerText );
			}
			else if (node.Name == "choice")
			{
				// A missing id attribute is treated the same as an empty one, so the choice
				// becomes a close button.
				string id = node.Attributes["id"] != null ? node.Attributes["id"].Value : "";

				if (id == "trade")
				{
					UITalk.instance.AddChoice ( id, string.IsNullOrEmpty(node.InnerText) ? "Voir ses marchandises" : node.InnerText, OnTrade );
				}
				else if (id == "")
				{
					UITalk.instance.AddChoice ( id, string.IsNullOrEmpty(node.InnerText) ? "Stopper la discussion" : node.InnerText, OnClose );
				}
				else 
				{
					UITalk.instance.AddChoice ( id, string.IsNullOrEmpty(node.InnerText) ? "Continuer" : node.InnerText, OnChoose );
				}
			}
		}

		// The panel shows only if the root has children, so an empty <dialog> from the server
		// hides it.
		UITalk.instance.gameObject.SetActive ( xmlDoc.DocumentElement.ChildNodes.Count > 0 );
	}

	private void OnClose( string id )
	{
		UITalk.instance.gameObject.SetActive ( false );
	}

	/// <summary>
	/// The server processes this id only if its last reply to this connection offered it.
	/// </summary>
	private void OnChoose( string id )
	{
		DialogActionMessage msg = new DialogActionMessage { npcId = actionId, cid = Game.characterId, choice = id };

		NetworkHandler.instance.client.Send ( (short)CustomMsgType.DIALOG, msg );		
	}

	/// <summary>
	/// Without an NPC component nothing happens and the talk panel stays open.
	/// </summary>
	private void OnTrade ( string id ) 
	{
		NPC npc = GetComponent<NPC>();

		if ( npc != null )
		{
			Stock stock = npc.GetStock ();

			UITalk.instance.gameObject.SetActive ( false );
			UITrade.instance.Open ( stock, true );
		}
	}

	/// <summary>
	/// The current value is read (an unset var reads as "0"), then the amount is added and the
	/// result written back. An id already starting with "global." keeps that scope, and {Player.x}
	/// ids go straight to the Player fields.
	/// </summary>
	private void IncCharacterVar ( Player p, string id, string inc )
    {
		string val = ( Util.ToFloat ( GetCharacterVar ( p, id ) ) + Util.ToFloat ( inc ) ).ToString();
      
		SetCharacterVar( p, id, val, false );
    }

	private void DecCharacterVar ( Player p, string id, string dec )
    {
		string val = ( Util.ToFloat ( GetCharacterVar ( p, id ) ) - Util.ToFloat ( dec ) ).ToString();
      
		SetCharacterVar( p, id, val, false );
    }
    
    /// <summary>
    /// The player's XmlDocument is looked up in Game.players by connection id; the result holds
    /// every &lt;var&gt; element anywhere in it.
    /// </summary>
    public XmlNodeList GetCharacterVars ( Player p )
    {
		int connId = p.connectionToClient.connectionId;
		XmlDocument xmlDoc = (XmlDocument)Game.players[connId];
		XmlNodeList vars = xmlDoc.GetElementsByTagName("var");
    
		return vars;
    }

	/// <summary>
	/// Special {Player.x} ids write the Player fields and return, so they are never stored as vars.
	/// Any other id is scoped as follows: global gives "global."+id, an existing "global." prefix
	/// is kept, and otherwise context is prepended (context "Inn", id "met" gives "Inn.met"). An
	/// existing var is overwritten; otherwise a new one is appended.
	/// </summary>
	private void SetCharacterVar ( Player p, string id, string val, bool global = false )
    {
		int connId = p.connectionToClient.connectionId;
		XmlDocument xmlDoc = (XmlDocument)Game.players[connId];
		XmlNodeList vars = xmlDoc.GetElementsByTagName("var");

		// special variables
		if ( id == "{Player.karma}" )
		{
			p.karma = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.hunger}" )
		{
			p.hunger = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.thirst}" )
		{
			p.thirst = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.money}" )
		{
			// The int cast drops the fraction ("12.7" gives 12). The character element's money
			// attribute is updated too, so the stored document agrees with the field.
			p.money = (int)Util.ToFloat( val );
			((XmlElement)xmlDoc.GetElementsByTagName("character")[0]).SetAttribute( "money", p.money.ToString() );
			return;
		}
		else if ( id == "{Player.life}" )
		{
			p.life = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.lifeMax}" )
		{
			p.lifeMax = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.mana}" )
		{
			p.mana = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.manaMax}" )
		{
			p.manaMax = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.strength}" )
		{
			p.strength = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.mind}" )
		{
			p.mind = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.stamina}" )
		{
			p.stamina = Util.ToFloat( val );
			return;
		}
		else if ( id == "{Player.agility}" )
		{
			p.agility = Util.ToFloat( val );
			return;
		}

		if (global)
		{
			id = "global." + id;
		}
		else if (!id.StartsWith("global."))
		{
			id = context + "." + id;
		}

		// Linear scan; the first var with the full scoped name is updated in place.
		foreach (XmlNode node in vars)
		{
			if (node.Attributes["name"].Value == id)
			{
				node.Attributes["value"].Value = val;
				return;
			}
		}

		// A new var gets name and value attributes and goes under the first <vars> element.
		XmlNode varNode = xmlDoc.CreateNode(XmlNodeType.Element, "var", "");
		var attName = xmlDoc.CreateAttribute("name");
		attName.Value = id;
		varNode.Attributes.Append(attName);

		var attVal = xmlDoc.CreateAttribute("value");
		attVal.Value = val;
		varNode.Attributes.Append(attVal);

		xmlDoc.GetElementsByTagName("vars")[0].AppendChild(varNode);
    }

	/// <summary>
	/// Mirrors SetCharacterVar but has no global flag: a var written with global=true must be read
	/// back by its full "global." name. Unknown names return "0", so conditions and arithmetic
	/// treat unset vars as zero.
	/// </summary>
	private string GetCharacterVar( Player p, string val )
    {
		XmlNodeList vars = GetCharacterVars( p ); 
		
		if ( val == "{Player.karma}" )
		{
			return p.karma.ToString();
		}
		else if ( val == "{Player.hunger}" )
		{
			return p.hunger.ToString();
		}
		else if (val == "{Player.thirst}")
		{
			return p.thirst.ToString();
		}
		else if ( val == "{Player.money}" )
		{
			return p.money.ToString();
		}
		else if ( val == "{Player.life}" )
		{
			return p.life.ToString();
		}
		else if ( val == "{Player.lifeMax}" )
		{
			return p.lifeMax.ToString();
		}
		else if ( val == "{Player.mana}" )
		{
			return p.mana.ToString();
		}
		else if ( val == "{Player.manaMax}" )
		{
			return p.manaMax.ToString();
		}
		else if ( val == "{Player.strength}" )
		{
			return p.strength.ToString();
		}
		else if ( val == "{Player.mind}" )
		{
			return p.mind.ToString();
		}
		else if ( val == "{Player.stamina}" )
		{
			return p.stamina.ToString();
		}
		else if ( val == "{Player.agility}" )
		{
			return p.agility.ToString();
		}
		else if (!val.StartsWith("global."))
		{
			val = context + "." + val;
		}

		foreach (XmlNode node in vars)
		{
			if (node.Attributes["name"].Value == val)
			{
				return node.Attributes["value"].Value;
			}
		}

		return "0";
    }

	/// <summary>
	/// Order matters: {..} placeholders are replaced first, then [male|female] pairs are resolved,
	/// so a var value that contains [a|b] is also resolved. For example, "[mon ami|mon amie]" with
	/// genre "Male" gives "mon ami". The result is trimmed.
	/// </summary>
	private string ParseText ( Player p, string txt )
    {
		// replace variables with {} syntax
		txt = System.Text.RegularExpressions.Regex.Replace(txt, @"\{([^\}]+)\}", m => this.ParseVar(p, "{" + m.Groups[1].Value + "}"), RegexOptions.IgnoreCase | RegexOptions.Multiline);

		// replace [m text|f text]
    	txt = System.Text.RegularExpressions.Regex.Replace(txt, @"\[([^\|]*)\|([^\]]*)\]", m => this.ParseGender(p, m.Groups[1].Value, m.Groups[2].Value), RegexOptions.IgnoreCase | RegexOptions.Multiline);
		
		return txt.Trim();
    }

	private string ParseGender ( Player p, string malePart, string femalePart )
    {
    	// Any genre other than exactly "Male" gets the female text.
    	return p.genre == "Male" ? malePart : femalePart;
    }

	/// <summary>
	/// Placeholders are substituted first, then Date(d,h,m) tokens become absolute timestamps. The
	/// result is evaluated numerically only if an operator character remains; otherwise the string
	/// is returned unchanged. A plain negative number such as "-3" also goes through the parser.
	/// </summary>
	private string ParseExpression ( Player p, string val )
    {
		val = System.Text.RegularExpressions.Regex.Replace(val, @"\{([^\}]+)\}", m => this.ParseVar( p, m.Value ));

		// parse dates (days, hours, minutes); eg: Date(3,0,0) means 'after 3 days'
		val = System.Text.RegularExpressions.Regex.Replace(val, @"Date\(([0-9]+),([0-9]+),([0-9]+)\)", m => 
		{
			int days = System.Convert.ToInt32 ( m.Groups[1].Value );
			int hours = System.Convert.ToInt32 ( m.Groups[2].Value );
			int mins = System.Convert.ToInt32 ( m.Groups[3].Value );
			// For example, Date(1,2,30) gives 86400 + 7200 + 1800 = 95400 seconds added to the
			// current timestamp.
			int timeInSec = days * 24 * 60 * 60 + hours * 60 * 60 + mins * 60;
			
			return System.Convert.ToString ( Util.GetTimestamp() + timeInSec );
		});

		if (Regex.Match(val, @"[\+\-\*\/\\\(\)%]").Success)
		{
			B83.ExpressionParser.Expression expression = parser.EvaluateExpression(val);
			
			if (Regex.Match(val, @"\{Player\.hunger\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.hunger}"]).Value = System.Convert.ToDouble ( p.hunger );
			}
			if (Regex.Match(val, @"\{Player\.thirst\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.thirst}"]).Value = System.Convert.ToDouble ( p.thirst );
			}
			if (Regex.Match(val, @"\{Player\.karma\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.karma}"]).Value = System.Convert.ToDouble ( p.karma );
			}	
			if (Regex.Match(val, @"\{Player\.money\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.money}"]).Value = System.Convert.ToDouble ( p.money );
			}	
			if (Regex.Match(val, @"\{Player\.genre\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.genre}"]).Value = System.Convert.ToDouble ( p.genre );
			}	
			if (Regex.Match(val, @"\{Player\.weight\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.weight}"]).Value = System.Convert.ToDouble ( p.GetWeight() );
			}	
			if (Regex.Match(val, @"\{Player\.life\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.life}"]).Value = System.Convert.ToDouble ( p.life );
			}					
			if (Regex.Match(val, @"\{Player\.lifeMax\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.lifeMax}"]).Value = System.Convert.ToDouble ( p.lifeMax );
			}					
			if (Regex.Match(val, @"\{Player\.mana\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.mana}"]).Value = System.Convert.ToDouble ( p.mana );
			}					
			if (Regex.Match(val, @"\{Player\.manaMax\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.manaMax}"]).Value = System.Convert.ToDouble ( p.manaMax );
			}					
			if (Regex.Match(val, @"\{Player\.strength\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.strength}"]).Value = System.Convert.ToDouble ( p.strength );
			}					
			if (Regex.Match(val, @"\{Player\.mind\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.mind}"]).Value = System.Convert.ToDouble ( p.mind );
			}		
			if (Regex.Match(val, @"\{Player\.stamina\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.stamina}"]).Value = System.Convert.ToDouble ( p.stamina );
			}					
			if (Regex.Match(val, @"\{Player\.agility\}").Success)
			{
				((B83.ExpressionParser.Number) expression.Parameters["{Player.agility}"]).Value = System.Convert.ToDouble ( p.agility );
			}
			
			// Converted back to a string, because callers compare and store strings.
			return expression.Value.ToString();
		}

		return val;
    }

	/// <summary>
	/// Fixed {Player.x} names map to Player fields. Any other {name} loses its braces and is read
	/// as a context-scoped character var, or "0" if unset. A string without braces is returned
	/// unchanged. Callers pass regex matches that include the braces, so val is never empty.
	/// </summary>
	private string ParseVar( Player p, string val )
    {

		if (val == "{Player.name}")
		{
			return p.title.ToString();
		}
		else if ( val == "{Player.hunger}" )
		{
			return p.hunger.ToString();
		}
		else if ( val == "{Player.thirst}" )
		{
			return p.thirst.ToString();
		}
		else if ( val == "{Player.karma}" )
		{
			return p.karma.ToString();
		}
		else if ( val == "{Player.money}" )
		{
			return p.money.ToString();
		}
		else if ( val == "{Player.genre}" )
		{
			return p.genre.ToString();
		}
		else if ( val == "{Player.weight}" )
		{
			return p.GetWeight().ToString();
		}
		else if ( val == "{Player.life}" )
		{
			return p.life.ToString();
		}
		else if ( val == "{Player.lifeMax}" )
		{
			return p.lifeMax.ToString();
		}
		else if ( val == "{Player.mana}" )
		{
			return p.mana.ToString();
		}
		else if ( val == "{Player.manaMax}" )
		{
			return p.manaMax.ToString();
		}
		else if ( val == "{Player.strength}" )
		{
			return p.strength.ToString();
		}
		else if ( val == "{Player.mind}" )
		{
			return p.mind.ToString();
		}
		else if ( val == "{Player.stamina}" )
		{
			return p.stamina.ToString();
		}
		else if ( val == "{Player.agility}" )
		{
			return p.agility.ToString();
		}

		// is a variable ?
		if (val[0] == '{' && val[val.Length - 1] == '}')
		{
			val = val.Substring(1, val.Length - 2);
			val = GetCharacterVar ( p, val );
		}

		return val;
    }

	/// <summary>
	/// Both sides go through ParseExpression. == and != compare the resulting strings as text, so
	/// "5" and "5.0" differ, while the ordering operators convert to double. Escaped forms such as
	/// "&amp;lt;" are accepted too. An unknown op, or any exception such as a non-numeric side
	/// under &lt;, gives false and a logged warning.
	/// </summary>
	private bool Compare (Player p, string val1, string val2, string op = "==")
    {
		bool ret = false;
		
		try
		{
      
			if (op == "==" && ParseExpression(p, val1) == ParseExpression(p, val2))
				ret = true;
			else if (op == "!=" && ParseExpression(p, val1) != ParseExpression(p, val2))
				ret = true;
			else if ((op == "&lt;" || op == "<") && System.Convert.ToDouble( ParseExpression(p, val1) ) < System.Convert.ToDouble( ParseExpression(p, val2) ))
				ret = true;
			else if ((op == "&gt;" || op == ">") && System.Convert.ToDouble( ParseExpression(p, val1) ) > System.Convert.ToDouble( ParseExpression(p, val2) ))
				ret = true;
			else if ((op == "&lt;=" || op == "<=") && System.Convert.ToDouble( ParseExpression(p, val1) ) <= System.Convert.ToDouble( ParseExpression(p, val2) ))
				ret = true;
			else if ((op == "&gt;=" || op == ">=") && System.Convert.ToDouble( ParseExpression(p, val1) ) >= System.Convert.ToDouble( ParseExpression(p, val2) ))
				ret = true;
      
		}
		catch (KeyNotFoundException e)
		{
			Debug.LogWarning(e.ToString());
		}
		catch (Exception e)
		{
			Debug.LogWarning(e.ToString());
		}
      
		return ret;
    }
		
	/// <summary>
	/// Handles cond nodes with a cmd attribute. has_item defaults qty to 1. item_var puts the item
	/// variable on the left, so op "&gt;=" tests item &gt;= value. quest passes step -1 when the
	/// attribute is absent. An unknown cmd or op gives false.
	/// </summary>
	private bool CmdCompare ( Player p, XmlNode node )
    {
		if (node.Attributes["cmd"].Value == "has_item")
		{
			int qty = node.Attributes["qty"] != null ? System.Convert.ToInt32 ( node.Attributes["qty"].Value ) : 1;
			return UIInventory.ServerPlayerHasItem ( p.connectionToClient.connectionId, node.Attributes["item"].Value, qty );
		}
		else if (node.Attributes["cmd"].Value == "item_var")
		{
			string op = node.Attributes["op"] != null ? node.Attributes["op"].Value : "==";
			string varVal = UIInventory.GetItemVariable ( UIInventory.GetItemNode ( p.connectionToClient, node.Attributes["item"].Value ), node.Attributes["var"].Value );
			string val = ParseExpression(p, node.Attributes["value"].Value);

			if (op == "==")
			{
				// Compares the raw item variable with the parsed value as text.
				return val == varVal;
			}
			else if (op == "!=")
			{
				return val != varVal;
			}
			else
			{
				double valFloat = System.Convert.ToDouble(val);
				double varFloat = System.Convert.ToDouble(varVal);
				
				if (op == "&gt;=" || op == ">=")
				{
					return varFloat >= valFloat;
				}
				else if (op == "&lt;=" || op == "<=")
				{
					return varFloat <= valFloat;
				}
				else if (op == "&lt;" || op == "<")
				{
					return varFloat < valFloat;
				}
				else if (op == "&gt;" || op == ">")
				{
					return varFloat > valFloat;
				}
			}
		}
		else if (node.Attributes["cmd"].Value == "quest")
		{
			int step = -1;

			if (node.Attributes["step"] != null)
				step = System.Convert.ToInt32 ( node.Attributes["step"].Value );

			return UIQuest.ServerPlayerHasQuest ( p.connectionToClient, node.Attributes["name"].Value, step );
		}
		
		return false;
    }

	/// <summary>
	/// Recursive core of generation. doc accumulates the output, while originalDoc is searched by
	/// goto. Action nodes act immediately. cond, random and goto change which node's children are
	/// walked next. A &lt;tag&gt; returns at once, so its content is generated only when reached
	/// through a choice or a goto.
	/// </summary>
	private XmlDocument GenerateDialogElements( Player p, XmlDocument originalDoc, XmlDocument doc, XmlNode node )
	{
		if ( node.Name == "text" || node.Name == "choice" )
		{
			// The script node itself is rewritten; the script is parsed afresh for each request.
			// Setting InnerText replaces any child elements with plain text.
			node.InnerText = ParseText ( p, node.InnerText );

			// Needs ServerHandleAction to have created this connection's list before generation.
			if ( node.Name == "choice" && node.Attributes["id"] != null )
				offeredChoices[p.connectionToClient.connectionId].Add( node.Attributes["id"].Value );
			
			XmlNode newNode = doc.ImportNode(node, true);
			doc.DocumentElement.AppendChild(newNode);
		}
		else if (node.Name == "cond" && node.Attributes["left"] != null && node.Attributes["right"] != null && node.Attributes["op"] != null)
		{
			bool isEqual = Compare(p, node.Attributes["left"].Value, node.Attributes["right"].Value, node.Attributes["op"].Value );
			// For example, left="{gold}" op=">=" right="10" with gold "12" selects the <true>
			// child. A missing branch gives null, and nothing is generated.
			node = node.SelectSingleNode(isEqual ? "true" : "false");
		}
		else if (node.Name == "cond" && node.Attributes["cmd"] != null)
		{
			bool isTrue = CmdCompare(p, node);
			node = node.SelectSingleNode(isTrue ? "true" : "false");
		}
		else if (node.Name == "random")
		{
			// random node only have to generate one single node contents
			// so we don't bypass the return and directly recursively parse selected node
			return GenerateDialogElements(p, originalDoc, doc, node.ChildNodes[UnityEngine.Random.Range(0, node.ChildNodes.Count)]) ;
		}
		else if (node.Name == "var")
		{
			// Priority is inc, then dec, then value. Only value is parsed as an expression, and
			// only value honours the global attribute, whose presence alone counts.
			if (node.Attributes["inc"] != null)
			{
				IncCharacterVar ( p, node.Attributes["id"].Value, node.Attributes["inc"].Value );
			}
			else if (node.Attributes["dec"] != null)
			{
				DecCharacterVar ( p, node.Attributes["id"].Value, node.Attributes["dec"].Value );
			}
			else if (node.Attributes["value"] != null)
			{
				SetCharacterVar ( p, node.Attributes["id"].Value, ParseExpression(p, node.Attributes["value"].Value), node.Attributes["global"] != null);
			}
		}
		else if (node.Name == "skill")
		{
			UISkill.ServerAddSkillToPlayer ( p.connectionToClient, node.Attributes["name"].Value );
		}	
		else if (node.Name == "quest")
		{
			if (node.Attributes["step"] != null)
			{
				UIQuest.ServerSetQuestStepToPlayer ( p.connectionToClient, node.Attributes["name"].Value, System.Convert.ToInt32( node.Attributes["step"].Value ) );
			}
			else
			{
				UIQuest.ServerAddQuestToPlayer ( p.connectionToClient, node.Attributes["name"].Value );
			}
		}	
		else if (node.Name == "tag")
		{
			// nothing
			return doc;
		}
		else if (node.Name == "item")
		{
			
			// drop and give both default qty to 1 and act on a single item name.
			if (node.Attributes["cmd"] != null && node.Attributes["cmd"].Value == "drop")
			{				
				UIInventory.RemoveItemsFromPlayer ( p.connectionToClient, new RemoveItemsFromPlayerMessage { items = new string[]{ node.Attributes["name"].Value }, qties = new int[] { node.Attributes["qty"] != null ? System.Convert.ToInt32 ( node.Attributes["qty"].Value ) : 1 } } );	
			}
			else if (node.Attributes["cmd"].Value == "give")
			{
				UIInventory.AddItemsToPlayer( p.connectionToClient, new AddItemsToPlayerMessage { items = new string[]{ node.Attributes["name"].Value }, qties = new int[] { node.Attributes["qty"] != null ? System.Convert.ToInt32( node.Attributes["qty"].Value ) : 1 }, equiped = new bool[] { false } } );
			}
			else if (node.Attributes["cmd"].Value == "set")
			{
				XmlNode itemNode = UIInventory.GetItemNode ( p.connectionToClient, node.Attributes["name"].Value );

				if (itemNode != null)
				{
					foreach ( XmlNode child in itemNode.ChildNodes)
					{
						string varVal = UIInventory.GetItemVariable ( itemNode, child.Attributes["name"].Value );

						if (child.Attributes["inc"] != null)
						{
							UIInventory.SetItemVariable( p.netId, itemNode, child.Attributes["name"].Value, (System.Convert.ToDouble(varVal) + System.Convert.ToDouble(child.Attributes["inc"].Value)).ToString(), true );
						}
						else if (child.Attributes["dec"] != null)
						{
							UIInventory.SetItemVariable( p.netId, itemNode, child.Attributes["name"].Value, (System.Convert.ToDouble(varVal) - System.Convert.ToDouble(child.Attributes["dec"].Value)).ToString(), true );
						}
						else
						{
							UIInventory.SetItemVariable( p.netId, itemNode, child.Attributes["name"].Value, child.Attributes["value"].Value, true );
						}
					}
				}
			}
		}
		else if (node.Name == "goto" && node.Attributes["id"] != null)
		{
			// The walk continues inside the target tag found anywhere in the script. If no tag
			// matches, the goto node's own children are walked instead.
			XmlNode newNode = FindTagElement( node.Attributes["id"].Value, originalDoc.DocumentElement );

			if (newNode != null)
				node = newNode;
		}
		
	   // Reached when a cond has no branch matching its result.
	   if ( node == null )
		  return doc;

	   // Children are walked in document order, and doc is threaded through each call.
	   foreach( XmlNode child in node.ChildNodes )
	   {
		  doc = GenerateDialogElements ( p, originalDoc, doc, child );
	   }

		return doc;	
	}

	/// <summary>
	/// Depth-first pre-order search, including inside cond branches; returns the first &lt;tag&gt;
	/// whose id matches, or null.
	/// </summary>
	private XmlNode FindTagElement( string tag, XmlNode node )
	{
		XmlNode elm = null;

		if (node.Name == "tag" && node.Attributes["id"] != null && node.Attributes["id"].Value == tag) 
			return node;
		

		foreach( XmlNode child in node.ChildNodes )
		{
			elm = FindTagElement ( tag, child );

			if (elm != null)
				break;
		}
		
		return elm;	
	}

	private string GenerateDialog( Player p, string script, string choice )
	{
		XmlDocument originalDoc = new XmlDocument();
		// Parsing the script text afresh for each request keeps the in-place text rewrites in
		// GenerateDialogElements from carrying over between calls.
		originalDoc.LoadXml( script );

		XmlDocument doc = new XmlDocument();
		XmlDeclaration xmldecl;
		xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
	 
		XmlElement root = doc.DocumentElement;
		// The root is still null here, so InsertBefore appends and the declaration becomes the
		// first child.
		doc.InsertBefore(xmldecl, root);

		XmlElement dialogElement = doc.CreateElement( string.Empty, "dialog", string.Empty );
      	doc.AppendChild( dialogElement );

		if ( !string.IsNullOrEmpty( choice ) ) 
		{
			// Only the tag's children are walked; walking the tag itself would return early with
			// nothing generated.
			var elements = FindTagElement ( choice, originalDoc.DocumentElement );
			
			if ( elements == null )
				return doc.OuterXml;

			foreach ( XmlNode child in elements )
			{
				doc = GenerateDialogElements ( p, originalDoc, doc, child );
			}
		}
		else
		{
			doc = GenerateDialogElements ( p, originalDoc, doc, originalDoc.DocumentElement );
		}

		return doc.OuterXml;
	}

	/// <summary>
	/// Every active DialogAction whose actionId matches is processed. A non-empty choice that the
	/// last reply did not offer is skipped silently and gets no reply, while an opening request is
	/// always processed.
	/// </summary>
	public static void ServerHandleAction ( DialogActionMessage msg, int connectionId ) 
	{
		Scene scene = SceneManager.GetActiveScene();

		foreach ( GameObject go in scene.GetRootGameObjects () )
		{
			DialogAction[] actions = go.GetComponentsInChildren <DialogAction> ();

			foreach ( DialogAction action in actions ) 
			{
				if ( action.actionId == msg.npcId )
				{
					DialogActionMessage msgToClient = new DialogActionMessage ();
					// Requires the connection's first player controller to carry a Player.
					Player p = NetworkServer.connections[connectionId].playerControllers[0].gameObject.GetComponent <Player>();
					List<string> offered;

					// un choix n'est accepté que s'il a été proposé au joueur par le dernier dialogue envoyé
					if ( !string.IsNullOrEmpty( msg.choice ) && ( !action.offeredChoices.TryGetValue( connectionId, out offered ) || !offered.Contains( msg.choice ) ) )
						continue;

					// Reset before generation because generation appends to the list, so it ends
					// up holding exactly the ids offered in this reply.
					action.offeredChoices[connectionId] = new List<string>();

					msgToClient.cid = msg.cid;
					msgToClient.npcId = msg.npcId;
					msgToClient.res = action.GenerateDialog ( p, action.script.text, msg.choice );

					NetworkServer.SendToClient ( connectionId, (short)CustomMsgType.DIALOG, msgToClient );
				}
			}
		}
	}

	/// <summary>
	/// Each matching action renders into the same UITalk, so if two actions share an id, the last
	/// one processed is what stays shown.
	/// </summary>
	public static void ClientHandleAction ( DialogActionMessage msg ) 
	{
		Scene scene = SceneManager.GetActiveScene();

		foreach ( GameObject go in scene.GetRootGameObjects () )
		{
			DialogAction[] actions = go.GetComponentsInChildren <DialogAction> ();

			foreach ( DialogAction action in actions ) 
			{
				if ( action.actionId == msg.npcId )
				{
					action.HandleRequest ( msg.res );
				}
			}
		}
	}
}
