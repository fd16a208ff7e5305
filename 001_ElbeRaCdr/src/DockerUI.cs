/*
 * Shows a PanelHost native child window as this WPF user control's entire content.
 */
using System.Windows.Controls;

namespace ElbeRa.Cdr {
    public class DockerUI : UserControl {
        public DockerUI(object app) {
            Content = new PanelHost();
        }
    }
}
