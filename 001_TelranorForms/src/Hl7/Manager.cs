/*
 * Turns a form's save events into one merged set of HL7 fields and hands it to a writer, which
 * saves it as a timestamped XML file in the configured export folder. Export runs CreateHl7Data
 * and then WriteData. It returns false when the folder is missing or the writer fails.
 */
using System;
using System.IO;

namespace Telranor.Forms.Hl7
{
    internal class Manager
    {
        private IWriter _writer;

        public Manager() 
        {
            _writer = new Writer();

        }

        public bool Export(Info.Form form)
        {
            Data hl7Data = CreateHl7Data(form);

            return WriteData(hl7Data);
        }

        private bool WriteData(Data hl7Data)
        {
            // Millisecond precision keeps two exports made in the same second from sharing a file
            // name.
            string timestamp = DateTime.Now.ToString("yyyy_MM_dd__HH_mm_ss__fff");
            string filename = String.Format("hl7_export__{0}.xml", timestamp);
            // A missing export folder returns false before anything is written.
            if (Directory.Exists(Settings.Hl7ExportPath) == false)
            {
                return false;
            }

            _writer.XmlPath = Path.Combine(Settings.Hl7ExportPath, filename);
            return _writer.Write(hl7Data, Telranor.Forms.Hl7.Format.GD);
        }

        private Data CreateHl7Data(Info.Form form)
        {
            Data hl7Data = new Data();
            // Save events are visited in order, so a field name seen again takes the Values of the
            // later event: a field saved as "a" and later as "b" exports only "b".
            foreach (Info.SaveEvent saveEvent in form.Data.SaveEvents)
            {
                foreach (Info.Field formField in saveEvent.Fields)
                {
                    Field hl7Field = hl7Data.GetFieldByName(formField.Name);
                    if (hl7Field == null)
                    {
                        hl7Field = FormFieldToHl7Field(formField);

                        hl7Data.Fields.Add(hl7Field);
                    }
                    else
                    {
                        // The list reference is assigned, so the export field and the form field
                        // share one list.
                        hl7Field.Values = formField.Values;
                    }
                }
            }

            return hl7Data;
        }

        private Field FormFieldToHl7Field(Info.Field formField)
        {
            return new Field
            {
                Name = formField.Name,
                Values = formField.Values
            };
        }

    }
}
