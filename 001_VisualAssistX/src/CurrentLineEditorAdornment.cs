/*
 * Two MEF parts attach to editor views. The first, for primary and peek views, creates a
 * CurrentLineHighlighter when the view's buffer belongs to a text document, passing it the
 * document's file path. The second adds a left margin whose canvas holds a border: 1-pixel top and
 * bottom edges with no fill. The border is stretched across the margin and viewport at the caret's
 * line and moved after every viewport, layout, caret or zoom change. Its color is halfway to the
 * tool-window background while the view lacks focus. Settings decide its visibility, and it is
 * disposed when the view closes.
 */
using System;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel.Composition;

namespace DradaVia.VisualAssist
{
	[Export(typeof(IWpfTextViewCreationListener))]
	[TextViewRole("PRIMARYDOCUMENT")]
	[TextViewRole("EMBEDDED_PEEK_TEXT_VIEW")]
	[ContentType("text")]
	internal sealed class CurrentLineViewListener : IWpfTextViewCreationListener
	{
		/// <summary>
		/// The edge layer sits after the text-marker layer and before the selection layer; the fill
		/// layer is ordered before the VS text-marker layer.
		/// </summary>
		[Export(typeof(AdornmentLayerDefinition))]
		[Name("vax_layer_current_line_edge")]
		[Order(After = "TextMarker", Before = "SelectionAndProvisionHighlight")]
		[TextViewRole("PRIMARYDOCUMENT")]
		[TextViewRole("EMBEDDED_PEEK_TEXT_VIEW")]
		internal AdornmentLayerDefinition currentLineEdgeLayer;

		[Export(typeof(AdornmentLayerDefinition))]
		[Name("vax_layer_current_line_fill")]
		[Order(Before = "VsTextMarker")]
		[TextViewRole("PRIMARYDOCUMENT")]
		[TextViewRole("EMBEDDED_PEEK_TEXT_VIEW")]
		internal AdornmentLayerDefinition currentLineFillLayer;

		[Import]
		private IEditorFormatMapService editorFormatMapService;

		[Import]
		internal ITextDocumentFactoryService DocumentFactoryService;

		public void TextViewCreated(IWpfTextView textView)
		{
			// If either import was not satisfied, no highlighter is created.
			if (DocumentFactoryService == null || editorFormatMapService == null)
			{
				return;
			}
			if (textView == null || textView.TextDataModel == null || textView.TextDataModel.DocumentBuffer == null)
			{
				return;
			}
			// Buffers with no text document, such as ones not backed by a file, leave textDocument
			// null and get no highlighter.
			DocumentFactoryService.TryGetTextDocument(textView.TextDataModel.DocumentBuffer, out var textDocument);
			if (textDocument != null)
			{
				new CurrentLineHighlighter(textView, editorFormatMapService, textDocument.FilePath);
			}
		}
	}
	/// <summary>
	/// Exported for primary views only, unlike the listener above, so peek views get no margin.
	/// </summary>
	[Export(typeof(IWpfTextViewMarginProvider))]
	[Name("CurrentLineHighlighterMargin")]
	[Order(Before = "VerticalScrollBar")]
	[Microsoft.VisualStudio.Text.Editor.MarginContainer("Left")]
	[ContentType("text")]
	[TextViewRole("PRIMARYDOCUMENT")]
	internal sealed class CurrentLineMarginProvider : IWpfTextViewMarginProvider
	{
		[Import]
		private IEditorFormatMapService editorFormatMapService;

		public IWpfTextViewMargin CreateMargin(IWpfTextViewHost textViewHost, IWpfTextViewMargin containerMargin)
		{
			return new CurrentLineMargin(textViewHost.TextView, containerMargin, editorFormatMapService);
		}
	}
	internal sealed class CurrentLineMargin : IWpfTextViewMargin, ITextViewMargin, IDisposable
	{
		private const string MarginName = "CurrentLineHighlighterMargin";

		private IWpfTextView textView;

		private IWpfTextViewMargin marginContainer;

