/*
 * Collects a store name and URL in a modal dialog. It closes with a true DialogResult only when
 * both fields are filled and, if name checking was requested, the owner's database reports no
 * store with that name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MediaManager
{
    //《添加并登录网盘》对话框
    public partial class AddNLoginNetStoreDlg : Window
    {
        bool m_isCheckName = true;

        //对话框构造函数
        public AddNLoginNetStoreDlg(Window wParent, bool isCheckName)
        {
            InitializeComponent();
            m_isCheckName = isCheckName;
            this.Icon = wParent.Icon;
        }

        //对话框单击OK按钮响应函数
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty name or URL leaves the dialog open and shows no message.
            if ((NetStoreName.Text == "") || (NetStoreURL.Text == ""))
                return;
            if (m_isCheckName)
            {
                MainWindow parentWnd = this.Owner as MainWindow;
                if (parentWnd.m_MediaManagerDatabase.isStoreExist(NetStoreName.Text))
                {
                    System.Windows.MessageBox.Show("Store already exist");
                    return;
                }
            }
            this.DialogResult = true;
        }
    }
}
