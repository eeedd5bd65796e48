// Stand-in for the archetype (ADL) library and the clinical-notes template definition.
// The archetype reads a small ADL subset: after the line "definition", a node
// "Type[atNNNN] matches { attribute* }", where an attribute is "name matches { node+ }" or
// "name matches {"text"}". Its defined object is an instance of the root node's HL7 class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MinoTia.Archetypes.Model
{
    public class Match
    {
        private readonly List<object> _values;

        public Match(List<object> values) { _values = values; }

        public object FirstValue { get { return _values.Count > 0 ? _values[0] : null; } }
    }

    public class Archetype
    {
        private readonly Dictionary<object, Dictionary<string, List<object>>> _variants = new Dictionary<object, Dictionary<string, List<object>>>();
        private List<string> _tokens;
        private int _position;

        public Archetype(string path)
        {
            Read(File.ReadAllText(path));
        }

        private Archetype() { }

        internal static Archetype FromText(string text)
        {
            Archetype archetype = new Archetype();
            archetype.Read(text);
            return archetype;
        }

        public object DefinedObject { get; private set; }

        private void Read(string text)
        {
            System.Text.RegularExpressions.Match start = Regex.Match(text, @"^definition\s*$", RegexOptions.Multiline);
            if (!start.Success)
                throw new FormatException("The archetype has no definition.");
            _tokens = Regex.Matches(text.Substring(start.Index + start.Length), "\"[^\"]*\"|[{}]|[^\\s{}\"]+")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToList();
            DefinedObject = ReadNode();
        }

        /// <summary>The alternatives that the archetype gives for an attribute of one of its objects.</summary>
        public Match GetVariants(object definedObject, string attribute)
        {
            Dictionary<string, List<object>> attributes;
            List<object> values;
            if (_variants.TryGetValue(definedObject, out attributes) && attributes.TryGetValue(attribute, out values))
                return new Match(values);
            return new Match(new List<object>());
        }

        private object ReadNode()
        {
            string name = Next();
            string typeName = name.Contains("[") ? name.Substring(0, name.IndexOf('[')) : name;
            Type type = typeof(HL7.CDA.ClinicalDocument).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == typeName && t.Namespace.StartsWith("MinoTia.HL7"));
            if (type == null)
                throw new FormatException("Unknown archetype type: " + typeName);
            object node = Activator.CreateInstance(type);
            Dictionary<string, List<object>> attributes = new Dictionary<string, List<object>>();
            _variants[node] = attributes;
            Expect("matches");
            Expect("{");
            while (Peek() != "}")
            {
                string attribute = Next();
                Expect("matches");
                Expect("{");
                List<object> values = new List<object>();
                while (Peek() != "}")
                    values.Add(Peek().StartsWith("\"") ? Next().Trim('"') : ReadNode());
                Next();
                FieldInfo field = type.GetField(attribute);
                if (field == null)
                    throw new FormatException(typeName + " has no attribute " + attribute);
                if (values.Count > 0)
                    field.SetValue(node, values[0]);
                attributes[attribute] = values;
            }
            Next();
            return node;
        }

        private string Peek()
        {
            if (_position >= _tokens.Count)
                throw new FormatException("The archetype definition ends too soon.");
            return _tokens[_position];
        }

        private string Next()
        {
            string token = Peek();
            _position++;
            return token;
        }

        private void Expect(string token)
        {
            if (Next() != token)
                throw new FormatException("Expected '" + token + "' in the archetype definition.");
        }
    }
}

namespace MinoTia.Templates
{
    using MinoTia.Archetypes.Model;

    public class TemplateDefinition
    {
        public string ArchetypeDefinition;
        public List<FormDefinition> Forms = new List<FormDefinition>();
        public string ReportList;

        [System.Xml.Serialization.XmlIgnore]
        public Archetype Archetype { get; private set; }

        public void ParseArchetype()
        {
            Archetype = Archetype.FromText(ArchetypeDefinition);
        }
    }

    public class FormDefinition
    {
        public List<SectionDefinition> Sections = new List<SectionDefinition>();
    }

    public class SectionDefinition
    {
        public string Code;
        public string CodeSystem;
    }
}
