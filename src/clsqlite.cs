using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;
using System.IO;
using System.Data;
using System.Text;
using System.Collections;

namespace cluster_api
{
	
	public class clsqlite
	{
		string pglobal_connection_string = string.Empty;
		/// <summary>
		/// DoSQLite uses only the first three characters of this value to find the title line; the
		/// part after them is not consulted.
		/// </summary>
		string ptitletag = "245$a";
		string pLastError = string.Empty;
		public clsqlite ()
		{
			
		}
		public string LastError{
			get{
				return pLastError ;
			}
			set{
				pLastError = value;
			}
		}
		public string global_connection_string{
			get{ return pglobal_connection_string ;}
			set{pglobal_connection_string = value; }
		}
		public string TitleTag{
			get{
				return ptitletag;
			}
			set{
				ptitletag = value;
			}
		}
		SqliteCommand createControlCommand (SqliteCommand command, string table, int index, string title, string MARC)
		{  
			command.Parameters [0].Value = index;
			command.Parameters [1].Value = title;
			command.Parameters [2].Value = MARC;
			return command;
		} 
		SqliteCommand createFieldCommand (SqliteCommand command, string table, int index, string field, string subfield, string field_data)
		{  
			command.Parameters [0].Value = index;
			command.Parameters [1].Value = field;
			command.Parameters [2].Value = subfield;
			command.Parameters [3].Value = field_data;
			return command;
		}
		SqliteCommand createFieldCommand (SqliteCommand command, string table, int index, int findex, string field, string ind1, string ind2, string subfield, string field_data)
		{  
			command.Parameters [0].Value = index;
			command.Parameters [1].Value = findex;
			command.Parameters [2].Value = field;
			command.Parameters [3].Value = ind1;
			command.Parameters [4].Value = ind2;
			command.Parameters [5].Value = subfield;
			command.Parameters [6].Value = field_data;
			return command;
		}
		
		
		/// <summary>
		/// The argument is a file path, not a server name; it is prefixed with "uri=file:".
		/// </summary>
		public SqliteConnection MakeConnection(string host)
		{
			return new SqliteConnection("uri=file:" + host);
		}
		
		
		public void DoSQLite(string marc_file, string[] fields)
		{
			using SqliteConnection sqliteconnection = MakeConnection (global_connection_string );
			sqliteconnection.Open();
			SqliteCommand sqlitecommand = sqliteconnection.CreateCommand ();
			// Turning off synchronous writes and raising the cache speed up the bulk load;
			// page_size and encoding only take effect if set before the database file gets its
			// first table.
			sqlitecommand.CommandText = "PRAGMA synchronous = OFF";
			sqlitecommand.ExecuteNonQuery ();
			
			sqlitecommand.CommandText = "PRAGMA page_size = 4096";
			sqlitecommand.ExecuteNonQuery ();
			
			sqlitecommand.CommandText = "PRAGMA cache_size = 10000";
			sqlitecommand.ExecuteNonQuery ();

			sqlitecommand.CommandText = "PRAGMA encoding=\"UTF-8\"";
			sqlitecommand.ExecuteNonQuery ();
			
			//must start a transaction in order to get to load thousands of rows in a few ms
			
			
			using SqliteTransaction sqlitetransaction = sqliteconnection.BeginTransaction ();
			

			SqliteCommand create_cmd = sqliteconnection.CreateCommand ();
			sqlitecommand.CommandText = "INSERT INTO MARC_FIELDS ( cid, fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
			sqlitecommand.Parameters.AddWithValue ("@cid", 0);
			sqlitecommand.Parameters.AddWithValue ("@fid", 0);
			sqlitecommand.Parameters.AddWithValue ("@field", string.Empty);
			sqlitecommand.Parameters.AddWithValue ("@ind1", string.Empty);
			sqlitecommand.Parameters.AddWithValue ("@ind2", string.Empty);
			sqlitecommand.Parameters.AddWithValue ("@subfield", string.Empty);
			sqlitecommand.Parameters.AddWithValue ("@field_data", string.Empty);
			
			SqliteCommand insert_marc_rec = sqliteconnection.CreateCommand ();
			insert_marc_rec.CommandText = "INSERT INTO MARC_DB (id, title, marc) VALUES (@id, @title, @marc)";
			insert_marc_rec.Prepare ();
			insert_marc_rec.Parameters.AddWithValue ("@id", 0);
			insert_marc_rec.Parameters.AddWithValue ("@title", string.Empty);
			insert_marc_rec.Parameters.AddWithValue ("@marc", string.Empty);
	
			// define the tables to be created for the SQLite database
			create_cmd.CommandText = "CREATE TABLE MARC_DB ( id INTEGER PRIMARY KEY, title TEXT, marc TEXT)";
			create_cmd.ExecuteNonQuery ();

			create_cmd.CommandText = "CREATE TABLE MARC_FIELDS ( cid INTEGER, fid INTEGER, field TEXT, ind1 TEXT, ind2 TEXT, subfield TEXT, field_data TEXT)";
			create_cmd.ExecuteNonQuery ();
			
			int i_id = 0;
			int field_counter = 0;
			
			string linedata = string.Empty;
			string title = string.Empty;
			string marc = string.Empty;
			
			string title_tag = TitleTag;

			UTF8Encoding enc = new UTF8Encoding (false);
			using StreamReader sr = new StreamReader(marc_file, enc, false);
			// Loops until Peek reports end of file.
			while (sr.Peek() > -1)
			{
				linedata = sr.ReadLine();
				if (linedata.Trim().Length > 0)
				{
					// A new =LDR line means the previous record is complete, so it is written
					// before the counters reset; i_id starts at 1 for the first record.
					if (linedata.ToLower().StartsWith("=ldr"))
					{
						// The record read so far is stored before the next one starts.
						if (i_id > 0)
						{
							createControlCommand (insert_marc_rec, "MARC_DB", i_id, title, marc).ExecuteNonQuery ();
						}
						title = string.Empty;
						marc = linedata;
						field_counter = 0;
						i_id += 1;
					}
					else
					{
						marc += "\n" + linedata;
						field_counter += 1;
						// Extracts the title from a line such as "=245  10$aTitle", which yields
						// "Title"; the +2 skips the "$" and its subfield code, and a line with no
						// usable "$" keeps the whole line as its title.
						if(linedata.StartsWith("=" + title_tag.Substring(0,3)))
						{
							//extract words from the title tag
							if(linedata.IndexOf("$") > -1 && linedata.IndexOf("$") + 2 < linedata.Length)
							{
								try
								{
									title = linedata.Substring(linedata.IndexOf("$") + 2);
								}
								catch
								{
									title =linedata;
								}
							}
							else
							{
								title =linedata;
							}
						}
						string field = string.Empty;
						if (linedata.Length > 4)
						{
							// For "=245  10$a..." this gives "245"; the tag sits at characters 1
							// to 3 after the leading "=".
							field = linedata.Substring(1, 3);
						}
						string ind1 = string.Empty;
						string ind2 = string.Empty;
						
						// Tags below 010 are control fields and have no indicators; for other
						// tags, characters 6 and 7 hold the two indicators, as in "=245  10",
						// which gives "1" and "0".
						if(helpers.IsNumeric(field, string.Empty) && Convert.ToInt32(field) < 10)
						{
							ind1 = string.Empty;
							ind2 = string.Empty;
						}
						else
						{
							if (linedata.Length > 7)
							{
								ind1 = linedata.Substring(6, 1);
								ind2 = linedata.Substring(7, 1);
							}
						}
						
						// The array must hold at least one element, because fields[0] is read
						// whenever the tag is not found in it; "all" in the first slot stores
						// every field.
						if (Array.IndexOf(fields, field) > -1 || fields[0] == "all")
						{
							if (linedata.IndexOf("$") > -1) 
							{
								if (linedata.IndexOf("$6") == -1) 
								{
									sqlitecommand.Parameters[0].Value = i_id;
									sqlitecommand.Parameters[1].Value = field_counter;
									sqlitecommand.Parameters[2].Value = field;
									sqlitecommand.Parameters[3].Value = ind1;
									sqlitecommand.Parameters[4].Value = ind2;
									sqlitecommand.Parameters[5].Value = string.Empty;
									// Stores everything from the first "$" onward, with trailing
									// periods and spaces removed by TrimEnd.
									sqlitecommand.Parameters[6].Value = linedata.Substring(linedata.IndexOf("$")).TrimEnd(". ".ToCharArray());
									sqlitecommand.ExecuteNonQuery();
								}
								else 
								{
									// Drops every subfield whose code is 6 and any empty piece;
									// for example "$6880-01$aTitle" becomes "$aTitle".
									linedata = linedata.Substring(linedata.IndexOf("$"));
									string[] sparts = linedata.Split("$".ToCharArray());
									linedata = string.Empty;
									foreach (string sp in sparts) 
									{
										if (sp.StartsWith("6") == false && sp.Trim().Length > 0) 
										{
											linedata = linedata + "$" + sp;
										}
									}
									sqlitecommand.Parameters[0].Value = i_id;
									sqlitecommand.Parameters[1].Value = field_counter;
									sqlitecommand.Parameters[2].Value = field;
									sqlitecommand.Parameters[3].Value = ind1;
									sqlitecommand.Parameters[4].Value = ind2;
									sqlitecommand.Parameters[5].Value = string.Empty;
									sqlitecommand.Parameters[6].Value = linedata.TrimEnd(". ".ToCharArray());
									sqlitecommand.ExecuteNonQuery();
								}
							}
							else 
							{
								if (linedata.Length < 7) 
								{
									// Replacing a too-short line lets the Substring(6) below
									// produce "Data Error" instead of throwing; the tag and
									// indicators still come from the original line.
									linedata = "=EEE  Data Error";
								}
								sqlitecommand.Parameters[0].Value = i_id;
								sqlitecommand.Parameters[1].Value = field_counter;
								sqlitecommand.Parameters[2].Value = field ;
								sqlitecommand.Parameters[3].Value = ind1 ;
								sqlitecommand.Parameters[4].Value = ind2;
								sqlitecommand.Parameters[5].Value = string.Empty;
								sqlitecommand.Parameters[6].Value = linedata.Substring(6).TrimEnd(". ".ToCharArray());
								sqlitecommand.ExecuteNonQuery();
							}
						}
					}
				}
			}
			sr.Close();
			// The last record has no following =LDR line to trigger its write, so it is stored
			// here before the commit.
			if (i_id > 0)
			{
				createControlCommand (insert_marc_rec, "MARC_DB", i_id, title, marc).ExecuteNonQuery ();
			}
			sqlitetransaction.Commit ();
			sqliteconnection.Close ();
			sqliteconnection.Dispose ();
		}
		
