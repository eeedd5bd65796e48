/*
 * Connects a clinical-notes template editor to the document management designer framework.
 * Initialize stores the template and context; New and Edit each open a ClinicalNotesApplication
 * seeded with the stored template's text, and subscribe to its Closed event. When the editor
 * closes with a dirty template, the handler writes the edited text back as bytes, building a
 * template first if none was stored, and then raises DesignerDiscarded. CreateTemplate and
 * CreateTemplateTPL derive a template's metadata, its distinct section codes and an optional
 * document type code from the serialized template definition.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Windows.Forms;
using System.Diagnostics;


using MinoTia.Plugins;
using MinoTia.ClinicalNotes;
using MinoTia.Utilities;
using MinoTia.Templates;
using MinoTia.HL7;
using MinoTia.HL7.CDA;
using MinoTia.ClinicalNotes.Interfaces;
using MinoTia.DocumentManagement.Common;
using System.Drawing;

namespace MinoTia.DocumentManagement.Designers
{
    public class ClinicalNotesFormDesigner : IFormDesigner, IPlugin
    {
        #region [ Fields ]

        private string _filterPattern = "*.tpl";
        private ITemplate _template = null;
        /// <summary>
        /// Set only by Initialize, and passed to each editor both through its constructor and
        /// through its Context property.
        /// </summary>
        private DMContext _context = null;


        #endregion

        #region IFormDesigner Members

        public event DesignerDiscardedEventHandler DesignerDiscarded;

        public string DisplayName
        {
            get { return MinoTia.DocumentManagement.ClinicalNotes.Properties.Resources.FormDesignerDisplayName; }
        }
        /// <summary>
        /// Initialize should run first, or the editor gets a null context and no template text.
        /// TemplateDirty starts false, so only changes made in the editor cause a write-back when
        /// it closes.
        /// </summary>
        public void Edit()
        {
            IClinicalNotesApplication application = new ClinicalNotesApplication(_context);
            if (_template != null && _template.Data != null)
            {
                application.Template = ConvertUtil.GetString(_template.Data);
            }
            application.Context = _context;
            application.TemplateDirty = false;
            application.Closed += new EventHandler<ApplicationClosedEventArgs>(application_Closed);
            application.EditTemplate();
        }

        public string FilterPattern
        {
            get { return _filterPattern; }
            set { this._filterPattern = value; }
        }
        public bool AllowNew
        {
            get { return true; }
        }
        public bool AllowAttach
        {
            get { return true; }
        }
        public System.Drawing.Icon Icon
        {
            get { return MinoTia.DocumentManagement.ClinicalNotes.Properties.Resources.TemplateTPL; }
        }

        /// <summary>
        /// Works the same way as Edit, and still seeds any stored template text, but opens the
        /// editor through NewTemplate.
        /// </summary>
        public void New()
        {
            IClinicalNotesApplication application = new ClinicalNotesApplication(_context);
            if (_template != null && _template.Data != null)
            {
                application.Template = ConvertUtil.GetString(_template.Data);
            }
            application.Context = _context;
            application.TemplateDirty = false;
            application.Closed += new EventHandler<ApplicationClosedEventArgs>(application_Closed);
            application.NewTemplate();
        }

        public ITemplate GetTemplate()
        {
            return _template;
        }

        public void Initialize(ITemplate template, DMContext context)
        {
            _template = template;
            _context = context;
        }

        #endregion

        #region IPlugin Members

        public string PluginName
        {
            // Also stamped as the ClassCode of every template built by CreateTemplateTPL.
            get { return "TPLCLIN"; }
        }

        #endregion

        #region Helper methods

        private void application_Closed(object sender, ApplicationClosedEventArgs e)
        {
            if (e.Application.TemplateDirty)
            {
                // When no template was stored, the edited text is parsed into a fresh template so
                // that its metadata exists before the bytes are assigned.
                if (_template == null)
                {
                    _template = CreateTemplateTPL(e.Application.Template);
                }
                _template.Data = ConvertUtil.GetBytes(e.Application.Template);
            }
            if (DesignerDiscarded != null)
                DesignerDiscarded(this, new DesignerDiscardedEventArgs(e.Application.TemplateDirty));

            // Removing a new delegate instance works because delegates compare equal by target and
            // method.
            e.Application.Closed -= new EventHandler<ApplicationClosedEventArgs>(application_Closed);
        }

        #endregion

        #region ITemplateProvider Members

        private ITemplate CreateTemplateTPL(string data)
        {
            ITemplate template = new Template();
            TemplateDefinition td = HL7Util.DeserializeString<TemplateDefinition>(data);
            Guard.IsNullOrEmpty(td.ArchetypeDefinition, "Archetype Definition is empty");

            template.MimeType = "text/xml";
            template.ClassCode = PluginName;
            template.ItemType = "TEMPLATE";
            template.DocumentType = "TEMPLATE";
            
            List<HL7.ITS.CV> list = new List<HL7.ITS.CV>();
            List<string> typeCodes = new List<string>();
            foreach (FormDefinition fd in td.Forms)
            {
                foreach (SectionDefinition sd in fd.Sections)
                {
                    // The key merges duplicate sections across all forms. For example, two
                    // sections with code system S and code 1 both give the key "S;1", so only one
                    // CV is added.
                    string key = sd.CodeSystem + ";" + sd.Code;
                    if (!typeCodes.Contains(key))
                    {
                        typeCodes.Add(key);
                        list.Add(HL7Util.BuildCV(sd.Code, sd.CodeSystem));
                    }
                }
            }


            // Archetype parsing is best effort. Any exception, including the non-ClinicalDocument
            // case, is only traced, so typeCode stays unset while sections and templateUse are
            // still added.
            try
            {
                td.ParseArchetype();
                ClinicalDocument cdaObj = td.Archetype.DefinedObject as ClinicalDocument;
                if (cdaObj == null)
                {
                    throw new Exception("Archetype defined object not ClinicalDocument.");
                }
                // Clinical document data
                Archetypes.Model.Match match = td.Archetype.GetVariants(cdaObj, "code");
                // Only a CE value found for the archetype's "code" attribute becomes the
                // template's typeCode.
                if (match.FirstValue != null && match.FirstValue is HL7.ITS.CE)
                {
                    HL7.ITS.CE ce = match.FirstValue as HL7.ITS.CE;
                    template.Properties["typeCode"] = HL7Util.BuildCV(ce);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message); // Ignore errors in archetype processing
            }
            template.Properties.Add("sections", list);
            // GetTemplateUse later reads back the code of this fixed entry, "TPL".
            template.Properties.Add("templateUse", HL7Util.BuildCV("TPL", ""));

            return template;
        }

        public ITemplate CreateTemplate(byte[] data, string fileName)
        {
            // Data and Name are set after parsing, so the template keeps the caller's original
            // bytes rather than a re-encoded string.
            ITemplate template = this.CreateTemplateTPL(ConvertUtil.GetString(data));
            template.Data = data;
            template.Name = fileName;
            return template;
        }

        /// <summary>
        /// Returns the same designer icon whatever template is passed.
        /// </summary>
        public Icon GetIcon(ITemplate template)
        {
            return Icon;
        }
        public string GetTemplateUse(ITemplate template)
        {
            Guard.IsNullOrEmpty(template, "Template is null.");
            // Templates built by CreateTemplateTPL always carry this entry; for other templates
            // the as-cast yields null, which the next guard checks.
            HL7.ITS.CV cv = template.Properties["templateUse"] as HL7.ITS.CV;

            Guard.IsNullOrEmpty(cv, "TemplateUse not defined");

            return cv.code;
        }
        #endregion

    }
}
