/*
 * Builds a Rhino panel whose content depends on the running Rhino version. On Rhino 8 or later it
 * hosts a RhinoChatWebView; on older versions it shows a warning layout with buttons that open the
 * Rhino download page or the site, or print Grasshopper hints to the command line. The content is
 * picked once in the constructor, and PanelShown and DisposeResources later act on it only when it
 * is the chat view. Each construction also records itself in the static Instance.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;

namespace Dorreno.Rhino
{
    /// <summary>
    /// PanelId and PanelID both read this attribute through typeof(...).GUID, so changing it
    /// changes the id both report.
    /// </summary>
    [Guid("630901d6-7fb7-44cf-8b89-a8d758c8a8f1")]
    public class DorrenoWebView : Panel, IPanel
    {
        /// <summary>
        /// Set once in the constructor and never replaced, so a panel built on an older Rhino keeps
        /// the warning layout for its whole life.
        /// </summary>
        private readonly Control contentControl;

        public static Guid PanelId => typeof(DorrenoWebView).GUID;
        public static DorrenoWebView? Instance { get; private set; }

        private const string SITE_URL = "https://dorreno.com";

        public DorrenoWebView()
        {
            // Holds the most recently constructed panel; building a second one replaces the
            // earlier reference.
            Instance = this;

            // Check Rhino version - Rhino 8 required for optimal experience
            if (global::Rhino.RhinoApp.Version.Major < 8)
            {
                // The same Major < 8 test is repeated in PanelShown, so both paths agree on which
                // content is active.
                contentControl = CreateVersionWarningPanel();
            }
            else
            {
                contentControl = new RhinoChatWebView();
            }

            Content = contentControl;
            KeyDown += OnDorrenoPanelKeyDown;
        }

        private void OnDorrenoPanelKeyDown(object? sender, KeyEventArgs e)
        {
            // Only the Multiply key is marked handled, which stops its key event from being
            // processed further; every other key passes through untouched.
            if (e.Key == Keys.Multiply)
                e.Handled = true;
        }

        private Control CreateVersionWarningPanel()
        {
            var layout = new DynamicLayout { Padding = 10, Spacing = new Size(10, 10) };

            var title = new Label
            {
                Text = "Rhino 8 Required",
                Font = new Font(SystemFont.Bold, 14),
                TextAlignment = TextAlignment.Center
            };

            var message = new Label
            {
                Text = "The Dorreno viewer requires Rhino 8 or later.\n\n",
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word
            };

            var downloadButton = new Button
            {
                Text = "Upgrade to Rhino 8"
            };
            downloadButton.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start("https://www.rhino3d.com/download/");
            };

            var webButton = new Button
            {
                Text = "Visit Dorreno.com"
            };
            webButton.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start(SITE_URL);
            };

            var useGrasshopperButton = new Button
            {
                Text = "Use Grasshopper Component"
            };
            useGrasshopperButton.Click += (s, e) =>
            {
                global::Rhino.RhinoApp.WriteLine("Dorreno is also available as a Grasshopper component.");
                global::Rhino.RhinoApp.WriteLine("Please check the Grasshopper components panel for Dorreno.");
            };

            var versionInfo = new Label
            {
                Text = $"Current Rhino Version: {(global::Rhino.RhinoApp.Version)}",
                TextAlignment = TextAlignment.Center,
                Font = new Font(SystemFont.Default, 9),
                TextColor = Colors.Gray
            };

            // The null rows become flexible space, so the title block, the buttons and the version
            // label stay grouped as the panel resizes.
            layout.BeginVertical(new Padding(20), new Size(5, 10));
            layout.Add(null); // Spacer
            layout.Add(title);
            layout.Add(message);
            layout.Add(null); // Spacer
            layout.Add(downloadButton);
            layout.Add(webButton);
            layout.Add(useGrasshopperButton);
            layout.Add(null); // Spacer
            layout.Add(versionInfo);
            layout.Add(null); // Spacer
            layout.EndVertical();

            return layout;
        }

        public static Guid PanelID => PanelId;

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            // If not Rhino 8, show warning when panel is shown
            if (global::Rhino.RhinoApp.Version.Major < 8)
            {
                // This runs every time the panel is shown on an older Rhino, so the messages
                // repeat on each show.
                global::Rhino.RhinoApp.WriteLine("Dorreno in Rhino requires Rhino 8 or later.");
                global::Rhino.RhinoApp.WriteLine("Use Dorreno at https://dorreno.com or in Grasshopper");
                return;
            }

            // The show reason is forwarded only when the content is the chat view.
            if (contentControl is RhinoChatWebView chatView)
            {
                chatView.OnPanelShown(reason);
            }
        }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
        }

        /// <summary>
        /// Called when disposing the panel to release the web view.
        /// </summary>
        public void DisposeResources()
        {
            // On an older Rhino the content is the warning layout, so this call does nothing.
            if (contentControl is RhinoChatWebView chatView)
            {
                chatView.DisposeWebView();
            }
        }
    }
}
