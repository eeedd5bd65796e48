/*
 * Tests the two form designers and the document viewer as plugins: their names, icons and AllowNew
 * flags, how importing ADL or TPL bytes fills a template record with its type code and section
 * list, and the errors for an empty archetype or a template with no use set. The editor tests call
 * Initialize before Edit or New. They then find the window that call left open through Samples,
 * type into its first editable box and click a button. Last, they check the template's Data and
 * the Changed flags gathered from DesignerDiscarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoTia.ClinicalNotes.Forms;
using MinoTia.DocumentManagement;
using MinoTia.DocumentManagement.ClinicalNotes;
using MinoTia.DocumentManagement.Designers;
using MinoTia.DocumentManagement.Viewers;
using MinoTia.HL7.ITS;
using MinoTia.Plugins;
using Xunit;

public class DesignerTests
{
    /// <summary>
    /// Renders the "sections" property as space-separated codeSystem:code pairs in list order, so
    /// the asserts below also check order; the cast throws if the property holds something other
    /// than a List&lt;CV&gt;.
    /// </summary>
    static string Sections(ITemplate template)
    {
        return string.Join(" ", ((List<CV>)template.Properties["sections"]).Select(cv => cv.codeSystem + ":" + cv.code));
    }

    [Fact]
    public void PluginsShowTheirNamesAndIconsFromTheResources()
    {
        // Both designers are used through IFormDesigner, so the asserts check what the plugin host
        // would see, not members of the concrete classes.
        IFormDesigner adl = new ADLFormDesigner(), tpl = new ClinicalNotesFormDesigner();
        IDocumentViewer viewer = new ClinicalNotesDocumentViewer();
        Assert.Equal("Archetype Definition Document", adl.DisplayName);
        Assert.Equal("Form Designer", tpl.DisplayName);
        Assert.Equal("Document Viewer", viewer.DisplayName);
        Assert.Equal(32, adl.Icon.Width);
        Assert.NotNull(tpl.Icon);
        Assert.NotNull(viewer.Icon);
        Assert.Equal("ADLCLIN TPLCLIN DOCCLIN", string.Join(" ", adl.PluginName, tpl.PluginName, viewer.PluginName));
        // Only the ADL designer refuses New; the TPL designer and the viewer both allow it.
        Assert.False(adl.AllowNew);
        Assert.True(tpl.AllowNew && viewer.AllowNew);
    }

    [Fact]
    public void ImportAdlBuildsTheTemplateRecord()
    {
        IFormDesigner designer = new ADLFormDesigner();
        byte[] data = Samples.Bytes(Samples.Text("consult.adl"));
        ITemplate template = designer.CreateTemplate(data, "consult");
        // ItemType and DocumentType are both expected to be TEMPLATE, and the record's Name is the
        // name argument, not one read from the data.
        Assert.Equal("ADLCLIN text/plain TEMPLATE TEMPLATE consult", string.Join(" ", template.ClassCode, template.MimeType, template.ItemType, template.DocumentType, template.Name));
        Assert.Equal("11488-4", ((CV)template.Properties["typeCode"]).code);
        // The ADL import expects a single placeholder section pair rather than sections read from
        // the archetype.
        Assert.Equal("notSpecified:notSpecified", Sections(template));
        Assert.Equal("ADL", designer.GetTemplateUse(template));
        // Assert.Same proves the template keeps the caller's byte array itself, so later changes
        // to that array would show in the template.
        Assert.Same(data, template.Data);
    }

    [Fact]
    public void AnArchetypeOfAnotherTypeStillGivesTheTemplate()
    {
        // An archetype rooted at CE instead of the sample's root still imports: its type code
        // property is null, but the placeholder section is still set.
        ITemplate template = new ADLFormDesigner().CreateTemplate(Samples.Bytes("definition\nCE[at0000] matches {\n code matches {\"x\"}\n}\n"), "ce");
        Assert.Null(template.Properties["typeCode"]);
        Assert.Equal("notSpecified:notSpecified", Sections(template));
    }

    [Fact]
    public void ImportTplBuildsSectionsOncePerCodeSystemAndCode()
    {
        IFormDesigner designer = new ClinicalNotesFormDesigner();
        byte[] data = Samples.Bytes(Samples.Text("consult.tpl"));
        ITemplate template = designer.CreateTemplate(data, "consult");
        Assert.Equal("TPLCLIN text/xml consult", string.Join(" ", template.ClassCode, template.MimeType, template.Name));
        // Three pairs are expected, two of them with the same code under different code systems,
        // so duplicates are judged on the pair of code system and code, never on the code alone.
        Assert.Equal("2.16.840.1.113883.6.1:10164-2 2.16.840.1.113883.6.1:29545-1 2.16.840.1.113883.19.5.99:10164-2", Sections(template));
        Assert.Equal("11488-4", ((CV)template.Properties["typeCode"]).code);
        Assert.Equal("TPL", designer.GetTemplateUse(template));
        Assert.Same(data, template.Data);
    }

    [Fact]
    public void TemplatesWithoutArchetypeOrTemplateUseFail()
    {
        // The pattern [^<]* matches only text content, so it turns an element holding plain text
        // into an empty self-closing element, which the designer must reject with the message
        // below.
        string empty = System.Text.RegularExpressions.Regex.Replace(Samples.Text("consult.tpl"), "<ArchetypeDefinition>[^<]*</ArchetypeDefinition>", "<ArchetypeDefinition />");
        Exception error = Assert.ThrowsAny<Exception>(() => new ClinicalNotesFormDesigner().CreateTemplate(Samples.Bytes(empty), "x"));
        Assert.Equal("Archetype Definition is empty", error.Message);
        // A bare Template has no template use recorded, and both designers are expected to throw
        // the same message for it.
        Assert.Equal("TemplateUse not defined", Assert.ThrowsAny<Exception>(() => new ADLFormDesigner().GetTemplateUse(new Template())).Message);
        Assert.Equal("TemplateUse not defined", Assert.ThrowsAny<Exception>(() => new ClinicalNotesFormDesigner().GetTemplateUse(new Template())).Message);
    }

    [Fact]
    public void AdlEditorSaveWritesTheTextBackAndCancelLeavesIt()
    {
        IFormDesigner designer = new ADLFormDesigner();
        ITemplate template = designer.CreateTemplate(Samples.Bytes(Samples.Text("consult.adl")), "consult");
        byte[] original = template.Data;
        List<bool> discarded = new List<bool>();
        // DesignerDiscarded reports each closed editor; the list records its Changed flag so the
        // test can count the events and check their order.
        designer.DesignerDiscarded += (sender, e) => discarded.Add(e.Changed);
        designer.Initialize(template, Samples.Context());

        // Edit returns with the editor still open, which is why the test can look the form up
        // through Application.OpenForms right after the call.
        designer.Edit();
        ADLEditForm form = Samples.OpenForm<ADLEditForm>();
        Assert.Equal("ADL Editor", form.Text);
        Samples.EditBox(form).Text = "changed";
        Samples.Click(form, "Cancel");
        // Cancel keeps the same byte array in Data and raises no DesignerDiscarded at all, unlike
        // the TPL editor's Close below.
        Assert.Same(original, template.Data);
        Assert.Empty(discarded);

        designer.Edit();
        form = Samples.OpenForm<ADLEditForm>();
        // The second edit shows the stored text again, so the "changed" typed before Cancel was
        // never written back.
        Assert.Equal(Samples.Text("consult.adl"), Samples.EditBox(form).Text);
        Samples.EditBox(form).Text = "edited";
        Samples.Click(form, "Save");
        // Save replaces Data with the UTF-8 bytes of the box text and raises DesignerDiscarded
        // once with Changed set to true.
        Assert.Equal("edited", System.Text.Encoding.UTF8.GetString(template.Data));
        Assert.Equal(new[] { true }, discarded);
    }

    [Fact]
    public void TplEditWritesBackOnlySavedChanges()
    {
        IFormDesigner designer = new ClinicalNotesFormDesigner();
        ITemplate template = designer.CreateTemplate(Samples.Bytes(Samples.Text("consult.tpl")), "consult");
        byte[] original = template.Data;
        List<bool> discarded = new List<bool>();
        designer.DesignerDiscarded += (sender, e) => discarded.Add(e.Changed);
        designer.Initialize(template, Samples.Context());

        designer.Edit();
        // Closing the TPL editor without saving leaves Data as the same array but still raises
        // DesignerDiscarded, with Changed false; that is the first entry checked below.
        Samples.Click(Samples.OpenForm<ClinicalNotesForm>(), "Close");
        Assert.Same(original, template.Data);

        designer.Edit();
        ClinicalNotesForm form = Samples.OpenForm<ClinicalNotesForm>();
        Samples.EditBox(form).Text = Samples.Text("consult.tpl").Replace("Full record", "Letter");
        Samples.Click(form, "Save");
        Assert.Contains("Letter", System.Text.Encoding.UTF8.GetString(template.Data));
        // The Close and the Save give the sequence false then true, in the order the editors were
        // closed.
        Assert.Equal(new[] { false, true }, discarded);
    }

    [Fact]
    public void TplNewCreatesTheTemplateFromTheSavedDefinition()
    {
        IFormDesigner designer = new ClinicalNotesFormDesigner();
        // A null template is passed because New builds the template from whatever text is saved.
        designer.Initialize(null, Samples.Context());
        designer.New();
        ClinicalNotesForm form = Samples.OpenForm<ClinicalNotesForm>();
        // The new-template editor starts with an empty box.
        Assert.Equal("", Samples.EditBox(form).Text);
        Samples.EditBox(form).Text = Samples.Text("consult.tpl");
        Samples.Click(form, "Save");
        // GetTemplate yields the template made from the saved text, with the same type code and
        // three sections that importing consult.tpl gives.
        ITemplate template = designer.GetTemplate();
        Assert.Equal("TPL", designer.GetTemplateUse(template));
        Assert.Equal("11488-4", ((CV)template.Properties["typeCode"]).code);
        Assert.Equal(3, ((List<CV>)template.Properties["sections"]).Count);
        Assert.Equal(Samples.Text("consult.tpl"), System.Text.Encoding.UTF8.GetString(template.Data));
    }
}
