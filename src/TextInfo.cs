namespace Oblelin.Parser
{
	#region TextPos
	/// <summary> A position in the parsed text </summary>
	public class TextPos
	{
		/// <summary>
		/// Being a class, an assigned TextPos is shared; Copy and the copy constructor take the
		/// value instead.
		/// </summary>
		public int nOffs;

		public TextPos()
		{
			nOffs = 0;
		}

		public TextPos(TextPos pos)
		{
			nOffs = pos.nOffs;
		}

		public void Copy(TextPos pos)
		{
			nOffs = pos.nOffs;
		}
	};	// class TextPos
	#endregion

	#region TextInfo
	/// <summary> A piece of the parsed text: start position and length </summary>
	public class TextInfo
	{
		public TextPos startPos;
		public int nLength;

		public TextInfo()
		{
			startPos = new TextPos();
			nLength = 0;
		}

		public TextInfo(TextInfo ti)
		{
			startPos = new TextPos(ti.startPos);
			nLength = ti.nLength;
		}

		public void Reset()
		{
			// Keeps the same TextPos object, so anyone sharing it also sees offset 0.
			startPos.nOffs = 0;
			nLength = 0;
		}

		public void Copy(TextInfo ti)
		{
			startPos.Copy(ti.startPos);
			nLength = ti.nLength;
		}
	};	// class TextInfo
	#endregion

	#region TErrorInfo
	/// <summary> Description of a parse error, handed to ParserBase.OnErrorStop </summary>
	public class TErrorInfo
	{
		public enum ErrType
		{
			MISSING_TOKEN,
			CONFLICTING_TOKENS,
			INCOMPLETE_TOKEN
		}

		public ErrType errorType;
		public TextPos errorPos;					// where the error is found
		public int[] anLookAheadTokenIndices;		// tokens expected or in conflict
		public TextInfo errorTokenInfo;				// text taken by the _ERR_TOK on recovery
		public int nStackPopUpCounter;				// stack items popped on recovery

		public TErrorInfo()
		{
			errorType = ErrType.MISSING_TOKEN;
			errorPos = new TextPos();
			// Stays null until set; it may be empty, as for INCOMPLETE_TOKEN in the tests.
			anLookAheadTokenIndices = null;
			errorTokenInfo = new TextInfo();
			nStackPopUpCounter = 0;
		}
	};	// class TErrorInfo
	#endregion
}
