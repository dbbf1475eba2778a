/*
 * Runs the parser through Probe on small hand-built grammars and checks the token, reduce and
 * error strings that its hooks record. Each test builds lexer and DFA streams with the Grammar
 * helpers, calls Probe.Parse and compares the lists, so any change in the text span or token index
 * a hook reports shows up here.
 */
using System.Linq;
using Xunit;
using static Oblelin.Parser.Tests.Grammar;

namespace Oblelin.Parser.Tests
{
	public class ParserTests
	{
		[Fact]
		public void SumsAreReducedWithDataHandedUpAndReleased()
		{
			Probe p = Sums();
			Assert.True(p.Parse("1 + 22 + 3"));
			Assert.Equal(new[] { "0:1", "1:+", "0:22", "1:+", "0:3", "2:" }, p.asTokens);
			// Each reduce spans the text of its items, so the left E of the last reduce covers "1
			// + 22"; node values grow as 1, then 1 + 22 = 23, then 23 + 3 = 26.
			Assert.Equal(new[] { "1:1", "0:1|+|22", "0:1 + 22|+|3" }, p.asReduces);
			Assert.Equal(26, p.pNodes.Last().nValue);
			// FinalRelease must have reached every node by the end of the parse, the accepted top
			// one too.
			Assert.All(p.pNodes, n => Assert.True(n.bReleased));
		}

		[Fact]
		public void EveryTokenKindIsRecognised()
		{
			// L -> L T (production 0) | (empty, 1) for every token T; rule L = 13
			int[] anTokens = Enumerable.Range(1, 11).ToArray();
			Probe p = new Probe(Lexer(
					new[] { 0 },										// 0: null entry
					Chr('+'),											// 1: char
					new[] { 4, 0, 'A', 'F' },							// 2: char range
					Digits(),											// 3: loop
					new[] { 6, 0, 2, 2, 0, '<', 2, 0, '=' },			// 4: list "<="
					new[] { 7, 0, 2, 2, 0, '=', 9, 0, 2, '=', '=' },	// 5: or of '=' and "=="
					new[] { 8, 0, 1, 1, 2, 0, '?' },					// 6: or-ext, not '?'
					new[] { 10, 0, 3, 'e', 'n', 'd' },					// 7: no-case string
					new[] { 11 }.Concat(Letters()).Concat(Chr('x')).ToArray(),	// 8: letters not starting with 'x'
					Keyword("let"),										// 9: keyword string
					new[] { 3, 0 },										// 10: any char
					new[] { EOF }),										// 11
				Dfa(0, 12, 1,
					anTokens.Select(t => R(t, 1, 0, 13)).Append(S(13, 1)).ToArray(),
					anTokens.Take(10).Select(t => S(t, 2)).Append(A(11)).ToArray(),
					anTokens.Select(t => R(t, 0, 2, 13)).ToArray()));

			Assert.True(p.Parse("let abc End 123 + <= == C # xyz ?"));
			// Ties of the longest length go to the first cell in row order, since K is 0 and no
			// keyword matches: "C" also fits tokens 6 and 10 yet is taken as 2, and "xyz" splits
			// into "x" by 6 and "yz" by 8; "let" also matches 8, but the keyword wins.
			Assert.Equal(new[] { "9:let", "8:abc", "7:End", "3:123", "1:+", "4:<=", "5:==", "2:C", "6:#", "6:x", "8:yz", "10:?", "11:" },
				p.asTokens);
		}

		[Fact]
		public void UserAbortStopsTheParse()
		{
			Probe p = Sums();
			// UserAbort turns true once one reduce is recorded, so Parse must return false with no
			// second reduce.
			p.nAbortAfterReduces = 1;
			Assert.False(p.Parse("1 + 2"));
			Assert.Single(p.asReduces);
		}

		/// <summary>
		/// In "1 2" the second NUM at offset 2 follows a NUM, where row 2 takes only '+' (1) or EOF
		/// (2).
		/// </summary>
		[Theory]
		[InlineData("1 +", "MISSING_TOKEN@3[0]")]
		[InlineData("1 2", "MISSING_TOKEN@2[1,2]")]
		[InlineData("", "MISSING_TOKEN@0[0]")]
		public void SyntaxErrorIsReported(string sText, string sError)
		{
			Probe p = Sums();
			Assert.False(p.Parse(sText));
			Assert.Equal(new[] { sError }, p.asErrors);
		}

