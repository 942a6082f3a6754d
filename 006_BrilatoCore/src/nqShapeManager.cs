using System.Linq;
using System.Windows.Forms;

namespace Brilato.Core
{
    /// <summary>
    /// The layer over the reference image that holds the manual mask shapes (nqShape), one panel
    /// each.
    /// </summary>
    public class nqShapeManager : UserControl
    {
        public nqShapeManager()
        {
            BackColor = System.Drawing.Color.Transparent;
        }

        /// <summary>Removes every shape panel from the layer.</summary>
        public void DeleteAllShapePanels()
        {
            foreach (var panel in Controls.OfType<Panel>().ToList())
            {
                Controls.Remove(panel);
                panel.Dispose();
            }
        }
    }
}
