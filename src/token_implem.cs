using System;
using System.Text;

namespace Oblelin.Parser
{
	#region Base
	/// <summary>
	///A token description record
	/// </summary>
	internal abstract class Token
	{
		#region Constants
		/// <summary>
		/// The type image is the first int of every token record in the stream. CreateUninitialized
		/// dispatches on it, and helper tokens keep it as their own kind.
		/// </summary>
		protected const int NULL_TOKEN_IMAGE = 0x00;
		protected const int ARRAY_TOKEN_TYPE_IMAGE = 0x01;
		protected const int CHAR_TOKEN_TYPE_IMAGE = 0x02;
		protected const int ANY_CHAR_TOKEN_TYPE_IMAGE = 0x03;
		protected const int CHAR_RANGE_TOKEN_TYPE_IMAGE = 0x04;
		protected const int LOOP_TOKEN_TYPE_IMAGE = 0x05;
		protected const int LIST_TOKEN_TYPE_IMAGE = 0x06;
		protected const int OR_TOKEN_TYPE_IMAGE = 0x07;
		protected const int OR_EXT_TOKEN_TYPE_IMAGE = 0x08;
		protected const int STRING_TOKEN_TYPE_IMAGE = 0x09;
		protected const int NC_STRING_TOKEN_TYPE_IMAGE = 0x0A;
		protected const int EXTENDED_TOKEN_TYPE_IMAGE = 0x0B;
		protected const int EOF_TOKEN_TYPE_IMAGE = 0x18;
		protected const int ERR_TOKEN_TYPE_IMAGE = 0x19;
		protected const int TXT_TOKEN_TYPE_IMAGE = 0x1A;
		#endregion

		/// <summary>
		/// A token size in characters
		/// </summary>
		private int m_nTokenSize;
		
		/// <summary>
		/// Source text of the token
		/// </summary>
		private string m_psText;
		
		/// <summary>
		/// Source text length
		/// </summary>
		private int m_nTextLength;

		/// <summary>
		/// First charactor of the text to parse
		/// </summary>
		private int m_nStartTextOffs;
		
		/// <summary>
		/// is token a keyword (in terms of OBLELIN-grammar)
		/// </summary>
		private bool m_bIsKeyword;


		#region Common interface of token classes
		abstract public bool Parse();
		abstract public int Init(int[] pStream, int nStartPos);
		abstract protected int GetTypeImage();
		abstract protected int InitLocalData(int[] pStream, int nStartPos);
		#endregion

		public Token()
		{
			m_nTokenSize = 0;
			m_psText = null;
			m_nStartTextOffs = 0;
			m_nTextLength = 0;
			m_bIsKeyword = false;
		}
		
		
		public virtual void SetText(string sText, int nLength)
		{   // Save text pointer
			m_psText = sText;
            // The stored length always comes from sText itself; a null sText throws.
            m_nTextLength = sText.Length;
		}


