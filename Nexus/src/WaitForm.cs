/*
 * Borderless splash form shown during startup checks and module downloads.
 */
using System.Windows.Forms;

namespace Nexus
{
    public partial class WaitForm : Form
    {
        public WaitForm()
        {
            InitializeComponent();
        }

    }
}
