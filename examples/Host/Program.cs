// The example host: does the document-management host's part for one job, named by a verb. It
// reads the context from context.xml beside the first file, picks the plug-in whose
// FilterPattern fits the file, saves what the plug-in hands back and prints the metadata.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using MinoTia.DocumentManagement;
using MinoTia.DocumentManagement.Designers;
using MinoTia.DocumentManagement.Viewers;
using MinoTia.HL7.ITS;
using MinoTia.Plugins;

static class Program
{
    /// <summary>
    /// Main prints this text after "error: " on standard error, with exit code 1, when there are
    /// fewer than two arguments or when RunViewer gets a verb it does not know.
    /// </summary>
    const string Usage = "verbs: import FILE [NAME] | use FILE | edit FILE | new FILE | new-doc TEMPLATE OUT | open FILE [TEMPLATE]"
        + " | clone FILE OUT [NAME] | preview FILE [FILE2] | print FILE [TEMPLATE] | print-preview FILE [TEMPLATE] | sign FILE";

    /// <summary>
    /// A single viewer instance serves every verb, and each run of the program handles one verb.
    /// </summary>
    static readonly IDocumentViewer Viewer = new ClinicalNotesDocumentViewer();
    /// <summary>
    /// Main sets this before Run is called, and every Initialize and Reload call hands it on to the
    /// plug-in.
    /// </summary>
    static DMContext _context;

