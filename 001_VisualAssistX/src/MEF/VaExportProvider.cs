/*
 * Reaches MEF parts: TryGetService looks up an exported service, and SatisfyImports fills a part's
 * imports through the global component model.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.MEF
{
	internal static class VaExportProvider
	{
		internal static bool TryGetService<T>(out T service) where T : class
		{
			return Services.TryGetMEFService(out service);
		}

		internal static void SatisfyImports(object part)
		{
			// Throws when called off the UI thread; without a component model, the part is left as
			// it is.
			ThreadHelper.ThrowIfNotOnUIThread(nameof(SatisfyImports));
			var componentModel = ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel)) as IComponentModel;
			componentModel?.DefaultCompositionService.SatisfyImportsOnce(part);
		}
	}
}
