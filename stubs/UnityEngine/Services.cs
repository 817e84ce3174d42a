// Stand-in for the engine: time, input, storage, resources, application and screen services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine {
  public static class Time {
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; internal set; }

    internal static void Advance(float dt) {
      unscaledDeltaTime = dt;
      unscaledTime += dt;
      deltaTime = dt * timeScale;
      time += deltaTime;
    }

    internal static void Reset() {
      time = deltaTime = unscaledTime = unscaledDeltaTime = 0;
      timeScale = 1f;
      frameCount = 0;
    }
  }

  public static class Debug {
    public static void Log(object message) => Console.Error.WriteLine(message);
    public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
  }

  public static class PlayerPrefs {
    sealed class Store {
      public Dictionary<string, int> ints = new();
      public Dictionary<string, float> floats = new();
      public Dictionary<string, string> strings = new();
    }

    internal static string folder;
    static Store _s = new();
    static string File => folder == null ? null : Path.Combine(folder, "playerprefs.json");

    internal static void Load() =>
      _s = File != null && System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<Store>(System.IO.File.ReadAllText(File)) : new Store();

    public static void Save() {
      if (File == null) return;
      Directory.CreateDirectory(folder);
      System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(_s, Formatting.Indented));
    }

    public static int GetInt(string key, int defaultValue = 0) => _s.ints.TryGetValue(key, out int v) ? v : defaultValue;
    public static float GetFloat(string key, float defaultValue) => _s.floats.TryGetValue(key, out float v) ? v : defaultValue;
    public static string GetString(string key, string defaultValue) => _s.strings.TryGetValue(key, out string v) ? v : defaultValue;
    public static void SetInt(string key, int value) { DeleteKey(key); _s.ints[key] = value; }
    public static void SetFloat(string key, float value) { DeleteKey(key); _s.floats[key] = value; }
    public static void SetString(string key, string value) { DeleteKey(key); _s.strings[key] = value; }
    public static bool HasKey(string key) => _s.ints.ContainsKey(key) || _s.floats.ContainsKey(key) || _s.strings.ContainsKey(key);

    public static void DeleteKey(string key) {
      _s.ints.Remove(key);
      _s.floats.Remove(key);
      _s.strings.Remove(key);
    }
  }

  public enum SystemLanguage { Chinese, English, French, German, Italian, Japanese, Portuguese, Spanish, ChineseSimplified, ChineseTraditional, Unknown }

  public static class Application {
    static readonly HttpClient Browser = new HttpClient();

    public static bool isMobilePlatform => false;
    /// <summary>
    /// Fixed here; Unity returns the version set for the project.
    /// </summary>
    public static string version => "1.0";
    /// <summary>
    /// Stored only; Runtime.Run paces at about 60 frames per second whatever the value, while Unity
    /// uses it to cap the frame rate.
    /// </summary>
    public static int targetFrameRate { get; set; } = -1;

    public static SystemLanguage systemLanguage => CultureInfo.CurrentUICulture.Name switch {
      "zh-TW" or "zh-HK" or "zh-Hant" => SystemLanguage.ChineseTraditional,
      var n when n.StartsWith("zh") => SystemLanguage.ChineseSimplified,
      var n => n.Split('-')[0] switch {
        "en" => SystemLanguage.English, "fr" => SystemLanguage.French, "de" => SystemLanguage.German,
        "it" => SystemLanguage.Italian, "ja" => SystemLanguage.Japanese, "pt" => SystemLanguage.Portuguese,
        "es" => SystemLanguage.Spanish, _ => SystemLanguage.Unknown,
      },
    };

    // Ends the loop at the end of this frame, after OnApplicationQuit.
    public static void Quit() => Runtime.quitting = true;

    // Fetches the page as a browser would, following redirects (this is how a sign-in reaches the loopback callback).
    public static void OpenURL(string url) {
      Debug.Log("OpenURL " + url);
      if (!url.StartsWith("http")) return;
      Task.Run(async () => {
        try { (await Browser.GetAsync(url)).Dispose(); } catch (Exception e) { Debug.LogWarning("OpenURL " + url + ": " + e.Message); }
      });
    }
  }

  public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

  public static class Screen {
    /// <summary>
    /// Fixed size; Unity reports the size of the actual window.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
    public static Rect safeArea => new Rect(0, 0, width, height);
    public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    /// <summary>
    /// Only the mode is kept; width and height are ignored, while Unity resizes the screen to them.
    /// </summary>
    public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) => fullScreenMode = fullscreenMode;
  }

  public static class SystemInfo {
    public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
    /// <summary>
    /// Always 0; Unity reports the graphics memory in megabytes.
    /// </summary>
    public static int graphicsMemorySize => 0;
    public static int processorCount => Environment.ProcessorCount;
  }

  public enum SkinWeights { OneBone, TwoBones, FourBones, Unlimited }

  public static class QualitySettings {
    public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
    public static int vSyncCount { get; set; }
    public static SkinWeights skinWeights { get; set; }
    public static int globalTextureMipmapLimit { get; set; }
  }

  public static class RenderSettings {
    public static Rendering.AmbientMode ambientMode { get; set; }
    public static Color ambientSkyColor { get; set; }
    public static Color ambientEquatorColor { get; set; }
    public static Color ambientGroundColor { get; set; }
    public static bool fog { get; set; }
  }

  public static class Resources {
    internal static string root;
    internal static readonly Dictionary<(Type, string), Object> cache = new();

    // Text assets come from .json/.txt files; a prefab is a .prefab file naming its components, one a line.
    public static T Load<T>(string path) where T : Object {
      if (cache.TryGetValue((typeof(T), path), out Object o)) return (T)o;
      string file = root == null ? null : Ext(typeof(T)).Select(e => Path.Combine(root, path + e)).FirstOrDefault(System.IO.File.Exists);
      return (T)(cache[(typeof(T), path)] = file == null ? null : Read(typeof(T), file, Path.GetFileName(path)));
    }

    public static T[] LoadAll<T>(string path) where T : Object {
      string dir = root == null ? null : Path.Combine(root, path);
      if (dir == null || !Directory.Exists(dir)) return new T[0];
      return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
        .Where(f => Ext(typeof(T)).Contains(Path.GetExtension(f))).OrderBy(f => f, StringComparer.Ordinal)
        .Select(f => Load<T>(Path.ChangeExtension(Path.GetRelativePath(root, f), null).Replace('\\', '/')))
        .Where(x => !(x is null)).ToArray();
    }

    static string[] Ext(Type t) =>
      t == typeof(TextAsset) ? new[] { ".json", ".txt" } : t == typeof(GameObject) ? new[] { ".prefab" } : new string[0];

    static Object Read(Type t, string file, string name) {
      if (t == typeof(TextAsset)) return new TextAsset(System.IO.File.ReadAllText(file)) { name = name };
      var g = new GameObject(name, true);
      foreach (string line in System.IO.File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0)) {
        Type c = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(line)).FirstOrDefault(x => x != null);
        if (c == null) Debug.LogWarning($"{file}: no component type {line}");
        else g.AddComponent(c);
      }
      return g;
    }
  }

  public enum KeyCode { None, Return, Escape, Space, RightArrow, LeftArrow, C, L, Q, R, S, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, D, F, Tab }

  public static class Input {
    internal static readonly HashSet<KeyCode> keys = new();
    internal static readonly bool[] held = new bool[3], pressed = new bool[3], released = new bool[3];

    public static Vector3 mousePosition { get; internal set; }
    public static bool anyKeyDown => keys.Count > 0 || pressed.Any(p => p);
    public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
    public static bool GetMouseButtonDown(int button) => pressed[button];
    public static bool GetMouseButton(int button) => held[button];
    public static bool GetMouseButtonUp(int button) => released[button];

    internal static void EndFrame() {
      keys.Clear();
      Array.Clear(pressed);
      Array.Clear(released);
    }
  }

  public static class ScreenCapture {
    // A headless "screenshot" is the screen listing, written as text.
    public static void CaptureScreenshot(string filename) => System.IO.File.WriteAllText(filename, StandIn.Engine.Screen());
  }

  public static class ColorUtility {
    /// <summary>
    /// Only forms starting with '#' parse here; Unity also accepts a set of color names such as red
    /// or blue.
    /// </summary>
    public static bool TryParseHtmlString(string htmlString, out Color color) {
      color = default;
      string h = htmlString?.StartsWith("#") == true ? htmlString.Substring(1) : null;
      if (h == null || !(h.Length is 3 or 4 or 6 or 8) || !uint.TryParse(h, NumberStyles.HexNumber, null, out _)) return false;
      if (h.Length <= 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
      if (h.Length == 6) h += "ff";
      float B(int i) => Convert.ToByte(h.Substring(i * 2, 2), 16) / 255f;
      color = new Color(B(0), B(1), B(2), B(3));
      return true;
    }
  }

  public static class JsonUtility {
    /// <summary>
    /// Newtonsoft also fills properties and dictionaries, which Unity's JsonUtility skips, so a
    /// type may load fully here and only partly in Unity.
    /// </summary>
    public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
  }

  public static class AudioSettings {
    public static double dspTime => Time.unscaledTime;
    public static int outputSampleRate => 48000;
  }
}

namespace UnityEngine.SceneManagement {
  public static class SceneManager {
    // The scene is swapped at the end of the frame, as the engine does.
    public static void LoadScene(int sceneBuildIndex) {
      if (sceneBuildIndex < 0 || sceneBuildIndex >= Runtime.scenes.Count) Debug.LogError($"Scene {sceneBuildIndex} is not in the build");
      else Runtime.pendingScene = sceneBuildIndex;
    }
  }
}
