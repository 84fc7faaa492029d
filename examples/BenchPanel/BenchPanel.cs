// Example: a bench panel on GrayForm that sets the board's frequency, power and RF output and
// reads them back; given a VISA resource, it shows a power meter's reading at that frequency.
using System;
using System.Drawing;
using System.Windows.Forms;
using evdeNex;
using RalvaVex;
using RalvaVex.Forms;
using RalvaVex.wsControls;

class BenchPanel : GrayForm
{
    readonly Usb3Device board = new Usb3Device();
    /// <summary>
    /// Null unless a VISA resource is given as the first argument, in which case ReadBack skips the
    /// meter.
    /// </summary>
    readonly viPM meter;
    /// <summary>
    /// Frequency in Hz, from 10 MHz to 6 GHz, starting at 1 GHz.
    /// </summary>
    readonly NumberBox frequency = new NumberBox { Location = new Point(10, 36), NumberMax = 6000000000, NumberMin = 10000000, Number = 1000000000 };
    /// <summary>
    /// Power in dBm with two decimals, sent to the board in hundredths, so -10 becomes -1000.
    /// </summary>
    readonly NumberBox power = new NumberBox { Location = new Point(10, 70), DecimalPlaces = 2, NumberMax = 20, NumberMin = -120, Number = -10 };
    readonly wsRoundButton rf = new wsRoundButton { Location = new Point(200, 40), Size = new Size(50, 50), Lab = "RF" };
    readonly wsDarkLabel state = new wsDarkLabel { Location = new Point(10, 104), Size = new Size(340, 22) };
    readonly wsDarkLabel reading = new wsDarkLabel { Location = new Point(10, 128), Size = new Size(340, 22), Text = "No power meter" };

    BenchPanel(string[] args)
    {
        Text = "Bench panel";
        ClientSize = new Size(360, 160);
        Controls.AddRange(new Control[] { frequency, power, rf, state, reading });
        // The checks run in order and stop at the first failure: no board, no handle or a failed
        // open ends the process with code 1 before the form is shown.
        if (board.GetConnectedDevices() < 1 || !board.GetHandelFromIndex(0) || !board.Open(true))
            Environment.Exit(1);
        if (args.Length > 0)
        {
            meter = new viPM { ConnectionString = args[0] };
            if (meter.Open() < 0)
                reading.Text = "No power meter at " + args[0];
        }
        frequency.NumberChanged += (s, e) => { board.SetFrequency((ulong)frequency.Number); ReadBack(); };
        power.NumberChanged += (s, e) => { board.SetPower((int)(power.Number * 100)); ReadBack(); };
        // OUTPUT is flipped first so that SetOutput sends the new state.
        rf.Click += (s, e) => { board.OUTPUT = !board.OUTPUT; board.SetOutput(); ReadBack(); };
        // Pushes the controls' starting values so the board and the first read-back match the
        // form.
        board.SetFrequency((ulong)frequency.Number);
        board.SetPower((int)(power.Number * 100));
        board.SetOutput();
        ReadBack();
    }

    void ReadBack()
    {
        ulong f;
        int p;
        bool on, mod, ext;
        // If any query fails, the label keeps its previous text.
        if (board.QueryFrequecy(out f) && board.QueryPower(out p) && board.QueryState(out on, out mod, out ext))
            state.Text = string.Format("{0:N0} Hz  {1:F2} dBm  RF {2}", f, p / 100.0, on ? "on" : "off");
        decimal dbm;
        // The meter gets the frequency divided by 1000000, so 1000000000 Hz is sent as 1000; a
        // failed call leaves the reading unchanged.
        if (meter != null && meter.SetFrequency(frequency.Number / 1000000) >= 0 && meter.GetPower(out dbm) >= 0)
            reading.Text = "Power meter: " + dbm + " dBm";
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.Run(new BenchPanel(args));
    }
}
