/*
 * Converts a tagged Bible text file read through GBFReader into one indented UTF-8 XML document in
 * the XSEM layout. ConvertBibleFormat drives the work in two passes. The first pass reads the
 * header tags and scans every book to write the scriptureHeader and bookDecl entries. The reader
 * is then reopened to write the front matter and, for each canon marker, the books through
 * ReadBook. ReadBook walks the tokens of one book, keeping element nesting through StartLine,
 * EndLine, StartItalic and EndItalic, and hands each text run to BalanceQuotes, which tracks
 * quotation nesting and prints warnings. All methods share the xml writer, the gbf reader and the
 * state flags, so ConvertBibleFormat must run first because it creates them.
 */
using System;
using System.Xml;

namespace GBF
{
	//
	// XSEMWriter : Support for writing XML using the GBF XSEM schema.
	//
	class XSEMWriter
	{
		/// <summary>
		/// Capacity of QuoteStart. Nesting deeper than this is still counted in QuotationLevel, but
		/// its start reference is not recorded, so every QuoteStart access checks the index against
		/// this value.
		/// </summary>
		private const int maxQuoteLevel = 20;
		/// <summary>
		/// Shared output writer; element starts and ends issued by different methods must pair up
		/// on it.
		/// </summary>
		protected XmlTextWriter xml;
		/// <summary>
		/// Token source, which also supplies the current reference, book and chapter numbers used
		/// in messages and attributes.
		/// </summary>
		protected GBFReader gbf;
		/// <summary>
		/// A generic div opened by a chapter start, a section heading or a paraphrase end is still
		/// open; it is closed at book end or after a preface heading.
		/// </summary>
		private bool InDiv;
		/// <summary>
		/// Chooses in StartLine between a p element and lineGroup/line elements; it is toggled by
		/// &lt;PP&gt; and &lt;Pp&gt; and takes effect at the next StartLine.
		/// </summary>
		private bool InPoetry;
		/// <summary>
		/// A red-letter q milestone has been written and is waiting for its qEnd.
		/// </summary>
		private bool InRed;
		/// <summary>
		/// A supplied element is currently open in the writer and must be closed before any
		/// enclosing line or paragraph.
		/// </summary>
		private bool IsItalic;
		/// <summary>
		/// Italic was interrupted by a tag or a line end; the next text run reopens it through
		/// StartItalic.
		/// </summary>
		private bool LatentItalic;
		private bool InVerse;
		private bool InChapter;
		private bool InLine;
		private bool InLineGroup;
		private bool InParagraph;
		private bool InPsalmBookDiv;
		private bool InPsalmTitleDiv;
		/// <summary>
		/// True just after &lt;SC&gt; or &lt;Tp&gt; opened a div, so a following &lt;TS&gt; heading
		/// can go into that div instead of replacing it. Any StartLine clears it.
		/// </summary>
		private bool headOK;
		/// <summary>
		/// Count of anchors already written in the current verse, used to keep anchor ids unique;
		/// it is reset at each verse marker and at book start.
		/// </summary>
		private int NoteNumber;
		// "Balancing" punctuation:
		private int QuotationLevel;
		/// <summary>
		/// QuoteStart[k] holds the reference where quotation level k+1 opened, for later warnings.
		/// </summary>
		private string[] QuoteStart;
		/// <summary>
		/// Set by &lt;CM&gt; and &lt;CL&gt;. A value of 2 or more means a new paragraph began, so
		/// its opening quote marks are read as reminders of still-open quotes. A value of 1 is a
		/// single poetry break, and BalanceQuotes clears it at the next character.
		/// </summary>
		private int ParagraphStarted;
		// BalanceQuotes(string) - counts each unbalanced opening quote and closing quote
		// It tries to deduce normal quoting conventions.
		protected void BalanceQuotes(string s) {
			// Odd levels are expected to open and close with double quotes and even levels with
			// single quotes; each mismatch is reported on the console rather than corrected.
			int i;
			// Counts the reminder quotes seen at the start of a new paragraph. For example, with
			// QuotationLevel 1 and a paragraph break, a leading “ raises this to 1 and is skipped.
			// At the next character 1 >= 1 ends paragraph-start mode, so later quotes count as
			// new.
			int ReminderLevel = 0;
			for (i = 0; i < s.Length; ++i) {
				if (ReminderLevel >= QuotationLevel) ParagraphStarted = 0;
				// Does this string continue an unfinished paragraph?
				if (ParagraphStarted == 1) ParagraphStarted = 0;
				if (s[i] == '\u201c') { // double “
					if (ParagraphStarted >= 2) {
						++ReminderLevel;
						// A reminder at an even level should have used a single quote.
						if (0 == (ReminderLevel & 1))
							Console.WriteLine("{0} quote level {1} paragraph reminder opens with “", gbf.Reference(), ReminderLevel);
						continue;
					}
					// Records the start only while the level index fits the array.
					if (QuotationLevel < maxQuoteLevel) QuoteStart[QuotationLevel] = gbf.Reference();
					++QuotationLevel;
					// A new level opened with a double quote should be odd; on a mismatch the
					// outer levels' start references are listed from level QuotationLevel-1 down
					// to 1.
					if (0 == (QuotationLevel & 1)) {
						Console.WriteLine("{0} quote level {1} opens with “", gbf.Reference(), QuotationLevel);
						for (int j = QuotationLevel - 2; j >= 0; --j)
							if (j < maxQuoteLevel)
								Console.WriteLine("    Level {0} started {1}", j + 1, QuoteStart[j]);
					}
				} else
				if (s[i] == '\u2018') { // single ‘
					if (ParagraphStarted >= 2) {
						// Unlike double reminders, single reminders are only counted up to the
						// current open level.
						if (ReminderLevel < QuotationLevel) {
							++ReminderLevel;
							if (ReminderLevel % 2 == 1)
								Console.WriteLine("{0} quote level {1} paragraph reminder opens with ‘", gbf.Reference(), ReminderLevel);
						}
						continue;
					}
					if (QuotationLevel < maxQuoteLevel) QuoteStart[QuotationLevel] = gbf.Reference();
					++QuotationLevel;
					if ((QuotationLevel % 2) == 1)
						Console.WriteLine("{0} quote level {1} opens with ‘", gbf.Reference(), QuotationLevel);
				} else
				if (s[i] == '\u201d') { // double ”
					// A closing quote with no open level is reported and does not drive the level
					// below zero.
					if (QuotationLevel < 1)
						Console.WriteLine("{0} unmatched closing quote ”", gbf.Reference());
					else {
						if (QuotationLevel % 2 == 0)
							Console.WriteLine("{0} quote level {1} closes with ”", gbf.Reference(), QuotationLevel);
						--QuotationLevel;
					}
				} else
				if (s[i] == '\u2019') { // single ’
					// A right single quote followed by a letter, as in a contraction, is an
					// apostrophe, not a closing quote.
					if (s.Length > i + 1 && Char.IsLetter(s[i + 1])) continue; // apostrophe within a word
					// A quote after a trailing s is taken as a plural possessive apostrophe,
					// except after the listed word endings, where it is counted as a real closing
					// quote.
					if (i > 0 && 's' == s[i - 1] // plural possessive
						&& !(i > 3 && "Yes"  == s.Substring(i - 3, 3))
						&& !(i > 4 && "eyes" == s.Substring(i - 4, 4))
						&& !(i > 4 && "bers" == s.Substring(i - 4, 4))
						&& !(i > 4 && "gods" == s.Substring(i - 4, 4))) continue;
					// After these endings the mark is also treated as an apostrophe and skipped.
					if (i > 4 && "rice"  == s.Substring(i - 4, 4)) continue;
					if (i > 4 && "ence"  == s.Substring(i - 4, 4)) continue;
					if (i > 4 && "elix"  == s.Substring(i - 4, 4)) continue;
					if (QuotationLevel < 1)
						Console.WriteLine("{0} unmatched closing quote ’", gbf.Reference());
					else {
						if (QuotationLevel % 2 == 1)
							Console.WriteLine("{0} quote level {1} closes with ’", gbf.Reference(), QuotationLevel);
						--QuotationLevel;
					}
				}
			}
			// Reaching here still in paragraph-start mode means the reminders never reached the
			// open level, so quotes remained open without being repeated. The reset limits this
			// check to the first text run after a break.
			if (ParagraphStarted >= 2) {
				if (QuotationLevel != 0) Console.WriteLine("{0} missing expected open quote reminders.", gbf.Reference());
				ParagraphStarted = 0;
			}
		}

