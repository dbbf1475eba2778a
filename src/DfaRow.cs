namespace Oblelin.Parser
{
	#region DfaRow
	internal class DfaRow
    {
		private int m_nActiveTokenSetCount;
		private int m_nGrammarTokenCount;
		private int m_nRuleCount;
		private DfaCell[] m_pCells;
		private int m_nErrorTokenCellIndex;
		private int m_nTextTokenCellIndex;
		
		
		public DfaRow()
		{
			m_nActiveTokenSetCount = 0;         // Set reset values
			m_nGrammarTokenCount = 0;           // of the number of
			m_nRuleCount = 0;                   // grammar items
			// -1 marks that no cell holds the error or text token.
			m_nErrorTokenCellIndex = -1;        // not specified
			m_nTextTokenCellIndex = -1;         // not specified
			m_pCells = null;                    // no data
		}
		
		
		public int GetCount()
		{
			return m_nActiveTokenSetCount + m_nRuleCount;
		}
		
		
		public DfaCell GetAt(int nIndex)
		{	// returns cell at specified index
			return m_pCells[nIndex];
		}
		
		
		public bool SwapCells(DfaCell pCell0,DfaCell pCell1)
		{	// swaps given cells (if in same row)
			// Both positions are read before either slot is overwritten. Both cells must belong to
			// this row, since their stored positions index this row's array.
			int nIndexInRow0 = pCell0.IndexInDfaRow;
			int nIndexInRow1 = pCell1.IndexInDfaRow;
			m_pCells[nIndexInRow0] = pCell1;
			m_pCells[nIndexInRow0].IndexInDfaRow = nIndexInRow0;
			m_pCells[nIndexInRow1] = pCell0;
			m_pCells[nIndexInRow1].IndexInDfaRow = nIndexInRow1;
			return true;
		}
		
		
		public int GetActiveTokenSetCount()
		{
			return m_nActiveTokenSetCount;
		}
		
		
		public DfaCell GetTokenCell(int nIndexInActiveTokenSet)
		{
			return m_pCells[nIndexInActiveTokenSet];
		}


		public DfaCell GetRuleCell(int nGrammarItemIndex)
		{
			// Cells hold the active token cells first, then the rule cells. Rule grammar items are
			// numbered after the grammar tokens. Example: with 10 grammar tokens and 4 active
			// token cells, item 11 gives 11-10+4-1 = 4, which is the first rule cell.
			int nIndexInRow = nGrammarItemIndex - m_nGrammarTokenCount + m_nActiveTokenSetCount;
			--nIndexInRow;
			return m_pCells[nIndexInRow];
		}
		

		/// <remarks>
		/// No check for DfaCell's IndexInDfaRow are performed
		/// </remarks>
		public void SetErrorTokenCellIndex(int nGrammarItemIndex)
		{
			m_nErrorTokenCellIndex = nGrammarItemIndex;
		}
		
		
		public int GetErrorTokenCellIndex()
		{
			return m_nErrorTokenCellIndex;
		}
		
		
		public DfaCell GetCellForTokenIndex(int nTokenIndex)
		{	// returns the pointer on Cell with Token which ETokenType==_EXPR_TOK && nTokenIndex==nTokenIndex
			// If Cell not found - returns NULL
			DfaCell pCell = null;
			// Only token cells are scanned. Out-of-range indexes and misses give null, and the
			// first matching cell wins.
			if( nTokenIndex>=0 && nTokenIndex<m_nGrammarTokenCount )
			{	// Check duplicated types in the dfa_row
				for(int i=0;i<GetActiveTokenSetCount();i++)
				{	// Look through dfa_row
					DfaCell pCell1 = GetAt(i);
					if(pCell1.GetTokenIndex()==nTokenIndex)
					{	// Get it !
						pCell = pCell1;
						break;
					}
				}
			}
			return pCell;
		}
		
		
		/// <summary>
		/// Initializes DFA with data from <c>pStream[nStartPos]</c>
		/// </summary>
		/// <returns>
		/// The size (in dwords) of the stream data, processed here
		/// </returns>
		public int Init(int[] pStream,int nStartPos)		
		{
			// The header is six ints: row size, active token count, grammar token count, rule
			// count, a reserved int and a flag. Cell records follow it, so the return value is 6
			// plus what each cell consumes.
			int nLocalPos = 0;
			++nLocalPos;     // row size, not needed
			m_nActiveTokenSetCount = pStream[nStartPos+(nLocalPos++)];
			m_nGrammarTokenCount = pStream[nStartPos+(nLocalPos++)];
			m_nRuleCount = pStream[nStartPos+(nLocalPos++)];
			++nLocalPos;     // reserved integer
			++nLocalPos;     // 'is calculating' flag, not needed, load is occured after dfa calc...

			int nCellCount = m_nActiveTokenSetCount + m_nRuleCount;
			// With no cells the array stays null, so GetAt must not be used on such a row.
			m_pCells = (nCellCount>0) ? new DfaCell[nCellCount] : null;	// Create DfaCell array

			for(int i=0; i<nCellCount; ++i)
			{   // Initialize DfaCells
				DfaCell pNewCell = new DfaCell();           // create a DfaCell
				
                m_pCells[i] = pNewCell;                     // set it into the DfaRow
                // Each cell records its own position, which SwapCells relies on.
                m_pCells[i].IndexInDfaRow = i;
				int nCellStartPos = nStartPos+nLocalPos;
				nLocalPos += pNewCell.Init(pStream,nCellStartPos);   // init the DfaCell and change curr. position
			}
			return nLocalPos;
		}
		
		
		public void SetTextTokenCellIndex(int nGrammarItemIndex)
		{
			m_nTextTokenCellIndex = nGrammarItemIndex;
		}

		
		public int GetTextTokenCellIndex()
		{
			return m_nTextTokenCellIndex;
		}
		
		
		public void UpdateSpecTokenCellIndexes(int nErrorTokenIndex,int nTextTokenIndex)
		{	// Here we do:
			//   Check the cells at given indices for the presence of the given token type
			//   Invalid values of nErrorTokenIndex and nTextTokenIndex result in -1 indices for the according cells
			m_nErrorTokenCellIndex = -1;
			m_nTextTokenCellIndex = -1;
			if(nErrorTokenIndex>=0 || nTextTokenIndex>=0)
			{	// Check duplicated types in the dfa_row
				for(int i=0;i<GetActiveTokenSetCount();i++)
				{	// Look through dfa_row
					DfaCell pCell = GetAt(i);
					// Because of the else-if, a cell that matches the error token is never taken
					// as the text cell, and if both indices are equal only the error index is set.
					// Until both are found, a later duplicate overwrites an earlier one.
					if(pCell.GetTokenIndex()==nErrorTokenIndex)
					{	// Save index of _ERR_TOKE
						m_nErrorTokenCellIndex = i;
					}
					else if( pCell.GetTokenIndex()==nTextTokenIndex)
					{	// Save index of _TEXT_TOKEN
						m_nTextTokenCellIndex = i;
					}
					if(m_nErrorTokenCellIndex>=0 && m_nTextTokenCellIndex>=0)
						break;
				}
			}
		}
    };	// class DfaRow

	#endregion
}
