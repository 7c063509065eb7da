/*
 * Builds a small window where a shop code is typed and saved to the program's config, and hands
 * the connection work to ConnectionRepair. Connect runs once the form has loaded, and Restart runs
 * after each save. A one-second timer copies ConnectionRepair's connection and network status into
 * two labels. ConfigSocket builds a Socket.IO client for the configured ServerUrl. When that
 * client connects, it emits "register" with the trimmed shop code and passes the first integer of
 * the answer, together with the socket that sent it, to ConnectionRepair.Acknowledge.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using SocketIOClient;
using SocketIOClient.Common.Messages;

namespace RsaStartupFix {
    public class MainForm : Form {
        private readonly TextBox TextBox_ShopCode = new TextBox();
        private readonly Label lbl_Status = new Label();
        private readonly Label lbl_Network = new Label();
        private readonly Button btn_Save = new Button();
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and can set both labels
        /// directly.
        /// </summary>
        private readonly Timer timer = new Timer();
        private SocketIO socket;
        public MainForm() {
            Text = "In đơn hàng";
            ClientSize = new Size(360, 120);
            Controls.Add(new Label { Text = "Mã shop:", Location = new Point(12, 15), AutoSize = true });
            TextBox_ShopCode.SetBounds(80, 12, 160, 23);
            btn_Save.SetBounds(250, 10, 95, 27);
            btn_Save.Text = "Lưu";
            lbl_Status.SetBounds(12, 55, 330, 23);
            lbl_Network.SetBounds(12, 85, 330, 23);
            Controls.AddRange(new Control[] { TextBox_ShopCode, btn_Save, lbl_Status, lbl_Network });
            TextBox_ShopCode.Text = ConfigurationManager.AppSettings["ShopCode"];
            btn_Save.Click += delegate { SaveShopCode(); ConnectionRepair.Restart(this); };
            timer.Interval = 1000;
            timer.Tick += delegate { lbl_Status.Text = ConnectionRepair.GetConnectionStatus(this); lbl_Network.Text = ConnectionRepair.GetNetworkStatus(this); };
            // The worker reaches the window through BeginInvoke, so it starts once the handle exists.
            Load += delegate { ConnectionRepair.Connect(this); timer.Start(); };
        }
        private void SaveShopCode() {
            // The code is kept in the program's config, so a recovery restart comes back with it.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing the key first leaves the saved entry holding only the new text, whether or
            // not the key was already there.
            config.AppSettings.Settings.Remove("ShopCode");
            config.AppSettings.Settings.Add("ShopCode", TextBox_ShopCode.Text);
            config.Save(ConfigurationSaveMode.Modified);
        }
        private void ConfigSocket() {
            // ConfigSocket runs on the UI thread, so the code is read here and not when the socket connects.
            string shopCode = TextBox_ShopCode.Text.Trim();
            SocketIO current = new SocketIO(new Uri(ConfigurationManager.AppSettings["ServerUrl"]));
            current.OnConnected += delegate {
                // The socket is captured as current rather than read from the field, so each
                // answer stays tied to the socket that registered; Acknowledge can then refuse an
                // answer that arrives after the field has been replaced.
                Func<IDataMessage, Task> ack = delegate(IDataMessage answer) { ConnectionRepair.Acknowledge(this, current, answer.GetValue<int>(0)); return Task.CompletedTask; };
                current.EmitAsync("register", new object[] { shopCode }, ack);
            };
            // The handler is attached before the field is set, and nothing here opens the
            // connection.
            socket = current;
        }
    }
}
