// Stand-in for Unity's textures, cameras, devices, audio and Animator: textures hold real pixels
// (PNG through StbImageWriteSharp and StbImageSharp), a WebCamTexture gives generated frames from
// stand-in devices, Camera.Render fills its target with its background colour (no renderer), and
// an Animator keeps its parameters and the time since its state last changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;

namespace UnityEngine {
    public enum TextureFormat {
        RGB24 = 3,
        ARGB32 = 5
    }

    public class Texture : Object {
        internal int w, h;

        public virtual int width {
            get { return w; }
        }

        public virtual int height {
            get { return h; }
        }
    }

    public class Texture2D : Texture {
        Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, false) {
        }

        /// <summary>
        /// The format and mipChain arguments are ignored: pixels are always kept as Color32, with
        /// one level only.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            Resize(width, height);
        }

        void Resize(int width, int height) {
            w = width;
            h = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors, int miplevel = 0) {
            if (colors.Length != pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available.");
            Array.Copy(colors, pixels, colors.Length);
        }

        public Color32[] GetPixels32() {
            return (Color32[])pixels.Clone();
        }

        /// <summary>
        /// Empty, unlike Unity, which uploads the pixels to the GPU here; in this stub the pixel
        /// array is the only copy, so changes are visible without this call.
        /// </summary>
        public void Apply() {
        }

        /// <summary>Reads from RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * w + destX + x] = rt.Pixel((int)source.x + x, (int)source.y + y);
        }

        // Unity's rows go bottom to top, a PNG's top to bottom.
        public byte[] EncodeToPNG() {
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    var c = pixels[(h - 1 - y) * w + x];
                    int i = (y * w + x) * 4;
                    data[i] = c.r;
                    data[i + 1] = c.g;
                    data[i + 2] = c.b;
                    data[i + 3] = c.a;
                }
            using (var stream = new MemoryStream()) {
                new StbImageWriteSharp.ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }

        public bool LoadImage(byte[] data) {
            StbImageSharp.ImageResult image;
            try {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            } catch (Exception) {
                return false;
            }
            Resize(image.Width, image.Height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    int i = (y * w + x) * 4;
                    pixels[(h - 1 - y) * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }
    }

    public class RenderTexture : Texture {
        public static RenderTexture active;
        internal Color32[] pixels;

        /// <summary>
        /// depth is ignored; until a Camera renders into it, Pixel gives transparent black (the
        /// default Color32).
        /// </summary>
        public RenderTexture(int width, int height, int depth) {
            w = width;
            h = height;
        }

        internal Color32 Pixel(int x, int y) {
            return pixels == null ? default(Color32) : pixels[y * w + x];
        }

        public void Release() {
            pixels = null;
        }
    }

    public struct WebCamDevice {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    /// <summary>Stand-in cameras: 16x16 until playing, then the requested size, with a moving pattern.</summary>
    public class WebCamTexture : Texture {
        internal static int deviceCount = 1;
        public bool isPlaying { get; private set; }

        public static WebCamDevice[] devices {
            get { return Enumerable.Range(0, deviceCount).Select(i => new WebCamDevice { name = "Camera " + (i + 1), isFrontFacing = i == 0 }).ToArray(); }
        }

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight) {
            name = deviceName;
            w = requestedWidth;
            h = requestedHeight;
        }

        public string deviceName {
            get { return name; }
        }

        public override int width {
            get { return isPlaying ? w : 16; }
        }

        public override int height {
            get { return isPlaying ? h : 16; }
        }

        // A phone's camera is mounted sideways.
        public int videoRotationAngle {
            get { return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer ? 90 : 0; }
        }

        /// <summary>
        /// Always false here; in Unity the value depends on the device.
        /// </summary>
        public bool videoVerticallyMirrored {
            get { return false; }
        }

        public void Play() {
            isPlaying = true;
        }

        public void Stop() {
            isPlaying = false;
        }

        public Color32[] GetPixels32() {
            var colors = new Color32[width * height];
            int shift = Engine.Frame;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    colors[y * width + x] = new Color32((byte)(x + shift), (byte)y, (byte)((x ^ y) + shift), 255);
            return colors;
        }
    }

    public static class Microphone {
        internal static int deviceCount = 1;

        public static string[] devices {
            get { return Enumerable.Range(0, deviceCount).Select(i => "Microphone " + (i + 1)).ToArray(); }
        }
    }

    public class Camera : Behaviour {
        public RenderTexture targetTexture;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);

        public void Render() {
            if (targetTexture == null)
                return;
            targetTexture.pixels = Enumerable.Repeat((Color32)backgroundColor, targetTexture.width * targetTexture.height).ToArray();
        }
    }

    public class Shader : Object {
        public static Shader Find(string name) {
            return new Shader { name = name };
        }
    }

    public class Material : Object {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader) {
            name = shader.name;
        }

        public void SetFloat(string name, float value) {
            floats[name] = value;
        }
    }

    public class Sprite : Object {
    }

    public class AudioSource : Behaviour {
        public float volume = 1f;
        public bool mute;
    }

    public enum AudioSpeakerMode {
        Mono = 1,
        Stereo = 2
    }

    public static class AudioSettings {
        /// <summary>
        /// These are a fixed 48000 and Stereo whatever the machine, while Unity reports the output
        /// device's settings.
        /// </summary>
        public static int outputSampleRate {
            get { return 48000; }
        }

        public static AudioSpeakerMode speakerMode {
            get { return AudioSpeakerMode.Stereo; }
        }
    }

    public struct AnimatorStateInfo {
        public float normalizedTime { get; internal set; }
    }

    /// <summary>
    /// Bool and int parameters; the current state's normalizedTime grows by 1 a simulated second
    /// since the object was enabled or a parameter last changed. The start may set onChanged: it
    /// stands for the animator controller.
    /// </summary>
    public class Animator : Behaviour {
        internal readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        internal Action<Animator, string> onChanged;
        float since;

        public bool GetBool(string name) {
            return parameters.TryGetValue(name, out var v) && (bool)v;
        }

        public void SetBool(string name, bool value) {
            Set(name, value);
        }

        public int GetInteger(string name) {
            return parameters.TryGetValue(name, out var v) ? (int)v : 0;
        }

        public void SetInteger(string name, int value) {
            Set(name, value);
        }

        void Set(string name, object value) {
            if (parameters.TryGetValue(name, out var old) && old.Equals(value))
                return;
            parameters[name] = value;
            since = Time.time;
            onChanged?.Invoke(this, name);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) {
            return new AnimatorStateInfo { normalizedTime = Time.time - since };
        }

        internal override void StandInEnable() {
            since = Time.time;
        }
    }
}
