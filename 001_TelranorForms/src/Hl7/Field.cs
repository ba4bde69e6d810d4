/*
 * One named export field with its list of string values, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace Telranor.Forms.Hl7
{
    public class Field
    {
        public string Name { get; set; }
        public List<string> Values { get; set; }

        public Field()
        {            
            Values = new List<string>();
        }

    }
}
