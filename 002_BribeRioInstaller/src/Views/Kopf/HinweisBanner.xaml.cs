/*
 * When any of the three hint banners becomes visible, it raises a live-region change so screen
 * readers announce it. LiveAnsage raises the event and swallows any failure.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Kopf {
    public partial class HinweisBanner : UserControl {
        public HinweisBanner() {
            InitializeComponent();
            // Each loop pass captures its own banner, so each handler announces the banner whose
            // visibility changed.
            foreach (var banner in new[] { InitHinweis, OfflineHinweis, GestopptHinweis })
                banner.IsVisibleChanged += (_, e) => {
                    if ((bool)e.NewValue) LiveAnsage.Melden(banner);
                };
        }
    }

    internal static class LiveAnsage {
        public static void Melden(System.Windows.UIElement element) {
            try {
                // Reuses the element's existing peer or else creates one; if neither gives a peer,
                // nothing is raised.
                var p = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(element)
                        ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(element);
                p?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
            } catch { }
        }
    }
}
