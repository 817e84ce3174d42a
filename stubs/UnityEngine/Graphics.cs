// Stand-in for the engine: cameras, and inert rendering, lighting, text meshes, particles and audio.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine {
  public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

  public sealed class Camera : Behaviour {
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public float aspect => (float)Screen.width / Screen.height;
    public CameraClearFlags clearFlags { get; set; }
    public Color backgroundColor { get; set; }
    public RenderTexture targetTexture { get; set; }
    public float depth { get; set; }

    public static Camera main => (Camera)Runtime.Find(typeof(Camera), c => ((Camera)c).enabled && c.gameObject.tag == "MainCamera");

    // Perspective projection onto the 1920x1080 screen; z is the depth in front of the camera.
    public Vector3 WorldToScreenPoint(Vector3 position) {
      Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
      float k = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2) * v.z;
      return new Vector3((v.x / (k * aspect) + 1) / 2 * Screen.width, (v.y / k + 1) / 2 * Screen.height, v.z);
    }

    public Ray ScreenPointToRay(Vector3 pos) {
      float k = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2);
      var d = new Vector3((pos.x / Screen.width * 2 - 1) * k * aspect, (pos.y / Screen.height * 2 - 1) * k, 1);
      return new Ray(transform.position + transform.rotation * (d * nearClipPlane), transform.rotation * d);
    }
  }

  public sealed class Shader : Object {
    /// <summary>
    /// Always null, even for a shader that exists; Unity returns the named shader and gives null
    /// only when none is found.
    /// </summary>
    public static Shader Find(string name) => null;
  }

  public sealed class Material : Object {
    /// <summary>
    /// The constructors and setters ignore their arguments and keep no state; Unity copies the
    /// source material or takes the shader, and stores each value set.
    /// </summary>
    public Material(Material source) {}
    public Material(Shader shader) {}
    public void SetTexture(string name, Texture value) {}
    public void SetColor(string name, Color value) {}
    public void SetFloat(string name, float value) {}
  }

  public enum TextureFormat { RGBA32 = 4 }
  public enum TextureWrapMode { Repeat, Clamp }
  public enum FilterMode { Point, Bilinear, Trilinear }
  public enum RenderTextureFormat { ARGB32 }
  public enum SpriteMeshType { FullRect, Tight }

  public class Texture : Object {}

  public sealed class Texture2D : Texture {
    /// <summary>
    /// Size, format and mip flag are dropped, and SetPixels32 and Apply store nothing, so unlike
    /// Unity no pixel data exists.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {}
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
    public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);
    public void SetPixels32(Color32[] colors) {}
    public void Apply() {}
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) {}
  }

  public sealed class RenderTexture : Texture {
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) {}
    public int antiAliasing { get; set; }
    public void Release() {}
  }

  public sealed class Sprite : Object {
    public Texture2D texture { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
      SpriteMeshType meshType, Vector4 border) => new Sprite { texture = texture };
  }

  public sealed class Mesh : Object {
    public Vector3[] vertices { get; set; }
    public Vector2[] uv { get; set; }
    public Vector3[] normals { get; set; }
    public int[] triangles { get; set; }
    public void RecalculateBounds() {}
    /// <summary>
    /// These Set calls keep nothing, so the array properties read back only what was assigned to
    /// them directly; in Unity they replace the mesh data.
    /// </summary>
    public void SetVertices(List<Vector3> inVertices) {}
    public void SetNormals(List<Vector3> inNormals) {}
    public void SetColors(List<Color> inColors) {}
    public void SetUVs(int channel, List<Vector2> uvs) {}
    public void SetTriangles(List<int> triangles, int submesh) {}
  }

  public sealed class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
  }

  public class Renderer : Component {
    public Material sharedMaterial { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; }
    public bool receiveShadows { get; set; }
  }

  public sealed class MeshRenderer : Renderer {}

  public sealed class LineRenderer : Renderer {
    public int positionCount { get; set; }
    public Color startColor { get; set; }
    public Color endColor { get; set; }
    public AnimationCurve widthCurve { get; set; }
    public int numCapVertices { get; set; }
    public void SetPosition(int index, Vector3 position) {}
  }

  public sealed class TrailRenderer : Renderer {
    public float time { get; set; }
    public float minVertexDistance { get; set; }
    public AnimationCurve widthCurve { get; set; }
    public float widthMultiplier { get; set; } = 1f;
    public bool emitting { get; set; } = true;
    public void Clear() {}
  }

  public enum LightType { Spot, Directional, Point }
  public enum LightShadows { None, Hard, Soft }

  public sealed class Light : Behaviour {
    public LightType type { get; set; }
    public Color color { get; set; }
    public float intensity { get; set; }
    public LightShadows shadows { get; set; }
    public float shadowStrength { get; set; }
    public float range { get; set; }
  }

  public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
  public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
  public enum TextAlignment { Left, Center, Right }
  public enum HorizontalWrapMode { Wrap, Overflow }
  public enum VerticalWrapMode { Truncate, Overflow }

  public struct CharacterInfo {
    public int advance;
  }

  public sealed class Font : Object {
    public Material material { get; set; }
    public void RequestCharactersInTexture(string characters, int size, FontStyle style) {}
    public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style) {
      info = default;
      // Always false with an empty info, even after RequestCharactersInTexture; Unity fills in the
      // glyph and returns true once the character is in the font texture.
      return false;
    }
  }

  public sealed class TextAsset : Object {
    public TextAsset(string text) { this.text = text; }
    public string text { get; }
  }

  [RequireComponent(typeof(MeshRenderer))]
  public sealed class TextMesh : Component {
    public Font font { get; set; }
    public string text { get; set; }
    public int fontSize { get; set; }
    public float characterSize { get; set; }
    public TextAnchor anchor { get; set; }
    public TextAlignment alignment { get; set; }
    public Color color { get; set; }
  }

  public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

  [RequireComponent(typeof(RectTransform))]
  public sealed class Canvas : Behaviour {
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public float scaleFactor => 1f;
    public static void ForceUpdateCanvases() {}
  }

  public sealed class CanvasGroup : Component {
    public float alpha { get; set; } = 1f;
    public bool blocksRaycasts { get; set; } = true;
  }

  // ---------- particles (inert) ----------

  public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard }
  public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
  public enum ParticleSystemSimulationSpace { Local, World, Custom }
  public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
  public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

  [RequireComponent(typeof(ParticleSystemRenderer))]
  public sealed class ParticleSystem : Component {
    /// <summary>
    /// Each module is a fresh default whose setters drop the value, and Emit, Stop and Play do
    /// nothing; Unity's modules write through to the live system.
    /// </summary>
    public MainModule main => default;
    public EmissionModule emission => default;
    public ShapeModule shape => default;
    public ColorOverLifetimeModule colorOverLifetime => default;
    public SizeOverLifetimeModule sizeOverLifetime => default;
    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => default;
    public RotationOverLifetimeModule rotationOverLifetime => default;

    public void Emit(EmitParams emitParams, int count) {}
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) {}
    public void Play() {}

    public struct MainModule {
      public ParticleSystemSimulationSpace simulationSpace { set {} }
      public bool playOnAwake { set {} }
      public bool loop { set {} }
      public int maxParticles { set {} }
      public MinMaxCurve gravityModifier { set {} }
      public ParticleSystemScalingMode scalingMode { set {} }
      public bool startSize3D { set {} }
    }

    public struct EmissionModule { public bool enabled { set {} } }
    public struct ShapeModule { public bool enabled { set {} } }

    public struct ColorOverLifetimeModule {
      public bool enabled { set {} }
      public MinMaxGradient color { set {} }
    }

    public struct SizeOverLifetimeModule {
      public bool enabled { set {} }
      public MinMaxCurve size { set {} }
      public float sizeMultiplier { set {} }
    }

    public struct LimitVelocityOverLifetimeModule {
      public bool enabled { set {} }
      public MinMaxCurve drag { set {} }
      public bool multiplyDragByParticleSize { set {} }
    }

    public struct RotationOverLifetimeModule {
      public bool enabled { set {} }
      public MinMaxCurve z { set {} }
    }

    public struct MinMaxCurve {
      public MinMaxCurve(float multiplier, AnimationCurve curve) {}
      public MinMaxCurve(float min, float max) {}
      public static implicit operator MinMaxCurve(float constant) => default;
    }

    public struct MinMaxGradient {
      public static implicit operator MinMaxGradient(Gradient gradient) => default;
    }

    public struct EmitParams {
      public Vector3 position { set {} }
      public Vector3 velocity { set {} }
      public float startSize { set {} }
      public Vector3 startSize3D { set {} }
      public float startLifetime { set {} }
      public float rotation { set {} }
      public Color32 startColor { set {} }
      public bool applyShapeToPosition { set {} }
    }
  }

  public sealed class ParticleSystemRenderer : Renderer {
    public ParticleSystemRenderMode renderMode { get; set; }
    public ParticleSystemRenderSpace alignment { get; set; }
    public float velocityScale { get; set; }
    public float lengthScale { get; set; }
    public float sortingFudge { get; set; }
  }

  // ---------- audio (nothing plays) ----------

  public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

  public sealed class AudioClip : Object {
    public float length => 0;
    public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
    public int samples => 0;
    public int channels => 0;
    /// <summary>
    /// Always false, with length, samples and channels at 0; Unity copies the clip's samples into
    /// the array.
    /// </summary>
    public bool GetData(float[] data, int offsetSamples) => false;
  }

  public sealed class AudioListener : Behaviour {}

  public sealed class AudioSource : Behaviour {
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public bool loop { get; set; }
    public float pitch { get; set; } = 1f;
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public int timeSamples { get; set; }
    public bool isPlaying { get; private set; }
    /// <summary>
    /// isPlaying turns true with any clip and stays so until Stop; in Unity it also turns false
    /// when a non-looping clip ends.
    /// </summary>
    public void PlayScheduled(double time) => isPlaying = !(clip is null);
    public void PlayOneShot(AudioClip clip, float volumeScale) {}
    public void Stop() => isPlaying = false;
  }
}