		// Maintains invariant that either InLine == true or InParagraph == true.
		// InLineGroups are closed at the end of paragraphs or of lines when not in poetry.
		protected void StartLine() {
			// Any body text means a later <TS> heading must start a fresh div rather than reuse
			// the current one.
			headOK = false;
			if (!InPoetry) {
				// Outside poetry a line cannot stay open, so line and lineGroup are closed before
				// a p is opened or continued.
				if (InLine) { // Line embedded in paragraph has been closed.
					xml.WriteEndElement();
					InLine = false;
				}
				if (InLineGroup) { // Paragraphs interrupt poetry.
					xml.WriteEndElement();
					InLineGroup = false;
				}
				if (!InParagraph) {
					xml.WriteStartElement("p");
					InParagraph = true;
				}
				return;
			}
			// Here if InPoetry == true
			if (InParagraph) {
				xml.WriteEndElement();
				InParagraph = false;
			}
			if (!InLineGroup) {
				xml.WriteStartElement("lineGroup");
				InLineGroup = true;
			}
			if (!InLine) {
				xml.WriteStartElement("line");
				InLine = true;
			}
		}
		// Maintains invariant that either InLine == true or InParagraph == true.
		// 'p' elements are closed when not InPoetry as soon as a line ends
		protected void EndLine() {
			// The innermost supplied element closes first. It becomes latent so the italic resumes
			// on the next line's text. The remaining elements then close from inner to outer.
			if (IsItalic) {
				xml.WriteEndElement();
				IsItalic = false;
				LatentItalic = true;
			}
			if (InLine) {
				xml.WriteEndElement();
				InLine = false;
			}
			if (InLineGroup) {
				xml.WriteEndElement();
				InLineGroup = false;
			}
			if (InParagraph) {
				xml.WriteEndElement();
				InParagraph = false;
			}
		}
		// Latent italic's are deferred until needed (later quote, etc.)
		protected void StartItalic() {
			// Opening a line or paragraph first ensures the supplied element sits inside p or
			// line.
			StartLine();
			xml.WriteStartElement("supplied");
			IsItalic = true;
			LatentItalic = false;
		}
		protected void EndItalic() {
			// Clearing LatentItalic also cancels an italic waiting to resume, so </Fi> after an
			// interruption produces no warning.
			if ((!IsItalic) && (!LatentItalic))
				Console.WriteLine("Redundant <Fi> at {0}", gbf.Reference());
			LatentItalic = false;
			if (IsItalic) {
				xml.WriteEndElement();
				IsItalic = false;
			}
		}
		// ReadBook(StartToken) - write XSEM <book> element
		// If StartToken is <BA>, <BN>, or <BO>, caller is responsible
		// for wrapping the <book>s within <canon>
		// If StartToken is <SB nnn>, caller is responsible
		// for wrapping the <book> within <body>
		protected string ReadBook(string StartToken)
		{
			// v1 and v2 are the first and last verse numbers in a run of consecutive <SV> tokens.
			// For example, <SV3><SV4> gives one verse milestone with value 3 and valueEnd 4.
			int v1 = 0;
			int v2 = 0;
			// Id of the last anchor written, waiting for the <RF> note that targets it; it is
			// empty when none is pending.
			string fnid = "";
			bool versePending = false;
			string gbfToken;
			NoteNumber = 0;
			headOK = false;
			gbfToken = StartToken;
			// Tokens before the book start are reported and skipped. <ZZ> returns at once without
			// writing anything.
			while (!gbfToken.StartsWith("<SB") && !gbf.Eof()) { // should never happen, but just in case
				Console.WriteLine("SKIPPED AT {0}: {1}", gbf.Reference(), gbfToken);
				if ((gbfToken = gbf.GetToken()) == "<ZZ>") return (gbfToken);
			}
			xml.WriteStartElement("book");
			xml.WriteAttributeString("value", gbf.bookValue);
			gbfToken = gbf.GetToken();
			// The short title between <TN> and <Tn> is read and discarded; tags inside it are
			// reported.
			if (gbfToken == "<TN>") { // Short title, unused for now
				do {
					gbfToken = gbf.GetToken();
					if (gbfToken.StartsWith("<") && gbfToken != "<Tn>")
						Console.WriteLine("UNEXPECTED TOKEN IN SHORT TITLE AT {0}: {1}", gbf.Reference(), gbfToken);
				} while (gbfToken != "<Tn>" && !gbf.Eof());
				gbfToken = gbf.GetToken();
			}
			// Title text runs are written as they come, and each <CM> becomes a space.
			if (gbfToken == "<TT>") { // Definitive title
				xml.WriteStartElement("title");
				do {
					gbfToken = gbf.GetToken();
					if (!gbfToken.StartsWith("<"))
						xml.WriteString(gbfToken);
					else
					if (gbfToken == "<CM>")
						xml.WriteString(" ");
					else
					if (gbfToken != "<Tt>")
						Console.WriteLine("UNEXPECTED TOKEN IN TITLE AT {0}: {1}", gbf.Reference(), gbfToken);
				} while (gbfToken != "<Tt>" && !gbf.Eof());
				xml.WriteEndElement();
				gbfToken = gbf.GetToken();
			}
			xml.WriteStartElement("text");
			Console.Write("Reading {0}\r", gbf.bookValue);
			// The book ends at the next <SB, <ZZ>, <BA> or <BN>, or at end of input. That token is
			// returned so the caller decides what follows.
			for (; !gbf.Eof() && !gbfToken.StartsWith("<SB") && gbfToken != "<ZZ>"
					&& gbfToken != "<BA>" && gbfToken != "<BN>"; gbfToken = gbf.GetToken()) {
				// The pending verse is written as an empty milestone once a non-<SV> token
				// arrives. Any open verse is first closed with verseEnd, and note numbering
				// restarts.
				if (versePending && !gbfToken.StartsWith("<SV")) { // write the pending verse marker
					NoteNumber = 0; // restart note numbering
					StartLine();
					if (InVerse) { // close verse element
						xml.WriteElementString("verseEnd", "");
						InVerse = false;
					}
					xml.WriteStartElement("verse");
					xml.WriteAttributeString("value", v1.ToString());
					if (v2 > 0)
						xml.WriteAttributeString("valueEnd", v2.ToString());
					xml.WriteEndElement();
					InVerse = true;
					v1 = v2 = 0;
					versePending = false;
				}
				// Any tag other than <Fi> or a <WT tag closes an open supplied element and marks
				// it latent, so the next text run reopens it.
				if (IsItalic && gbfToken.StartsWith("<") && gbfToken != "<Fi>" && !gbfToken.StartsWith("<WT")) {
					// No italic can span line elements; no space is needed after italics
					xml.WriteEndElement();
					IsItalic = false;
					LatentItalic = true;
				}
				// A chapter start closes the verse and chapter milestones and any earlier psalm
				// div. Book 19 gets a psalm div for each chapter. Other books open a generic div
				// only when none is open and set headOK so a heading right after reuses it.
				if (gbfToken.StartsWith("<SC")) {
					if (InVerse) {
						xml.WriteElementString("verseEnd", "");
						InVerse = false;
					}
					if (InChapter) {
						xml.WriteElementString("chapterEnd", "");
						InChapter = false;
					}
					if (InPsalmTitleDiv) {
						EndLine();
						xml.WriteEndElement();
						InPsalmTitleDiv = false;
					}
					if (gbf.iBook == 19) {
						InPsalmTitleDiv = true;
						xml.WriteStartElement("div");
						xml.WriteAttributeString("type", "psalm");
					} else
					if (!InDiv) {
						InDiv = true;
						xml.WriteStartElement("div");
						headOK = true;
					}
					xml.WriteStartElement("chapter");
					xml.WriteAttributeString("value", gbf.iChapter.ToString());
					xml.WriteEndElement();
					InChapter = true;
				} else
				if (gbfToken.StartsWith("<SV")) {
					// Later <SV> tokens in the same run overwrite v2, so only the first and last
					// numbers of the run are kept.
					if (v1 == 0)
						v1 = gbf.iVerse;
					else
						v2 = gbf.iVerse;
					versePending = true;
				} else
				if (!gbfToken.StartsWith("<")) { // text string
					// Text ensures an open p or line, reopens a latent italic, and is then checked
					// for quote balance.
					StartLine();
					if (LatentItalic)
						StartItalic();
					xml.WriteString(gbfToken);
					BalanceQuotes(gbfToken);
				} else
				if (gbfToken == "<CM>") { // Paragraph end when not InPoetry, or latent paragraph if InPoetry
					EndLine();
					StartLine();
					if (InPoetry)
						ParagraphStarted++;
					else
						ParagraphStarted = 2;
				} else
				if (gbfToken == "<CL>") { // Paragraph end always.  Latent paragraph if not InPoetry or Subtitle
					// Only line and p are closed here, not lineGroup, so in poetry StartLine opens
					// a new line in the same group.
					if (InLine) {
						xml.WriteEndElement();
						InLine = false;
					}
					if (InParagraph) {
						xml.WriteEndElement();
						InParagraph = false;
					}
					StartLine();
					if (!InPoetry)
						ParagraphStarted++;
				} else
				if (gbfToken == "<RB>") {
					// A nonempty fnid here means the previous anchor's note never arrived.
					if (fnid != "")
						Console.WriteLine("<RB> without <RF> before {0}", gbf.Reference());
					xml.WriteStartElement("anchor");
					// The id is "n" followed by gbf.Anchor(). Later notes in the same verse get a
					// suffix, so the first, second and third are the plain id, ".1" and ".2".
					fnid = 'n' + gbf.Anchor();
					if (NoteNumber > 0)
						fnid += "." + NoteNumber;
					++NoteNumber;
					xml.WriteAttributeString("id", fnid);
					xml.WriteEndElement();
				} else
				if (gbfToken == "<RF>") {
					// The note takes all text up to <Rf> and targets the pending anchor only if
					// there is one, then clears it.
					xml.WriteStartElement("note");
					xml.WriteAttributeString("type", "translation");
					if (fnid != "") {
						// should be a corresponding anchor
						xml.WriteAttributeString("target", fnid);
						fnid = "";
					}
					do {
						gbfToken = gbf.GetToken();
						if (gbfToken.StartsWith("<")) {
							if (gbfToken != "<Rf>")
								Console.WriteLine("Unexpected token {0} at {1}", gbfToken, gbf.Reference());
						} else {
							xml.WriteString(gbfToken);
						}
					} while (!gbf.Eof() && gbfToken != "<Rf>");
					xml.WriteEndElement();
				} else
				if (gbfToken == "<FR>") { // Red letter text start
					// Red-letter text is marked with an empty q milestone here and a qEnd
					// milestone at <Fr>, not by wrapping the text.
					if (InRed) {
						Console.WriteLine("Redundant <FR> at {0}", gbf.Reference());
					} else {
						InRed = true;
						xml.WriteStartElement("q");
						xml.WriteAttributeString("who", "Jesus");
						xml.WriteEndElement();
					}
				} else
				if (gbfToken == "<Fr>") {
					if (!InRed) {
						Console.WriteLine("Redundant <Fr> at {0}", gbf.Reference());
					} else {
						xml.WriteElementString("qEnd", "");
						InRed = false;
					}
				} else
				if (gbfToken == "<FI>") {
					StartItalic();
				} else
				if (gbfToken == "<Fi>") {
					EndItalic();
				} else
				if (gbfToken == "<PP>") { // Start of poetry context
					if (InPoetry)
						Console.WriteLine("Redundant <PP> at {0}", gbf.Reference());
					InPoetry = true;
				} else
				if (gbfToken == "<Pp>") { // End of poetry context
					if (!InPoetry)
						Console.WriteLine("Redundant <Pp> at {0}", gbf.Reference());
					InPoetry = false;
				} else
				if (gbfToken == "<BP>") { // Preface heading
					// Preface text is written as lines until the first tag starting with <B; each
					// <CM> closes the current line.
					do {
						gbfToken = gbf.GetToken();
						if (!gbfToken.StartsWith("<")) {
							StartLine();
							xml.WriteString(gbfToken);
						} else
						if (gbfToken == "<CM>") {
							EndLine();
						} else
						if (!gbfToken.StartsWith("<B"))
							Console.WriteLine("{0} unhandled at {1}", gbfToken, gbf.Reference());
					} while (!gbf.Eof() && !gbfToken.StartsWith("<B"));
					if (InDiv) {
						xml.WriteEndElement();
						InDiv = false;
					}
				} else
				if (gbfToken == "<TH>") { // Chapter heading
					EndLine();
					StartLine();
				} else
				if (gbfToken == "<Th>") { // Chapter heading end
					EndLine();
				} else
				if (gbfToken == "<TS>") { // Section heading
					EndLine();
					if (InDiv) { // <div> start came from <SC>; else make a new div
						if (!headOK) { // closed the chapter or psalm <div>
							xml.WriteEndElement();
							xml.WriteStartElement("div"); // Start a replacement <div>
						}
						// else, leave the <div> open.
					} else { // make a new div
						xml.WriteStartElement("div");
						InDiv = true;
					}
					xml.WriteStartElement("head");
					do {
						gbfToken = gbf.GetToken();
						if (!gbfToken.StartsWith("<")) {
							xml.WriteString(gbfToken);
						} else
						if (gbfToken == "<CM>") {
							xml.WriteString(" ");
						} else
						if (gbfToken != "<Ts>")
							Console.WriteLine("Unhandled token {0} at {1}", gbfToken, gbf.Reference());
					} while (!gbf.Eof() && gbfToken != "<Ts>");
					xml.WriteEndElement(); // </head>
					// A second heading without text between them therefore starts another div.
					headOK = false;
				} else
				if (gbfToken == "<TB>") { // book heading
					if (InVerse) {
						xml.WriteElementString("verseEnd", ""); // adopted protocol of marking last verse before specifying '<div>'
						InVerse = false;
					}
					if (InChapter) {
						xml.WriteElementString("chapterEnd", ""); // adopted protocol of marking last chapter before specifying '<div>'
						InChapter = false;
					}
					EndLine();
					if (InPsalmTitleDiv) {
						xml.WriteEndElement();
						InPsalmTitleDiv = false;
					}
					if (InPsalmBookDiv) {
						xml.WriteEndElement();
						InPsalmBookDiv = false;
					}
					xml.WriteStartElement("div");
					xml.WriteAttributeString("type", "book");
					InPsalmBookDiv = true;
					xml.WriteStartElement("head");
					do {
						gbfToken = gbf.GetToken();
						if (!gbfToken.StartsWith("<")) {
							xml.WriteString(gbfToken);
						} else
						if (gbfToken == "<CM>") {
							xml.WriteString(" ");
						} else
						if (gbfToken != "<Tb>")
							Console.WriteLine("Unhandled tag {0} at {1}", gbfToken, gbf.Reference());
					} while (!gbf.Eof() && gbfToken != "<Tb>");
					xml.WriteEndElement(); // </head>
				} else
				if (gbfToken == "<TC>") { // Chapter group heading (skip)
					do {
						gbfToken = gbf.GetToken();
						if (gbf.Eof()) break;
					} while (gbfToken != "<Tc>");
				} else
				if (gbfToken == "<TP>") { // Paraphrase start
					StartLine();
					headOK = false;
				} else
				if (gbfToken == "<Tp>") { // Paraphrase end
					EndLine();
					if (InDiv) // <div> start came from <SC>; close it
						xml.WriteEndElement();
					xml.WriteStartElement("div"); // Else make a new div
					InDiv = true; // To be closed at (any) end of book
					headOK = true; // Don't close <div> when <TS> found
				}

			}
			// At book end the milestones are closed first, then lines and paragraphs, then the
			// divs, and finally text and book, matching the order in which they were opened.
			if (InRed) { // User error in input file
				Console.WriteLine("Warning: dangling red at {0}", gbf.Reference());
				xml.WriteElementString("qEnd", "");
				InRed = false;
			}
			if (IsItalic) { // User error in input file
				Console.WriteLine("Warning: dangling italic at {0}", gbf.Reference());
				EndItalic();
			}
			if (InVerse) { // Marks the last verse of the book
				xml.WriteElementString("verseEnd", "");
				InVerse = false;
			}
			if (InChapter) { // Marks the last chapter of the book
				xml.WriteElementString("chapterEnd", "");
				InChapter = false;
			}
			EndLine(); // Close any open paragraph, etc.
			if (InDiv) {
				xml.WriteEndElement();
				InDiv = false;
			}
			if (InPsalmTitleDiv) {
				xml.WriteEndElement();
				InPsalmTitleDiv = false;
			}
			if (InPsalmBookDiv) {
				xml.WriteEndElement();
				InPsalmBookDiv = false;
			}
			xml.WriteEndElement(); // </text>
			xml.WriteEndElement(); // </book>
			// Lists each still-open quote from innermost to outermost. Only levels within
			// QuoteStart's capacity have a recorded reference.
			if (QuotationLevel > 0)
				for (int j = QuotationLevel - 1; j >= 0; --j)
					if (j < maxQuoteLevel)
						Console.WriteLine("Unmatched quote starts at {0}", QuoteStart[j]);
			// Quote tracking restarts for each book.
			QuotationLevel = 0;
			return gbfToken;
		}
		/// <summary>
		/// Returns 0 after writing the whole XSEM file named by xsemname.
		/// </summary>
		public int ConvertBibleFormat(string gbfname, string xsemname)
		{
			InDiv = false;
			InPoetry = false;
			InRed = false;
			IsItalic = false;
			InVerse = false;
			InChapter = false;
			InLine = false;
			InLineGroup = false;
			InParagraph = false;
			InPsalmBookDiv = false;
			InPsalmTitleDiv = false;
			string gbfToken;
			bool inTranslationStatement = false;
			bool inCopyrightStatement = false;
			bool inCopyright = false;
			bool inCopyrightDate = false;
			NoteNumber = 0;
			// "Balancing" punctuation
			QuotationLevel = 0;
			// The quote array is allocated here, so BalanceQuotes and ReadBook depend on this
			// method having run.
			QuoteStart = new string[maxQuoteLevel];
			ParagraphStarted = 0;
			gbf = new GBFReader(gbfname);
			Console.WriteLine("Reading {0}", gbfname);
			// Skips ahead to the first header tag or the first tag starting with <B.
			do {
				gbfToken = gbf.GetToken();
			} while (gbfToken != "<HA>" && gbfToken != "<HW>" && gbfToken != "<HY>" && gbfToken != "<HR>" && !gbfToken.StartsWith("<B"));
			xml = new XmlTextWriter(xsemname, System.Text.Encoding.UTF8);
			xml.Formatting = Formatting.Indented;
			xml.Indentation = 1;
			xml.WriteStartDocument();
			xml.WriteDocType("scripture", null, "xsem.dtd", null);
			xml.WriteStartElement("scripture");
			xml.WriteStartElement("scriptureHeader");
			// From here on write output directly to the xml; convert to XSEM markup.
			// Write all the HA..HO tagged statements
			xml.WriteStartElement("translationStmt");
			xml.WriteElementString("place", gbf.sPlace);
			xml.WriteEndElement();
			xml.WriteStartElement("respStmt");
			xml.WriteStartElement("contact");
			if (gbf.sContactName != "")
				xml.WriteElementString("name", gbf.sContactName);
			else
				xml.WriteElementString("name", "unknown");
			bool contactAddressing = false;
			// Each <HA> is followed by one value token, written as one addressLine. All
			// consecutive lines share one address element.
			while (gbfToken == "<HA>") {
				if (!contactAddressing) {
					xml.WriteStartElement("address");
					contactAddressing = true;
				}
				xml.WriteElementString("addressLine", gbf.GetToken());
				gbfToken = gbf.GetToken(); // should be <HA>
			}
			if (contactAddressing) {
				xml.WriteEndElement(); // </address>
				contactAddressing = false;
			}
			xml.WriteEndElement(); // </contact>
			xml.WriteEndElement(); // </respStmt>
			xml.WriteStartElement("publicationStmt");
			xml.WriteStartElement("titleGroup");
			xml.WriteElementString("title", gbf.sBookTitle);
			xml.WriteElementString("subtitle", gbf.sTranslationTitle);
			xml.WriteEndElement();
			xml.WriteEndElement();
			while (gbfToken == "<HW>" || gbfToken == "<HY>" || gbfToken == "<HR>" || gbfToken == "<HO>") {
				if (!inCopyrightStatement) {
					xml.WriteStartElement("copyrightStmt");
					inCopyrightStatement = true;
				}
				if (!inCopyright) {
					xml.WriteStartElement("copyright");
					inCopyright = true;
				}
				if (gbfToken == "<HW>") { // work name <copyright> child
					xml.WriteElementString("work", gbf.GetToken());
					gbfToken = gbf.GetToken();
				} else if (gbfToken == "<HY>") {
					if (!inCopyrightDate) {
						xml.WriteStartElement("copyrightDate");
						inCopyrightDate = true;
					}
					xml.WriteElementString("year", gbf.GetToken());
					gbfToken = gbf.GetToken();
				} else if (gbfToken == "<HR>") {
					if (!inCopyrightDate) {
						xml.WriteStartElement("copyrightDate");
						inCopyrightDate = true;
					}
					xml.WriteStartElement("yearRange");
					gbfToken = gbf.GetToken();
					// Only a 9-character value is split: the first 4 characters become from and
					// the characters after position 5 become to, so AAAA-BBBB gives AAAA and BBBB.
					// Any other length leaves yearRange empty.
					if (gbfToken.Length == 9) {
						xml.WriteElementString("from", gbfToken.Remove(4, gbfToken.Length - 4));
						xml.WriteElementString("to", gbfToken.Remove(0, 5));
					}
					xml.WriteEndElement(); // </yearRange>
					gbfToken = gbf.GetToken();
				} else if (gbfToken == "<HO>") {
					if (inCopyrightDate) {
						xml.WriteEndElement(); // </copyrightDate>
						inCopyrightDate = false;
					}
					xml.WriteElementString("holder", gbf.GetToken());
					gbfToken = gbf.GetToken();
					if (inCopyright) {
						xml.WriteEndElement(); // </copyright>
						inCopyright = false;
					}
				} else if (gbfToken == "<TC>") { // Chapter_Groups - else, how did we get here?
					do {
						gbfToken = gbf.GetToken();
					} while (gbfToken != "<Tc>" && !gbf.Eof());
				}
			}
			if (inCopyrightStatement) {
				xml.WriteEndElement(); // </copyrightStmt>
				inCopyrightStatement = false;
			}
			if (inCopyrightDate) {
				xml.WriteEndElement(); // </copyrightDate>
				inCopyrightDate = false;
			}
			if (inCopyright) {
				xml.WriteEndElement(); // </copyright>
				inCopyrightStatement = false;
			}
			xml.WriteStartElement("langStmt");
			xml.WriteStartElement("langDecl");
			xml.WriteAttributeString("id", gbf.sLanguageEthnologueCode);
			xml.WriteString(gbf.sLanguageName);
			xml.WriteEndElement(); // langDecl
			xml.WriteEndElement(); // langStmt
			xml.WriteStartElement("versionStmt");
			xml.WriteStartElement("versionDecl");
			xml.WriteAttributeString("id", gbf.sTranslationAbbr);
			xml.WriteElementString("versionName", gbf.sTranslationTitle);
			xml.WriteElementString("versionAbbreviation", gbf.sTranslationAbbr);
			xml.WriteEndElement(); // versionDecl
			xml.WriteEndElement(); // versionStmt
			xml.WriteStartElement("bookStmt");
			// Go through book headers next, starting where we left off (after </copyright>)
			while (!gbf.Eof()) {
				while (!gbfToken.StartsWith("<SB") && !gbf.Eof()) gbfToken = gbf.GetToken();
				while (!gbfToken.StartsWith("<SC") && !gbf.Eof()) gbfToken = gbf.GetToken(); // skip chapter info
				// write <bookDecl> elements, once the book's SC was found
				if (gbfToken.StartsWith("<SC") && gbf.iBook > 0 && gbf.iBook < gbf.BookAbbr.Length) { // skip book number 0
					Console.WriteLine("{0}: {1}", gbf.iBook, gbf.sTitle);
					xml.WriteStartElement("bookDecl");
					xml.WriteAttributeString("id", gbf.bookValue);
					xml.WriteElementString("bookAbbreviation", gbf.BookAbbr[gbf.iBook]);
					if (gbf.iBook == 19) // Psalms
						xml.WriteElementString("chapterSpecifier", gbf.sPsalmSpecifier);
					else
						xml.WriteElementString("chapterSpecifier", gbf.sChapterSpecifier);
					xml.WriteElementString("verseSpecifier", gbf.sVerseSpecifier);
					xml.WriteElementString("shortName", gbf.sBook);
					xml.WriteElementString("fullName", gbf.sTitle);
					xml.WriteEndElement(); // </bookDecl>
				}
			}
			xml.WriteEndElement(); // </bookStmt>
			xml.WriteEndElement(); // </scriptureHeader>
			xml.WriteStartElement("front"); // temporarily structure matter under '<front>'
			xml.WriteStartElement("div");
			Console.WriteLine("{0} ({1}) {2}", gbf.sTranslationTitle, gbf.sTranslationAbbr, gbf.sShortCopr);
			xml.WriteElementString("head", gbf.sTranslationTitle + " (" + gbf.sTranslationAbbr + ")");
			xml.WriteElementString("p", gbf.sShortCopr);
			xml.WriteElementString("p", gbf.sLongCopr);
			xml.WriteEndElement(); // </div>
			// The reader is reopened because the header pass consumed all the input.
			gbf.Open(gbfname);
			// --- check for introduction ---
			do {
				gbfToken = gbf.GetToken();
			} while (!gbfToken.StartsWith("<B"));
			// Introduction paragraphs run until a tag starting with <B. <FB> opens a div with a
			// head, text opens a p, and <CM> or <CL> closes it.
			if (gbfToken == "<BI>") { // writing to '<front>'?
				Console.Write("Reading introduction.\r");
				gbfToken = gbf.GetToken();
				do {
					if (gbfToken == "<FB>") {
						xml.WriteStartElement("div");
						InDiv = true;
						xml.WriteElementString("head", gbf.GetToken());
						gbfToken = gbf.GetToken();
						if (gbfToken != "<Fb>")
							Console.WriteLine("{0} line {1}: unexpected tag in preface title \"{2}\"", gbfname, gbf.LineNumber, gbfToken);
						gbfToken = gbf.GetToken();
					}
					do {
						if (gbfToken[0] != '<') {
							if (!InParagraph) {
								xml.WriteStartElement("p");
								InParagraph = true;
							}
							xml.WriteString(gbfToken);
							gbfToken = gbf.GetToken();
						} else if (gbfToken == "<CM>" || gbfToken == "<CL>") {
							if (InParagraph) {
								xml.WriteEndElement();
								InParagraph = false;
							}
							gbfToken = gbf.GetToken();
						} else if (!gbfToken.StartsWith("<B") && !gbf.Eof()) {
							Console.WriteLine("Unhandled tag in introduction: {0}", gbfToken);
							gbfToken = gbf.GetToken();
						}
						// The inner loop stops at any tag except <CM> so the outer loop can handle
						// <FB> or the end of the introduction.
						if (gbfToken[0] == '<' && gbfToken != "<CM>") break;
					} while (!gbf.Eof());
					if (InParagraph) {
						xml.WriteEndElement();
						InParagraph = false;
					}
					if (InDiv) {
						xml.WriteEndElement();
						InDiv = false;
					}
				} while (!gbfToken.StartsWith("<B") && !gbf.Eof());
				if (InDiv) {
					xml.WriteEndElement();
					InDiv = false;
				}
			}
			xml.WriteEndElement(); // </front>
			// Each canon marker wraps the books that follow in a canon element. ReadBook repeats
			// while it returns an <SB token, and a returned canon marker is dispatched again by
			// this switch.
			while (!gbf.Eof() && gbfToken != "<ZZ>") {
				switch (gbfToken) {
				case "<BO>":
					Console.Write("Reading Old Testament.            \r");
					xml.WriteStartElement("canon");
					xml.WriteAttributeString("id", "OT");
					xml.WriteAttributeString("value", "OT");
					xml.WriteElementString("title", "The Old Testament");
					gbfToken = gbf.GetToken();
					do { gbfToken = ReadBook(gbfToken); }
					while (gbfToken.StartsWith("<SB"));
					xml.WriteEndElement(); // </canon>
					break;
				case "<BA>":
					Console.Write("Reading Apocrypha.            \r");
					xml.WriteStartElement("canon");
					xml.WriteAttributeString("id", "DC");
					xml.WriteAttributeString("value", "DC");
					xml.WriteElementString("title", "Apocrypha");
					gbfToken = gbf.GetToken();
					do { gbfToken = ReadBook(gbfToken); }
					while (gbfToken.StartsWith("<SB"));
					xml.WriteEndElement(); // </canon>
					break;
				case "<BN>":
					Console.Write("Reading New Testament.            \r");
					xml.WriteStartElement("canon");
					xml.WriteAttributeString("id", "NT");
					xml.WriteAttributeString("value", "NT");
					xml.WriteElementString("title", "The New Testament");
					gbfToken = gbf.GetToken();
					do { gbfToken = ReadBook(gbfToken); }
					while (gbfToken.StartsWith("<SB"));
					xml.WriteEndElement(); // </canon>
					break;
				case "<ZZ>":
					gbfToken = gbf.GetToken(); // skip it
					break;
				default:
					Console.WriteLine("UNEXPECTED AT {0}: {1}", gbf.Reference(), gbfToken);
					gbfToken = gbf.GetToken();
					break;
				}
			}
			// Closing the root element and flushing make the file complete before the writer is
			// closed.
			xml.WriteEndElement(); // </scripture>
			xml.WriteEndDocument();
			xml.Flush();
			xml.Close();
			Console.WriteLine("{0} written.", xsemname);
			return 0;
		}
	}
}
