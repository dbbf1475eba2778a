using System.Collections.Generic;

namespace Oblelin.Parser
{
	#region StackItem
	/// <summary> An item of the parse stack: DFA row, text span and user data </summary>
	internal class StackItem
	{
		public DfaRow pRow;
		public TextPos startPos;
		public int nLength;
		public StackData pData;
		public int nCacheItemCount;		// lookahead cache size when pushed

		public StackItem(DfaRow pRow)
		{
			this.pRow = pRow;
			startPos = new TextPos();
			nLength = 0;
			pData = null;
			nCacheItemCount = 0;
		}

		public StackItem(DfaRow pRow, TextPos pos, int nLength, int nCacheItemCount)
		{
			this.pRow = pRow;
			// Copies the position, so later moves of pos do not shift the item.
			startPos = new TextPos(pos);
			this.nLength = nLength;
			pData = null;
			this.nCacheItemCount = nCacheItemCount;
		}
	};	// class StackItem
	#endregion

	#region PStack
	/// <summary> The parse stack </summary>
	internal class PStack
	{
		private List<StackItem> m_pItems;
		private int m_nFlagCount;		// text token rows on the stack, kept by ParserBase

		public PStack()
		{
			m_pItems = new List<StackItem>();
			m_nFlagCount = 0;
		}

		public void Push(StackItem si)
		{
			m_pItems.Add(si);
		}

		public void Pop()
		{
			Pop(1);
		}

		public void Pop(int nCount)
		{
			// nCount must not exceed Size(); the top nCount items go.
			m_pItems.RemoveRange(m_pItems.Count - nCount, nCount);
		}

		public StackItem Top()
		{
			return GetBackAt(0);
		}

		public int Size()
		{
			return m_pItems.Count;
		}

		public StackItem GetAt(int nIndex)
		{	// 0 is the bottom
			return m_pItems[nIndex];
		}

		public StackItem GetBackAt(int nIndex)
		{	// 0 is the top
			return m_pItems[m_pItems.Count - 1 - nIndex];
		}

		public void ClearStackData(int nCount)
		{	// releases the data of the top nCount items
			for (int i=0; i < nCount; i++)
			{
				StackItem si = GetBackAt(i);
				if (si.pData != null)
					si.pData.FinalRelease();
				// Nulled after release so a second call does not release the same data again.
				si.pData = null;
			}
		}

		public void NullStackData()
		{	// forgets the data without releasing it
			foreach (StackItem si in m_pItems)
				si.pData = null;
		}

		public void Copy(PStack source)
		{	// deep copy: new items with the same rows and data
			m_pItems = new List<StackItem>();
			foreach (StackItem si in source.m_pItems)
			{
				StackItem ss = new StackItem(si.pRow, si.startPos, si.nLength, si.nCacheItemCount);
				// Both stacks then point to the same data, so releasing it through one leaves the
				// other holding released data.
				ss.pData = si.pData;
				m_pItems.Add(ss);
			}
			m_nFlagCount = source.m_nFlagCount;
		}

		public void Reset()
		{
			m_pItems.Clear();
			m_nFlagCount = 0;
		}

		public int GetFlagCount()
		{
			return m_nFlagCount;
		}

		public void SetFlagCount(int nCount)
		{
			m_nFlagCount = nCount;
		}
	};	// class PStack
	#endregion
}
