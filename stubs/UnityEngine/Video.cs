// Stand-in for UnityEngine.Video: a VideoPlayer that prepares on a later frame, advances its frame
// with simulated time and raises loopPointReached at the end. No picture or sound is decoded.
using System.IO;
using NatCorder;
using StandIn;

namespace UnityEngine.Video {
    public class VideoClip : Object {
        public ulong frameCount { get; internal set; }
        public double frameRate { get; internal set; }
    }

    public class VideoPlayer : Behaviour {
        // A url that is not a stand-in recording plays for this long.
        public const float UrlSeconds = 30f;
        const double UrlFrameRate = 30;

        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public RenderTexture targetTexture;
        public bool isPlaying { get; private set; }
        public long frame { get; private set; }
        public ulong frameCount { get; private set; }
        VideoClip _clip;
        string _url;
        bool fromUrl, preparing, prepared, ticking;
        int prepareFrame;
        double rate;
        float playStart;

        public VideoClip clip {
            get { return _clip; }
            set { _clip = value; fromUrl = false; prepared = false; }
        }

        public string url {
            get { return _url; }
            set { _url = value; fromUrl = true; prepared = false; }
        }

        public void Prepare() {
            if (fromUrl) {
                if (!File.Exists(_url)) {
                    Debug.LogError("VideoPlayer cannot play url: " + _url);
                    return;
                }
                rate = UrlFrameRate;
                frameCount = (ulong)((MP4Recorder.RecordedSeconds(_url) ?? UrlSeconds) * rate);
            } else {
                if (_clip == null)
                    return;
                rate = _clip.frameRate;
                frameCount = _clip.frameCount;
            }
            preparing = true;
            prepareFrame = Engine.Frame;
            if (!ticking) {
                ticking = true;
                Engine.Tick += Advance;
            }
        }

        public void Play() {
            if (!prepared && !preparing)
                Prepare();
            // Play always restarts from frame 0 here, while Unity's Play resumes a paused video
            // from its current frame.
            isPlaying = true;
            frame = 0;
            playStart = Time.time;
        }

        public void Stop() {
            isPlaying = false;
            preparing = false;
            prepared = false;
            frame = 0;
        }

        /// <summary>
        /// The empty body routes no audio, unlike Unity, which sends the chosen audio track to the
        /// given AudioSource.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) {
        }

        void Advance() {
            if (preparing && Engine.Frame > prepareFrame) {
                preparing = false;
                prepared = true;
                prepareCompleted?.Invoke(this);
            }
            if (isPlaying && prepared) {
                frame = (long)((Time.time - playStart) * rate);
                if (frame >= (long)frameCount) {
                    frame = (long)frameCount;
                    isPlaying = false;
                    loopPointReached?.Invoke(this);
                }
            }
        }
    }
}
