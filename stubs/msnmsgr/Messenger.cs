// Stand-in for the messenger client (Messenger-LorbeVan/msnmsgr.exe), a host program that cannot be had here.
// One window that connects to the transport's NS port 127.0.0.1:1863, sends each line typed into it (with CRLF)
// and shows each line that comes back.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal class Messenger : Form
{
    private readonly ListBox lines = new ListBox { Dock = DockStyle.Fill };
    private readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };
    private NetworkStream stream;

    public Messenger()
    {
        Text = "LorbeVan Messenger";
        ClientSize = new System.Drawing.Size(420, 320);
        Controls.Add(lines);
        Controls.Add(input);
        input.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter || stream == null) return;
            byte[] bytes = Encoding.UTF8.GetBytes(input.Text + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
            input.Clear();
            e.SuppressKeyPress = true;
        };
        Shown += delegate { input.Focus(); new Thread(Receive) { IsBackground = true }.Start(); };
    }

    private void Show(string line) { BeginInvoke((Action)(() => lines.Items.Add(line))); }

    private void Receive()
    {
        try
        {
            var client = new TcpClient("127.0.0.1", 1863);
            stream = client.GetStream();
            Show("Connecté à 127.0.0.1:1863");
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                for (string line; (line = reader.ReadLine()) != null;) Show(line);
            Show("Connexion fermée");
        }
        catch (Exception e) { Show("Connexion impossible : " + e.Message); }
    }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Messenger());
    }
}
