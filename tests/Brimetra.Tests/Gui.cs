using System;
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

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static Button Button(Control root, string text) =>
            root.Controls.Cast<Control>().Select(c => c as Button != null && c.Text == text ? (Button)c : Button(c, text)).FirstOrDefault(b => b != null);
    }
}
