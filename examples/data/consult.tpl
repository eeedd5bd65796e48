<?xml version="1.0" encoding="utf-8"?>
<TemplateDefinition>
  <ArchetypeDefinition>archetype (adl_version=1.4)
	CDA-ClinicalDocument.consultation.v1
concept
	[at0000]
definition
	ClinicalDocument[at0000] matches {
		code matches {
			CE[at0001] matches {
				code matches {"11488-4"}
				codeSystem matches {"2.16.840.1.113883.6.1"}
			}
			CE[at0002] matches {
				code matches {"34117-2"}
				codeSystem matches {"2.16.840.1.113883.6.1"}
			}
		}
		title matches {
			ST[at0003] matches {
				text matches {"Consultation Note"}
			}
		}
	}
</ArchetypeDefinition>
  <Forms>
    <FormDefinition>
      <Sections>
        <SectionDefinition><Code>10164-2</Code><CodeSystem>2.16.840.1.113883.6.1</CodeSystem></SectionDefinition>
        <SectionDefinition><Code>29545-1</Code><CodeSystem>2.16.840.1.113883.6.1</CodeSystem></SectionDefinition>
      </Sections>
    </FormDefinition>
    <FormDefinition>
      <Sections>
        <SectionDefinition><Code>29545-1</Code><CodeSystem>2.16.840.1.113883.6.1</CodeSystem></SectionDefinition>
        <SectionDefinition><Code>10164-2</Code><CodeSystem>2.16.840.1.113883.19.5.99</CodeSystem></SectionDefinition>
      </Sections>
    </FormDefinition>
  </Forms>
  <ReportList>Summary;Full record</ReportList>
</TemplateDefinition>
