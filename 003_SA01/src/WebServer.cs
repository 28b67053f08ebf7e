/*
 * Runs a WebSocket server on port 80 with a single "/FFT" service. Incoming text frames are queued
 * as strings, and Peek and Receive read them back as JSON-deserialized objects. Outgoing messages
 * go through the SendData delegate, which each new session's factory call replaces with its own
 * send method, so sending reaches only the most recently opened session. If starting the server
 * throws, the error is caught and SendData stays null, and Send then does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Xml.Serialization;
using WebSocketSharp;
using WebSocketSharp.Server;
using SOLRIZO.UI.Tools;

namespace SA01 {
    public class WebMessage {
        public string Category {
            get;
            set;
        }

        public WebMessage() {
        }
    }

    public class WebMessage<T> {
        public string Category {
            get;
            set;
        }

        public T Data {
            get;
            set;
        }

        public WebMessage() {
        }
    }

    public class WebServer {
        public delegate void OnReceiveEventHandler(string Data);
        public event OnReceiveEventHandler OnReceive;

        /// <summary>
        /// Returns the head of the queue deserialized without removing it, or null when the queue
        /// is empty.
        /// </summary>
        public T Peek<T>() where T : class {
            string res;
            if(receiveQueue.TryPeek(out res)) {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(res);
            } else {
                return default(T);
            }
        }

        public bool ReceiveData(string Data) {
            receiveQueue.Enqueue(Data);
            return true;
        }

        public T Receive<T>() {
            string Data;
            receiveQueue.TryDequeue(out Data);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Data);
        }

        public void Send(object msg) {
            // Serializes with Newtonsoft.Json; the bool from SendData, which is false for a
            // session that is not open, is discarded.
            SendData?.Invoke(Newtonsoft.Json.JsonConvert.SerializeObject(msg));
        }

        public void Send(string msg) {
            SendData?.Invoke(msg);
        }

        private WebSocketServer srvs;
        [XmlIgnore]
        private ConcurrentQueue<string> sendQueue = new ConcurrentQueue<string>();
        [XmlIgnore]
        private ConcurrentQueue<string> receiveQueue = new ConcurrentQueue<string>();
        public Func<string, bool> SendData;

        public WebServer() {
            try {
                if(srvs != null) { return; }
                srvs = new WebSocketServer(80);
                // The factory runs once for each new connection, hooking that session's input to
                // the queue.
                srvs.AddWebSocketService<WSIO>("/FFT", () => {
                    WSIO wsio = new WSIO();
                    wsio.ReceiveData += ReceiveData;
                    // Overwrites any earlier session's sender, so only the newest connection
                    // receives sends.
                    SendData = wsio.SendData;
                    return wsio;
                });
                srvs.Start();
            } catch(Exception e) {

            }
        }

        public class WSIO : WebSocketBehavior {
            public Func<string, bool> ReceiveData;

            protected override void OnMessage(MessageEventArgs e) {
                base.OnMessage(e);
                ReceiveData?.Invoke(e.Data);
            }

            public bool SendData(string Data) {
                // Returns false rather than sending while the session is connecting, closing or
                // closed.
                if(this.State != WebSocketState.Open) { return false; }
                Send(Data);
                return true;
            }
        }
    }
}
