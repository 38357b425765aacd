// 平台后端的替身（stand-in）：真实服务端拿不到，这里用本机内存版代替，接口见 shared/api.md。
using System;
using System.Threading;

namespace Brimetra.Stub
{
    public static class Program
    {
        // 用法：Brimetra.Stub.exe [--port 5180]
        public static void Main(string[] args)
        {
            int port = 5180;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
            var server = new StubServer(port);
            server.Start();
            Console.WriteLine("七家坡替身后端已启动：" + server.BaseUrl + "（API 与图片同一地址，Ctrl+C 退出）");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
