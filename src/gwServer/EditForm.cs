/*
 * Builds a small fixed-layout modal dialog for one of three jobs: adding a gateway, editing a
 * gateway (name and serial number), or editing an interface (serial number, type, name and COM
 * port). Each field gets a label and a text box, stacked 30 pixels apart. The constructor fills
 * the boxes from the caller's values, locks the fields that may not change when editing, and wires
 * up OK and Cancel. When OK passes validation, the trimmed texts are passed in field order to the
 * TransfDelegate together with the dialog's transfType, and then the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace gwServer
{
    //添加网关、编辑网关和编辑接口的对话框：每个字段一个标签和文本框
    public class EditForm : Form
    {
        /// <summary>
        /// Passed back with the values so the receiver can tell which of the three dialogs produced
        /// them.
        /// </summary>
        private transfType mType;
        /// <summary>
        /// Receives the results. It is called only from ok_Click, and only after validation passes.
        /// </summary>
        private TransfDelegate mTransf;
        /// <summary>
        /// Holds one box per label, in label order, so index i of the array handed to mTransf
        /// matches labels[i].
        /// </summary>
        private TextBox[] mBoxes;
        //不能为空的名称和序列号字段的下标
        private Int32 mNameIndex;
        private Int32 mSnIndex;

        /// <summary>
        /// values must hold at least as many entries as there are labels (4 for EDIT_INTERFACE, 2
        /// otherwise), or values[i] throws. Any type other than EDIT_INTERFACE or ADD_GATEWAY gets
        /// the title 编辑网关.
        /// </summary>
        public EditForm(transfType type, String[] values, TransfDelegate transf)
        {
            mType = type;
            mTransf = transf;
            String[] labels;
            if (type == transfType.EDIT_INTERFACE)
            {
                Text = "编辑接口";
                labels = new String[] { "网关序列号", "接口类型", "接口名称", "COM口" };
                mSnIndex = 0;
                mNameIndex = 2;
            }
            else
            {
                Text = (type == transfType.ADD_GATEWAY) ? "添加网关" : "编辑网关";
                labels = new String[] { "网关名称", "网关序列号" };
                mNameIndex = 0;
                mSnIndex = 1;
            }
            mBoxes = new TextBox[labels.Length];
            for (Int32 i = 0; i < labels.Length; i++)
            {
                Label label = new Label();
                label.Text = labels[i];
                // Each label sits 3 pixels below its box so the text lines up with it. Row i is at
                // y = 15 + 30i, so row 2 is at 75.
                label.SetBounds(12, 15 + i * 30, 80, 20);
                // For EDIT_GATEWAY only index 1 (serial number) is locked. For EDIT_INTERFACE
                // indexes 0 and 1 (serial number and type) are locked. ADD_GATEWAY leaves every
                // box editable.
                mBoxes[i] = new TextBox();
                mBoxes[i].Text = values[i];
                mBoxes[i].SetBounds(100, 12 + i * 30, 180, 20);
                //编辑时序列号和接口类型不能修改
                mBoxes[i].ReadOnly = ((type == transfType.EDIT_GATEWAY) && (i == 1)) || ((type == transfType.EDIT_INTERFACE) && (i < 2));
                Controls.Add(label);
                Controls.Add(mBoxes[i]);
            }
            Button ok = new Button();
            ok.Text = "确定";
            // The buttons go one row below the last field. With 4 fields that is y = 140, inside a
            // client height of 60 + 4*30 = 180.
            ok.SetBounds(100, 20 + labels.Length * 30, 80, 25);
            ok.Click += new EventHandler(ok_Click);
            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.SetBounds(200, 20 + labels.Length * 30, 80, 25);
            // Cancel closes the modal dialog without calling mTransf. Because it is also the
            // CancelButton, Escape does the same.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(ok);
            Controls.Add(cancel);
            // Making OK the AcceptButton means Enter also runs ok_Click, so the same validation
            // applies.
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(300, 60 + labels.Length * 30);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
        }

        //名称和序列号都不为空时转出数据并关闭
        private void ok_Click(object sender, EventArgs e)
        {
            // Only the name and serial-number boxes are checked, so type and COM port may be left
            // empty. Trim makes a box holding only spaces count as empty.
            if ((mBoxes[mNameIndex].Text.Trim() == "") || (mBoxes[mSnIndex].Text.Trim() == ""))
            {
                MessageBox.Show(this, "名称和序列号不能为空", Text);
                return;
            }
            String[] values = new String[mBoxes.Length];
            for (Int32 i = 0; i < mBoxes.Length; i++)
            {
                values[i] = mBoxes[i].Text.Trim();
            }
            // The callback runs before Close, so if mTransf throws, the dialog stays open.
            mTransf(mType, values);
            Close();
        }
    }
}
