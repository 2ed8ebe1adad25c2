/*
 * Contributes the OData response panel through two margin providers, one in the bottom container
 * and one in the right. Both fetch a single ODataResponseMargin stored as a singleton property on
 * the text view. Each provider wraps that margin's Placement in its own host. ODataMarginPlacement
 * records the bottom and right hosts and moves the one shared content element between them. Toggle
 * swaps sides only when both hosts are registered.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;
using BraneNia.Environments;
using ODataMarginHost = BraneNia.Shell.Controls.EditorMarginHost;

namespace BraneNia.OData
{
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("BraneNia.OData.Response")]
    [ContentType("BraneNia.OData")]
    [MarginContainer(PredefinedMarginNames.Bottom)]
    [Order(After = PredefinedMarginNames.BottomControl)]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    // The response panel is contributed by two providers, one per margin container;
    // they route through ODataMarginHost and share one panel instance.
    internal sealed class ODataMarginProvider : IWpfTextViewMarginProvider
    {
        [Import]
        internal IEnvironmentSelection Environments { get; set; }

        [Import]
        internal ODataRunClient Execution { get; set; }

        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost host, IWpfTextViewMargin container)
        {
            // GetOrCreateSingletonProperty, keyed by the ODataResponseMargin type, lets whichever
            // provider runs first create the margin while the other reuses it; false marks this
            // host as the bottom one.
            return new ODataMarginHost(host.TextView.Properties.GetOrCreateSingletonProperty<ODataResponseMargin>(() => new ODataResponseMargin(host.TextView, Environments, Execution)).Placement, "BraneNia.OData.Response", false);
        }
    }

    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("BraneNia.OData.Response.Right")]
    [ContentType("BraneNia.OData")]
    [MarginContainer(PredefinedMarginNames.Right)]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class ODataRightMarginProvider : IWpfTextViewMarginProvider
    {
        [Import]
        internal IEnvironmentSelection Environments { get; set; }

        [Import]
        internal ODataRunClient Execution { get; set; }

        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost host, IWpfTextViewMargin container)
        {
            // The same singleton lookup as the bottom provider; true marks this host as the right
            // one.
            return new ODataMarginHost(host.TextView.Properties.GetOrCreateSingletonProperty<ODataResponseMargin>(() => new ODataResponseMargin(host.TextView, Environments, Execution)).Placement, "BraneNia.OData.Response.Right", true);
        }
    }

    // Routes the single response panel instance into whichever provider host is showing it, so the
    // two exports can share one panel. Only the current host gets the panel; the other stays
    // collapsed and empty until a switch routes it there.
    internal sealed class ODataMarginPlacement
    {
        private readonly System.Windows.FrameworkElement content;
        private readonly Action<bool> configure;
        /// <summary>
        /// Each host slot stays null until a host for that side attaches, and is reset when that
        /// host detaches.
        /// </summary>
        private ODataMarginHost bottom;
        private ODataMarginHost right;

        internal bool IsRight { get; private set; }
        internal bool CanSwitch => bottom != null && right != null;

        /// <summary>
        /// configure is called with the new side after every Toggle.
        /// </summary>
        internal ODataMarginPlacement(System.Windows.FrameworkElement content, bool isRight, Action<bool> configure)
        {
            this.content = content;
            IsRight = isRight;
            this.configure = configure;
        }

        internal void Attach(ODataMarginHost host, bool isRight)
        {
            if (isRight)
            {
                right = host;
            }
            else
            {
                bottom = host;
            }
            // A host on the inactive side is collapsed and left empty, so the content is a child
            // of at most one host.
            host.Visibility = isRight == IsRight ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (isRight == IsRight)
            {
                host.Children.Add(content);
            }
        }

        internal void Detach(ODataMarginHost host, bool isRight)
        {
            host.Children.Remove(content);
            // A slot is cleared only when the detaching host is the one registered, so detaching
            // an older host does not drop a newer one.
            if (isRight && ReferenceEquals(right, host))
            {
                right = null;
            }
            if (!isRight && ReferenceEquals(bottom, host))
            {
                bottom = null;
            }
        }

        internal void Toggle()
        {
            if (!CanSwitch)
            {
                return;
            }
            // For example, with IsRight true, the content leaves the right host, which collapses;
            // IsRight becomes false and configure(false) runs; then the bottom host receives the
            // content and becomes visible.
            ODataMarginHost from = IsRight ? right : bottom;
            ODataMarginHost to = IsRight ? bottom : right;
            from.Children.Remove(content);
            from.Visibility = System.Windows.Visibility.Collapsed;
            IsRight = !IsRight;
            configure(IsRight);
            to.Children.Add(content);
            to.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
