// Stand-in for the Unity engine: renderers, lights, canvases, animators and audio sources. Nothing is drawn or
// played; each keeps the state the game sets and reads back.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {

    /// <summary>Base of the renderers: visibility, sorting and materials (abstract: Unity adds only its subclasses).</summary>
    public abstract class Renderer : Component {

        /// <summary>False hides the renderer.</summary>
        public bool enabled = true;

        /// <summary>Name of the sorting layer the renderer draws in.</summary>
        public string sortingLayerName = "Default";

        /// <summary>Order within the sorting layer.</summary>
        public int sortingOrder;

        /// <summary>The renderer's materials; made with one default material on first use.</summary>
        private Material[] rendererMaterials;

        /// <summary>The first material, shared (not copied).</summary>
        public Material sharedMaterial {
            get {
                Material[] mats = materials;
                return mats.Length > 0 ? mats[0] : null;
            }
            set {
                Material[] mats = materials;
                if (mats.Length == 0) {
                    rendererMaterials = new Material[] { value };
                } else {
                    mats[0] = value;
                }
            }
        }

        /// <summary>All the renderer's materials.</summary>
        public Material[] materials {
            get {
                if (rendererMaterials == null) {
                    rendererMaterials = new Material[] { new Material(Shader.Find("Sprites/Default")) };
                }
                return rendererMaterials;
            }
            set {
                rendererMaterials = value ?? new Material[0];
            }
        }
    }

    /// <summary>Draws a sprite, tinted by a colour.</summary>
    public sealed class SpriteRenderer : Renderer {

        /// <summary>The sprite drawn.</summary>
        public Sprite sprite;

        /// <summary>Tint of the sprite.</summary>
        public Color color = Color.white;
    }

    /// <summary>A light; only its colour is kept.</summary>
    public sealed class Light : Behaviour {

        /// <summary>Colour of the light.</summary>
        public Color color = Color.white;
    }

    /// <summary>A UI canvas.</summary>
    public sealed class Canvas : Behaviour {

        /// <summary>Brings the layout of every canvas up to date; the stand-in lays nothing out.</summary>
        public static void ForceUpdateCanvases() {
        }
    }

    /// <summary>A parameter of an animator controller.</summary>
    public class AnimatorControllerParameter {

        /// <summary>The parameter's name.</summary>
        public string name;
    }

    /// <summary>What an animator reports of its current state.</summary>
    public struct AnimatorStateInfo {

        /// <summary>Duration of the state's clip, in seconds.</summary>
        public float length { get; internal set; }
    }

    /// <summary>
    /// Plays the animator controller of a sprite. The stand-in keeps the parameter values the game sets; its
    /// controller's parameters come from the placeholder controller, and every state lasts one second.
    /// </summary>
    public sealed class Animator : Behaviour {

        /// <summary>Duration reported for every state of a controller, in seconds.</summary>
        internal const float StateLength = 1f;

        /// <summary>The controller played.</summary>
        public RuntimeAnimatorController runtimeAnimatorController;

        /// <summary>Values set by SetInteger, SetFloat and SetBool, by parameter name.</summary>
        private Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>The controller's parameters (none without a controller).</summary>
        public AnimatorControllerParameter[] parameters {
            get {
                List<AnimatorControllerParameter> list = new List<AnimatorControllerParameter>();
                foreach (string name in ParameterNames(runtimeAnimatorController)) {
                    list.Add(new AnimatorControllerParameter { name = name });
                }
                return list.ToArray();
            }
        }

        /// <summary>Sets an integer parameter.</summary>
        public void SetInteger(string name, int value) {
            values[name] = value;
        }

        /// <summary>Sets a float parameter.</summary>
        public void SetFloat(string name, float value) {
            values[name] = value;
        }

        /// <summary>Sets a boolean parameter.</summary>
        public void SetBool(string name, bool value) {
            values[name] = value;
        }

        /// <summary>The current state of a layer: one second long with a controller, empty without.</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) {
            return new AnimatorStateInfo { length = runtimeAnimatorController ? StateLength : 0f };
        }

        /// <summary>Evaluates the animator; there is nothing to evaluate here.</summary>
        public void Update(float deltaTime) {
        }

        /// <summary>
        /// Parameter names of a placeholder controller: its public member "parameters" (strings, or objects with
        /// a name) if it has one, else none.
        /// </summary>
        private static IEnumerable<string> ParameterNames(RuntimeAnimatorController controller) {
            if (!controller) {
                yield break;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = controller.GetType();
            object raw = null;
            FieldInfo field = type.GetField("parameters", flags);
            if (field != null) {
                raw = field.GetValue(controller);
            } else {
                PropertyInfo property = type.GetProperty("parameters", flags);
                if (property != null && property.GetIndexParameters().Length == 0) {
                    raw = property.GetValue(controller);
                }
            }
            if (!(raw is System.Collections.IEnumerable items) || raw is string) {
                yield break;
            }
            foreach (object item in items) {
                if (item is string s) {
                    yield return s;
                } else if (item is AnimatorControllerParameter p) {
                    yield return p.name;
                } else if (item != null) {
                    yield return item.ToString();
                }
            }
        }
    }

    /// <summary>Plays an audio clip; the stand-in plays no sound.</summary>
    public sealed class AudioSource : Behaviour {

        /// <summary>The clip played.</summary>
        public AudioClip clip;

        /// <summary>Volume, 0 to 1.</summary>
        public float volume = 1f;

        /// <summary>Starts the clip (silently).</summary>
        public void Play() {
        }
    }

    /// <summary>Audio file formats.</summary>
    public enum AudioType {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20
    }
}
