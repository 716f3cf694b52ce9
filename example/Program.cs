// The host: the one short program that does the engine's part and no more. It sets the data folder, loads
// the first scene, runs the frame loop and turns typed lines into the input Unity would give, printing the log.
// Server and client are this same program started with two data folders (each with its config.ini).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    const string FirstScene = "connexion au jeu";
    static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    static float waitUntil;

    /// <summary>
    /// Host [--data FOLDER] [--root FOLDER] [--script FILE]: FOLDER holds config.ini and the player prefs,
    /// root holds Scenes/ and Resources/ (found upward from here when not given). Typed lines come from stdin,
    /// after those of the script file.
    /// </summary>
    public static int Main(string[] args)
    {
        string data = ".", root = null, script = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--data") data = args[i + 1];
            else if (args[i] == "--root") root = args[i + 1];
            else if (args[i] == "--script") script = args[i + 1];
        }
        root = root ?? FindRoot(AppContext.BaseDirectory) ?? FindRoot(Directory.GetCurrentDirectory());
        if (root == null) { Console.Error.WriteLine("No folder with Scenes/ found; give --root"); return 2; }
        Directory.CreateDirectory(data);
        if (script != null) foreach (string l in File.ReadAllLines(script)) lines.Enqueue(l);
        new Thread(ReadInput) { IsBackground = true }.Start();

        Engine.Init(Path.GetFullPath(root), Path.GetFullPath(data));
        SceneManager.LoadScene(FirstScene);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        string scene = null;
        while (!Engine.QuitRequested)
        {
            long frameStart = clock.ElapsedMilliseconds;
            Engine.Step();
            if (SceneManager.GetActiveScene().name != scene)
                Console.WriteLine("scene: " + (scene = SceneManager.GetActiveScene().name));
            while (Time.time >= waitUntil && lines.TryDequeue(out string line))
            {
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("host: " + e.Message); }
            }
            long spent = clock.ElapsedMilliseconds - frameStart;
            if (spent < 16) Thread.Sleep((int)(16 - spent));
        }
        // A second more of frames: OnApplicationQuit runs and the requests it sends are answered.
        for (float end = Time.time + 1f; Time.time < end; Thread.Sleep(16)) Engine.Step();
        return 0;
    }

    static string FindRoot(string dir)
    {
        for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "Scenes")) && Directory.Exists(Path.Combine(d.FullName, "Resources")))
                return d.FullName;
        return null;
    }

    static void ReadInput()
    {
        string l;
        while ((l = Console.In.ReadLine()) != null) lines.Enqueue(l);
    }

    /// <summary>
    /// Runs one typed line: a verb and its words ("quoted words" may hold spaces).
    /// </summary>
    static void Run(string line)
    {
        List<string> w = Split(line);
        if (w.Count == 0 || w[0].StartsWith("#")) return;
        Console.WriteLine("> " + line);
        switch (w[0])
        {
            case "type": EventSystem.Type(Find(w[1]), w.Count > 2 ? w[2] : ""); break;
            case "click":
                EventSystem.Click(Find(w[1]), w.Contains("right") ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left,
                    w.Contains("double") ? 2 : 1);
                break;
            case "drag": EventSystem.DragAndDrop(Find(w[1]), Find(w[2])); break;
            case "hover": EventSystem.Hover(Find(w[1])); break;
            case "key": Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1])); break;
            case "button": Input.PressButton(w[1]); break;
            case "axis": Input.SetAxis(w[1], float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture)); break;
            case "mouse":
                Input.SetMousePosition(new Vector3(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture),
                    float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture), 0));
                Input.ClickMouse(0);
                break;
            case "wait": waitUntil = Time.time + float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture); break;
            case "show": Show(w.Count > 1 ? Find(w[1]) : null); break;
            case "list":
                var names = new List<string>();
                foreach (GameObject go in GameObject.FindGameObjectsWithTag(w[1])) names.Add(go.name + " " + (Vector2)go.transform.position);
                Console.WriteLine(w[1] + ": " + names.Count + " [" + string.Join(", ", names) + "]");
                break;
            case "field": Field(Find(w[1]), w[2], w[3]); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("host: unknown verb " + w[0]); break;
        }
    }

    static GameObject Find(string path)
    {
        GameObject go = GameObject.FindByPath(path);
        if (go == null) throw new ArgumentException("no object " + path);
        return go;
    }

    /// <summary>
    /// Prints the active texts, input fields and toggles under an object (or the whole scene).
    /// </summary>
    static void Show(GameObject go)
    {
        var roots = new List<GameObject>();
        if (go != null) roots.Add(go);
        else roots.AddRange(SceneManager.GetActiveScene().GetRootGameObjects());
        foreach (GameObject r in roots)
            ShowTree(r.transform, "/" + r.name);
    }

    static void ShowTree(Transform t, string path)
    {
        if (!t.gameObject.activeInHierarchy) return;
        Text text = t.GetComponent<Text>();
        InputField field = t.GetComponent<InputField>();
        Toggle toggle = t.GetComponent<Toggle>();
        if (field) Console.WriteLine(path + " [" + field.text + "]");
        else if (text && !string.IsNullOrEmpty(text.text)) Console.WriteLine(path + ": " + text.text);
        if (toggle) Console.WriteLine(path + " (" + (toggle.isOn ? "x" : " ") + ")");
        foreach (Transform c in t) ShowTree(c, path + "/" + c.name);
    }

    /// <summary>
    /// Prints a field or property of a component, as the inspector shows it.
    /// </summary>
    static void Field(GameObject go, string component, string member)
    {
        foreach (Component c in go.GetComponents<Component>())
        {
            if (c.GetType().Name != component) continue;
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            var f = c.GetType().GetField(member, all);
            object v = f != null ? f.GetValue(c) : c.GetType().GetProperty(member, all)?.GetValue(c);
            Console.WriteLine(go.name + " " + component + "." + member + " = " + v);
        }
    }

    static List<string> Split(string line)
    {
        var words = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line.Trim())
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (c == ' ' && !quoted) { if (any) words.Add(cur.ToString()); cur.Clear(); any = false; }
            else { cur.Append(c); any = true; }
        }
        if (any) words.Add(cur.ToString());
        return words;
    }
}
