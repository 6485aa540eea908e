// Replaces the Lidgren samples' helper library (SamplesCommon): its settings window, a plain
// Form that shows a peer's settings.
using System.Windows.Forms;
using Lidgren.Network;

namespace SamplesCommon
{
    public class NetPeerSettingsWindow : Form
    {
        private readonly NetPeer m_peer;
        private readonly Label m_settings = new Label { Dock = DockStyle.Fill };

        public NetPeerSettingsWindow(string title, NetPeer peer)
        {
            m_peer = peer;
            Text = title;
            ClientSize = new System.Drawing.Size(320, 100);
            Controls.Add(m_settings);
            VisibleChanged += delegate { ShowSettings(); };
        }

        private void ShowSettings()
        {
            NetPeerConfiguration config = m_peer.Configuration;
            m_settings.Text = "Application identifier: " + config.AppIdentifier + "\nPort: " + config.Port +
                "\nMaximum connections: " + config.MaximumConnections + "\nConnections: " + m_peer.Connections.Count;
        }
    }
}
