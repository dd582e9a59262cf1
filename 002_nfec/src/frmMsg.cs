/*
 * Dialog showing read-only text in txtMsg; OK or Enter closes it.
 */
using System;
using System.Windows.Forms;

namespace nfec
{
    public partial class frmMsg : Form
    {
        public frmMsg()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
