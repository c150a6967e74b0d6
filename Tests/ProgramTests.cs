/*
 * Runs the GBF2OSIS, GBF2SF and GBF2XSEM programs on one sample GBF Bible and checks what each
 * writes. The constructor writes bible.gbf and makes the temporary folder the current directory,
 * so relative names in arguments and assertions resolve there. Dispose restores the old directory
 * and deletes the folder. xUnit builds a new instance for each test, so every test starts with
 * only bible.gbf.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace GBF
{
	// Runs each program from its entry point, as a user does, in a folder of its own.
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// The sample repeats &lt;HW&gt; and &lt;HO&gt;, gives a year range in &lt;HR&gt;, joins
		/// two verses with &lt;SV3&gt;&lt;SV4&gt; and has an italic in Tobit that spans a verse;
		/// the text after &lt;ZZ&gt; lies past the end tag.
		/// </summary>
		const string Bible =
			"<HT>Test Bible\n<HV>TB\n<HB>Holy Bible\n<HL>English\n<HE>eng\n<HW>Test Bible\n<HY>2000\n<HR>1990-1995\n<HO>Test Team\n<HW>Second Work\n<HO>Second Team\n<HC>Copyright Test Team\n" +
			"<BI><FB>About<Fb>Intro text.<CM>\n" +
			"<BO><SB01><TN>Genesis<Tn><TT>First<CM>Book<Tt>\n" +
			"<SC1><TS>Creation<Ts><SV1>In the beginning <FI>was<Fi> light.<RB><RF>A note.<Rf>\n" +
			"<SV3><SV4>Two verses.<CM>\n" +
			"<SB19><TT>Psalms<Tt><SC23><TH>Of David.<Th><SV1><PP>Line one;<CL>line two.<CM>\n" +
			"<SV2>Line three.<Pp>\n" +
			"<SB22><TT>Song<Tt><SC1><TS>The Bride<Ts><SV1>Song text.\n" +
			"<BA><SB42><SC1><SV1>Tobit <FI>text.<SV2>more<Fi> words.\n" +
			"<BN><SB64><TT>Matthew<Tt><SC5><SV3><FR>Blessed are the poor.<Fr>\n" +
			"<ZZ>\nEnd\n";
		readonly string folder = Directory.CreateTempSubdirectory("gbf").FullName;
		readonly string oldFolder = Directory.GetCurrentDirectory();

		public ProgramTests()
		{
			File.WriteAllText(Path.Combine(folder, "bible.gbf"), Bible);
			Directory.SetCurrentDirectory(folder);
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(oldFolder);
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Loads the program's assembly by name and passes the arguments to its entry point as one
		/// string array; the cast expects Main to return int.
		/// </summary>
		static int Run(string program, params string[] args)
		{
			return (int)Assembly.Load(program).EntryPoint.Invoke(null, new object[] { args });
		}

		[Theory]
		[InlineData("GBF2OSIS"), InlineData("GBF2SF"), InlineData("GBF2XSEM")]
		public void WrongArgumentCountPrintsSyntaxAndFails(string program)
		{
			// Output is captured to check the syntax message; the finally block restores the old
			// writer even when an assertion fails, so later tests print normally.
			var output = new StringWriter();
			var console = Console.Out;
			Console.SetOut(output);
			try
			{
				Assert.Equal(1, Run(program, "bible.gbf"));
				Assert.Equal(1, Run(program, "bible.gbf", "out", "third"));
			}
			finally
			{
				Console.SetOut(console);
			}
			// Carriage returns are removed so the check holds for CRLF and LF line ends.
			Assert.Contains("Syntax:\n" + program + " gbfname", output.ToString().Replace("\r", ""));
			// Only bible.gbf remains, so a wrong argument count writes no output file.
			Assert.Single(Directory.GetFiles(folder));
		}

		[Fact]
		public void GBF2SFWritesIntroductionAndOneFilePerBook()
		{
			Assert.Equal(0, Run("GBF2SF", "bible.gbf", "T"));
			var names = Directory.GetFiles(folder, "*.sfm").Select(Path.GetFileName).OrderBy(n => n);
			// Tob is GBF book 42 and Matt 64, yet the expected names carry A03 and 40; the second
			// argument T ends each name, and the introduction gets a file of its own.
			Assert.Equal(new[] { "01-Gen-T.sfm", "19-Ps-T.sfm", "22-Song-T.sfm", "40-Matt-T.sfm", "A03-Tob-T.sfm", "Intro-T.sfm" }, names);
			Assert.Contains("\\it About", File.ReadAllText("Intro-T.sfm"));
			string gen = File.ReadAllText("01-Gen-T.sfm");
			// The book file starts with a byte order mark, then an id line naming the book, the
			// file and the <HT> title.
			Assert.StartsWith("\uFEFF\\id Gen 01-Gen-T.sfm Test Bible", gen);
			Assert.Contains("\\mt First Book", gen);
			Assert.Contains("\\c 1", gen);
			Assert.Contains("\\s Creation", gen);
			Assert.Contains("\\v 1 In the beginning \\add was\\add* light.\\f + A note.\\f*", gen);
			// <SV3><SV4> with no text between them become one verse marked 3-4.
			Assert.Contains("\\v 3-4 Two verses.", gen);
			string ps = File.ReadAllText("19-Ps-T.sfm");
			Assert.Contains("\\d Of David.", ps);
			// In poetry, <CL> starts a \q2 line, and a \q1 marker follows the <CM> after it.
			Assert.Contains("Line one;" + Environment.NewLine + "\\q2 line two." + Environment.NewLine + "\\q1", ps);
			Assert.Contains("\\sp The Bride", File.ReadAllText("22-Song-T.sfm"));
			Assert.Contains("\\v 3 \\wj Blessed are the poor.\\wj*", File.ReadAllText("40-Matt-T.sfm"));
			// A book without a title keeps its first chapter, and a verse inside italics closes them
			Assert.Contains("\\c 1" + Environment.NewLine + "\\v 1 Tobit \\add text.\\add*" + Environment.NewLine + "\\v 2 \\add more\\add* words.",
				File.ReadAllText("A03-Tob-T.sfm"));
		}

		[Fact]
		public void GBF2XSEMWritesHeaderBookDeclsAndCanons()
		{
			Assert.Equal(0, Run("GBF2XSEM", "bible.gbf", "out.xml"));
			var doc = new XmlDocument { XmlResolver = null };
			doc.Load("out.xml");
			var header = doc.SelectSingleNode("/scripture/scriptureHeader");
			Assert.Equal(new[] { "translationStmt", "respStmt", "publicationStmt", "copyrightStmt", "langStmt", "versionStmt", "bookStmt" },
				header.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
			var copyright = header.SelectSingleNode("copyrightStmt/copyright");
			Assert.Equal("Test Bible|2000|1990|1995|Test Team", string.Join("|", new[] { "work", "copyrightDate/year",
				"copyrightDate/yearRange/from", "copyrightDate/yearRange/to", "holder" }.Select(p => copyright.SelectSingleNode(p).InnerText)));
			Assert.Equal(new[] { "Test Team", "Second Team" },
				header.SelectNodes("copyrightStmt/copyright/holder").Cast<XmlNode>().Select(n => n.InnerText));
			Assert.Equal("eng", header.SelectSingleNode("langStmt/langDecl/@id").Value);
			Assert.Equal(new[] { "Gen", "Ps", "Song", "Tob", "Matt" },
				header.SelectNodes("bookStmt/bookDecl/@id").Cast<XmlNode>().Select(n => n.Value));
			// The Gen title pieces split by <CM> are joined with a space.
			Assert.Equal("First Book", header.SelectSingleNode("bookStmt/bookDecl/fullName").InnerText);
			Assert.Equal("Test Bible (TB)", doc.SelectSingleNode("/scripture/front/div/head").InnerText);
			Assert.Equal("About", doc.SelectSingleNode("/scripture/front/div[2]/head").InnerText);
			Assert.Equal(new[] { "OT", "DC", "NT" }, doc.SelectNodes("/scripture/canon/@id").Cast<XmlNode>().Select(n => n.Value));
			// Tob has no <TT>, yet its chapter still sits under text/div.
			Assert.NotNull(doc.SelectSingleNode("//book[@value='Gen']//verse[@value='3'][@valueEnd='4']"));
			Assert.NotNull(doc.SelectSingleNode("//book[@value='Tob']/text/div/chapter[@value='1']"));
		}

		[Fact]
		public void GBF2OSISWritesVerseMilestonesNotesTitlesPoetryAndGroups()
		{
			Assert.Equal(0, Run("GBF2OSIS", "bible.gbf", "out.xml"));
			string text = File.ReadAllText("out.xml");
			// Every verse has its start and end, with its text between them
			foreach (var verse in new[] { "Gen.1.1|In the beginning was light.", "Gen.1.3|Two verses.", "Ps.23.1|Line one;line two.",
				"Ps.23.2|Line three.", "Song.1.1|Song text.", "Tob.1.1|Tobit text.", "Matt.5.3|Blessed are the poor." })
			{
				var id = verse.Split('|');
				// The lazy match with Singleline stops at the first end milestone of the same id,
				// across the newlines of indented output.
				var between = Regex.Match(text, "<verse sID=\"" + id[0] + "\"[^>]*>(.*?)<verse eID=\"" + id[0] + "\" />", RegexOptions.Singleline);
				Assert.True(between.Success, id[0]);
				// Notes go first, then every tag and each newline with its surrounding white
				// space, so Ps.23.1 yields "Line one;line two." with no space between its two l
				// elements.
				Assert.Equal(id[1], Regex.Replace(Regex.Replace(between.Groups[1].Value, "<note.*?</note>", ""), @"<[^>]*>|\s*\n\s*", "").Trim());
			}
			// Eight starts: the seven checked above plus Tob.1.2, with Gen.1.3 and Gen.1.4 sharing
			// one milestone.
			Assert.Equal(8, Regex.Matches(text, "<verse sID=").Count);
			var doc = new XmlDocument();
			doc.Load("out.xml");
			var ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("o", "http://www.bibletechnologies.net/2003/OSIS/namespace");
			var osisText = doc.SelectSingleNode("/o:osis/o:osisText", ns);
			Assert.Equal("TB", osisText.Attributes["osisIDWork"].Value);
			Assert.Equal("eng", osisText.Attributes["xml:lang"].Value);
			Assert.Equal("Gen.1.3 Gen.1.4", doc.SelectSingleNode("//o:verse[@sID='Gen.1.3']/@osisID", ns).Value);
			Assert.Equal("A note.", doc.SelectSingleNode("//o:note[@type='translation'][@osisRef='Gen.1.1']", ns).InnerText);
			Assert.Equal("was", doc.SelectSingleNode("//o:transChange[@type='added']", ns).InnerText);
			Assert.Equal("Creation", doc.SelectSingleNode("//o:div[@osisID='Gen']/o:div[@type='section']/o:title", ns).InnerText);
			Assert.Equal("Of David.", doc.SelectSingleNode("//o:title[@type='psalm']", ns).InnerText);
			Assert.Equal(new[] { "Line one;", "line two.", "Line three." }, doc.SelectNodes("//o:lg/o:l", ns).Cast<XmlNode>().Select(n => n.InnerText));
			Assert.Equal(new[] { "The Old Testament", "Apocrypha", "The New Testament" },
				doc.SelectNodes("//o:div[@type='bookGroup']/o:title", ns).Cast<XmlNode>().Select(n => n.InnerText));
			Assert.NotNull(doc.SelectSingleNode("//o:q[@who='Jesus'][@sID='q1']", ns));
			Assert.NotNull(doc.SelectSingleNode("//o:q[@eID='q1']", ns));
		}
	}
}
