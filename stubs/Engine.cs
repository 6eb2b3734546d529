// Stand-in for the HiveQL language engine, which can't be had here: keyword and identifier
// completion, and a scan for open strings, unpaired parentheses and statements that don't begin
// with a HiveQL statement keyword. It is no full HiveQL parser and knows no metastore.
using Microsoft.WindowsAzure.HDIStudio.Business.Intellisense.Compile;
using Microsoft.WindowsAzure.HDIStudio.VsExtension.HQLLanguageService.SyntaxHighlight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.WindowsAzure.HDIStudio.VsExtension.HQLLanguageService.Intellisense
{
    public class Engine
    {
        static readonly string[] StatementKeywords = ("SELECT FROM WITH INSERT CREATE DROP ALTER TRUNCATE USE SHOW DESCRIBE DESC EXPLAIN " +
            "LOAD SET RESET ADD DELETE UPDATE MERGE MSCK ANALYZE GRANT REVOKE EXPORT IMPORT").Split(' ');

        static readonly string[] Keywords = StatementKeywords.Concat(("WHERE GROUP BY ORDER SORT CLUSTER DISTRIBUTE HAVING LIMIT JOIN " +
            "LEFT RIGHT FULL OUTER INNER SEMI CROSS LATERAL VIEW ON AS AND OR NOT IN IS NULL LIKE RLIKE BETWEEN CASE WHEN THEN ELSE END " +
            "DISTINCT ALL UNION OVERWRITE INTO TABLE DATABASE SCHEMA EXTERNAL TEMPORARY IF EXISTS PARTITION PARTITIONED ROW FORMAT " +
            "DELIMITED FIELDS TERMINATED STORED LOCATION DATA LOCAL INPATH VALUES TABLES TRUE FALSE TINYINT SMALLINT INT BIGINT FLOAT " +
            "DOUBLE DECIMAL BOOLEAN STRING VARCHAR CHAR DATE TIMESTAMP BINARY ARRAY MAP STRUCT").Split(' ')).ToArray();

        public static Engine Instance { get; } = new Engine();

        /// <summary>
        /// Keywords, then identifiers that stand in fullCode before codeLength, that start with token, ignoring case.
        /// The word that ends at codeLength is the one being typed and is not offered.
        /// </summary>
        public List<HiveToken> GetCompletionList(string filePath, string fullCode, int codeLength, string token)
        {
            List<HiveToken> list = Keywords.Where(k => k.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                .Select(k => new HiveToken { Text = k, Kind = "Keyword" }).ToList();
            foreach (Match m in Regex.Matches(fullCode.Substring(0, codeLength), @"\b[A-Za-z_]\w*"))
            {
                if (m.Index + m.Length < codeLength && m.Value.StartsWith(token, StringComparison.OrdinalIgnoreCase)
                    && !Keywords.Contains(m.Value.ToUpperInvariant()) && !list.Any(t => t.Text == m.Value))
                    list.Add(new HiveToken { Text = m.Value, Kind = "Identifier" });
            }
            return list;
        }

        public static List<CompileError> GetSemanticErrors(string path, string source)
        {
            List<CompileError> errors = new List<CompileError>();
            Stack<int> open = new Stack<int>();
            bool begun = false;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '-' && i + 1 < source.Length && source[i + 1] == '-')
                {
                    int end = source.IndexOf('\n', i);
                    i = end < 0 ? source.Length : end;
                    continue;
                }
                if (!begun && !char.IsWhiteSpace(c) && c != ';')
                {
                    begun = true;
                    if (!StatementKeywords.Contains(Regex.Match(source.Substring(i), @"^\w*").Value.ToUpperInvariant()))
                        errors.Add(At(source, i, "Statement does not begin with a HiveQL statement keyword"));
                }
                if (c == '\'' || c == '"')
                {
                    int end = i + 1;
                    while (end < source.Length && source[end] != c)
                        end += source[end] == '\\' ? 2 : 1;
                    if (end >= source.Length)
                        errors.Add(At(source, i, "String literal is not closed"));
                    i = end;
                }
                else if (c == '(')
                    open.Push(i);
                else if (c == ')' && open.Count == 0)
                    errors.Add(At(source, i, "')' has no matching '('"));
                else if (c == ')')
                    open.Pop();
                else if (c == ';')
                {
                    begun = false;
                    errors.AddRange(Unpaired(source, open));
                }
            }
            errors.AddRange(Unpaired(source, open));
            return errors;
        }

        /// <summary>
        /// A statement's parentheses pair among themselves: those still open at its end are reported and dropped.
        /// </summary>
        static List<CompileError> Unpaired(string source, Stack<int> open)
        {
            List<CompileError> errors = open.Reverse().Select(i => At(source, i, "'(' has no matching ')'")).ToList();
            open.Clear();
            return errors;
        }

        static CompileError At(string source, int index, string message)
        {
            string before = source.Substring(0, index);
            return new CompileError { Message = message, Line = before.Split('\n').Length, Column = index - before.LastIndexOf('\n') };
        }
    }
}
