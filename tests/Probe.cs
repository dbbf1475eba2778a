/*
 * Records as strings what the parser hands to its hooks, and builds the lexer and DFA streams that
 * the tests feed it. Probe clears its three record lists on each Parse, sums numbers up the tree
 * through Node data, and can stop on an error or after a set count of reduces. Grammar.Dfa writes
 * the row count and K, then for each row a header, its token cells in the given order and one cell
 * per rule item.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblelin.Parser.Tests
{
	// A parser of any grammar that records what its hooks see
	class Probe : ParserBase
	{
		public class Node : StackData
		{
			public int nValue;			// sum of the numbers under it
			public bool bReleased;

			public override void FinalRelease()
			{
				bReleased = true;
			}
		}

		public List<string> asTokens = new List<string>();		// "token:text" of OnAcceptToken
		public List<string> asReduces = new List<string>();		// "production:item|item.."
		public List<string> asErrors = new List<string>();		// "type@offset[tokens]"
		/// <summary>
		/// Parse does not clear this list, so nodes gather across calls on the same Probe.
		/// </summary>
		public List<Node> pNodes = new List<Node>();
		public bool bStopOnError = true;
		public int nAbortAfterReduces = -1;

		public Probe(int[] anLexer, int[] anDfa)
		{
			InitLexer(anLexer);
			InitDfaTable(anDfa);
		}

		public bool Parse(string sText)
		{
			asTokens.Clear();
			asReduces.Clear();
			asErrors.Clear();
			Text = sText;
			return Parse();
		}

		protected override void OnAcceptToken(int nTokenIndex, TextInfo ti)
		{
			asTokens.Add(nTokenIndex + ":" + Span(ti));
		}

		protected override StackData OnReduce(int nProductionIndex)
		{
			Node node = new Node();
			List<string> asItems = new List<string>();
			TextInfo ti = new TextInfo();
			// The loop ends when GetProductionItemInfo returns false; a child Node adds its value,
			// any other item adds its text as a number or 0, so "1|+|22" gives 1 + 0 + 22 = 23.
			for (int i=0; GetProductionItemInfo(i, ti); i++)
			{
				Node child = GetProductionItemData(i) as Node;
				int n;
				node.nValue += child != null ? child.nValue : int.TryParse(Span(ti), out n) ? n : 0;
				asItems.Add(Span(ti));
			}
			asReduces.Add(nProductionIndex + ":" + string.Join("|", asItems));
			pNodes.Add(node);
			return node;
		}

		protected override bool UserAbort()
		{
			// The default -1 never equals a count, so there is no abort unless a test sets the
			// limit.
			return asReduces.Count == nAbortAfterReduces;
		}

		protected override bool OnErrorStop(TErrorInfo ei, bool bCanRecover)
		{
			asErrors.Add(ei.errorType + "@" + ei.errorPos.nOffs + "[" + string.Join(",", ei.anLookAheadTokenIndices) + "]" +
				(bCanRecover ? " recover " + Span(ei.errorTokenInfo) : ""));
			// True stops the parse at the first error; ErrorTokenRecovers sets false to let
			// recovery run.
			return bStopOnError;
		}

		string Span(TextInfo ti)
		{
			return Text.Substring(ti.startPos.nOffs, ti.nLength);
		}
	}

	// Compiled grammar streams, written by hand
	static class Grammar
	{
		public const int EOF = 0x18, ERR = 0x19, TXT = 0x1A;

		public static int[] Chr(char c) { return new[] { 2, 0, c }; }
		public static int[] Letters() { return new[] { 5, 0, 1, int.MaxValue, 4, 0, 'a', 'z' }; }
		public static int[] Digits() { return new[] { 5, 0, 1, int.MaxValue, 4, 0, '0', '9' }; }
		public static int[] Keyword(string s) { return new[] { 9, 1, s.Length }.Concat(s.Select(c => (int)c)).ToArray(); }

		public static int[] Lexer(params int[][] aTokens)
		{
			return new[] { aTokens.Length }.Concat(aTokens.SelectMany(t => t)).ToArray();
		}

		// cells [item, action, a, b, c]: shift to a row, reduce (production, length, rule item), accept
		public static int[] S(int nItem, int nRow) { return new[] { nItem, 1, nRow, 0, 0 }; }
		public static int[] R(int nItem, int nProduction, int nLength, int nRule) { return new[] { nItem, 2, nProduction, nLength, nRule }; }
		public static int[] A(int nItem) { return new[] { nItem, 3, 0, 0, 0 }; }

		// the DFA stream; a rule cell a row does not give has action 0
		public static int[] Dfa(int nK, int nTokens, int nRules, params int[][][] aRows)
		{
			// A row's size counts its six header words plus five per cell: a Sums row with one
			// token cell and one rule is 6 + 5 * 2 = 16, as in SumParser.
			List<int> stream = new List<int> { aRows.Length, nK };
			foreach (int[][] aCells in aRows)
			{
				int[][] aTokenCells = aCells.Where(c => c[0] < nTokens).ToArray();
				// Rule items are numbered from nTokens + 1, so with 3 tokens rule E is 4; an item
				// equal to nTokens lands in neither list.
				int[][] aRuleCells = Enumerable.Range(nTokens + 1, nRules)
					.Select(n => aCells.FirstOrDefault(c => c[0] == n) ?? new[] { n, 0, 0, 0, 0 }).ToArray();
				stream.AddRange(new[] { 6 + 5 * (aTokenCells.Length + nRules), aTokenCells.Length, nTokens, nRules, 0, 0 });
				stream.AddRange(aTokenCells.Concat(aRuleCells).SelectMany(c => c));
			}
			return stream.ToArray();
		}

		// E -> E '+' NUM (production 0) | NUM (1); tokens NUM, '+', EOF; rule E = 4
		public static Probe Sums()
		{
			return new Probe(Lexer(Digits(), Chr('+'), new[] { EOF }), Dfa(0, 3, 1,
				new[] { S(0, 2), S(4, 1) },
				new[] { S(1, 3), A(2) },
				new[] { R(1, 1, 1, 4), R(2, 1, 1, 4) },
				new[] { S(0, 4) },
				new[] { R(1, 0, 3, 4), R(2, 0, 3, 4) }));
		}
	}
}