		public virtual string GetText()
		{
			return m_psText;
		}
		
		
		public virtual bool SetTextStartOffs(int nOffs)
		{
			// An offset equal to the text length is accepted so a child can be placed at end of
			// text, where the single-character tokens report no match.
			if(nOffs <= GetTextLength())
			{
				m_nStartTextOffs = nOffs;
				return true;
			}
			return false;
		}

		
		public virtual bool IsKeyword
		{
			get
			{
				return m_bIsKeyword;
			}
			set
			{
				m_bIsKeyword = value;
			}
		}
		
		
		public int Size
		{
			get
			{
				return m_nTokenSize;
			}
			set
			{
				m_nTokenSize = value;
			}
		}
		
		
		/// <summary>
		/// Returns the match length, which is 0 when nothing matched.
		/// </summary>
		public virtual int Parse(int nOffs)
		{
			SetTextStartOffs(nOffs);
			Parse();
			return Size;
		}
		
		
		public virtual ETokenType GetEType()
		{
			// Every token except the helper tokens reports _EXPR_TOK.
			return ETokenType._EXPR_TOK;   // Define token as EXPR_TOK
		}
		
		
		public static int Create(int[] pStream,int nStartPos,out Token tok)
		{
			int nLocalPos = 0;				
			tok = CreateUninitialized(pStream,nStartPos);
			if(tok!=null)
				nLocalPos = tok.Init(pStream,nStartPos);
			else nLocalPos = 1;
			return nLocalPos;	
		}
		
		
		internal static Token CreateUninitialized(int[] pStream,int nStartPos)
		{	// Determine type and create token of this type
			Token  tok = null;
			// Unlisted images, including the null image, yield null.
			int nTypeImage = pStream[nStartPos];
			switch(nTypeImage)
			{
				case NULL_TOKEN_IMAGE:	    tok = null; break;
				case CHAR_TOKEN_TYPE_IMAGE:	tok = new CharToken();break;
				case ANY_CHAR_TOKEN_TYPE_IMAGE:tok = new AnyCharToken();break;
				case CHAR_RANGE_TOKEN_TYPE_IMAGE:tok = new CharRangeToken();break;
				case LOOP_TOKEN_TYPE_IMAGE:	tok = new LoopToken();break;
				case LIST_TOKEN_TYPE_IMAGE:	tok = new ListToken();break;
				case OR_TOKEN_TYPE_IMAGE: 	tok = new OrToken();break;
				case OR_EXT_TOKEN_TYPE_IMAGE: tok = new OrTokenExt();break;
				case STRING_TOKEN_TYPE_IMAGE: tok = new StringToken();break;
				case NC_STRING_TOKEN_TYPE_IMAGE: tok = new NcStringToken();break;
				case EXTENDED_TOKEN_TYPE_IMAGE: tok = new ExtToken();break;
					
				// helpers
				case EOF_TOKEN_TYPE_IMAGE:	tok = new HelperToken();break;
				case ERR_TOKEN_TYPE_IMAGE:	tok = new HelperToken();break;
				case TXT_TOKEN_TYPE_IMAGE:	tok = new HelperToken();break;
			}
			return tok;
		}
		
		
		protected virtual int GetTextStartOffs()
		{
			return m_nStartTextOffs;
		}
		
		
		protected virtual void Reset()
		{
			Size = 0;       // reset token size
		}
		
		
		protected int GetTextLength()
		{
			return m_nTextLength;
		}
	};//Token

	#endregion

	#region ArrayToken
	/// <summary> 
	/// Abstract token aggregator for token groups
	/// </summary>
	internal abstract class ArrayToken : Token
	{
		/// <summary>
		/// An array of tokens
		/// </summary>
		protected System.Collections.ArrayList m_arr = new System.Collections.ArrayList();   // array of Tokens
		
		
		public ArrayToken() : base()
		{
		}
		
		
		/// <summary>
		/// Children get the same text so all offsets index one string. The children must already
		/// exist, so this is called after Init.
		/// </summary>
		public override void SetText(string sText, int nLength)
		{
			base.SetText(sText,nLength);
			for(int i=0;i<m_arr.Count;i++)
			{
				Token tok = (Token)m_arr[i];
				tok.SetText(sText, nLength);
			}
		}
		
		
		public virtual void Add(Token tok)
		{   // Add new token
			m_arr.Add(tok);
		}//Add
		
		
		#region Token implementation

		public override int Init(int[] pStream, int nStartPos)
		{   
			// InitLocalData must run first. It reads the child count and fills m_arr with null
			// placeholders, which this loop replaces in stream order, each child starting where
			// the previous one ended. A child record with the null image yields null here, so
			// nested records must carry a real type.
			int nLocalPos = InitLocalData(pStream,nStartPos);

			for(int i=0;i<m_arr.Count;i++)
			{   // Read all the inner tokens (which are next in 'stream')
				int nInnerTokenStartPos = nStartPos + nLocalPos;
				Token tok = CreateUninitialized(pStream,nInnerTokenStartPos);
				SetAt(i,tok);
				nLocalPos += tok.Init(pStream,nInnerTokenStartPos);
			}
			return nLocalPos;
		}

		#endregion


		protected virtual void SetAt(int nIndex,Token tok)
		{
			m_arr[nIndex] = tok;
		}
	};	// class ArrayToken
	#endregion
	
	#region CharToken
	internal class CharToken :  Token
	{
		/// <summary>
		/// The saved character
		/// </summary>
		private char m_char;

		public CharToken() : base()
		{
			m_char = '\0';
		}
		
		
		public void SetChar(char value)
		{	// Set a character
			m_char = value;
		}
		
		
		public char GetChar()
		{	// Get the character
			return m_char;
		}

