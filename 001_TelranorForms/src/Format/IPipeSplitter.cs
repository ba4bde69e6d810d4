/*
 * Contract that splits one input string into a list of strings.
 */
using System.Collections.Generic;

namespace Telranor.Forms.Format
{
    public interface IPipeSplitter
    {
        List<string> Split(string input);
    }
}
