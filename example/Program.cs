using System;
using Oblelin.Parser;

namespace Oblelin.Parser.Example
{
	// Adds the numbers of a text such as "1 + 22 + 3": the grammar E -> E '+' NUM | NUM
	class SumParser : ParserBase
	{
		/// <summary>
		/// Indexed by lexer token index, so the order must match s_anLexer: NUM 0, '+' 1, EOF 2.
		/// </summary>
		static readonly string[] s_asTokenNames = { "NUM", "'+'", "EOF" };

		// tokens: 0 NUM (a loop of '0'..'9'), 1 '+', 2 EOF
		static readonly int[] s_anLexer =
		{
			3,
			5, 0, 1, int.MaxValue,  4, 0, '0', '9',	// NUM: loop 1..max of the range '0'..'9'
			2, 0, '+',								// '+': char token
			0x18									// EOF helper token
		};

		// rows: [size, token cells, N = 3, rules = 1, 0, 0, cells]; cell [item, action, a, b, c]
		// actions: 1 shift (a = row), 2 reduce (a = production, b = length, c = rule item), 3 accept
		// productions: 0 E -> E '+' NUM, 1 E -> NUM; the rule E is item 4
		static readonly int[] s_anDfa =
		{
			5, 0,
			16, 1, 3, 1, 0, 0,  0, 1, 2, 0, 0,  4, 1, 1, 0, 0,						// 0: NUM -> 2, E -> 1
			21, 2, 3, 1, 0, 0,  1, 1, 3, 0, 0,  2, 3, 0, 0, 0,  4, 0, 0, 0, 0,	// 1: '+' -> 3, EOF accept
			21, 2, 3, 1, 0, 0,  1, 2, 1, 1, 4,  2, 2, 1, 1, 4,  4, 0, 0, 0, 0,	// 2: reduce E -> NUM
			16, 1, 3, 1, 0, 0,  0, 1, 4, 0, 0,  4, 0, 0, 0, 0,						// 3: NUM -> 4
			21, 2, 3, 1, 0, 0,  1, 2, 0, 3, 4,  2, 2, 0, 3, 4,  4, 0, 0, 0, 0		// 4: reduce E -> E '+' NUM
		};

		// the value of an E on the parse stack
		class Sum : StackData
		{
			public int nValue;
		}

		public int nResult;

		public SumParser()
		{
			InitLexer(s_anLexer);
			InitDfaTable(s_anDfa);
		}

		protected override StackData OnReduce(int nProductionIndex)
		{
			Sum sum = new Sum();
			TextInfo ti = new TextInfo();
			// Production 0 holds its NUM at item 2 (E, '+', NUM), production 1 at item 0.
			GetProductionItemInfo(nProductionIndex == 0 ? 2 : 0, ti);	// the NUM
			sum.nValue = int.Parse(Text.Substring(ti.startPos.nOffs, ti.nLength));
			if (nProductionIndex == 0)
				sum.nValue += ((Sum)GetProductionItemData(0)).nValue;	// the left E
			// Each reduce overwrites this; the last one before accept covers the whole text, so "1
			// + 22 + 3" leaves 26.
			nResult = sum.nValue;
			return sum;
		}

		protected override bool OnErrorStop(TErrorInfo ei, bool bCanRecover)
		{
			string[] asExpected = Array.ConvertAll(ei.anLookAheadTokenIndices, n => s_asTokenNames[n]);
			Console.WriteLine("error at offset " + ei.errorPos.nOffs + ", expected: " + string.Join(", ", asExpected));
			// True stops at the first error, and Parse then returns false.
			return true;
		}

		static int Main(string[] args)
		{
			SumParser parser = new SumParser();
			// Without an argument the empty text is parsed, which reports NUM expected at offset 0
			// and exits with 1.
			parser.Text = args.Length > 0 ? args[0] : "";
			if (!parser.Parse())
				return 1;
			Console.WriteLine(parser.nResult);
			return 0;
		}
	}
}
