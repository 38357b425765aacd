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

        public static Button Button(Control root, string text) =>
            root.Controls.Cast<Control>().Select(c => c as Button != null && c.Text == text ? (Button)c : Button(c, text)).FirstOrDefault(b => b != null);
    }
}
