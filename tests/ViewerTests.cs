/*
 * Tests the clinical-notes viewer: which files it claims, the metadata it reads from a CDA
 * document on import, the defaults and errors for missing parts, cloning a file into a new
 * document from the context, and the editor, preview, print and sign actions. The Viewer helper
 * builds a viewer from sample text and an optional template whose report list is swapped in. Tests
 * with modal windows register a Samples.WhenShown handler before the call that blocks, so the
 * handler can answer the dialog and let the call return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MinoTia.ClinicalNotes.Forms;
using MinoTia.DocumentManagement;
using MinoTia.DocumentManagement.Designers;
using MinoTia.DocumentManagement.Module.CDA_Reports;
using MinoTia.DocumentManagement.Viewers;
using MinoTia.HL7.CDA;
using MinoTia.HL7.ITS;
using MinoTia.Utilities;
using Xunit;

public class ViewerTests
{
    /// <summary>
    /// The sample document text is read once when the class loads and shared by every test, which
    /// alter copies of it with Replace.
    /// </summary>
    static readonly string Cda = Samples.Text("consult.cda");

    /// <summary>
    /// A null reportList gives a viewer with no template. Otherwise the sample template's report
    /// list is replaced, with "" giving an empty list, and the template Id is set so files the
    /// viewer creates can carry it. A null cda gives no file.
    /// </summary>
    static IDocumentViewer Viewer(string cda, string reportList)
    {
        IDocumentViewer viewer = new ClinicalNotesDocumentViewer();
        ITemplate template = null;
        if (reportList != null)
        {
            // This Replace has effect only while the sample holds exactly this ReportList element;
            // if it does not, the sample's own list stays in place.
            string tpl = Samples.Text("consult.tpl").Replace("<ReportList>Summary;Full record</ReportList>", "<ReportList>" + reportList + "</ReportList>");
            template = new ClinicalNotesFormDesigner().CreateTemplate(Samples.Bytes(tpl), "consult.tpl");
            template.Id = "consult.tpl";
        }
        viewer.Initialize(template, cda == null ? null : viewer.CreateFile(Samples.Bytes(cda), "consult.cda"), Samples.Context());
        return viewer;
    }

    /// <summary>
    /// Renders an II as root/extension and any other value by its code; a value that is neither an
    /// II nor castable to CE throws.
    /// </summary>
    static string Show(object value)
    {
        II id = value as II;
        return id != null ? id.root + "/" + id.extension : ((CE)value).code;
    }

    [Fact]
    public void RecognizesTaggedFilesAndUntaggedCdaNames()
    {
        IDocumentViewer viewer = new ClinicalNotesDocumentViewer();
        // A file with a format code is judged by that code alone, so the "CDA/IHE 1.0" code wins
        // over the .xml name while "PDF" rejects a .cda name; with no code the .cda extension
        // decides, ignoring case.
        Assert.True(viewer.CanHandleFile(new File { FormatCode = "CDA/IHE 1.0", Name = "note.xml" }));
        Assert.True(viewer.CanHandleFile(new File { Name = "NOTE.CDA" }));
        Assert.False(viewer.CanHandleFile(new File { Name = "note.xml" }));
        Assert.False(viewer.CanHandleFile(new File { FormatCode = "PDF", Name = "note.cda" }));
    }

    [Fact]
    public void ImportCdaReadsTheMetadata()
    {
        byte[] data = Samples.Bytes(Cda);
        IFile file = new ClinicalNotesDocumentViewer().CreateFile(data, null);
        // With a null name, the file name is the document title followed by the set id's
        // extension; the last line shows that a given name is kept as it is.
        Assert.Equal("Consultation Note set-1001", file.Name);
        // Size is expected to equal the byte count of the imported data.
        Assert.Equal("DOCCLIN text/xml CDA " + data.Length, string.Join(" ", file.ClassCode, file.MimeType, file.ItemType, file.Size));
        string[] keys = { "typeCode", "confidentialityCode", "practiceSettingCode", "healthCareFacilityTypeCode", "serviceId", "patient", "author", "authorInstitution" };
        Assert.Equal("11488-4 N HOSP CARD 2.16.840.1.113883.19.5.3/enc-1990 2.16.840.1.113883.19.5.9/pat-42 2.16.840.1.113883.19.5.1/dr-009 2.16.840.1.113883.19.5.2/ward-1",
            string.Join(" ", keys.Select(k => Show(file.Properties[k]))));
        Assert.Equal(new DateTime(2026, 12, 1, 11, 0, 0), ((IVL_TS)file.Properties["serviceTime"]).high.dateTimeValue);
        Assert.Equal("named", new ClinicalNotesDocumentViewer().CreateFile(data, "named").Name);
    }

    [Fact]
    public void ImportDefaultsAnUnknownFacilityAndAMissingOrInconsistentTime()
    {
        // The first edit turns the facility code into a null-flavored element and the second
        // removes the encounter's effective time, to check the defaults used for both.
        string cda = Cda.Replace("<code code=\"CARD\" codeSystem=\"2.16.840.1.113883.5.10588\" />", "<code nullFlavor=\"UNK\" />")
            .Replace("<effectiveTime><low value=\"20261201090000\" /><high value=\"20261201110000\" /></effectiveTime>", "");
        IFile file = new ClinicalNotesDocumentViewer().CreateFile(Samples.Bytes(cda), null);
        // Where the import test read CARD, an unknown facility code is expected to give HOSP.
        Assert.Equal("HOSP", ((CV)file.Properties["healthCareFacilityTypeCode"]).code);
        // With no effective time, the service time is expected to start at the import moment,
        // which the assert allows within the last minute.
        Assert.InRange(((IVL_TS)file.Properties["serviceTime"]).DateStart.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);

        // Moving the high bound to a time before the low bound must give an interval whose high
        // equals its low.
        file = new ClinicalNotesDocumentViewer().CreateFile(Samples.Bytes(Cda.Replace("20261201110000", "20261201080000")), null);
        IVL_TS time = (IVL_TS)file.Properties["serviceTime"];
        Assert.Equal(time.low.dateTimeValue, time.high.dateTimeValue);
    }

    [Fact]
    public void ImportFailsNamingAMissingMandatoryPart()
    {
        // Without RegexOptions.Singleline the dot stops at line breaks, so this removal only works
        // when the recordTarget start and end tags sit on one line of the sample.
        string cda = Regex.Replace(Cda, "<recordTarget>.*</recordTarget>", "");
        Exception error = Assert.ThrowsAny<Exception>(() => new ClinicalNotesDocumentViewer().CreateFile(Samples.Bytes(cda), null));
        // The error is expected to name the missing element by its path.
        Assert.Contains("recordTarget/patientRole/id", error.Message);
    }

    [Fact]
    public void CloneTakesTheContextAndOnlyTheReferringParticipants()
    {
        IDocumentViewer viewer = Viewer(Cda, null);
        IFile source = viewer.GetFile();
        source.TemplateId = "consult.tpl";
        // The name argument is not used for the clone; the clone is named after the title and the
        // new set id, as the asserts below show.
        IFile clone = viewer.Clone(source, "ignored");
        ClinicalDocument doc = HL7Util.DeserializeString<ClinicalDocument>(ConvertUtil.GetString(clone.Data));
        // The clone keeps the id root but gets a new extension, a new set id and version 1, so it
        // starts a document set of its own.
        Assert.Equal("2.16.840.1.113883.19.5", doc.id.root);
        Assert.NotEqual("doc-1001", doc.id.extension);
        Assert.Equal("Consultation Note " + doc.setId.extension, clone.Name);
        Assert.NotEqual("set-1001", doc.setId.extension);
        Assert.Equal(1, doc.versionNumber.value);
        Assert.Equal("consult.tpl", clone.TemplateId);
        // Author, institution and custodian ids are expected to differ from the source's dr-009
        // and ward-1 seen in the import test, since the clone takes them from the context.
        Assert.Equal("dr-017 ward-3 ward-3", string.Join(" ", doc.authorCollection[0].assignedAuthor.id.extension,
            doc.authorCollection[0].assignedAuthor.representedOrganization.id.extension, doc.custodian.assignedCustodian.representedCustodianOrganization.id.extension));
        // Each author time is expected to equal the document's effective time.
        Assert.Equal(doc.effectiveTime.value, doc.authorCollection[0].time.value);
        Assert.Equal("REF dr-022", doc.participantCollection[0].typeCode + " " + doc.participantCollection[0].associatedEntity.id.extension);
        EncompassingEncounter encounter = doc.componentOf.encompassingEncounter;
        Assert.Equal("enc-2044 GIM", encounter.idCollection[0].extension + " " + encounter.location.healthCareFacility.code.code);
        // Only participants of type REF remain in the clone's encounter.
        Assert.Equal("REF:dr-031", string.Join(" ", encounter.encounterParticipantCollection.Select(p => p.typeCode + ":" + p.assignedEntity.id.extension)));
    }

    [Fact]
    public void NewDocumentIsCreatedFromTheSavedEditor()
    {
        // An empty report list and no file, so New must create the file from the saved editor
        // text.
        IDocumentViewer viewer = Viewer(null, "");
        List<bool> discarded = new List<bool>();
        viewer.ViewerDiscarded += (sender, e) => discarded.Add(e.Changed);
        viewer.New();
        ClinicalNotesForm form = Samples.OpenForm<ClinicalNotesForm>();
        Samples.EditBox(form).Text = Cda;
        Samples.Click(form, "Save");
        // Save raises ViewerDiscarded once, with Changed true.
        Assert.Equal(new[] { true }, discarded);
        // The new file takes the template's Id and the type code read from the saved text, and its
        // Data holds that exact text.
        Assert.Equal("consult.tpl", viewer.GetFile().TemplateId);
        Assert.Equal("11488-4", ((CV)viewer.GetFile().Properties["typeCode"]).code);
        Assert.Equal(Cda, ConvertUtil.GetString(viewer.GetFile().Data));
    }

    [Fact]
    public void OpenEditsTheDocumentAndKeepsItsSignature()
    {
        IDocumentViewer viewer = Viewer(Cda, "");
        // The hash is set before editing, so the assert below checks that saving an edit keeps the
        // stored hash as it is rather than clearing or recomputing it.
        viewer.GetFile().Hash = "c2lnbmVk";
        viewer.Open();
        ClinicalNotesForm form = Samples.OpenForm<ClinicalNotesForm>();
        Assert.Equal(Cda, Samples.EditBox(form).Text);
        Samples.EditBox(form).Text = Cda.Replace("chest pain", "headache");
        Samples.Click(form, "Save");
        Assert.Contains("headache", ConvertUtil.GetString(viewer.GetFile().Data));
        Assert.Equal("c2lnbmVk", viewer.GetFile().Hash);
    }

    [Fact]
    public void PreviewShowsTheDocumentAndReloadsAnother()
    {
        IDocumentViewer viewer = Viewer(Cda, null);
        // The preview control's text holds the document, so the id shows which document is loaded;
        // Reload with a null template switches it to the other file.
        Assert.Contains("doc-1001", viewer.Preview.Control.Text);
        IFile other = viewer.CreateFile(Samples.Bytes(Cda.Replace("doc-1001", "doc-2002")), "other.cda");
        viewer.Preview.Reload(null, other, Samples.Context());
        Assert.Contains("doc-2002", viewer.Preview.Control.Text);
    }

    [Fact]
    public void PrintTakesTheApplicationOneReportOrTheChosenOne()
    {
        // With no template the document text itself is printed; with a single report that report
        // is printed with no choice shown.
        Assert.Contains("chest pain", Samples.Output(() => Viewer(Cda, null).Print(1)));
        Assert.Contains("Report: Summary", Samples.Output(() => Viewer(Cda, "Summary").Print(1)));
        // Registered before Print, because with two reports Print blocks in a modal ReportChoice;
        // the handler selects the second report and confirms.
        Samples.WhenShown<ReportChoice>(choice =>
        {
            Samples.OpenForm<ReportChoice>().Controls.OfType<System.Windows.Forms.ListBox>().First().SelectedIndex = 1;
            Samples.Click(choice, "OK");
        });
        string printed = Samples.Output(() => Viewer(Cda, "Summary;Full record").Print(1));
        Assert.Contains("Report: Full record", printed);
        // Only the chosen report is printed, so the first report's name is absent from the output.
        Assert.DoesNotContain("Summary", printed);
    }

    [Fact]
    public void PrintPreviewShowsTheViewTheReportOrTheChosenOne()
    {
        // With no template the preview is a ClinicalNotesForm whose box is read-only; it stays
        // open after the call, so CloseAll clears it before the next case.
        Viewer(Cda, null).ShowPrintPreview();
        Assert.True(Samples.OpenForm<ClinicalNotesForm>().Controls.OfType<System.Windows.Forms.TextBox>().First().ReadOnly);
        Samples.CloseAll();

        List<string> shown = new List<string>();
        // With a single report, ShowPrintPreview opens a RepViewer directly, and the handler
        // records its title and closes it so the blocked call can return.
        Samples.WhenShown<RepViewer>(report => { shown.Add(report.Text); report.Close(); });
        Viewer(Cda, "Summary").ShowPrintPreview();
        Samples.WhenShown<ReportChoice>(choice =>
        {
            // This handler is registered only once the choice dialog shows, so it catches the
            // RepViewer opened by OK and not an earlier one.
            Samples.WhenShown<RepViewer>(report => { shown.Add(report.Text); report.Close(); });
            Samples.Click(choice, "OK");
        });
        Viewer(Cda, "Summary;Full record").ShowPrintPreview();
        // Clicking OK without changing the selection is expected to preview the first report, so
        // both entries read Summary.
        Assert.Equal(new[] { "Summary", "Summary" }, shown);

        // With the title removed, the preview is expected to fall back to the ClinicalNotesForm
        // showing the document text, even though a report is configured.
        Viewer(Cda.Replace("<title>Consultation Note</title>", ""), "Summary").ShowPrintPreview();
        Assert.Contains("doc-1001", Samples.OpenForm<ClinicalNotesForm>().Controls.OfType<System.Windows.Forms.TextBox>().First().Text);
        Samples.CloseAll();
    }

    [Fact]
    public void SignStoresTheHashOnceAndNeedsAFile()
    {
        IDocumentViewer viewer = Viewer(Cda, null);
        byte[] data = viewer.GetFile().Data;
        Assert.True(viewer.Sign());
        // The stored hash is expected to be the Base64 text of the SHA-256 digest of the file's
        // bytes as they were before signing.
        using (var sha = System.Security.Cryptography.SHA256.Create())
            Assert.Equal(Convert.ToBase64String(sha.ComputeHash(data)), viewer.GetFile().Hash);
        data = viewer.GetFile().Data;
        // A second Sign throws and leaves Data as the same array, so a signed file is not changed
        // again.
        Assert.Equal("File already signed!", Assert.ThrowsAny<Exception>(() => viewer.Sign()).Message);
        Assert.Same(data, viewer.GetFile().Data);
        // A viewer created without a file cannot sign and throws the message checked here.
        Assert.Equal("There is no file to sign.", Assert.ThrowsAny<Exception>(() => Viewer(null, null).Sign()).Message);
    }
}
