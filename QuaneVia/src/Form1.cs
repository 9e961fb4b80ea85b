/*
 * Provides the empty main form, whose constructor only runs the designer setup.
 */
using System.Windows.Forms;

namespace QuaneVia
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
