using System.Collections.Generic;

namespace Oblelin.Parser
{
	#region Lexer
	/// <summary> Finds the tokens of a DFA row in the text </summary>
	internal class Lexer
	{
		public TextPos m_curTextPos;				// where the next search starts

		private Token[] m_pTokens;
		private string m_psText;
		private TextInfo m_pTokenInfo;				// the current token
		private DfaCellSet m_pFoundCells;			// cells of the last search
		private Dictionary<long, int> m_pTokenCache;	// token sizes by (offset, token), null when off

		public Lexer()
		{
			m_curTextPos = new TextPos();
			m_pTokens = new Token[0];
			m_psText = null;
			m_pTokenInfo = new TextInfo();
			m_pFoundCells = new DfaCellSet();
			m_pTokenCache = null;
		}

		public void Init(int[] pStream)
		{	// [N, token_0 .. token_N-1]
			m_pTokens = new Token[pStream[0]];
			int nPos = 1;
			for (int i=0; i < m_pTokens.Length; i++)
				nPos += Token.Create(pStream, nPos, out m_pTokens[i]);	// null entries keep their index

			// Init after SetText hands the kept text to the new tokens, so the two calls may come
			// in either order.
			if (m_psText != null)
				SetText(m_psText);
		}

		public void SetText(string sText)
		{
			m_psText = sText;
			foreach (Token tok in m_pTokens)
			{
				if (tok != null)
					tok.SetText(sText, sText.Length);
			}
		}

		public int GetTokenCount()
		{
			return m_pTokens.Length;
		}

		public int GetTextLength()
		{
			return m_psText == null ? 0 : m_psText.Length;
		}

		public int GetErrorTokenIndex()
		{
			return GetTokenIndex(ETokenType._ERR_TOK);
		}

		public int GetTextTokenIndex()
		{
			return GetTokenIndex(ETokenType._TEXT_TOK);
		}

		public int GetStartOffset()
		{
			return m_curTextPos.nOffs;
		}

		public void SetStartOffset(int nOffs)
		{
			m_curTextPos.nOffs = nOffs;
		}

		public TextInfo GetTokenInfo()
		{
			return m_pTokenInfo;
		}

		public void SetTokenInfo(TextInfo ti)
		{
			m_pTokenInfo = ti;
		}

		public DfaCellSet FoundTokenCells()
		{
			return m_pFoundCells;
		}

		public bool SearchForToken(DfaRow pRow)
		{
			m_pFoundCells.RemoveAll();
			// The position moves past white space even when no token then matches.
			while (m_curTextPos.nOffs < GetTextLength() && char.IsWhiteSpace(m_psText[m_curTextPos.nOffs]))
				m_curTextPos.nOffs++;		// skip white space

			// size of every token of the active set, -1 when it does not match
			int[] anSizes = new int[pRow.GetActiveTokenSetCount()];
			int nBestSize = -1;
			for (int i=0; i < anSizes.Length; i++)
			{
				anSizes[i] = GetTokenSize(pRow.GetTokenCell(i).GetTokenIndex(), m_curTextPos.nOffs);
				if (anSizes[i] > nBestSize)
					nBestSize = anSizes[i];
			}
			if (nBestSize < 0)
				return false;

			// the longest match: keywords first, then the others in row order
			for (int nPass=0; nPass < 2; nPass++)
			{
				for (int i=0; i < anSizes.Length; i++)
				{
					DfaCell pCell = pRow.GetTokenCell(i);
					// All tokens tied at the longest size are kept, so more than one found cell is
					// left when tokens tie.
					if (anSizes[i] == nBestSize && IsKeywordTokenBased(pCell) == (nPass == 0))
						m_pFoundCells.Add(pCell);
				}
			}
			SetFoundToken(nBestSize);
			return true;
		}

		public bool IsKeywordTokenBased(DfaCell pCell)
		{
			return m_pTokens[pCell.GetTokenIndex()].IsKeyword;
		}

		public void AcceptToken()
		{	// move to the end of the current token
			// White space after the token is skipped by the next search, not here.
			m_curTextPos.nOffs = m_pTokenInfo.startPos.nOffs + m_pTokenInfo.nLength;
		}