    /// <summary>
    /// Windows Forms windows and dialogs expect a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // An exception thrown in a form's event handler while the loop below pumps messages comes
        // here. It is written to standard error, and Main still returns 0.
        Application.ThreadException += (sender, e) => Console.Error.WriteLine("error: " + e.Exception.Message);
        try
        {
            // Both a verb and a file are needed, so "import" on its own fails here with the usage
            // text.
            if (args.Length < 2) throw new ArgumentException(Usage);
            // The path is made full first so that a bare file name resolves against the current
            // directory. For example, "import notes/a.xml" reads notes/context.xml. For new-doc,
            // the file beside which context.xml is read is the TEMPLATE.
            string contextFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1])), "context.xml");
            using (Stream stream = System.IO.File.OpenRead(contextFile))
                _context = (DMContext)new XmlSerializer(typeof(DMContext)).Deserialize(stream);
            // The third and fourth arguments are optional and arrive as null when absent. Only
            // clone uses the fourth.
            Run(args[0], args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
        // Run returns as soon as a plug-in has shown its window. This loop keeps pumping messages
        // until every form is closed, so the Discarded handlers run before the program exits. A
        // verb that leaves no form open ends at once.
        while (Application.OpenForms.Count > 0)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return 0;
    }

    static void Run(string verb, string path, string arg, string arg2)
    {
        // A file that fits the viewer's pattern is imported as a document. Any other file goes to
        // a designer and becomes a template.
        if (verb == "import" && Fits(Viewer.FilterPattern, path))
        {
            // CanHandleFile is given a record holding only the file name. Its answer is printed
            // but plays no part in the choice.
            Console.WriteLine("CanHandleFile: " + Viewer.CanHandleFile(new MinoTia.DocumentManagement.File { Name = Path.GetFileName(path) }));
            Print(Viewer.DisplayName, Viewer.CreateFile(System.IO.File.ReadAllBytes(path), arg));
        }
        else if (verb == "import")
            Print(Designer(path).DisplayName, LoadTemplate(path, arg));
        else if (verb == "use")
            Console.WriteLine(Designer(path).GetTemplateUse(LoadTemplate(path, null)));
        else if (verb == "edit" || verb == "new")
        {
            IFormDesigner designer = Designer(path);
            // For "new", FILE need not exist: the designer is chosen by its name alone, and FILE
            // is only written when the designer closes with changes.
            designer.Initialize(verb == "edit" ? LoadTemplate(path, null) : null, _context);
            designer.DesignerDiscarded += delegate(object sender, DesignerDiscardedEventArgs e)
            {
                Console.WriteLine("DesignerDiscarded: " + e.Changed);
                if (!e.Changed) return;
                System.IO.File.WriteAllBytes(path, designer.GetTemplate().Data);
                Print(designer.DisplayName, designer.GetTemplate());
            };
            // The handler is attached before the window opens, so a discard made in the window
            // always reaches it.
            if (verb == "edit") designer.Edit(); else designer.New();
        }
        else if (verb == "clone")
        {
            IFile file = LoadFile(path);
            // Clone runs on a viewer initialised with the source file and no template. Here arg is
            // OUT and arg2 is the optional NAME.
            Viewer.Initialize(null, file, _context);
            IFile clone = Viewer.Clone(file, arg2);
            // Only the clone's data is written. No ".hash" file is written beside OUT.
            System.IO.File.WriteAllBytes(arg, clone.Data);
            Print(Viewer.DisplayName, clone);
        }
        else
            RunViewer(verb, path, arg);
    }

    static void RunViewer(string verb, string path, string arg)
    {
        bool newDocument = verb == "new-doc";
        // new-doc reads its template from FILE. For preview, the third argument is a second
        // document, not a template. The other verbs take it as an optional template, so "open
        // a.xml t.adl" loads t.adl while "preview a.xml b.xml" uses no template.
        ITemplate template = newDocument ? LoadTemplate(path, null) : arg != null && verb != "preview" ? LoadTemplate(arg, null) : null;
        // new-doc writes its result to OUT, while every other verb writes back over FILE.
        string output = newDocument ? arg : path;
        Viewer.Initialize(template, newDocument ? null : LoadFile(path), _context);
        Viewer.ViewerDiscarded += delegate(object sender, ViewerDiscardedEventArgs e)
        {
            Console.WriteLine("ViewerDiscarded: " + e.Changed);
            // The document is fetched when the viewer closes, so it includes the edits made in the
            // window.
            if (e.Changed) Save(Viewer.GetFile(), output);
        };
        switch (verb)
        {
            case "new-doc": Viewer.New(); break;
            case "open": Viewer.Open(); break;
            case "print": Viewer.Print(1); break;
            case "print-preview": Viewer.ShowPrintPreview(); break;
            case "sign":
                Console.WriteLine("Sign: " + Viewer.Sign());
                // The document is saved right after Sign, whatever Sign returned.
                Save(Viewer.GetFile(), path);
                break;
            case "preview":
                Form form = new Form { Text = Viewer.DisplayName, Width = 800, Height = 600 };
                form.Controls.Add(Viewer.Preview.Control);
                // The preview first shows FILE through Initialize. A second file, when given,
                // replaces it through Reload with no template.
                if (arg != null) Viewer.Preview.Reload(null, LoadFile(arg), _context);
                form.Show();
                break;
            default: throw new ArgumentException(Usage);
        }
    }

    static bool Fits(string pattern, string path)
    {
        // A leading '*' is dropped, so "*.adl" fits any path ending in ".adl", in any case, such
        // as "A.ADL". A pattern of "*" or "" fits every path.
        return path.EndsWith(pattern.TrimStart('*'), StringComparison.OrdinalIgnoreCase);
    }

    static IFormDesigner Designer(string path)
    {
        // The first designer whose pattern fits wins, and the ADL designer is tried first.
        IFormDesigner[] designers = { new ADLFormDesigner(), new ClinicalNotesFormDesigner() };
        return designers.FirstOrDefault(d => Fits(d.FilterPattern, path)) ?? throw new ArgumentException("No plug-in takes " + path);
    }

    static ITemplate LoadTemplate(string path, string name)
    {
        ITemplate template = Designer(path).CreateTemplate(System.IO.File.ReadAllBytes(path), name ?? Path.GetFileName(path));
        // Id is set to the file name after creation and replaces any Id that CreateTemplate gave.
        template.Id = Path.GetFileName(path);
        return template;
    }

    /// <summary>A stored document: its data, and its signature kept beside it.</summary>
    static IFile LoadFile(string path)
    {
        IFile file = Viewer.CreateFile(System.IO.File.ReadAllBytes(path), Path.GetFileName(path));
        // The signature is read from a text file named after the document with ".hash" added, for
        // example note.xml.hash.
        if (System.IO.File.Exists(path + ".hash")) file.Hash = System.IO.File.ReadAllText(path + ".hash");
        return file;
    }

    static void Save(IFile file, string path)
    {
        System.IO.File.WriteAllBytes(path, file.Data);
        // When the file has no Hash, an existing ".hash" file is left as it is.
        if (!string.IsNullOrEmpty(file.Hash)) System.IO.File.WriteAllText(path + ".hash", file.Hash);
        Print(Viewer.DisplayName, file);
    }

    static void Print(string plugin, IFile file)
    {
        Console.WriteLine(plugin + ":");
        // Data, Properties and Hash are left out of this reflection pass. Properties is walked
        // separately below.
        foreach (PropertyInfo property in typeof(IFile).GetProperties().Where(p => p.Name != "Data" && p.Name != "Properties" && p.Name != "Hash"))
            PrintLine(property.Name, property.GetValue(file));
        foreach (var pair in file.Properties)
            PrintLine(pair.Key, pair.Value);
    }

    static void PrintLine(string name, object value)
    {
        string text = Show(value);
        // Empty values, a bare "0" (for example a Size of 0) and the default DateTime are not
        // printed. DateTime needs its own check because it is IFormattable and would otherwise
        // print as text.
        if (text != "" && text != "0" && !(value is DateTime && (DateTime)value == default(DateTime)))
            Console.WriteLine("  {0}: {1}", name, text);
    }

    static string Show(object value)
    {
        if (value == null) return "";
        // A TS is shown by its value text rather than through the field walk at the end.
        if (value is TS) return ((TS)value).value;
        // Strings are handled before IEnumerable because a string is also a sequence of chars.
        if (value is string || value is IFormattable) return Convert.ToString(value, CultureInfo.InvariantCulture);
        if (value is IEnumerable) return "[" + string.Join(", ", ((IEnumerable)value).Cast<object>().Select(Show)) + "]";
        // Any other object becomes its public fields as name=text, leaving out empty ones. For
        // example, an II with root "1.2" and no extension shows as "root=1.2". An object with no
        // non-empty fields gives "", which PrintLine drops.
        return string.Join(" ", value.GetType().GetFields().Select(f => new { f.Name, Text = Show(f.GetValue(value)) })
            .Where(f => f.Text != "").Select(f => f.Name + "=" + f.Text));
    }
}
