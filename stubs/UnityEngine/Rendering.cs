// Stand-in for Unity's graphics, audio and immediate GUI (UnityEngine: Camera, Sprite, Texture2D,
// SpriteRenderer, SpriteMask, AudioClip, AudioSource, GUI, GUIStyle, Gizmos). There is no renderer and no
// sound device: pictures and clips are data, GUI labels and played clips are recorded for the player.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal static class Screen
    {
        public const float width = 1920f, height = 1080f;
    }

    public sealed class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f;
        public float aspect => Screen.width / Screen.height;

        public static Camera main => Host.Objects.Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.isActiveAndEnabled);

        /// <summary>Pixels from the bottom-left of the 1920x1080 screen, for an orthographic view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var p = transform.position;
            float sx = (world.x - p.x) / (orthographicSize * aspect) * Screen.width * 0.5f + Screen.width * 0.5f;
            float sy = (world.y - p.y) / orthographicSize * Screen.height * 0.5f + Screen.height * 0.5f;
            return new Vector3(sx, sy, world.z - p.z);
        }
    }

    public enum TextureFormat { RGBA32 }

    public sealed class Texture2D : Object
    {
        Color32[] pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>Uploads to the graphics card in Unity; there is none here, and the pixels are already kept.</summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds((rect.size * 0.5f - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot * rect.size, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public enum SpriteMaskInteraction { None, VisibleInsideMask }

    public class Renderer : Behaviour
    {
        public string sortingLayerName = "Default";
        public int sortingLayerID;
        public int sortingOrder;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
        public SpriteMaskInteraction maskInteraction;
    }

    public sealed class SpriteMask : Renderer
    {
        public Sprite sprite;
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Each clip started since the player last read them, with the volume it started at.</summary>
        public static readonly List<(string clip, float volume)> played = new List<(string, float)>();

        bool playing;
        float startedAt;
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float pitch = 1f;
        public float volume = 1f;
        public float time;

        public bool isPlaying => playing && clip != null && (loop || Time.unscaledTime - startedAt < clip.length);

        public void Play()
        {
            if (clip == null) return;
            if (!isPlaying) startedAt = Time.unscaledTime - time;
            playing = true;
            played.Add((clip.name, volume));
        }
        public void Stop() { playing = false; time = 0f; }
        public void Pause()
        {
            if (clip != null && clip.length > 0f) time = (Time.unscaledTime - startedAt) % clip.length;
            playing = false;
        }
        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c != null) played.Add((c.name, volume * volumeScale));
        }
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; normal.textColor = other.normal.textColor; }
    }

    public sealed class GUISkin { public GUIStyle label { get; } = new GUIStyle { fontSize = 12 }; }

    public static class GUI
    {
        /// <summary>The labels drawn in the last frame's OnGUI, for the player to print.</summary>
        public static readonly List<string> labels = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style) => labels.Add(text);
    }

    /// <summary>Editor scene-view drawing; the player has no scene view, so nothing is drawn.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
