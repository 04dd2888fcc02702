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
		private IAdornmentLayer _layer0;
		private IAdornmentLayer _layer1;
		private Border _adornment0;
		private Border _adornment1;
		private IEditorFormatMap _formatMap;
		private int _visStyle;
		private int _borderStyle;
		private int _instanceId;
		private readonly string _fileName;
		private static bool _bLastCaretVisible = true;
		private static volatile int _instanceCountEver = 0;

		internal CurrentLineHighlighter(IWpfTextView textView, IEditorFormatMapService editorFormatMapService, string fileName)
		{
			_textView = textView;
			_instanceId = ++_instanceCountEver;
			_fileName = fileName;

			if (_textView.Caret.IsHidden == _bLastCaretVisible)
			{
				_bLastCaretVisible = !_textView.Caret.IsHidden;
				VaManagedService.Get().OnCaretVisible(_instanceId, _bLastCaretVisible);
			}

			_layer0 = _textView.GetAdornmentLayer("vax_layer_current_line_edge");
			_layer1 = _textView.GetAdornmentLayer("vax_layer_current_line_fill");

			_formatMap = editorFormatMapService.GetEditorFormatMap(_textView);
			_formatMap.FormatMappingChanged += _FormatMap_FormatMappingChanged;

			_InitStyle();

			_layer0.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, null, _adornment0, null);
			_layer1.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, null, _adornment1, null);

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
			_layer0.RemoveAdornment(_adornment0);
			_layer0 = null;
			_adornment0 = null;
			_layer1.RemoveAdornment(_adornment1);
			_layer1 = null;
			_adornment1 = null;

			VaManagedService.Get().Settings.OnSettingsChanged -= _VaSettings_OnSettingsChanged;
		}

		private void _UpdateAdornment()
		{
			ITextViewLine caretLine = null;
			try
			{
				caretLine = _textView?.Caret.ContainingTextViewLine;
			}
			catch
			{
			}

			if (_textView != null && _textView.HasAggregateFocus && caretLine != null && caretLine.VisibilityState == VisibilityState.FullyVisible)
			{
				double lineBorderThickness = 1;
				double newY = caretLine.Top - lineBorderThickness;
				double adornH = caretLine.Height + 2 * lineBorderThickness;
				double adornX = caretLine.Left;
				double adornW = Math.Max(caretLine.Right, _textView.ViewportRight) - adornX;

				_adornment0.Height = adornH;
				_adornment0.Width = adornW;
				Canvas.SetLeft(_adornment0, adornX);
				Canvas.SetTop(_adornment0, newY);

				_adornment1.Height = adornH;
				_adornment1.Width = adornW;
				Canvas.SetLeft(_adornment1, adornX);
				Canvas.SetTop(_adornment1, newY);
			}
			else
			{
				_adornment0.Height = 0;
				_adornment0.Width = 0;
				Canvas.SetLeft(_adornment0, 0);
				Canvas.SetTop(_adornment0, 0);

				_adornment1.Height = 0;
				_adornment1.Width = 0;
				Canvas.SetLeft(_adornment1, 0);
				Canvas.SetTop(_adornment1, 0);
			}
		}

		#pragma warning disable 0169
		private void _TextView_Closed(object sender, EventArgs e)
		{
			_RemoveHandlers();
		}

		private void _VaSettings_OnSettingsChanged(object sender, EventArgs e)
		{
			VaSettings settings = sender as VaSettings;
			bool isFileAttachedToVA = VaManagedService.Get().ShouldFileBeAttachedToForBasicServices(_fileName);
			Visibility visibility = settings.VaEnabled == true && settings.EnableHighlightCurrentLine == true && settings.CurrentLineVisualStyle != 8704 && isFileAttachedToVA == true ? Visibility.Visible : Visibility.Collapsed;
			_adornment0.Visibility = visibility;
			_adornment1.Visibility = visibility;

			_borderStyle = visibility == 0 ? settings.CurrentLineBorderStyle : 0;
			_visStyle = visibility == 0 ? settings.CurrentLineVisualStyle : 0;
			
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
			if (_textView.HasAggregateFocus == true)
			{
				VaManagedService.Get().OnKillAggregateFocus(_instanceId);
			}
		}

		private void OnTextViewKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			bool hasFocus = _textView.HasAggregateFocus;
			VaManagedService.Get().OnSetAggregateFocus(_instanceId);
		}
		#pragma warning restore 0169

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
						_adornment0.BorderBrush = new SolidColorBrush(fgc);
					else if (_borderStyle != 0)
						_adornment0.BorderBrush = new SolidColorBrush(fgc);
					else
						_adornment0.BorderBrush = null;

				}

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

					_adornment1.Background = new LinearGradientBrush(gs, 90);
				}
				else
					_adornment1.Background = null;
			}
		}

		private void _InitStyle()
		{
			_adornment0 = new Border();
			_adornment1 = new Border();

			_adornment0.SnapsToDevicePixels = true;
			_adornment1.SnapsToDevicePixels = true;
			_adornment0.CornerRadius = new CornerRadius(1);
			_adornment1.CornerRadius = new CornerRadius(1);
			_adornment0.BorderThickness = new Thickness(1);
			_adornment1.BorderThickness = new Thickness(1);

			_VaSettings_OnSettingsChanged(VaManagedService.Get().Settings, null);
		}

		[System.Diagnostics.Conditional("DEBUG")]
		void Message(string msg)
		{
		}
	}
}
