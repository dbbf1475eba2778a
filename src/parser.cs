/*
 * Holds automaton state for the parser: DfaInfo pairs a DfaCell with a TextInfo token, and
 * DfaInfoArray keeps a growable list of these pairs. DfaInfoArray fills its buffer with DfaInfo
 * objects up front, so Copy can write into slots that already exist, while Add stores the given
 * object in place of a slot. Capacity grows in steps of 10000, and each growth builds new DfaInfo
 * objects from the existing entries in a new buffer. StackData's virtual FinalRelease does nothing
 * here.
 */
namespace Oblelin.Parser
{
	#region Extension classes (StackData)
	///<summary>Aggregator of state automaton</summary>
	public class StackData
	{
		virtual public void FinalRelease()
		{
		}

		public StackData()
		{
		}
	};	// class StackData
	#endregion

	#region Classes to work with State automaton

	#region DfaInfo
	/// <summary> DfaCell information agregator </summary>
	internal class DfaInfo
	{
		public DfaCell m_pDfaCell;
		public TextInfo m_token;

		public DfaInfo()
		{
			m_pDfaCell = null;
			m_token = new TextInfo();
			m_token.Reset();
		}

		public DfaInfo(DfaCell pDfaCell,TextInfo token)
		{
			m_pDfaCell = pDfaCell;
			m_token = new TextInfo(token);
		}
		
		public DfaInfo(DfaInfo di)
		{
			m_pDfaCell = di.m_pDfaCell;
			m_token = new TextInfo(di.m_token);
		}
		
		
		public void Copy(DfaInfo source)
		{
			m_pDfaCell = source.m_pDfaCell;
			m_token.Copy(source.m_token);
		}
	};	// class DfaInfo
	#endregion

	#region DfaInfoArray
	internal class DfaInfoArray
	{
		/// <summary>
		/// First portion of the array's size
		/// </summary>
		const int INITIAL_DFA_INFO_ARR_SIZE = 10000;
		
		/// <summary>
		/// A size increment of array
		/// </summary>
		const int DFA_INFO_ARR_SIZE_INCREMENT = 10000;
		
		private DfaInfo[] m_pDfaInfoArr;
		private int m_nMaxBufSize;
		private int m_nCount;
		
		public DfaInfoArray()
		{
			m_pDfaInfoArr = new DfaInfo[INITIAL_DFA_INFO_ARR_SIZE];
			m_nMaxBufSize = INITIAL_DFA_INFO_ARR_SIZE;
            for(int i=0;i<m_nMaxBufSize;++i)
                m_pDfaInfoArr[i] = new DfaInfo();
			m_nCount = 0;
		}

		public DfaInfoArray(DfaInfoArray arr)
		{
			// With a null buffer, Copy makes SetMaxSize allocate exactly the source's capacity,
			// unless the source count is zero, which leaves the buffer null.
			m_pDfaInfoArr = null;
			m_nMaxBufSize = 0;
			m_nCount = 0;
			Copy(arr);
		}
		
		
		public int GetCount()
		{
			return m_nCount;
		}


		public void SetCount(int nCount)
		{
			m_nCount = nCount;
		}

		
		public void SetMaxSize(int nSize)
		{
			// Clamps the request so a smaller size never drops counted entries.
			if(nSize<m_nCount)
				nSize = m_nCount;   // at least keep existing array elements
			
			if(m_pDfaInfoArr!=null)
			{
				if(m_nMaxBufSize<nSize)
				{
					DfaInfo[] pArr = new DfaInfo[nSize];
					for(int i=0;i<nSize; ++i)
					{
						pArr[i] = (i<m_nMaxBufSize) ? new DfaInfo(m_pDfaInfoArr[i]) : new DfaInfo();
					}
					m_pDfaInfoArr = pArr;
				}
			}
			else
			{
				m_pDfaInfoArr = new DfaInfo[nSize];
				for(int i=0;i<nSize;++i)
					m_pDfaInfoArr[i] = new DfaInfo();
			}
			m_nMaxBufSize = nSize;
		}
		
		
		public void Add(DfaInfo di)
		{	// add data to the atay
			// Example: with count 10000 in a 10000-slot buffer, this grows to 20000, rebuilds the
			// first 10000 entries and fills the rest with new DfaInfo objects.
			if(m_nMaxBufSize<=m_nCount)
				SetMaxSize(m_nMaxBufSize+DFA_INFO_ARR_SIZE_INCREMENT);       // Increase array if defult size is not enough
			// Stores the caller's object itself, replacing the preallocated slot.
			m_pDfaInfoArr[m_nCount++] = di;
		}
		
		
		public DfaInfo GetAt(int nIndex)
		{
			return m_pDfaInfoArr[nIndex];
		}
		
		
		public void RemoveAll()
		{
			// Only the count is reset; the DfaInfo objects stay in the buffer for reuse.
			m_nCount = 0;
		}

		
		public void Copy(DfaInfoArray source)
		{
			m_nCount = source.m_nCount;
			if(m_nCount>0)
			{
				SetMaxSize(source.m_nMaxBufSize);
				// Loops over the whole capacity, not just the count, writing into slots that
				// SetMaxSize has already filled.
				for(int i=0;i<m_nMaxBufSize;++i)
					m_pDfaInfoArr[i].Copy(source.m_pDfaInfoArr[i]);
			}
		}

	}; // class DfaInfoArray
	#endregion

	#endregion
}
