/*
 * Stand-in for the Community.VisualStudio.Toolkit BaseOptionModel<T> (the toolkit package is not served
 * by the package registry): one live instance per options class, whose public read/write properties are
 * read from the Visual Studio user settings store (collection = the class's full name) on first use and
 * written back by Save.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Settings;
using Microsoft.VisualStudio.Threading;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>Base class of an options model kept in the Visual Studio settings store.</summary>
    public abstract class BaseOptionModel<T> where T : BaseOptionModel<T>, new()
    {
        private static readonly AsyncLazy<T> liveModel = new AsyncLazy<T>(CreateAsync, ThreadHelper.JoinableTaskFactory);

        /// <summary>The live instance; blocks on first use while the settings are read.</summary>
        public static T Instance => ThreadHelper.JoinableTaskFactory.Run(GetLiveInstanceAsync);

        /// <summary>The live instance, read from the settings store on first use.</summary>
        public static Task<T> GetLiveInstanceAsync() => liveModel.GetValueAsync();

        /// <summary>Name of the settings-store collection that holds this model.</summary>
        protected virtual string CollectionName => typeof(T).FullName;

        private IEnumerable<PropertyDescriptor> Settings =>
            TypeDescriptor.GetProperties(this).Cast<PropertyDescriptor>().Where(property => !property.IsReadOnly);

        private static async Task<T> CreateAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var instance = new T();
            instance.Load();
            return instance;
        }

        /// <summary>Reads each public read/write property from the user settings store.</summary>
        public virtual void Load()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var store = new ShellSettingsManager(ServiceProvider.GlobalProvider).GetReadOnlySettingsStore(SettingsScope.UserSettings);
            if (!store.CollectionExists(CollectionName))
            {
                return;
            }

            foreach (var property in Settings.Where(property => store.PropertyExists(CollectionName, property.Name)))
            {
                property.SetValue(this, property.Converter.ConvertFromInvariantString(store.GetString(CollectionName, property.Name)));
            }
        }

        /// <summary>Writes each public read/write property to the user settings store.</summary>
        public virtual void Save()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var store = new ShellSettingsManager(ServiceProvider.GlobalProvider).GetWritableSettingsStore(SettingsScope.UserSettings);
            if (!store.CollectionExists(CollectionName))
            {
                store.CreateCollection(CollectionName);
            }

            foreach (var property in Settings)
            {
                store.SetString(CollectionName, property.Name, property.Converter.ConvertToInvariantString(property.GetValue(this)));
            }
        }
    }
}
