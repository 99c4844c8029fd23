/*
 * Builds and parses backup folder names of the form Machine_Version_yyyyMMdd_HHmmss_Name. The
 * parsing constructor throws InvalidDataException when a name doesn't match. TryParse turns any
 * exception from that constructor into false. The composing constructor formats the same parts and
 * joins the name to a base directory. The comparison helpers order backups by parsed time, so they
 * throw on folders whose names don't parse.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Torrimex.Navsuite.DatabaseServer
{
	public class BackupDirectoryName
	{
		public const string DateTimeFormat = "yyyyMMdd_HHmmss";
		/// <summary>
		/// Wildcard for listing backup folders; each ? stands for one digit position of the date or
		/// time part.
		/// </summary>
		public const string BackupSubdirectorySearchString = "*_*_????????_??????_*";

		string _Name;
		string _FullName;
		string _SourceMachine;
		int _SchemaVersion;
		DateTime _BackupTime;
		string _UserBackupName;

		public BackupDirectoryName(string backupDirectoryPath) 
			: this(new DirectoryInfo(backupDirectoryPath))
		{
		}

		public BackupDirectoryName(DirectoryInfo backupDirectory)
		{
			_Name = backupDirectory.Name;
			_FullName = backupDirectory.FullName;

			// Machine is greedy and may itself contain underscores.
			string pattern = @"(?<Machine>^.*)_(?<Version>\d+)_(?<DatePart>\d{8})_(?<TimePart>\d{6})_(?<Name>.*$)";
			Regex r = new Regex(pattern);
			MatchCollection matches = r.Matches(_Name);
			if (matches.Count == 1)
			{
				Match m = matches[0];
				_SourceMachine = m.Groups["Machine"].Value;
				// A digit run too long for Int32 throws OverflowException here instead of
				// InvalidDataException.
				_SchemaVersion = Int32.Parse(m.Groups["Version"].Value);
				string datePart = m.Groups["DatePart"].Value;
				string timePart = m.Groups["TimePart"].Value;
				// Digits that are not a valid date or time, such as month 13, throw
				// FormatException from ParseExact.
				_BackupTime = DateTime.ParseExact(datePart + '_' + timePart,DateTimeFormat,CultureInfo.CurrentCulture);
				_UserBackupName = m.Groups["Name"].Value;
			}
			else
			{
				throw new InvalidDataException("Invalid format for backup folder");
			}
		}

		public BackupDirectoryName(string baseDirectory, string sourceMachine, int schemaVersion, DateTime backupTime, string userBackupName)
		{
			// Time is formatted with DateTimeFormat so the name parses back. Fractional seconds
			// are dropped, so BackupTime parsed from FullName can differ from backupTime.
			_Name = String.Format("{0}_{1}_{2}_{3}",sourceMachine, schemaVersion, backupTime.ToString(DateTimeFormat), userBackupName);
			_FullName = Path.Combine(baseDirectory,_Name);
			_SourceMachine = sourceMachine;
			_SchemaVersion = schemaVersion;
			_BackupTime = backupTime;
			_UserBackupName = userBackupName;
		}

		public static bool TryParse(string path, out BackupDirectoryName parsedName)
		{
			// The DirectoryInfo is built outside the try, so an invalid path string throws here
			// instead of returning false.
			return TryParse(new DirectoryInfo(path), out parsedName);
		}

		public static bool TryParse(DirectoryInfo directory, out BackupDirectoryName parsedName)
		{
			bool result = false;
			parsedName = null;
			try
			{
				parsedName = new BackupDirectoryName(directory);
				result = true;
			}
			catch {}
			return result;
		}

		public string Name
		{
			get { return _Name; }
		}

		public string FullName
		{
			get { return _FullName; }
		}

		public string SourceMachine
		{
			get { return _SourceMachine; }
		}

		public int SchemaVersion
		{
			get { return _SchemaVersion;}
		}

		public DateTime BackupTime
		{
			get {return _BackupTime;}
		}

		public string UserBackupName
		{
			get {return _UserBackupName;}
		}

		/// <summary>
		/// Fits Comparison&lt;DirectoryInfo&gt; for sorting oldest first; it throws if either name
		/// doesn't parse.
		/// </summary>
		public static int CompareBackupDirectoriesByDate(DirectoryInfo d1, DirectoryInfo d2)
		{
			BackupDirectoryName d1Name = new BackupDirectoryName(d1);
			BackupDirectoryName d2Name = new BackupDirectoryName(d2);

			DateTime d1DateTime = d1Name.BackupTime;
			DateTime d2DateTime = d2Name.BackupTime;

			return DateTime.Compare(d1DateTime,d2DateTime);
		}

		public static int CompareBackupPathsByDate(string d1, string d2)
		{
			return CompareBackupDirectoriesByDate(new DirectoryInfo(d1),new DirectoryInfo(d2));
		}

		public static int CompareBackupDirectoriesByDate(BackupDirectoryName name1, BackupDirectoryName name2)
		{
			DateTime d1DateTime = name1.BackupTime;
			DateTime d2DateTime = name2.BackupTime;

			return DateTime.Compare(d1DateTime,d2DateTime);
		}
	}
}
