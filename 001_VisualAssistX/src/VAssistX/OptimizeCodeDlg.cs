/*
 * Shows a modal WPF dialog that sends the original code and a prompt to a background service, then
 * polls that service every 100 ms until it reports a result or an error. The result goes into the
 * right side of a side-by-side Visual Studio diff view, and the original code stays on the left.
 * Right-clicking a highlighted change reverts it in the right buffer, and a stack of full-text
 * snapshots lets those reverts be undone. The flow runs from DoModal to the constructor, then
 * OnSourceInitialized (size, diff view, first request), then PollTimerTick until a terminal state.
 * OnApplyClicked hands the right buffer's text back as the result. The isApplyInProgress flag, set
 * by SetLoadingState, blocks new requests, regeneration and the revert menu while a request is
 * loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Differencing;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using DradaVia.VisualAssist.MEF;
using DradaVia.VisualAssist.Interop;
using VaWPFTheming;
using ThreadHelper = Microsoft.VisualStudio.Shell.ThreadHelper;

namespace DradaVia.VisualAssist
{
	public partial class OptimizeCodeDlg : Window
	{
		/// <summary>
		/// One entry is picked per dialog instance in the constructor and reused for every busy
		/// status, including after regeneration.
		/// </summary>
		private static readonly string[] s_thinkingMessages = new[]
		{
			"Thinking...",
			"Pondering...",
			"Contemplating...",
			"Reflecting...",
			"Considering...",
			"Deliberating...",
			"Analyzing...",
			"Processing...",
			"Computing...",
			"Reasoning...",
			"Brainstorming...",
			"Evaluating...",
			"Working on it...",
			"Cooking up a fix...",
			"Brewing ideas...",
			"Spinning gears...",
			"Crunching code..."
		};

		/// <summary>
		/// Static and shared by all instances; it is reached only from the constructor, and DoModal
		/// asserts the UI thread.
		/// </summary>
		private static readonly Random s_thinkingMessageRandom = new Random();

		/// <summary>
		/// Built by casting the service's integer state, so the numeric order must match the
		/// service's encoding; Idle and any undefined value both end in the "idle" error.
		/// </summary>
		private enum OptimizeState
		{
			Idle,
			Queued,
			Running,
			Completed,
			Failed
		}

		/// <summary>
		/// Text of the left diff buffer; set once and never edited.
		/// </summary>
		private readonly string originalCode;
		/// <summary>
		/// Prompt for the first request only; regeneration reads PromptBox instead.
		/// </summary>
		private readonly string savedPrompt;
		private readonly string thinkingMessage;
		/// <summary>
		/// Set when a request completes and reread from the right buffer on accept; DoModal returns
		/// it.
		/// </summary>
		private string proposedCode;
		private IWpfDifferenceViewer diffViewer;
		private IDifferenceBuffer diffBuffer;
		private ITextBuffer proposedBuffer;
		/// <summary>
		/// Full right-buffer text saved before each revert, newest on top; cleared whenever a new
		/// proposal is loaded.
		/// </summary>
		private readonly Stack<string> undoHistory = new Stack<string>();
		/// <summary>
		/// Null whenever no poll is running, so StopPolling is a no-op then.
		/// </summary>
		private DispatcherTimer pollTimer;
		/// <summary>
		/// Makes late timer ticks return at once after a completion or error.
		/// </summary>
		private bool isPollComplete;
		/// <summary>
		/// True from the start of a request until it completes or fails.
		/// </summary>
		private bool isApplyInProgress;

		/// <summary>
		/// Filled by VaExportProvider.SatisfyImports in the constructor. InitializeDiffView checks
		/// four of these imports for null but not TextEditorFactory.
		/// </summary>
		[Import]
		internal IWpfDifferenceViewerFactoryService DiffViewerFactory { get; set; }

		[Import]
		internal IDifferenceBufferFactoryService DiffBufferFactory { get; set; }

		[Import]
		internal ITextBufferFactoryService TextBufferFactory { get; set; }

		[Import]
		internal IContentTypeRegistryService ContentTypeRegistry { get; set; }

		[Import]
		internal ITextEditorFactoryService TextEditorFactory { get; set; }

		/// <summary>
		/// Returns the right buffer's text if the user accepted, and null on cancel or any other
		/// close; hParentWnd is a native window handle, and 0 means no owner.
		/// </summary>
		public static string DoModal(long hParentWnd, string originalCode, string prompt)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(DoModal));

			OptimizeCodeDlg dlg = new OptimizeCodeDlg(originalCode, prompt);

			if (0 != hParentWnd)
			{
				WindowInteropHelper wih = new WindowInteropHelper(dlg);
				wih.Owner = new IntPtr(hParentWnd);
			}

			bool? result = dlg.ShowDialog();

			if (result == true)
				return dlg.proposedCode;

			return null;
		}

		/// <summary>
		/// Null arguments become empty strings. The prompt box and both action buttons start
		/// disabled until the first request finishes.
		/// </summary>
		public OptimizeCodeDlg(string originalCode, string prompt)
		{
			this.originalCode = originalCode ?? string.Empty;
			this.savedPrompt = prompt ?? string.Empty;
			this.thinkingMessage = GetRandomThinkingMessage();
			this.proposedCode = string.Empty;

			VaExportProvider.SatisfyImports(this);
			InitializeComponent();
			PromptBox.Text = savedPrompt;
			PromptBox.IsReadOnly = true;
			PromptBox.IsEnabled = false;
			RegenerateButton.IsEnabled = false;
			AcceptButton.IsEnabled = false;
			SetStatusText(thinkingMessage, false);
		}

		/// <summary>
		/// Runs once the native handle exists, which ConstrainToWorkingArea needs. The diff view is
		/// built before the request starts so that proposedBuffer exists when a Completed state
		/// arrives.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			WindowHelp.SetSysMenu(this, false, false);
			ConstrainToWorkingArea();
			InitializeDiffView();
			StartOptimizeRequest(savedPrompt);
		}

		/// <summary>
		/// Converts the monitor's working area from device pixels to WPF units, caps the size at
		/// 80% of it but never below MinWidth/MinHeight, then centres and clamps the window.
		/// Example at 96 DPI with a 1920x1040 area: max 1536x832, and a 1000-wide window gets Left
		/// = (1920-1000)/2 = 460.
		/// </summary>
		private void ConstrainToWorkingArea()
		{
			IntPtr hwnd = new WindowInteropHelper(this).Handle;

			if (hwnd == IntPtr.Zero)
				return;

			HwndSource source = HwndSource.FromHwnd(hwnd);

			if (source?.CompositionTarget == null)
				return;

			System.Drawing.Rectangle devWorkingArea = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;
			System.Windows.Media.Matrix fromDevice = source.CompositionTarget.TransformFromDevice;

			Point topLeft = fromDevice.Transform(new Point(devWorkingArea.Left, devWorkingArea.Top));
			Point bottomRight = fromDevice.Transform(new Point(devWorkingArea.Right, devWorkingArea.Bottom));
			Rect workArea = new Rect(topLeft, bottomRight);

			MaxWidth = Math.Max(MinWidth, workArea.Width * 0.8);
			MaxHeight = Math.Max(MinHeight, workArea.Height * 0.8);
			Width = Math.Min(Width, MaxWidth);
			Height = Math.Min(Height, MaxHeight);

			double centeredLeft = workArea.Left + (workArea.Width - Width) * 0.5;
			double centeredTop = workArea.Top + (workArea.Height - Height) * 0.5;
			double rightBoundary = workArea.Right - Width;
			double bottomBoundary = workArea.Bottom - Height;

			// If the window is still wider than the area (when MinWidth exceeds it), it is pinned
			// to the left edge instead of centred.
			Left = rightBoundary < workArea.Left ? workArea.Left : Math.Max(workArea.Left, Math.Min(centeredLeft, rightBoundary));
			Top = bottomBoundary < workArea.Top ? workArea.Top : Math.Max(workArea.Top, Math.Min(centeredTop, bottomBoundary));
		}

		protected override void OnClosed(EventArgs e)
		{
			// Polling stops before teardown so no tick reaches a closed dialog.
			StopPolling();
			base.OnClosed(e);
			DisposeDiffView();
		}

		/// <summary>
		/// Handlers are removed before Close. The fields are nulled in finally even if Close
		/// throws, so later checks see no viewer.
		/// </summary>
		private void DisposeDiffView()
		{
			if (diffViewer != null)
			{
				try
				{
					if (diffViewer.LeftView?.VisualElement != null)
						diffViewer.LeftView.VisualElement.PreviewMouseRightButtonUp -= OnLeftDiffSurfaceRightButtonUp;

					if (diffViewer.RightView?.VisualElement != null)
						diffViewer.RightView.VisualElement.PreviewMouseRightButtonUp -= OnRightDiffSurfaceRightButtonUp;

					diffViewer.Close();
				}
				finally
				{
					diffViewer = null;
					diffBuffer = null;
				}
			}
		}

		/// <summary>
		/// Ignored while a request is loading. Loading state is set before the service checks so
		/// that ShowErrorState can reset it on failure.
		/// </summary>
		private void StartOptimizeRequest(string prompt)
		{
			if (isApplyInProgress)
				return;

			isPollComplete = false;
			AcceptButton.IsEnabled = false;
			SetBusyTokenCount(0);
			SetLoadingState(true);

			VaManagedService service = VaManagedService.Get();
			if (service == null)
			{
				ShowErrorState("Change Code service is unavailable.");
				return;
			}

			// Item1 is success and Item2 is an error message.
			Tuple<bool, string> startResult = service.StartOptimizeCodeRequest(originalCode, prompt ?? string.Empty);
			if (startResult == null || !startResult.Item1)
			{
				ShowErrorState(startResult?.Item2 ?? "Failed to start Change Code request.");
				return;
			}

			// Drops any previous timer so only one poll runs at a time.
			StopPolling();
			pollTimer = new DispatcherTimer(DispatcherPriority.Background)
			{
				Interval = TimeSpan.FromMilliseconds(100)
			};
			pollTimer.Tick += PollTimerTick;
			pollTimer.Start();
		}

		private void StopPolling()
		{
			if (pollTimer == null)
				return;

			pollTimer.Stop();
			pollTimer.Tick -= PollTimerTick;
			pollTimer = null;
		}

		/// <summary>
		/// Each tick reads a tuple of (state, text, error, token count). Queued and Running only
		/// update the token display and keep polling. Completed loads the text, enables Accept and
		/// stops. Failed and every other state stop with an error message.
		/// </summary>
		private void PollTimerTick(object sender, EventArgs e)
		{
			if (isPollComplete)
				return;

			VaManagedService service = VaManagedService.Get();
			if (service == null)
			{
				ShowErrorState("Change Code service became unavailable.");
				return;
			}

			var state = service.GetOptimizeCodeRequestState();
			if (state == null)
			{
				ShowErrorState("Failed to retrieve Change Code state.");
				return;
			}

			var pollState = (OptimizeState)state.Item1;
			string text = state.Item2;
			string error = state.Item3;
			int tokens = state.Item4;

			if (pollState == OptimizeState.Queued || pollState == OptimizeState.Running)
			{
				SetBusyTokenCount(tokens);
				return;
			}

			if (pollState == OptimizeState.Completed)
			{
				SetProposedCode(text ?? string.Empty);
				AcceptButton.IsEnabled = true;
				SetStatusText("Right-click a red/green highlighted change to revert it or undo a revert.");
				isPollComplete = true;
				StopPolling();
				SetLoadingState(false);
				return;
			}

			if (pollState == OptimizeState.Failed)
			{
				ShowErrorState(string.IsNullOrEmpty(error) ? "Change Code failed." : error);
				return;
			}

			ShowErrorState("Change Code is idle.");
		}

		/// <summary>
		/// Terminal for the current request. It disables Accept but re-enables the prompt and
		/// Regenerate, so the user can retry.
		/// </summary>
		private void ShowErrorState(string message)
		{
			isPollComplete = true;
			AcceptButton.IsEnabled = false;
			SetStatusText(message, true);
			StopPolling();
			SetLoadingState(false);
		}

		private void SetLoadingState(bool isLoading)
		{
			isApplyInProgress = isLoading;

			if (RegenerateButton != null)
				RegenerateButton.IsEnabled = !isLoading;

			if (PromptBox != null)
			{
				PromptBox.IsEnabled = !isLoading;
				PromptBox.IsReadOnly = isLoading;
			}
		}

		/// <summary>
		/// Both buffers use the plain "text" content type. The right buffer starts empty, because
		/// proposedCode is empty until a request completes.
		/// </summary>
		private void InitializeDiffView()
		{
			if (DiffViewerFactory == null || DiffBufferFactory == null || TextBufferFactory == null || ContentTypeRegistry == null)
			{
				ShowErrorState("Unable to load Visual Studio diff services.");
				return;
			}

			IContentType contentType = ContentTypeRegistry.GetContentType("text");
			ITextBuffer originalBuffer = TextBufferFactory.CreateTextBuffer(originalCode, contentType);
			proposedBuffer = TextBufferFactory.CreateTextBuffer(proposedCode, contentType);
			diffBuffer = DiffBufferFactory.CreateDifferenceBuffer(originalBuffer, proposedBuffer);

			// Yields a null role set if TextEditorFactory was not imported.
			ITextViewRoleSet roleSet = TextEditorFactory?.CreateTextViewRoleSet("DOCUMENT", "INTERACTIVE", "ZOOMABLE", "DIFF");
			diffViewer = DiffViewerFactory.CreateDifferenceView(diffBuffer, roleSet);
			diffViewer.ViewMode = DifferenceViewMode.SideBySide;
			HideBottomOverviewMargin(diffViewer?.LeftHost);
			HideBottomOverviewMargin(diffViewer?.RightHost);

			if (diffViewer.VisualElement != null)
			{
				DiffHost.Children.Clear();
				DiffHost.Children.Add(diffViewer.VisualElement);
			}

			if (diffViewer.LeftView?.VisualElement != null)
				diffViewer.LeftView.VisualElement.PreviewMouseRightButtonUp += OnLeftDiffSurfaceRightButtonUp;

			if (diffViewer.RightView?.VisualElement != null)
				diffViewer.RightView.VisualElement.PreviewMouseRightButtonUp += OnRightDiffSurfaceRightButtonUp;

			DispatchScrollToTop(GetOriginalView);
		}

		private static void HideBottomOverviewMargin(IWpfTextViewHost textViewHost)
		{
			if (textViewHost == null)
				return;

			// Collapses the host's "BottomControl" margin if it exists; a missing margin is
			// skipped.
			var margin = textViewHost.GetTextViewMargin("BottomControl");
			if (margin?.VisualElement == null)
				return;

			margin.VisualElement.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Replaces the whole right buffer. The undo history is cleared because its snapshots
		/// belong to the previous proposal. Without a buffer, only the field changes.
		/// </summary>
		private void SetProposedCode(string proposedCode)
		{
			this.proposedCode = proposedCode ?? string.Empty;
			undoHistory.Clear();

			if (proposedBuffer == null) return;
            proposedBuffer.Replace(new Microsoft.VisualStudio.Text.Span(0, proposedBuffer.CurrentSnapshot.Length), this.proposedCode);
			DispatchScrollToTop(GetProposedView);
		}

		/// <summary>
		/// Deferred at Background priority, and the accessor is called only when the callback runs,
		/// so the view is looked up after earlier queued work.
		/// </summary>
		private void DispatchScrollToTop(Func<IWpfTextView> viewAccessor)
		{
			Dispatcher.BeginInvoke(
				DispatcherPriority.Background,
				(Action)(() => ScrollViewToTop(viewAccessor?.Invoke())));
		}

		private static void ScrollViewToTop(IWpfTextView view)
		{
			if (view == null || view.TextSnapshot == null || view.TextSnapshot.LineCount <= 0)
				return;

			ITextSnapshotLine firstLine = view.TextSnapshot.GetLineFromLineNumber(0);
			view.DisplayTextLineContainingBufferPosition(firstLine.Start, 0.0, ViewRelativePosition.Top);
		}

		private void SetStatusText(string text, bool isError = false)
		{
			if (StatusText == null)
				return;

			StatusText.Text = text ?? string.Empty;
			if (isError)
				StatusText.Foreground = Brushes.IndianRed;
			else
				StatusText.ClearValue(Control.ForegroundProperty);
		}

		/// <summary>
		/// A count of 42 shows "Thinking... (42 tokens)", and zero or less shows the message alone.
		/// </summary>
		private void SetBusyTokenCount(int tokenCount)
		{
			if (tokenCount > 0)
				SetStatusText($"{thinkingMessage} ({tokenCount} tokens)");
			else
				SetStatusText(thinkingMessage);
		}

		private static string GetRandomThinkingMessage()
		{
			return s_thinkingMessages[s_thinkingMessageRandom.Next(s_thinkingMessages.Length)];
		}

		private void OnApplyClicked(object sender, RoutedEventArgs e)
		{
			// Reads the live buffer so that reverts are included; it falls back to the field if no
			// buffer exists.
			proposedCode = proposedBuffer?.CurrentSnapshot?.GetText() ?? proposedCode;
			DialogResult = true;
			Close();
		}

		private void OnCancelClicked(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void OnRegenerateClicked(object sender, RoutedEventArgs e)
		{
			if (isApplyInProgress)
				return;

			// Clears the right side before the new request, which uses the possibly edited prompt
			// text.
			SetProposedCode(string.Empty);
			DispatchScrollToTop(GetOriginalView);
			StartOptimizeRequest(PromptBox?.Text ?? string.Empty);
		}

		private void OnPromptPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;

			if (isApplyInProgress || PromptBox == null || !PromptBox.IsKeyboardFocusWithin)
				return;

			// Marked handled so Enter runs regeneration instead of reaching the text box.
			e.Handled = true;
			OnRegenerateClicked(RegenerateButton, new RoutedEventArgs());
		}

		/// <summary>
		/// The right view passes Remove, so only Add and Change differences there offer a revert.
		/// </summary>
		private void OnRightDiffSurfaceRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			TryShowRevertContextMenu(diffViewer?.RightView, DifferenceType.Remove, e);
		}

		/// <summary>
		/// The left view passes Add, so only Remove and Change differences there offer a revert.
		/// </summary>
		private void OnLeftDiffSurfaceRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			TryShowRevertContextMenu(diffViewer?.LeftView, DifferenceType.Add, e);
		}

		private void TryShowRevertContextMenu(IWpfTextView sourceView, DifferenceType clickedDifferenceType, MouseButtonEventArgs e)
		{
			if (isApplyInProgress || sourceView == null || diffBuffer == null)
				return;

			ISnapshotDifference difference = diffBuffer.CurrentSnapshotDifference;
			if (difference == null)
				return;

			Point point = e.GetPosition(sourceView.VisualElement);
			// Mouse Y is relative to the visible surface, so ViewportTop is added to reach the
			// line's layout position.
			var line = sourceView.TextViewLines.GetTextViewLineContainingYCoordinate(point.Y + sourceView.ViewportTop);
			if (line == null)
				return;

			// Chooses the snapshot of whichever side was clicked, so the difference spans are
			// mapped onto that side.
			ITextSnapshot snapshot = ReferenceEquals(sourceView, diffViewer.LeftView)
				? difference.LeftBufferSnapshot
				: difference.RightBufferSnapshot;
			SnapshotPoint snapshotPoint = line.Start;
			System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
			Difference clickedDifference = GetDifferenceContainingPosition(difference, snapshotPoint, snapshot);

			if (clickedDifference != null && clickedDifference.DifferenceType != clickedDifferenceType)
			{
				System.Windows.Controls.MenuItem revertItem = new System.Windows.Controls.MenuItem
				{
					Header = "_Revert This Change"
				};

				// Captures the difference and the snapshot difference as they were when the menu
				// opened.
				revertItem.Click += delegate { RevertDifference(clickedDifference, difference); };
				menu.Items.Add(revertItem);
			}

			if (undoHistory.Count > 0)
			{
				System.Windows.Controls.MenuItem undoItem = new System.Windows.Controls.MenuItem
				{
					Header = "_Undo"
				};

				undoItem.Click += OnUndoClicked;
				menu.Items.Add(undoItem);
			}

			// With no items the event stays unhandled, and the default right-click behaviour
			// proceeds.
			if (menu.Items.Count == 0)
				return;

			menu.PlacementTarget = sourceView.VisualElement;
			menu.IsOpen = true;
			e.Handled = true;
		}

		/// <summary>
		/// Scans the line differences linearly. It also matches a position equal to the span end,
		/// so an empty span at position p, such as a removed block on the right side, is hit by a
		/// click at p.
		/// </summary>
		private static Difference GetDifferenceContainingPosition(ISnapshotDifference snapshotDifference, SnapshotPoint position, ITextSnapshot snapshot)
		{
			var differences = snapshotDifference.LineDifferences.Differences;
			for (int i = 0; i < differences.Count; i++)
			{
				SnapshotSpan span = snapshotDifference.MapToSnapshot(differences[i], snapshot);
				if (span.Contains(position.Position) || (int)span.End == position.Position)
				{
					return differences[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Pushes the full right text for undo, then replaces the change on the right with the
		/// matching original text. A Change swaps the two spans as they are.
		/// </summary>
		private void RevertDifference(Difference difference, ISnapshotDifference snapshotDifference)
		{
			if (proposedBuffer == null || diffBuffer == null)
				return;

			undoHistory.Push(proposedBuffer.CurrentSnapshot.GetText());

			SnapshotSpan originalSpan = snapshotDifference.MapToSnapshot(difference, snapshotDifference.LeftBufferSnapshot);
			SnapshotSpan proposedSpan = snapshotDifference.MapToSnapshot(difference, snapshotDifference.RightBufferSnapshot);

			// Takes the trailing line break too, so re-inserted lines keep it. For left text
			// "a\r\nb\r\nc", removed "b" spans 3..4, and \r\n follows, so "b\r\n" is inserted.
			if (difference.DifferenceType == DifferenceType.Remove)
			{
				ITextSnapshot snapshot = originalSpan.Snapshot;
				int end = originalSpan.End.Position;

				if (end + 1 < snapshot.Length && snapshot[end] == '\r' && snapshot[end + 1] == '\n')
					originalSpan = new SnapshotSpan(snapshot, originalSpan.Start.Position, originalSpan.Length + 2);
				else if (end < snapshot.Length && snapshot[end] == '\n')
					originalSpan = new SnapshotSpan(snapshot, originalSpan.Start.Position, originalSpan.Length + 1);
			}

			string replacementText = originalSpan.GetText();

			// Deletes the line break after an added block, or the one before it at buffer end, so
			// no blank line is left. For right text "x\ny" with "y" added at 2..3, the end equals
			// the length and '\n' precedes, so "\ny" is removed, leaving "x".
			if (difference.DifferenceType == DifferenceType.Add)
			{
				ITextSnapshot snapshot = proposedSpan.Snapshot;
				int start = proposedSpan.Start.Position;
				int end = proposedSpan.End.Position;

				if (end + 1 < snapshot.Length && snapshot[end] == '\r' && snapshot[end + 1] == '\n')
				{
					end += 2;
				}
				else if (end < snapshot.Length && snapshot[end] == '\n')
				{
					end++;
				}
				else if (end == snapshot.Length && start >= 2 && snapshot[start - 2] == '\r' && snapshot[start - 1] == '\n')
				{
					start -= 2;
				}
				else if (end == snapshot.Length && start >= 1 && snapshot[start - 1] == '\n')
				{
					start--;
				}

				proposedSpan = new SnapshotSpan(snapshot, start, end - start);
			}

			proposedBuffer.Replace(proposedSpan, replacementText);
		}

		private void OnUndoClicked(object sender, RoutedEventArgs e)
		{
			UndoLastChange();
		}

		/// <summary>
		/// Restores the whole right buffer from the newest snapshot and scrolls both sides to the
		/// top.
		/// </summary>
		private void UndoLastChange()
		{
			if (undoHistory.Count == 0 || proposedBuffer == null)
				return;

			proposedBuffer.Replace(new Microsoft.VisualStudio.Text.Span(0, proposedBuffer.CurrentSnapshot.Length), undoHistory.Pop());

			DispatchScrollToTop(GetOriginalView);
			DispatchScrollToTop(GetProposedView);
		}

		private IWpfTextView GetOriginalView()
		{
			return diffViewer?.LeftView;
		}

		private IWpfTextView GetProposedView()
		{
			return diffViewer?.RightView;
		}
	}
}