		#region Base class methods
		public override bool Parse()
		{
			Reset();    // reset token size

			if(GetTextStartOffs()<GetTextLength() && m_char==GetText()[GetTextStartOffs()])
			{	// Token recognized
				Size = 1;                                       // set token size
				return true;                                    // true
			}
			return false;                                       // other false
		}
		#endregion

		#region interface for Token creation: Init & GetTypeImage()
		public override int Init(int[] pStream,int nStartPos)
		{
			return InitLocalData(pStream,nStartPos);
		}

		protected override int GetTypeImage()
		{
			return CHAR_TOKEN_TYPE_IMAGE; 
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{
			IsKeyword = pStream[nStartPos+1]!=0; // keyword flag
			// The record is type, keyword flag and character code. Convert.ToChar throws
			// OverflowException for codes outside 0..65535.
			SetChar(Convert.ToChar(pStream[nStartPos+2]));           // Set the char
			return 3;
		}
		#endregion
	}
	#endregion

	#region AnyCharToken
	internal class AnyCharToken : Token
	{
		public AnyCharToken() : base()
		{
		}

		#region base class methods
		public override bool Parse()
		{
			Reset();    // reset token size
			// Matches any single character and fails only at end of text.
			if(GetTextStartOffs()<GetTextLength())              // if we are not at EOF
			{	// Token recognized.
				Size = 1;                                       // set token size
				return true;                                    // true
			}
			return false;                                       // other false
		}
		#endregion

		#region interface for Token creation : Init & GetTypeImage()
		public override int Init(int[] pStream,int nStartPos)
		{
			return InitLocalData(pStream,nStartPos);
		}

		protected override int GetTypeImage()
		{
			return ANY_CHAR_TOKEN_TYPE_IMAGE;
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{	
			// The record is only the type word and the keyword flag.
			IsKeyword = pStream[nStartPos + 1]!=0; // keyword flag
			return 2;
		}
    #endregion
  };  // class AnyCharToken
#endregion

	#region CharRangeToken
	internal class CharRangeToken : Token
	{
		/// <summary>
		/// Lo character bound
		/// </summary>
		private char m_cLoChar;
		
		/// <summary>
		/// Hi character bound
		/// </summary>
		private char m_cHiChar;
		
		public CharRangeToken() : base()
		{
			m_cLoChar = '\0';
			m_cHiChar = '\0';
		}

		public void SetLoChar(char value)
		{	// Set Lo-char of the range
			m_cLoChar = value;
		}

		public void SetHiChar(char value)
		{	// Set Hi-char of the range
			m_cHiChar = value;
		}

		public char GetLoChar()
		{	// Get Lo-char of the range
			return m_cLoChar;
		}

		public char GetHiChar()
		{	// Get Hi-char of the range
			return m_cHiChar;
		}

		#region Base class methods
		public override bool Parse()
		{
			bool bRet = false;

			Reset();    // reset token size

			if( GetTextStartOffs()<GetTextLength() )
			{	// If not EOF
				char c = GetText()[GetTextStartOffs()];
				// Both bounds are inclusive; with lo greater than hi nothing matches.
				if(GetLoChar() <= c  &&  c<=GetHiChar())
				{   // Symbol is in range
					bRet = true;
					Size = 1;       // set token size
				}
			}
			return bRet;        // if not in range
		}
		#endregion

		#region interface for Token creation: Init & GetTypeImage()
		public override int Init(int[] pStream,int nStartPos)
		{
			return InitLocalData(pStream,nStartPos);
		}

		protected override int GetTypeImage()
		{
			return CHAR_RANGE_TOKEN_TYPE_IMAGE;
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{   
			// The record is type, keyword flag, low character code and high character code.
			IsKeyword = pStream[nStartPos + 1]!=0; // keyword flag
			
			// Get Lo char
			SetLoChar(Convert.ToChar(pStream[nStartPos + 2]));
			
			// Get Hi char
			SetHiChar(Convert.ToChar(pStream[nStartPos + 3]));
			
			return 4;
        }
		#endregion
	};	// class CharRangeToken
#endregion

	#region LoopToken
	internal class LoopToken : Token
	{	// Token to define strings of the type m..n (was the basis for the codes of sentence delimiter)
		
		/// <summary> Token to be cycled. </summary>
		private  Token m_tok;
		
		/// <summary> The minimum amount of repeats of the nested token. </summary>
		private  int  m_nLoCounter;
		
