/*
 * Builds a top-of-editor navigation bar margin for each text view whose document buffer has a
 * supported content type. The provider picks a display mode from the file path, forcing it to 0
 * for fragment buffers and diff views. The margin itself is only a collapsed, zero-size Border.
 * The real work is handed to a CodeWindowMargin, attached on the view's first aggregate focus and
 * relaid out on later focus events. When the view closes, Detach unhooks the handlers, removes the
 * host from the CodeWindowMargin and drops all references.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.NavBar;

namespace DradaVia.VisualAssist
{
    internal sealed class NavBarMargin : IWpfTextViewMargin
    {
        /// <summary>
        /// Mode passed to CodeWindowMargin.Attach; the provider passes 0 for fragment buffers and
        /// diff views.
        /// </summary>
        int navBarMode;
        Border border;
        IWpfTextViewHost host;
        CodeWindowMargin codeWindowMargin;

        internal NavBarMargin(IWpfTextViewHost textViewHost, int displayMode)
        {
            navBarMode = displayMode;

            border = new Border();

            // The Border stays collapsed so this margin takes no space of its own.
            border.Visibility = Visibility.Collapsed;

            host = textViewHost;

            host.TextView.GotAggregateFocus += OnGotAggregateFocus;
            host.TextView.Closed += OnClosed;
        }

        void OnClosed(object sender, EventArgs e)
        {
            Detach();
        }

        void OnGotAggregateFocus(object sender, EventArgs e)
        {
            // Attaching waits until the view first gets focus; any later focus only refreshes the
            // layout.
            if (codeWindowMargin == null)
            {
                codeWindowMargin = CodeWindowMargin.Attach(host, navBarMode);
            }
            else
            {
                codeWindowMargin.UpdateLayout();
            }
        }


		#region IWpfTextViewMargin members

		public FrameworkElement VisualElement
		{
			get { return border; }
		}

		public bool Enabled
		{
			get { return true; }
		}

		public ITextViewMargin GetTextViewMargin(string marginName)
		{
			// Matches the Name attribute on NavBarMarginProvider.
			return marginName == "vax_margin_textview" ? this : null;
		}

		#endregion


		#region ITextViewMargin members

		public double MarginSize
		{
			get { return 0; }
		}

		#endregion


		#region IDisposable members

		/// <summary>
		/// Nothing is released here; cleanup runs through the Closed event and Detach.
		/// </summary>
		public void Dispose()
		{
		}

		#endregion


		void Detach()
		{
			// The old host is kept so it can still be passed to RemoveHostView after the field is
			// cleared. A second call finds both fields null and does nothing.
			var oldHost = host;

			host = null;

			if (oldHost != null)
			{
				oldHost.TextView.Closed -= OnClosed;
				oldHost.TextView.GotAggregateFocus -= OnGotAggregateFocus;
			}

			if (codeWindowMargin != null)
			{
				codeWindowMargin.RemoveHostView(oldHost);

				codeWindowMargin = null;
			}

			border = null;
		}
	}

	[Export(typeof(IWpfTextViewMarginProvider))]
	[Name("vax_margin_textview")]
	[Order]
	[MarginContainer("Top")]
	[ContentType("text")]
	[TextViewRole("PRIMARYDOCUMENT")]
	[TextViewRole("EMBEDDED_PEEK_TEXT_VIEW")]
	internal sealed class NavBarMarginProvider : IWpfTextViewMarginProvider
	{
		public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
		{
			if (wpfTextViewHost == null || marginContainer == null || wpfTextViewHost.TextView == null)
			{
				return null;
			}

			ITextBuffer buffer;

			if ((buffer = wpfTextViewHost.TextView.TextDataModel.DocumentBuffer) == null)
			{
				return null;
			}

			if (ContentTypeHelper.IsSupportedContentType(buffer.ContentType))
			{
				var typeName = buffer.ContentType.TypeName;

				// Lowercasing makes the web content type comparison below case-insensitive.
				typeName = typeName.ToLower();

				if (typeName == "html" || typeName == "htmlx" || typeName == "razor.c#" || typeName == "razor.vb" || typeName == "xaml")
				{
					// On IDE version 16 or later, these web content types get no margin unless the
					// WebEditorPerMonitorAwareness setting is on.
					if (VaManagedService.Get().Settings.IdeVersion >= 16 && !VaManagedService.Get().GetBoolSetting("WebEditorPerMonitorAwareness"))
					{
						return null;
					}
				}

				ITextDocument document;

				if (buffer.Properties.TryGetProperty<ITextDocument>(typeof(ITextDocument), out document) && document != null)
				{
					var displayMode = VaManagedService.Get().ShouldDisplayNavBar(document.FilePath);

					if (displayMode != 0)
					{
						if (wpfTextViewHost.TextView.TextDataModel.DataBuffer.Properties.PropertyList.Any(property => property.Key.ToString().StartsWith("Fragments_")))
						{
							displayMode = 0;
						}
						else
						{
							if (wpfTextViewHost.TextView.Roles.Contains("DIFF"))
							{
								displayMode = 0;
							}
						}
					}

					// A margin is created even when displayMode is 0.
					return new NavBarMargin(wpfTextViewHost, displayMode);
				}
			}

			// Reached for unsupported content types or buffers without an ITextDocument.
			return null;
		}
	}
}
