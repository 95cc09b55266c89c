/*
 * Tests Parser on its own, without any form: line-break normalizing with removal of a trailing GO,
 * turning a CREATE into an ALTER, and HTML and RTF highlighting. Parse always passes true as the
 * second argument and passes lineNumbers as the third.
 */
using System.Drawing;
using Xunit;

namespace SqlBuilder.Tests
{
    /// <summary>The rules of the Parser that running, saving and the compound script rest on.</summary>
    public class ParserTests
    {
        static Parser Parse(string code, bool lineNumbers = true)
        {
            var p = new Parser();
            p.Parse(code, true, lineNumbers);
            return p;
        }

        [Fact]
        public void LineBreaksAreMadeAlikeAndOnlyATrailingGoIsCut()
        {
            // "\n", "\r" and "\r\n" all become "\r\n". A final line holding only "go" and spaces
            // is dropped, while the GO between the statements stays. A 'GO' inside a string and
            // GOTO are kept.
            Assert.Equal("SELECT 1\r\nGO\r\nSELECT 2\r\n", Parse("SELECT 1\nGO\rSELECT 2\r\n  go  \r\n").SQL);
            Assert.Equal("SELECT 'GO'\r\nGOTO x", Parse("SELECT 'GO'\r\nGOTO x").SQL);
        }

        [Fact]
        public void AlterIsMadeOnlyFromCreateOfThatTypeAndName()
        {
            // An ALTER is returned only when the first statement after comments is a CREATE of
            // that type and name. Case does not matter, PROC counts as PROCEDURE and a bracketed
            // [dbo] name matches. Any other type, a longer name or a CREATE that is not first
            // gives null.
            Assert.Equal("-- note\r\nALTER PROCEDURE [dbo].[GetAll] AS SELECT 1",
                Parse("-- note\r\nCREATE PROCEDURE [dbo].[GetAll] AS SELECT 1").AlterCreateCommand("PROCEDURE", "GetAll"));
            Assert.Equal("ALTER proc getall AS SELECT 1", Parse("create proc getall AS SELECT 1").AlterCreateCommand("PROCEDURE", "GetAll"));
            Assert.Null(Parse("CREATE VIEW GetAll AS SELECT 1").AlterCreateCommand("PROCEDURE", "GetAll"));
            Assert.Null(Parse("CREATE PROCEDURE GetAllOther AS SELECT 1").AlterCreateCommand("PROCEDURE", "GetAll"));
            Assert.Null(Parse("SELECT 1 CREATE PROCEDURE GetAll AS SELECT 1").AlterCreateCommand("PROCEDURE", "GetAll"));
        }

        [Fact]
        public void HtmlAndRtfAreHighlighted()
        {
            string html = Parse("SELECT '<a>'\r\n-- c").HTML;
            Assert.Contains("<span style=\"color:#0000FF\">SELECT</span>&nbsp;<span style=\"color:#FF0000\">&apos;&lt;a&gt;&apos;</span>", html);
            // The second line starts with a gray line number padded to "   2: ", and "<br>" ends
            // the line before it. Without line numbers, no "1: " appears.
            Assert.Contains("<br>\r\n<span style=\"color:#999999\">   2: </span><span style=\"color:#008000\">--&nbsp;c</span>", html);
            Assert.DoesNotContain("1: ", Parse("SELECT 1", false).HTML);
            // The RTF output selects colors by table index and escapes braces inside the string.
            Assert.Contains(@"\cf2 SELECT\cf1  \cf4 '\{x\}'", Parse("SELECT '{x}'").GetRtf(new Font("Arial", 10)));
        }
    }
}
