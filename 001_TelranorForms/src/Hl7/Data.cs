/*
 * Holds the fields collected for an HL7 export together with a format version, and finds a field
 * by exact, case-sensitive name so repeated fields can be merged.
 */
using System;
using System.Collections.Generic;

namespace Telranor.Forms.Hl7
{
    public class Data
    {
        private const int HL7_DATA_VERSION = 1;

        public int Version { get; set; }
        public List<Field> Fields { get; set; }

        public Data()
        {
            Version = HL7_DATA_VERSION;
            Fields = new List<Field>();
        }

        /// <summary>
        /// Linear scan that returns the first field whose Name equals fieldName, or null when none
        /// matches.
        /// </summary>
        public Field GetFieldByName(string fieldName)
        {
            foreach(Field field in Fields)
            {
                if (field.Name == fieldName)
                {
                    return field;
                }
            }

            return null;
        }
    }
}
