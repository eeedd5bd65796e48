using System;
using System.Windows.Forms;

using MinoTia.DocumentManagement.ClinicalNotes.Properties;

namespace MinoTia.DocumentManagement.ClinicalNotes
{
    /// <summary>
    /// Editor for the text of an ADL template. Save closes it with DialogResult.OK and the edited
    /// bytes in Data; Cancel closes it with DialogResult.Cancel and leaves Data as it was.
    /// </summary>
    public class ADLEditForm : Form
    {
        #region [ Fields ]

        private byte[] _data;
        private TextBox _textBox;
        private Button _saveButton;
        private Button _cancelButton;

        #endregion

        public ADLEditForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            _textBox = new TextBox();
            _textBox.Multiline = true;
            _textBox.AcceptsReturn = true;
            _textBox.AcceptsTab = true;
            _textBox.ScrollBars = ScrollBars.Both;
            _textBox.WordWrap = false;
            _textBox.Dock = DockStyle.Fill;

            _saveButton = new Button();
            _saveButton.Text = Resources.IDS_Save;
            _saveButton.Click += new EventHandler(saveButton_Click);

            _cancelButton = new Button();
            _cancelButton.Text = Resources.IDS_Cancel;
            _cancelButton.Click += new EventHandler(cancelButton_Click);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.Height = 35;
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.Controls.Add(_cancelButton);
            buttonPanel.Controls.Add(_saveButton);

            Controls.Add(_textBox);
            Controls.Add(buttonPanel);
            Text = Resources.IDS_AdlEditor;
            Width = 800;
            Height = 600;
        }

        /// <summary>
        /// The template's bytes, shown as UTF-8 text. Save replaces them with the edited text.
        /// </summary>
        public byte[] Data
        {
            get { return _data; }
            set
            {
                _data = value;
                _textBox.Text = value == null ? "" : System.Text.Encoding.UTF8.GetString(value);
            }
        }

        void saveButton_Click(object sender, EventArgs e)
        {
            _data = System.Text.Encoding.UTF8.GetBytes(_textBox.Text);
            DialogResult = DialogResult.OK;
            Close();
        }

        void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
