// Stand-in for iTween, the third-party Unity tweening script library (no package registry serves it):
// a small working replacement with only what the game calls: Hash, ValueTo (from, to, time, delay,
// easeType, onupdate, onupdatetarget) and MoveBy (amount or x/y/z, time or speed, delay, easeType).
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Tweens run by an iTween component added to the animated game object; the component removes
/// itself when its tween ends.
/// </summary>
public class iTween : MonoBehaviour
{
    /// <summary>
    /// Builds the argument table from name, value pairs.
    /// </summary>
    /// <returns>The arguments.</returns>
    /// <param name="args">Names and values, alternately.</param>
    public static Hashtable Hash(params object[] args)
    {
        Hashtable table = new Hashtable(args.Length / 2);
        if (args.Length % 2 != 0)
        {
            Debug.LogError("iTween.Hash : le nombre d'arguments doit être pair.");
            return table;
        }
        for (int i = 0; i < args.Length; i += 2)
        {
            table[args[i]] = args[i + 1];
        }
        return table;
    }

    /// <summary>
    /// Moves a number from "from" to "to" over "time" seconds (after "delay" seconds), calling the
    /// "onupdate" method with the current value each frame, on "onupdatetarget" or on the target.
    /// </summary>
    /// <param name="target">The game object running the tween.</param>
    /// <param name="args">The arguments (see Hash).</param>
    public static void ValueTo(GameObject target, Hashtable args)
    {
        float from = GetFloat(args, "from", 0f);
        float to = GetFloat(args, "to", 0f);
        string onUpdate = args["onupdate"] as string;
        GameObject onUpdateTarget = args["onupdatetarget"] as GameObject;
        if (onUpdateTarget == null)
            onUpdateTarget = target;
        Launch(target, args, GetFloat(args, "time", 1f), percent =>
        {
            if (!string.IsNullOrEmpty(onUpdate) && onUpdateTarget)
                onUpdateTarget.SendMessage(onUpdate, from + (to - from) * percent, SendMessageOptions.DontRequireReceiver);
        });
    }

    /// <summary>
    /// Moves the target by "amount" (a Vector3) or by "x", "y", "z" over "time" seconds, or at
    /// "speed" units per second, after "delay" seconds.
    /// </summary>
    /// <param name="target">The game object to move.</param>
    /// <param name="args">The arguments (see Hash).</param>
    public static void MoveBy(GameObject target, Hashtable args)
    {
        Vector3 amount = args.Contains("amount") ? (Vector3)args["amount"] : Vector3.zero;
        amount = new Vector3(GetFloat(args, "x", amount.x), GetFloat(args, "y", amount.y), GetFloat(args, "z", amount.z));
        float time = GetFloat(args, "time", 1f);
        if (args.Contains("speed"))
        {
            float speed = GetFloat(args, "speed", 1f);
            float distance = (float)Math.Sqrt(amount.x * amount.x + amount.y * amount.y + amount.z * amount.z);
            time = speed > 0f ? distance / speed : 0f;
        }
        Vector3 moved = Vector3.zero;
        Launch(target, args, time, percent =>
        {
            Vector3 wanted = new Vector3(amount.x * percent, amount.y * percent, amount.z * percent);
            Vector3 position = target.transform.position;
            target.transform.position = new Vector3(position.x + wanted.x - moved.x, position.y + wanted.y - moved.y, position.z + wanted.z - moved.z);
            moved = wanted;
        });
    }

    /// <summary>
    /// Adds an iTween component to the target and runs the tween on it.
    /// </summary>
    private static void Launch(GameObject target, Hashtable args, float time, Action<float> apply)
    {
        if (!target)
            return;
        iTween tween = target.AddComponent<iTween>();
        tween.StartCoroutine(tween.Run(GetFloat(args, "delay", 0f), time, args["easeType"] as string, apply));
    }

    /// <summary>
    /// Waits for the delay, then applies the eased progress (0 to 1) each frame until time is over.
    /// </summary>
    private IEnumerator Run(float delay, float time, string easeType, Action<float> apply)
    {
        if (delay > 0f)
            yield return new WaitForSeconds(delay);
        float elapsed = 0f;
        while (elapsed < time)
        {
            apply(Ease(easeType, elapsed / time));
            yield return null;
            elapsed += Time.deltaTime;
        }
        apply(1f);
        Destroy(this);
    }

    /// <summary>
    /// The eased progress: "linear", or "easeOutExpo" (iTween's default).
    /// </summary>
    private static float Ease(string easeType, float t)
    {
        if (easeType == "linear")
            return t;
        return t >= 1f ? 1f : 1f - (float)Math.Pow(2, -10 * t);
    }

    /// <summary>
    /// A number argument (int, float or double), or the default value.
    /// </summary>
    private static float GetFloat(Hashtable args, string name, float defaultValue)
    {
        object value = args[name];
        return value == null ? defaultValue : Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
