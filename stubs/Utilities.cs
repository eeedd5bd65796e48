// Stand-in for the HL7 utility library: XML (de)serialization, the builders of CDA header parts
// from the host's context, readers of those parts, and small conversion and guard helpers.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using MinoTia.DocumentManagement;
using MinoTia.HL7.CDA;
using MinoTia.HL7.ITS;
using MinoTia.Types;

namespace MinoTia.Types
{
    public enum Requirement { Mandatory, Optional }
}

namespace MinoTia.Utilities
{
    public static class ConvertUtil
    {
        public static string GetString(byte[] data) { return Encoding.UTF8.GetString(data); }
        public static byte[] GetBytes(string text) { return Encoding.UTF8.GetBytes(text); }
    }

    public static class Guard
    {
        /// <summary>Throws with the message when the value is null or an empty string.</summary>
        public static void IsNullOrEmpty(object value, string message)
        {
            if (value == null || value as string == "")
                throw new ArgumentException(message);
        }
    }

    public static class HL7Util
    {
        public static T DeserializeString<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public static string SerializeString(object value)
        {
            using (StringWriter writer = new Utf8StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }

        /// <summary>A deep copy through XML; null stays null.</summary>
        public static T XmlClone<T>(T value) where T : class
        {
            return value == null ? null : DeserializeString<T>(SerializeString(value));
        }

        public static CV BuildCV(string code, string codeSystem)
        {
            return new CV { code = code, codeSystem = codeSystem };
        }

        public static CV BuildCV(CE value)
        {
            return value == null ? null : BuildCV(value.code, value.codeSystem);
        }

        public static II BuildIIGuid(string root)
        {
            return new II { root = root, extension = Guid.NewGuid().ToString() };
        }

        /// <summary>A new document set, under the domain root, named after the document's id.</summary>
        public static II BuildSetId(DMContext context, ClinicalDocument doc)
        {
            return new II { root = context.DomainID.root, extension = doc.id.extension };
        }

        public static Author BuildAuthor(DMContext context)
        {
            return new Author
            {
                time = new TS { dateTimeValue = DateTime.Now },
                assignedAuthor = new AssignedAuthor
                {
                    id = XmlClone(context.AuthorId),
                    representedOrganization = new Organization { id = XmlClone(context.AuthorInstitutionId) }
                }
            };
        }

        public static Custodian BuildCustodian(DMContext context)
        {
            Organization organization = new Organization { id = XmlClone(context.AuthorInstitutionId) };
            return new Custodian { assignedCustodian = new AssignedCustodian { representedCustodianOrganization = organization } };
        }

        public static Participant1 BuildOrderingPhysicianParticipant(Encounter encounter)
        {
            return new Participant1 { typeCode = "REF", associatedEntity = new AssociatedEntity { id = XmlClone(encounter.OrderingPhysicianId) } };
        }

        /// <summary>The encounter's header part, with no participants yet and a facility code
        /// element even when the code is unknown.</summary>
        public static EncompassingEncounter BuildEncompassingEncounter(DMContext context, Encounter encounter)
        {
            EncompassingEncounter result = new EncompassingEncounter();
            result.idCollection = new Collection<II>();
            result.idCollection.Add(XmlClone(encounter.Id));
            result.effectiveTime = XmlClone(encounter.Time);
            result.encounterParticipantCollection = new EncounterParticipantCollection();
            CE code = XmlClone(encounter.HealthCareFacilityCode) ?? new CE();
            result.location = new Location { healthCareFacility = new HealthCareFacility { code = code } };
            return result;
        }

        public static CE GetCode(Requirement requirement, ClinicalDocument doc)
        {
            return Get(requirement, doc.code, "code");
        }

        public static CE GetConfidentialityCode(Requirement requirement, ClinicalDocument doc)
        {
            return Get(requirement, doc.confidentialityCode, "confidentialityCode");
        }

        public static CE GetHealthCareFacilityCode(Requirement requirement, ClinicalDocument doc)
        {
            EncompassingEncounter encounter = GetEncounter(doc);
            return Get(requirement, encounter?.location?.healthCareFacility?.code, "componentOf/encompassingEncounter/location/healthCareFacility/code");
        }

        public static IVL_TS GetEncompassingEncounterTime(Requirement requirement, ClinicalDocument doc)
        {
            return Get(requirement, GetEncounter(doc)?.effectiveTime, "componentOf/encompassingEncounter/effectiveTime");
        }

        public static II GetEncompassingEncounterFirstId(Requirement requirement, ClinicalDocument doc)
        {
            return Get(requirement, GetEncounter(doc)?.idCollection?.FirstOrDefault(), "componentOf/encompassingEncounter/id");
        }

        public static II GetPatientId(Requirement requirement, ClinicalDocument doc)
        {
            return Get(requirement, doc.recordTarget?.patientRole?.id, "recordTarget/patientRole/id");
        }

        public static II GetAuthorId(Requirement requirement, ClinicalDocument doc)
        {
            return Get(requirement, doc.authorCollection?.FirstOrDefault()?.assignedAuthor?.id, "author/assignedAuthor/id");
        }

        public static II GetAuthorInsitutionId(Requirement requirement, ClinicalDocument doc)
        {
            return Get(requirement, doc.authorCollection?.FirstOrDefault()?.assignedAuthor?.representedOrganization?.id, "author/assignedAuthor/representedOrganization/id");
        }

        /// <summary>A high bound earlier than the low one becomes the low one.</summary>
        public static void EnsureConsistency(ref IVL_TS interval)
        {
            if (interval.low != null && interval.high != null && interval.high.dateTimeValue < interval.low.dateTimeValue)
                interval.high = XmlClone(interval.low);
        }

        private static EncompassingEncounter GetEncounter(ClinicalDocument doc)
        {
            return doc.componentOf?.encompassingEncounter;
        }

        private static T Get<T>(Requirement requirement, T value, string path) where T : class
        {
            if (value == null && requirement == Requirement.Mandatory)
                throw new Exception("The clinical document has no " + path + ".");
            return value;
        }
    }

    public static class CdaCloner
    {
        /// <summary>Copies the participants of the given type code.</summary>
        public static void CloneParticipants(EncounterParticipantCollection from, EncounterParticipantCollection to, string typeCode)
        {
            if (from == null) return;
            foreach (EncounterParticipant participant in from)
                if (participant.typeCode == typeCode)
                    to.Add(HL7Util.XmlClone(participant));
        }

        /// <summary>The authors' times take the document's effective time.</summary>
        public static void CloneDates(ref ClinicalDocument doc)
        {
            if (doc.authorCollection == null) return;
            foreach (Author author in doc.authorCollection)
                author.time = HL7Util.XmlClone(doc.effectiveTime);
        }
    }

    public static class NameProposer
    {
        public static string GetFileSetId(string xml)
        {
            II setId = HL7Util.DeserializeString<ClinicalDocument>(xml).setId;
            return setId == null ? null : setId.extension;
        }
    }
}
