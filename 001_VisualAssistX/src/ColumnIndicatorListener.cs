/*
 * When a primary text view opens, the listener creates an adornment that draws a dotted vertical
 * line at a configured character column, spanning the visible height of the view. The adornment
 * takes its color from the "VA Column Indicator" format entry and its visibility and column from
 * the VA settings. It redraws on each format change, layout change or settings change. When the
 * view closes, it detaches every handler and removes the line.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist
{
	[Export(typeof(IWpfTextViewCreationListener))]
	[TextViewRole("PRIMARYDOCUMENT")]
	[ContentType("text")]
	internal sealed class ColumnIndicatorViewListener : IWpfTextViewCreationListener
	{
		/// <summary>
		/// Ordered before the "Text" layer, so the dotted line is drawn beneath the text.
		/// </summary>
		[Export(typeof(AdornmentLayerDefinition))]
		[TextViewRole("PRIMARYDOCUMENT")]
		[Name("vax_layer_column_indicator")]
		[Order(Before = "Text")]
		internal AdornmentLayerDefinition ColumnIndicatorLayer;

		[Import]
		private IEditorFormatMapService _mEditorFormatMapService;

		public void TextViewCreated(IWpfTextView textView)
		{
			if (textView == null)
			{
				return;
			}
			if (_mEditorFormatMapService == null)
			{
				return;
			}
			// The instance is not stored here; the handlers it registers on the view, format map
			// and settings keep it reachable until the view closes.
			new ColumnIndicatorAdornment(textView, _mEditorFormatMapService);
		}
	}
	internal sealed class ColumnIndicatorAdornment
	{
		private IWpfTextView _mTextView;

		private IAdornmentLayer _mAdornmentLayer;

		private Line _mLine;

		private IEditorFormatMap _mEditorFormatMap;

		/// <summary>
		/// Character column at which the line is drawn; set to 0 when the settings object is
		/// unavailable.
		/// </summary>
		private int _mColumn;

		internal ColumnIndicatorAdornment(IWpfTextView textView, IEditorFormatMapService editorFormatMapService)
		{
			_mTextView = textView;
			_mAdornmentLayer = textView.GetAdornmentLayer("vax_layer_column_indicator");
			_mEditorFormatMap = editorFormatMapService.GetEditorFormatMap(textView);
			_mEditorFormatMap.FormatMappingChanged += OnFormatMappingChanged;
			_mLine = new Line();
			_mLine.SnapsToDevicePixels = true;
			_mLine.StrokeThickness = 1.0;
			// With a stroke thickness of 1, this dash pattern gives 1-pixel dashes separated by
			// 4-pixel gaps, which reads as a dotted line.
			_mLine.StrokeDashArray = new DoubleCollection(2);
			_mLine.StrokeDashArray.Add(1.0);
			_mLine.StrokeDashArray.Add(4.0);
			UpdateColor();
			UpdateAdornmentPosition();
			// The settings object is passed as the sender because the handler reads its values
			// only from the sender.
			OnSettingsChanged(VaManagedService.Get().Settings, null);
			// OwnerControlled means the layer never removes the line on its own; only CleanUp
			// removes it.
			_mAdornmentLayer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, null, _mLine, null);
			VaManagedService.Get().Settings.OnSettingsChanged += OnSettingsChanged;
			_mTextView.LayoutChanged += OnLayoutChanged;
			_mTextView.Closed += OnTextViewClosed;
		}

		/// <summary>
		/// Detaches each handler before nulling the fields, so that no event can reach this
		/// instance after the view has closed.
		/// </summary>
		private void CleanUp()
		{
			_mTextView.Closed -= OnTextViewClosed;
			_mTextView.LayoutChanged -= OnLayoutChanged;
			_mTextView = null;
			_mEditorFormatMap.FormatMappingChanged -= OnFormatMappingChanged;
			_mEditorFormatMap = null;
			_mAdornmentLayer.RemoveAdornment(_mLine);
			_mAdornmentLayer = null;
			_mLine = null;
			VaManagedService.Get().Settings.OnSettingsChanged -= OnSettingsChanged;
		}

		private void OnTextViewClosed(object sender, EventArgs e)
		{
			CleanUp();
		}

		private void OnFormatMappingChanged(object sender, FormatItemsEventArgs e)
		{
			UpdateColor();
		}

		private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			UpdateAdornmentPosition();
		}

		private void OnSettingsChanged(object sender, EventArgs e)
		{
			VaSettings settings = sender as VaSettings;
			if (settings != null)
			{
				// The line is shown only when VA and the column indicator are both enabled.
				_mLine.Visibility = (settings.VaEnabled && settings.EnableColumnIndicator) ? Visibility.Visible : Visibility.Collapsed;
				_mColumn = settings.ColumnIndicatorColumn;
				UpdateAdornmentPosition();
			}
			else
			{
				// A sender that is not a VaSettings hides the line and resets the column.
				_mLine.Visibility = Visibility.Collapsed;
				_mColumn = 0;
			}
		}

		/// <summary>
		/// Reads the user's color for the format entry and falls back to black when the entry has
		/// no foreground color.
		/// </summary>
		private void UpdateColor()
		{
			Color foregroundColor = Colors.Black;
			System.Windows.ResourceDictionary properties = _mEditorFormatMap.GetProperties("VA Column Indicator");
			if (properties != null && properties.Contains("ForegroundColor"))
			{
				foregroundColor = (Color)properties["ForegroundColor"];
			}
			_mLine.Stroke = new SolidColorBrush(foregroundColor);
		}

		/// <summary>
		/// The X position is the column times the character width, offset by the left edge of the
		/// caret's line; for example, column 80 with 7-pixel columns and a left edge of 0 gives X =
		/// 560.
		/// </summary>
		private void UpdateAdornmentPosition()
		{
			if (_mTextView?.FormattedLineSource != null)
			{
				Microsoft.VisualStudio.Text.Formatting.ITextViewLine containingTextViewLine = null;
				// Reading the caret line can throw while the view is being laid out; in that case
				// the line keeps its previous position.
				try
				{
					containingTextViewLine = _mTextView.Caret.ContainingTextViewLine;
				}
				catch
				{
				}
				if (containingTextViewLine == null)
				{
					return;
				}
				_mLine.X1 = (_mColumn * _mTextView.FormattedLineSource.ColumnWidth) + containingTextViewLine.Left;
				_mLine.Y1 = _mTextView.ViewportTop;
				_mLine.X2 = _mLine.X1;
				_mLine.Y2 = _mTextView.ViewportTop + _mTextView.ViewportHeight;
				return;
			}
			// With no formatted line source, the line collapses to a zero-length point at the
			// origin.
			_mLine.X1 = 0.0;
			_mLine.Y1 = 0.0;
			_mLine.X2 = 0.0;
			_mLine.Y2 = 0.0;
		}
	}
}
