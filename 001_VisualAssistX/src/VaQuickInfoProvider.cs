/*
 * Exports a quick info source provider for every code buffer. Each source it makes is a
 * VaQuickInfoSource bound to this provider. Through GetVCSources, that source can create the other
 * imported providers' sources for the same buffer, and through ContentFactory it can render a tip
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist
{
	/// <summary>The metadata of the other quick info providers, read to find those of a buffer's content type.</summary>
	public interface IQuickInfoSourceProviderMetadata
	{
		IEnumerable<string> ContentTypes { get; }

		/// <summary>
		/// Providers exported without a Name read as null.
		/// </summary>
		[DefaultValue(null)]
		string Name { get; }
	}

	[Export(typeof(IAsyncQuickInfoSourceProvider))]
	[Name(nameof(VaQuickInfoProvider))]
	[ContentType("code")]
	sealed class VaQuickInfoProvider : IAsyncQuickInfoSourceProvider
	{
		/// <summary>Makes the view element that shows a tip buffer.</summary>
		internal sealed class ElementFactory
		{
			internal bool createElement(ITextView textView, ITextBuffer buffer, out UIElement element)
			{
				element = AdornmentHelpers.CreateViewElement<UIElement>(textView, buffer);
				return element != null;
			}
		}

#pragma warning disable 0649
		[Import] internal IContentTypeRegistryService ContentTypeRegistryService;
		[Import] internal ITextBufferFactoryService TextBufferFactoryService;
		[ImportMany] internal IEnumerable<Lazy<IAsyncQuickInfoSourceProvider, IQuickInfoSourceProviderMetadata>> QuickInfoSourceProviders;
#pragma warning restore 0649

		internal readonly ElementFactory ContentFactory = new ElementFactory();

		public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
		{
			// No source is made unless both imported services are present.
			return textBuffer == null || ContentTypeRegistryService == null || TextBufferFactoryService == null
				? null
				: new VaQuickInfoSource(textBuffer, this);
		}

		/// <summary>The sources the other quick info providers make for the buffer's content type.</summary>
		internal IEnumerable<IAsyncQuickInfoSource> GetVCSources(ITextBuffer buffer)
		{
			// A null import list is treated as empty.
			foreach (var provider in QuickInfoSourceProviders ?? Enumerable.Empty<Lazy<IAsyncQuickInfoSourceProvider, IQuickInfoSourceProviderMetadata>>())
			{
				// Skips this provider by its exported name, so it never returns its own sources,
				// and skips any provider whose content types are absent or do not include a type
				// the buffer's type is or derives from.
				if (provider.Metadata.Name == nameof(VaQuickInfoProvider) || provider.Metadata.ContentTypes?.Any(buffer.ContentType.IsOfType) != true)
					continue;

				// Reading Value creates the lazy provider; a provider that declines the buffer
				// returns null and is left out.
				IAsyncQuickInfoSource source = provider.Value.TryCreateQuickInfoSource(buffer);
				if (source != null)
					yield return source;
			}
		}
	}
}
