/*
 * A printer-choice dialog. The constructor fills the drop-down from Program.PrinterList and
 * preselects Program.Printer. Save passes the displayed text to Program.SetConfig under the key
 * "Printer" and reports the boolean result in a message box.
 */
using System;
using System.Windows.Forms;

namespace WePrint
{
    public partial class Setting : Form
    {
        public Setting()
        {
            InitializeComponent();
            comboBoxPrinter.Items.AddRange(Program.PrinterList.ToArray());
            comboBoxPrinter.SelectedItem = Program.Printer;
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            if (Program.SetConfig("Printer", comboBoxPrinter.Text))
            {
                MessageBox.Show("打印机设置已保存", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("打印机设置保存失败", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