namespace UnityEngine.Rendering {
  public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
  public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }

  public class RenderPipelineAsset : Object {}

  public sealed class Volume : Behaviour {
    public bool isGlobal { get; set; }
    public VolumeProfile sharedProfile { get; set; }
  }

  public sealed class VolumeProfile : ScriptableObject {
    /// <summary>
    /// Creates the component but ignores overrides and keeps no list of it; Unity adds it to the
    /// profile's components.
    /// </summary>
    public T Add<T>(bool overrides) where T : VolumeComponent => (T)System.Activator.CreateInstance(typeof(T), true);
  }

  public class VolumeComponent : ScriptableObject {}

  public class VolumeParameter<T> {
    /// <summary>
    /// Does nothing; Unity sets the value and marks the parameter overridden.
    /// </summary>
    public void Override(T x) {}
  }
}

namespace UnityEngine.Rendering.Universal {
  public enum TonemappingMode { None, Neutral, ACES }
  public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }

  public sealed class Bloom : VolumeComponent {
    public VolumeParameter<float> intensity { get; } = new();
    public VolumeParameter<float> threshold { get; } = new();
    public VolumeParameter<float> scatter { get; } = new();
  }

  public sealed class Tonemapping : VolumeComponent {
    public VolumeParameter<TonemappingMode> mode { get; } = new();
  }

  public sealed class Vignette : VolumeComponent {
    public VolumeParameter<float> intensity { get; } = new();
    public VolumeParameter<float> smoothness { get; } = new();
  }

  public sealed class ColorAdjustments : VolumeComponent {
    public VolumeParameter<float> saturation { get; } = new();
    public VolumeParameter<float> contrast { get; } = new();
  }

  public sealed class UniversalAdditionalCameraData : Component {
    public bool renderPostProcessing { get; set; }
    public AntialiasingMode antialiasing { get; set; }
  }

  public static class CameraExtensions {
    public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
      camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
  }
}
