/*
 * Starts quick info sessions from mouse hovers over one text view. The constructor subscribes to
 * the view's MouseHover and Closed events. Each hover is checked against the broker and the global
 * hover option, mapped to a buffer position and handed to the broker on the joinable task factory.
 * Closing the view unsubscribes both handlers and clears the view field, so later hovers return
 * early.
 */
using System;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	/// <summary>Triggers quick info where the mouse rests in the view, when the editor's options show quick info on hover.</summary>
	internal sealed class QuickInfoTrigger
	{
		private ITextView _textView;
		private readonly IAsyncQuickInfoBroker _broker;
		private readonly JoinableTaskFactory _joinableTaskFactory;
		private readonly IEditorOptions _globalOptions;

		internal QuickInfoTrigger(ITextView textView, IAsyncQuickInfoBroker broker, JoinableTaskContext joinableTaskContext, IEditorOptions globalOptions)
		{
			_textView = textView;
			_broker = broker;
			_joinableTaskFactory = joinableTaskContext.Factory;
			_globalOptions = globalOptions;

			_textView.MouseHover += OnMouseHover;
			_textView.Closed += OnClosed;
		}

		private void OnMouseHover(object sender, MouseHoverEventArgs e)
		{
			EditorOptionKey<bool> showOnHover = DefaultLanguageOptions.ShowQuickInfoOnMouseHoverId;
			// Skips when the view has closed, a session is already showing, or the option is
			// defined in any scope and turned off; an undefined option counts as on.
			if (_textView == null || _broker.IsQuickInfoActive(_textView) ||
				(_globalOptions.IsOptionDefined(showOnHover, false) && !_globalOptions.GetOptionValue(showOnHover)))
				return;

			// Null when the mouse position has no point in the view's TextBuffer, in which case
			// nothing is triggered.
			SnapshotPoint? point = e.TextPosition.GetPoint(_textView.TextBuffer, PositionAffinity.Predecessor);
			if (point == null)
				return;

			ITrackingPoint triggerPoint = point.Value.Snapshot.CreateTrackingPoint(point.Value.Position, PointTrackingMode.Positive);
			// The local copy keeps the lambda working on the view even if OnClosed nulls the field
			// before the task runs.
			ITextView textView = _textView;
			// The task is not awaited, so the catch below logs every failure instead of letting it
			// go unobserved.
			_ = _joinableTaskFactory.RunAsync(async () =>
			{
				try
				{
					await _broker.TriggerQuickInfoAsync(textView, triggerPoint, QuickInfoSessionOptions.TrackMouse);
				}
				catch (Exception x)
				{
					VaManagedService.Get()?.WriteToLog($"ERROR: VaMef Exception Caught in QuickInfoTrigger.OnMouseHover:\n{x.Message}\nCallstack:\n{x.StackTrace}\n");
				}
			});
		}

		private void OnClosed(object sender, EventArgs e)
		{
			_textView.MouseHover -= OnMouseHover;
			_textView.Closed -= OnClosed;
			_textView = null;
		}
	}
}
