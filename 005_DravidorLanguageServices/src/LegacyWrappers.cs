/*
 * Adapts the universal tokenizer and method list to the managed package framework. ScannerImpl
 * tokenizes the line given to SetSource lazily and hands tokens out one at a time. MethodsImpl
 * serves an array of methods, plus call bracket information, to parameter help. SetSource must
 * precede scanning for each line, because it clears the cached token sequence that the next scan
 * call rebuilds.
 */
using System;
using System.Text;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio;
using System.Windows.Forms;
using Dravidor.LanguageServices;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;

namespace Dravidor.LanguageServices
{
	class ScannerImpl : Microsoft.VisualStudio.Package.IScanner, IDisposable
	{
		private System.Collections.Generic.IEnumerable<UniversalTokenInfo> _Tokens;
		private System.Collections.Generic.IEnumerator<UniversalTokenInfo> _TokenIterator;
		public readonly IUniversalTokenizer Tokenizer;
		internal readonly IVsTextLines Buffer;
		protected string _CurrentSourceLine;
		protected int _InitialLineOffset;
		private readonly ISourceFileBackend _Backend;


		public ScannerImpl(IVsTextLines buffer, IUniversalTokenizer tokenizer, ISourceFileBackend backend)
		{
			_Backend = backend;

			Buffer = buffer;
			Tokenizer = tokenizer;
		}

		/// <summary>
		/// The first call after SetSource tokenizes the whole line and passes state to the
		/// tokenizer by reference; later calls only advance the enumerator. Returns false when the
		/// tokenizer is missing, the tokenizer yields null, or the tokens run out.
		/// </summary>
		public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
		{
			if(tokenInfo == null)
				return false;
			var it = _TokenIterator;
			if(_Tokens == null || it == null)
			{
				if(Tokenizer == null)
					return false;

				_Tokens = Tokenizer.TokenizeLine(Buffer, _CurrentSourceLine, ref state, _Backend);
				if(_Tokens == null)
					return false;
				it = _TokenIterator = _Tokens.GetEnumerator();
			}
			if(_TokenIterator == null || !_TokenIterator.MoveNext())
				return false;
			WrapperConverters.Convert(_TokenIterator.Current, tokenInfo);
			return true;
		}

		/// <summary>
		/// Disposes the previous enumerator and sequence so that the next scan restarts on the new
		/// line.
		/// </summary>
		public void SetSource(string source, int offset)
		{
			_CurrentSourceLine = source;
			_InitialLineOffset = offset;
			if(_TokenIterator != null)
				_TokenIterator.Dispose();
			_TokenIterator = null;
			if(_Tokens is IDisposable)
				(_Tokens as IDisposable).Dispose();
			_Tokens = null;
		}

		

		#region IDisposable Members

		public void Dispose()
		{
			if(_TokenIterator != null)
				_TokenIterator.Dispose();
			_TokenIterator = null;
			if(_Tokens is IDisposable)
				(_Tokens as IDisposable).Dispose();
			_Tokens = null;
		}

		#endregion
	}

	class MethodsImpl : Methods
	{
		private UniversalMethod[] _Methods;
		public readonly int CurrentArg;
		public readonly ParseResult.BasicCallInfo CallInfo;

		/// <summary>
		/// A null array becomes an empty one, so GetCount returns zero instead of throwing.
		/// </summary>
		public MethodsImpl(UniversalMethod[] methods, int currentArg, ParseResult.BasicCallInfo callInfo)
		{
			CurrentArg = currentArg;
			CallInfo = callInfo;
			if(methods == null)
				_Methods = new UniversalMethod[0];
			else
				_Methods = methods;
		}

		/// <summary>
		/// A null character in the call info means no bracket was recorded, so the base class
		/// default is used.
		/// </summary>
		public override string OpenBracket
		{
			get
			{
				if(CallInfo.OpeningBracketType != '\0')
					return new string(CallInfo.OpeningBracketType, 1);
				return base.OpenBracket;
			}
		}
		public override string CloseBracket
		{
			get
			{
				if(CallInfo.ClosingBracketType != '\0')
					return new string(CallInfo.ClosingBracketType, 1);
				return base.CloseBracket;
			}
		}

		public override int GetCount()
		{
			return _Methods.Length;
		}

		public override string GetName(int index)
		{
			return _Methods[index].Name;
		}

		public override string GetDescription(int index)
		{
			return _Methods[index].Description;
		}

		public override string GetType(int index)
		{
			return _Methods[index].Type;
		}

		/// <summary>
		/// Indices are not range-checked, so callers must stay within GetCount and
		/// GetParameterCount.
		/// </summary>
		public override void GetParameterInfo(int index, int paramIndex, out string name, out string display, out string description)
		{
			UniversalMethod.Parameter p = _Methods[index].Parameters[paramIndex];
			name = p.Name;
			display = p.Display;
			description = p.Description;
		}

		/// <summary>
		/// A method with a null parameter array reports zero parameters.
		/// </summary>
		public override int GetParameterCount(int index)
		{
			if(_Methods[index].Parameters == null)
				return 0;
			return _Methods[index].Parameters.Length;
		}
	}
}
