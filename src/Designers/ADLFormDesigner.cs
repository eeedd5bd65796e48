/*
 * Plugs a form designer for archetype (ADL) templates into document management. Initialize stores
 * the template and context that the other members read, so it has to run before Edit or
 * GetTemplate. Edit opens the template bytes in a non-modal edit form. When that form closes with
 * OK, frm_FormClosed writes the returned bytes back and reports through DesignerDiscarded whether
 * they changed. CreateTemplate builds a fresh template from raw bytes, parsing them as an
 * archetype to copy the document code into typeCode; it still returns the template, with its fixed
 * properties and data, when parsing fails.
 */
using System;
using System.Collections.Generic;

using MinoTia.DocumentManagement.ClinicalNotes.Properties;

using MinoTia.DocumentManagement;
using MinoTia.Plugins;

using MinoTia.Archetypes.Model;

namespace MinoTia.DocumentManagement.Designers
{
    public class ADLFormDesigner : IFormDesigner
    {
        #region IFormDesigner Members

        /// <summary>
        /// Raised only through OnDesignerDiscarded after an edit form closes with OK; a cancelled
        /// form raises nothing.
        /// </summary>
        public event global::MinoTia.DocumentManagement.DesignerDiscardedEventHandler DesignerDiscarded;

        /// <summary>
        /// Default file mask; the public setter can replace it at any time.
        /// </summary>
        private string _filterPattern = "*.adl";

        #endregion

        #region IFormDesigner Members


        public string DisplayName
        {
            get { return "Archetype Definition Document"; }
        }

        #endregion

        #region IFormDesigner Members


        /// <summary>
        /// Shows the form without blocking and returns at once; the outcome arrives later in
        /// frm_FormClosed. Needs _template from Initialize, or reading its Data throws.
        /// </summary>
        public void Edit()
        {
            global::MinoTia.DocumentManagement.ClinicalNotes.ADLEditForm frm = new global::MinoTia.DocumentManagement.ClinicalNotes.ADLEditForm();
            frm.Data = _template.Data;
            frm.FormClosed += new System.Windows.Forms.FormClosedEventHandler(frm_FormClosed);
            frm.Show();
        }

        void frm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            global::MinoTia.DocumentManagement.ClinicalNotes.ADLEditForm frm = (global::MinoTia.DocumentManagement.ClinicalNotes.ADLEditForm)sender;

            // A new delegate for the same method and target removes the earlier subscription, so
            // the closed form no longer refers back to this designer.
            frm.FormClosed -= new System.Windows.Forms.FormClosedEventHandler(frm_FormClosed);

            // Any result other than OK leaves the template untouched and raises no event.
            if (frm.DialogResult != System.Windows.Forms.DialogResult.OK)
                return;

            byte[] data = frm.Data;
            // For arrays, != compares references, not contents, so any new array returned by the
            // form counts as a change even when its bytes match.
            bool changed = (_template.Data != data);
            if (changed)
            {
                _template.Data = data;
            }

            // The flag tells listeners whether the template data was replaced.
            OnDesignerDiscarded(changed);
        }

        #endregion

        #region IFormDesigner Members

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

        #region IFormDesigner Members

        public System.Drawing.Icon Icon
        {
            get { return MinoTia.DocumentManagement.ClinicalNotes.Properties.Resources.TemplateADL; }
        }

        #endregion

        #region IFormDesigner Members

        /// <summary>
        /// Always throws; AllowNew returns false to match.
        /// </summary>
        public void New()
        {
            throw new NotImplementedException("The method is not implemented");
        }

        #endregion

        #region IFormDesigner Members


        public ITemplate GetTemplate()
        {
           return _template;
        }

        #endregion

        #region IFormDesigner Members


        /// <summary>
        /// Only stores its arguments without checking them; a null template is accepted here and
        /// only fails once Edit reads its Data.
        /// </summary>
        public void Initialize(ITemplate template, DMContext context)
        {
            _template = template;
            _context = context;
        }

        #endregion

        #region IFormDesigner Members

        private global::MinoTia.DocumentManagement.ITemplate _template;
        private global::MinoTia.DocumentManagement.DMContext _context;

        #endregion

        #region IFormDesigner Members

