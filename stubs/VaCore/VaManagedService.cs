// Stand-in for Visual Assist's native core (VA_X.dll), the service the managed side forwards to.
// The real core parses code, keeps the symbol database and the spell checker; this one is in-memory and
// answers from its inputs and its own state only: file types by extension or content type, a spelling
// dictionary and ignore list, the settings of a fresh install, and what the extension reported to it.
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.Interop
{
    public class VaManagedService
    {
        private static readonly Lazy<VaManagedService> s_instance = new Lazy<VaManagedService>(() => new VaManagedService());

        // file types the core handles: C/C++, C#, VB, web and XAML
        private static readonly HashSet<string> s_extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".c", ".cpp", ".cc", ".cxx", ".h", ".hpp", ".hh", ".hxx", ".inl", ".ipp", ".tlh", ".tli",
            ".cs", ".vb", ".htm", ".html", ".asp", ".aspx", ".ascx", ".cshtml", ".vbhtml", ".js", ".xaml"
        };
        private static readonly HashSet<string> s_contentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "C/C++", "CSharp", "Basic", "HTML", "HTMLX", "Razor.C#", "Razor.VB", "XAML", "JavaScript"
        };

        private readonly object _lock = new object();
        private readonly Dictionary<string, bool> _boolSettings = new Dictionary<string, bool> { { "WebEditorPerMonitorAwareness", true } };
        private readonly Dictionary<string, int> _dwordStates = new Dictionary<string, int> { { "ShouldOverrideDefaultIntellisense", 1 } };
        private readonly HashSet<string> _dictionary = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<IVsTextView, IntPtr> _miniHelpContainers = new Dictionary<IVsTextView, IntPtr>();
        private string _optimizeCode;

        // what the extension reported, for the core's later questions
        internal bool _caretVisible;
        internal int _focusedInstance;
        internal VsDisplayedChangedArgs _vsCompletion;
        internal bool _vsParamInfoShown;
        internal bool _vsQuickInfoShown;
        internal VaManagedComLib64.IVaManagedComService _comInterop;
        internal int _workspaceState;
        internal Tuple<int, string, string> _workspaceCollection;

        private VaManagedService()
        {
            Settings = new VaSettings(true);
        }

        public static VaManagedService Get()
        {
            return s_instance.Value;
        }

        public static bool TryGet(out VaManagedService service)
        {
            service = Get();
            return service != null;
        }

        public VaSettings Settings { get; }

        // the real core raises it from its own suggestion list, which this stand-in does not have
#pragma warning disable 0067
        public event EventHandler<CompletionInfoExchangeEventArgs> CompletionInfoExchange;
