// Stand-in for LumenWorks.Framework.IO.Csv's CsvReader, which no registry here serves: the members
// the import calls, handing the parsing on to CsvHelper's parser.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IEnumerable<string[]>, IDisposable
    {
        readonly CsvParser parser;
        readonly bool hasHeaders;
        string[] headers, record, next;
        bool started;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            parser = new CsvParser(reader, CultureInfo.InvariantCulture);
            this.hasHeaders = hasHeaders;
        }

        // Looks at the first record without consuming it.
        public int FieldCount
        {
            get
            {
                Start();
                return (headers ?? next ?? record ?? new string[0]).Length;
            }
        }

        public string[] GetFieldHeaders()
        {
            Start();
            return headers ?? new string[0];
        }

        public string this[int field] { get { return record[field]; } }

        public bool ReadNextRecord()
        {
            Start();
            record = next ?? Read();
            next = null;
            return record != null;
        }

        public IEnumerator<string[]> GetEnumerator()
        {
            while (ReadNextRecord()) yield return (string[])record.Clone();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose() { parser.Dispose(); }

        void Start()
        {
            if (started) return;
            started = true;
            if (hasHeaders) headers = Read();
            next = Read();
        }

        string[] Read() { return parser.Read() ? parser.Record : null; }
    }
}
