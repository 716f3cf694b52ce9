using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Static helpers shared by the game scripts: encryption of the data sent to the web API, text and
/// number parsing, arrays, angles, timestamps and the config file.
/// </summary>
public static class Util
{
    /// <summary>
    /// The AES initialization vector of this process (16 random bytes, made once)
    /// </summary>
    private static readonly byte[] iv = RandomNumberGenerator.GetBytes(16);

    /// <summary>
    /// The initialization vector used by <see cref="encrypt"/>, in Base64. It is sent as the "ivs" field
    /// with every encrypted value so the web API can decrypt it; it never changes while the game runs,
    /// so a value encrypted once (eg. Game.playerId at login) can be sent later with it.
    /// </summary>
    public static readonly string ivs = Convert.ToBase64String(iv);

    /// <summary>
    /// The key=value settings read by <see cref="GetIniFile"/>
    /// </summary>
    private static readonly Dictionary<string, string> iniValues = new Dictionary<string, string>();

    /// <summary>
    /// Encrypts a text with AES-256-CBC (PKCS7 padding) and the process IV (<see cref="ivs"/>).
    /// The 256 bits key is the SHA-256 hash of the UTF-8 key string.
    /// </summary>
    /// <returns>The Base64 cipher text.</returns>
    /// <param name="text">The text to encrypt.</param>
    /// <param name="key">The key string, shared with the web API.</param>
    public static string encrypt(string text, string key)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? ""), iv, PaddingMode.PKCS7);
            return Convert.ToBase64String(cipher);
        }
    }

    /// <summary>
    /// Decrypts a text made by <see cref="encrypt"/> with the same key string and the IV it was made with.
    /// </summary>
    /// <returns>The text.</returns>
    /// <param name="cipher">The Base64 cipher text.</param>
    /// <param name="key">The key string.</param>
    /// <param name="ivs">The IV, in Base64.</param>
    public static string decrypt(string cipher, string key, string ivs)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipher), Convert.FromBase64String(ivs), PaddingMode.PKCS7));
        }
    }

    /// <summary>
    /// Decodes UTF-8 data without its leading byte order mark, so that the text can be given to
    /// XmlDocument.LoadXml.
    /// </summary>
    /// <returns>The text.</returns>
    /// <param name="data">The raw data (eg. a web response).</param>
    public static string GetWithoutBom(byte[] data)
    {
        if (data == null)
            return null;
        int start = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
        return Encoding.UTF8.GetString(data, start, data.Length - start).TrimStart('\uFEFF');
    }

    /// <summary>
    /// Parses a number whatever the culture it was written in ("1.5" or "1,5"); an empty or
    /// unreadable text gives 0.
    /// </summary>
    /// <returns>The number.</returns>
    /// <param name="text">The text.</param>
    public static float ToFloat(string text)
    {
        float value;
        if (string.IsNullOrEmpty(text))
            return 0f;
        if (float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return value;
        return 0f;
    }

    /// <summary>
    /// Reads a stored colour, either as Color.ToString() writes it ("RGBA(1.000, 0.810, 0.000, 1.000)")
    /// or as "#RRGGBBAA" ("#RRGGBB" is opaque). An unreadable text gives white (no tint).
    /// </summary>
    /// <returns>The colour.</returns>
    /// <param name="text">The colour text.</param>
    public static Color RGBAStringToColor(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Color.white;
        text = text.Trim();
        if (text.StartsWith("#"))
        {
            string hex = text.Substring(1);
            uint rgba;
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgba))
                return Color.white;
            if (hex.Length == 6)
                rgba = (rgba << 8) | 0xFF;
            return new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
        }
        int open = text.IndexOf('(');
        int close = text.LastIndexOf(')');
        if (open < 0 || close < open)
            return Color.white;
        // The components are separated by ", " so a culture writing "0,810" still reads right
        string[] parts = text.Substring(open + 1, close - open - 1).Split(new string[] { ", ", ";" }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
            return Color.white;
        return new Color(ToFloat(parts[0]), ToFloat(parts[1]), ToFloat(parts[2]), parts.Length > 3 ? ToFloat(parts[3]) : 1f);
    }

    /// <summary>
    /// Appends the elements of the second array at the end of the first one.
    /// </summary>
    /// <param name="first">The array to grow.</param>
    /// <param name="second">The elements to append.</param>
    public static void AppendSecondArrayToFirst<T>(ref T[] first, T[] second)
    {
        if (second == null || second.Length == 0)
            return;
        if (first == null)
            first = new T[0];
        int length = first.Length;
        Array.Resize(ref first, length + second.Length);
        Array.Copy(second, 0, first, length, second.Length);
    }

    /// <summary>
    /// Returns a new array holding the elements of the first array followed by those of the second.
    /// </summary>
    /// <returns>The combined array.</returns>
    /// <param name="first">First array.</param>
    /// <param name="second">Second array.</param>
    public static T[] CreateCombinedArrayFrom<T>(T[] first, T[] second)
    {
        T[] combined = first == null ? new T[0] : (T[])first.Clone();
        AppendSecondArrayToFirst(ref combined, second);
        return combined;
    }

    /// <summary>
    /// The direction from one point to another, in degrees from 0 to 360: 0 towards the right,
    /// 90 upwards, counter-clockwise.
    /// </summary>
    /// <returns>The angle in degrees.</returns>
    /// <param name="from">The origin.</param>
    /// <param name="to">The point looked at.</param>
    public static float getAngle(Vector2 from, Vector2 to)
    {
        float angle = (float)(Math.Atan2(to.y - from.y, to.x - from.x) * 180.0 / Math.PI);
        if (angle < 0f)
            angle += 360f;
        return angle;
    }

    /// <summary>
    /// The current Unix time (seconds since 1970-01-01 UTC).
    /// </summary>
    /// <returns>The timestamp.</returns>
    public static long GetTimestamp()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// The UTC date of a Unix time.
    /// </summary>
    /// <returns>The date.</returns>
    /// <param name="timestamp">Seconds since 1970-01-01 UTC.</param>
    public static DateTime TimestampToDateTime(double timestamp)
    {
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(timestamp);
    }

    /// <summary>
    /// Adds to a game object a component of the same class as src, holding a copy of src's script
    /// fields (those declared by the game's classes, not the engine's).
    /// </summary>
    /// <returns>The new component.</returns>
    /// <param name="go">The game object receiving the component.</param>
    /// <param name="src">The component to copy.</param>
    public static T AddComponent<T>(GameObject go, T src) where T : Component
    {
        Type type = src.GetType();
        Component copy = go.AddComponent(type);
        for (Type t = type; t != null && t.Assembly != typeof(Component).Assembly; t = t.BaseType)
        {
            foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                field.SetValue(copy, field.GetValue(src));
            }
        }
        return (T)copy;
    }

    /// <summary>
    /// Converts a world position to an anchored position on a canvas (relative to the canvas pivot).
    /// </summary>
    /// <returns>The canvas position.</returns>
    /// <param name="canvas">The canvas RectTransform.</param>
    /// <param name="camera">The camera showing the world.</param>
    /// <param name="position">The world position.</param>
    public static Vector2 WorldToCanvasPosition(RectTransform canvas, Camera camera, Vector3 position)
    {
        Vector3 screen = camera.WorldToScreenPoint(position);
        Vector2 size = canvas.sizeDelta;
        return new Vector2(
            screen.x / Screen.width * size.x - size.x * canvas.pivot.x,
            screen.y / Screen.height * size.y - size.y * canvas.pivot.y);
    }

    /// <summary>
    /// Loads the settings of an ini file: "key=value" lines; [sections], empty lines and ; or #
    /// comments are skipped. A missing file loads nothing.
    /// </summary>
    /// <param name="path">The ini file path.</param>
    public static void GetIniFile(string path)
    {
        if (!File.Exists(path))
        {
            Debug.Log("Pas de fichier de configuration : " + path);
            return;
        }
        iniValues.Clear();
        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("["))
                continue;
            int equal = line.IndexOf('=');
            if (equal <= 0)
                continue;
            iniValues[line.Substring(0, equal).Trim()] = line.Substring(equal + 1).Trim();
        }
    }

    /// <summary>
    /// A setting loaded by <see cref="GetIniFile"/>, or the default value if it was not given.
    /// </summary>
    /// <returns>The value.</returns>
    /// <param name="key">The setting name.</param>
    /// <param name="defaultValue">The value to use if the setting is missing.</param>
    public static string GetIniValue(string key, string defaultValue)
    {
        string value;
        return iniValues.TryGetValue(key, out value) ? value : defaultValue;
    }
}
