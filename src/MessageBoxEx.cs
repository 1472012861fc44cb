using System.Windows.Forms;

namespace SettingFileUtility
{
    /// <summary>
    /// メッセージボックス
    /// </summary>
    public static class MessageBoxEx
    {
        /// <summary>
        /// オーナーウィンドウを指定してメッセージボックスを表示
        /// </summary>
        /// <param name="owner"> オーナーウィンドウ </param>
        /// <param name="text"> メッセージ </param>
        /// <param name="caption"> タイトル </param>
        /// <param name="buttons"> ボタン </param>
        /// <param name="icon"> アイコン </param>
        /// <param name="defaultButton"> 既定のボタン </param>
        /// <returns> 押されたボタン </returns>
        public static DialogResult Show(
            IWin32Window owner,
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        }
    }
}
