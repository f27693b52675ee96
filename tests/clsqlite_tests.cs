/*
 * Tests for clsqlite that load MARC text lines into a fresh SQLite file and check the rows it
 * writes to MARC_FIELDS and MARC_DB and what DoSQLiteQuery returns. xUnit builds a new instance
 * for each test, so every test gets its own random temporary folder, made in the constructor and
 * deleted with its contents in Dispose. Load writes the records file and database into that
 * folder, and Rows reads tables back through the same connection string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace cluster_api
{
	public class clsqlite_tests : IDisposable
	{
		string pfolder = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());

		public clsqlite_tests ()
		{
			Directory.CreateDirectory (pfolder);
		}

		public void Dispose ()
		{
			Directory.Delete (pfolder, true);
		}

		clsqlite Load (string[] fields, params string[] lines)
		{
			string marc_file = Path.Combine (pfolder, "records.txt");
			File.WriteAllLines (marc_file, lines);
			clsqlite sqlite = new clsqlite ();
			// Rows reuses this path through MakeConnection, so it must be set before DoSQLite
			// runs.
			sqlite.global_connection_string = Path.Combine (pfolder, "marc.db");
			sqlite.DoSQLite (marc_file, fields);
			return sqlite;
		}

		// Each row's columns joined by "|".
		List<string> Rows (clsqlite sqlite, string sql)
		{
			List<string> rows = new List<string> ();
			using (SqliteConnection connection = sqlite.MakeConnection (sqlite.global_connection_string)) {
				connection.Open ();
				SqliteCommand command = connection.CreateCommand ();
				command.CommandText = sql;
				using (SqliteDataReader reader = command.ExecuteReader ()) {
					while (reader.Read ()) {
						string[] values = new string[reader.FieldCount];
						for (int index = 0; index < values.Length; index++) {
							// A NULL column gives DBNull, whose ToString is empty, so an empty or
							// NULL column shows as nothing between two bars, as in "001|||ocm1".
							values [index] = reader.GetValue (index).ToString ();
						}
						rows.Add (string.Join ("|", values));
					}
				}
			}
			return rows;
		}

		[Fact]
		public void Load_StoresEveryFieldOfEachRecord_ControlFieldsWithoutIndicators ()
		{
			clsqlite sqlite = Load (new string[] { "all" },
				"=LDR  00000nam", "=001  ocm1", "=245  10$aFirst title.",
				"=LDR  00000nam", "=001  ocm2", "=245  04$aThe second");

			Assert.Equal (new List<string> {
				"1|1|001|||ocm1", "1|2|245|1|0|$aFirst title",
				"2|1|001|||ocm2", "2|2|245|0|4|$aThe second"
			}, Rows (sqlite, "SELECT cid, fid, field, ind1, ind2, field_data FROM MARC_FIELDS ORDER BY cid, fid"));
		}

		[Fact]
		public void Load_SelectedTags_KeepsOnlyThose_FidCountsEveryNonBlankLine ()
		{
			clsqlite sqlite = Load (new string[] { "245", "650" },
				"=LDR  00000nam", "=001  ocm1", "", "=020  \\\\$a123", "=245  10$aTitle");

			// The fid counts the lines after =LDR and skips the blank one: 001 is 1, 020 is 2 and
			// 245 is 3. Only 245 is kept.
			Assert.Equal (new List<string> { "1|3|245" }, Rows (sqlite, "SELECT cid, fid, field FROM MARC_FIELDS"));
		}

		[Theory]
		[InlineData ("=880  10$6245-01$aLinked.", "$aLinked")]
		[InlineData ("=500  \\\\$aNote . ", "$aNote")]
		[InlineData ("=008  120101s2012. ", "120101s2012")]
		[InlineData ("=500  ", "Data Error")]
		public void Load_FieldData_DropsLinkageTrimsEndAndFlagsShortLines (string line, string field_data)
		{
			clsqlite sqlite = Load (new string[] { "all" }, "=LDR  00000nam", line);

			// The expected values show that the $6 linkage is dropped, a trailing period and
			// spaces are trimmed, and a line with no data after the tag is stored as "Data Error".
			Assert.Equal (new List<string> { field_data }, Rows (sqlite, "SELECT field_data FROM MARC_FIELDS"));
		}

		[Fact]
		public void Load_StoresEachRecordInMarcDb_WithItsOwnTitleAndLines ()
		{
			clsqlite sqlite = Load (new string[] { "001" },
				"=LDR  00000nam", "=001  ocm1", "=245  10$aFirst title",
				"", "=LDR  00000nam", "=001  ocm2");

			// The second record has no 245, so its title is empty. Each record's lines are joined
			// by "\n", and the blank separator line is left out.
			Assert.Equal (new List<string> {
				"1|First title|=LDR  00000nam\n=001  ocm1\n=245  10$aFirst title",
				"2||=LDR  00000nam\n=001  ocm2"
			}, Rows (sqlite, "SELECT id, title, marc FROM MARC_DB ORDER BY id"));
		}

		[Fact]
		public void Query_GroupsValuesIgnoringCase_WithCountAndCids ()
		{
			clsqlite sqlite = Load (new string[] { "all" },
				"=LDR  00000nam", "=650  \\0$aCats.",
				"=LDR  00000nam", "=651  \\0$acats",
				"=LDR  00000nam", "=650  \\0$aDogs", "=700  1\\$aCats");

			string[] rows = sqlite.DoSQLiteQuery (new string[] { "650", "651" });

			Assert.Equal (2, rows.Length);
			// "Cats." and "cats" fall into one group once trimmed, and the test does not fix which
			// case is kept. Tag 700 is left out because only 650 and 651 were asked for.
			Assert.Equal ("$acats", rows [0].Split ('\t') [0].ToLower ());
			Assert.EndsWith ("\t2\t1,2", rows [0]);
			Assert.Equal ("$aDogs\t1\t3", rows [1]);
		}

		[Fact]
		public void Query_WithNoTags_ReturnsNullAndSetsLastError ()
		{
			clsqlite sqlite = Load (new string[] { "all" }, "=LDR  00000nam", "=001  ocm1");

			Assert.Null (sqlite.DoSQLiteQuery (new string[0]));
			Assert.NotEqual (string.Empty, sqlite.LastError);
		}
	}
}
