/*
 * Views, edits, prints and signs CDA clinical documents inside document management. Initialize
 * records the template, file and context and builds one shared ClinicalNotesApplication, which the
 * preview control, the print fallback and the view-only display reuse; New, Open and Sign each
 * start a separate application instead. Edit sessions from New and Open end in ApplicationClosed,
 * which writes an edited document back into _file, creating the file if none exists, and raises
 * ViewerDiscarded. Printing and previewing pick a path by how many report names the template
 * lists: none uses the browser or application view, one a single report, more a chooser.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using MinoTia.DocumentManagement;

using MinoTia.DocumentManagement.ClinicalNotes.Properties;

using MinoTia.ClinicalNotes;
using MinoTia.ClinicalNotes.Interfaces;
using MinoTia.ClinicalNotes.Forms;
using MinoTia.HL7.CDA;
using MinoTia.Utilities;
using MinoTia.DocumentManagement.Module.CDA_Reports;
using MinoTia.Templates;
using MinoTia.Types;

namespace MinoTia.DocumentManagement.Viewers
{
    public class ClinicalNotesDocumentViewer : IDocumentViewer
    {
        #region IDocumentViewer Members

        /// <summary>
        /// Default file mask for documents; the public setter can replace it.
        /// </summary>
        private string _filterPattern = "*.cda";

        #endregion

        #region IDocumentViewer Members

        public string DisplayName
        {
            get { return MinoTia.DocumentManagement.ClinicalNotes.Properties.Resources.DocumentViewerDisplayName; }
        }

        #endregion

        #region IDocumentViewer Members

        public string FilterPattern
        {
            get
            {
                return _filterPattern;
            }
            set
            {
                _filterPattern = value;
            }
        }

        #endregion

        #region IDocumentViewer Members

        /// <summary>
        /// From interface IDocumentViewer
        /// </summary>
        public bool AllowNew
        {
            get { return true; }
        }

        /// <summary>
        /// From interface IDocumentViewer
        /// </summary>
        public bool AllowAttach
        {
            get { return true; }
        }
        #endregion

        #region Non voc templates

        /// <summary>
        /// Format code that CanHandleFile matches exactly, case included.
        /// </summary>
        private const string FORMAT = "CDA/IHE 1.0";

        private ITemplate _template;
        private IFile _file;
        private DMContext _context;
        /// <summary>
        /// Created by the first Initialize and kept afterwards; Preview, Print and ShowBrowserView
        /// use it, so they depend on Initialize having run.
        /// </summary>
        private global::MinoTia.ClinicalNotes.ClinicalNotesApplication _cApplication;
        /// <summary>
        /// Built lazily by Preview on first access and then reused.
        /// </summary>
        private IPreviewControl _previewControl;

        /// <summary>
        /// Accepts a file whose FormatCode equals FORMAT, or one with no format code whose name
        /// ends in .cda in any case. Example: "Visit.CDA" with an empty code passes; the same name
        /// with another code does not.
        /// </summary>
        public bool CanHandleFile(IFile file)
        {
            if (file.FormatCode == FORMAT)
            {
                return true;
            }
            else if (string.IsNullOrEmpty(file.FormatCode) && file.Name.ToLower().EndsWith(".cda"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This overload returns false for every name and data.
        /// </summary>
        public bool CanHandleFile(string fileName, byte[] data)
        {
            return false;
        }

        /// <summary>
        /// Turns an existing document into a new one for the current context: fresh id, timestamp,
        /// set id, version 1, author, custodian and ordering physician, with encounter participants
        /// carried over. Returns null when the file or its data is missing; _context must already
        /// be set by Initialize.
        /// </summary>
        public IFile Clone(IFile file, string newName)
        {
            if (file == null) return null;
            if (file.Data == null) return null;

            ClinicalDocument doc = HL7Util.DeserializeString<ClinicalDocument>(ConvertUtil.GetString(file.Data));

            doc.id = HL7Util.BuildIIGuid(_context.DomainID.root);
            doc.effectiveTime = new global::MinoTia.HL7.ITS.TS();
            doc.effectiveTime.dateTimeValue = DateTime.Now;
            doc.setId = HL7Util.BuildSetId(_context, doc);
            doc.versionNumber = new global::MinoTia.HL7.ITS.INT(1);

            doc.authorCollection = new Collection<Author>();
            doc.authorCollection.Add(HL7Util.BuildAuthor(_context));

            doc.custodian = HL7Util.BuildCustodian(_context);

            doc.participantCollection = new Participant1Collection();
            doc.participantCollection.Add(HL7Util.BuildOrderingPhysicianParticipant(_context.Encounter));

            // Taken before the encounter is replaced below, so the old participants can still be
            // copied. The source document needs componentOf and an encompassing encounter, or this
            // line throws.
            EncounterParticipantCollection epColl = doc.componentOf.encompassingEncounter.encounterParticipantCollection;
            EncompassingEncounter encEncounter = HL7Util.BuildEncompassingEncounter(_context, _context.Encounter);

            
            doc.componentOf.encompassingEncounter = encEncounter;

            // NOTE: encounterParticipantCollection will be filled after this call
            CdaCloner.CloneParticipants(epColl, doc.componentOf.encompassingEncounter.encounterParticipantCollection, "REF");

            CdaCloner.CloneDates(ref doc);

            // The caller's newName is overwritten here, so the clone is named from title and set
            // id; title "Discharge" with extension "42" gives "Discharge 42".
            newName = string.Format("{0} {1}", doc.title.text, doc.setId.extension);

            // The formatted name always contains at least a space, so the title fallback is not
            // reached. CreateFile re-parses the serialized text to fill the metadata.
            IFile clone = CreateFile(ConvertUtil.GetBytes(HL7Util.SerializeString(doc)), !string.IsNullOrEmpty(newName) ? newName : doc.title.text);
            // Replaces the template id CreateFile copied from _template, keeping the link of the
            // source file.
            clone.TemplateId = file.TemplateId;

            return clone;
        }

        public string TemplateFilterPattern
        {
            get { return "*.tpl"; }
        }

        public IFile GetFile()
        {
            return _file;
        }

        public System.Drawing.Icon Icon
        {
            get { return MinoTia.DocumentManagement.ClinicalNotes.Properties.Resources.ClinicalNotes_32_32b; }
        }

        /// <summary>
        /// Also serves as the preview reload callback. The shared application survives repeated
        /// calls, and its document is replaced only when the new file has data.
        /// </summary>
        public void Initialize(ITemplate template, IFile file, DMContext context)
        {
            _template = template;
            _file = file;
            _context = context;

            if (_cApplication == null)
            {
                _cApplication = new MinoTia.ClinicalNotes.ClinicalNotesApplication(context);
            }

            if (file != null)
                if (file.Data != null)
                    _cApplication.Document = ConvertUtil.GetString(file.Data);
        }

        public void New()
        {
            ClinicalNotesApplication.StartStopwatch();

            // A new application for each call, separate from _cApplication; its outcome comes back
            // only through ApplicationClosed.
            IClinicalNotesApplication app = new ClinicalNotesApplication(_context);

            // Without template data the application starts with no template text.
            if (_template != null && _template.Data != null)
            {
                app.Template = ConvertUtil.GetString(_template.Data);
                app.CreationTime = _template.CreationTime;
            }


            app.Context = _context;

            // Be sure we don't have the remainings of ultimate editing
            app.TemplateDirty = false;
            
            // Edit does not hand back the result; ApplicationClosed saves it, creating a file when
            // _file is null and the document is dirty.
            app.Closed += new EventHandler<ApplicationClosedEventArgs>(ApplicationClosed);
            app.Edit();
        }

        public void Open()
        {
            IClinicalNotesApplication app = new ClinicalNotesApplication(_context);
            if (_file != null)
                if (_file.Data != null)
                {
                    app.Document = ConvertUtil.GetString(_file.Data);
                    // Marked clean right after loading, so only edits make ApplicationClosed write
                    // back.
                    app.DocumentDirty = false;
                }

            if (_template != null)
                if (_template.Data != null)
                {
                    app.Template = ConvertUtil.GetString(_template.Data);
                    app.TemplateDirty = false;
                    app.CreationTime = _template.CreationTime;
                }

            app.Context = _context;

            // A stored Base64 hash is decoded into the application's signature; the stored value
            // must be a string for the cast.
            if (_file != null && _file.Properties.ContainsKey("hash") && !string.IsNullOrEmpty((string)_file.Properties["hash"]))
                app.Signature = Convert.FromBase64String((string)_file.Properties["hash"]);

            app.Closed += new EventHandler<ApplicationClosedEventArgs>(ApplicationClosed);

            app.Edit();
        }

        public IPreviewControl Preview
        {
            get
            {
                if (_previewControl == null)
                {
                    // Wraps the shared application's control, so Initialize must have run first;
                    // Initialize itself is passed as the reload callback.
                    _previewControl = new PreviewControlBase(_cApplication.InnerControl, null, null, new ReloadPreviewDelegate(Initialize));
                }

                return _previewControl;
            }
        }

        public void Print(int copies)
        {
            try
            {
                // Parsed first, so a broken document fails before any print path and ends in the
                // message box; doc is used only by the report branches.
                ClinicalDocument doc =
                    HL7Util.DeserializeString<ClinicalDocument>(ConvertUtil.GetString(_file.Data));
                List<string> reports = GetReportList();
                if (reports.Count == 0)
                {
                    System.Windows.Forms.WebBrowser webBrowser = GetBrowserControl();

                    if (webBrowser != null)
                    {
                        // While the page is still loading, printing waits for DocumentCompleted;
                        // removing the handler before adding it keeps repeated Print calls from
                        // stacking handlers.
                        if (webBrowser.ReadyState == WebBrowserReadyState.Complete)
                            webBrowser.ShowPrintDialog();
                        else
                        {
                            webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(browserPrint_DocumentCompleted);
                            webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(browserPrint_DocumentCompleted);
                        }
                    }
                    else
                    {
                        if (_cApplication == null)
                            throw new Exception("Clinical Notes Application not initialized.");

                        _cApplication.Print();
                    }
                }
                else if (reports.Count == 1)
                {
                    // A single report prints directly without a dialog.
                    RepViewer rep = new RepViewer(doc, reports[0]);
                    rep.PrintReport();
                }
                else
                {
                    // Two or more reports go to a modal chooser; ShowPrintPreview passes true
                    // where this passes false.
                    using (ReportChoice rc = new ReportChoice(doc, reports, false))
                        rc.ShowDialog();
                }
            }
            catch (Exception e)
            {
                global::MinoTia.ClinicalNotes.CMessageBox.Show(e);
            }
        }

        /// <summary>
        /// Reading Preview builds the preview control if needed. Checks that control, then only its
        /// direct children, and returns the first WebBrowser found or null.
        /// </summary>
        private System.Windows.Forms.WebBrowser GetBrowserControl()
        {
            System.Windows.Forms.WebBrowser webBrowser = null;

            if (Preview != null)
            {
                if (Preview.Control is System.Windows.Forms.WebBrowser)
                {
                    webBrowser = (Preview.Control as System.Windows.Forms.WebBrowser);
                }
                else if (Preview.Control.Controls.Count > 0)
                {

                    foreach (System.Windows.Forms.Control ctl in Preview.Control.Controls)
                    {
                        if (ctl is System.Windows.Forms.WebBrowser)
                        {
                            webBrowser = (ctl as System.Windows.Forms.WebBrowser);
                            break;
                        }
                    }
                }
            }
            return webBrowser;
        }

        /// <summary>
        /// Runs once: it shows the print dialog for the finished page, then detaches itself.
        /// </summary>
        void browserPrint_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            ((System.Windows.Forms.WebBrowser)sender).ShowPrintDialog();

            ((System.Windows.Forms.WebBrowser)sender).DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(browserPrint_DocumentCompleted);
        }

        

        /// <summary>
        /// Reads report names from the template's ReportList, split on ';' with empty entries
        /// dropped, so "A;;B;" gives A and B. Any failure, such as no template or data that is not
        /// a TemplateDefinition, yields an empty list and sends callers to the browser path.
        /// </summary>
        private List<string> GetReportList()
        {
            List<string> ret = new List<string>();
            try
            {
                TemplateDefinition td = HL7Util.DeserializeString<TemplateDefinition>(ConvertUtil.GetString(_template.Data));
                foreach (string s in td.ReportList.Split(';'))
                    if (s != "") ret.Add(s);
            }
            catch
            {
            }
            return ret;
        }

        private void ShowBrowserView()
        {
            if (_cApplication == null)
                throw new Exception("Clinical Notes Application not initialized.");

            // Switches the shared application to view-only and clears its template before opening
            // the document.
            _cApplication.ApplicationMode = ApplicationMode.ViewOnly;
            _cApplication.Template = null;

            _cApplication.Open();
        }

        public void ShowPrintPreview()
        {
            try
            {
                ClinicalDocument doc =
                    HL7Util.DeserializeString<ClinicalDocument>(ConvertUtil.GetString(_file.Data));
                List<string> reports = GetReportList();
                // Failures in any branch land in the inner catch. With no reports, ShowBrowserView
                // can then run a second time, and if that throws too, the outer catch shows the
                // error.
                try
                {
                    if (reports.Count == 0)
                    {
                        ShowBrowserView();
                    }
                    else if (reports.Count == 1)
                    {
                        using (Form frm = new RepViewer(doc, reports[0]))
                            frm.ShowDialog();
                    }
                    else
                    {
                        using (Form frm = new ReportChoice(doc, reports, true))
                            frm.ShowDialog();
                    }
                }
                catch
                {
                    /* NOTE: if the report preview fails, fall back to the browser view */

                    ShowBrowserView();
                }
            }
            catch (Exception e)
            {
                global::MinoTia.ClinicalNotes.CMessageBox.Show(e);
            }
        }

        #region IViewer Members

        public event ViewerDiscardedEventHandler ViewerDiscarded;

        #endregion
        #region IPlugin Members

        public string PluginName
        {
            get
            {
                return "DOCCLIN";
            }
        }

        #endregion

        #region ev
        /// <summary>
        /// Writes back only when the session left the document dirty: it creates _file from the
        /// text if needed, stores any signature as Hash, then replaces Data. ViewerDiscarded is
        /// raised either way, carrying the dirty flag.
        /// </summary>
        void ApplicationClosed(object sender, ApplicationClosedEventArgs e)
        {
            if (e.Application.DocumentDirty)
            {
                if (_file == null) _file = CreateFile(e.Application.Document);

                if (e.Application.Signature != null)
                    _file.Hash = Convert.ToBase64String(e.Application.Signature);

                _file.Data = ConvertUtil.GetBytes(e.Application.Document);
            }

            if (ViewerDiscarded != null)
                ViewerDiscarded(this, new ViewerDiscardedEventArgs(e.Application.DocumentDirty));
        }
        #endregion
        #region Private utility methods

        /// <summary>
        /// Builds a file description from CDA text, with class code, template link, MIME type and
        /// metadata taken from the document and defaults where values are missing. Data and Size
        /// are left to the caller.
        /// </summary>
        private IFile CreateFile(string document)
        {
            ClinicalDocument cda = HL7Util.DeserializeString<ClinicalDocument>(document);
            IFile ret = new File();
            ret.ClassCode = PluginName;
            if (_template != null) ret.TemplateId = _template.Id;
            ret.MimeType = "text/xml";
            ret.ItemType = "CDA";
            #region Properties population code

            // Code and confidentiality code are read as mandatory; practice setting is always the
            // fixed HOSP code.
            ret.Properties["typeCode"] = HL7Util.BuildCV(HL7Util.GetCode(Requirement.Mandatory, cda));
            ret.Properties["confidentialityCode"] = HL7Util.BuildCV(HL7Util.GetConfidentialityCode(Requirement.Mandatory, cda));
            ret.Properties["practiceSettingCode"] = HL7Util.BuildCV("HOSP", "2.16.840.1.113883.5.111");

            MinoTia.HL7.ITS.CV hCareCode = HL7Util.BuildCV(HL7Util.GetHealthCareFacilityCode(Requirement.Mandatory, cda));

            // Falls back to HOSP when the document gives no facility type or gives one without a
            // code; a code present in the document is kept.
            if (hCareCode == null)
                hCareCode = new global::MinoTia.HL7.ITS.CV();

            if (hCareCode.code == null)
            {
                hCareCode.code = "HOSP";
                hCareCode.codeSystem = "2.16.840.1.113883.5.111";
            }

            ret.Properties["healthCareFacilityTypeCode"] = hCareCode;

            MinoTia.HL7.ITS.IVL_TS sTime = HL7Util.XmlClone(HL7Util.GetEncompassingEncounterTime(Requirement.Optional, cda));
            // A missing encounter time becomes an interval starting now. An existing start is
            // kept, and EnsureConsistency may adjust the interval through ref before it is stored.
            if (sTime == null)
                sTime = new global::MinoTia.HL7.ITS.IVL_TS();

            if (sTime.DateStart == null)
                sTime.DateStart = DateTime.Now;

            HL7Util.EnsureConsistency(ref sTime);

            ret.Properties["serviceTime"] = sTime;

            ret.Properties["serviceId"] = HL7Util.XmlClone(HL7Util.GetEncompassingEncounterFirstId(Requirement.Optional, cda));
            ret.Properties["patient"] = HL7Util.XmlClone(HL7Util.GetPatientId(Requirement.Mandatory, cda));
            ret.Properties["author"] = HL7Util.XmlClone(HL7Util.GetAuthorId(Requirement.Mandatory, cda));
            ret.Properties["authorInstitution"] = HL7Util.XmlClone(HL7Util.GetAuthorInsitutionId(Requirement.Mandatory, cda));
            // The name joins title and set id only when the document has a title; otherwise Name
            // is left unset here.
            if (cda != null && cda.title != null)
                ret.Name = string.Format("{0} {1}", cda.title.text, NameProposer.GetFileSetId(document));
            #endregion

            return ret;
        }

        /// <summary>
        /// data must not be null, since its Length is read. A non-empty name replaces the name
        /// derived from the document.
        /// </summary>
        public IFile CreateFile(byte[] data, string name)
        {
            IFile ret = CreateFile(ConvertUtil.GetString(data));
            ret.Data = data;
            ret.Size = data.Length;
            if (!string.IsNullOrEmpty(name)) ret.Name = name;

            return ret;
        }

        public System.Drawing.Icon GetIcon(IFile file)
        {
            return Icon;
        }

        /// <summary>
        /// Signs _file through a fresh application. On success it stores the Base64 signature under
        /// hash and replaces Data with the application's document; with no signature it returns
        /// false and leaves the file as it was.
        /// </summary>
        public bool Sign()
        {
            if (_file == null)
                throw new Exception("There is no file to sign.");
            if (_file.Data == null)
                throw new Exception("File is empty.");

            IClinicalNotesApplication app = new ClinicalNotesApplication(_context);
            app.Context = _context;
            app.Document = ConvertUtil.GetString(_file.Data);

            app.Sign();

            if (app.Signature != null)
            {
                // A stored hash throws before anything on the file changes.
                if (_file.Properties.ContainsKey("hash"))
                {
                    // An empty stored hash counts as unsigned and is overwritten.
                    if (!string.IsNullOrEmpty((string)_file.Properties["hash"]))
                        throw new Exception("File already signed!");
                    _file.Properties["hash"] = System.Convert.ToBase64String(app.Signature);
                }
                else
                    _file.Properties.Add("hash", System.Convert.ToBase64String(app.Signature));

                _file.Data = ConvertUtil.GetBytes(app.Document);

                return true;
            }

            return false;
        }

        #endregion

        #region Legacy Project Code

        public global::MinoTia.DocumentManagement.IDocumentViewerLite CreateNewDocumentViewerLite()
        {
            return null;
        }

        #endregion

        #endregion
    }
}
