// Stand-in for the CDA report renderer: a report shows, or "prints" to standard output, the
// report's name and the document's header fields; a chooser lists the template's reports.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MinoTia.HL7.CDA;

namespace MinoTia.DocumentManagement.Module.CDA_Reports
{
    public class RepViewer : Form
    {
        private readonly string _report;

        /// <summary>Fails when the document lacks a header field that the report shows.</summary>
        public RepViewer(ClinicalDocument doc, string report)
        {
            Text = report;
            Width = 600;
            Height = 300;
            _report = string.Format("Report: {0}\r\nTitle: {1}\r\nDocument: {2} {3}\r\nDate: {4:g}\r\nPatient: {5}\r\nAuthor: {6}",
                report, doc.title.text, doc.id.root, doc.id.extension, doc.effectiveTime.dateTimeValue,
                doc.recordTarget.patientRole.id.extension, doc.authorCollection[0].assignedAuthor.id.extension);
            Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = _report });
        }

        public void PrintReport()
        {
            Console.WriteLine(_report);
        }
    }

    public class ReportChoice : Form
    {
        public ReportChoice(ClinicalDocument doc, List<string> reports, bool preview)
        {
            Text = "Reports";
            ListBox list = new ListBox { Dock = DockStyle.Fill };
            list.Items.AddRange(reports.ToArray());
            list.SelectedIndex = 0;
            Button ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
            ok.Click += delegate
            {
                using (RepViewer viewer = new RepViewer(doc, (string)list.SelectedItem))
                {
                    if (preview)
                        viewer.ShowDialog();
                    else
                        viewer.PrintReport();
                }
                DialogResult = DialogResult.OK;
            };
            Controls.Add(list);
            Controls.Add(ok);
        }
    }
}
