using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DNAIndexBuilder
{
    /// <summary>
    /// Reads the expected and the existing indexes and upgrades them, for the window and for -a.
    /// </summary>
    static class IndexUpgrader
    {
        private static readonly Regex CreateIndexRegex = new Regex(@"INDEX\s+(\w+)\s+ON\s+(\w+)\s*\(([^)]*)\)(\s*INCLUDE\s*\(([^)]*)\))?", RegexOptions.IgnoreCase);

        /// <summary>
        /// Reads normal.sql and aggressive.sql from the program's folder, one statement a line.
        /// </summary>
        public static Dictionary<string, IndexInfo> LoadDefinitions()
        {
            var ndxlist = new Dictionary<string, IndexInfo>();
            foreach (string variant in new[] { "normal", "aggressive" })
            {
                foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, variant + ".sql")))
                {
                    LoadStatement(ndxlist, line, variant == "aggressive");
                }
            }
            return ndxlist;
        }

        /// <summary>
        /// Fills the IndexInfo of a CREATE INDEX statement's index, keyed by its lower-cased name.
        /// </summary>
        public static void LoadStatement(Dictionary<string, IndexInfo> ndxlist, string sql, bool aggressive)
        {
            Match match = CreateIndexRegex.Match(sql);
            if (!match.Success)
                return;

            string name = match.Groups[1].Value.ToLower();
            if (!ndxlist.ContainsKey(name))
                ndxlist[name] = new IndexInfo();

            IndexInfo info = ndxlist[name];
            info.TableName = match.Groups[2].Value;
            info.KeyColumns = match.Groups[3].Value.Split(',').Select(c => c.Trim()).ToList();
            int includeCount = match.Groups[5].Success ? match.Groups[5].Value.Split(',').Length : 0;
            if (aggressive)
            {
                info.AggressiveSQL = sql;
                info.AKeyCount = info.KeyColumns.Count;
                info.AIncludeCount = includeCount;
            }
            else
            {
                info.NormalSQL = sql;
                info.NKeyCount = info.KeyColumns.Count;
                info.NIncludeCount = includeCount;
            }
        }

        /// <summary>
        /// The indexes ReadIndexInfo finds, plus one with no columns for each expected index that
        /// the database lacks, so that its State gives Missing.
        /// </summary>
        public static Dictionary<string, DBIndex> ReadIndexes(DBHelper db, Dictionary<string, IndexInfo> ndxlist)
        {
            var indexes = new Dictionary<string, DBIndex>();
            db.ReadIndexInfo(indexes);
            foreach (var pair in ndxlist)
            {
                if (!indexes.ContainsKey(pair.Key))
                    indexes[pair.Key] = new DBIndex(pair.Key, pair.Value.TableName);
            }
            return indexes;
        }

        /// <summary>
        /// Builds each expected index that is Missing or OutOfSync, dropping an existing one first;
        /// the aggressive upgrade uses the aggressive SQL where there is one, Normal indexes too.
        /// </summary>
        public static void Upgrade(DBHelper db, bool aggressive)
        {
            var ndxlist = LoadDefinitions();
            var indexes = ReadIndexes(db, ndxlist);
            foreach (var pair in ndxlist)
            {
                IndexState state = indexes[pair.Key].State(ndxlist);
                bool useAggressive = aggressive && pair.Value.HasAggressiveSQL;
                if (state == IndexState.Missing || state == IndexState.OutOfSync || (useAggressive && state == IndexState.Normal))
                {
                    if (state != IndexState.Missing)
                        db.ExecuteNonQuery(String.Format("DROP INDEX [{0}] ON [{1}]", pair.Key, pair.Value.TableName));
                    db.ExecuteNonQuery(useAggressive ? pair.Value.AggressiveSQL : pair.Value.NormalSQL);
                }
            }
        }
    }
}
