using System;
using System.Xml;

namespace GBF
{
	//
	// OSISWriter : Support for writing XML using the OSIS 2.1.1 schema.
	//
	class OSISWriter
	{
		protected XmlTextWriter xml;
		protected GBFReader gbf;
		private bool InPoetry;
		private bool IsItalic;
		private bool LatentItalic;
		private bool InLine;
		private bool InLineGroup;
		private bool InParagraph;
		private bool InSection;
		private bool InMajorSection;
		private string VerseID;		// sID of the open verse, "" if none
		private string ChapterID;	// sID of the open chapter, "" if none
		private string QuoteID;		// sID of the open red letter quote, "" if none
		private int QuoteNumber;	// Keeps the quote ids unique in the file

		// Opens <l> within <lg> in poetry, else <p>, unless it is open already.
		protected void StartLine()
		{
			if (!InPoetry)
			{
				if (InLine)
				{
					xml.WriteEndElement();
					InLine = false;
				}
				if (InLineGroup)
				{
					xml.WriteEndElement();
					InLineGroup = false;
				}
				if (!InParagraph)
				{
					xml.WriteStartElement("p");
					InParagraph = true;
				}
				return;
			}
			if (InParagraph)
			{
				xml.WriteEndElement();
				InParagraph = false;
			}
			if (!InLineGroup)
			{
				xml.WriteStartElement("lg");
				InLineGroup = true;
			}
			if (!InLine)
			{
				xml.WriteStartElement("l");
				InLine = true;
			}
		}

		// Closes an open italic, to be reopened at the next text.
		protected void SuspendItalic()
		{
			if (IsItalic)
			{
				xml.WriteEndElement();
				IsItalic = false;
				LatentItalic = true;
			}
		}

		// Closes the open paragraph or line group; an open italic is reopened at the next text.
		protected void EndLine()
		{
			SuspendItalic();
			if (InLine)
			{
				xml.WriteEndElement();
				InLine = false;
			}
			if (InLineGroup)
			{
				xml.WriteEndElement();
				InLineGroup = false;
			}
			if (InParagraph)
			{
				xml.WriteEndElement();
				InParagraph = false;
			}
		}

		protected void StartItalic()
		{
			StartLine();
			xml.WriteStartElement("transChange");
			xml.WriteAttributeString("type", "added");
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
				xml.WriteEndElement();
				IsItalic = false;
			}
		}

		// Writes a milestone start such as <verse sID="Gen.1.3" osisID="Gen.1.3 Gen.1.4"/> and returns its sID.
		protected string StartMilestone(string name, string osisID)
		{
			string sID = osisID.Split(' ')[0];
			xml.WriteStartElement(name);
			xml.WriteAttributeString("sID", sID);
			xml.WriteAttributeString("osisID", osisID);
			xml.WriteEndElement();
			return sID;
		}

		// Writes the milestone end of an open sID, and returns "" for the closed id.
		protected string EndMilestone(string name, string sID)
		{
			if (sID != "")
			{
				xml.WriteStartElement(name);
				xml.WriteAttributeString("eID", sID);
				xml.WriteEndElement();
			}
			return "";
		}

		// A heading, chapter or book end closes the open verse and line.
		protected void EndVerse()
		{
			VerseID = EndMilestone("verse", VerseID);
			EndLine();
		}

		// Closes the section div, and the major section div too when major is set.
		protected void EndSection(bool major)
		{
			if (InSection)
			{
				xml.WriteEndElement();
				InSection = false;
			}
			if (major && InMajorSection)
			{
				xml.WriteEndElement();
				InMajorSection = false;
			}
		}

		// Writes the text up to endTag into the title element that the caller opened, and closes it.
		protected void ReadTitle(string endTag)
		{
			string token;
			do
			{
				token = gbf.GetToken();
				if (!token.StartsWith("<"))
					xml.WriteString(token);
				else if (token == "<CM>")
					xml.WriteString(" ");
				else if (token == "<RF>")
					WriteNote();
				else if (token != endTag && token != "<RB>")
					Console.WriteLine("Unhandled token {0} at {1}", token, gbf.Reference());
			} while (!gbf.Eof() && token != endTag);
			xml.WriteEndElement(); // </title>
		}

		// Writes the note from <RF> to <Rf>, referring to the current verse.
		protected void WriteNote()
		{
			string token;
			xml.WriteStartElement("note");
			xml.WriteAttributeString("type", "translation");
			xml.WriteAttributeString("osisRef", gbf.Anchor());
			do
			{
				token = gbf.GetToken();
				if (!token.StartsWith("<"))
					xml.WriteString(token);
				else if (token != "<Rf>")
					Console.WriteLine("Unexpected token {0} at {1}", token, gbf.Reference());
			} while (!gbf.Eof() && token != "<Rf>");
			xml.WriteEndElement(); // </note>
		}

