using System;
using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Drone;

/// <summary>
/// The motor buzz of a drone: a generated loop whose volume, pitch and dullness follow thrust and
/// how far the listener is (silent past the hearing distance). While piloting with "Hear from
/// inside the drone" on, the listener is the drone itself and its own motors play at the onboard
/// volume.
/// </summary>
internal static class MotorSound
{
    private static AudioClip _clip;

    /// <summary>True while the pilot hears from the drone instead of from their body.</summary>
    public static bool Onboard => S.OnboardAudio && DroneManager.Piloting;

    public static AudioSource Setup(GameObject go, out AudioLowPassFilter lowpass)
    {
        var src = go.AddComponent<AudioSource>();
        src.clip = Clip();
        src.loop = true;
        src.volume = 0f;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 1f;
        src.maxDistance = S.AudioRange;
        src.dopplerLevel = 0.5f;
        src.playOnAwake = false;
        lowpass = go.AddComponent<AudioLowPassFilter>();
        lowpass.cutoffFrequency = 22000f;
        return src;
    }

    public static void Apply(AudioSource src, AudioLowPassFilter lowpass, Vector3 position, float thrust, bool loop)
    {
        if (src == null) return;
        thrust = Mathf.Clamp01(thrust);
        src.loop = loop;
        src.maxDistance = S.AudioRange;
        src.pitch = S.MotorPitch * (0.8f + 0.5f * thrust);
        float volume, cutoff;
        if (!S.AudioEnabled || thrust <= 0f) { volume = 0f; cutoff = 22000f; }
        else
        {
            float dist = Vector3.Distance(position, FX.Explosion.ListenerPos());
            // Onboard, the drone's own motors are heard at their own volume, close and clear.
            bool own = Onboard && dist < 1f;
            float near = own ? 1f : Mathf.Clamp01(1f - dist / S.AudioRange);
            volume = (own ? S.OnboardVolume : S.MotorVolume * near * near) * (0.35f + 0.65f * thrust);
            // Far away the buzz loses its highs before it fades out.
            cutoff = Mathf.Lerp(800f, 22000f, near);
            src.spatialBlend = own ? 0.2f : 1f;
        }
        src.volume = volume;
        if (lowpass != null) lowpass.cutoffFrequency = cutoff;
        if (volume > 0f && !src.isPlaying) src.Play();
        else if (volume <= 0f && src.isPlaying) src.Stop();
    }

    /// <summary>One second of rotor buzz: the blade-pass tone with its harmonics over a little noise.</summary>
    private static AudioClip Clip()
    {
        if (_clip != null) return _clip;
        const int rate = 22050;
        var data = new float[rate];
        var rng = new System.Random(7);
        for (int i = 0; i < rate; i++)
        {
            float t = i / (float)rate;
            float s = 0.5f * Mathf.Sin(2f * Mathf.PI * 180f * t) + 0.25f * Mathf.Sin(2f * Mathf.PI * 360f * t)
                + 0.12f * Mathf.Sin(2f * Mathf.PI * 540f * t) + 0.1f * (float)(rng.NextDouble() * 2 - 1);
            data[i] = s * 0.6f;
        }
        _clip = AudioClip.Create("Mavic motor", rate, 1, rate, false);
        _clip.SetData(data, 0);
        return _clip;
    }
}