		/// <summary> The maximum amount of repeats of the nested token. </summary>
		private  int  m_nHiCounter;
		
		public LoopToken() : base()
		{
			m_tok = null;
			m_nLoCounter = 1;
			m_nHiCounter = 1;
		}
		
		public LoopToken(Token tok) : base()
		{
			m_tok = tok;
			m_nLoCounter = 1;               // default
			m_nHiCounter = 1;               // default
		}
		
		void SetToken(Token tok)
		{
			m_tok = tok;
		}

		public override void SetText(string sText, int nLength)
		{
			base.SetText(sText, nLength);		
			m_tok.SetText(sText, nLength);
		}
		
		public void SetLoCycleCounter(int value)
		{	// Set min number of matches
			m_nLoCounter = value;
		}

		public void SetHiCycleCounter(int value)
		{	// Set max number of matches
			m_nHiCounter = value;
		}
		
		public int GetLoCycleCounter()
		{	// Get min number of matches
			return m_nLoCounter;
		}

		public int GetHiCycleCounter()
		{	// Get max number of matches
			return m_nHiCounter;
		}

		#region Base class methods
		public override bool Parse()
		{	
			int nCycleCount = 0;
			Reset();    // reset token size
			
			// Token cycle
			for(; nCycleCount < GetHiCycleCounter(); ++nCycleCount)
			{	// Parse throughout the delimitter counter
				// A zero-length inner match stops the loop and is not counted, so each counted
				// repeat advances the offset. Example: with lo 2 and hi 3 over a char token 'a',
				// "aaaa" gives Size 3, while "a" gives one repeat, below lo, so Size drops to 0
				// and the match fails.
				if(!m_tok.SetTextStartOffs(GetTextStartOffs() + Size) || !m_tok.Parse() || m_tok.Size<=0)
				{   // Break if error in cycled token
					break;
				}
				Size += m_tok.Size;     // Increase token length
			}
			
			// With lo 0 the loop token always succeeds, possibly with Size 0.
			bool bRet = (nCycleCount >= GetLoCycleCounter());
			if(!bRet)
			{   // No sure, there is no loop
				Size = 0;               // No match if there's no loop satisfaction
			}
			return bRet;
		}
		#endregion

		#region interface for Token creation: Init & GetTypeImage()
		public override int Init(int[] pStream,int nStartPos)
		{   // Implemented as override in LoopToken, CharToken
			int nLocalPos = InitLocalData(pStream,nStartPos);
			
			int nInnerTokenStartPos = nStartPos + nLocalPos;
            Token p = CreateUninitialized(pStream,nInnerTokenStartPos);
            SetToken(p);
            nLocalPos += p.Init(pStream,nInnerTokenStartPos);   // deligate call to host class
			return nLocalPos;
		}

		protected override int GetTypeImage()
		{
			return LOOP_TOKEN_TYPE_IMAGE;
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{	// Implemented as override in LoopToken, CharToken
			// The record is type, keyword flag, min count and max count, followed by the nested
			// token record.
			IsKeyword = pStream[nStartPos + 1]!=0; // keyword flag
			SetLoCycleCounter(pStream[nStartPos + 2]);

			SetHiCycleCounter(pStream[nStartPos + 3]);
			
			return 4;
		}
		#endregion
	};	// class LoopToken
	#endregion

	#region ListToken
	internal class ListToken : ArrayToken
	{	// List of tokens that must directly follow each other in the specified direction
		
		public ListToken() : base()
		{
		}

		#region Base class methods
		public override bool Parse()
		{
			bool bRet = true; // if no parts then returns a success
			Token p = null;
			Reset();    // reset token size
			
			for(int i=0;i<m_arr.Count;i++)
			{	// Parse through all the tokens
				p = (Token)(m_arr[i]);
				// Each child starts where the previous one ended. An empty list succeeds with Size
				// 0, and any failing child resets Size to 0.
				if( p.SetTextStartOffs(GetTextStartOffs() + Size) && p.Parse() )
				{
					Size += p.Size;                                 // Increase token size
				}
				else
				{
					Size = 0;                                       // No match
					bRet = false;                                   // error
					break;
				}
			}
			return bRet;
		}
		#endregion

