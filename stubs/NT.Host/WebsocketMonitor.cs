// 替代品：宿主程序的 NT.WebsocketMonitor 程序集；websocket 服务交给 WebSocketSharp-netstandard。
using NT.Basic;
using NT.Interface;
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace NT.WebsocketMonitor
{
    /// <summary>
    /// 在 url 上监听 websocket，把每条消息的字节交给回调
    /// </summary>
    public class FleckWebsocketMonitor : IMonitor
    {
        private ILogger _logger;
        private string _url;
        private WebSocketServer _server;

        public FleckWebsocketMonitor(ILogger logger, string url)
        {
            this._logger = logger;
            this._url = url;
        }

        public void BeginListen(ReceivedMessageContent receivedMessage)
        {
            try
            {
                this._server = new WebSocketServer(this._url);
                this._server.AddWebSocketService<MessageReceiver>("/", x =>
                {
                    x.ReceivedMessage = receivedMessage;
                    x.Logger = this._logger;
                });
                this._server.Start();
            }
            catch (Exception ex)
            {
                this._logger?.WriteException(ex);
            }
        }

        public void StopListen()
        {
            try
            {
                this._server?.Stop();
            }
            catch (Exception ex)
            {
                this._logger?.WriteException(ex);
            }
        }

        private class MessageReceiver : WebSocketBehavior
        {
            public ReceivedMessageContent ReceivedMessage { get; set; }
            public ILogger Logger { get; set; }

            protected override void OnMessage(MessageEventArgs e)
            {
                this.ReceivedMessage?.Invoke(e.RawData);
            }

            protected override void OnError(ErrorEventArgs e)
            {
                this.Logger?.WriteError(e.Message);
            }
        }
    }
}
