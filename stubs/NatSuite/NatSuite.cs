// Stand-ins for the NatSuite libraries (NatMic, NatCorder, NatShare): stand-in microphones that
// hand generated samples each frame, and a recorder that writes a plain container (the recorded
// length and the samples, not a real MP4) under the data folder, then calls back from a worker
// thread as the library does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NatCorder.Clocks;
using StandIn;
using UnityEngine;

namespace NatMic {
    public interface IAudioProcessor {
        void OnSampleBuffer(float[] sampleBuffer, int sampleRate, int channelCount, long timestamp);
    }

    public interface IAudioDevice {
        bool IsRecording { get; }
        void StartRecording(int sampleRate, int channelCount, IAudioProcessor processor);
        void StopRecording();
    }

    public sealed class AudioDevice : IAudioDevice {
        readonly string name;
        IAudioProcessor processor;
        int sampleRate, channelCount;
        long sent;

        AudioDevice(string name) {
            this.name = name;
        }

        public static AudioDevice[] Devices {
            get { return Microphone.devices.Select(n => new AudioDevice(n)).ToArray(); }
        }

        public bool IsRecording {
            get { return processor != null; }
        }

        public void StartRecording(int sampleRate, int channelCount, IAudioProcessor processor) {
            this.sampleRate = sampleRate;
            this.channelCount = channelCount;
            this.processor = processor;
            Engine.Tick += Feed;
        }

        public void StopRecording() {
            Engine.Tick -= Feed;
            processor = null;
        }

        // One frame's worth of a 440 Hz tone.
        void Feed() {
            var buffer = new float[(int)(sampleRate * Time.deltaTime) * channelCount];
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = 0.2f * (float)Math.Sin(2 * Math.PI * 440 * (sent + i / channelCount) / sampleRate);
            sent += buffer.Length / channelCount;
            processor?.OnSampleBuffer(buffer, sampleRate, channelCount, (long)(Time.time * 1e9));
        }
    }
}

namespace NatCorder {
    public sealed class MP4Recorder : IDisposable {
        const string Magic = "NatCorder stand-in recording";
        static int made;
        readonly int width, height, sampleRate, channelCount;
        readonly Action<string> recordingCallback;
        readonly List<float> samples = new List<float>();
        long firstFrame = -1, lastFrame = -1;

        public MP4Recorder(int videoWidth, int videoHeight, int videoFramerate, int audioSampleRate, int audioChannelCount, Action<string> recordingCallback) {
            width = videoWidth;
            height = videoHeight;
            sampleRate = audioSampleRate;
            channelCount = audioChannelCount;
            this.recordingCallback = recordingCallback;
        }

        internal void CommitFrame(long timestamp) {
            if (firstFrame < 0)
                firstFrame = timestamp;
            lastFrame = timestamp;
        }

        /// <summary>
        /// The timestamp is ignored in this stub, so samples are kept in the order they arrive,
        /// with no gaps or alignment, whereas NatCorder places audio by its timestamps.
        /// </summary>
        public void CommitSamples(float[] sampleBuffer, long timestamp) {
            lock (samples) samples.AddRange(sampleBuffer);
        }

        public void Dispose() {
            float seconds = firstFrame < 0 ? 0f : (lastFrame - firstFrame) / 1e9f;
            var folder = Path.Combine(Application.dataPath, "recordings");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "recording_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + "_" + ++made + ".mp4");
            using (var writer = new BinaryWriter(File.Create(path))) {
                writer.Write(Magic);
                writer.Write(seconds);
                writer.Write(width);
                writer.Write(height);
                writer.Write(sampleRate);
                writer.Write(channelCount);
                lock (samples) {
                    writer.Write(samples.Count);
                    foreach (var s in samples)
                        writer.Write(s);
                }
            }
            Engine.Background(() => {
                recordingCallback(path);
                return path;
            });
        }

        /// <summary>The length of a stand-in recording, or null for any other file.</summary>
        internal static float? RecordedSeconds(string path) {
            try {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                    return reader.ReadString() == Magic ? reader.ReadSingle() : (float?)null;
            } catch (Exception) {
                return null;
            }
        }
    }
}

namespace NatCorder.Clocks {
    public interface IClock {
        long Timestamp { get; }
    }

    /// <summary>Nanoseconds of simulated time since the clock was made.</summary>
    public sealed class RealtimeClock : IClock {
        readonly float start = Time.time;

        public long Timestamp {
            get { return (long)((Time.time - start) * 1e9); }
        }
    }
}

namespace NatCorder.Inputs {
    /// <summary>Commits a frame to the recorder each engine frame until disposed.</summary>
    public sealed class CameraInput : IDisposable {
        readonly MP4Recorder recorder;
        readonly IClock clock;

        /// <summary>
        /// The cameras are ignored in this stub: each tick commits only a clock timestamp and no
        /// rendered pixels, whereas NatCorder's CameraInput renders the cameras into each frame it
        /// commits.
        /// </summary>
        public CameraInput(MP4Recorder recorder, IClock clock, params Camera[] cameras) {
            this.recorder = recorder;
            this.clock = clock;
            Engine.Tick += Commit;
        }

        void Commit() {
            recorder.CommitFrame(clock.Timestamp);
        }

        public void Dispose() {
            Engine.Tick -= Commit;
        }
    }

    // AppManager declares fields of this type and never makes one.
    public sealed class AudioInput {
    }
}

namespace NatShareU {
    public static class NatShare {
        /// <summary>
        /// Nothing is shared in this stub: a line goes to the console and the callback runs at
        /// once, whereas NatShare hands the image to the platform's share sheet.
        /// </summary>
        public static void Share(Texture2D image, Action callback) {
            Console.WriteLine("shared: image " + image.width + "x" + image.height);
            callback?.Invoke();
        }

        /// <summary>
        /// Both arguments are ignored and a blank 16 by 16 texture comes back, whereas NatShare
        /// reads the video's frame at the given time.
        /// </summary>
        public static Texture2D GetThumbnail(string videoPath, float time) {
            return new Texture2D(16, 16);
        }
    }
}
