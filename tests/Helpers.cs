using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// Closes each message box that opens on this thread while it lives, and keeps its text.
sealed class MessageBoxes : IDisposable
{
    readonly Timer timer = new Timer { Interval = 50 };
    public readonly List<string> Texts = new List<string>();

    public MessageBoxes()
    {
        timer.Tick += (s, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
            {
                Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                box.Close();
            }
        };
        timer.Start();
    }

    public void Dispose()
    {
        timer.Dispose();
    }
}

static class Progress
{
    // Runs a job the way a program's BackgroundWorker does, and gives the progress it reported.
    public static List<int> Of(Func<BackgroundWorker, bool> job, out bool result)
    {
        BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
        List<int> progress = new List<int>();
        worker.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);
        result = job(worker);
        return progress;
    }
}

// Runs this thread under a culture that writes decimals with a comma while it lives.
sealed class CommaCulture : IDisposable
{
    readonly CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;

    public CommaCulture()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
    }

    public void Dispose()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
    }
}
