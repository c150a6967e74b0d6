using System;
using System.IO;
using System.Text;

namespace GBF
{
	internal class SFWriter
	{
		private const int maxQuoteLevel = 20;
		protected StreamWriter OutputFile = null;
		protected GBFReader gbf;
		private bool InPoetry;              // True if inside indent block
		private bool InRed;                 // True if inside red-letter
		private bool IsItalic;              // True if emitting italic
		private bool LatentItalic;          // True if we delayed starting italic
		private bool BOL;                   // Beginning of line flag
		private bool VirtualSpace;          // True if logically have a space
		private int NoteNumber;
		
		string
			SFBookName,
			translationName;
			
	
		// Support for writing output file
		protected void WriteEOL()
		{
			OutputFile.WriteLine();
			BOL = true;
			VirtualSpace = false;
		}
		
		protected void WriteSFM(string marker, string content, bool firstcol)
		{
			// A first-column marker starts a new line unless one was just started. Inline markers
			// instead emit the pending logical space, so text and markers never run together.
			if (firstcol && !BOL)
				OutputFile.WriteLine();
			else
				if (VirtualSpace)
					OutputFile.Write(" ");
			OutputFile.Write(@"\{0}", marker);
			if (content != "")
				OutputFile.Write(" {0}", content);
			// Closing markers such as "wj*" or "add*" leave no pending space, so punctuation after
			// them attaches directly. Opening markers always set a pending space before the
			// following text.
			if (!marker.EndsWith("*"))
				VirtualSpace = true;
			BOL = false;
		}
		
		protected void WriteSFM(string marker, string content)
		{
			WriteSFM(marker, content, true);
		}
		
		protected void WriteSFM(string marker)
		{
			WriteSFM(marker, "", true);
		}
	
		// Write string to output file
		protected void WriteString(string s)
		{
			// The pending space is written only once, then cleared, so consecutive strings are not
			// double-spaced.
			if (VirtualSpace)
			{
				OutputFile.Write(" ");
				VirtualSpace = false;
			}
			OutputFile.Write(s);
			// Throws on an empty string, so callers must pass at least one character.
			if (s[s.Length - 1] == '\n')
				BOL = true;
			else
				BOL = false;
		}
		
		// Support for handling various situations. Not dependent on
		// having called/received syncronization methods that use word_number and
		// write_flag. New lines, paragraphs...
		protected void NewLine()
		{
			// The words-of-Jesus span is closed before the paragraph marker and reopened after it,
			// so the span never crosses a paragraph boundary.
			if (InRed)
				WriteSFM("wj*", "", false);
			if (InPoetry)
				WriteSFM("q2");
			else
				WriteSFM("p");
			if (InRed)
				WriteSFM("wj", "", false);
		}

		// Issue P command and, if we're not in poetry mode, end line and start new one
		protected void NewParagraph()
		{
			if (InRed)
				WriteSFM("wj*", "", false);
			// In poetry a paragraph break becomes a first-level line, while an ordinary paragraph
			// also ends the line.
			if (InPoetry)
				WriteSFM("q1");
			else
			{
				WriteSFM("p");
				WriteEOL();
			}
			if (InRed)
				WriteSFM("wj", "", false);
		}

		//  Manage italics
		protected void StartItalic()
		{
			WriteSFM("add", "", false);
			IsItalic = true;
			LatentItalic = false;
		}

