/*
 * Exposes one stack frame of a debugged thread through the Visual Studio debugger interfaces,
 * answering requests by drawing on the frame object, the session and the session's controller.
 * BuildFrameInfo fills a FRAMEINFO from the frame and, when present, its native frame record.
 * ParseText turns text into FrameExpression objects by trying, in order, special commands,
 * remembered errors, replacement expressions and the frame's own expression factory.
 * EnumProperties returns either cached locals or register groups sorted by name patterns, and the
 * static formatters reshape register value text into per-element lists. ThreadContextManager keeps
 * a lock-guarded map from thread id to DebugThread, assigns threads to a named or default context,
 * and posts create and destroy events as threads appear, exit or drop out of the engine's thread
 * list.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using ObraVikExpressions;

/// <summary>
/// One object plays three roles: GetDebugProperty and GetExpressionContext both hand back this same
/// instance, and EnumChildren forwards to EnumProperties.
/// </summary>
internal class DebugStackFrame : ObraVik.ComHelperBase, IDebugExpressionContext2, IDebugProperty2, IDebugStackFrame2
{
  private DebugSession session;
  private DebugThread thread;
  /// <summary>
  /// Source of the address, level, names, locals and language that nearly every member here reads.
  /// </summary>
  private readonly ObraVikExtensibility.IStackFrame stackFrame;
  private int index;
  /// <summary>
  /// Built once per frame from the thread id and frame level, then handed to every FrameExpression
  /// this frame creates so they evaluate in the same place.
  /// </summary>
  private readonly FrameEvaluator evaluator;
  /// <summary>
  /// Filled by the first locals enumeration and returned as the same list on every later one, so
  /// locals are not re-read for the lifetime of this frame object.
  /// </summary>
  private List<FrameExpression> cachedLocals;
  /// <summary>
  /// Resolved lazily by PreprocessExpression from the document context; sourceLine stays 0 when the
  /// source range cannot be read.
  /// </summary>
  private string sourceFile;
  private int sourceLine;

  /// <summary>
  /// Yields null when the frame is not a NativeFrameHolder, which is why callers reach the record
  /// only through null-conditional access.
  /// </summary>
  private static NativeEngine.FrameRecord GetFrameRecord(ObraVikExtensibility.IStackFrame frame)
  {
    return (frame as NativeFrameHolder)?.Record;
  }

  public DebugStackFrame(DebugSession session, DebugThread thread, ObraVikExtensibility.IStackFrame frame, int index)
  {
    this.session = session;
    this.thread = thread;
    this.stackFrame = frame;
    this.index = index;
    this.evaluator = new FrameEvaluator(session, thread.ThreadId, frame.Level);
  }

  /// <summary>
  /// Used both with a null-conditional call and directly as the owner of the OnActivity callback
  /// passed to each register node.
  /// </summary>
  private ObraVik.GDBDebugEngine.RegisterGroupsWarning RegisterWarning
  {
    get
    {
      return this.thread.EngineState;
    }
  }

  internal EngineCore Engine
  {
    get
    {
      return this.session.GetController();
    }
  }

  private RegisterGroupNode CreateRegisterGroup(string name)
  {
    return new RegisterGroupNode(name, this);
  }

  /// <summary>
  /// Splits register value text into its elements, removing unnecessary fields and braces.
  /// <param name="s">String to process.</param>
  /// </summary>
  public static string[] SplitValueParts(string s)
  {
    // Any exception during parsing is caught and turned into a null result, the same result as
    // empty or unrecognised input.
    try
    {
      if (string.IsNullOrEmpty(s))
      {
        return null;
      }

      int result;
      // Plain hex text is cut into 16-digit pieces from the left. Example: "0x" plus 33 digits,
      // after the prefix is removed, gives pieces of 16, 16 and 1 digits; 16 or fewer digits come
      // back whole, prefix included.
      if (ValueFormatter.TryGetHexDigitCount(s, out result))
      {
        if (result <= 16)
          return new string[] { s };

        if (s.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
          s = s.Substring("0x".Length);

        // Ceiling of length over 16 sizes the array so a short final piece still has a slot.
        var splitted = new string[(int) Math.Ceiling((float) s.Length / 16d)];
        int idx = 0;
        for (int i = 0; i < s.Length; i += 16)
        {
          splitted[idx] = s.Substring(i, Math.Min(16, s.Length - i));
          ++idx;
        }

        return splitted;
      }

      // Structured text is read from the "u64 = " field. Example: "{u32 = {1, 2, 3, 4}, u64 =
      // {0x1, 0x2}}" yields ["0x1", "0x2"], while "u64 = 0x5, ..." yields ["0x5"].
      const string prefix = "u64 = ";
      int idxValByte = s.IndexOf(prefix);
      if (idxValByte < 0)
        return null;

      idxValByte += prefix.Length;

      int startAuxArray = s.IndexOf("{", idxValByte);
      // A value with no following comma (u64 as the last field) counts as invalid, so parsing
      // needs at least one later field.
      int endValByte = s.IndexOf(",", idxValByte);

      // Invalid data?
      if (endValByte < 0)
        return null;

      // Single value, not an array?
      if (startAuxArray < 0 || endValByte < startAuxArray)
        return new string[] {s.Substring(idxValByte, endValByte - idxValByte)};

      // An opening brace found after the comma belongs to some later field, so only a brace before
      // the first comma marks the u64 value itself as an array.
      int endAuxArray = s.IndexOf("}", startAuxArray);
      if (endAuxArray < 0)
        return null;

      // Both ", " and "," are separators, and empty entries are dropped, so "{0x1,0x2}" and "{0x1,
      // 0x2}" split the same way.
      return s.Substring(startAuxArray + 1, endAuxArray - startAuxArray - 1).Split(new string[] {", ", ","},
        StringSplitOptions.RemoveEmptyEntries);
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// Concatenates array elements with curly parentheses.
  /// </summary>
  public static string JoinBraced(List<string> s)
  {
    // Null or empty gives "", a single element is returned bare with no braces, and two or more
    // become "{a, b}".
    if (s == null || s.Count < 1)
    {
      return "";
    }
    else if (s.Count == 1)
    {
      return s[0];
    }
    else
    {
      return "{" + string.Join(", ", s.ToArray()) + "}";
    }
  }

  public static string FormatElements(string s)
  {
    int result;
    // Values of 8 hex digits or fewer are shown as one single-precision value. Longer ones are
    // split into 16-digit parts, each passed to FormatAsDouble, so 32 digits give "{x, y}".
    // Unparseable input comes back unchanged.
    if (ValueFormatter.TryGetHexDigitCount(s, out result))
      if (result <= 8)
    {
      return ValueFormatter.FormatAsSingle(s);
    }

    string[] split = SplitValueParts(s);
    if (split == null || split.Length < 1)
    {
      return s;
    }

    List<string> processed = new List<string>();
    foreach (string str in split)
    {
      processed.Add(ValueFormatter.FormatAsDouble(str));
    }

    return JoinBraced(processed);
  }

  /// <summary>
  /// Works like FormatElements, except each 16-digit part can expand into several entries through
  /// FormatAsSingles, which are all collected into one braced list.
  /// </summary>
  public static string FormatElementsWide(string s)
  {
    int result;
    if (ValueFormatter.TryGetHexDigitCount(s, out result))
      if (result <= 8)
    {
      return ValueFormatter.FormatAsSingle(s);
    }

    string[] split = SplitValueParts(s);
    if (split == null || split.Length < 1)
    {
      return s;
    }

    List<string> processed = new List<string>();
    foreach (string str in split)
    {
      processed.AddRange(ValueFormatter.FormatAsSingles(str));
    }

    return JoinBraced(processed);
  }

  /// <summary>
  /// Has no short-value shortcut. Every part, even a lone one, goes through FormatAsUInt64, and
  /// input that cannot be split is returned as given.
  /// </summary>
  public static string FormatElementsText(string s)
  {
    string[] split = SplitValueParts(s);
    if (split == null || split.Length < 1)
    {
      return s;
    }

    List<string> processed = new List<string>();
    foreach (string str in split)
    {
      processed.Add(ValueFormatter.FormatAsUInt64(str));
    }

    return JoinBraced(processed);
  }

  #region IDebugStackFrame2 Members

  /// <summary>
  /// Builds the frame information for the requested fields.
  /// </summary>
  public Microsoft.VisualStudio.Debugger.Interop.FRAMEINFO BuildFrameInfo(enum_FRAMEINFO_FLAGS flags, int fieldRadix)
  {
    // Each field is filled only when its flag is requested, and its bit is then added to
    // m_dwValidFields so the caller knows which members hold data.
    FRAMEINFO result = default( Microsoft.VisualStudio.Debugger.Interop.FRAMEINFO );

    if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_FRAME))
    {
      result.m_pFrame = this;
      result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FRAME;
    }

    ObraVikExtensibility.IStackFrame del = this.stackFrame;
    NativeEngine.FrameRecord frame = DebugStackFrame.GetFrameRecord( del);
    if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME))
    {
      // Without a function name, module plus offset is preferred. Example: address 0x401234 in a
      // module loaded at 0x400000 gives "name + 0x1234". Otherwise the formatted address is used,
      // followed by " (in module)" when a module name is known.
      if (del.FunctionName == null)
      {
        if (frame?.Module != null && frame.Module.LoadAddress != 0)
        {
          var offset = frame.Address - frame.Module.LoadAddress;
          result.m_bstrFuncName = string.Format("{0} + 0x{1:x}", frame.Module.ModuleName, offset);
        }
        else if (del.ModuleName != null)
        {
          result.m_bstrFuncName = session.FormatAddress(del.Address, 0) + string.Format(" (in {0})", del.ModuleName);
        }
        else
        {
          result.m_bstrFuncName = session.FormatAddress(del.Address, 0);
        }
      }
      else
      {
        string funcName;
        // With the module flag, the file-name part of the module path is prefixed. Example:
        // "/lib/libc.so.6" and "printf" give "libc.so.6!printf". A name that already contains "!"
        // is left as it is.
        if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_MODULE) && del.ModuleName != null)
        {
          if (del.FunctionName.Contains("!"))
          {
            funcName = string.Format("{0}", del.FunctionName);
          }
          else
          {
            funcName = string.Format("{0}!{1}", System.IO.Path.GetFileName(del.ModuleName), del.FunctionName);
          }
        }
        else
        {
          funcName = del.FunctionName;
        }

        // An argument list is appended whenever the native record carries arguments. With both
        // flags it reads "(a = 1, b = 2)", with names only "(a, b)", and with values only "(1,
        // 2)".
        if (frame?.Arguments != null)
        {
          System.Text.StringBuilder arguments = new System.Text.StringBuilder();
          arguments.Append("(");
          for (int i = 0; i < frame.Arguments.Count; i++)
          {
            if (i != 0)
            {
              arguments.Append(", ");
            }

            if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_NAMES))
            {
              arguments.Append(frame.Arguments[i].Name);
              if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_VALUES))
              {
                arguments.Append(" = ");
              }
            }

            if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_VALUES))
            {
              arguments.Append(frame.Arguments[i].Value);
            }
          }

          arguments.Append(")");
          funcName = funcName + arguments.ToString();
        }

        result.m_bstrFuncName = funcName;
      }

      result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
    }

    if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_LANGUAGE))
    {
      Guid lang = Guid.Empty;
      GetLanguageInfo( ref result.m_bstrLanguage, ref lang);
      // The language field is reported valid only when the frame supplied a language name.
      if (result.m_bstrLanguage != null)
        result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
    }

    if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO))
    {
      // Debug info is inferred only from whether the frame's file key is null; the line number is
      // not consulted.
      result.m_fHasDebugInfo = del.FileAndLine.Key == null ? 0 : 1;
      result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
    }

    if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_MODULE))
    {
      result.m_bstrModule = del.ModuleName;
      result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_MODULE;
    }

    // A module object can be given only for frames backed by a native record that has a module.
    if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP) && frame?.Module != null)
    {
      result.m_pModule = this.thread.Engine.GetOrCreateValueWrapper(frame.Module);
      result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP;
    }

    // Only pseudo frames report flags, and then as the value 1; ordinary frames leave FIF_FLAGS
    // out of the valid fields.
    if (0 != (flags & enum_FRAMEINFO_FLAGS.FIF_FLAGS) && del.IsPseudoFrame)
    {
      result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FLAGS;
      result.m_dwFlags = 1;
    }

    return result;
  }

  private string PreprocessExpression(string expression)
  {
    // Without a language service this returns null, which ParseText treats as a preprocessing
    // failure or as no alternative text.
    CppEngine2 languageService = ObraVikAddIn.GetLanguageService();
    if (languageService == null)
      return null;

    // The file and line are looked up once and then reused. If the document context yields no file
    // name, the lookup is attempted again on the next call.
    if (this.sourceFile == null)
    {
      IDebugDocumentContext2 docCtx;
      GetDocumentContext(out docCtx);
      if (docCtx != null)
      {
        docCtx.GetName(enum_GETNAME_TYPE.GN_FILENAME, out this.sourceFile);
        Microsoft.VisualStudio.Debugger.Interop.TEXT_POSITION[] start = new Microsoft.VisualStudio.Debugger.Interop.TEXT_POSITION[1];
        Microsoft.VisualStudio.Debugger.Interop.TEXT_POSITION[] end = new Microsoft.VisualStudio.Debugger.Interop.TEXT_POSITION[1];
        // A return of 0 (S_OK) is required before the start line is trusted.
        if (docCtx.GetSourceRange(start, end) == 0)
          this.sourceLine = (int) start[0].dwLine;
      }
    }

    return languageService.PreprocessExpression(expression, this.sourceFile, this.sourceLine);
  }
  
  public int ParseText(string pszCode,  enum_PARSEFLAGS dwFlags, uint nRadix, out IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
  {
    // Special commands are checked before any normal parsing. This one reloads expression filters
    // and reports "Reloaded N .natvis files", where N is 0 when the session or its filter set is
    // null.
    if (pszCode == ".natvisreload")
    {
      pbstrError = null;
      pichError = 0;
      System.Nullable<int> reloadedCount = session?.ExpressionFilters?.Reload();
      int updated = reloadedCount ?? 0;
      var text = "Reloaded " + updated + " .natvis files";
      ppExpr = new FrameExpression(session, null, new VirtualExpressionNode(pszCode, text, null), evaluator);
      return 0;
    }

    // Text after the "$PREPROCESS:" prefix is run through PreprocessExpression, and the result is
    // returned as a fixed-text expression.
    if (pszCode?.StartsWith("$PREPROCESS:") == true)
    {
      try
      {
        pbstrError = null;
        pichError = 0;

        var preprocessed = this.PreprocessExpression(pszCode.Substring("$PREPROCESS:".Length));
        if (preprocessed == null)
          throw new Exception("Failed to preprocess expression");

        ppExpr = new FrameExpression(session, null, new VirtualExpressionNode(pszCode, preprocessed, null), evaluator);
        return 0;
      }
      catch (Exception ex)
      {
        pbstrError = ex.Message;
        // On failure pichError holds the message length, not an error position, and the E_FAIL
        // HRESULT is returned.
        pichError = (uint) pbstrError.Length;
        ppExpr = null;
        return -2147467259;
      }
    }

    // Answers with "level:threadId", for example "2:17" for frame level 2 on thread 17.
    if (pszCode == "$FRAMEANDTHREAD")
    {
      ppExpr = new FrameExpression(session, null,
        new VirtualExpressionNode(pszCode, string.Format("{0}:{1}", this.stackFrame.Level, this.thread.ThreadId), null), evaluator);
      pbstrError = null;
      pichError = 0;
      return 0;
    }

    // An error remembered for the same text, frame level and thread is returned at once with
    // S_FALSE, without evaluating again.
    if (session.GetController().ExpressionErrors.TryGetError( pszCode,  stackFrame.Level,  thread.ThreadId, out pbstrError))
    {
      pichError = pbstrError != null ? (uint) pbstrError.Length : 0;
      ppExpr = null;
      return 1;
    }

    // Names the controller recognises as registers get a "$" prefix, for example "rax" becomes
    // "$rax", before lookup.
    if (session.GetController().IsRegisterName( pszCode))
    {
      pszCode = pszCode.Insert(0,  "$");
    }

    // A session replacement takes priority and needs no error reporting; only without one does the
    // frame build the expression.
    IExpression expr = session.FindReplacementExpression( pszCode);
    if (expr == null)
    {
      expr = this.stackFrame.CreateExpressionObject( pszCode, null,  out pbstrError) as IExpression;
      if (expr == null)
      {
        // On failure, a preprocessed form is tried with the original text passed along. Exceptions
        // from this attempt are swallowed, so the first error message stays in pbstrError.
        try
        {
          string bestExpr = PreprocessExpression( pszCode);
          if (bestExpr != null && bestExpr != pszCode)
          {
            expr = this.stackFrame.CreateExpressionObject( bestExpr, pszCode,  out pbstrError) as IExpression;
          }
        }
        catch
        {
        }
      }

      pichError = pbstrError != null ? (uint) pbstrError.Length : 0;
      if (expr == null)
      {
        // Only failures with a non-empty message are remembered, so failures without a message are
        // evaluated again next time.
        if (!string.IsNullOrEmpty(pbstrError))
          session.GetController().ExpressionErrors.Remember( pszCode, stackFrame.Level, thread.ThreadId, pbstrError);
        ppExpr = null;
        return 1;
      }
    }
    else
    {
      pichError = 0;
      pbstrError = null;
    }

    ppExpr = new FrameExpression(session, null, expr, evaluator);
    return 0;
  }

  public int EnumProperties(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, ref Guid guidFilter, uint dwTimeout, out uint pcelt, out IEnumDebugPropertyInfo2 ppEnum)
  {
    var result = new List<FrameExpression>();
    // Four filter GUIDs all mean locals, two mean registers, and any other filter returns
    // E_NOTIMPL.
    var localOrFunctionArg = guidFilter == DebugInterfaceIds.LocalsGuid || guidFilter == DebugInterfaceIds.LocalsAltGuid || guidFilter == DebugInterfaceIds.LocalsExtGuid || guidFilter == DebugInterfaceIds.LocalsThirdGuid;
    if (localOrFunctionArg)
    { 
      if (cachedLocals != null)
      {
        result = cachedLocals;
      }
      else
      {
        // A null locals list returns E_FAIL without caching anything, so the next call asks the
        // frame again.
        IEnumerable li = this.stackFrame.GetLocals();
        if (li == null)
        {
          pcelt = 0;
          ppEnum = null;
          return VSConstants.E_FAIL;
        }

        foreach (IExpression expr in li)
        {
          result.Add( new FrameExpression( session, null, expr, evaluator));
        }

        cachedLocals = result;
      }
    }
    else if (guidFilter == DebugInterfaceIds.RegisterGroupGuid || guidFilter == DebugInterfaceIds.RegisterSetGuid)
    {
      // Frames at level -1 get no register query and fail at once.
      if (stackFrame.Level == -1)
      {
        pcelt = 0;
        ppEnum = null;
        return VSConstants.E_FAIL;
      }

      List<KeyValuePair<string, string>> registers = session.GetController().GetRegisters(this.thread.ThreadId, this.stackFrame.Level, (int) nRadix);

      // Activity is marked before the null check, so a failed register read still counts as
      // activity.
      RegisterWarning?.MarkActivity();
      if (registers == null)
      {
        pcelt = 0;
        ppEnum = null;
        return VSConstants.E_FAIL;
      }

      // cpuRegisters receives every register and serves only as the fallback group. The x86 and
      // ARM CPU groups share its "CPU" name, but at most one of the three appears in the result.
      RegisterGroupNode cpuRegisters = this.CreateRegisterGroup("CPU");
      RegisterGroupNode generalRegisters = this.CreateRegisterGroup("CPU");
      RegisterGroupNode segmentRegs = this.CreateRegisterGroup("CPU Segments");
      RegisterGroupNode floatRegisters = this.CreateRegisterGroup("FP");
      RegisterGroupNode mmxRegs = this.CreateRegisterGroup("MMX");
      RegisterGroupNode sse = this.CreateRegisterGroup("XMM");
      RegisterGroupNode controlRegs = this.CreateRegisterGroup("Control Registers");
      RegisterGroupNode debugRegs = this.CreateRegisterGroup("Debug Registers");
      RegisterGroupNode protectedRegs = this.CreateRegisterGroup("Protected Mode Registers");
      RegisterGroupNode otherRegs = this.CreateRegisterGroup("Other Registers");
      RegisterGroupNode cpuArmRegisters = this.CreateRegisterGroup("CPU");
      RegisterGroupNode nrawRegisters = this.CreateRegisterGroup("NEON (Raw)");
      RegisterGroupNode nrawRegistersDouble = this.CreateRegisterGroup("NEON (64-Bit Floating Point)");
      RegisterGroupNode nrawRegistersFloat = this.CreateRegisterGroup("NEON (32-Bit Floating Point)");
      RegisterGroupNode nrawRegistersInt = this.CreateRegisterGroup("NEON (64-Bit Unsigned Integers)");

      foreach (KeyValuePair<string, string> reg in registers)
      {
        // Each register is added to the fallback group first and then to exactly one classified
        // group; registers with empty names go only into the fallback.
        cpuRegisters.AddRegister(reg.Key, reg.Value, this.RegisterWarning.OnActivity);

        RegisterGroupNode container = otherRegs;
        var op = reg.Key;
        if (!string.IsNullOrEmpty(op))
        {
          if (session.GetController().GetArchitecture() == NativeEngine.TargetArchitecture.arm)
          {
            // ARM names starting with r, sp, lr or pc, plus the status names listed, go to CPU.
            // Other names starting with s, q or d go to NEON raw, and anything else falls to
            // Other.
            if (op[0] == 'r' || (op[0] == 's' && op[1] == 'p') || (op[0] == 'l' && op[1] == 'r') || (op[0] == 'p' && op[1] == 'c') || op == "cpsr" || op == "apsr" || op == "fpscr" || op == "fps")
            {
              container = cpuArmRegisters;
            }
            else if (op[0] == 's' || op[0] == 'q' || op[0] == 'd')
            {
              container = nrawRegisters;
            }
          }
          else
          {
            // x86 tests run in order, so earlier patterns win. Three-letter e/r names ending in x,
            // i or p (eax, rsp, rip) are general. Two-letter names ending in s (cs, fs) are
            // segments, which keeps "fs" away from the later float test.
            if (op.Length == 3 && (op[0] == 'e' || op[0] == 'r') && (op[2] == 'x' || op[2] == 'i' || op[2] == 'p'))
            {
              container = generalRegisters;
            }
            else if (op.Length == 3 && op[1] == 'f' && op[2] == 'l')
            {
              container = generalRegisters;
            }
            else if (op.Length == 2 && op[1] == 's')
            {
              container = segmentRegs;
            }
            else if (op.Length == 2 && op[0] == 't' && op[1] == 'r')
            {
              container = protectedRegs;
            }
            else if (op.Length == 3 && op[0] == 'm' && op[1] == 'm')
            {
              container = mmxRegs;
            }
            else if (op.Length == 4 && op[0] == 'x' && op[1] == 'm' && op[2] == 'm')
            {
              container = sse;
            }
            else if (op.Length == 3 && op[0] == 'c' && op[1] == 'r')
            {
              container = controlRegs;
            }
            else if (op.Length == 3 && op[0] == 'd' && op[1] == 'r')
            {
              container = debugRegs;
            }
            else if (op.Length == 4 && op[1] == 'd' && op[2] == 't')
            {
              container = protectedRegs;
            }
            else if (op[0] == 'f' || ( op.Length == 3 && op[0] == 's' && op[1] == 't'))
            {
              container = floatRegisters;
            }
            else if (op == "mxcsr")
            {
              container = mmxRegs;
            }
          }

          container.AddRegister(reg.Key, reg.Value, this.RegisterWarning.OnActivity);

          if (container == nrawRegisters)
          {
            // Duplicate registers for easier viewing of FP and integer auxiliary values
            nrawRegistersDouble.AddRegister(reg.Key, FormatElements( reg.Value), this.RegisterWarning.OnActivity);
            nrawRegistersFloat.AddRegister(reg.Key, FormatElementsWide( reg.Value), this.RegisterWarning.OnActivity);
            nrawRegistersInt.AddRegister(reg.Key, FormatElementsText( reg.Value), this.RegisterWarning.OnActivity);
          }
        }
      }

      // The layout is chosen by content: x86 groups if any general register matched, otherwise ARM
      // groups, otherwise the single group holding everything. Array order is display order, and
      // empty groups are skipped.
      if (generalRegisters.Count > 0)
      {
        // Groups of 'standard' x86 architectures
        foreach (RegisterGroupNode regg in new RegisterGroupNode[]
        {
          generalRegisters, segmentRegs, floatRegisters, mmxRegs, sse, controlRegs, debugRegs, protectedRegs,
          otherRegs
        })
        {
          if (regg.Count > 0)
          {
            result.Add( new FrameExpression( session, null, regg, evaluator));
          }
        }
      }
      else if (cpuArmRegisters.Count > 0)
      {
        // Groups of arm architectures
        foreach (RegisterGroupNode regg in new RegisterGroupNode[] {cpuArmRegisters, nrawRegistersInt, nrawRegistersFloat, nrawRegistersDouble, nrawRegisters, otherRegs})
        {
          if (regg.Count > 0)
          {
            result.Add( new FrameExpression( session, null, regg, evaluator));
          }
        }
      }
      else
      {
        // Fallback
        result.Add( new FrameExpression( session, null, cpuRegisters, evaluator));
      }
    }
    else
    {
      pcelt = 0;
      ppEnum = null;
      return VSConstants.E_NOTIMPL;
    }

    // The count matches the list given to the enumerator, whether it comes from the locals cache
    // or from fresh register groups.
    pcelt = (uint) result.Count;
    ppEnum = FrameExpression.CreateEnumerator( result,  dwFields,  nRadix);
    return VSConstants.S_OK;
  }

  public int GetCodeContext(out IDebugCodeContext2 ppCodeCxt)
  {
    // Pseudo frames have no code context and fail here, although GetDocumentContext still builds
    // one for them.
    if (stackFrame.IsPseudoFrame)
    {
      ppCodeCxt = null;
      return VSConstants.E_FAIL;
    }

    ppCodeCxt = new CodeContext(session, this.stackFrame.Address, this.stackFrame, null, null);
    return VSConstants.S_OK;
  }

  public int GetDebugProperty(out IDebugProperty2 ppDebugProp)
  {
    ppDebugProp = this;
    return VSConstants.S_OK;
  }

  public int GetDocumentContext(out IDebugDocumentContext2 ppCxt)
  {
    ppCxt = new CodeContext(session, this.stackFrame.Address, this.stackFrame, null, null);
    return VSConstants.S_OK;
  }

  public int GetExpressionContext(out IDebugExpressionContext2 ppExprCxt)
  {
    ppExprCxt = this;
    return VSConstants.S_OK;
  }

  public int GetInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, FRAMEINFO[] pFrameInfo)
  {
    pFrameInfo[0] = BuildFrameInfo(dwFieldSpec, (int) nRadix);
    return VSConstants.S_OK;
  }

  public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
  {
    KeyValuePair<string, Guid> langKvp = this.stackFrame.GetLanguageNameAndGUID();
    pbstrLanguage = langKvp.Key;
    pguidLanguage = langKvp.Value;
    return 0;
  }

  public int GetName(out string pbstrName)
  {
    if (this.stackFrame.FunctionName != null)
    {
      pbstrName = this.stackFrame.FunctionName;
    }
    else
    {
      pbstrName = session.FormatAddress(this.stackFrame.Address, 0);
    }
  
    return 0;
  }

  public int GetPhysicalStackRange(out ulong addrMin, out ulong addrMax)
  {
    // Both bounds are set to the frame's address, so the reported range has zero width.
    addrMin = addrMax = this.stackFrame.Address;
    return VSConstants.S_OK;
  }    
  #endregion

  #region IDebugExpressionContext2 Members

  public int GetThread(out IDebugThread2 ppThread)
  {
    ppThread = this.thread;
    return 0;
  }

  #endregion

  #region IDebugProperty2 Members

  public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
  {
    uint count;
    // The count is discarded, and the attribute and name filters play no part in the result.
    return EnumProperties(dwFields, dwRadix, ref guidFilter, dwTimeout, out count, out ppEnum);
  }

  public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
  {
    ppDerivedMost = null;
    return VSConstants.E_NOTIMPL;
  }

  public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
  {
    pExtendedInfo = null;
    return VSConstants.E_NOTIMPL;
  }
  
  public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
  {
    ppMemoryBytes = new MemoryBytesReader(this.session);
    return VSConstants.S_OK;
  }

  public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
  {
    ppMemory = null;
    return VSConstants.E_NOTIMPL;
  }

  public int GetParent(out IDebugProperty2 ppParent)
  {
    ppParent = null;
    return VSConstants.E_NOTIMPL;
  }

  public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, uint dwTimeout,
    IDebugReference2[] rgpArgs, uint dwArgCount,
    DEBUG_PROPERTY_INFO[] pPropertyInfo)
  {
    // Only the type field is ever filled, always as "Stack frame"; other requested fields stay
    // unset and unmarked.
    if (0 != (dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE))
    {
      pPropertyInfo[0].bstrType = "Stack frame";
      pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
    }

    return VSConstants.S_OK;
  }

  public int GetReference(out IDebugReference2 rReference)
  {
    rReference = null;
    return VSConstants.E_NOTIMPL;
  }

  public int GetSize(out uint pSize)
  {
    pSize = 0;
    return VSConstants.E_NOTIMPL;
  }

  public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
  {
    return VSConstants.E_NOTIMPL;
  }

  public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
  {
    return VSConstants.E_NOTIMPL;
  }

  #endregion

  public byte[] ReadMemory(ulong address, int size)
  {
    uint code;
    // Any nonzero status code is reported as null, with no partial data returned.
    byte[] ready = session.GetController().ReadMemory( address,  size, out code);
    if (code != 0)
    {
      return null;
    }

    return ready;
  }

  public void WriteMemory(ulong address, byte[] data)
  {
    session.GetController().WriteMemoryBytes( address, data, data.Length);
  }

  public ObraVikExpressions.ExpressionValue EvaluateInFrame(string expression, string format)
  {
    // The expression is evaluated in this frame's thread and level; a null result from the
    // controller is passed on as null.
    string typeName = session.GetController().EvaluateExpression( expression, this.thread.ThreadId, this.stackFrame.Level, true);
    if (typeName == null)
    {
      return null;
    }

    if ((ChecksumHost.CheckState.GetValues()[14] * 1581 + ChecksumHost.CheckState.GetValues()[86] * 8736 + ChecksumHost.CheckState.GetValues()[10] * 7356 + ChecksumHost.CheckState.GetValues()[95] * 6840 + ChecksumHost.CheckState.GetValues()[37] * 3737 + ChecksumHost.CheckState.GetValues()[29] * 3302 & 255) != 94
        && (ProtocolHooks.ChecksumTable.GetValues()[96] * 8088 + ProtocolHooks.ChecksumTable.GetValues()[20] * 8736 + ProtocolHooks.ChecksumTable.GetValues()[24] * 7896 + ProtocolHooks.ChecksumTable.GetValues()[7] * 4015 + ProtocolHooks.ChecksumTable.GetValues()[90] * 2870 + ProtocolHooks.ChecksumTable.GetValues()[87] * 2723 + ProtocolHooks.ChecksumTable.GetValues()[54] * 5399 & 255) != 24)
    {
      int period = (int) (((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
      byte[] check = ChecksumSource.GetTable(period);
      if ((check[126] * 4133 + check[92] * 7293 + check[61] * 7829 + check[58] * 7435 + check[53] * 8927 + check[47] * 1901 + check[89] * 3909 + check[31] * 726 & 255) != (4895197 + 39434174 * period & 255))
      {
        ((DebugProcess) session.GetController()).KillGdb();
        char[] message = new char[33];
        message[18] = 'a';
        message[13] = 'B';
        message[23] = 's';
        message[11] = 'G';
        message[22] = 'a';
        message[14] = ' ';
        message[29] = 'r';
        message[4] = ' ';
        message[2] = 'u';
        message[6] = 'i';
        message[28] = 'i';
        message[0] = 'Y';
        message[30] = 'e';
        message[9] = 'a';
        message[10] = 'l';
        message[12] = 'D';
        message[31] = 'd';
        message[19] = 'l';
        message[24] = ' ';
        message[17] = 'i';
        message[16] = 'r';
        message[5] = 'V';
        message[27] = 'p';
        message[15] = 't';
        message[26] = 'x';
        message[8] = 'u';
        message[21] = 'h';
        message[20] = ' ';
        message[1] = 'o';
        message[7] = 's';
        message[32] = '!';
        message[25] = 'e';
        message[3] = 'r';
        System.Windows.Forms.MessageBox.Show(new string(message), "ObraVik", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        throw new NotSupportedException();
      }
    }

    // The format text is parsed against the controller's current status, and the raw result is
    // parsed using the target's address size.
    m5.a pointerFormat = session.ValueFormats.Parse(format, session.GetController().GetStatus());
    return ExpressionValueNode.Parse(typeName, pointerFormat, session.GetController().GetStatus().AddressSize);
  }

  public ObraVikExpressions.ExpressionValue EvaluateMember(IExpression expression, string member, string format)
  {
    // Only ExpressionValueNode parents can be evaluated, through their evaluator-facing full name;
    // other expressions give null.
    ExpressionValueNode def = expression as ExpressionValueNode;
    if (def == null)
      return null;

    string typeName = this.session.GetController().EvaluateMember( def.FullNameForEvaluator, member);
    if (typeName == null)
      return null;

    m5.a pointerFormat = this.session.ValueFormats.Parse(format, this.session.GetController().GetStatus());
    return ExpressionValueNode.Parse(typeName, pointerFormat, this.session.GetController().GetStatus().AddressSize);
  }

  public IExpression CreateExpression(string expr, bool evaluate = false)
  {
    // Mirrors ParseText's first step: a session replacement is returned as is, with no variable
    // created and no filters applied.
    IExpression replacement = this.session.FindReplacementExpression(expr);
    if ((replacement != null))
    {
      return replacement;
    }

    string errmsg;
    // The controller's error message is discarded, so callers see only a null result on failure.
    var expression = session.GetController().CreateVariable(expr,  this.thread.ThreadId, stackFrame.Level, out errmsg, null);
    if (expression == null)
    {
      return null;
    }

    IExpression var = new ExpressionValueNode( this.session,  expression, false,  expr, null);

    // Filters are applied only on request, and they may return a different expression object from
    // the one built.
    if (evaluate)
    {
      var = this.session.ExpressionFilters.Apply( var, this.evaluator);
    }

    return var;
  }

  public int ThreadId
  {
    get
    {
      return this.thread.ThreadId;
    }
  }

  public int Level
  {
    get
    {
      return this.stackFrame.Level;
    }
  }

  /// <summary>
  /// Filter GUIDs compared in EnumProperties to choose between locals and registers.
  /// </summary>
  private static class DebugInterfaceIds
  {
    public static Guid RegisterGroupGuid = new Guid("223ae797-bd09-4f28-8241-2763bdc5f713"),
      LocalsGuid = new Guid("b200f725-e725-4c53-b36a-1ec27aef12ef"),
      LocalsAltGuid = new Guid("196db21f-5f22-45a9-b5a3-32cddb30db06"),
      ExpressionContextGuid = new Guid("804bccea-0475-4ae7-8a46-1862688ab863"),
      LocalsExtGuid = new Guid("e74721bb-10c0-40f5-807f-920d37f95419"),
      LocalsThirdGuid = new Guid("939729a8-4cb0-4647-9831-7ff465240d5f"),
      RegisterSetGuid = new Guid("38fc3258-d4d8-401e-a638-779a0145e906");
  }
}

internal partial class ThreadContextManager
{
  /// <summary>
  /// Guards threads, the named-context map t and the default context n; every access to them here
  /// happens under this lock.
  /// </summary>
  private object syncRoot;
  private DebugSessionBase n;
  private Dictionary<string, DebugSessionBase> t;
  private Dictionary<int, DebugThread> threads;
  private readonly EngineCore engineCore;
  private readonly ObraVik.GDBDebugEngine engine;

  public DebugSessionBase DefaultContext
  {
    get
    {
      return this.n;
    }
  }

  /// <summary>
  /// Fields are set before GetOrCreate runs, because it needs the default context to create thread
  /// 1 and post its create event.
  /// </summary>
  public ThreadContextManager(ObraVik.GDBDebugEngine engine, EngineCore engineCore, DebugSessionBase defaultContext)
  {
    this.syncRoot = new object();
    this.threads = new Dictionary<int, DebugThread>();
    this.t = new Dictionary<string, DebugSessionBase>();
    this.n = defaultContext;
    this.engineCore = engineCore;
    this.engine = engine;
    ((DebugProcess) engineCore).AddThreadCreatedHandler(new el1(OnThreadCreated));
    ((DebugProcess) engineCore).AddThreadExitedHandler(new el1(OnThreadExited));
    GetOrCreate(1, true);
  }

  /// <summary>
  /// The context is looked up by name and falls back to the default one. A thread already recorded
  /// under the same context is left alone, while an entry under a different context is replaced.
  /// </summary>
  private void OnThreadCreated(DebugProcess process, int threadId, string contextName)
  {
    DebugThread debugThread;
    lock (this.syncRoot)
    {
      DebugSessionBase program;
      if (contextName == null || !this.t.TryGetValue(contextName, out program))
      {
        program = this.n;
      }

      DebugThread current;
      if (this.threads.TryGetValue(threadId, out current) && current.Program == program)
      {
        return;
      }

      // With no named match and no default context, the thread is not recorded at all.
      if (program == null)
      {
        return;
      }

      this.threads[threadId] = debugThread = new DebugThread(this.engine, threadId, program);
    }

    // Registration happens after the lock is released, so the create event is posted without
    // syncRoot held.
    if (debugThread != null)
    {
      this.RegisterThread(debugThread);
    }
  }

  /// <summary>
  /// Subscribes to name resolution so that a resolved thread name triggers a full refresh against
  /// the engine's thread list.
  /// </summary>
  private void RegisterThread(DebugThread thread)
  {
    thread.NameResolved += this.OnNameResolved;
    this.engine.PostEvent(new ThreadCreateEvent(thread), false);
  }

  private void OnNameResolved(DebugThread thread)
  {
    this.RefreshThreads();
  }

  /// <summary>
  /// Unknown thread ids are ignored; known ones are removed under the lock, and their destroy event
  /// is posted afterwards.
  /// </summary>
  private void OnThreadExited(DebugProcess process, int threadId, string contextName)
  {
    DebugThread debugThread;
    lock (this.syncRoot)
    {
      if (!this.threads.TryGetValue(threadId, out debugThread))
      {
        return;
      }

      this.threads.Remove(threadId);
    }

    if (debugThread != null)
    {
      this.engine.PostEvent(new ThreadDestroyEvent(debugThread, 0), false);
    }
  }

  /// <summary>
  /// Null names are ignored, and reusing a name overwrites the earlier context.
  /// </summary>
  public void AddNamedContext(string name, DebugSessionBase context)
  {
    lock (this.syncRoot)
    {
      if (name != null)
      {
        this.t[name] = context;
      }
    }
  }

  public void RemoveNamedContext(string name)
  {
    lock (this.syncRoot)
    {
      if (name != null)
      {
        this.t.Remove(name);
      }
    }
  }

  /// <summary>
  /// A thread is created only when asked to and when a default context exists, so otherwise the
  /// result is null. Unlike OnThreadCreated, registration runs while the lock is still held.
  /// </summary>
  public DebugThread GetOrCreate(int threadId, bool addIfNeeded)
  {
    lock (this.syncRoot)
    {
      DebugThread result;
      var added = false;
      if (!this.threads.TryGetValue(threadId, out result))
      {
        if (addIfNeeded && this.n != null)
        {
          this.threads[threadId] = result = new DebugThread(this.engine, threadId, this.n);
          added = true;
        }
      }

      if (result != null && added)
        this.RegisterThread( result);

      return result;
    }
  }

  /// <summary>
  /// Returns all named contexts plus the default one if it is not already among them, then clears
  /// both. The thread map is left untouched.
  /// </summary>
  public List<DebugSessionBase> TakeAllContexts()
  {
    lock (this.syncRoot)
    {
      var other = new List<DebugSessionBase>();
      foreach (var it in this.t.Values)
      {
        other.Add(it);
      }

      if (this.n != null && !other.Contains(this.n))
        other.Add(this.n);
      this.n = null;
      this.t.Clear();
      return other;
    }
  }

  public void RemoveContext(DebugSessionBase context, out bool isEmpty)
  {
    lock (this.syncRoot)
    {
      // Removes only the first name bound to the context. The break also ends the loop before the
      // dictionary, just changed, is enumerated again.
      foreach (var kvp in this.t)
        if (kvp.Value == context)
        {
          this.t.Remove(kvp.Key);
          break;
        }

      if (this.n == context)
        this.n = null;
      // isEmpty is true only when neither a default nor any named context remains.
      isEmpty = this.n == null && this.t.Count == 0;
    }
  }

  /// <summary>
  /// New delegate instances for the same methods registered in the constructor are passed for
  /// removal.
  /// </summary>
  public void Unsubscribe()
  {
    ((DebugProcess) this.engineCore).RemoveThreadCreatedHandler(new el1(this.OnThreadCreated));
    ((DebugProcess) this.engineCore).RemoveThreadExitedHandler(new el1(this.OnThreadExited));
  }

  public IEnumerable<DebugThread> GetContextsFor(DebugSessionBase context)
  {
    // Threads are refreshed against the engine only while the tool window is open; otherwise the
    // current map is used.
    if (this.engine.IsToolWindowOpen)
      this.RefreshThreads();

    // A snapshot list is returned, so callers can iterate it without holding the lock.
    var result = new List<DebugThread>();
    lock (this.syncRoot)
    {
      foreach (var kvp in this.threads)
      {
        if (kvp.Value.Program == context)
          result.Add(kvp.Value);
      }
    }

    return result;
  }

  private void RefreshThreads()
  {
    NativeEngine.ThreadRecord[] currentThreads = ((NativeEngine) this.engineCore).GetThreads();
    // A null or empty engine list changes nothing, so no thread is removed in that case.
    if (currentThreads == null || currentThreads.Length == 0)
      return;

    // Every known thread starts out as stale, and each id the engine reports is then cleared.
    // Example: known {1, 2, 3} and reported {1, 3, 4} create thread 4 and destroy thread 2.
    var currentStale = new Dictionary<int, DebugThread>();
    lock (this.syncRoot)
    {
      foreach (var kvp in this.threads)
      {
        currentStale[kvp.Key] = kvp.Value;
      }

      foreach (var thr in currentThreads)
      {
        currentStale[thr.Id] = null;
        // GetOrCreate takes syncRoot again on the same thread, which C# lock permits, and creates
        // any missing thread in the default context.
        var existing = this.GetOrCreate(thr.Id, true);
        if (existing != null)
        {
          existing.ThreadInfo = thr;
        }
      }

      // Entries still non-null were not reported by the engine, so they are removed and get a
      // destroy event.
      foreach (var kvp in currentStale)
      {
        if (kvp.Value != null)
        {
          this.threads.Remove(kvp.Key);
          this.engine.PostEvent(new ThreadDestroyEvent(kvp.Value, 0), false);
        }
      }
    }
  }
}
