/*
 * Draws a highlight behind the line holding the caret in one editor view, using two WPF borders on
 * separate adornment layers: an outline on the edge layer and a gradient fill on the fill layer.
 * Caret, viewport, layout and focus events all call _UpdateAdornment, which resizes or collapses
 * both borders. Settings and format-map events call _UpdateColors, which rebuilds the brushes from
 * the "VA Current Line" format and the current styles. The same instance also reports caret
 * visibility and focus changes to VaManagedService under its instance id. When the view closes,
 * _RemoveHandlers detaches every subscription the constructor made.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	sealed class CurrentLineHighlighter
	{
		private IWpfTextView _textView;
		private IAdornmentLayer _edgeLayer;
		private IAdornmentLayer _fillLayer;
		private Border _edgeAdornment;
		private Border _fillAdornment;
		private IEditorFormatMap _formatMap;
		private int _visStyle;
		private int _borderStyle;
		/// <summary>
		/// Sent with every caret and focus notification so VaManagedService can tell views apart;
		/// it comes from the shared counter, so the first highlighter gets 1 and the second gets 2.
		/// </summary>
		private int _instanceId;
		private readonly string _fileName;
		/// <summary>
		/// Shared by all highlighters: the caret visibility last reported to VaManagedService, so a
		/// report goes out only when a view's state differs from it.
		/// </summary>
		private static bool _bLastCaretVisible = true;
		private static volatile int _instanceCountEver = 0;

		internal CurrentLineHighlighter(IWpfTextView textView, IEditorFormatMapService editorFormatMapService, string fileName)
		{
			_textView = textView;
			_instanceId = ++_instanceCountEver;
			_fileName = fileName;

			// IsHidden equal to the last reported "visible" flag means the state changed; for
			// example, last reported visible (true) with the caret now hidden (true) reports
			// false.
			if (_textView.Caret.IsHidden == _bLastCaretVisible)
			{
				_bLastCaretVisible = !_textView.Caret.IsHidden;
				VaManagedService.Get().OnCaretVisible(_instanceId, _bLastCaretVisible);
			}

			_edgeLayer = _textView.GetAdornmentLayer("vax_layer_current_line_edge");
			_fillLayer = _textView.GetAdornmentLayer("vax_layer_current_line_fill");

			_formatMap = editorFormatMapService.GetEditorFormatMap(_textView);
			_formatMap.FormatMappingChanged += _FormatMap_FormatMappingChanged;

			// Must run before AddAdornment, because it creates both borders; its settings pass
			// calls _UpdateColors, which needs _formatMap from the line above.
			_InitStyle();

			_edgeLayer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, null, _edgeAdornment, null);
			_fillLayer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, null, _fillAdornment, null);

			VaManagedService.Get().Settings.OnSettingsChanged += _VaSettings_OnSettingsChanged;
			_textView.Closed += _TextView_Closed;
			_textView.ViewportHeightChanged += _TextView_ViewportSizeChanged;
			_textView.ViewportLeftChanged += _TextView_ViewportSizeChanged;
			_textView.ViewportWidthChanged += _TextView_ViewportSizeChanged;
			_textView.LayoutChanged += _TextView_LayoutChanged;
			_textView.GotAggregateFocus += _TextView_GotAggregateFocus;
			_textView.LostAggregateFocus += _TextView_LostAggregateFocus;
			_textView.VisualElement.GotKeyboardFocus += OnTextViewKeyboardFocus;
			_textView.VisualElement.LostKeyboardFocus += InTextViewLostKeyboardFocus;
			_textView.Caret.PositionChanged += _TextView_CaretPositionChanged;
		}

		/// <summary>
		/// Mirrors the constructor's subscriptions and removes both borders from their layers;
		/// after it runs, the view, layer and adornment fields are null.
		/// </summary>
		private void _RemoveHandlers()
		{
			_textView.Closed -= _TextView_Closed;
			_textView.ViewportHeightChanged -= _TextView_ViewportSizeChanged;
			_textView.ViewportLeftChanged -= _TextView_ViewportSizeChanged;
			_textView.ViewportWidthChanged -= _TextView_ViewportSizeChanged;
			_textView.LayoutChanged -= _TextView_LayoutChanged;
			_textView.GotAggregateFocus -= _TextView_GotAggregateFocus;
			_textView.LostAggregateFocus -= _TextView_LostAggregateFocus;
			_textView.VisualElement.GotKeyboardFocus -= OnTextViewKeyboardFocus;
			_textView.VisualElement.LostKeyboardFocus -= InTextViewLostKeyboardFocus;
			_textView.Caret.PositionChanged -= _TextView_CaretPositionChanged;
			_textView = null;

			_formatMap.FormatMappingChanged -= _FormatMap_FormatMappingChanged;
			_formatMap = null;
			_edgeLayer.RemoveAdornment(_edgeAdornment);
			_edgeLayer = null;
			_edgeAdornment = null;
			_fillLayer.RemoveAdornment(_fillAdornment);
			_fillLayer = null;
			_fillAdornment = null;

			VaManagedService.Get().Settings.OnSettingsChanged -= _VaSettings_OnSettingsChanged;
		}

		private void _UpdateAdornment()
		{
			ITextViewLine caretLine = null;
			try
			{
				// Any exception while reading the caret line is swallowed, and the null caretLine
				// then collapses the highlight.
				caretLine = _textView?.Caret.ContainingTextViewLine;
			}
			catch
			{
			}

			// The highlight shows only while the view holds aggregate focus and the caret line is
			// fully visible; a partly scrolled-out line collapses it.
			if (_textView != null && _textView.HasAggregateFocus && caretLine != null && caretLine.VisibilityState == VisibilityState.FullyVisible)
			{
				double lineBorderThickness = 1;
				// The 1-unit border sits just outside the text line: Top 100 and Height 16 give Y
				// 99 and height 18.
				double newY = caretLine.Top - lineBorderThickness;
				double adornH = caretLine.Height + 2 * lineBorderThickness;
				double adornX = caretLine.Left;
				// Runs to the viewport's right edge even on short lines: Left 0, Right 200 and
				// ViewportRight 800 give width 800.
				double adornW = Math.Max(caretLine.Right, _textView.ViewportRight) - adornX;

				_edgeAdornment.Height = adornH;
				_edgeAdornment.Width = adornW;
				Canvas.SetLeft(_edgeAdornment, adornX);
				Canvas.SetTop(_edgeAdornment, newY);

				_fillAdornment.Height = adornH;
				_fillAdornment.Width = adornW;
				Canvas.SetLeft(_fillAdornment, adornX);
				Canvas.SetTop(_fillAdornment, newY);
			}
			else
			{
				// Collapsing uses zero size at the origin, not Visibility, which the settings
				// handler alone controls.
				_edgeAdornment.Height = 0;
				_edgeAdornment.Width = 0;
				Canvas.SetLeft(_edgeAdornment, 0);
				Canvas.SetTop(_edgeAdornment, 0);

				_fillAdornment.Height = 0;
				_fillAdornment.Width = 0;
				Canvas.SetLeft(_fillAdornment, 0);
				Canvas.SetTop(_fillAdornment, 0);
			}
		}

		#pragma warning disable 0169
		private void _TextView_Closed(object sender, EventArgs e)
		{
			_RemoveHandlers();
		}

		private void _VaSettings_OnSettingsChanged(object sender, EventArgs e)
		{
			// The cast expects a VaSettings sender; _InitStyle passes the service's settings
			// object directly.
			VaSettings settings = sender as VaSettings;
			bool isFileAttachedToVA = VaManagedService.Get().ShouldFileBeAttachedToForBasicServices(_fileName);
			// Shown only when VA is enabled, current-line highlighting is on, the visual style is
			// not 8704 and the service attaches to this file.
			Visibility visibility = settings.VaEnabled == true && settings.EnableHighlightCurrentLine == true && settings.CurrentLineVisualStyle != 8704 && isFileAttachedToVA == true ? Visibility.Visible : Visibility.Collapsed;
			_edgeAdornment.Visibility = visibility;
			_fillAdornment.Visibility = visibility;

			// Hidden highlighters get both styles set to 0, so _UpdateColors clears the border and
			// fill brushes.
			_borderStyle = visibility == Visibility.Visible ? settings.CurrentLineBorderStyle : 0;
			_visStyle = visibility == Visibility.Visible ? settings.CurrentLineVisualStyle : 0;
			
			_UpdateColors();
		}
		#pragma warning restore 0169

		private void _FormatMap_FormatMappingChanged(object sender, FormatItemsEventArgs e)
		{
			_UpdateColors();
		}

#pragma warning disable 0169
		private void _TextView_ViewportSizeChanged(object sender, EventArgs e)
		{
			_UpdateAdornment();
		}

		private void _TextView_CaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
		{
			_UpdateAdornment();
		}

		private void _TextView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			_UpdateAdornment();
			// The same change check as in the constructor, repeated on every layout pass.
			if (_textView.Caret.IsHidden == _bLastCaretVisible)
			{
				_bLastCaretVisible = !_textView.Caret.IsHidden;
				VaManagedService.Get().OnCaretVisible(_instanceId, _bLastCaretVisible);
			}
		}

		private void _TextView_GotAggregateFocus(object sender, EventArgs e)
		{
			_UpdateAdornment();
			VaManagedService.Get().OnSetAggregateFocus(_instanceId);
		}

		private void _TextView_LostAggregateFocus(object sender, EventArgs e)
		{
			VaManagedService.Get().OnKillAggregateFocus(_instanceId);
			_UpdateAdornment();
		}

		private void InTextViewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// A kill is reported only while the view still counts as holding aggregate focus.
			if (_textView.HasAggregateFocus == true)
			{
				VaManagedService.Get().OnKillAggregateFocus(_instanceId);
			}
		}

		private void OnTextViewKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			VaManagedService.Get().OnSetAggregateFocus(_instanceId);
		}
		#pragma warning restore 0169

		/// <summary>
		/// If the format map has no "VA Current Line" entry, both brushes keep their previous
		/// values.
		/// </summary>
		private void _UpdateColors()
		{
			// Update colors & styles
			ResourceDictionary data = _formatMap.GetProperties("VA Current Line");
			if (data != null)
			{
				if (data.Contains("ForegroundColor"))
				{
					Color fgc = (Color)data["ForegroundColor"];

					// Border
					if (_borderStyle == 4)
						_edgeAdornment.BorderBrush = new SolidColorBrush(fgc);
					else if (_borderStyle != 0)
						_edgeAdornment.BorderBrush = new SolidColorBrush(fgc);
					else
						_edgeAdornment.BorderBrush = null;

				}

				// The fill appears only for visual style 2: the full background color at the top
				// and bottom edges, fading to alpha 127 between 40% and 60% of the height.
				if (_visStyle == 2 && data.Contains("BackgroundColor"))
				{
					Color bgc = (Color)data["BackgroundColor"];
					Color bgc2 = bgc;
					bgc2.A = 127;

					GradientStopCollection gs = new GradientStopCollection();
					gs.Add(new GradientStop(bgc, 0.0));
					gs.Add(new GradientStop(bgc2, 0.4));
					gs.Add(new GradientStop(bgc2, 0.6));
					gs.Add(new GradientStop(bgc, 1.0));

					// An angle of 90 degrees makes the gradient run vertically across the line.
					_fillAdornment.Background = new LinearGradientBrush(gs, 90);
				}
				else
					_fillAdornment.Background = null;
			}
		}

		private void _InitStyle()
		{
			_edgeAdornment = new Border();
			_fillAdornment = new Border();

			// Both borders share device-pixel snapping, a 1-unit corner radius and a 1-unit border
			// thickness.
			_edgeAdornment.SnapsToDevicePixels = true;
			_fillAdornment.SnapsToDevicePixels = true;
			_edgeAdornment.CornerRadius = new CornerRadius(1);
			_fillAdornment.CornerRadius = new CornerRadius(1);
			_edgeAdornment.BorderThickness = new Thickness(1);
			_fillAdornment.BorderThickness = new Thickness(1);

			// Applies the current settings once, so visibility, styles and brushes are set before
			// the first event arrives.
			_VaSettings_OnSettingsChanged(VaManagedService.Get().Settings, null);
		}

		[System.Diagnostics.Conditional("DEBUG")]
		void Message(string msg)
		{
		}
	}
}
