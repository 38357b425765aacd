/*
 * Helpers that let xUnit tests drive WinForms views. Run hands each test to one long-lived STA
 * thread, which installs a WindowsFormsSynchronizationContext so async continuations come back to
 * it. Pump, Await and StartSse keep that thread processing messages while they poll a condition,
 * and fail the test after about 15 seconds. The other members find controls, reach private members
 * by reflection and answer the next message box.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Brimetra.Tests
{
    /// <summary>窗体测试小工具：在测试线程上跑 WinForms 消息循环、按文字找按钮、读私有字段。</summary>
    public static class Gui
    {
        // Mono 的 WindowsFormsSynchronizationContext 只认第一个界面线程：窗体测试都排到同一个线程上跑
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

        /// <summary>
        /// This runs once, on first use of Gui. The background thread never keeps the process
        /// alive, and it runs queued tests one at a time in order.
        /// </summary>
        static Gui()
        {
            var t = new Thread(() => { foreach (var a in Queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action test)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Queue.Add(() =>
                {
                    // An exception is captured on the worker thread and rethrown on the calling
                    // thread with its original stack, so xUnit reports it as this test's failure.
                    try { UseUiThread(); test(); }
                    catch (Exception e) { error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            error?.Throw();
        }

        public static void UseUiThread()
        {
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        /// <summary>抽消息直到条件成立（最多 15 秒）。</summary>
        public static void Pump(Func<bool> cond)
        {
            // 750 rounds of 20 ms give the 15 seconds, plus the time spent in DoEvents. The
            // assertion checks the condition again, so a timeout fails the test instead of
            // returning quietly.
            for (int i = 0; i < 750 && !cond(); i++) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(cond());
        }

        /// <summary>在界面线程上等一个异步方法（抽着消息等，不会卡死续体）。</summary>
        public static T Await<T>(System.Threading.Tasks.Task<T> t) { Pump(() => t.IsCompleted); return t.Result; }

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>调用私有方法（视图内部的页面切换）。</summary>
        public static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

        /// <summary>下一个确认框（Ui.Confirm）出现时点「确定」。</summary>
        public static void ConfirmNext()
        {
            // Call this before the code that opens the box, because a modal box blocks its caller.
            // The timer ticks on the UI thread and setting DialogResult closes the box.
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
                if (box == null) return;
                t.Stop();
                box.DialogResult = DialogResult.OK;
            };
            t.Start();
        }

        /// <summary>控件树里的全部后代（先序）。</summary>
        public static System.Collections.Generic.IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static System.Collections.Generic.IEnumerable<string> Texts(Control root) => All(root).Select(c => c.Text);

        public static Button Button(Control root, string text) => All(root).OfType<Button>().FirstOrDefault(b => b.Text == text);

        /// <summary>启动 SseClient，等这一次 connect 事件（Stop 后重连要几秒）。</summary>
        public static void StartSse()
        {
            bool connected = false;
            Action<string, object> onEvent = (type, data) => { if (type == "connect") connected = true; };
            // Subscribing before Start means a connect raised during startup is not missed.
            Brimetra.Core.SseClient.Event += onEvent;
            Brimetra.Core.SseClient.SetEnabled(true, false);
            Brimetra.Core.SseClient.Start();
            Pump(() => connected);
            Brimetra.Core.SseClient.Event -= onEvent;
        }
    }
}
