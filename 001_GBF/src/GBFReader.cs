using System;
using System.IO;
using System.Text;

namespace GBF
{
	//
	// GBFReader : reads a GBF file token by token, keeping the place in the text
	// and the header and title fields that the tokens pass.
	//
	class GBFReader
	{
		// OSIS book ids by GBF book number: 1-39 Old Testament, 40-63 Apocrypha, 64-90 New Testament
		public string[] BookAbbr = { "",
			"Gen", "Exod", "Lev", "Num", "Deut", "Josh", "Judg", "Ruth", "1Sam", "2Sam",
			"1Kgs", "2Kgs", "1Chr", "2Chr", "Ezra", "Neh", "Esth", "Job", "Ps", "Prov",
			"Eccl", "Song", "Isa", "Jer", "Lam", "Ezek", "Dan", "Hos", "Joel", "Amos",
			"Obad", "Jonah", "Mic", "Nah", "Hab", "Zeph", "Hag", "Zech", "Mal",
			"1Esd", "2Esd", "Tob", "Jdt", "AddEsth", "Wis", "Sir", "Bar", "EpJer", "PrAzar",
			"Sus", "Bel", "PrMan", "1Macc", "2Macc", "3Macc", "4Macc", "Ps151", "EsthGr", "DanGr",
			"Odes", "PssSol", "EpLao", "AddPs",
			"Matt", "Mark", "Luke", "John", "Acts", "Rom", "1Cor", "2Cor", "Gal", "Eph",
			"Phil", "Col", "1Thess", "2Thess", "1Tim", "2Tim", "Titus", "Phlm", "Heb", "Jas",
			"1Pet", "2Pet", "1John", "2John", "3John", "Jude", "Rev" };
		public int iBook, iChapter, iVerse;
		public int LineNumber;				// Line on which the last returned token starts
		public string
			sBook = "",						// <TN> short title of the current book
			sTitle = "",					// <TT> title of the current book
			sTranslationTitle = "",			// <HT>
			sTranslationAbbr = "",			// <HV>
			sBookTitle = "",				// <HB>
			sLanguageName = "",				// <HL>
			sLanguageEthnologueCode = "",	// <HE>
			sPlace = "",					// <HP>
			sContactName = "",				// <HN>
			sShortCopr = "",				// <HC>
			sLongCopr = "",					// <HF>
			sChapterSpecifier = "Chapter",
			sPsalmSpecifier = "Psalm",
			sVerseSpecifier = "Verse";
		private string text;				// The whole file
		private int position;				// Where the scan for the token after nextToken starts
		private int line;					// Line of position
		private string nextToken;			// What GetToken returns next, "" at the end
		private int nextLine;
		private string lastToken;			// What GetToken returned last
		private string titleTag;			// <TN> or <TT> while inside that title, else ""

		public GBFReader(string path)
		{
			Open(path);
		}

		public string bookValue
		{
			get { return BookAbbr[iBook]; }
		}

		// Read (again) from the first token
		public void Open(string path)
		{
			text = File.ReadAllText(path, Encoding.UTF8);
			position = 0;
			line = 1;
			LineNumber = 0;
			iBook = iChapter = iVerse = 0;
			lastToken = titleTag = "";
			Scan();
		}

		// Find the token that follows lastToken, passing over runs of white space
		private void Scan()
		{
			nextToken = "";
			while (nextToken == "" && position < text.Length)
			{
				int end;
				if (text[position] == '<')
				{
					end = text.IndexOf('>', position) + 1;
					if (end == 0)
						end = text.Length;
				}
				else
				{
					end = text.IndexOf('<', position);
					if (end < 0)
						end = text.Length;
				}
				string run = text.Substring(position, end - position);
				nextLine = line;
				foreach (char c in run)
					if (c == '\n')
						line++;
				position = end;
				if (run[0] == '<')
					nextToken = run;
				else if (run.Trim() != "")
				{
					run = run.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
					// Header fields are the text after the tag, without the line end
					nextToken = lastToken.StartsWith("<H") ? run.Trim() : run;
				}
			}
		}

		public string PeekToken()
		{
			return nextToken;
		}

		public bool Eof()
		{
			return nextToken == "";
		}

		public string GetToken()
		{
			string token = nextToken;
			string previous = lastToken;
			if (token == "")
				return token;
			LineNumber = nextLine;
			lastToken = token;
			Scan();
			if (token.StartsWith("<SB"))
			{
				iBook = Number(token);
				iChapter = iVerse = 0;
				sBook = sTitle = titleTag = "";
			}
			else if (token.StartsWith("<SC"))
			{
				iChapter = Number(token);
				iVerse = 0;
			}
			else if (token.StartsWith("<SV"))
				iVerse = Number(token);
			else if (token == "<TN>" || token == "<TT>")
				titleTag = token;
			else if (token == "<Tn>" || token == "<Tt>")
				titleTag = "";
			else if (!token.StartsWith("<"))
			{
				if (titleTag == "<TN>")
					sBook = Join(sBook, token);
				else if (titleTag == "<TT>")
					sTitle = Join(sTitle, token);
				switch (previous)
				{
					case "<HT>": sTranslationTitle = token; break;
					case "<HV>": sTranslationAbbr = token; break;
					case "<HB>": sBookTitle = token; break;
					case "<HL>": sLanguageName = token; break;
					case "<HE>": sLanguageEthnologueCode = token; break;
					case "<HP>": sPlace = token; break;
					case "<HN>": sContactName = token; break;
					case "<HC>": sShortCopr = token; break;
					case "<HF>": sLongCopr = token; break;
				}
			}
			return token;
		}

		// Place for messages, as "Gen 1:3"
		public string Reference()
		{
			return string.Format("{0} {1}:{2}", bookValue, iChapter, iVerse);
		}

		// Place as an XML id part, as "Gen.1.3"
		public string Anchor()
		{
			return string.Format("{0}.{1}.{2}", bookValue, iChapter, iVerse);
		}

		// Number in a tag such as <SB01>, <SC1> or <SV12>
		private static int Number(string tag)
		{
			int value;
			int.TryParse(tag.Substring(3, tag.Length - 4), out value);
			return value;
		}

		// Title pieces split by <CM> are joined by a space
		private static string Join(string title, string piece)
		{
			return title == "" ? piece.Trim() : title + " " + piece.Trim();
		}
	}
}