        /// <summary>
        /// fileName becomes the template Name unchanged. When data is null, parsing is skipped and
        /// Data stays null.
        /// </summary>
        public ITemplate CreateTemplate(byte[] data, string fileName)
        {
            ITemplate template = new Template();
            template.MimeType = "text/plain";
            template.ClassCode = PluginName;
            template.ItemType = "TEMPLATE";
            template.DocumentType = "TEMPLATE";

            // Any exception from writing, parsing or the type check below is only traced. The
            // template then lacks typeCode but still gets sections, templateUse, data and name.
            try
            {
                if (data != null)
                {
                    // The bytes go to a temp file because Archetype is constructed from a path
                    // here. The file is deleted once the archetype is read, whether it parses or not.
                    string tempFileName = System.IO.Path.GetTempFileName();
                    // Declared outside the try so the parsed archetype survives the finally that
                    // removes the temp file.
                    Archetype arch;
                    try
                    {
                        System.IO.File.WriteAllBytes(tempFileName, data);
                        arch = new Archetype(tempFileName);
                    }
                    finally
                    {
                        System.IO.File.Delete(tempFileName);
                    }
                    // Only a ClinicalDocument root is accepted; any other defined object throws
                    // into the trace-only catch.
                    global::MinoTia.HL7.CDA.ClinicalDocument doc = arch.DefinedObject as global::MinoTia.HL7.CDA.ClinicalDocument;

                    if (doc == null)
                        throw new Exception("Archetype defined object is not ClinicalDocument.");

                    global::MinoTia.Archetypes.Model.Match variant = arch.GetVariants(doc, "code");

                    // typeCode is set only when the first matching value of the code attribute is
                    // a CE; otherwise the key is not added at all.
                    if (variant.FirstValue != null && variant.FirstValue is global::MinoTia.HL7.ITS.CE)
                    {
                        global::MinoTia.HL7.ITS.CE code = variant.FirstValue as global::MinoTia.HL7.ITS.CE;
                        template.Properties["typeCode"] = global::MinoTia.Utilities.HL7Util.BuildCV(code);
                    }
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(exception.Message);
            }

            // Every template gets a one-entry sections list holding the notSpecified placeholder.
            List<global::MinoTia.HL7.ITS.CV> sections = new List<global::MinoTia.HL7.ITS.CV>();
            sections.Add(global::MinoTia.Utilities.HL7Util.BuildCV("notSpecified", "notSpecified"));
            template.Properties.Add("sections", sections);
            // GetTemplateUse reads this code back, so templates built here report ADL.
            template.Properties.Add("templateUse", global::MinoTia.Utilities.HL7Util.BuildCV("ADL", ""));

            template.Data = data;
            template.Name = fileName;

            return template;
        }

        public System.Drawing.Icon GetIcon(ITemplate template)
        {
            return Icon;
        }

        /// <summary>
        /// templateUse is read with as, so a value that is not a CV reaches the second guard as
        /// null.
        /// </summary>
        public string GetTemplateUse(ITemplate template)
        {
            global::MinoTia.Utilities.Guard.IsNullOrEmpty(template, "Template is null.");

            global::MinoTia.HL7.ITS.CV templateUse = template.Properties["templateUse"] as global::MinoTia.HL7.ITS.CV;
            global::MinoTia.Utilities.Guard.IsNullOrEmpty(templateUse, "TemplateUse not defined");

            return templateUse.code;
        }

        #endregion

        /// <summary>
        /// Raises DesignerDiscarded only when a handler is attached, passing layoutChanged through
        /// unchanged.
        /// </summary>
        protected void OnDesignerDiscarded(bool layoutChanged)
        {
            if (DesignerDiscarded != null)
                DesignerDiscarded(this, new DesignerDiscardedEventArgs(layoutChanged));
        }

        #region IFormDesigner Members


        public bool AllowNew
        {
            get { return false; }
        }

        /// <summary>
        /// Allows the designer to attach the plugin to an existing template.
        /// </summary>
        public bool AllowAttach
        {
            get { return true; }
        }
        #endregion

        #region IPlugin Members

        /// <summary>
        /// Also written as ClassCode on every template CreateTemplate builds.
        /// </summary>
        public string PluginName
        {
            get
            {
                return "ADLCLIN";
            }
        }

        #endregion
    }
}