		#region interface for Token creation: Init & GetTypeImage()
		protected override int GetTypeImage()
		{
			return LIST_TOKEN_TYPE_IMAGE;
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{	// load self 
			IsKeyword = pStream[nStartPos + 1]!=0; // keyword flag
			// The record is type, keyword flag and child count, followed by the child records.
			int nCounter = pStream[nStartPos + 2];       // inner token count
			
			// Reserve place in the token vector
			m_arr.Clear();
			for(int i=0;i<nCounter;i++)
				m_arr.Add(null);

			return 3;
        }
        #endregion
	}	// class ListToken
	#endregion

	#region OrToken
	internal class OrToken : ArrayToken
	{
		public OrToken() : base()
		{
		}

		#region Base class methods
		public override bool Parse()
		{
			bool bRet = false;
			Token p = null;
			Reset();    // reset token size
			
			for(int i=0;i<m_arr.Count;i++)
			{	// Parse through all the inner tokens
				p = (Token)(m_arr[i]);
				// All children start at the same offset and the longest match wins. On equal
				// length a later child is taken, and a zero-length match still counts as success.
				if( p.SetTextStartOffs(GetTextStartOffs()) && p.Parse() && p.Size>=Size )
				{
                    Size = p.Size;                                  // Increase the size
					bRet = true;
				}
			}
			return bRet;
		}
		#endregion

		#region interface for Token creation: Init & GetTypeImage()
		protected override int GetTypeImage()
		{
			return OR_TOKEN_TYPE_IMAGE;
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{	// load self
			IsKeyword = pStream[nStartPos + 1]!=0; // keyword flag
			// The record is type, keyword flag and child count, followed by the child records.
			int nCounter = pStream[nStartPos + 2];       // inner token count
			// Reserve place for all inner tokens
			m_arr.Clear();
			for(int  i=0;i<nCounter;i++)
				m_arr.Add(null);
			return 3;	
        }
        #endregion
	}	// class OrToken
	#endregion

	#region  OrTokenExt
	internal class OrTokenExt : OrToken
	{	// It is reasonable to generate only the bytecode marker '[|<>..|]'								
		// It is the same as a grouped alternative, but gives better speed of query coding.
		// In general, this is kind of advancing means for the speed and laconicity.
		
		// NOT mode flag
		private bool m_bNotMode;
		
		
		public OrTokenExt() : base()
		{
			m_bNotMode = false;
		}

		
		public void SetNotMode(bool value)
		{
			m_bNotMode = value;
		}
		
		public bool GetNotMode()
		{
			return m_bNotMode;
		}

		#region base class methods
		public override bool Parse()
		{
			bool bRet = false;
			Token p = null;
			Reset();    // reset token size
			
			// Both modes fail at end of text.
			if( GetTextStartOffs()< GetTextLength() )
			{
				if(m_bNotMode)
				{	// NOT mode (reverse), first try to find som match
					for(int i=0;i<m_arr.Count;i++)
					{	// Parse through all inner tokens
                        p = (Token)(m_arr[i]);
						// NOT mode consumes exactly one character, and only when no child matches
						// at this offset.
						if( p.SetTextStartOffs(GetTextStartOffs()) && p.Parse() )
						{
							Size = 0;
							return false;   // Error
						}
					}
					// When nothing matches - out success
					Size = 1;
					return true;
				}
                else
                {
				    for(int i=0;i<m_arr.Count;i++)
				    {	// If usual (not NOT) mode
					    // Parsing through all inner tokens
					    p = (Token)(m_arr[i]);
					    // Size is 0 after Reset, so the first matching child is returned, not the
					    // longest one as in OrToken.
					    if( p.SetTextStartOffs(GetTextStartOffs()) && p.Parse() && p.Size>=Size)
					    {
						    Size = p.Size;                       // Increasing token size
						    return true;
					    }
				    }
                }
			}
			return bRet;
		}
		#endregion

		#region interface for Token creation: Init & GetTypeImage()
		protected override int GetTypeImage()
		{
			return OR_EXT_TOKEN_TYPE_IMAGE;
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{	// load self 
			IsKeyword = pStream[nStartPos + 1]!=0; // keyword flag
			int nCounter = pStream[nStartPos + 2];       // inner token count
			// Reserve places for inner tokens
			m_arr.Clear();
			for(int i=0;i<nCounter;i++)
				m_arr.Add(null);

			// Init here the new properties:
			m_bNotMode = pStream[nStartPos + 3]==1;
			
			return 4;
        }
		#endregion
	};	// class OrTokenExt
	#endregion

