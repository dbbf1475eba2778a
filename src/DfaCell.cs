using System.Collections.Generic;

namespace Oblelin.Parser
{
	#region DfaCell
	/// <summary> A cell of a DFA row: a token or rule item and its action </summary>
	internal class DfaCell
	{
		/// <summary>
		/// Values are cast straight from the stream; 0 is the cell with no transition.
		/// </summary>
		public enum ACTION
		{
			Shift = 1,
			Reduce = 2,
			Accept = 3
		}

		public struct SHIFT_INFO
		{
			public int nTargetState;
		}

		public struct REDUCE_INFO
		{
			public int nProductionIndex;
			public int nProductionLength;
			public int nRuleIndex;
		}

		private int m_nItemIndex;
		private ACTION m_action;
		private int[] m_anArgs;
		private int m_nIndexInDfaRow;

		public DfaCell()
		{
			m_nItemIndex = -1;
			m_action = 0;				// no transition
			m_anArgs = new int[3];
			m_nIndexInDfaRow = -1;
		}

		/// <returns> The size (in dwords) of the stream data, processed here </returns>
		public int Init(int[] pStream, int nStartPos)
		{	// [itemIndex, action, a, b, c]
			m_nItemIndex = pStream[nStartPos];
			m_action = (ACTION)pStream[nStartPos + 1];
			for (int i=0; i < m_anArgs.Length; i++)
				m_anArgs[i] = pStream[nStartPos + 2 + i];
			// Every cell is five ints whatever its action; the row sizes of 6 + 5 per cell rest on
			// this.
			return 5;
		}

		/// <summary>
		/// Stays -1 until set from outside.
		/// </summary>
		public int IndexInDfaRow
		{
			get { return m_nIndexInDfaRow; }
			set { m_nIndexInDfaRow = value; }
		}

		/// <summary>
		/// For a rule cell this gives the rule item, not a token.
		/// </summary>
		public int GetTokenIndex()
		{
			return m_nItemIndex;
		}

		public ACTION GetAction()
		{
			return m_action;
		}

		public SHIFT_INFO GetShiftInfo()
		{
			SHIFT_INFO si;
			si.nTargetState = m_anArgs[0];
			return si;
		}

		public REDUCE_INFO GetReduceInfo()
		{
			REDUCE_INFO ri;
			ri.nProductionIndex = m_anArgs[0];
			ri.nProductionLength = m_anArgs[1];
			ri.nRuleIndex = m_anArgs[2];
			return ri;
		}
	};	// class DfaCell
	#endregion

	#region DfaCellSet
	/// <summary> A list of DFA cells </summary>
	internal class DfaCellSet
	{
		private List<DfaCell> m_pCells = new List<DfaCell>();

		public void Add(DfaCell pCell)
		{
			m_pCells.Add(pCell);
		}

		public DfaCell GetAt(int nIndex)
		{
			return m_pCells[nIndex];
		}

		public int GetCount()
		{
			return m_pCells.Count;
		}

		public void RemoveAll()
		{
			m_pCells.Clear();
		}

		public void Copy(DfaCellSet source)
		{
			// A new list over the same cell objects: adding to or clearing one set leaves the
			// other alone, but the cells themselves are shared.
			m_pCells = new List<DfaCell>(source.m_pCells);
		}
	};	// class DfaCellSet
	#endregion

	#region DfaTable
	/// <summary> The DFA rows of a compiled grammar </summary>
	internal class DfaTable
	{
		private DfaRow[] m_pRows = new DfaRow[0];
		private int m_nResolveTokTokConflicts = 0;

		public void Init(int[] pStream)
		{	// [R, K, row_0 .. row_R-1]
			// The header holds R rows and then K; the conflict test sets K to 1.
			m_pRows = new DfaRow[pStream[0]];
			m_nResolveTokTokConflicts = pStream[1];
			int nPos = 2;
			for (int i=0; i < m_pRows.Length; i++)
			{
				m_pRows[i] = new DfaRow();
				nPos += m_pRows[i].Init(pStream, nPos);		// the row tells its size
			}
		}

		public int GetCount()
		{
			return m_pRows.Length;
		}

		public DfaRow GetAt(int nIndex)
		{
			return m_pRows[nIndex];
		}

		public int ResolveTokTokConflicts
		{
			get { return m_nResolveTokTokConflicts; }
		}
	};	// class DfaTable
	#endregion
}
