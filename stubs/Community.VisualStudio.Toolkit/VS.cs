/*
 * Stand-in for the Community.VisualStudio.Toolkit class VS (the toolkit package is not served by the
 * package registry). Only the members that BraneNia's files call, written over the Visual Studio SDK's
 * own services: the status bar, message boxes and the global async service provider.
 */
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>Entry point to the Visual Studio services that the extension uses.</summary>
    public static class VS
    {
        /// <summary>The Visual Studio status bar.</summary>
        public static StatusBar StatusBar { get; } = new StatusBar();

        /// <summary>Visual Studio message boxes.</summary>
        public static MessageBox MessageBox { get; } = new MessageBox();

        /// <summary>Gets the service registered as <typeparamref name="TService"/> cast to <typeparamref name="TInterface"/>.</summary>
        public static async Task<TInterface> GetServiceAsync<TService, TInterface>()
            where TService : class
            where TInterface : class
        {
            var service = await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(TService)).ConfigureAwait(false);
            return service as TInterface ?? throw new ServiceUnavailableException(typeof(TService));
        }
    }
}
