// Plain stand-in for the clinical-notes application, a whole program of its own: it shows the
// template or document text in a window, keeps what is saved there, signs a document with its
// SHA-256 and "prints" to standard output. Its message box writes to standard error.
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using MinoTia.ClinicalNotes.Forms;
using MinoTia.ClinicalNotes.Interfaces;
using MinoTia.DocumentManagement;

namespace MinoTia.ClinicalNotes.Interfaces
{
    public interface IClinicalNotesApplication
    {
        event EventHandler<ApplicationClosedEventArgs> Closed;
        DMContext Context { get; set; }
        string Template { get; set; }
        string Document { get; set; }
        bool TemplateDirty { get; set; }
        bool DocumentDirty { get; set; }
        DateTime CreationTime { get; set; }
        byte[] Signature { get; set; }
        void EditTemplate();
        void NewTemplate();
        void Edit();
        void Sign();
    }
}

namespace MinoTia.ClinicalNotes
{
    public enum ApplicationMode { Normal, ViewOnly }

    public class ApplicationClosedEventArgs : EventArgs
    {
        public ApplicationClosedEventArgs(IClinicalNotesApplication application) { Application = application; }
        public IClinicalNotesApplication Application { get; private set; }
    }

    public static class CMessageBox
    {
        public static void Show(Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
        }
    }

    public class ClinicalNotesApplication : IClinicalNotesApplication
    {
        private static readonly Stopwatch Stopwatch = new Stopwatch();
        private string _document;
        private TextBox _innerControl;

        public ClinicalNotesApplication(DMContext context) { Context = context; }

        public event EventHandler<ApplicationClosedEventArgs> Closed;
        public DMContext Context { get; set; }
        public string Template { get; set; }
        public bool TemplateDirty { get; set; }
        public bool DocumentDirty { get; set; }
        public DateTime CreationTime { get; set; }
        public byte[] Signature { get; set; }
        public ApplicationMode ApplicationMode { get; set; }

        public string Document
        {
            get { return _document; }
            set
            {
                _document = value;
                if (_innerControl != null) _innerControl.Text = value;
            }
        }

        /// <summary>A read-only view of the current document.</summary>
        public Control InnerControl
        {
            get
            {
                if (_innerControl == null)
                    _innerControl = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = _document };
                return _innerControl;
            }
        }

        public static void StartStopwatch() { Stopwatch.Restart(); }

        public void EditTemplate() { ShowWindow(true, false); }
        public void NewTemplate() { ShowWindow(true, false); }
        public void Edit() { ShowWindow(false, false); }
        public void Open() { ShowWindow(false, true); }

        public void Sign()
        {
            using (SHA256 sha = SHA256.Create())
                Signature = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Document));
        }

        public void Print()
        {
            Console.WriteLine(Document);
        }

        private void ShowWindow(bool template, bool readOnly)
        {
            string text = (template ? Template : Document) ?? "";
            ClinicalNotesForm form = new ClinicalNotesForm(template ? "Template" : "Clinical document", text, template ? null : Template, readOnly);
            form.FormClosed += delegate
            {
                if (form.Saved && form.EditedText != text)
                {
                    if (template) { Template = form.EditedText; TemplateDirty = true; }
                    else { Document = form.EditedText; DocumentDirty = true; }
                }
                if (Closed != null) Closed(this, new ApplicationClosedEventArgs(this));
            };
            form.Show();
        }
    }
}

namespace MinoTia.ClinicalNotes.Forms
{
    /// <summary>The application's window: the text to edit, the template beside a document.</summary>
    public class ClinicalNotesForm : Form
    {
        private readonly TextBox _text = new TextBox { Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };

        public ClinicalNotesForm(string title, string text, string reference, bool readOnly)
        {
            Text = title;
            Width = 800;
            Height = 600;
            _text.Text = text;
            _text.ReadOnly = readOnly;
            Controls.Add(_text);
            if (reference != null)
                Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Top, Height = 150, Text = reference });
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35, FlowDirection = FlowDirection.RightToLeft };
            Button close = new Button { Text = "Close" };
            close.Click += delegate { Close(); };
            buttons.Controls.Add(close);
            if (!readOnly)
            {
                Button save = new Button { Text = "Save" };
                save.Click += delegate { Saved = true; Close(); };
                buttons.Controls.Add(save);
            }
            Controls.Add(buttons);
        }

        public bool Saved { get; private set; }
        public string EditedText { get { return _text.Text; } }
    }
}
