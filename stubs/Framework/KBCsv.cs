// Stand-in for the KBCsv library: a CSV writer over a stream and a reader over a file that reads a
// header record and data records by column name, handing the CSV work on to CsvHelper.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Kent.Boogaart.KBCsv
{
    public class CsvWriter : IDisposable
    {
        private readonly StreamWriter streamWriter;
        private readonly CsvHelper.CsvWriter writer;

        public CsvWriter(Stream stream)
        {
            streamWriter = new StreamWriter(stream, new UTF8Encoding(false));
            writer = new CsvHelper.CsvWriter(streamWriter);
        }

        public void WriteRecord(string[] values)
        {
            foreach (var value in values)
                writer.WriteField(value);
            writer.NextRecord();
        }

        public void Dispose()
        {
            writer.Flush();
            streamWriter.Flush();
        }
    }

    public class HeaderRecord : List<string>
    {
        public HeaderRecord(IEnumerable<string> columns) : base(columns) { }
    }

    public class DataRecord
    {
        private readonly HeaderRecord header;
        private readonly string[] values;

        public DataRecord(HeaderRecord header, string[] values)
        {
            this.header = header;
            this.values = values;
        }

        /// <summary>The value in the named column, empty when the record is shorter.</summary>
        public string this[string column]
        {
            get
            {
                int index = header.IndexOf(column);
                if (index < 0)
                    throw new ArgumentException("No column named " + column + ".");
                return index < values.Length ? values[index] : "";
            }
        }
    }

    public class CsvReader : IDisposable
    {
        private readonly StreamReader streamReader;
        private readonly CsvHelper.CsvReader reader;
        private HeaderRecord header;
        private bool hasMore;

        public CsvReader(string path)
        {
            streamReader = new StreamReader(path);
            reader = new CsvHelper.CsvReader(streamReader);
            hasMore = reader.Read();
        }

        public bool HasMoreRecords
        {
            get { return hasMore; }
        }

        public HeaderRecord ReadHeaderRecord()
        {
            header = new HeaderRecord(hasMore ? ReadValues() : new string[0]);
            return header;
        }

        public DataRecord ReadDataRecord()
        {
            return hasMore ? new DataRecord(header, ReadValues()) : null;
        }

        private string[] ReadValues()
        {
            var values = (string[])reader.Context.Record.Clone();
            hasMore = reader.Read();
            return values;
        }

        public void Dispose()
        {
            reader.Dispose();
            streamReader.Dispose();
        }
    }
}
