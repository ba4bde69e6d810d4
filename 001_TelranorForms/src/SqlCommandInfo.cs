using System.Collections.Generic;

namespace Telranor.Forms
{
    // holds an SQL statement together with its named parameters
    internal class SqlCommandInfo
    {
        public string SqlText { get; set; }
        public Dictionary<string, object> Parameters => _parameters;
        private Dictionary<string, object> _parameters = new Dictionary<string, object>();
    }
}
