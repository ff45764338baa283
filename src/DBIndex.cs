/*
 * Records the columns an index should have and classifies it against a dictionary of existing
 * indexes, whose keys this code looks up as lowercased index names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAIndexBuilder
{
    class DBIndex
    {
        public string Name { get; set; }
        public string TableName { get; set; }
        public List<string> Keys;
        public List<string> IncludeColumns;

        public DBIndex(string name, string tblName)
        {
            this.Name = name;
            TableName = tblName;
            Keys = new List<string>();
            IncludeColumns = new List<string>();
        }

        public void AddColumn(string colName, int keyOrdinal)
        {
            // A positive ordinal makes the column a key; zero or negative makes it an included
            // column.
            if (keyOrdinal > 0)
                Keys.Add(colName);
            else
                IncludeColumns.Add(colName);
        }

        public IndexState State(Dictionary<string, IndexInfo> ndxlist)
        {
            // Deleted is the result when the name is absent from the dictionary.
            var ret = IndexState.Deleted;

            if (ndxlist.ContainsKey(Name.ToLower()))
            {
                if (Keys.Count == 0)
                {
                    ret = IndexState.Missing; // present, but we didn't find any metadata to define what it SHOULD look like.
                }
                else
                {
                    // OutOfSync stays the result unless the keys match and the include count
                    // equals one of the two expected counts.
                    ret = IndexState.OutOfSync;
                    var exist = ndxlist[Name.ToLower()];
                    if (!String.IsNullOrEmpty(exist.AggressiveSQL) && exist.KeysMatch(Keys) && IncludeColumns.Count() == exist.AIncludeCount)
                        ret = IndexState.Aggressive;
                    // Aggressive takes precedence, so if both counts are 2, AggressiveSQL is
                    // non-empty and the keys match, the result is Aggressive.
                    if (ret != IndexState.Aggressive && exist.KeysMatch(Keys) && IncludeColumns.Count() == exist.NIncludeCount)
                        ret = IndexState.Normal;
                }
            }
            return ret;
        }
    }
}
