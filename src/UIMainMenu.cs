/*
 * Drives the login screen: it restores remembered credentials, shows server availability and
 * errors, and runs the login round trip. Login encrypts the password with Util, sends it with its
 * IV under message id 1001, and stores or clears the remembered values. On the server,
 * WaitForClientLogin posts the same fields to login.php under the web_path preference and returns
 * the reply to the client under 1001. OnClientLogin then parses that reply as XML and either
 * stores the player id and loads the character selection scene or shows an error.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.SceneManagement;
using System.IO;
using System.Xml;
using UnityEngine.Networking;

public class UIMainMenu : MonoBehaviour {
	public static UIMainMenu instance;

	public InputField username;
	public InputField password;
	public Button okBtn;
	public Button moreBtn;

	public Text errorMsg;
    public Text versionTxt;

	public Toggle rememberMe;

	public GameObject morePanel;
	public GameObject registerPanel;
	public GameObject statusPanel;
	public GameObject inactiveStatus;
	public GameObject activeStatus;

	void Start() {
		instance = this;
        try {
            // Reads version.txt from the working directory; any failure, such as a missing file,
            // shows dev instead.
            string version = System.IO.File.ReadAllText("version.txt");
            versionTxt.text = "Version du client : " + version;
        } catch {
            versionTxt.text = "Version du client : dev";
        }
        if(PlayerPrefs.HasKey("remember_me")) {
			// ToggleRememberOption stores remember_me as 0 or 1, and Convert.ToBoolean treats any
			// non-zero value as true.
			bool remember = Convert.ToBoolean(PlayerPrefs.GetInt("remember_me"));
			rememberMe.isOn = remember;
			if(rememberMe.isOn) {
				username.text = PlayerPrefs.GetString("username");
				// the password is kept encrypted, with the IV it was encrypted with
				if(PlayerPrefs.GetString("ivs") != "")
					password.text = Util.decrypt(PlayerPrefs.GetString("password"), "ENCRYPTION_KEY_PLACEHOLDER", PlayerPrefs.GetString("ivs"));
			}
		}
	}
	private void Update() {
	}

	public void SetNetworkStatus(bool status) {
		if(status) {
			activeStatus.SetActive(true);
			inactiveStatus.SetActive(false);
		} else {
			activeStatus.SetActive(false);
			inactiveStatus.SetActive(true);
		}
	}

	public void SetErrorMessage(string text) {
		morePanel.SetActive(false);
		if(string.IsNullOrEmpty(text)) {
			errorMsg.gameObject.SetActive(false);
		} else {
			errorMsg.gameObject.SetActive(true);
			errorMsg.text = text;
		}
	}

	public void ToggleRememberOption() {
		// Only the remember flag is saved here; the credentials themselves are written or blanked
		// on each Login.
		int rem = (rememberMe.isOn ? 1 : 0);
		PlayerPrefs.SetInt("remember_me", rem);
	}
	public void ToggleMoreMenu() {
		SetErrorMessage("");
		morePanel.SetActive(!morePanel.activeSelf);
	}
	public void ToggleRegisterPanel() {
		// The active status object marks a reachable server, as set by SetNetworkStatus;
		// registering is refused while it is hidden.
		if(!activeStatus.gameObject.activeSelf) {
			SetErrorMessage("Vous ne pouvez pas vous enregistrer pour l'instant.");
			return;
		}
		registerPanel.SetActive(!registerPanel.activeSelf);
	}

	public void Login() {
		// Send to NetworkHandler & retrieve from web API
		if(!activeStatus.gameObject.activeSelf) {
			SetErrorMessage("Le serveur n'est pas accessible");
			return;
		}

		// After this call the IV is taken from Util.ivs, then sent and stored alongside the
		// ciphertext, which matches how Start passes the stored ivs to Util.decrypt.
		string encryptPass = Util.encrypt(password.text, "ENCRYPTION_KEY_PLACEHOLDER");
		LoginMessage login = new LoginMessage {
			username = username.text,
			password = encryptPass,
            ivs = Util.ivs
		};
		NetworkHandler.instance.client.Send(1001, login);

		// When remember me is off, the saved values are blanked, and an empty ivs makes Start skip
		// decryption.
		if(rememberMe.isOn) {
			PlayerPrefs.SetString("username", username.text);
			PlayerPrefs.SetString("password", encryptPass);
			PlayerPrefs.SetString("ivs", Util.ivs);
		} else {
			PlayerPrefs.SetString("username", "");
			PlayerPrefs.SetString("password", "");
			PlayerPrefs.SetString("ivs", "");
		}
	}
    /// <summary>
    /// Runs on the server as a coroutine for a received LoginMessage. Util strips any byte order
    /// mark from the reply body, the result goes into res, and the whole message is sent back to
    /// that connection. On a network or HTTP error only the error is logged, so the client gets no
    /// reply.
    /// </summary>
    public static IEnumerator WaitForClientLogin(LoginMessage login, NetworkConnection client) {
        
        WWWForm form = new WWWForm();
        form.AddField("username", login.username);
        form.AddField("password", login.password);
        form.AddField("ivs", login.ivs);

        UnityWebRequest req = UnityWebRequest.Post(PlayerPrefs.GetString("web_path") + "login.php", form);
        yield return req.SendWebRequest();

        if (req.isNetworkError || req.isHttpError) {
            Debug.Log(req.error);
        } else {
            string content = Util.GetWithoutBom(req.downloadHandler.data);
            login.res = content;
            NetworkServer.SendToClient(client.connectionId, 1001, login);
        }
    }

    // CLIENT 
    public void OnClientLogin(NetworkMessage netMsg) {
        LoginMessage login = netMsg.ReadMessage<LoginMessage>();
        
        XmlDocument doc = new XmlDocument();
        // External resource resolution is turned off before the reply is parsed.
        doc.XmlResolver = null;
        Debug.Log(login.res);
        doc.LoadXml(login.res);
        // The root element must carry a res attribute; a value of 1 means success, and anything
        // else is treated as bad credentials.
        string status = doc.DocumentElement.Attributes["res"].Value;
        if (status == "1") {
            Debug.Log("Utilisateur authentifié avec succès !");
            // The uid attribute is kept in Game.playerId in encrypted form, not as plain text.
            Game.playerId = Util.encrypt(doc.DocumentElement.Attributes["uid"].Value, "ENCRYPTION_KEY_PLACEHOLDER");
            SceneManager.LoadScene("selection du personnage");
        } else {
            Debug.LogWarning("Impossible de vous connecter au serveur de jeu. Mauvais identifiants ?");
            SetErrorMessage("Identifiants incorrects");
        }
    }

}
