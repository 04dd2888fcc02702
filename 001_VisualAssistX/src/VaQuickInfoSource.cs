/*
 * Supplies Quick Info content for editor sessions. GetQuickInfoItemAsync first tries a doxygen
 * lookup. Otherwise it runs every wrapped source concurrently and gathers their items, then
 * BuildTrackingSpanAsync appends one extra text buffer built from the managed service's definition
 * and comment lookups. Only the content appended after the gathered items is wrapped in factories
 * and stacked into one container, and that container's factory is also handed to
 * SetQuickInfoItemToolTip. _hasErrorSource is set while gathering and read by GetErrorPresent, so
 * gathering must come before the span build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	sealed class VaQuickInfoSource : VaQuickInfoSourceBase, IAsyncQuickInfoSource, IDisposable
	{
		/// <summary>
		/// Wrapped sources fetched from the provider for this buffer at construction; their order
		/// matches the results array in GetQuickInfoItemAsync.
		/// </summary>
		private readonly List<IAsyncQuickInfoSource> _vcSources;
		/// <summary>
		/// Reset at the start of each gather; set when a source whose type name contains "Error"
		/// returns an item.
		/// </summary>
		private bool _hasErrorSource;
		private readonly ITextBuffer _textBuffer;
		/// <summary>
		/// Nulled by Dispose; BuildTrackingSpanAsync checks it for null before creating the extra
		/// buffer.
		/// </summary>
		private VaQuickInfoProvider _provider;
		/// <summary>
		/// Looked up by the name "quickinfo"; if the registry yields null, BuildTrackingSpanAsync
		/// returns the session span without adding content.
		/// </summary>
		private readonly IContentType _quickInfoContentType;

		internal VaQuickInfoSource(ITextBuffer aTextBuffer, VaQuickInfoProvider aProvider)
		{
			_textBuffer = aTextBuffer;
			_provider = aProvider;
			_quickInfoContentType = aProvider.ContentTypeRegistryService.GetContentType("quickinfo");
			_vcSources = new List<IAsyncQuickInfoSource>(aProvider.GetVCSources(aTextBuffer));
		}

		public void Dispose()
		{
			// Atomic swap so a build running elsewhere sees either the provider or null, and adds
			// no buffer after disposal.
			Interlocked.Exchange(ref _provider, null);
		}

		/// <summary>
		/// Blocks the caller through JoinableTaskFactory.Run until the action has run on the main
		/// thread.
		/// </summary>
		void RunOnMainThread(Action aOnMainThread)
		{
			ThreadHelper.JoinableTaskFactory.Run(async delegate {
				await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

				aOnMainThread?.Invoke();
			});
		}

		public async Task<ITrackingSpan> GetTrackingSpanAsync(IAsyncQuickInfoSession aSession, IList<object> aQuickInfoContent, TextBuilder aBuilder)
		{
			return await BuildTrackingSpanAsync(aSession, aQuickInfoContent, aBuilder);
		}

		public async Task<ITrackingSpan> BuildTrackingSpanAsync(IAsyncQuickInfoSession aSession, IList<object> aQuickInfoContent, TextBuilder aBuilder)
		{
			// The managed service calls and the session event subscription below run on the main
			// thread.
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

			ITrackingSpan SpanResult = null;

			// When the service declines, no span, no content and no StateChanged handler are
			// produced.
			if (Interop.VaManagedService.Get().ShouldAttemptQuickInfoAugmentation() == false)
				return null;

			// Turns the service flag on; _OnSessionStateChanged turns it off when this session is
			// dismissed.
			Interop.VaManagedService.Get().HasVSNetQuickInfo(true);
			aSession.StateChanged += _OnSessionStateChanged;

			IEnumerable<object> context = aSession.Content;
			SpanResult = aSession.ApplicableToSpan;
			if (context == null || _quickInfoContentType == null)
				return SpanResult;

			// aSession.TextView.TextSnapshot is NOT the same.
			SnapshotPoint? trigger = aSession.GetTriggerPoint(_textBuffer.CurrentSnapshot);
			if (trigger == null) // No further processing since no snapshot point exists.
				return SpanResult;

			string Message = string.Empty;
			bool bFromSurroundingCode = false;
			bool bFromPreviousOverload = false;
			bool bErrorPresent = false;

			// No prior content selects the surrounding-code definition. One item selects it only
			// if the item looks like an error and is not a word hit; e.g. a single-line "Error:
			// ..." buffer on an older version is not a word hit, so surrounding code wins.
			// Otherwise, and always for two or more items, the extra-definition path runs.
			if (aQuickInfoContent.Count == 0)
			{
				bFromSurroundingCode = true;
			}
			else if(aQuickInfoContent.Count == 1)
			{
				bErrorPresent = await _GetErrorPresentAsync(aQuickInfoContent);
				if (bErrorPresent && !await _ShouldUseWordHitAsync(aQuickInfoContent))
				{
					bFromSurroundingCode = true;
				} else
				{
					bFromPreviousOverload = true;
				}
			}else
			{
				bFromPreviousOverload = true;
			}

			// With mouse tracking, the word under the trigger is used to suppress tips for an
			// adjacent symbol when the view lacks focus.
			bool preferMacroExpansion = aSession.Options.HasFlag(QuickInfoSessionOptions.TrackMouse);
			var tok = preferMacroExpansion ? QuickInfoUtils.GetWordAt(trigger.Value) : null;
			Func<string> lateMacroExpansionCallback = null;
			string origMessage = null;
			bool bIsContext = false;

			if (bFromSurroundingCode)
			{
				// origMessage receives the original definition by ref; it seeds the macro
				// expansion callback and later flags the buffer as a macro expansion.
				string def = GetDefFromPos(trigger.Value, ref origMessage);
				lateMacroExpansionCallback = EnhancedMacroResolver.prepareClangMacroExpansion(origMessage, trigger, _textBuffer);

				//don't do quickinfo at all if this is an adjacent symbol and macro expansion has been given preference
				if (preferMacroExpansion
					&& !aSession.TextView.HasAggregateFocus
					&& !string.IsNullOrEmpty(def)
					&& !string.IsNullOrEmpty(tok)
					&& !def.Contains(tok))
				{
					return null;
				}

				if (!string.IsNullOrWhiteSpace(def))
				{
					Message += def;

					// Only when nothing else supplied content is the span narrowed: first to one
					// character at the trigger, then to the whole word if one is found there; on
					// exception it is logged and the span set so far is kept.
					if (aQuickInfoContent.Count == 0)
					{
						// A definition starting with "// Context:" counts as context, which skips
						// the comment lookup below.
						bIsContext = def.IndexOf("// Context:") == 0;
						try
						{
							SpanResult = trigger.Value.Snapshot.CreateTrackingSpan(trigger.Value.Position, 1, SpanTrackingMode.EdgeExclusive);

							if (string.IsNullOrEmpty(QuickInfoUtils.GetWordAtPosition(trigger.Value, out var nStart, out var nLength)) == false)
								SpanResult = trigger.Value.Snapshot.CreateTrackingSpan(nStart, nLength, SpanTrackingMode.EdgeExclusive);
						}
						catch (Exception e)
						{
							var strException = "ERROR: VaMef Exception Caught (AQIS):\n" + e.Message + "\nCallstack:\n" + e.StackTrace + "\n";
							Interop.VaManagedService.Get().WriteToLog(strException);
						}
					}
				}
			}
			else if(bFromPreviousOverload)
			{
				string extraDef = GetExtraDefInfoFromPos(trigger.Value);

				//don't do quickinfo at all if this is an adjacent symbol and macro expansion has been given preference
				if (preferMacroExpansion
					&& !aSession.TextView.HasAggregateFocus
					&& !string.IsNullOrEmpty(extraDef)
					&& !string.IsNullOrEmpty(tok)
					&& !extraDef.Contains(tok))
				{
					return null;
				}

				if (!string.IsNullOrWhiteSpace(extraDef))
				{
					bIsContext = extraDef.IndexOf("// Context:") == 0;
					Message += extraDef;
				}
			}

			int lineCount = 0;
			bool docHit = false;
			string doxyDef = "";

			if (!bIsContext)
			{
				// The comment lookup runs when this is not a word hit, or on any version in range
				// 0 to 15; lineCount receives the number of comment lines found.
				bool ShouldUseWord = !bErrorPresent && await _ShouldUseWordHitAsync(aQuickInfoContent);
				if (ShouldUseWord == false || QuickInfoUtils.IsVersionInRange(0, 15) == true)
				{
					doxyDef = GetCommentFromPos(trigger.Value, ShouldUseWord, ref lineCount);
				}

				// docHit means a "///<" style comment that also contains '>'.
				docHit = doxyDef.Contains("///<") || doxyDef.Contains("/// <");
				//make sure these are *inline* comments, not preceding comments.
				if (docHit)
					docHit = doxyDef.Contains(">");

				// On major version 11 or later with a c/c++ buffer, a one-line doc comment zeroes
				// lineCount so the comment is still appended.
				if (11 <= QuickInfoUtils.GetAssemblyVersion().Major && _textBuffer.ContentType.TypeName.ToLower() == "c/c++")
				{
					if (docHit == true && 1 == lineCount)
						lineCount = 0;
				}
			}

			// With exactly one existing item that is a single-line text buffer, lineCount is also
			// zeroed; any exception leaves lineCount as it was.
			if (docHit == true && aQuickInfoContent.Count == 1 && lineCount != 0)
			{
				try
				{
					var enumerator = aQuickInfoContent.GetEnumerator();
					enumerator.MoveNext();
					if (enumerator.Current is ITextBuffer buffer && !buffer.CurrentSnapshot.GetText().Contains("\n")) {
						lineCount = 0;
					}
				}
				catch (Exception) { }
			}

			// The comment is dropped only for a multi-line doc hit beside existing content; e.g.
			// docHit true, one multi-line item and lineCount 3 leave Message unchanged.
			if (docHit == false || aQuickInfoContent.Count == 0 || lineCount == 0)
			{
				Message += doxyDef;
			}

			if (!string.IsNullOrWhiteSpace(Message) && _provider != null)
			{
				// Create the secondary buffer and add it to our list of content objects.
				ITextBuffer msgBuffer = _provider.TextBufferFactoryService.CreateTextBuffer(Message, _quickInfoContentType);
				// Property keys mark this buffer as produced here.
				msgBuffer.Properties.AddProperty("VA_Tip", true);

				if (!string.IsNullOrWhiteSpace(origMessage))
				{
					msgBuffer.Properties.AddProperty("VA_Tip_MacroExpansion", true);
				}
				
				// On major version 16 the buffer is added as a rendered UIElement when the content
				// factory succeeds; otherwise the buffer itself is added.
				if (QuickInfoUtils.GetAssemblyVersion().Major == 16 && _provider.ContentFactory.createElement(aSession.TextView, msgBuffer, out UIElement element))
				{
					aQuickInfoContent.Add(element);
				}else
				{
					aQuickInfoContent.Add(msgBuffer);
				}

				// The callback exists only on the surrounding-code path.
				if (lateMacroExpansionCallback != null)
				{
					EnhancedMacroResolver.doClangMacroExpansion(lateMacroExpansionCallback, aSession, aQuickInfoContent, msgBuffer, origMessage);
				}
			}
			return SpanResult;
		}

		[SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "We're replacing an existing method with async version without using directly.")]
		async Task<int> _GetEstimatedQuickInfoSizeAsync(IList<object> info)
		{
			// Moves to a thread pool thread before running the synchronous check.
			await TaskScheduler.Default;
			return GetEstimatedQuickInfoSize(info);
		}

		[SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "We're replacing an existing method with async version without using directly.")]
		async Task<bool> _ShouldUseWordHitAsync(IList<object> info)
		{
			await TaskScheduler.Default;
			return ShouldUseWordHit(info);
		}

		async Task<bool> _GetErrorPresentAsync(IList<object> info)
		{
			await TaskScheduler.Default;
			return GetErrorPresent(info);
		}

		/// <summary>
		/// Returns the total character count of the content's text; exceptions leave the partial
		/// sum collected so far.
		/// </summary>
		int GetEstimatedQuickInfoSize(IList<object> info)
		{
			var size = 0;
			try
			{
				// On 16 and later every text line is counted; earlier versions count only
				// ITextBuffer items.
				if ((QuickInfoUtils.IsVersionInRange(16, int.MaxValue) == true))
				{
					foreach (var sLine in AdornmentHelpers.EnumerateTextLines(info, true, true))
					{
						size += sLine.Length;
					}
					return size;
				}

				foreach (var obj in info)
				{
					var objBuf = obj as ITextBuffer;
					if (objBuf != null)
					{
						var sLine = objBuf.CurrentSnapshot.GetText();
						size += sLine.Length;
					}
				}
			}
			catch (Exception)
			{
				//ignore
			}

			return size;
		}

		/// <summary>
		/// On dismissal, unsubscribes from the session and clears the service flag set in
		/// BuildTrackingSpanAsync.
		/// </summary>
		private void _OnSessionStateChanged(object aObj, QuickInfoSessionStateChangedEventArgs aArgs)
		{
			if (aArgs.NewState == QuickInfoSessionState.Dismissed)
			{
				var session = aObj as IAsyncQuickInfoSession;
				if (session != null) // Always true, but lint is not convinced
					session.StateChanged -= _OnSessionStateChanged;

				Interop.VaManagedService.Get().HasVSNetQuickInfo(false);
			}
		}

		#region Additional Sources
		public async Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
		{
			try
			{
				// Uses the view's snapshot, whereas BuildTrackingSpanAsync maps the trigger into
				// the buffer's snapshot.
				var snapshot = session.GetTriggerPoint(session.TextView.TextSnapshot);

				// A doxygen result skips the wrapped sources entirely and marks the session until
				// it is dismissed.
				var result = await _GetDoxygenQuickInfoItemAsync(snapshot);
				if (result != null)
				{
					session.Properties["VA_QI_ToolTip"] = true;
					session.StateChanged += OnSessionStateChangedClearTip;
					return result;
				}

				_hasErrorSource = false;
				var content = new List<object>();
				var tasks = new List<Task<QuickInfoItem>>();
				// All source calls are started before any is awaited; cancellation is checked
				// after each start.
				foreach (var item in _vcSources)
				{
					tasks.Add(item.GetQuickInfoItemAsync(session, cancellationToken));

					if (QuickInfoUtils.IsCancelled(cancellationToken))
						return null;
				}

				var sources = new List<Func<object>>();
				var results = await Task.WhenAll(tasks);
				for (int i = 0; i < results.Length; ++i)
				{
					var itemResult = results[i];
					if (itemResult != null)
					{
						var item = itemResult.Item;
						if (item != null)
						{
							// Task.WhenAll keeps input order, so index i still refers to
							// _vcSources[i].
							if (_vcSources[i].GetType().Name.Contains("Error"))
								_hasErrorSource = true;
							content.Add(item);
						}
					}

					if (QuickInfoUtils.IsCancelled(cancellationToken))
						return null;
				}

				if (QuickInfoUtils.IsCancelled(cancellationToken))
					return null;

				TextBuilder builder = null;

				// Items before this index came from the wrapped sources and only steer the span
				// build; items after it were appended by BuildTrackingSpanAsync, and only those
				// are rendered.
				var skippedContentCount = content.Count;
				var applicableToSpan = await GetTrackingSpanAsync(session, content, builder);

				await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

				// Continues only if the appended content includes an ITextBuffer; otherwise
				// sources stays empty and null is returned.
				if (content.Skip(skippedContentCount).OfType<ITextBuffer>().Any())
				{
					session.Properties["VA_QI_ToolTip"] = true;
					session.StateChanged += OnSessionStateChangedClearTip;

					foreach (var item in content.Skip(skippedContentCount))
					{
						#pragma warning disable VSSDK002
						// On 16 and later each buffer becomes a factory that tries to render a
						// UIElement and falls back to the buffer; provider and view are copied to
						// locals so the lambda does not read the field later.
						if (QuickInfoUtils.IsVersionInRange(16, int.MaxValue) && item is ITextBuffer buffer)
						{
							var provider = _provider;
							var textView = session.TextView;
							sources.Add(() => {
								try
								{
									if (provider.ContentFactory.createElement(textView, buffer, out UIElement element))
									{
										return element;
									}
								}
								catch
								{
								}

								return buffer;
							});
						}
						else
						{
							sources.Add(() => item);
						}
						#pragma warning restore VSSDK002
					}
				}

				if (sources.Count == 0)
					return null;

				// Builds a new stacked container on each call and returns null on any exception;
				// it is called once here and the same factory is passed to
				// SetQuickInfoItemToolTip.
				Func<object> factory = () => {
					try
					{
						var combined = new List<object>();
						foreach (var item in sources)
						{
							// launches the creation of any control for rendering
							combined.Add(item());
						}

						return AdornmentHelpers.CreateContainer(ContainerElementStyle.Stacked, combined);
					}
					catch
					{
					}

					return null;
				};

				var combinedResult = factory();
				if (combinedResult != null)
				{
					SetQuickInfoItemToolTip(applicableToSpan, factory);
					return new QuickInfoItem(applicableToSpan, combinedResult);
				}

				// When the container could not be built, the tooltip is cleared with nulls.
				SetQuickInfoItemToolTip(null, null);
				return null;
			}
			catch (Exception)
			{
				// Rethrows to sort by type: cancellations are swallowed, an AggregateException is
				// handled when all inner exceptions are cancellations and otherwise Handle throws
				// again, and anything else is logged.
				try
				{
					#pragma warning disable VSSDK014
					throw;
					#pragma warning restore VSSDK014
				}
				catch (OperationCanceledException)
				{
				}
				catch (AggregateException aggregateException)
				{
					// contains tasks that are equivalent to OCEs.
					aggregateException.Handle(e => e is OperationCanceledException);
				}
				catch (Exception e)
				{
					var strException = "ERROR: VaMef Exception Caught (VaQuickInfoSource.GetQuickInfoItemAsync):\n" + e.Message + "\nCallstack:\n" + e.StackTrace + "\n";
					VaManagedService.Get()?.WriteToLog(strException);
				}
			}

			return null;
		}
		#endregion

		/// <summary>
		/// Logs and returns an empty string on exception, so callers can use Contains on the result
		/// without a null check.
		/// </summary>
		string GetCommentFromPos(SnapshotPoint aSnapshot, bool aFromWord, ref int aLinesFound)
		{
			try
			{
				// The word-hit flag is passed to the service as 1 or 0.
				return Interop.VaManagedService.Get().GetCommentFromPos(aSnapshot.Position, aFromWord ? 1 : 0, ref aLinesFound);

			}
			catch (Exception e)
			{
				var strException = "ERROR: VaMef Exception Caught (GetCommentsFromSurroundingCode):\n" + e.Message + "\nCallstack:\n" + e.StackTrace + "\n";
				Interop.VaManagedService.Get().WriteToLog(strException);
			}
			return "";
		}

		/// <summary>
		/// Has no exception handling, so a service exception propagates to the caller.
		/// </summary>
		string GetDefFromPos(SnapshotPoint aSnapshot, ref string aOut_OriginalDefinition)
		{
			return Interop.VaManagedService.Get().GetDefFromPos(aSnapshot.Position, ref aOut_OriginalDefinition);
		}

		string GetExtraDefInfoFromPos(SnapshotPoint aPos)
		{
			return Interop.VaManagedService.Get().GetExtraDefInfoFromPos(aPos.Position);
		}

		/// <summary>
		/// True if gathering saw an error source, or any text line starts with "Error: " or
		/// contains " invalid "; exceptions yield false unless a match was already returned.
		/// </summary>
		bool GetErrorPresent(IList<object> aInfo)
		{
			try
			{
				if (_hasErrorSource)
					return true;

				foreach (var sLine in AdornmentHelpers.EnumerateTextLines(aInfo, true, true))
				{
					if (String.IsNullOrEmpty(sLine) == false)
					{
						if (sLine.IndexOf("Error: ") == 0)
						{
							return true;
						}

						if (-1 != sLine.IndexOf(" invalid "))
						{
							return true;
						}
					}
				}
			}
			catch (Exception)
			{
				//ignore
			}

			return false;
		}

		/// <summary>
		/// Empty content is never a word hit. On 16 and later one counted line suffices; earlier
		/// versions need more than one item, or a string or buffer with a line break after the
		/// first character, since IndexOfAny must return more than 0.
		/// </summary>
		bool ShouldUseWordHit(IList<object> aInfo)
		{
			if (aInfo.Count == 0)
				return false;

			if ((QuickInfoUtils.IsVersionInRange(16, int.MaxValue) == true))
			{
				var nCount = AdornmentHelpers.CountQuickInfoLines(aInfo);

				return (1 <= nCount);
			}

			if (aInfo.Count > 1)
				return true;

			foreach (var elem in aInfo)
			{
				try
				{
					if (elem is string strElem && strElem.IndexOfAny(new[]{'\r', '\n'}) > 0) {
						return true;
					}
				}
				catch (Exception)
				{
					//ignore
				}

				try
				{
					if (elem is ITextBuffer tbElem && tbElem.CurrentSnapshot.GetText().IndexOfAny(new[] { '\r', '\n' }) > 0)
					{
						return true;
					}
				}
				catch (Exception)
				{
					//ignore
				}
			}

			return false;
		}

		/// <summary>
		/// Removes the tooltip marker set in GetQuickInfoItemAsync once the session is dismissed,
		/// and unsubscribes itself.
		/// </summary>
		internal static void OnSessionStateChangedClearTip(object aObj, QuickInfoSessionStateChangedEventArgs aArgs)
		{
			if (aArgs.NewState == QuickInfoSessionState.Dismissed)
			{
				(aObj as IAsyncQuickInfoSession).StateChanged -= OnSessionStateChangedClearTip;
				(aObj as IAsyncQuickInfoSession).Properties.RemoveProperty("VA_QI_ToolTip");
			}
		}
	}
}