		protected void EndItalic()
		{
			if ((!IsItalic) && (!LatentItalic))
				Console.WriteLine("Redundant <Fi> at {0}", gbf.Reference());
			LatentItalic = false;
			if (IsItalic)
			{
				WriteSFM("add*", "", false);
				IsItalic = false;
			}
		}

		
		// Write one book to output file. Assumes that TN has not been turned on yet.
		protected string ReadBook(string StartToken)
		{
			int
				BookValue;
			string token;
			int FirstVerse = 0, LastVerse = 0;
			bool VerseFlag = false;
		

			// Reset metacomponents
			NoteNumber = 0;
			BOL = true;
			VirtualSpace = false;
			
			// Skip junk until find start of book
			token = StartToken;
			// The caller may pass any token, and everything before the next book start is reported
			// and dropped. If the stream ends first, no book is written.
			while (!token.StartsWith("<SB"))
			{
				Console.WriteLine("SKIPPED AT {0}: {1}", gbf.Reference(), token);
				if (gbf.Eof())
					return token;
				token = gbf.GetToken();
			}
			
			// Convert GBF-internal book number to canonical book-order number
			BookValue = gbf.iBook;
			// Book numbers above 63 shift down by 24 to continue the canonical numbering, and 40
			// to 63 get an "A" prefix with their own count from 1. For example, book 64 gives
			// "40-...", book 40 gives "A01-...", and book 39 stays "39-...".
			if (BookValue > 63)
				SFBookName = string.Format("{0:D2}-{1}-{2}.sfm", BookValue - 24, gbf.bookValue, translationName);
			else if (BookValue > 39)
				SFBookName = string.Format("A{0:D2}-{1}-{2}.sfm", BookValue - 39, gbf.bookValue, translationName);
			else
				SFBookName = string.Format("{0:D2}-{1}-{2}.sfm", BookValue, gbf.bookValue, translationName);
			
			// Open output file
			OutputFile = new StreamWriter(SFBookName, false, System.Text.Encoding.UTF8);
			
			// Set up ID line and encoding
			DateTime now = DateTime.Now;
			WriteSFM("id", gbf.bookValue + " " + SFBookName + " " + gbf.sTranslationTitle + " " + now.ToLongDateString());
			WriteSFM("ide", "UTF-8");
			token = gbf.GetToken();
			
			// Write short title
			if (token == "<TN>")
			{
				WriteSFM("h");
				do
				{
					token = gbf.GetToken();
					if (!token.StartsWith("<"))
									WriteString(token);
					else if (token == "<CM>")
						WriteString(" ");
					else if (token != "<Tn>")
						Console.WriteLine("UNEXPECTED TOKEN IN SHORT TITLE AT {0}: {1}", gbf.Reference(), token);					}
				while ((token != "<Tn>") && (!gbf.Eof()));
				token = gbf.GetToken();
			}
			
			// Write main title
			if (token == "<TT>")
			{
				WriteSFM("mt");
				do
				{
					token = gbf.GetToken();
					if (!token.StartsWith("<"))
						WriteString(token);
					else if (token == "<CM>")
						WriteString(" ");
					else if (token != "<Tt>")
						Console.WriteLine("UNEXPECTED TOKEN IN TITLE AT {0}: {1}", gbf.Reference(), token);					}
				while ((token != "<Tt>") && (!gbf.Eof()));
				WriteSFM("p");
				token = gbf.GetToken();
			}
			
			// Show progress
			Console.Write("Reading {0}\r", gbf.bookValue);
	
			// Read text of book, replacing META codes by equivalent Sf constructs
			
			// The book ends at the next book start, end of file, or one of the terminator tags.
			// That token is returned so the next call can begin with it.
			while ((!gbf.Eof()) &&
				(!token.StartsWith("<SB")) &&
				(token != "<ZZ>") &&
				(token != "<BA>") &&
				(token != "<BN>"))
			{
				string peek;
				
				// Any other tag closes an open italic span before the tag is written. The span
				// resumes lazily through LatentItalic only when the next plain text arrives, so no
				// empty span is written around tags.
				if (IsItalic && token.StartsWith("<") && token != "<Fi>" && !token.StartsWith("<WT"))
				{										// ignore tags <FI>, <Fi>, and lexicon matches, else italics not supported will be output.
					IsItalic = false;					// italics aren't supported token is a tag(start with <), not </Fi>, and is not a lexicon.
					LatentItalic = true;				// This is a temporary(?) fix for the italics occuring in lexicon head words
					WriteSFM("add*", "", false);
				}

				if (token == "<CM>")							// Handle paragraph marks.
				{
					// A margin tag straight after a paragraph mark is consumed and ignored. Each
					// further paragraph mark then yields one blank line before the single
					// paragraph.
					peek = gbf.PeekToken();													// Any QX tag for 
					if (peek == "<JR>" || peek == "<JL>")									// right or left margin?
					{
						token = gbf.GetToken();
						peek = gbf.PeekToken();
					}
					
					while (peek == "<CM>")													// Emit a blank line for each
					{																		// additional carriage return.
						WriteSFM("b");
						token = gbf.GetToken();
						peek = gbf.PeekToken();
					}
					NewParagraph();
				}
			
				// Because a paragraph mark leaves token as "<CM>", these checks still see that
				// value, and a following "<CL>" is handled on its own iteration.
				if (token == "<CL>")							// It seems that most Bibleworks users
					// prefer paragraph break instead of
					// line break. Hmmmm.
					NewLine();
				
				// Verse markers are deferred until a non-verse token arrives, so consecutive verse
				// tags merge into one range. For example, verses 3 and 4 become "v 3-4". If a
				// third verse tag follows, only LastVerse is overwritten.
				if (VerseFlag && !token.StartsWith("<SV"))
				{
					if (LastVerse != 0)
						WriteSFM("v", FirstVerse.ToString() + "-" + LastVerse.ToString());
					else
						WriteSFM("v", FirstVerse.ToString());
					FirstVerse = LastVerse = 0;
					VerseFlag = false;
				}
				
				if (token.StartsWith("<SC")) 
				{
					WriteSFM("c");
					WriteString(gbf.iChapter.ToString());
					WriteEOL();
				}
				else if (token.StartsWith("<SV"))
				{
					VerseFlag = true;
					if (FirstVerse == 0) 
						FirstVerse = gbf.iVerse; 
					else
					{
						LastVerse = gbf.iVerse;
					}
				}
				else if (!token.StartsWith("<"))
				{
					if (LatentItalic)
						StartItalic();
					WriteString(token);
				}
				else if (token == "<RB>")
					;
				else if (token == "<RF>")
				{
					NoteNumber++;
					WriteSFM("f", "+", false);
					do
					{
						token = gbf.GetToken();
						if (token.StartsWith("<"))
						{
							if (token != "<Rf>")
								Console.WriteLine("Unexpected token {0} at {1}", token, gbf.Reference());
						}
						else
							WriteString(token);
					} while (!(gbf.Eof() || (token == "<Rf>")));
					WriteSFM("f*", "", false);
				}
				else if (token == "<FR>")
				{
					if (InRed)
						Console.WriteLine("Redundant <FR> at {0}", gbf.Reference());
					else
					{
						InRed = true;
						WriteSFM("wj", "", false);
					}
				}
				else if (token == "<Fr>")
				{
					if (!InRed)
						Console.WriteLine("Redundant <Fr> at {0}", gbf.Reference());
					else
					{
						InRed = false;
						WriteSFM("wj*", "", false);
					}
				}
				else if (token == "<FI>")
					StartItalic();
				else if (token == "<Fi>")
					EndItalic();
				else if (token == "<PP>") // Start of poetry
				{
					if (InPoetry)
						Console.WriteLine("Redundant <PP> at {0}", gbf.Reference());
					InPoetry = true;
				}
				else if (token == "<Pp>")
				{
					if (!InPoetry)
						Console.WriteLine("Redundant <Pp> at {0}", gbf.Reference());
					InPoetry = false;
				}
				else if (token == "<TH>")
				{
					WriteSFM("d");
					do // Read until <Th>
					{
						token = gbf.GetToken();
						if (!token.StartsWith("<"))
							WriteString(token);
						else if ((token == "<CM>") || (token == "<RB>"))
							;
						else if (token == "<RF>")
						{
							NoteNumber++;
							WriteSFM("f", "+", false);
							do
							{
								token = gbf.GetToken();
								if (token.StartsWith("<"))
								{
									if (token != "<Rf>")
										Console.WriteLine("Unexpected token {0} at {1}", token, gbf.Reference());
								}
								else
									WriteString(token);
							} while (!(gbf.Eof() || (token == "<Rf>")));
							WriteSFM("f*", "", false);
						}
						else if (token == "<FI>")
							StartItalic();
						else if (token == "<Fi>")
							EndItalic();
						else if (token == "<PP>") // Start of poetry
						{
							if (InPoetry)
								Console.WriteLine("Redundant <PP> at {0}", gbf.Reference());
							InPoetry = true;
						}
						else if (token == "<Pp>")
						{
							if (!InPoetry)
								Console.WriteLine("Redundant <Pp> at {0}", gbf.Reference());
							InPoetry = false;
						}
						else if (token != "<Th>")
							Console.WriteLine("Unhandled token {0} at {1}", token, gbf.Reference());
						if (gbf.Eof())
							break;
					} while (token != "<Th>");
				}
				else if (token == "<TS>")
				{
					// Book 22 takes speaker headings instead of section headings.
					if (gbf.iBook == 22) {
						WriteSFM("sp");
					} else {
						WriteSFM("s");
					}
					do
					{
						token = gbf.GetToken();
						if (!token.StartsWith("<"))
							WriteString(token);
						else if (token == "<CM>")
							WriteString(" ");
						else if (token != "<Ts>")
							Console.WriteLine("Unhandled token {0} at {1}", token, gbf.Reference());
						if (gbf.Eof())
							break;
					} while (token != "<Ts>");
				}
				else if (token == "<TB>")
				{
					WriteSFM("ms1");
					do
					{
						token = gbf.GetToken();
						if (!token.StartsWith("<"))
							WriteString(token);
						else if (token == "<CM>")
							WriteString(" ");
						else if (token != "<Tb>")
							Console.WriteLine("Unhandled tag {0} at {1}", token, gbf.Reference());
						if (gbf.Eof())
							break;
					} while (token != "<Tb>");
				}
				else if (token == "<TC>") // Discard table of contents entries
				{
					do
					{
						token = gbf.GetToken();
					} while ((!gbf.Eof()) && (token != "<Tc>"));
				}
				token = gbf.GetToken();
			}
			// Red-letter state is cleared silently, but poetry state carries over into the next
			// book.
			if (InRed)
				InRed = false;
			if (IsItalic)
			{
				Console.WriteLine("Warning: dangling italic at {0}", gbf.Reference());
				EndItalic();
			}
			WriteEOL();
			OutputFile.Close();
			// The returned token is the one that stopped the loop, and the next ReadBook call
			// starts from it.
			return token;
		}
		
		
		public int ConvertBibleFormat(string gbfname, string TranslationName)
		{
			string token;
			string outputFileName;
			
			InPoetry = false;
			InRed = false;
			IsItalic = false;
			NoteNumber = 0;
			BOL = true;
			VirtualSpace = false;
			translationName = TranslationName;
			gbf = new GBFReader(gbfname);
			Console.WriteLine("Reading {0}", gbfname);
			// Tokens before the first book-level tag are discarded. The loop never ends if no such
			// tag exists.
			do
				token = gbf.GetToken();
			while (!token.StartsWith("<B"));
			// First look for introduction
			if (token == "<BI>")
			{
				outputFileName = string.Format("Intro-{0}.sfm", translationName);
				OutputFile = new StreamWriter(outputFileName, false, System.Text.Encoding.UTF8);
				WriteSFM("id1", "Introduction");
				token = gbf.GetToken();
				// The introduction runs until the next book-level tag, and each bold block becomes
				// an intro title line.
				do
				{
					if (token == "<FB>")
					{
						WriteSFM("p");
						WriteSFM("it");
						token = gbf.GetToken();
						if (token[0] != '<')
						{
							WriteString(token);
							token = gbf.GetToken();
						}
						if (token != "<Fb>")
							Console.WriteLine("{0} line {1}: unexpected tag in preface title \"{2}\"", gbfname, gbf.LineNumber, token);
						WriteSFM("p");
						token = gbf.GetToken();
					}
					do
					{
						// Throws on an empty token, because of the index check.
						if (token[0] != '<')
							WriteString(token);
						if (token == "<CM>")
							WriteSFM("p");
						token = gbf.GetToken();
						// Only paragraph marks keep the inner loop going. Any other tag returns to
						// the outer loop to test for a title or a new book.
						if (token[0] == '<' && token != "<CM>")
							break;
					} while (!gbf.Eof());
				} while (!token.StartsWith("<B"));
				OutputFile.Close();
			}
			// Now convert each book from <B to its terminator
			while (!gbf.Eof())
				token = ReadBook(token);
			Console.WriteLine("{0} written.", translationName);
			return 0;
		}
		
	}
}
