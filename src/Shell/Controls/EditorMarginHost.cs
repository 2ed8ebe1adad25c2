/*
 * Lets one piece of editor-margin content sit at either the bottom or the right edge of a text
 * view. Two EditorMarginHost margins, one per edge, share an EditorMarginPlacement and register
 * with it when they are constructed. Only the host on the current side is visible and holds the
 * content. Toggle, offered through the context-menu command, moves the content across once both
 * hosts exist, and Dispose unregisters a host.
 */
using System;
using System.Windows;
using Microsoft.VisualStudio.Text.Editor;

namespace BraneNia.Shell.Controls
{
    // Shared right/bottom placement for editor margins. The content is shown
    // in the host that matches the current orientation (IsRight); the other
    // host stays collapsed until the content is moved to it.
    internal sealed class EditorMarginPlacement
    {
        private readonly FrameworkElement content;
        private readonly Action<bool> configure;
        private EditorMarginHost bottom;
        private EditorMarginHost right;

        public EditorMarginPlacement(FrameworkElement content, bool isRight, Action<bool> configure)
        {
            this.content = content;
            this.configure = configure;
            IsRight = isRight;
        }

        internal bool IsRight { get; private set; }

        // Both hosts registered.
        internal bool CanSwitch => bottom != null && right != null;

        internal void Attach(EditorMarginHost host, bool onRight)
        {
            if (onRight) right = host; else bottom = host;
            // A host for the inactive side starts collapsed and empty, so its MarginSize is 0.
            host.Visibility = onRight == IsRight ? Visibility.Visible : Visibility.Collapsed;
            if (onRight == IsRight) host.Children.Add(content);
        }

        internal void Detach(EditorMarginHost host, bool onRight)
        {
            host.Children.Remove(content);
            if (onRight && right == host) right = null;
            if (!onRight && bottom == host) bottom = null;
        }

        internal void Toggle()
        {
            if (!CanSwitch) return;
            var from = IsRight ? right : bottom;
            var to = IsRight ? bottom : right;
            // The content must be removed first, because a WPF element can have only one parent;
            // adding it to the other host while it is still attached would throw.
            from.Children.Remove(content);
            from.Visibility = Visibility.Collapsed;
            IsRight = !IsRight;
            // Tells the owner the new side (true for right) before the content reappears.
            configure(IsRight);
            to.Children.Add(content);
            to.Visibility = Visibility.Visible;
        }

        internal void AddMoveCommand(System.Windows.Controls.ContextMenu menu)
        {
            var move = new System.Windows.Controls.MenuItem();
            menu.Items.Add(move);
            menu.Opened += (_, _) =>
            {
                // These are refreshed on every open, so the text follows the current side and the
                // item stays disabled until both hosts exist.
                move.Header = IsRight ? "Move to bottom" : "Move to right";
                move.IsEnabled = CanSwitch;
            };
            move.Click += (_, _) => Toggle();
        }
    }

    internal sealed class EditorMarginHost : System.Windows.Controls.Grid, IWpfTextViewMargin
    {
        private readonly EditorMarginPlacement placement;
        private readonly string name;
        private readonly bool isRight;
        private bool disposed;

        internal EditorMarginHost(EditorMarginPlacement placement, string name, bool isRight)
        {
            this.placement = placement;
            this.name = name;
            this.isRight = isRight;
            placement.Attach(this, isRight);
        }

        public FrameworkElement VisualElement => this;

        // The content's extent along the host's own axis while it is showing,
        // 0 while the host is hidden.
        public double MarginSize =>
            Visibility == Visibility.Visible ? (isRight ? ActualWidth : ActualHeight) : 0;

        public bool Enabled => !disposed;

        /// <summary>
        /// The editor finds this margin only by the name given to the constructor; any other name
        /// yields null.
        /// </summary>
        public ITextViewMargin GetTextViewMargin(string marginName) =>
            marginName == name ? this : null;

        public void Dispose()
        {
            // Later calls do nothing; after the first call, Enabled turns false and the content is
            // detached.
            if (disposed) return;
            disposed = true;
            placement.Detach(this, isRight);
        }
    }
}
