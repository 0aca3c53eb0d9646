/*
 * A Border that appears in UI Automation as a grouping control named "AnsageRahmen", through the
 * nested peer that OnCreateAutomationPeer returns.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Gemeinsam {
    public class AnsageRahmen : Border {
        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        /// <summary>Veroeffentlicht den Container selbst als Gruppe im Bedienbaum.</summary>
        private sealed class Peer : FrameworkElementAutomationPeer {
            public Peer(AnsageRahmen besitzer) : base(besitzer) { }
            protected override string GetClassNameCore() => "AnsageRahmen";
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
            /// <summary>
            /// Counting as both a control and a content element keeps the border in the filtered
            /// control and content views of the automation tree.
            /// </summary>
            protected override bool IsControlElementCore() => true;
            protected override bool IsContentElementCore() => true;
        }
    }
}