		[Fact]
		public void ErrorTokenRecovers()
		{
			// L -> L S (0) | S (1); S -> NUM ';' (2) | ERR ';' (3); tokens NUM, ';', ERR, EOF; rules L = 5, S = 6
			int[] anFollow = { 0, 2, 3 };
			Probe p = new Probe(Lexer(Digits(), Chr(';'), new[] { ERR }, new[] { EOF }), Dfa(0, 4, 2,
				new[] { S(0, 3), S(2, 4), S(5, 1), S(6, 2) },
				new[] { S(0, 3), S(2, 4), A(3), S(6, 5) },
				anFollow.Select(t => R(t, 1, 1, 5)).ToArray(),
				new[] { S(1, 6) },
				new[] { S(1, 7) },
				anFollow.Select(t => R(t, 0, 2, 5)).ToArray(),
				anFollow.Select(t => R(t, 2, 2, 6)).ToArray(),
				anFollow.Select(t => R(t, 3, 2, 6)).ToArray()));

			// With OnErrorStop returning false the parse goes on: at offset 5 row 3 wants ';', the
			// parse resumes in row 1, which has an ERR cell, and ERR takes "2 3" up to the next
			// ';', so production 3 reduces "2 3|;".
			p.bStopOnError = false;
			Assert.True(p.Parse("1; 2 3; 4;"));
			Assert.Equal(new[] { "MISSING_TOKEN@5[1] recover 2 3" }, p.asErrors);
			Assert.Equal(new[] { "2:1|;", "1:1;", "3:2 3|;", "0:1;|2 3;", "2:4|;", "0:1; 2 3;|4;" }, p.asReduces);

			p.bStopOnError = true;
			Assert.False(p.Parse("1; 2 3; 4;"));
			Assert.Single(p.asErrors);
		}

		[Fact]
		public void TokenConflictsAreResolvedByLookahead()
		{
			// S -> TYPE NAME ';' (0) | NAME '=' NAME ';' (1); tokens TYPE, NAME, ';', '=', EOF; rule S = 6; K = 1
			int[] anDfa = Dfa(1, 5, 1,
				new[] { S(0, 2), S(1, 3), S(6, 1) },
				new[] { A(4) },
				new[] { S(1, 4) },
				new[] { S(3, 5) },
				new[] { S(2, 6) },
				new[] { S(1, 7) },
				new[] { R(4, 0, 3, 6) },
				new[] { S(2, 8) },
				new[] { R(4, 1, 4, 6) });

			// TYPE and NAME share the letter pattern, so each word matches both at equal length in
			// row 0; the next token must decide, since a NAME can follow only TYPE (row 2) and '='
			// only NAME (row 3).
			Probe p = new Probe(Lexer(Letters(), Letters(), Chr(';'), Chr('='), new[] { EOF }), anDfa);
			Assert.True(p.Parse("int x;"));
			Assert.Equal(new[] { "0:int", "1:x", "2:;", "4:" }, p.asTokens);
			Assert.True(p.Parse("a = b;"));
			Assert.Equal(new[] { "1:a", "3:=", "1:b", "2:;", "4:" }, p.asTokens);
			Assert.False(p.Parse("a b c;"));
			Assert.Equal(new[] { "CONFLICTING_TOKENS@0[1,0]" }, p.asErrors);	// NAME won last and stands first

			p = new Probe(Lexer(Keyword("int"), Letters(), Chr(';'), Chr('='), new[] { EOF }), anDfa);
			Assert.True(p.Parse("int x;"));
			Assert.Equal(new[] { "0:int", "1:x", "2:;", "4:" }, p.asTokens);
			// The seven-letter NAME match beats the three-letter keyword, so the keyword wins only
			// ties.
			Assert.True(p.Parse("integer = b;"));
			Assert.Equal("1:integer", p.asTokens[0]);
			Assert.False(p.Parse("int = b;"));									// the keyword is taken without lookahead
			Assert.Equal(new[] { "MISSING_TOKEN@4[1]" }, p.asErrors);
		}

		[Fact]
		public void TextTokenTakesFreeText()
		{
			// S -> SAY TEXT ';' (0); tokens SAY, TEXT, ';', EOF; rule S = 5
			Probe p = new Probe(Lexer(Keyword("say"), new[] { TXT }, Chr(';'), new[] { EOF }), Dfa(0, 4, 1,
				new[] { S(0, 2), S(5, 1) },
				new[] { A(3) },
				new[] { S(1, 3) },
				new[] { S(2, 4) },
				new[] { R(3, 0, 3, 5) }));

			Assert.True(p.Parse("say hello world;"));
			Assert.Equal(new[] { "0:say", "1:hello world", "2:;", "3:" }, p.asTokens);
			// TEXT runs up to the ';' before EOF, keeping an inner ';'; in "say hello" no ';'
			// follows, and the error sits at offset 4, where the text starts after the skipped
			// blank.
			Assert.True(p.Parse("say x ; y;"));
			Assert.Equal("1:x ; y", p.asTokens[1]);
			Assert.False(p.Parse("say hello"));
			Assert.Equal(new[] { "INCOMPLETE_TOKEN@4[]" }, p.asErrors);
		}
	}
}