		public bool GetErrorToken(DfaRow pRow)
		{
			return GetErrorToken(pRow, 0);
		}

		public bool GetErrorToken(DfaRow pRow, int nLength)
		{
			// False when the row has no error token cell; the found cells are then left as they
			// were.
			int nErrorCell = pRow.GetErrorTokenCellIndex();
			if (nErrorCell < 0)
				return false;

			m_pFoundCells.RemoveAll();
			m_pFoundCells.Add(pRow.GetTokenCell(nErrorCell));
			SetFoundToken(nLength);
			return true;
		}

		public bool SearchForSyncToken(DfaRow pRow, TextInfo ti)
		{	// the first offset from the current one on where a token of the row is found
			// Runs up to and including the text length so EOF can still match at the end; on
			// failure the position is left at the end.
			for (int nOffs = m_curTextPos.nOffs; nOffs <= GetTextLength(); nOffs++)
			{
				m_curTextPos.nOffs = nOffs;
				if (SearchForToken(pRow))
				{
					ti.Copy(m_pTokenInfo);
					return true;
				}
			}
			return false;
		}

		public void GetTokenArray(DfaCellSet cells, out int[] anTokenIndices)
		{
			anTokenIndices = new int[cells.GetCount()];
			for (int i=0; i < anTokenIndices.Length; i++)
				anTokenIndices[i] = cells.GetAt(i).GetTokenIndex();
		}

		public void GetTokenArray(DfaRow pRow, out int[] anTokenIndices)
		{
			anTokenIndices = new int[pRow.GetActiveTokenSetCount()];
			for (int i=0; i < anTokenIndices.Length; i++)
				anTokenIndices[i] = pRow.GetTokenCell(i).GetTokenIndex();
		}

		public void EnableTokenCache(bool bEnable)
		{
			// Each enable starts with an empty cache.
			m_pTokenCache = bEnable ? new Dictionary<long, int>() : null;
		}

		public void Reset()
		{
			m_curTextPos.nOffs = 0;
			m_pTokenInfo = new TextInfo();
			m_pFoundCells.RemoveAll();
			m_pTokenCache = null;
		}

		private int GetTokenIndex(ETokenType eType)
		{
			for (int i=0; i < m_pTokens.Length; i++)
			{
				if (m_pTokens[i] != null && m_pTokens[i].GetEType() == eType)
					return i;
			}
			// -1 when no token of that type exists.
			return -1;
		}

		private void SetFoundToken(int nLength)
		{	// a new current token at the search position; kept ones stay as they were
			m_pTokenInfo = new TextInfo();
			m_pTokenInfo.startPos.Copy(m_curTextPos);
			m_pTokenInfo.nLength = nLength;
		}

		private int GetTokenSize(int nTokenIndex, int nOffs)
		{	// size of the token at nOffs, -1 when it does not match
			Token tok = m_pTokens[nTokenIndex];
			if (tok == null)
				return -1;
			if (tok.GetEType() == ETokenType._EOF_TOK)
				return nOffs == GetTextLength() ? 0 : -1;
			if (tok.GetEType() != ETokenType._EXPR_TOK || nOffs >= GetTextLength())
				return -1;				// _ERR_TOK and _TEXT_TOK are not searched

			// Unique per pair because nTokenIndex is below the token count: with 3 tokens, offset
			// 4 and token 1 give 13.
			long nKey = (long)nOffs * m_pTokens.Length + nTokenIndex;
			int nSize;
			// Keys hold offsets only, not the text, so the cache must be off or new when the text
			// changes; Reset turns it off.
			if (m_pTokenCache == null || !m_pTokenCache.TryGetValue(nKey, out nSize))
			{
				nSize = tok.Parse(nOffs);
				if (m_pTokenCache != null)
					m_pTokenCache[nKey] = nSize;
			}
			// A size of 0 counts as no match, so only EOF can match the empty string.
			return nSize > 0 ? nSize : -1;
		}
	};	// class Lexer
	#endregion
}
