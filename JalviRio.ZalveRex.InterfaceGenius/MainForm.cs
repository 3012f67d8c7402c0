/*
 * A Windows Forms window that creates a Device and attaches one refresh handler to nine of its
 * change events. It connects only once the form is shown and disconnects when the form closes.
 * ShowState rewrites the whole status label from the device's current properties, so every event
 * redraws all of it, whatever changed. The buttons forward to SwitchRX, SwitchProfile and Restart.
 * Restart reads the port and baud from the text boxes at click time, not from the constructor
 * arguments.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using JalviRio.ZalveRex.InterfaceGenius.Classes;

namespace JalviRio.ZalveRex.InterfaceGenius
{
    /// <summary>
    /// Shows the box's state, refreshed on each of the device's events, with its controls.
    /// </summary>
    class MainForm : Form
    {
        readonly Device device;
        readonly Label state = new Label { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };
        readonly TextBox portName = new TextBox();
        readonly TextBox baudRate = new TextBox();

        public MainForm(string port, int baud)
        {
            Text = "Interface Genius";
            Size = new Size(560, 420);
            device = new Device(this, port, baud);
            portName.Text = port;
            baudRate.Text = baud.ToString();

            var controls = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70 };
            // With C# 5 or later, each iteration's mode is a separate variable. The four buttons
            // therefore send "1", "2", "1S" and "2S".
            foreach (var mode in new[] { "1", "2", "1S", "2S" })
                controls.Controls.Add(NewButton("RX " + mode, () => device.SwitchRX(mode)));
            controls.Controls.Add(NewButton("Profile", device.SwitchProfile));
            controls.Controls.Add(portName);
            controls.Controls.Add(baudRate);
            // int.Parse runs inside the click, so a non-numeric baud box throws FormatException
            // from the handler rather than at startup.
            controls.Controls.Add(NewButton("Restart", () => device.Restart(portName.Text, int.Parse(baudRate.Text))));
            Controls.Add(state);
            Controls.Add(controls);

            EventHandler refresh = (sender, e) => ShowState();
            device.OnConnectedChanged += refresh;
            device.OnConfigurationLoaded += refresh;
            device.OnCW_WPMChanged += refresh;
            device.OnRXChanged += refresh;
            device.OnTXChanged += refresh;
            device.OnPTTChanged += refresh;
            device.OnProfileChanged += refresh;
            device.OnFreqChanged += refresh;
            device.OnModeChanged += refresh;
            // Connect waits for Shown, when the window handle exists, so that device events
            // reaching ShowState can be marshalled with BeginInvoke; the label is filled once
            // first.
            Shown += (sender, e) =>
            {
                ShowState();
                device.Connect();
            };
            FormClosing += (sender, e) => device.Disconnect();
        }
        static Button NewButton(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, e) => click();
            return button;
        }
        static string Address(IPAddress address)
        {
            // A null address is shown as "-" instead of being formatted.
            return address == null ? "-" : Helper.FormatAddress(address);
        }
        void ShowState()
        {
            // On a non-UI thread, BeginInvoke queues the redraw on the UI thread without waiting;
            // that call re-enters with InvokeRequired false and sets the text.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ShowState));
                return;
            }
            // A null RadioParameters is replaced by a new default instance, so the two radio lines
            // still print, using that instance's property values.
            var radios = device.RadioParameters ?? new RadioParameters();
            state.Text = string.Join(Environment.NewLine,
                string.Format("Connected: {0}   Port: {1}", device.Connected, device.PortName),
                string.Format("RX1: {0}   RX2: {1}   RX_Invert: {2}   TX: {3}   PTT: {4}", device.RX1, device.RX2, device.RX_Invert, device.TX, device.PTT),
                string.Format("Profile: {0}   Mode: {1}   PTT delay: {2}", device.Profile, device.Mode, device.PTTDelay),
                string.Format("Keyer speed 1: {0}   Keyer speed 2: {1}", device.WK1, device.WK2),
                string.Format("Radio 1 frequency: {0}   Radio 2 frequency: {1}", device.Radio1Freq, device.Radio2Freq),
                string.Format("Local IP: {0}   Mask: {1}   Remote IP: {2}", Address(device.Local_IP), Address(device.Local_Mask), Address(device.Remote_IP)),
                string.Format("Control port: {0}   Stream port: {1}", device.ControlPort, device.StreamPort),
                string.Format("Radio 1: {0} baud, handshake {1}, type {2}", radios.Radio1_Baud, radios.Radio1_HS, radios.Radio1_Type),
                string.Format("Radio 2: {0} baud, handshake {1}, type {2}", radios.Radio2_Baud, radios.Radio2_HS, radios.Radio2_Type));
        }
    }
}
