/*
 * Generates one of six noise-based ambience textures sample by sample inside Unity's audio filter
 * callback, chosen by kind and scaled by gain. The callback runs on the audio thread, while
 * AmbienceMixer sets gain from the main thread. Filter memories, the clock t and the event timing
 * persist across callbacks, so the sound carries on seamlessly from one buffer to the next.
 */
using System;
using UnityEngine;

namespace Game.Presentation
{
    /// <summary>程序化环境声（没有真实音效文件时的兜底）：滤波噪声 + 慢调制，六种。
    /// 只是有层次的底噪，不装作真实录音。</summary>
    public sealed class AmbienceSynth : MonoBehaviour
    {
        public int kind;
        public int rate = 48000;
        /// <summary>
        /// Written by the mixer and read per sample on the audio thread, which is why it is
        /// volatile.
        /// </summary>
        public volatile float gain;

        System.Random rng = new();
        double t;
        /// <summary>
        /// One-pole filter memories and envelope state. Some cases reuse them for other purposes:
        /// burst holds elapsed time in case 4, and envTarget holds a pitch in Hz in case 5.
        /// </summary>
        float lp1, lp2, lp3, env, envTarget, hp;
        double nextEvent;
        float burst;

        float Noise() => (float)(rng.NextDouble() * 2 - 1);

        void OnAudioFilterRead(float[] data, int channels)
        {
            float dt = 1f / rate;
            // Steps one frame per iteration, so t advances one sample period whatever the channel
            // count. The same mono value is written to every channel.
            for (int i = 0; i < data.Length; i += channels)
            {
                float s = 0;
                float n = Noise();
                t += dt;
                switch (kind)
                {
                    case 0: // 引擎低鸣：低通噪声 + 几个缓慢脉动的低频
                        // Each line of the form lp += (x - lp) * a is a one-pole low-pass. A
                        // smaller a gives a darker sound, and two in series steepen the roll-off.
                        lp1 += (n - lp1) * 0.004f;
                        lp2 += (lp1 - lp2) * 0.01f;
                        // The sin(t * 0.7) term is in radians per second, so the hum swells and
                        // fades over roughly 9 seconds.
                        s = (float)(Math.Sin(t * 2 * Math.PI * 46) * 0.25 + Math.Sin(t * 2 * Math.PI * 92.3) * 0.1 + Math.Sin(t * 2 * Math.PI * 138.7) * 0.04)
                            * (0.85f + 0.15f * (float)Math.Sin(t * 0.7))
                            + lp2 * 6f;
                        break;
                    case 1: // 通风：滤过的风声，慢慢起伏
                        lp1 += (n - lp1) * 0.08f;
                        lp2 += (lp1 - lp2) * 0.15f;
                        s = lp2 * 1.6f * (0.8f + 0.2f * (float)Math.Sin(t * 0.37));
                        break;
                    case 2: // 舱内雨声：细密的高频噪声，一阵阵密一点
                        // Subtracting the low-passed copy from the noise leaves the high
                        // frequencies. hp is taken before lp1 updates.
                        hp = n - lp1;
                        lp1 += (n - lp1) * 0.2f;
                        if (t > nextEvent)
                        {
                            burst = 0.6f + (float)rng.NextDouble() * 0.6f;
                            // A new burst follows within 0 to 20 ms, and each one then decays by
                            // 0.993 per sample.
                            nextEvent = t + rng.NextDouble() * 0.02;
                        }
                        burst *= 0.993f;
                        s = hp * 0.35f + n * burst * 0.25f;
                        lp3 += (s - lp3) * 0.5f;
                        s = lp3;
                        break;
                    case 3: // 键盘声：一串轻的点击，偶尔停一会儿
                        if (t > nextEvent)
                        {
                            env = 1f;
                            envTarget = 0.6f + (float)rng.NextDouble() * 0.4f;
                            bool group = rng.NextDouble() < 0.08;
                            // About 8% of clicks are followed by a 1 to 3.5 s pause. Otherwise the
                            // next click comes 70 to 230 ms later.
                            nextEvent = t + (group ? 1.0 + rng.NextDouble() * 2.5 : 0.07 + rng.NextDouble() * 0.16);
                        }
                        // At 48 kHz, a decay of 0.992 per sample halves the click in roughly 86
                        // samples, which is under 2 ms.
                        env *= 0.992f;
                        hp = n - lp1;
                        lp1 += (n - lp1) * 0.3f;
                        s = hp * env * envTarget * 0.9f + (float)Math.Sin(t * 2 * Math.PI * 1800) * env * env * 0.05f;
                        break;
                    case 4: // 翻书：每隔 6～15 秒一下「沙」的翻动声
                        if (t > nextEvent)
                        {
                            env = 0.0001f;
                            envTarget = 1f;
                            nextEvent = t + 6 + rng.NextDouble() * 9;
                            burst = 0;
                        }
                        burst += dt;
                        if (envTarget > 0)
                        {
                            env = Mathf.Min(1, env + dt * 9f); // 约 0.1 s 渐入
                            if (burst > 0.18f)
                                envTarget = 0; // 0.18 s 后开始渐出
                        }
                        else
                        {
                            env *= 0.9995f;
                        }
                        lp1 += (n - lp1) * 0.35f;
                        hp = n - lp1;
                        s = hp * env * 0.55f * (0.6f + 0.4f * (float)Math.Sin(t * 2 * Math.PI * 23));
                        break;
                    case 5: // 咖啡机：音高随机的滴答声 + 低沉的沸腾底噪 + 一点 60 Hz 嗡声
                        if (t > nextEvent)
                        {
                            env = 1f;
                            nextEvent = t + 0.05 + rng.NextDouble() * 0.25;
                            envTarget = 300 + (float)rng.NextDouble() * 500; // 滴的音高
                        }
                        env *= 0.9985f;
                        lp1 += (n - lp1) * 0.03f;
                        // The tone starts 40% above its drawn pitch and glides down as env decays;
                        // for example, a 500 Hz drip begins at 700 Hz.
                        s = (float)Math.Sin(t * 2 * Math.PI * envTarget * (1 + env * 0.4)) * env * 0.25f
                            + lp1 * 1.5f + (float)Math.Sin(t * 2 * Math.PI * 60) * 0.04f;
                        break;
                }
                s *= gain;
                for (int ch = 0; ch < channels; ch++)
                    data[i + ch] = s;
            }
        }
    }
}
