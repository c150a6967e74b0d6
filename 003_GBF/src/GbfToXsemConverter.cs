using System;
using GBF;

//define namespace GBF
namespace GBF
{
	/// <summary>
	/// Main Class of the program / library
	/// </summary>
	class GbfToXsemConverter
	{
		static void help()
		{
		  Console.WriteLine("Syntax:");
		  Console.WriteLine("GBF2XSEM gbfname xsemname");
		}

		/// <summary>
		/// Main Entry point (at application level)
		/// </summary>
		/// <param name="args">Commandline arguments</param>
		[STAThread]
		static int Main(string[] args)
		{
			string gbfname = "", xsemname = "";
			//Say who we are
			Console.WriteLine("GBF2XSEM Copyright (C) 2002-2003 SOLTATRO International." +
				"\nReleasable under GNU LGPL or (at your option) the Common Public License.\n");

			//check for command-line options
			foreach(string arg in args)
			{
				if (gbfname == "")
				{
					gbfname = arg;
				}
				else if (xsemname == "")
				{
					xsemname = arg;
				}
				else
				{
				  // A third argument is an error: show usage and exit with 1.
				  help();
				  return 1;
				}
			}

			// Only xsemname needs checking, because it is filled only after gbfname, so fewer than
			// two arguments leave it empty.
			if (xsemname == "")
			{
				help();
				return 1;
			}

			XSEMWriter writer = new XSEMWriter();
			// The converter's result code becomes the process exit code.
			return writer.ConvertBibleFormat(gbfname, xsemname);
		}
	}
}
