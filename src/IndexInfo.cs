using System.Collections.Generic;
using System.Linq;

namespace DNAIndexBuilder
{
    /// <summary>
    /// Holds one index definition for a table: its key columns plus the normal and aggressive SQL
    /// used to build it, with key and include counts for each variant.
    /// </summary>
    class IndexInfo
    {

        public IndexInfo() {
            NormalSQL = "";
            AggressiveSQL = "";
            NKeyCount = 0;
            NIncludeCount = 0;
            AKeyCount = 0;
            AIncludeCount = 0;
        }

        public List<string> KeyColumns;
        public string NormalSQL { get; set; }
        public string AggressiveSQL { get; set; }
        public string TableName { get; set; }
        public int NKeyCount { get; set; }
        public int NIncludeCount { get; set; }
        public int AKeyCount { get; set; }
        public int AIncludeCount { get; set; }

        public bool HasAggressiveSQL {
            get
            {
                return !string.IsNullOrEmpty(AggressiveSQL);
            }
        }

        /// <summary>
        /// True only when both lists have the same length and the same names in the same order,
        /// ignoring case; KeyColumns must not be null.
        /// </summary>
        public bool KeysMatch(IEnumerable<string> inKeys)
        {

            bool match = false;

            if (inKeys.Count() == KeyColumns.Count())
            {
                string[] keys = inKeys.ToArray();

                match = true;

                for (int i = 0; i < KeyColumns.Count; i++)
                {
                    if (keys[i].ToLower() != KeyColumns[i].ToLower())
                    {
                        match = false;
                        break;
                    }

                }
            }

            return match;
        }





    }
}
