/*
 * Looks up a MEF export through Visual Studio's global component model service. It returns false,
 * and never throws, when the provider, the component model or the export is missing or when the
 * lookup throws.
 */
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using System;

namespace DradaVia.VisualAssist.Interop
{
    public static class Services
    {
        public static bool TryGetMEFService<T>(out T service) where T : class
        {
            service = null;
            try
            {
                var componentModel = ServiceProvider.GlobalProvider?.GetService(typeof(SComponentModel)) as IComponentModel;
                service = componentModel?.GetService<T>();
            }
            catch (Exception)
            {
            }

            return service != null;
        }
    }
}
