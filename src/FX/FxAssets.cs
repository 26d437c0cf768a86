/*
 * Loads effect textures and WAV sounds embedded in the mod assembly, caches them by name, and
 * turns them into positioned audio sources and particle materials. Texture and Clip follow the
 * same path: read bytes through ReadResource, decode them, then store the result, including a
 * failure, so later calls skip the work. Preload walks fixed lists of names once, paying the
 * decoding cost before any effect needs the assets. The play helpers create a throwaway GameObject
 * for each sound and schedule its destruction from the clip length. The material builders return
 * null when the shader they need is absent, and callers must handle that null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MavicDrone.FX
{
    internal static class FxAssets
    {
        /// <summary>
        /// Both caches are keyed by resource name without its extension. A texture that failed to
        /// load is stored as the soft circle and a failed clip is stored as null, so neither
        /// failure is retried.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        private static Texture2D _soft;
        /// <summary>
        /// Once _glowLooked is set, the shader search never runs again. In a level with no matching
        /// shader, _glow simply stays null.
        /// </summary>
        private static Shader _glow;
        private static bool _glowLooked;

        // Effect assets are embedded resources of the mod DLL.
        internal static byte[] ReadResource(string name)
        {
            // Resource names carry the "MavicData." prefix. A missing resource yields a null
            // stream, and the method then returns null instead of throwing.
            using (var s = typeof(FxAssets).Assembly.GetManifestResourceStream("MavicData." + name))
            {
                if (s == null) return null;
                var d = new byte[s.Length];
                int off = 0;
                // Stream.Read may return fewer bytes than requested. The loop therefore keeps
                // reading until the buffer is full or Read reports nothing more.
                while (off < d.Length)
                {
                    int n = s.Read(d, off, d.Length - off);
                    if (n <= 0) break;
                    off += n;
                }
                return d;
            }
        }

        // Loads and compresses the effect textures and clips once, up front.
        public static void Preload()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var nm in new[] { "FX_SmokeSheet", "FX_FireSheet", "FX_FireballSheet", "FX_Flash", "FX_Spark", "FX_Debris", "FX_Dust" })
            {
                // Failures are swallowed here because Texture and Clip already log and cache their
                // own outcome; one bad asset does not stop the rest of the list from loading.
                try { Texture(nm); } catch { }
            }
            foreach (var nm in new[] { "SND_Explosion", "SND_ExplosionClose", "SND_Close1", "SND_Close2", "SND_Fire", "SND_Hit" })
            {
                try { Clip(nm); } catch { }
            }
            try { SmokeLook.Texture(SmokeLook.Style); } catch { }
            Log.Msg($"Effects preloaded in {sw.ElapsedMilliseconds} ms.");
        }

        public static Texture2D Texture(string name)
        {
            // The t != null test uses Unity's object equality, so a cached texture that has since
            // been destroyed is loaded again rather than returned.
            if (_tex.TryGetValue(name, out var t) && t != null) return t;
            t = null;
            try
            {
                var bytes = ReadResource(name + ".png");
                if (bytes != null)
                {
                    // The 2x2 size is a placeholder that LoadImage replaces with the PNG's real
                    // size. Mipmaps are enabled, and the final false keeps the data treated as
                    // sRGB colour.
                    t = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "Mavic " + name };
                    t.wrapMode = TextureWrapMode.Clamp;
                    t.filterMode = FilterMode.Trilinear;
                    t.anisoLevel = 2;
                    if (!ImageConversion.LoadImage(t, bytes, false))
                    {
                        Log.Warn("Could not decode " + name);
                        t = null;
                    }
                    else
                    {
                        // block compression needs sizes that are multiples of 4
                        if ((t.width % 4) == 0 && (t.height % 4) == 0)
                        {
                            // A 130x128 image, for example, skips this step. Compress(true)
                            // requests high quality, and if it throws the texture is simply left
                            // uncompressed.
                            try { t.Compress(true); }
                            catch (Exception ce) { Log.Debug("Compress " + name + ": " + ce.Message); }
                        }
                        // Passing makeNoLongerReadable as true uploads the texture and releases
                        // the CPU-side copy, after which scripts can no longer read its pixels;
                        // mipmaps are not recalculated here.
                        t.Apply(false, true);
                        // Without DontUnloadUnusedAsset, an unused-asset cleanup could destroy a
                        // texture the cache still holds.
                        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                }
                else Log.Warn("Missing embedded effect texture " + name);
            }
            catch (Exception e)
            {
                Log.Warn("Effect texture " + name + ": " + e.Message);
                t = null;
            }
            // Every failure falls back to the shared soft circle, so Texture always returns a
            // texture.
            if (t == null) t = SoftCircle();
            _tex[name] = t;
            return t;
        }

        public static Texture2D SoftCircle()
        {
            // Built on the first call and reused after that; it is also the fallback for any
            // texture that fails to load.
            if (_soft != null) return _soft;
            var px = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(64 * 64);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The u and v values map pixel centres onto -1..1, and alpha is the squared
                    // falloff (1 - distance)². A pixel at distance 0.5 gets 0.25, which is byte
                    // 63. The corners lie beyond distance 1 and are fully transparent, so the
                    // result is a white disc that fades out towards its edge.
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * a * 255f));
                }
            _soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "Mavic Soft" };
            _soft.SetPixels32(px);
            _soft.Apply(false, false);
            _soft.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _soft;
        }

        public static AudioClip Clip(string name)
        {
            // A cached null also returns here, so a clip that failed once is never read again.
            if (_clips.TryGetValue(name, out var c)) return c;
            c = null;
            try
            {
                var bytes = ReadResource(name + ".wav");
                if (bytes != null) c = LoadWav(bytes, name);
            }
            catch (Exception e) { Log.Warn("Could not load " + name + ".wav: " + e.Message); }
            _clips[name] = c;
            return c;
        }

        // The close-range crack to play, by setting; null when it is switched off.
        public static string CloseCrack()
        {
            switch (Settings.S.CloseSound.Value)
            {
                case Settings.CloseBlastSound.Off:
                    return null;
                case Settings.CloseBlastSound.Recording1:
                    return "SND_Close1";
                case Settings.CloseBlastSound.Recording2:
                    return "SND_Close2";
                case Settings.CloseBlastSound.KVN:
                    return "SND_ExplosionClose";
                default:
                    // Any setting not matched above picks at random. Values under 0.4 give Close1,
                    // values from 0.4 to 0.8 give Close2, and the rest give the close explosion, a
                    // split of 40/40/20.
                    float r = UnityEngine.Random.value;
                    return r < 0.4f ? "SND_Close1" : r < 0.8f ? "SND_Close2" : "SND_ExplosionClose";
            }
        }

        private static AudioClip LoadWav(byte[] b, string name)
        {
            // A file needs at least 44 bytes plus the RIFF and WAVE tags at offsets 0 and 8.
            // Anything else throws, and Clip then logs the error and caches null.
            if (b.Length < 44 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF"
                || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new System.IO.InvalidDataException("not a WAV file");
            // These defaults apply when no fmt chunk appears before the data chunk: mono, 44100
            // Hz, 16-bit.
            int channels = 1, rate = 44100, bits = 16, dataOff = -1, dataLen = 0;
            // Chunk walking starts after the 12-byte RIFF header. Each chunk begins with a 4-byte
            // id followed by a 4-byte length.
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int len = System.BitConverter.ToInt32(b, p + 4);
                // The fmt chunk body starts at p+8, and channels, sample rate and bits per sample
                // sit at offsets 2, 4 and 14 within that body.
                if (id == "fmt ") { channels = System.BitConverter.ToInt16(b, p + 10); rate = System.BitConverter.ToInt32(b, p + 12); bits = System.BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") { dataOff = p + 8; dataLen = System.Math.Min(len, b.Length - dataOff); break; }
                // An odd-length chunk is followed by one pad byte, which len & 1 adds. A 13-byte
                // chunk, for example, advances p by 8+13+1 = 22.
                p += 8 + len + (len & 1);
            }
            if (dataOff < 0 || bits != 16) throw new System.IO.InvalidDataException("needs 16-bit PCM data");
            // Here n counts samples across all channels. Dividing each signed 16-bit value by
            // 32768 maps it into the range -1 to just under 1.
            int n = dataLen / 2;
            var data = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(n);
            for (int i = 0; i < n; i++) data[i] = System.BitConverter.ToInt16(b, dataOff + i * 2) / 32768f;
            // AudioClip.Create takes frames per channel, so the interleaved sample count is
            // divided by the channel count. One second of stereo at 44100 Hz is 176400 bytes,
            // which is 88200 samples or 44100 frames. The Max(1, ...) guards against a header that
            // reports 0 channels.
            var clip = AudioClip.Create("Mavic " + name, n / System.Math.Max(1, channels), channels, rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        public static AudioSource PlayAt(string clipName, Vector3 pos, float volume, float minDist, float maxDist, bool loop = false, float pitch = 1f)
        {
            var clip = Clip(clipName);
            // Returns null when the clip is missing or failed to load.
            return clip == null ? null : PlayClipAt(clip, pos, volume, minDist, maxDist, loop, pitch);
        }

        // A positioned 3D one-shot (or loop) on its own object; one-shots remove themselves.
        public static AudioSource PlayClipAt(AudioClip clip, Vector3 pos, float volume, float minDist, float maxDist, bool loop = false, float pitch = 1f)
        {
            // Nothing is created when there is no clip, when volume is zero or below, or when
            // audio is switched off in settings; the method returns null in each case.
            if (clip == null || volume <= 0f) return null;
            if (!Settings.S.AudioEnabled) return null;

            var go = new GameObject("Mavic Sound " + clip.name);
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = loop;
            src.volume = Mathf.Clamp01(volume);
            src.pitch = pitch;
            // The sound is fully 3D with linear rolloff, playing at full volume up to minDist and
            // falling silent at maxDist. Doppler is turned off.
            src.spatialBlend = 1f;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.dopplerLevel = 0f;
            src.priority = 32;
            src.Play();
            // A one-shot is destroyed after its playing time at this pitch plus 0.2 s, with pitch
            // floored at 0.1 for the division; a 3 s clip at pitch 0.5 lives for 6.2 s. Looping
            // sources are never destroyed here, so the caller owns them.
            if (!loop) UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
            return src;
        }

        // A distant sound: optional delay and a low-pass cutoff for the distance.
        public static AudioSource PlayFar(string clipName, Vector3 pos, float volume, float delay, float cutoff, float pitch = 1f)
        {
            // A null or empty name, or a volume at or below 0.002, returns null, which lets
            // callers pass the null from CloseCrack straight through.
            if (string.IsNullOrEmpty(clipName)) return null;
            var c = Clip(clipName);
            if (c == null || volume <= 0.002f || !Settings.S.AudioEnabled) return null;
            var go = new GameObject("Mavic Sound " + clipName);
            go.transform.position = pos;
            var s = go.AddComponent<AudioSource>();
            s.clip = c; s.loop = false; s.volume = Mathf.Clamp01(volume); s.pitch = pitch;
            s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Linear;
            // With maxDistance at 100000, linear rolloff barely lowers the volume at game
            // distances, so loudness is left to the volume argument. Priority 16 ranks above the
            // 32 used by PlayClipAt when voices run short.
            s.minDistance = 1f; s.maxDistance = 100000f; s.dopplerLevel = 0f;
            s.spread = 40f;
            s.priority = 16;
            // While Drone.MotorSound.Onboard is set, the blend drops to 0.15, so the sound is
            // heard mostly in 2D rather than placed in the world.
            if (Drone.MotorSound.Onboard)
                s.spatialBlend = 0.15f;
            // A cutoff of 21000 Hz or more adds no filter at all. If adding the filter throws, the
            // error is ignored and the sound plays unfiltered.
            if (cutoff < 21000f)
            {
                try
                {
                    var f = go.AddComponent<AudioLowPassFilter>();
                    f.cutoffFrequency = cutoff;
                    f.lowpassResonanceQ = 1f;                            // no peak at the cutoff
                }
                catch { }
            }
            if (delay > 0.01f) s.PlayDelayed(delay); else s.Play();
            // The lifetime includes the delay: a 2 s delay with a 4 s clip at pitch 1 keeps the
            // object alive for 6.3 s.
            UnityEngine.Object.Destroy(go, delay + c.length / Mathf.Max(0.1f, pitch) + 0.3f);
            return s;
        }

        public static Material GlowMaterial(Texture tex, int queue)
        {
            // The shader search runs only once, and its result, including a failure to find one,
            // is logged and reused from then on.
            if (!_glowLooked)
            {
                _glowLooked = true;
                _glow = Materials.FindShader(new[] {
                    "Legacy Shaders/Particles/Additive",
                    "Particles/Additive",
                    "Mobile/Particles/Additive",
                    "Legacy Shaders/Particles/Additive (Soft)" });
                Log.Msg("Fire shader: " + (_glow != null ? _glow.name : "blended (no additive particle shader in this level)"));
            }
            // Null means either no additive shader exists in this level or creating the material
            // failed; in both cases the caller gets no glow material.
            if (_glow == null) return null;
            try
            {
                var m = new Material(_glow);
                m.name = "BWS FX glow " + (tex != null ? tex.name : "plain");
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.62f, 0.62f, 0.62f, 0.5f));
                m.renderQueue = queue;
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return m;
            }
            catch { return null; }
        }

        public static Material WorldMaterial(Texture tex, int queue = 3000)
        {
            // Like GlowMaterial, this returns null when the overlay shader is unavailable.
            var shader = Materials.OverlayShader;
            if (shader == null) return null;
            var m = new Material(shader);
            m.name = "Mavic FX " + (tex != null ? tex.name : "plain");
            // Each texture property is set only where the shader has it, which covers shaders that
            // use either _BaseMap or _MainTex.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            Materials.SetColor(m, Color.white);
            // LessEqual makes the overlay shader depth-test like world geometry.
            m.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            // The default queue of 3000 is the start of Unity's transparent range.
            m.renderQueue = queue;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }
    }
}
