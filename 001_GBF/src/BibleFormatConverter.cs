/*
 * Command-line entry point that reads the first two arguments as input and output paths, prints
 * usage and exits with 1 when there are more or fewer, and otherwise returns the result of
 * OSISWriter.ConvertBibleFormat as the exit code.
 */
using System;

namespace GBF
{
	class BibleFormatConverter
	{
		static private void help()
		{
			Console.WriteLine("Syntax:");
			Console.WriteLine("GBF2OSIS gbfname osisname");
		}

		[STAThread]
		static int Main(string[] args)
		{
			string gbfname = "";
			string osisname = "";
			Console.WriteLine("GBF2OSIS Copyright (C) 2004 SOLTATRO International.\nReleasable under GNU LGPL or (at your option) the Common Public License.\n");
			foreach (string arg in args)
			{
				if (gbfname == "")
					gbfname = arg;
				else if (osisname == "")
					osisname = arg;
				else
				{
					help();
					return 1;
				}
			}
			// Zero or one argument leaves osisname empty, so both cases end up here.
			if (osisname == "")
			{
				help();
				return 1;
			}
			OSISWriter osis = new OSISWriter();
			return osis.ConvertBibleFormat(gbfname, osisname);
		}
	}
}