		// ReadBook(StartToken) - write one book div; returns the token that ended the book.
		protected string ReadBook(string StartToken)
		{
			string verses = "";		// osisIDs of the SV tokens not written yet
			string token = StartToken;
			while (!token.StartsWith("<SB") && !gbf.Eof())
			{
				Console.WriteLine("SKIPPED AT {0}: {1}", gbf.Reference(), token);
				if ((token = gbf.GetToken()) == "<ZZ>")
					return token;
			}
			xml.WriteStartElement("div");
			xml.WriteAttributeString("type", "book");
			xml.WriteAttributeString("osisID", gbf.bookValue);
			token = gbf.GetToken();
			if (token == "<TN>") // Short title, passed over
			{
				do
					token = gbf.GetToken();
				while (token != "<Tn>" && !gbf.Eof());
				token = gbf.GetToken();
			}
			if (token == "<TT>")
			{
				xml.WriteStartElement("title");
				xml.WriteAttributeString("type", "main");
				ReadTitle("<Tt>");
				token = gbf.GetToken();
			}
			Console.Write("Reading {0}\r", gbf.bookValue);
			for (; !gbf.Eof() && !token.StartsWith("<SB") && token != "<ZZ>"
					&& token != "<BA>" && token != "<BN>"; token = gbf.GetToken())
			{
				// Any other tag closes the italic; it is reopened at the next text.
				if (token.StartsWith("<") && token != "<Fi>" && !token.StartsWith("<WT"))
					SuspendItalic();
				// Consecutive SV tokens make one verse, written at the first token after them.
				if (verses != "" && !token.StartsWith("<SV"))
				{
					EndMilestone("verse", VerseID);
					VerseID = StartMilestone("verse", verses);
					verses = "";
				}
				if (token.StartsWith("<SC"))
				{
					VerseID = EndMilestone("verse", VerseID);
					EndMilestone("chapter", ChapterID);
					ChapterID = StartMilestone("chapter", gbf.bookValue + "." + gbf.iChapter);
				}
				else if (token.StartsWith("<SV"))
					verses += (verses == "" ? "" : " ") + gbf.Anchor();
				else if (!token.StartsWith("<")) // text string
				{
					StartLine();
					if (LatentItalic)
						StartItalic();
					xml.WriteString(token);
				}
				else if (token == "<CM>") // Paragraph end, or line group end in poetry
					EndLine();
				else if (token == "<CL>") // New line in poetry, line break in prose
				{
					if (InPoetry)
					{
						if (InLine)
						{
							xml.WriteEndElement();
							InLine = false;
						}
					}
					else
					{
						StartLine();
						xml.WriteStartElement("lb");
						xml.WriteEndElement();
					}
				}
				else if (token == "<RF>")
				{
					StartLine();
					WriteNote();
				}
				else if (token == "<FR>") // Red letter text start
				{
					if (QuoteID != "")
						Console.WriteLine("Redundant <FR> at {0}", gbf.Reference());
					else
					{
						QuoteID = "q" + ++QuoteNumber;
						xml.WriteStartElement("q");
						xml.WriteAttributeString("who", "Jesus");
						xml.WriteAttributeString("marker", "");
						xml.WriteAttributeString("sID", QuoteID);
						xml.WriteEndElement();
					}
				}
				else if (token == "<Fr>")
				{
					if (QuoteID == "")
						Console.WriteLine("Redundant <Fr> at {0}", gbf.Reference());
					QuoteID = EndMilestone("q", QuoteID);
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
				else if (token == "<TS>" || token == "<TB>") // Section or major section heading
				{
					EndVerse();
					EndSection(token == "<TB>");
					xml.WriteStartElement("div");
					if (token == "<TS>")
					{
						xml.WriteAttributeString("type", "section");
						InSection = true;
					}
					else
					{
						xml.WriteAttributeString("type", "majorSection");
						InMajorSection = true;
					}
					xml.WriteStartElement("title");
					ReadTitle(token == "<TS>" ? "<Ts>" : "<Tb>");
				}
				else if (token == "<TH>") // Psalm title
				{
					EndVerse();
					xml.WriteStartElement("title");
					xml.WriteAttributeString("type", "psalm");
					xml.WriteAttributeString("canonical", "true");
					ReadTitle("<Th>");
				}
				else if (token == "<TC>") // Chapter group heading (skip)
				{
					do
						token = gbf.GetToken();
					while (!gbf.Eof() && token != "<Tc>");
				}
				else if (token == "<TP>")
				{
					EndLine();
					StartLine();
				}
				else if (token == "<Tp>")
					EndLine();
			}
			if (IsItalic)
			{
				Console.WriteLine("Warning: dangling italic at {0}", gbf.Reference());
				EndItalic();
			}
			if (QuoteID != "")
			{
				Console.WriteLine("Warning: dangling red at {0}", gbf.Reference());
				QuoteID = EndMilestone("q", QuoteID);
			}
			EndVerse();
			ChapterID = EndMilestone("chapter", ChapterID);
			EndSection(true);
			xml.WriteEndElement(); // </div> book
			return token;
		}

		// Writes a testament's div with its books; returns the token that ended them.
		protected string ReadBookGroup(string title)
		{
			string token;
			Console.Write("Reading {0}.            \r", title);
			xml.WriteStartElement("div");
			xml.WriteAttributeString("type", "bookGroup");
			xml.WriteElementString("title", title);
			token = gbf.GetToken();
			do
				token = ReadBook(token);
			while (token.StartsWith("<SB"));
			xml.WriteEndElement(); // </div> bookGroup
			return token;
		}

		public int ConvertBibleFormat(string gbfname, string osisname)
		{
			string token;
			InPoetry = IsItalic = LatentItalic = InLine = InLineGroup = InParagraph = InSection = InMajorSection = false;
			VerseID = ChapterID = QuoteID = "";
			QuoteNumber = 0;
			gbf = new GBFReader(gbfname);
			Console.WriteLine("Reading {0}", gbfname);
			// The header tags before the first <B..> are passed over; the reader keeps their fields.
			do
				token = gbf.GetToken();
			while (!token.StartsWith("<B") && !gbf.Eof());
			xml = new XmlTextWriter(osisname, System.Text.Encoding.UTF8);
			xml.Formatting = Formatting.Indented;
			xml.Indentation = 1;
			xml.WriteStartDocument();
			xml.WriteStartElement("osis", "http://www.bibletechnologies.net/2003/OSIS/namespace");
			xml.WriteStartElement("osisText");
			xml.WriteAttributeString("osisIDWork", gbf.sTranslationAbbr);
			xml.WriteAttributeString("osisRefWork", "Bible");
			xml.WriteAttributeString("xml", "lang", null, gbf.sLanguageEthnologueCode);
			xml.WriteStartElement("header");
			xml.WriteStartElement("work");
			xml.WriteAttributeString("osisWork", gbf.sTranslationAbbr);
			xml.WriteElementString("title", gbf.sTranslationTitle);
			xml.WriteElementString("refSystem", "Bible");
			xml.WriteEndElement(); // </work>
			xml.WriteEndElement(); // </header>
			xml.WriteStartElement("div");
			xml.WriteAttributeString("type", "titlePage");
			Console.WriteLine("{0} ({1}) {2}", gbf.sTranslationTitle, gbf.sTranslationAbbr, gbf.sShortCopr);
			xml.WriteElementString("title", gbf.sTranslationTitle + " (" + gbf.sTranslationAbbr + ")");
			xml.WriteElementString("p", gbf.sShortCopr);
			xml.WriteElementString("p", gbf.sLongCopr);
			xml.WriteEndElement(); // </div> titlePage
			if (token == "<BI>")
			{
				Console.Write("Reading introduction.\r");
				xml.WriteStartElement("div");
				xml.WriteAttributeString("type", "introduction");
				// Each <FB>..<Fb> title starts a div of its own, up to the next <B..>.
				for (token = gbf.GetToken(); !token.StartsWith("<B") && !gbf.Eof(); token = gbf.GetToken())
				{
					if (token == "<FB>")
					{
						EndLine();
						EndSection(false);
						xml.WriteStartElement("div");
						InSection = true;
						xml.WriteStartElement("title");
						ReadTitle("<Fb>");
					}
					else if (!token.StartsWith("<"))
					{
						StartLine();
						xml.WriteString(token);
					}
					else if (token == "<CM>" || token == "<CL>")
						EndLine();
					else
						Console.WriteLine("Unhandled tag in introduction: {0}", token);
				}
				EndLine();
				EndSection(false);
				xml.WriteEndElement(); // </div> introduction
			}
			while (!gbf.Eof() && token != "<ZZ>")
			{
				switch (token)
				{
					case "<BO>":
						token = ReadBookGroup("The Old Testament");
						break;
					case "<BA>":
						token = ReadBookGroup("Apocrypha");
						break;
					case "<BN>":
						token = ReadBookGroup("The New Testament");
						break;
					default:
						Console.WriteLine("UNEXPECTED AT {0}: {1}", gbf.Reference(), token);
						token = gbf.GetToken();
						break;
				}
			}
			xml.WriteEndElement(); // </osisText>
			xml.WriteEndElement(); // </osis>
			xml.WriteEndDocument();
			xml.Flush();
			xml.Close();
			Console.WriteLine("{0} written.", osisname);
			return 0;
		}
	}
}
