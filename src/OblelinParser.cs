namespace Oblelin.Parser
{
	enum ETokenType
	{
		_NUL_TOK=	0,
		_EOF_TOK=	1,
		_ERR_TOK=	2,
		_EXPR_TOK=	3,
		_TEXT_TOK=	4
	}

	// Base parser class, implements all of the parser algorithms
	public class ParserBase
	{
		/// <summary>
		/// This is the number of shifts after a sync token that must follow before recovery counts
		/// as valid; see the loop bound in Recover.
		/// </summary>
		const int RECOVERY_VALID_TOKENS_COUNT = 3;

		string m_pText;
		Lexer m_pLexer;
		DfaTable m_pDfaTable;
		PStack m_pStack;
		bool m_bCanRecoverFromErrors;
		
		#region Not Thread Safe Members

		PStack m_pActiveStack;
		int m_nActiveProductionLength;
		int m_nValidTokenCountForResolve;
		DfaInfoArray m_pCache;

		#endregion

		public ParserBase()
		{
			m_pLexer = new Lexer();
			m_pDfaTable = new DfaTable();
			m_pText = null;
			m_bCanRecoverFromErrors = false;

			m_pStack = new PStack();

			m_pActiveStack = null;
			m_nActiveProductionLength = -1;
			m_nValidTokenCountForResolve = 0;
			m_pCache = new DfaInfoArray();
		}

		virtual public string Text
		{
			get { return m_pText; }
			set
			{
				m_pText = value;
				m_pLexer.SetText(value);
			}
		}
		
		/// <summary>
		/// Returns false without parsing when the DFA table or the lexer has no entries.
		/// </summary>
		virtual public bool Parse()
		{
			bool bRetVal = false;

			// reset parser
			ResetData();

			// setup resolving tokens conflicts
			ResolveTokTokConflicts = m_pDfaTable.ResolveTokTokConflicts;

			// detect incorporation of _ERR_TOK
			m_bCanRecoverFromErrors = DetectErrorTokens();

			// update spec attrs in DFA rows
			UpdateDfaFlags();

			// check if lexer and parse table are ready
			if (m_pDfaTable != null && m_pDfaTable.GetCount() > 0 && m_pLexer.GetTokenCount() > 0)
			{
				// push a start item of DFA and scan text
				DfaRow pRow = m_pDfaTable.GetAt(0);
				StackItem si = new StackItem(pRow);
				m_pStack.Push(si);

				// update text token counter on stack
				IncrementTextTokenCounterOnStack(m_pStack);

				bRetVal = Parse(m_pStack);
			}

			return bRetVal;
		}

		protected void InitLexer(int[] pStream)
		{
			// init the lexer
			if (m_pLexer != null)
				m_pLexer.Init(pStream);
		}

		protected void InitDfaTable(int[] pStream)
		{
			// init the DFA table (tables)
			if (m_pDfaTable != null)
				m_pDfaTable.Init(pStream);
		}

		protected virtual void Reset()
		{
			ResetData();
		}

		protected virtual bool UserAbort()
		{
			return false;
		}

		protected virtual StackData OnReduce(int nProductionIndex)
		{
			return null;
		}

		protected virtual void OnAcceptToken(int nTokenIndex, TextInfo ti)
		{
		}

		protected virtual bool OnErrorStop(TErrorInfo ei, bool bCanRecover)
		{
			// return true to stop parsing, false - to recover if possible
			return false;
		}

		protected virtual bool GetProductionItemInfo(int nProductionItemIndex, TextInfo ti)
		{
			bool bRetVal = false;
			if (m_pActiveStack != null &&
				nProductionItemIndex < m_nActiveProductionLength)
			{
				// Item 0 is the leftmost symbol of the production being reduced and the last item
				// is the stack top. For example, with 7 items on the stack and a production of
				// length 3, item 0 reads index 4 and item 2 reads index 6.
				StackItem si = m_pActiveStack.GetAt(m_pStack.Size() - m_nActiveProductionLength + nProductionItemIndex);
				ti.startPos.Copy(si.startPos);
				ti.nLength = si.nLength;
				bRetVal = true;
			}

			return bRetVal;
		}

		virtual protected StackData GetProductionItemData(int nProductionItemIndex)
		{
			StackData retVal = null;
			if (m_pActiveStack != null &&
				nProductionItemIndex < m_nActiveProductionLength)
			{
				StackItem si = m_pActiveStack.GetAt(m_pStack.Size() - m_nActiveProductionLength + nProductionItemIndex);
				retVal = si.pData;
			}

			return retVal;
		}

		private bool Parse(PStack pStack)
		{
			bool bRetVal = true;
			
			// current test cell 
			DfaCell pCell = null;

			// current DFA row
			DfaRow pRow = null;

			// detected error description
			TErrorInfo ei = new TErrorInfo();

			// error recovering flag
			bool bRecovering = false;

			// text offset of accepted tokens
			int nTokenStart = -1, nLastAcceptedTokenStart = -1;

			// lookahead tokens cache index
			int nCacheIndex = 0;
			
			// now start the parse loop
			m_pCache.RemoveAll();
			for(;;)
			{
				pCell = null;
				pRow = pStack.Top().pRow;
				int nTextFlag = pRow.GetTextTokenCellIndex();
				bool bText = nTextFlag > -1;
				
				// check if lookahead cache has tokens to fetch
				if (nCacheIndex < m_pCache.GetCount())
				{
					DfaInfo di = m_pCache.GetAt(nCacheIndex++);
					pCell = di.m_pDfaCell;
					m_pLexer.SetTokenInfo(di.m_token);
					m_pLexer.m_curTextPos.Copy(di.m_token.startPos);
					nTokenStart = di.m_token.startPos.nOffs;

					// cache is fetched
					if (nCacheIndex == m_pCache.GetCount())
					{
						// clean the cache
						nCacheIndex = 0;
						m_pCache.RemoveAll();
					}
				}
				else if (bRecovering && 
					m_pLexer.GetErrorToken(pRow, ei.errorTokenInfo.nLength))
				{
					pCell = m_pLexer.FoundTokenCells().GetAt(0);
					nTokenStart = m_pLexer.GetTokenInfo().startPos.nOffs;
				}
				// search for next token
				else if (m_pLexer.SearchForToken(pRow) || bText)
				{
					// The first found cell is used directly when the row takes no text token and
					// either conflict resolution is off (0) or exactly one cell matched.
					if (!bText && (ResolveTokTokConflicts == 0 || m_pLexer.FoundTokenCells().GetCount() == 1))
					{
						// no text token and no conflict to resolve
						pCell = m_pLexer.FoundTokenCells().GetAt(0);
					}
					else
					{
						// take first token cell for checking	
						pCell = m_pLexer.FoundTokenCells().GetCount() > 0 ?
							m_pLexer.FoundTokenCells().GetAt(0) : null;
	
						// check for keyword
						if (pCell != null && !m_pLexer.IsKeywordTokenBased(pCell) || bText)
						{
							// save found tokens
							DfaCellSet tmpTokenCells = new DfaCellSet();
							tmpTokenCells.Copy(m_pLexer.FoundTokenCells());

							// enable token cache in lexer
							m_pLexer.EnableTokenCache(true);
							
							bool bCanTerminate = CalculateValidTokenCellSequence(pStack, pRow);

							// disable token cache in lexer
							m_pLexer.EnableTokenCache(false);

							if (UserAbort())
							{
								bRetVal = false;
								return bRetVal;
							}

							if (!bCanTerminate)
							{
								//
								// if token is not verified search for incomplete TextToken
								//
								if (bText)
								{
									bCanTerminate = SearchForTextTokens(pStack, pRow);
									if (!bCanTerminate)
									{
										// stop parsing
										ei.errorType = TErrorInfo.ErrType.INCOMPLETE_TOKEN;
										ei.errorPos.Copy(m_pLexer.m_curTextPos);
										ei.anLookAheadTokenIndices = new int[0];
									
										// The return value is not used here. Incomplete tokens
										// always stop the parse, and bCanRecover is passed as
										// false.
										OnErrorStop(ei, false);
										pStack.ClearStackData(pStack.Size());
										bRetVal = false;
										return bRetVal;
									}
								}
							}
				
							if (!bCanTerminate)
							{
								// stop parsing
								ei.errorType = TErrorInfo.ErrType.CONFLICTING_TOKENS;
								ei.errorPos.Copy(m_pLexer.m_curTextPos);
								m_pLexer.GetTokenArray(tmpTokenCells, out ei.anLookAheadTokenIndices);
									
								OnErrorStop(ei, false);
								pStack.ClearStackData(pStack.Size());
								bRetVal = false;
								return bRetVal;
							}
						}
					}

					bRecovering = false;
					nTokenStart = m_pLexer.GetTokenInfo().startPos.nOffs;

					// fetch the tokens of the lookahead cache first
					if (m_pCache.GetCount() > 0)
						continue;
				}
				else
				{
					// no token is found
					ei.errorType = TErrorInfo.ErrType.MISSING_TOKEN;
					ei.errorPos.Copy(m_pLexer.m_curTextPos);

					// Recovery is tried only when the lexer defines an error token.
					if (m_bCanRecoverFromErrors && (CalculateRecoverParams(pStack, ei)))
						bRecovering = true;

					// get valid tokens for error pos
					m_pLexer.GetTokenArray(pRow, out ei.anLookAheadTokenIndices);
							
					// recover if user did not choose to stop
					if (!OnErrorStop(ei, bRecovering))
					{
						if (bRecovering)
						{
							// error recovered - pop stack and recover stream position
							pStack.ClearStackData(ei.nStackPopUpCounter);
							DecrementTextTokenCounterOnStack(pStack, ei.nStackPopUpCounter);
							pStack.Pop(ei.nStackPopUpCounter);
							m_pLexer.m_curTextPos.Copy(ei.errorTokenInfo.startPos);
							continue;
						}
					}

					bRetVal = false;
					pStack.ClearStackData(pStack.Size());
					return bRetVal;
				}

				//
				// accept the token
				//
				if (nLastAcceptedTokenStart != nTokenStart)
				{
					OnAcceptToken(pCell.GetTokenIndex(), m_pLexer.GetTokenInfo());
					nLastAcceptedTokenStart = nTokenStart;
				}

				// check the found token cell action
				if (pCell.GetAction() == DfaCell.ACTION.Reduce)
				{
					DfaCell.REDUCE_INFO ri = pCell.GetReduceInfo();

					// now call the handler of the parser - give it the production index
					m_pActiveStack = pStack;
					m_nActiveProductionLength = ri.nProductionLength;
					StackData pData = OnReduce(ri.nProductionIndex);
					// Setting the length to 0 and the active stack to null makes
					// GetProductionItemInfo and GetProductionItemData return nothing once OnReduce
					// has returned.
					m_nActiveProductionLength = 0;
					m_pActiveStack = null;

					if (UserAbort())
					{
						bRetVal = false;
						return bRetVal;
					}

					// reduce the stack and accept new token - based
					// on index of production
					pStack.ClearStackData(ri.nProductionLength);
					
					ProcessReduce(pStack, pCell);
					
					// save the value ref
					pStack.Top().pData = pData;
				}
				else if (pCell.GetAction() == DfaCell.ACTION.Shift)
				{
					ProcessShift(pStack, pCell);

					// error recovered
					bRecovering = false;
				}
				else if (pCell.GetAction() == DfaCell.ACTION.Accept)
				{
					// everything was OK
					break;
				}
			} // for

			// clean the stack
			pStack.ClearStackData(pStack.Size());
			// After acceptance, the lexer and the stack are reset, so the instance is ready for
			// another parse.
			ResetData();

			return bRetVal;
		}
	
		/// <summary>
		/// Items are popped until a row has an error-token cell. The result is false if the stack
		/// empties without finding one.
		/// </summary>
		private bool PopStackForErrorToken(PStack pStack)
		{
			bool bRetVal = false;
			while (pStack.Size() > 0)
			{
				// look for _ERR_TOK on stack
				DfaRow pRow = pStack.Top().pRow;
				int nErrorCell = pRow.GetErrorTokenCellIndex();
				if (nErrorCell > -1)
					break;
				
				DecrementTextTokenCounterOnStack(pStack, 1);
				pStack.Pop();
			}

			bRetVal = pStack.Size() > 0;
		
			return bRetVal;
		}

		// processing when action of a cell is Shift
		private void ProcessShift(PStack pStack, DfaCell pCell)
		{
			DfaCell.SHIFT_INFO si = pCell.GetShiftInfo();
			DfaRow pRow = m_pDfaTable.GetAt(si.nTargetState);
			
			//
			// push new item on SStack and move token ptr
			//
			
			// get current token
		
			TextInfo ti = m_pLexer.GetTokenInfo();
			// The cache count is stored so that a failed trial can truncate the cache back to this
			// item's state.
			StackItem ss = new StackItem(pRow, ti.startPos, ti.nLength, m_pCache.GetCount());
			pStack.Push(ss);

			// update text token counter on stack
			IncrementTextTokenCounterOnStack(pStack);
				
			// accept the token and move pos to next token - reset values
			m_pLexer.AcceptToken();
		}

		// processing when action of a cell is Reduce
		private void ProcessReduce(PStack pStack, DfaCell pCell)
		{
			// DFA tells if - remove # of items from the stack !!!

			DfaCell.REDUCE_INFO ri = pCell.GetReduceInfo();
			TextPos posStart = new TextPos();
			int nLength = 0;
			
			StackItem si;

			// we need the last item
			if (ri.nProductionLength > 0)
			{
				// GetBackAt counts from the top (0 is the top), so production length minus 1 is
				// the leftmost symbol of the right-hand side.
				si = pStack.GetBackAt(ri.nProductionLength - 1);
				posStart.Copy(si.startPos);
				// The span runs from the leftmost item's start to the end of the top item. For
				// example, a start of 10 and a top item at 20 with length 5 give 15.
				nLength = pStack.Top().startPos.nOffs + pStack.Top().nLength - posStart.nOffs;
			}
			else
			{
				// use the current token start pos
				posStart.Copy(m_pLexer.m_curTextPos);
				// An empty production yields a zero-length item at the current lexer position.
				nLength = 0;
			}

			// update text token counter on stack
			DecrementTextTokenCounterOnStack(pStack, ri.nProductionLength);
			
			// remove from stack and find next state on stack
			pStack.Pop(ri.nProductionLength);
			
			DfaRow pRow = pStack.Top().pRow;
			pCell = pRow.GetRuleCell(ri.nRuleIndex);
			DfaCell.SHIFT_INFO shi = pCell.GetShiftInfo();
			pRow = m_pDfaTable.GetAt(shi.nTargetState);
			
			// pushing new item in stack
			StackItem ss = new StackItem(pRow, posStart, nLength, m_pCache.GetCount());
			pStack.Push(ss);

			// update text token counter on stack
			IncrementTextTokenCounterOnStack(pStack);
		}

		// calculates recover parameters based on available error tokens and
		//	1. factor of lexer position - offset of token; length is calculated based
		//	on offset of error token on top of the stack
		//	2. # of items from top of the stack for current error token
		private bool CalculateRecoverParams(PStack pStack, TErrorInfo ei)
		{
			bool bRetVal = false;
			ei.nStackPopUpCounter = -1;
			ei.errorTokenInfo.startPos.nOffs = -1;
			ei.errorTokenInfo.nLength = 0;

			// This is one past the text length, so any real sync offset returned by Recover beats
			// it.
			int nBestErrorOffs = m_pLexer.GetTextLength() + 1;
			TextPos posRestore = new TextPos(m_pLexer.m_curTextPos);

			if (m_pLexer.GetErrorTokenIndex() > -1)
			{
				// iterate DFA rows in the stack top down
				for (int i=0; i < pStack.Size(); i++)
				{
					// i = 0 is the top of the stack, and popping i items exposes a row that has an
					// error-token cell.
					DfaRow pRow = pStack.GetAt(pStack.Size() - 1 - i).pRow;

					// get index of error token cell
					int nErrorCell = pRow.GetErrorTokenCellIndex();
					if (nErrorCell > -1)
					{
						// we have an error token - try it for recover
						// we need a temporary stack for recover test
						PStack pTmpStack = new PStack();
						// make a copy of original stack
						pTmpStack.Copy(pStack);
						// clear stack data
						pTmpStack.NullStackData();

						//
						// try to accept the token on temp. stack
						//
							
							
						// update text token counter on stack
						DecrementTextTokenCounterOnStack(pTmpStack, i);
						
						// reduce the stack and accept new token - based
						// on index of production
						pTmpStack.Pop(i);
							
						int nNextErrorOffs = Recover(pTmpStack, posRestore.nOffs);
							
						// on texts with many error tokens this will always find an optimum
						//	2 tokens for a recover with highest posible lvl - but we will
						//	take the one witch requires less tokens - offset distance is shorter
						if (nNextErrorOffs < nBestErrorOffs)
						{
							nBestErrorOffs = nNextErrorOffs;
							ei.nStackPopUpCounter = i;
							bRetVal = true;
						}
					}
				}

				// reset the position back to original value
				m_pLexer.m_curTextPos.Copy(posRestore);
			}

			ei.errorTokenInfo.startPos = ei.nStackPopUpCounter > 0 ?
				pStack.GetBackAt(ei.nStackPopUpCounter - 1).startPos : posRestore;
			// This is the distance from the error start to the best sync offset. For example, a
			// start of 40 and a best offset of 55 give 15. It is 0 when no recovery was found.
			ei.errorTokenInfo.nLength = bRetVal ? nBestErrorOffs - ei.errorTokenInfo.startPos.nOffs : 0;

			return bRetVal;
		}

		private int Recover(PStack pStack, int nStartOffs)
		{
			IntWrapper syncTokenOffs = new IntWrapper();
			syncTokenOffs.nValue = m_pLexer.GetTextLength() + 1;

			// After each failed sync token, the next attempt starts one character past it. The
			// loop ends when the start offset reaches the text length.
			while (nStartOffs < m_pLexer.GetTextLength())
			{
				PStack pTmpStack = new PStack();
				pTmpStack.Copy(pStack);
				if (Recover(pTmpStack, nStartOffs, syncTokenOffs))
					break;	// exit if found someone

				nStartOffs = syncTokenOffs.nValue + 1;
			}

			return syncTokenOffs.nValue;
		}

		// recovers stream position after error - trying to find proper sync token
		private bool Recover(PStack pStack, int nStartOffs, IntWrapper syncTokenOffs)
		{
			bool bRetVal = false;
			// The search starts with the error token and then a sync token. After a sync token is
			// found, ordinary tokens are searched and shifts are counted.
			bool bSearchTokens = true;
			TextInfo ti = new TextInfo();
		
			// current test cell 
			DfaCell pCell = null;

			// current DFA row
			DfaRow pRow = null;

			// retry counter
			int nRetry = 0;

			// error token processed flag
			bool bErrorTokenIsAccepted = false;
			bool bLastTokenIsShifting = false;

			// init to bottom of the stream
			syncTokenOffs.nValue = m_pLexer.GetTextLength();

			// set start offset for next search
			m_pLexer.SetStartOffset(nStartOffs);
			
			do
			{
				bErrorTokenIsAccepted = false;
				pCell = null;
				pRow = pStack.Top().pRow;

				// for next sync token
				if (bSearchTokens)
				{
					//
					// 1. find the _ERR_TOK first !!!
					//
					bErrorTokenIsAccepted = m_pLexer.GetErrorToken(pRow);
					if (bErrorTokenIsAccepted)
					{
						pCell = m_pLexer.FoundTokenCells().GetAt(0);

						// check for forced shift
						if (pCell.GetAction() == DfaCell.ACTION.Shift)
						{
							// check for forced shift done
							if (bLastTokenIsShifting)
                            {
                                bErrorTokenIsAccepted = false;
                            }
						}
					}

					//
					// 2. if not _ERR_TOK search for sync token
					//
					if (!bErrorTokenIsAccepted)
					{
						bErrorTokenIsAccepted = m_pLexer.SearchForSyncToken(pRow, ti);
						if (bErrorTokenIsAccepted)
						{
							pCell = m_pLexer.FoundTokenCells().GetAt(0);
							// store offset
							syncTokenOffs.nValue = m_pLexer.GetStartOffset();
							bSearchTokens = false;
						}
					}
				}
				else
				{
					bErrorTokenIsAccepted = m_pLexer.SearchForToken(pRow);
					if (bErrorTokenIsAccepted)
					{
						pCell = m_pLexer.FoundTokenCells().GetAt(0);
						if (pCell.GetAction() == DfaCell.ACTION.Shift)
							nRetry++;
					}
				}

				// No error, sync or ordinary token fits this row, so this start offset fails.
				if (!bErrorTokenIsAccepted)
					return bRetVal; // no error tokens available

				// accepting error token
				// check the found token cell action
				if (pCell.GetAction() == DfaCell.ACTION.Reduce)
				{
					ProcessReduce(pStack, pCell);
					if (UserAbort())
					{
						bRetVal = false;
						return bRetVal;
					}
				}
				else if (pCell.GetAction() == DfaCell.ACTION.Shift)
				{
					ProcessShift(pStack, pCell);
					bLastTokenIsShifting = true;
				}
				else if (pCell.GetAction() == DfaCell.ACTION.Accept)
				{
					// everything was OK
					bRetVal = true;
					return bRetVal;
				}
			} while (nRetry <= RECOVERY_VALID_TOKENS_COUNT);
			// this ends the possibility of 'validation' of
			// sequence of tokens found ONLY on 1st level in DFA!
			// when lookahead is multiple-token

			// success on reaching this line
			bRetVal = true;
			
			return bRetVal;
		}

		private bool DetectErrorTokens()
		{
			return m_pLexer.GetErrorTokenIndex() > -1;
		}

		private Lexer GetLexer()
		{
			return m_pLexer;
		}
        
		private void ResetData()
		{
			m_pLexer.Reset();
			m_pStack.Reset();
		}

		private bool SearchForTextTokens(PStack pStack, DfaRow pRow)
		{
			bool bRetVal = false;

			int nTextFlag = pRow.GetTextTokenCellIndex();
			if (nTextFlag < 0 || m_pLexer.GetStartOffset() >= m_pLexer.GetTextLength())
				return false;

			// remember offset and last 'checked len'
			TextPos textPos = new TextPos(m_pLexer.m_curTextPos);

			// remember cache size
			int nCacheCounter = m_pCache.GetCount();
										
			// text token cell
			DfaCell pCell = pRow.GetTokenCell(nTextFlag);
			// The candidate text token length starts at 1 and grows by one character per
			// iteration.
			int nLastLen = 1;

			// check if next row can be used for testing - if we do not have to check
			DfaRow pTestRow = null;
			if (pCell.GetAction() == DfaCell.ACTION.Shift)
			{
				DfaCell.SHIFT_INFO si = pCell.GetShiftInfo();
				pTestRow = m_pDfaTable.GetAt(si.nTargetState);
			}

			// start incremental search for next tokens
			for (;;)
			{
				int nNextTokenStart = m_pLexer.GetTextLength() + 1;

				// restore cache
				m_pCache.SetCount(nCacheCounter);
				m_pLexer.m_curTextPos.Copy(textPos);
				m_pLexer.m_curTextPos.nOffs += nLastLen;

				// check for user abort
				if (UserAbort())
					break;
				
				// reset the counter needed in lexer
				m_pLexer.FoundTokenCells().RemoveAll();

				// test the next row if available
				if ((pTestRow == null) || 
					((m_pLexer.SearchForToken(pTestRow)) || (pTestRow.GetTextTokenCellIndex() > -1)))
				{
					// create a new stack
					PStack pTmpStack = new PStack();
					pTmpStack.Copy(pStack);
					pTmpStack.NullStackData();

					// calculate length of text token
					nLastLen = m_pLexer.m_curTextPos.nOffs - textPos.nOffs;

					// - see if service tokens will be found in 1st level
					if (m_pLexer.FoundTokenCells().GetCount() > 0)
						nNextTokenStart = m_pLexer.m_curTextPos.nOffs;
					else
						nNextTokenStart = textPos.nOffs + nLastLen;

					// prepare the lexer					
					m_pLexer.GetTokenInfo().startPos.Copy(textPos);
					m_pLexer.GetTokenInfo().nLength = nLastLen;
					m_pLexer.m_curTextPos.Copy(textPos);
				
					//
					// this token has symbolic token follow-up
					//
					if (ParseFromCell(pTmpStack, pCell))
					{
						// successfull check of sequence of tokens - this will refactor
						//	parse at this level with additional call on recursive level
						//	skip all procedures but parse from cell !!
						// we have the TextToken accepted !!! - this is new token data in rule DFA
						bRetVal = true;
						break;
					}
				}
				else
				{
					// calculate length of text token
					nLastLen = m_pLexer.m_curTextPos.nOffs - textPos.nOffs;
				}
			
				// If no token was found past the end, the candidate's own end is used. Once it
				// passes the text length, the search stops.
				if (nNextTokenStart > m_pLexer.GetTextLength())
					nNextTokenStart = textPos.nOffs + nLastLen;

				if (UserAbort() || 
					bRetVal || 
					nNextTokenStart > m_pLexer.GetTextLength())
					break;

				nLastLen++;
			} // while lookup for next text tokens
			
			// check for user abort
			if (UserAbort())
				bRetVal = false;	// shortcut

			// restore the state of lexer - expecially the cache and offset
			// did not check any _TEXT_TOK
			if (!bRetVal)
			{
				// restore cache
				m_pCache.SetCount(nCacheCounter);

				// restore lexer position
				m_pLexer.m_curTextPos.Copy(textPos);
			}

			return bRetVal;
		}
			
		private void UpdateDfaFlags()
		{
			// check if DFA or Lexer present
			if (m_pDfaTable != null && m_pLexer != null)
			{
				// iterate DFA table rows
				for (int i=0; i < m_pDfaTable.GetCount(); i++)
				{
					// get pointer to current row
					DfaRow pRow = m_pDfaTable.GetAt(i);

					// set token indexes based on current lexer semantic
					pRow.UpdateSpecTokenCellIndexes(m_pLexer.GetErrorTokenIndex(), 
						m_pLexer.GetTextTokenIndex());
				}
			}
		}
			
		private bool CalculateValidTokenCellSequence(PStack pStack, DfaRow pCurrentDfaRow)
		{
			bool bRetVal = false;
			
			//
			// iterate the tokens that are found for current lexer position
			//
			DfaCellSet tokens = new DfaCellSet();
			tokens.Copy(m_pLexer.FoundTokenCells());

			// save lexer pos data
			TextInfo ti = m_pLexer.GetTokenInfo();
			TextPos tp = new TextPos(m_pLexer.m_curTextPos);

			for (int i=0; i < tokens.GetCount(); i++)
			{
				DfaCell pCell = tokens.GetAt(i);

				// the text token cell of the row is not tested here
				if (pCurrentDfaRow.GetTextTokenCellIndex() == pCell.IndexInDfaRow)
					continue;

				// check if current token has multiple rule based - look-ahead
				// rule bases are in DFA rules and to resolve ambiguity we need to simulate
				// those rules with limited look-ahead because system has to
				// guaranty the O(N) time at worst case

				//
				// so when testing more that 1 possitive parse cell we need to remember
				// the 1st test DFA cell and replace the cell now found with the DFA state
				// DFA found to be valid - this will assure faster test in later occurencies 
				// of the same ambiguity in that exact DFA state row
				//
				// while for single path tokens having probable multi-token look-ahead (sequential
				//	tokens that are enumerated in RHS of a rule) we have to step deeper with parse
				//	from the found cell
				//

				// we need another stack for this - deep-level parsing
				//			--deep copy-- from current stack state
				PStack pTmpStack = new PStack();
				pTmpStack.Copy(pStack);
				pTmpStack.NullStackData();

				// apply settings to lexer and give it the possibility to scan only one token
				m_pLexer.FoundTokenCells().RemoveAll();
				m_pLexer.FoundTokenCells().Add(pCell);
				m_pLexer.m_curTextPos.Copy(tp);
				m_pLexer.SetTokenInfo(ti);

				//--------------------------
				//	go deep in parse !!!
				//--------------------------

				if (ParseFromCell(pTmpStack, pCell))
				{
					// move current (successfull) token first in the token stream
					if (i > 0)
					{
						// The DFA row itself is changed: the cell that parsed moves to the front,
						// so the same ambiguity in this row tries it first next time.
						pCurrentDfaRow.SwapCells(tokens.GetAt(0), pCell);
					}

					// found well-formed parse situation - go for it
					bRetVal = true;
					break;
				}
			} // iterate tokens

			// restore lexer pos
			m_pLexer.m_curTextPos.Copy(tp);
			m_pLexer.SetTokenInfo(ti);
			m_pLexer.FoundTokenCells().RemoveAll();

			return bRetVal;			
		}

		private bool ParseFromCell(PStack pStack, DfaCell pTestCell)
		{
			bool bRetVal = true;
			
			// is error token is in stream
			bool bErrorTokenIsFound = false;

			// processed token count
			int nProcessedTokens = 0;

			// cache count for exit - fail
			int nCacheCount = m_pCache.GetCount();

			// token else branch with CONFLICT call
			int nTextFlag = pStack.Top().pRow.GetTextTokenCellIndex();
			// When the cell under test is the row's text-token cell, recovery from a missing token
			// is disabled for this trial.
			DfaCell pConflictCell = 0 <= nTextFlag ?
				pStack.Top().pRow.GetTokenCell(nTextFlag ) : null;
			// the 'check-level' cell is token ?! may be it's not
			bool bConflictedPath = (pTestCell == pConflictCell);

			// current test cell 
			DfaCell pCell = null;

			// current DFA row
			DfaRow pRow = null;

			// detected error description
			TErrorInfo ei = new TErrorInfo();

			// now start the parse loop
			for (;;)
			{
				// On the first pass the test cell is processed without lexing.
				if (pTestCell != null)
				{
					pCell = pTestCell;
					pTestCell = null;
				}
				else
				{
					pCell = null;
					pRow = pStack.Top().pRow;
				
					bool bText = pRow.GetTextTokenCellIndex() > -1;
					
					// check for error token
					if (bErrorTokenIsFound &&
						m_pLexer.GetErrorToken(pRow, ei.errorTokenInfo.nLength))
					{
						// found error token 
						pCell = m_pLexer.FoundTokenCells().GetAt(0);
					}
					// search for next token
					else if (m_pLexer.SearchForToken(pRow) || bText)
					{
						if (!bText && (ResolveTokTokConflicts == 0 || m_pLexer.FoundTokenCells().GetCount() == 1))
						{
							// no text token and no conflict to resolve
							pCell = m_pLexer.FoundTokenCells().GetAt(0);
						}
						else
						{
							pCell = m_pLexer.FoundTokenCells().GetCount() > 0 ?
								m_pLexer.FoundTokenCells().GetAt(0) : null;
	
							// check for keyword
							if (pCell != null && !m_pLexer.IsKeywordTokenBased(pCell) || bText)
							{
								bool bCanTerminate = CalculateValidTokenCellSequence(pStack, pRow);
							
								if (!bCanTerminate)
								{
									//
									// if token is not verified search for incomplete TextToken
									//
									if (bText)
									{
										bCanTerminate = SearchForTextTokens(pStack, pRow);
									}
								}
				
								if (bCanTerminate)
								{
									// sequence of tokens is verified
									bRetVal = true;
									break;
								}

								// recover from error
								if (m_bCanRecoverFromErrors &&
									CalculateRecoverParams(pStack, ei))
									bErrorTokenIsFound = true;
							
								// stop parsing if no error token is available
								if (!bErrorTokenIsFound)
								{
									bRetVal = false;
									break;
								}
								
								// error recovered - pop stack and recover stream position
								DecrementTextTokenCounterOnStack(pStack, ei.nStackPopUpCounter);
								pStack.Pop(ei.nStackPopUpCounter);
								// The cache is truncated to the count recorded when the new top
								// item was pushed, which drops lookahead cached by the popped
								// items.
								m_pCache.SetCount(pStack.Top().nCacheItemCount);
								m_pLexer.m_curTextPos.Copy(ei.errorTokenInfo.startPos);
								continue;
							} // if keyword
						}

						// count 1,2,3,.. level processed tokens
						if (pCell.GetAction() == DfaCell.ACTION.Shift)
							nProcessedTokens++;

						bErrorTokenIsFound = false;
					} // if token
					else
					{
						if (!bConflictedPath &&
							m_bCanRecoverFromErrors && 
							CalculateRecoverParams(pStack, ei))
							bErrorTokenIsFound = true;
				
						// stop lexing if no error token is available
						if (bErrorTokenIsFound)
						{
							// error recovered - pop stack and recover stream position
							DecrementTextTokenCounterOnStack(pStack, ei.nStackPopUpCounter);
							pStack.Pop(ei.nStackPopUpCounter);
							m_pCache.SetCount(pStack.Top().nCacheItemCount);
							m_pLexer.m_curTextPos.Copy(ei.errorTokenInfo.startPos);
							continue;
						}
						else
						{
							// no error token recovered
							bRetVal = false;
							break;
						}
					}
				} 
				
				//
				// accept the token and continue parse
				//
				
				// add item to cache of cells
				m_pCache.Add(new DfaInfo(pCell, m_pLexer.GetTokenInfo()));
				
				// check the found token cell action
				if (pCell.GetAction() == DfaCell.ACTION.Reduce)
				{
					// call the reduce handler of the parser
					// NO output data can be given to variable
					if (UserAbort())
					{
						bRetVal = false;
						break;
					}

					// go and process the reduce action
					ProcessReduce(pStack, pCell);
				}
				else if (pCell.GetAction() == DfaCell.ACTION.Shift)
				{
					ProcessShift(pStack, pCell);
				}
				else if (pCell.GetAction() == DfaCell.ACTION.Accept)
				{
					// there is no need to refactor this entry call with IF()
					// in the beginning of function since accept is return action
					//	that requires additional work at API level because the tokens
					//  popped out of the stack are not accepted within the API
					
					// everything was OK
					bRetVal = true;
					break;
				}

				// count token > level; reset tokCounter - decrement 1 for 'Level'
				// if tok count ok or
				// if we have ' < level' - 'can be used for < case - will minimize follow-ups'
				if (pStack.GetFlagCount() == 0 &&
					nProcessedTokens > ResolveTokTokConflicts)
				{
					// success
					bRetVal = true;
					break; // while
				}
			} // for
			
			// clean the cache and global stuff on FAIL CASE !!!
			if (!bRetVal)
				m_pCache.SetCount(nCacheCount);

			return bRetVal;
		}

		private int ResolveTokTokConflicts
		{
			get { return m_nValidTokenCountForResolve; }
			set { m_nValidTokenCountForResolve = value; }
		}

		/// <summary>
		/// The stack's flag count tracks how many items sit on rows that accept a text token.
		/// nLevel items are counted from the top, so this must run before they are popped.
		/// </summary>
		private void DecrementTextTokenCounterOnStack(PStack pStack, int nLevel)
		{
			// check parameter - the level from top of stack (0 based)
			for (int i=0; i < nLevel; i++)
			{
				// get the item by nLevel from top
				StackItem si = pStack.GetBackAt(i);
				if (si.pRow.GetTextTokenCellIndex() > -1)
					pStack.SetFlagCount(pStack.GetFlagCount() - 1);
			}
		}
		
		private void IncrementTextTokenCounterOnStack(PStack pStack)
		{
			StackItem si = pStack.Top();
			if (si.pRow.GetTextTokenCellIndex() > -1)
				pStack.SetFlagCount(pStack.GetFlagCount() + 1);
		}

		/// <summary>
		/// This lets the inner Recover report the sync offset back through a reference.
		/// </summary>
		private class IntWrapper
		{
			public int nValue;
		};
	}
}
