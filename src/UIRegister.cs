/*
 * Handles account registration across client, server and web. The client checks the form, encrypts
 * the password and sends a RegisterMessage. On the server, WaitForClientRegister forwards the
 * fields to the register page and returns its XML reply in res. OnClientRegister reads the res and
 * resMsg attributes and shows a success or error message.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.Networking;
using System.Text.RegularExpressions;
using System.Xml;

public class UIRegister : MonoBehaviour {
    public static UIRegister instance;

    public Text errorMsg;

    public Text successMsg;

    public GameObject errorBox;

    public GameObject successBox;

    public InputField username;

    public InputField password;

    public InputField passwordConf;
    
    public InputField email;

    public Button okBtn;
    public Button cancelBtn;
    
    void Start() {
        instance = this;

        // The handler is registered at Start, so the server's reply can only be shown while this
        // component has started.
        NetworkHandler.instance.client.RegisterHandler((short)CustomMsgType.Register, OnClientRegister);
    }

    public IEnumerator HideDelay(float waitTime) {
        yield return new WaitForSeconds(waitTime);
        Hide();
    }
    
    public void Hide() {
        // Restores both buttons and hides both message boxes, so the next opening of the form
        // starts clean.
        okBtn.gameObject.SetActive(true);
        cancelBtn.gameObject.SetActive(true);

        errorBox.SetActive(false);
        successBox.SetActive(false);

        gameObject.SetActive(false);
    }

    void SetErrorMessage(string text) {
        // The error and success boxes are shown one at a time; each setter hides the other.
        errorBox.SetActive(true);
        successBox.SetActive(false);
        
        errorMsg.text = text;
    }

    void SetSuccessMessage(string text) {
        errorBox.SetActive(false);
        successBox.SetActive(true);
        
        successMsg.text = text;
    }

    public void Register() {
        // Check if the username is valid
        if(string.IsNullOrEmpty(username.text) || username.text.Length < 3) {
            SetErrorMessage("Identifiant incorrect (3 char. min)");
            return;
        }

        // Check if the email is valid
        if(string.IsNullOrEmpty(email.text) || !Regex.IsMatch(email.text, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase)) {
            SetErrorMessage("Format de l'adresse email incorrect");
            return;
        }

        // Check if the password is valid
        if(string.IsNullOrEmpty(password.text) || password.text.Length < 6) {
            SetErrorMessage("Mot de passe incorrect (6 char. min)");
            return;
        }

        // Check if the password is equals to the second passwd
        if(!password.text.Equals(passwordConf.text)) {
            SetErrorMessage("Les mots de passe ne correspondent pas");
            return;
        }

        // Disable btns
        okBtn.gameObject.SetActive(false);

        // Encrypt password
        string encPasswd = Util.encrypt(password.text, "YOUR_PASSWORD_SALT");

        // Send message with informations
        RegisterMessage msg = new RegisterMessage { username = username.text, password = encPasswd, email = email.text, ivs = Util.ivs };

        // okBtn stays hidden from here until OnClientRegister runs, which blocks resending while a
        // request is pending; the password leaves the client only in encrypted form, with Util.ivs
        // alongside.
        NetworkHandler.instance.client.Send((short)CustomMsgType.Register, msg);
    }

    /// <summary>
    /// Coroutine for the server: it yields until the web request ends, then sends the same message
    /// back to that connection with res filled.
    /// </summary>
    public static IEnumerator WaitForClientRegister(RegisterMessage msg, NetworkConnection client) {
        // Get data, and send to web
        WWWForm form = new WWWForm();
        form.AddField("username", msg.username);
        form.AddField("password", msg.password);
        form.AddField("email", msg.email);
        form.AddField("ivs", msg.ivs);
        
        // The base address comes from the "web_path" PlayerPrefs entry, and "register.php" is
        // appended directly, so that entry must end with its own separator.
        UnityWebRequest req = UnityWebRequest.Post(PlayerPrefs.GetString("web_path") + "register.php", form);
        yield return req.SendWebRequest();
        
        if(req.isNetworkError || req.isHttpError) {
            Debug.Log(req.error);
            // A failed request is turned into a reply in the same XML shape, so the client parses
            // it normally; ERROR_REQUEST matches none of its listed codes and shows the
            // unknown-error text.
            msg.res = "<response res=\"0\" resMsg=\"ERROR_REQUEST\"/>";
            NetworkServer.SendToClient(client.connectionId, (short)CustomMsgType.Register, msg);
        } else {
            
            // Avoid bom chars
            string inputStr = Util.GetWithoutBom(req.downloadHandler.data);

            // Get response
            msg.res = inputStr;
            // The web reply is passed through unchanged, once its byte order mark is stripped so
            // LoadXml sees the XML first.
            NetworkServer.SendToClient(client.connectionId, (short)CustomMsgType.Register, msg);
        }
        // The request is disposed on both paths, since disposal follows the branch.
        req.Dispose();
    }

    public void OnClientRegister(NetworkMessage netMsg) {
        // The button returns before parsing, so the user can retry whatever the reply says.
        okBtn.gameObject.SetActive(true);

        RegisterMessage msg = netMsg.ReadMessage<RegisterMessage>();

        XmlDocument document = new XmlDocument();
        // A null XmlResolver stops LoadXml from fetching external DTDs or entities named in the
        // reply.
        document.XmlResolver = null;
        document.LoadXml(msg.res);

        // The root element must carry both res and resMsg; a missing one leaves the indexer null
        // and .Value throws, and success needs res to be exactly "1".
        bool res = document.DocumentElement.Attributes["res"].Value == "1";
        string resMsg = document.DocumentElement.Attributes["resMsg"].Value;

        if(res) {
            // Success
            Debug.Log("Utilisateur inscrit avec succès !");

            SetSuccessMessage("Inscription réussie.");
            // The form closes itself one second after a success through HideDelay.
            StartCoroutine(HideDelay(1));
            return;
        } else {
            // Known resMsg codes map to specific messages; any other code, including ERROR_REQUEST
            // from the server, falls to the generic error.
            if(resMsg.Equals("ERROR")) {
                SetErrorMessage("Les identifiants entrés sont incorrects.");
                return;
            } else if(resMsg.Equals("ERROR_ALREADY_CREATED")) {
                SetErrorMessage("L'utilisateur existe déjà.");
                return;
            } else if(resMsg.Equals("ERROR_INVALID_DATA")) {
                SetErrorMessage("Données invalides.");
                return;
            } else if(resMsg.Equals("ERROR_INVALID_EMAIL")) {
                SetErrorMessage("Cette adresse e-mail est invalide.");
                return;
            } else if(resMsg.Equals("ERROR_NOT_CREATED")) {
                SetErrorMessage("Le compte n'a pas pu être créé. Contactez un administrateur si le problème persiste.");
                return;
            } else {
                SetErrorMessage("Erreur inconnue à l'inscription.");
                return;
            }
        }
    }
}
