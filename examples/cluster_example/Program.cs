using System;
using cluster_api;

namespace cluster_example
{
	class Program
	{
		// Loads a MARC text file into a new SQLite file, then prints the clusters of the given tags.
		static int Main (string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine ("usage: cluster_example <new database file> <MARC text file> <tag|all> [tag ...]");
				return 1;
			}
			string[] tags = new string[args.Length - 2];
			Array.Copy (args, 2, tags, 0, tags.Length);

			clsqlite sqlite = new clsqlite ();
			sqlite.global_connection_string = args [0];
			sqlite.DoSQLite (args [1], tags);
			string[] rows = sqlite.DoSQLiteQuery (tags);
			if (rows == null)
			{
				Console.WriteLine (sqlite.LastError);
				return 1;
			}
			foreach (string row in rows)
			{
				Console.WriteLine (row);
			}
			return 0;
		}
	}
}
