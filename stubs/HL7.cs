// Stand-in for the HL7 v3 data types and CDA R2 object library: the header parts of a
// ClinicalDocument that the plug-ins reach, mapped to CDA R2 element names in urn:hl7-org:v3.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace MinoTia.HL7.ITS
{
    public class II
    {
        [XmlAttribute] public string root;
        [XmlAttribute] public string extension;
    }

    public class CE
    {
        [XmlAttribute] public string code;
        [XmlAttribute] public string codeSystem;
    }

    public class CV : CE
    {
    }

    public class TS
    {
        private static readonly string[] Formats = { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd" };

        [XmlIgnore] public DateTime dateTimeValue;

        /// <summary>The HL7 form of the time; a fraction or time zone that follows is not kept.</summary>
        [XmlAttribute]
        public string value
        {
            get { return dateTimeValue.ToString(Formats[0], CultureInfo.InvariantCulture); }
            set
            {
                string digits = value.Split('.', '+', '-')[0];
                dateTimeValue = DateTime.ParseExact(digits, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
        }
    }

    public class INT
    {
        [XmlAttribute] public int value;

        public INT() { }
        public INT(int value) { this.value = value; }
    }

    public class ST
    {
        [XmlText] public string text;
    }

    public class IVL_TS
    {
        public TS low;
        public TS high;

        [XmlIgnore]
        public DateTime? DateStart
        {
            get { return low == null ? (DateTime?)null : low.dateTimeValue; }
            set { low = value == null ? null : new TS { dateTimeValue = value.Value }; }
        }
    }
}

namespace MinoTia.HL7.CDA
{
    using MinoTia.HL7.ITS;

    public class Collection<T> : List<T>
    {
    }

    [XmlRoot(Namespace = "urn:hl7-org:v3")]
    public class ClinicalDocument
    {
        public II id;
        public CE code;
        public ST title;
        public TS effectiveTime;
        public CE confidentialityCode;
        public II setId;
        public INT versionNumber;
        public RecordTarget recordTarget;
        [XmlElement("author")] public Collection<Author> authorCollection;
        public Custodian custodian;
        [XmlElement("participant")] public Participant1Collection participantCollection;
        public Component1 componentOf;
        /// <summary>The rest of the document (its body among it), kept as it is.</summary>
        [XmlAnyElement] public XmlElement[] other;
    }

    public class RecordTarget { public PatientRole patientRole; }
    public class PatientRole { public II id; }

    public class Author
    {
        public TS time;
        public AssignedAuthor assignedAuthor;
    }

    public class AssignedAuthor
    {
        public II id;
        public Organization representedOrganization;
    }

    public class Organization { public II id; }

    public class Custodian { public AssignedCustodian assignedCustodian; }
    public class AssignedCustodian { public Organization representedCustodianOrganization; }

    public class Participant1
    {
        [XmlAttribute] public string typeCode;
        public AssociatedEntity associatedEntity;
    }

    public class AssociatedEntity { public II id; }
    public class Participant1Collection : Collection<Participant1> { }

    public class Component1 { public EncompassingEncounter encompassingEncounter; }

    public class EncompassingEncounter
    {
        [XmlElement("id")] public Collection<II> idCollection;
        public IVL_TS effectiveTime;
        [XmlElement("encounterParticipant")] public EncounterParticipantCollection encounterParticipantCollection;
        public Location location;
    }

    public class EncounterParticipant
    {
        [XmlAttribute] public string typeCode;
        public AssociatedEntity assignedEntity;
    }

    public class EncounterParticipantCollection : Collection<EncounterParticipant> { }

    public class Location { public HealthCareFacility healthCareFacility; }
    public class HealthCareFacility { public CE code; }
}
