// Stand-in for LumenWorks.Framework.IO.Csv, which no package registry serves: only the members that
// AutoOptimizer calls, with the parsing handed on to the framework's TextFieldParser.
using System;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace LumenWorks.Framework.IO.Csv
{
	public enum MissingFieldAction
	{
		ParseError,
		ReplaceByEmpty
	}

	public class CsvReader
	{
		private readonly TextFieldParser _parser;
		private string[] _headers = new string[0];
		private string[] _record = new string[0];

		public CsvReader(TextReader reader, bool hasHeaders)
		{
			_parser = new TextFieldParser(reader);
			_parser.SetDelimiters(Delimiter.ToString());
			_parser.HasFieldsEnclosedInQuotes = true;
			if (hasHeaders && !_parser.EndOfData)
				_headers = _parser.ReadFields();
		}

		public MissingFieldAction MissingFieldAction { get; set; }

		public char Delimiter { get { return ','; } }

		public int FieldCount { get { return _headers.Length; } }

		public string[] GetFieldHeaders()
		{
			return _headers;
		}

		/// <summary>
		/// Reads the next row; with ReplaceByEmpty a row shorter than the header is padded with "".
		/// </summary>
		public bool ReadNextRecord()
		{
			if (_parser.EndOfData)
				return false;
			var fields = _parser.ReadFields();
			if (fields.Length < _headers.Length && MissingFieldAction == MissingFieldAction.ReplaceByEmpty)
			{
				var padded = new string[_headers.Length];
				fields.CopyTo(padded, 0);
				for (var i = fields.Length; i < padded.Length; i++)
					padded[i] = "";
				fields = padded;
			}

			_record = fields;
			return true;
		}

		public string this[int field]
		{
			get { return _record[field]; }
		}

		public string this[string field]
		{
			get
			{
				var index = Array.IndexOf(_headers, field);
				if (index < 0)
					throw new ArgumentException("'" + field + "' field header not found.", "field");
				return _record[index];
			}
		}

		public void CopyCurrentRecordTo(string[] array)
		{
			Array.Copy(_record, array, Math.Min(_record.Length, array.Length));
		}
	}
}
