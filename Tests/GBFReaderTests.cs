/*
 * Checks GBFReader on small GBF texts written to temporary files: how text splits into tag and
 * text tokens, the line counted for each token, and the book, chapter, verse, title and header
 * fields that follow the returned tokens. Each assertion depends on how many tokens were taken
 * before it.
 */
using System.IO;
using Xunit;

namespace GBF
{
	public class GBFReaderTests
	{
		static string Write(string gbf)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, gbf);
			return path;
		}

		static GBFReader Reader(string gbf)
		{
			return new GBFReader(Write(gbf));
		}

		[Fact]
		public void TokensAreTagsAndTextWithLineBreaksAsSpaces()
		{
			// The CRLF becomes one space and the blank run before <CM> yields no token. The
			// newline before God stays as a leading space, because only text after an <H..> tag is
			// trimmed.
			var gbf = Reader("<SB01>In the\r\nbeginning<WTH7225>  \n\t<CM>\nGod<ZZ>\n\n");
			Assert.Equal("<SB01>", gbf.GetToken());
			Assert.Equal(1, gbf.LineNumber);
			Assert.Equal("In the beginning", gbf.PeekToken());
			Assert.Equal("In the beginning", gbf.PeekToken());
			Assert.Equal("In the beginning", gbf.GetToken());
			Assert.Equal("<WTH7225>", gbf.GetToken());
			Assert.Equal("<CM>", gbf.GetToken());
			Assert.Equal(3, gbf.LineNumber);
			Assert.Equal(" God", gbf.GetToken());
			Assert.False(gbf.Eof());
			Assert.Equal("<ZZ>", gbf.GetToken());
			Assert.Equal(4, gbf.LineNumber);
			Assert.True(gbf.Eof());
			Assert.Equal("", gbf.PeekToken());
			Assert.Equal("", gbf.GetToken());
		}

		[Fact]
		public void BookChapterVerseAndTitlesFollowTheTokens()
		{
			string path = Write("<SB01><TN>Genesis<Tn><TT>The First Book<CM>\nCalled Genesis<Tt><SC2><SV3>x<SV4><SB64><SC5><SV6>");
			var gbf = new GBFReader(path);
			gbf.GetToken();
			Assert.Equal("Gen", gbf.bookValue);
			while (gbf.GetToken() != "<SV3>") ;
			Assert.Equal("Genesis", gbf.sBook);
			Assert.Equal("The First Book Called Genesis", gbf.sTitle);
			Assert.Equal("Gen 2:3", gbf.Reference());
			Assert.Equal("Gen.2.3", gbf.Anchor());
			gbf.GetToken();
			gbf.GetToken();
			Assert.Equal(4, gbf.iVerse);
			gbf.GetToken();
			// <SB64> selects Matt and resets chapter and verse to 0 and both titles to empty.
			Assert.Equal("Matt 0:0", gbf.Reference());
			Assert.Equal("", gbf.sBook + gbf.sTitle);
			gbf.GetToken();
			Assert.Equal("Matt 5:0", gbf.Reference());
			gbf.GetToken();
			Assert.Equal("Matt.5.6", gbf.Anchor());
			Assert.True(gbf.Eof());
			gbf.Open(path);
			Assert.Equal(" 0:0", gbf.Reference());
			Assert.Equal(0, gbf.LineNumber);
			Assert.Equal("<SB01>", gbf.GetToken());
		}

		[Fact]
		public void HeaderTagsFillTheirFieldsAndOpenStartsAgain()
		{
			// Each field fills only when GetToken passes the text after its tag, trimmed there;
			// the <HR> text is returned but kept in no field.
			var gbf = Reader("<HT> Title \n<HV>ABB\n<HB>Book\n<HL>Lang\n<HE>eng\n<HP>Place\n<HN>Name\n<HC>Short\n<HF>Long\n<HR>1990-1995\n<BO>");
			Assert.Equal("", gbf.sTranslationTitle);
			string token;
			do
				token = gbf.GetToken();
			while (token != "<HR>");
			Assert.Equal("1990-1995", gbf.GetToken());
			Assert.Equal("Title|ABB|Book|Lang|eng|Place|Name|Short|Long", string.Join("|", gbf.sTranslationTitle, gbf.sTranslationAbbr,
				gbf.sBookTitle, gbf.sLanguageName, gbf.sLanguageEthnologueCode, gbf.sPlace, gbf.sContactName, gbf.sShortCopr, gbf.sLongCopr));
			Assert.Equal("Chapter|Psalm|Verse", string.Join("|", gbf.sChapterSpecifier, gbf.sPsalmSpecifier, gbf.sVerseSpecifier));
		}
	}
}
