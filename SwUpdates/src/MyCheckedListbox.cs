/*
 * Checked list box that reports each row one unit taller than the standard control.
 */
namespace SwUpdates {
    public class MyCheckedListbox : System.Windows.Forms.CheckedListBox {
        public override int ItemHeight {
            get {
                return base.ItemHeight+1;
            }
        }
    }
}