		private Border currentLineIndicator;

		private Canvas canvasMargin;

		private bool isDisposed;

		private IEditorFormatMap formatMap;

		private bool enableFeature;

		/// <summary>
		/// MarginSize passes through the container's size, so this margin adds no width of its own.
		/// </summary>
		public FrameworkElement VisualElement => canvasMargin;

		public double MarginSize => marginContainer.MarginSize;

		public bool Enabled => !isDisposed;

		public CurrentLineMargin(IWpfTextView view, IWpfTextViewMargin container, IEditorFormatMapService editorFormatMapService)
		{
			textView = view;
			marginContainer = container;
			canvasMargin = new Canvas();
			formatMap = editorFormatMapService.GetEditorFormatMap(textView);
			// Only the top and bottom edges are drawn, giving two lines that frame the caret's
			// line.
			currentLineIndicator = new Border
			{
				Background = null,
				BorderBrush = new SolidColorBrush(GetCurrentLineColor()),
				BorderThickness = new Thickness(0.0, 1.0, 0.0, 1.0),
				CornerRadius = new CornerRadius(1.0),
				Width = container.MarginSize
			};
			canvasMargin.Children.Add(currentLineIndicator);
			view.ViewportHeightChanged += OnViewportHeightChanged;
			view.LayoutChanged += OnLayoutChanged;
			view.Caret.PositionChanged += OnCaretPositionChanged;
			view.ZoomLevelChanged += OnZoomLevelChanged;
			view.Closed += OnTextViewClosed;
			view.LostAggregateFocus += OnLostAggregateFocus;
			view.GotAggregateFocus += OnGotAggregateFocus;
			VaManagedService.Get().Settings.OnSettingsChanged += OnSettingsChanged;
			// Called right away so the initial visibility matches the current settings.
			OnSettingsChanged(VaManagedService.Get().Settings, EventArgs.Empty);
		}

		private Color GetCurrentLineColor()
		{
			if (formatMap != null)
			{
				System.Windows.ResourceDictionary properties = formatMap.GetProperties("VA Current Line");
				if (properties != null && properties.Contains("ForegroundColor"))
				{
					return (Color)properties["ForegroundColor"];
				}
			}
			// Mid gray is used when the format map or its entry supplies no foreground color.
			return Color.FromRgb(128, 128, 128);
		}

		private void OnViewportHeightChanged(object sender, EventArgs e)
		{
			SomethingChanged();
		}

		private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			SomethingChanged();
		}

		private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
		{
			SomethingChanged();
		}

		private void OnZoomLevelChanged(object sender, ZoomLevelChangedEventArgs e)
		{
			SomethingChanged();
		}

		/// <summary>
		/// The caret line's Top is in view coordinates; subtracting ViewportTop makes it relative
		/// to the viewport before it is translated into the canvas. The border extends 1 unit above
		/// and below the line, scaled by the zoom. For example, at zoom 150 a 16-pixel line gives a
		/// height of (16 + 2) × 1.5 = 27 and a top 1.5 above the point. The width is the margin
		/// size plus the zoomed viewport width, e.g. 40 + 800 = 840 at zoom 100.
		/// </summary>
		private void SomethingChanged()
		{
			if (textView == null || textView.Caret == null)
			{
				return;
			}
			ITextViewLine containingTextViewLine = textView.Caret.ContainingTextViewLine;
			if (containingTextViewLine.VisibilityState == VisibilityState.FullyVisible)
			{
				double zoom = textView.ZoomLevel / 100.0;
				Point pointTransformedToMe = textView.VisualElement.TranslatePoint(new Point(0.0, containingTextViewLine.Top - textView.ViewportTop), canvasMargin);
				double top = pointTransformedToMe.Y - 1.0 * zoom;
				double height = (containingTextViewLine.Height + 2.0) * zoom;
				double marginSize = marginContainer.MarginSize;
				double viewportWidth = textView.ViewportWidth * zoom;
				currentLineIndicator.Height = height;
				Canvas.SetTop(currentLineIndicator, top);
				Canvas.SetLeft(currentLineIndicator, 0.0);
				currentLineIndicator.Width = marginSize + viewportWidth;
				// Visibility is restored only when the feature is enabled, but the indicator is
				// hidden whenever the caret line is not fully visible.
				if (enableFeature)
				{
					currentLineIndicator.Visibility = Visibility.Visible;
				}
			}
			else
			{
				currentLineIndicator.Visibility = Visibility.Collapsed;
			}
		}

