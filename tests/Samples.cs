/*
 * Helpers shared by the tests: sample files read from a data folder beside the test assembly, the
 * context deserialized from context.xml, and ways to find and drive WinForms windows through
 * Application.OpenForms. The assembly attribute turns off parallel test runs, since these helpers
 * use process-wide state (the open-form list and Console.Out) that concurrent tests would mix up.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using MinoTia.DocumentManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The sample files of examples/data, and ways to work the windows the jobs open.</summary>
static class Samples
{
    public static string Text(string name)
    {
        // The path is built from the assembly's base directory, so it does not depend on the
        // working directory the runner starts in.
        return System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));
    }

    public static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }

    public static DMContext Context()
    {
        using (StringReader reader = new StringReader(Text("context.xml")))
            return (DMContext)new XmlSerializer(typeof(DMContext)).Deserialize(reader);
    }

    public static T OpenForm<T>() where T : Form
    {
        // Takes the most recently opened form of that type, so stale windows left by earlier steps
        // are passed over; it throws if none is open.
        return Application.OpenForms.OfType<T>().Last();
    }

    public static TextBox EditBox(Form form)
    {
        // Searches the whole control tree depth-first and skips read-only boxes, so a read-only
        // view box is never returned; it throws if no editable box exists.
        return All(form).OfType<TextBox>().First(t => !t.ReadOnly);
    }

    public static void Click(Form form, string text)
    {
        // Matches the button caption exactly and raises its Click through PerformClick; it throws
        // if no button carries that text.
        All(form).OfType<Button>().First(b => b.Text == text).PerformClick();
    }

    /// <summary>Acts on the next form of that type once a modal loop shows it.</summary>
    public static void WhenShown<T>(Action<T> act) where T : Form
    {
        // A WinForms timer ticks on the UI thread's message loop, which keeps running inside a
        // modal ShowDialog, so the callback can reach a dialog while the call that opened it is
        // still blocked.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += delegate
        {
            T form = Application.OpenForms.OfType<T>().LastOrDefault();
            // A form in OpenForms that is not yet visible is passed over, and the timer tries
            // again 50 ms later.
            if (form == null || !form.Visible) return;
            // Stopping before act makes act run only once, even if act itself pumps messages or
            // opens further forms.
            timer.Stop();
            act(form);
        };
        timer.Start();
    }

    public static string Output(Action act)
    {
        TextWriter saved = Console.Out;
        StringWriter writer = new StringWriter();
        Console.SetOut(writer);
        // Console.Out is restored in finally, so a failing act still leaves the console as it was;
        // the captured text is returned afterwards.
        try { act(); } finally { Console.SetOut(saved); }
        return writer.ToString();
    }

    public static void CloseAll()
    {
        // The open forms are copied to a list first, because closing a form removes it from
        // OpenForms during the loop.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            form.Close();
    }

    private static System.Collections.Generic.IEnumerable<Control> All(Control control)
    {
        // Yields each control before its descendants, recursing through every nested container.
        return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }
}
