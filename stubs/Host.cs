// Stand-in for the document-management host's plug-in SDK: the interfaces the host loads
// plug-ins through, its file and template records, its context and its preview control.
// Only the members that the plug-ins and the example host use.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MinoTia.HL7.ITS;

namespace MinoTia.DocumentManagement.Common
{
    public interface IPlugin
    {
        string PluginName { get; }
    }
}

namespace MinoTia.Plugins
{
    using MinoTia.DocumentManagement;

    public interface IFormDesigner : MinoTia.DocumentManagement.Common.IPlugin
    {
        event DesignerDiscardedEventHandler DesignerDiscarded;
        string DisplayName { get; }
        string FilterPattern { get; set; }
        System.Drawing.Icon Icon { get; }
        bool AllowNew { get; }
        bool AllowAttach { get; }
        void Initialize(ITemplate template, DMContext context);
        void Edit();
        void New();
        ITemplate GetTemplate();
        ITemplate CreateTemplate(byte[] data, string fileName);
        System.Drawing.Icon GetIcon(ITemplate template);
        string GetTemplateUse(ITemplate template);
    }
}

namespace MinoTia.DocumentManagement
{
    public interface IDocumentViewer : MinoTia.DocumentManagement.Common.IPlugin
    {
        event ViewerDiscardedEventHandler ViewerDiscarded;
        string DisplayName { get; }
        string FilterPattern { get; set; }
        System.Drawing.Icon Icon { get; }
        bool AllowNew { get; }
        bool AllowAttach { get; }
        void Initialize(ITemplate template, IFile file, DMContext context);
        bool CanHandleFile(IFile file);
        IFile CreateFile(byte[] data, string name);
        IFile Clone(IFile file, string newName);
        IFile GetFile();
        void New();
        void Open();
        IPreviewControl Preview { get; }
        void Print(int copies);
        void ShowPrintPreview();
        bool Sign();
    }

    public interface IDocumentViewerLite
    {
    }

    public interface IFile
    {
        string Id { get; set; }
        string Name { get; set; }
        byte[] Data { get; set; }
        int Size { get; set; }
        string MimeType { get; set; }
        string ClassCode { get; set; }
        string ItemType { get; set; }
        string DocumentType { get; set; }
        string FormatCode { get; set; }
        string TemplateId { get; set; }
        DateTime CreationTime { get; set; }
        PropertyDictionary Properties { get; }
        /// <summary>The signature, kept as the "hash" property.</summary>
        string Hash { get; set; }
    }

    public interface ITemplate : IFile
    {
    }

    /// <summary>The host's property bag: a missing key reads as null.</summary>
    public class PropertyDictionary : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get { object value; return TryGetValue(key, out value) ? value : null; }
            set { base[key] = value; }
        }
    }

    public class File : IFile
    {
        private readonly PropertyDictionary _properties = new PropertyDictionary();

        public string Id { get; set; }
        public string Name { get; set; }
        public byte[] Data { get; set; }
        public int Size { get; set; }
        public string MimeType { get; set; }
        public string ClassCode { get; set; }
        public string ItemType { get; set; }
        public string DocumentType { get; set; }
        public string FormatCode { get; set; }
        public string TemplateId { get; set; }
        public DateTime CreationTime { get; set; }
        public PropertyDictionary Properties { get { return _properties; } }

        public string Hash
        {
            get { return (string)_properties["hash"]; }
            set { _properties["hash"] = value; }
        }
    }

    public class Template : File, ITemplate
    {
    }

    /// <summary>Who works where and in which encounter: what the HL7 builders read.</summary>
    public class DMContext
    {
        public II DomainID;
        public II AuthorId;
        public II AuthorInstitutionId;
        public Encounter Encounter;
    }

    public class Encounter
    {
        public II Id;
        public II OrderingPhysicianId;
        public IVL_TS Time;
        public CE HealthCareFacilityCode;
    }

    public delegate void DesignerDiscardedEventHandler(object sender, DesignerDiscardedEventArgs e);

    public class DesignerDiscardedEventArgs : EventArgs
    {
        public DesignerDiscardedEventArgs(bool changed) { Changed = changed; }
        public bool Changed { get; private set; }
    }

    public delegate void ViewerDiscardedEventHandler(object sender, ViewerDiscardedEventArgs e);

    public class ViewerDiscardedEventArgs : EventArgs
    {
        public ViewerDiscardedEventArgs(bool changed) { Changed = changed; }
        public bool Changed { get; private set; }
    }

    public delegate void ReloadPreviewDelegate(ITemplate template, IFile file, DMContext context);

    public interface IPreviewControl
    {
        Control Control { get; }
        void Reload(ITemplate template, IFile file, DMContext context);
    }

    public class PreviewControlBase : IPreviewControl
    {
        private readonly Control _control;
        private readonly ReloadPreviewDelegate _reload;

        public PreviewControlBase(Control control, ToolStrip toolStrip, StatusStrip statusStrip, ReloadPreviewDelegate reload)
        {
            _control = control;
            _reload = reload;
        }

        public Control Control { get { return _control; } }

        public void Reload(ITemplate template, IFile file, DMContext context)
        {
            _reload(template, file, context);
        }
    }
}
