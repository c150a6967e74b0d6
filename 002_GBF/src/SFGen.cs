/*
 * Entry point that takes a GBF input name and a translation name from the command line, then
 * passes both to SFWriter.ConvertBibleFormat and returns its result; missing or extra arguments
 * print the syntax and return 1.
 */
using System;

namespace GBF
{
	internal class SFGen
	{

		private static void help()
		{
			Console.WriteLine("Syntax:");
			Console.WriteLine("GBF2SF gbfname translationName");
		}


		//Main function
		[STAThread]
		private static int Main(string[] args)
		{
			string gbfOrSFName = "";
			string TranslationName = "";
			
			Console.WriteLine("GBF2SF Copyright (C) 2002 SOLTATRO International.\nReleasable under GNU LGPL or (at your option) the Common Public License.\n");
			
			foreach (string arg in args)
			{
				// Handle filename if needed
				if (gbfOrSFName == "")
				{
					gbfOrSFName = arg;
					continue;
				}
				if (TranslationName == "")
				{
					TranslationName = arg;
					continue;
				}
				else
				{
					help();
					return 1;
				}
			}
			
			// This check catches zero or one argument, because a single argument fills only
			// gbfOrSFName.
			if (TranslationName == "")
			{
				help();
				return 1;
			}
				
			
			SFWriter writer = new SFWriter();
			return writer.ConvertBibleFormat(gbfOrSFName, TranslationName);
		}
	}
}
