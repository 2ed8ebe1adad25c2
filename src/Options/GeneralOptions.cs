/*
 * The extension's settings, kept in the Visual Studio settings store and edited on the
 * Tools > Options > BraneNia > General page: the proxy that the bundled back end uses, and whether
 * sign-in goes through the Windows account broker instead of the system browser.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;

namespace BraneNia.Options
{
    internal sealed class GeneralOptions : BaseOptionModel<GeneralOptions>
    {
        [Category("Connection")]
        [DisplayName("Proxy")]
        [Description("Proxy URL the BraneNia back end uses for Dataverse and sign-in requests. Empty: no proxy.")]
        public string Proxy { get; set; } = "";

        [Category("Sign-in")]
        [DisplayName("Use Windows Account Manager")]
        [Description("Sign in through the Windows account broker (WAM) instead of the system browser.")]
        public bool UseWindowsAccountManager { get; set; }
    }

    /// <summary>The options page; it edits the live <see cref="GeneralOptions"/> and stores it on OK.</summary>
    [ComVisible(true)]
    [Guid("5b0c7e0e-7f55-4c1e-9a57-0d7f4f1b6a21")]
    public sealed class GeneralOptionsPage : DialogPage
    {
        public override object AutomationObject => GeneralOptions.Instance;

        public override void LoadSettingsFromStorage() => GeneralOptions.Instance.Load();

        public override void SaveSettingsToStorage() => GeneralOptions.Instance.Save();
    }
}
