/*
 * Turns a new-message text into an alert if a switch stored in LocalStore allows it (default on).
 * It plays a system sound while the UI has set InConversation, and speaks the text otherwise. Any
 * failure, including a host without speech support, is logged and swallowed.
 */
using System;
using System.Media;
using System.Runtime.CompilerServices;

namespace Brimetra.Core
{
    /// <summary>新消息提醒：正在会话里响一声系统提示音，不在会话里则朗读（宿主有语音时）。开关存本地。</summary>
    public static class Notifier
    {
        private const string PrefKey = "notify_voice";

        public static bool Enabled => LocalStore.GetBool(PrefKey, true);

        /// <summary>消息中心/聊天窗正打开着某个会话。</summary>
        public static bool InConversation { get; set; }

        public static void SetEnabled(bool v) => LocalStore.Set(PrefKey, v);

        public static void Notify(string text)
        {
            if (!Enabled) return;
            try
            {
                if (InConversation) SystemSounds.Asterisk.Play();
                else Speak("新消息：" + text);
            }
            catch (Exception e) { Log.Warn("消息提醒失败：" + e.Message); }
        }

        // 单独成方法：没有 System.Speech 的宿主在这里抛出，由调用方吞掉
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Speak(string text)
        {
            var s = new System.Speech.Synthesis.SpeechSynthesizer();
            // The synthesizer is disposed only when speaking completes, because SpeakAsync returns
            // at once.
            s.SpeakCompleted += (o, e) => s.Dispose();
            s.SpeakAsync(text);
        }
    }
}