		public string[] DoSQLiteQuery(string[] arrfields)
		{
			ArrayList output = new ArrayList();
			SqliteConnection db = MakeConnection (global_connection_string);
			db.Open ();
			SqliteCommand cmd = db.CreateCommand ();
			string fields = string.Empty;
			int param_index = 0;
			foreach (string urlfield in arrfields)
			{
				// For inputs "100" and "245" this builds "field=@field0 or field=@field1 or ";
				// values are passed as parameters, not spliced into the SQL text.
				fields += "field=@field" + param_index + " or " ;
				cmd.Parameters.AddWithValue ("@field" + param_index, urlfield);
				param_index++;
			}
			// TrimEnd removes trailing spaces, "o" and "r" characters, which strips the final " or
			// "; it stops at the parameter index because that ends in a digit.
			fields = fields.TrimEnd(" or".ToCharArray());
			
			
			// The inner query sorts rows by field_data and cid, then the outer query groups them
			// case-insensitively, giving one row per value with its count and comma-joined record
			// ids.
			cmd.CommandText = "SELECT field_data, count(field_data), group_concat(cid) from (Select field_data, cid from MARC_FIELDS  where " + fields + " order by field_data, cid) group by UPPER(field_data)";

			try
			{
				SqliteDataReader reader = cmd.ExecuteReader ();

				while (reader.Read()) {
					// Each output line is "data<TAB>count<TAB>ids".
					output.Add(reader.GetValue(0).ToString() + "\t" + reader.GetValue(1).ToString() + "\t" + reader.GetValue(2));
				}
				reader.Close ();
			} 
			catch (Mono.Data.Sqlite.SqliteException err)
			{
				// A SQLite error returns null with LastError set; any other exception sets
				// LastError and falls through, returning the rows read so far.
				LastError = err.Message;
				db.Close();
				return null;
			}
			catch (Exception err2)
			{
				LastError = err2.Message ;
				db.Close();
			}
			db.Close ();
			string[] retvar = new string[output.Count] ;
			output.CopyTo(retvar);
			return retvar;
		}
	}
}