		private void OnTextViewClosed(object sender, EventArgs e)
		{
			Dispose();
		}

		/// <summary>
		/// Answers only to its own name; any other name yields null.
		/// </summary>
		public ITextViewMargin GetTextViewMargin(string marginName)
		{
			if (marginName == MarginName)
			{
				return this;
			}
			return null;
		}

		/// <summary>
		/// Averages each channel; the sum is computed as an int, so it cannot overflow a byte. For
		/// example, 192 and 37 give 229 / 2 = 114. The result is opaque because alpha is ignored.
		/// </summary>
		private Color GetBlend(Color colorA, System.Drawing.Color colorB)
		{
			byte r = (byte)((colorA.R + colorB.R) / 2);
			byte g = (byte)((colorA.G + colorB.G) / 2);
			byte b = (byte)((colorA.B + colorB.B) / 2);
			return Color.FromRgb(r, g, b);
		}

		/// <summary>
		/// While the view lacks focus, the border color moves halfway toward the tool-window
		/// background.
		/// </summary>
		private void OnLostAggregateFocus(object sender, EventArgs e)
		{
			Color currentLineColor = GetCurrentLineColor();
			System.Drawing.Color themedColor = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
			Color blend = GetBlend(currentLineColor, themedColor);
			currentLineIndicator.BorderBrush = new SolidColorBrush(blend);
		}

		private void OnGotAggregateFocus(object sender, EventArgs e)
		{
			currentLineIndicator.BorderBrush = new SolidColorBrush(GetCurrentLineColor());
		}

		/// <summary>
		/// Guarded by isDisposed, so repeated calls do nothing. marginContainer and formatMap are
		/// kept, which leaves MarginSize usable.
		/// </summary>
		public void Dispose()
		{
			if (!isDisposed)
			{
				isDisposed = true;
				textView.ViewportHeightChanged -= OnViewportHeightChanged;
				textView.LayoutChanged -= OnLayoutChanged;
				textView.Caret.PositionChanged -= OnCaretPositionChanged;
				textView.ZoomLevelChanged -= OnZoomLevelChanged;
				textView.Closed -= OnTextViewClosed;
				textView.LostAggregateFocus -= OnLostAggregateFocus;
				textView.GotAggregateFocus -= OnGotAggregateFocus;
				VaManagedService.Get().Settings.OnSettingsChanged -= OnSettingsChanged;
				textView = null;
				canvasMargin = null;
				currentLineIndicator = null;
			}
		}

		/// <summary>
		/// The sender must be a VaSettings, and textView must still be set, because both are
		/// dereferenced. The indicator is visible only when VA is enabled, current-line
		/// highlighting is on, the visual style value equals 8704, and the file's content type is
		/// attached for basic services.
		/// </summary>
		private void OnSettingsChanged(object sender, EventArgs args)
		{
			VaSettings settings = sender as VaSettings;
			bool isFileAttachedToVA = VaManagedService.Get().ShouldFileBeAttachedToForBasicServices(textView.TextSnapshot.ContentType.TypeName);
			Visibility visibility = ((settings.VaEnabled && settings.EnableHighlightCurrentLine && settings.CurrentLineVisualStyle == 8704 && isFileAttachedToVA) ? Visibility.Visible : Visibility.Collapsed);
			currentLineIndicator.Visibility = visibility;
			// Remembered so that SomethingChanged can show the indicator again after it was
			// collapsed for being off-screen.
			enableFeature = visibility == Visibility.Visible;
			SomethingChanged();
		}
	}
}