#pragma warning restore 0067

        public event EventHandler<ReclassifyEventArgs> Reclassify;

        #region log

        public void WriteToLog(string text)
        {
            AppendTo("VaCore.log", text);
        }

        public void WriteToTestLog(string text)
        {
            AppendTo("VaCoreTest.log", text);
        }

        public bool IsAstEnabled()
        {
            return false;
        }

        private void AppendTo(string fileName, string text)
        {
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), fileName), text + Environment.NewLine);
            }
        }

        #endregion

        #region file decisions

        public bool ShouldFileBeAttachedToForBasicServices(string fileOrContentType)
        {
            return !string.IsNullOrEmpty(fileOrContentType) && (s_contentTypes.Contains(fileOrContentType) || IsHandledFile(fileOrContentType));
        }

        public int ShouldDisplayNavBar(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return -1;
            return IsHandledFile(filePath) ? 1 : 0;
        }

        public int ShouldColor(string filePath)
        {
            return IsHandledFile(filePath) ? 1 : 0;
        }

        /// <summary>
        /// The classification type an identifier is colored with, from the token alone (there is no symbol database here):
        /// macro-like names in capitals are preprocessor keywords, capitalized names types; others keep the editor's color.
        /// </summary>
        public string GetTokenClassification(string token)
        {
            string name = token.TrimStart('@');
            if (name.Length > 1 && name.Any(char.IsLetter) && !name.Any(char.IsLower))
                return "preprocessor keyword";
            if (name.Length > 0 && char.IsUpper(name[0]))
                return "type";
            return null;
        }

        public bool GetBoolSetting(string name)
        {
            return _boolSettings.TryGetValue(name, out bool value) && value;
        }

        public int GetDwordState(string name)
        {
            return _dwordStates.TryGetValue(name, out int value) ? value : 0;
        }

        private static bool IsHandledFile(string filePath)
        {
            try
            {
                return s_extensions.Contains(Path.GetExtension(filePath ?? ""));
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        #endregion

        #region spelling

        public string[] GetSpellingSuggestions(string word)
        {
            lock (_lock)
            {
                return _dictionary
                    .Select(w => new { w, d = EditDistance(word.ToLowerInvariant(), w.ToLowerInvariant()) })
                    .Where(x => IsNear(x.d))
                    .OrderBy(x => x.d).ThenBy(x => x.w, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.w)
                    .ToArray();
            }
        }

        public bool IsMisspelledWord(string word)
        {
            lock (_lock)
            {
                if (_dictionary.Contains(word) || _ignored.Contains(word))
                    return false;
                string lower = word.ToLowerInvariant();
                return _dictionary.Any(w => IsNear(EditDistance(lower, w.ToLowerInvariant())));
            }
        }

        // a dictionary word this many edits away is a suggestion for a misspelled one
        private static bool IsNear(int editDistance)
        {
            return editDistance > 0 && editDistance <= 2;
        }

        // there is no parser here, so no symbol is unrecognized
        public bool IsUnrecognizedSymbol(string word)
        {
            return false;
        }

        public void AddWordToDictionary(string word)
        {
            lock (_lock)
                _dictionary.Add(word);
            Reclassify?.Invoke(this, new ReclassifyEventArgs());
        }

        public void IgnoreMisspelledWord(string word)
        {
            lock (_lock)
                _ignored.Add(word);
            Reclassify?.Invoke(this, new ReclassifyEventArgs());
        }

        private static int EditDistance(string a, string b)
        {
            var row = Enumerable.Range(0, b.Length + 1).ToArray();
            for (int i = 1; i <= a.Length; i++)
            {
                int diagonal = row[0];
                row[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int above = row[j];
                    row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diagonal = above;
                }
            }
            return row[b.Length];
        }

        #endregion

        #region minihelp

        public IntPtr GetMiniHelpContainer(IVsTextView view)
        {
            lock (_lock)
                return _miniHelpContainers.TryGetValue(view, out IntPtr hwnd) ? hwnd : IntPtr.Zero;
        }

        public void SetMiniHelpContainer(IVsTextView view, IntPtr hwnd)
        {
            lock (_lock)
                _miniHelpContainers[view] = hwnd;
        }

        public string GetMarginPlaceholderWndClass()
        {
            return "Static";
        }

        public bool SubclassStatic(IntPtr hwnd)
        {
            return false;
        }

        public int GetIdealMinihelpHeight(IntPtr hwnd)
        {
            return Settings.MiniHelpHeight;
        }

        #endregion

        #region notifications

        public void OnCaretVisible(int instanceId, bool visible)
        {
            _caretVisible = visible;
        }

        public void OnSetAggregateFocus(int instanceId)
        {
            _focusedInstance = instanceId;
        }

        public void OnKillAggregateFocus(int instanceId)
        {
            if (_focusedInstance == instanceId)
                _focusedInstance = 0;
        }

        public void VsCompletionChanged(VsDisplayedChangedArgs args)
        {
            _vsCompletion = args;
        }

        public void HasVSNetParamInfo(bool shown)
        {
            _vsParamInfoShown = shown;
        }

        public void HasVSNetQuickInfo(bool shown)
        {
            _vsQuickInfoShown = shown;
        }

        public bool SetVAManagedComInterop(long pUnknown)
        {
            _comInterop = Marshal.GetObjectForIUnknown(new IntPtr(pUnknown)) as VaManagedComLib64.IVaManagedComService;
            return _comInterop != null;
        }

        public void OnWorkspacePropertyChanged(int state)
        {
            _workspaceState = state;
        }

        public void AyncWorkspaceCollectionComplete(int requestId, string workspaceFileOrPath, string data)
        {
            _workspaceCollection = Tuple.Create(requestId, workspaceFileOrPath, data);
        }

        #endregion

        #region quick info

        public bool ShouldAttemptQuickInfoAugmentation()
        {
            return Settings.VaEnabled;
        }

        public string GetDefFromPos(int position, ref string originalDefinition)
        {
            return "";
        }

        public string GetExtraDefInfoFromPos(int position)
        {
            return "";
        }

        public string GetCommentFromPos(int position, int fromWord, ref int linesFound)
        {
            linesFound = 0;
            return "";
        }

        #endregion

        #region Change Code

        public Tuple<bool, string> StartOptimizeCodeRequest(string originalCode, string prompt)
        {
            _optimizeCode = originalCode ?? "";
            return Tuple.Create(true, (string)null);
        }

        public Tuple<int, string, string, int> GetOptimizeCodeRequestState()
        {
            string code = _optimizeCode;
            if (code == null)
                return Tuple.Create(0, (string)null, (string)null, 0);

            int tokens = code.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
            return Tuple.Create(3, code, (string)null, tokens);
        }

        #endregion
    }
}
