using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SA01 {
    public partial class WSTest : Window {
        WebServer ws;
        public WSTest() {
            InitializeComponent();
        }

        private void Btn_Click(object sender, RoutedEventArgs e) {
            // One server serves every click: a second one could not bind port 80 again.
            if(ws == null) { ws = new WebServer(); }
            // Sends 10000 frames of 1000 values in [100, 200) every 20 ms, about 50 per second for
            // roughly 200 s. Random.Shared serves the threads of several clicks at once.
            Thread Thr = new Thread(() => {
                for(int i = 0; i < 10000; i++) {
                    int[] arr = Enumerable.Repeat(1, 1000).Select((a) => (int) (100 + 100 * Random.Shared.NextDouble())).ToArray();
                    // Serialized as {"Category":"ChartData","Data":[...]}. Frames are dropped
                    // until a client connects.
                    ws.Send(new ChartMessage<int[]>("ChartData", arr));
                    Thread.Sleep(20);
                }

            }) { IsBackground = true };
            Thr.Start();
        }
        public class ChartMessage<T> {
            public string Category;
            public T Data;
            public ChartMessage(string category, T data) {
                this.Category = category;
                this.Data = data;
            }
        }
    }
}