	#region ExtToken
	internal class ExtToken : Token
	{
		protected Token m_pToken;
		protected Token m_pNotToken;

		public ExtToken() : base()
		{
			m_pToken = null;
			m_pNotToken = null;
		}

		public override void SetText(string sText, int nLength)
		{
			base.SetText(sText, nLength);		
			m_pToken.SetText(sText, nLength);
			m_pNotToken.SetText(sText, nLength);
		}

		public void SetTokens(Token pTok,Token pNotTok)
		{	// Save the given tokens.
			// Usualy, pNotTok is a tokenn with the ANY/SHORT_RANGE type => 1 character
			m_pToken = pTok;
			m_pNotToken = pNotTok;
		}

		#region Base class methods
		public override bool Parse()
		{
			Reset();
			if( GetTextStartOffs() < GetTextLength() )
			{	// If not a EOF
				// The main part is parsed first, and the not part only after the main part
				// matches. The match length is the main part's.
				if(m_pToken.SetTextStartOffs(GetTextStartOffs()) && m_pToken.Parse() && 
				   m_pNotToken.SetTextStartOffs(GetTextStartOffs()) && !m_pNotToken.Parse())
                {	// Match => true (only when token matches, and NotPart doesn't).
					Size = m_pToken.Size;   // Set size of the char AS a token size
					return true;			// Success
				}
			}
			return false;                   // Error
		}
		#endregion
		
		#region interface for Token creation: Init & GetTypeImage()
		public override int Init(int[] pStream,int nStartPos)
		{
			// The record is the type word alone, followed by the main token record and then the
			// not-token record.
			int nLocalPos = InitLocalData(pStream,nStartPos);	// local data
			int nStartTokPos = nStartPos + nLocalPos;
			m_pToken = CreateUninitialized(pStream,nStartTokPos);	// 'main' part
			nLocalPos += m_pToken.Init(pStream,nStartTokPos);
			
			nStartTokPos = nStartPos + nLocalPos;
			m_pNotToken = CreateUninitialized(pStream,nStartTokPos);	// 'not' part
			nLocalPos += m_pNotToken.Init(pStream,nStartTokPos);
			return nLocalPos;
		}

		protected override int GetTypeImage()
		{
			return EXTENDED_TOKEN_TYPE_IMAGE;
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{	// No local data yet, reserved for the future.
			return 1;
		}
		#endregion
	};	// class ExtToken
	#endregion
	
	#region StringToken
	internal class StringToken :  Token
	{	// Token can be used if there are "classic" token handlers defined
		// The token will recognize the classic constants (as opposed to 
		// CharToken and AnyCharToken which are text specific)
		
		/// <summary> A length of the saved string. </summary>
		protected int m_nStrSize;

		private string m_sString;
		
		public StringToken() : base()
		{
			m_sString = null;  // pointer to the string value
			m_nStrSize = 0;    // length of the string
		}
		
		public virtual void SetString(string sString)
		{	// Set a string to be recognized.
			// Memorize string length
			m_sString = sString;
			m_nStrSize = sString.Length;
		}

		public string GetString()
		{	// Returns the string to recognize
			return m_sString;
		}

		#region Base class methods

		public override bool Parse()
		{
			Reset();    // reset token size
			
			// The length check keeps Substring in range; an empty string never matches.
			if(GetTextStartOffs()+m_nStrSize <= GetTextLength() &&     // is there enough characters in the source texst?
				m_nStrSize > 0)                                     // and if the length of the saved string is not empty
			{	// Try to match
				string sub = GetText().Substring(GetTextStartOffs(), m_nStrSize);
				// String.Equals is ordinal and case-sensitive.
				if(sub.Equals(m_sString))
				{	// String matches
					Size = m_nStrSize;                              // Change the token size
					return true;                                    // true
				}
			}
			return false;                                           // Matched nothing
		}
		#endregion

		#region interface for Token creation: Init & GetTypeImage()
		public override int Init(int[] pStream,int nStartPos)
		{
			return InitLocalData(pStream,nStartPos);
		}

