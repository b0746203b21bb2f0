// 替代品：心电贴。连接插件的 websocket，把 JSON-lines 文件的每一非空行作为一条文本消息发出。
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EcgDevice
{
    public static class Program
    {
        /// <summary>
        /// EcgDevice &lt;ws url&gt; &lt;file&gt; [pause ms]
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: EcgDevice <ws url> <file> [pause ms]");
                return 2;
            }
            var pause = args.Length > 2 ? int.Parse(args[2]) : 250;
            using (var socket = new ClientWebSocket())
            {
                try
                {
                    await socket.ConnectAsync(new Uri(args[0]), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("connect {0} failed: {1}", args[0], ex.Message);
                    return 1;
                }
                foreach (var line in File.ReadLines(args[1]))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    var message = Encoding.UTF8.GetBytes(line);
                    await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
                    Console.WriteLine("sent {0} bytes", message.Length);
                    await Task.Delay(pause);
                }
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
            }
            return 0;
        }
    }
}
