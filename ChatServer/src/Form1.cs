using System.Windows.Forms;

namespace ChatServer
{
    /// <summary>
    /// The server's window: the log, the connections list, and the Start and Settings buttons.
    /// Closing it saves the level and disconnects the clients.
    /// </summary>
    public class Form1 : Form
    {
        public RichTextBox richTextBox1;
        public ListBox listBox1;
        private Button button1;
        private Button button2;

        public Form1()
        {
            Text = "Chat server";
            ClientSize = new System.Drawing.Size(640, 400);

            button1 = new Button { Text = "Start", Left = 8, Top = 8, Width = 90 };
            button1.Click += (sender, e) => Program.StartServer();
            button2 = new Button { Text = "Settings", Left = 106, Top = 8, Width = 90 };
            button2.Click += (sender, e) => Program.DisplaySettings();

            richTextBox1 = new RichTextBox { Left = 8, Top = 40, Width = 400, Height = 352, ReadOnly = true };
            listBox1 = new ListBox { Left = 416, Top = 40, Width = 216, Height = 352 };

            Controls.Add(button1);
            Controls.Add(button2);
            Controls.Add(richTextBox1);
            Controls.Add(listBox1);

            FormClosed += (sender, e) => Program.Shutdown();
        }
    }
}