		protected override int GetTypeImage()
		{
			return STRING_TOKEN_TYPE_IMAGE;
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{	// Creates a string from 
			IsKeyword = pStream[nStartPos+1]!=0; // keyword flag
			// The record is type, keyword flag, length, then one int per character, so "ab" takes
			// 5 ints.
			int nStrLength = pStream[nStartPos + 2];       // string length
			
			StringBuilder sbStr = new StringBuilder();
			// Setting Length pads with '\0' so the indexer can write every position.
			sbStr.Length = nStrLength;
			for (int i=0;i<nStrLength;++i)
			{	// Init variable-string 
				sbStr[i] = Convert.ToChar(pStream[nStartPos + 3 + i]);
			}
			// SetString is virtual, so for NcStringToken this also builds the upper-case copy.
			SetString(sbStr.ToString());                                    // Create a string from pStream
			return m_nStrSize + 3;
        }
		#endregion
	};	// StringToken
	#endregion
	
	#region NcStringToken
	internal class NcStringToken :  StringToken
	{	// Holder token (no case) (can't be a base for StringToken because it makes nc_string based on the string and triggers the upper case comparations and it doesn't make a lot of sense. The "primary" token type allows performance improvements).
		private string m_sUpCaseStr;  // for case-insensitive comparisons
		
		public NcStringToken() : base()
		{
		}

		#region Base class methods
		public override bool Parse()
		{
			Reset();                                                // reset token size
			if(GetTextStartOffs()+m_nStrSize <= GetTextLength() &&
				m_nStrSize > 0)
			{
				// ToUpper uses the current culture on both sides, so the comparison ignores case
				// as that culture defines it.
				string sub = GetText().Substring(GetTextStartOffs(), m_nStrSize).ToUpper();
				if(sub.Equals(m_sUpCaseStr))
				{
					Size = m_nStrSize;
					return true;
				}
			}
			return false;
		}
		#endregion		
		
		public override void SetString(string sString)
		{	// sets the string and its upper case copy
			base.SetString(sString);
			m_sUpCaseStr = sString.ToUpper();
		}

		#region interface for Token creation: GetTypeImage() + Init() from the base class
		protected override int GetTypeImage()
		{
			return NC_STRING_TOKEN_TYPE_IMAGE;
		}
		#endregion
	};//NcStringToken
	#endregion
	
	#region HelperToken
	internal class HelperToken :  Token
	{
		private int m_nTypeImage;

		public HelperToken() : base()
		{
            m_nTypeImage = NULL_TOKEN_IMAGE;
		}
		
		
		public HelperToken(ETokenType t) : base()
		{	// A unified, general class to handle _TEXT_TOK, _EOF_TOK, _ERR_TOK
			switch(t)
			{
				case ETokenType._EOF_TOK:
					m_nTypeImage = EOF_TOKEN_TYPE_IMAGE;
					break;
				case ETokenType._ERR_TOK:
					m_nTypeImage = ERR_TOKEN_TYPE_IMAGE;
					break;
				case ETokenType._TEXT_TOK:
					m_nTypeImage = TXT_TOKEN_TYPE_IMAGE;
					break;
				default:
					m_nTypeImage = NULL_TOKEN_IMAGE;
					break;
			}
		}
		

		#region Base class methods
		public override bool Parse()
		{
			// Helper tokens never match text.
			return false;
		}
		#endregion

		#region interface for Token creation: Init & GetTypeImage()
		public override int Init(int[] pStream,int nStartPos)
		{   // This is virtual method of the Token class that is overriden by ArrayToken child class
			return InitLocalData(pStream,nStartPos);
		}

		public override ETokenType GetEType()
		{	
			if(m_nTypeImage==EOF_TOKEN_TYPE_IMAGE)
				return ETokenType._EOF_TOK;
			if(m_nTypeImage==ERR_TOKEN_TYPE_IMAGE)
				return ETokenType._ERR_TOK;
			if(m_nTypeImage==TXT_TOKEN_TYPE_IMAGE)
				return ETokenType._TEXT_TOK;
			return ETokenType._NUL_TOK;                 // Define token as undefined
		}

		protected override int GetTypeImage()
		{
			return m_nTypeImage;
		}

		protected override int InitLocalData(int[] pStream,int nStartPos)
		{	
			// The type word decides the helper kind. EOF, error and text images map back in
			// GetEType, and anything else gives _NUL_TOK.
			m_nTypeImage = pStream[nStartPos];
            return 1;
        }
		#endregion
	};
	#endregion
}
